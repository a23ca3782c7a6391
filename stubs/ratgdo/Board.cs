// Stand-in for a ratgdo garage-door board (ESPHome web_server firmware), written from the driver's calls:
// GET /events (Server-Sent Events), POST /<domain>/<name>/<action>, and an _esphomelib._tcp mDNS advert.
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Makaretu.Dns;

namespace Ratgdo.StandIn;

public class Board : IDisposable
{
    readonly IPEndPoint endPoint;
    readonly string name;
    readonly TcpListener listener;
    readonly object gate = new();
    readonly List<TcpClient> streams = new();
    /// <summary>
    /// These states change only through stdin commands; a real board takes them from the opener it
    /// is wired to.
    /// </summary>
    readonly Dictionary<string, bool> sensors = new() { ["motion"] = false, ["obstruction"] = false, ["button"] = false };
    string doorState = "CLOSED", operation = "IDLE";
    double position;
    bool light, locked = true, disposed;
    CancellationTokenSource? travel;
    Timer? pinger;
    MulticastService? mdns;
    ServiceDiscovery? discovery;
    ServiceProfile? profile;

    /// <summary>Receives one line per request, stream and command.</summary>
    public Action<string>? Log { get; set; }

    public Board(string address, string name)
    {
        endPoint = IPEndPoint.Parse(address);
        this.name = name;
        listener = new TcpListener(endPoint);
    }

    public void Start()
    {
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
        pinger = new Timer(_ => Broadcast("ping", Ping()), null, 10000, 10000);
        // Makaretu leaves loopback out while another interface is up; this board lives on loopback only.
        mdns = new MulticastService(_ => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback)) { UseIpv6 = false };
        discovery = new ServiceDiscovery(mdns);
        var instance = new string(name.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray());
        profile = new ServiceProfile(instance, "_esphomelib._tcp", (ushort)endPoint.Port, new[] { endPoint.Address });
        profile.AddProperty("project_name", "ratgdo.esphome");
        profile.AddProperty("friendly_name", name);
        discovery.Advertise(profile);
        mdns.Start();
    }

    /// <summary>A stdin command: motion|obstruction|button on|off, or drop.</summary>
    public void command(string line)
    {
        var w = line.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        lock (gate)
        {
            if (w.Length == 2 && sensors.ContainsKey(w[0]) && w[1] is "on" or "off")
            {
                sensors[w[0]] = w[1] == "on";
                Broadcast("state", Sensor(w[0]));
            }
            else if (w is ["drop"])
            {
                foreach (var c in streams) Close(c);
                Log?.Invoke($"dropped {streams.Count} stream(s)");
                streams.Clear();
            }
            else if (w.Length > 0) Log?.Invoke("unknown command: " + line);
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            travel?.Cancel();
            pinger?.Dispose();
            foreach (var c in streams) Close(c);
            streams.Clear();
        }
        listener.Stop();
        try { if (profile != null) discovery?.Unadvertise(profile); } catch { }
        discovery?.Dispose();
        mdns?.Stop();
        mdns?.Dispose();
    }

    static string F(double d) => d.ToString(CultureInfo.InvariantCulture);
    string Ping() => $"{{\"title\":{JsonSerializer.Serialize(name)},\"comment\":\"\"}}";
    string Door() => $"{{\"id\":\"cover-door\",\"name_id\":\"cover/Door\",\"state\":\"{doorState}\",\"value\":{F(position)},\"position\":{F(position)},\"current_operation\":\"{operation}\"}}";
    string Light() => $"{{\"id\":\"light-light\",\"name_id\":\"light/Light\",\"state\":\"{(light ? "ON" : "OFF")}\"}}";
    string Lock() => $"{{\"id\":\"lock-lock\",\"name_id\":\"lock/Lock\",\"state\":\"{(locked ? "LOCKED" : "UNLOCKED")}\"}}";
    string Sensor(string s) => $"{{\"id\":\"binary_sensor-{s}\",\"name_id\":\"binary_sensor/{char.ToUpperInvariant(s[0])}{s[1..]}\",\"state\":\"{(sensors[s] ? "ON" : "OFF")}\",\"value\":{(sensors[s] ? "true" : "false")}}}";
    /// <summary>
    /// A fixed version string that never changes, unlike a real board's, which reports its
    /// installed firmware.
    /// </summary>
    const string Firmware = "{\"id\":\"text_sensor-firmware_version\",\"name_id\":\"text_sensor/Firmware Version\",\"state\":\"v2.5 stand-in\"}";

    static byte[] Event(string kind, string data) => Encoding.UTF8.GetBytes($"event: {kind}\ndata: {data}\n\n");

    void Broadcast(string kind, string data)
    {
        var bytes = Event(kind, data);
        lock (gate)
            foreach (var c in streams.ToArray())
                try { c.GetStream().Write(bytes); c.GetStream().Flush(); }
                catch { streams.Remove(c); Close(c); }
    }

    static void Close(TcpClient c)
    {
        try { c.Client.Shutdown(SocketShutdown.Both); } catch { }
        c.Close();
    }

    void Accept()
    {
        while (true)
        {
            TcpClient c;
            try { c = listener.AcceptTcpClient(); } catch { return; }
            new Thread(() => Serve(c)) { IsBackground = true }.Start();
        }
    }

    static string? ReadLine(Stream s)
    {
        var sb = new StringBuilder();
        for (int b; (b = s.ReadByte()) != '\n'; )
        {
            if (b < 0) return null;
            if (b != '\r') sb.Append((char)b);
        }
        return sb.ToString();
    }

    // One request per connection: answers carry "Connection: close", so no client keeps talking to a disposed board.
    void Serve(TcpClient c)
    {
        var net = c.GetStream();
        var input = new BufferedStream(net);
        try
        {
            var request = (ReadLine(input) ?? "").Split(' ');
            int length = 0;
            for (string? h; !string.IsNullOrEmpty(h = ReadLine(input)); )
                if (h.Split(':', 2) is [var k, var v] && k.Trim().Equals("content-length", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(v.Trim(), out length);
            for (int i = 0; i < length && input.ReadByte() >= 0; i++) { }
            var path = request.Length > 1 ? request[1].Split('?')[0] : "";
            var seg = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            if (request[0] == "GET" && seg is ["events"])
            {
                lock (gate)
                {
                    if (disposed) return;
                    net.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/event-stream\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n"));
                    foreach (var (k, d) in new[] { ("ping", Ping()), ("state", Door()), ("state", Light()), ("state", Lock()), ("state", Sensor("motion")),
                                                  ("state", Sensor("obstruction")), ("state", Sensor("button")), ("state", Firmware) })
                        net.Write(Event(k, d));
                    net.Flush();
                    streams.Add(c);
                    Log?.Invoke($"GET {path}: stream opened ({streams.Count} open)");
                }
                while (net.ReadByte() >= 0) { } // until the client, drop or Dispose closes it
                lock (gate) if (streams.Remove(c)) Log?.Invoke($"stream closed by client ({streams.Count} open)");
                return;
            }
            // Only POSTs of the actions listed in Post succeed. Every other request gets 404,
            // including a GET of one entity's state, which ESPHome's web_server answers with that
            // entity's JSON.
            bool ok = request[0] == "POST" && seg.Length == 3 && Post(seg[0], seg[1], seg[2]);
            Log?.Invoke($"{request[0]} {path}: {(ok ? 200 : 404)}");
            net.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {(ok ? "200 OK" : "404 Not Found")}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
        }
        catch (Exception) { lock (gate) streams.Remove(c); }
        finally { c.Close(); }
    }

    bool Post(string domain, string entity, string action)
    {
        lock (gate)
        {
            switch ($"{domain}/{entity}/{action}")
            {
                case "cover/Door/open": Travel("OPEN", 1); break;
                case "cover/Door/close": Travel("CLOSED", 0); break;
                case "cover/Door/stop":
                    travel?.Cancel();
                    operation = "IDLE";
                    Broadcast("state", Door());
                    break;
                case "light/Light/on" or "light/Light/off":
                    light = action == "on";
                    Broadcast("state", Light());
                    break;
                case "lock/Lock/lock" or "lock/Lock/unlock":
                    locked = action == "lock";
                    Broadcast("state", Lock());
                    break;
                default: return false;
            }
            return true;
        }
    }

    // Called under the gate: report the door on its way at once, at the target about a second later.
    void Travel(string target, double end)
    {
        travel?.Cancel();
        var t = travel = new CancellationTokenSource();
        doorState = "OPEN";
        operation = end > 0 ? "OPENING" : "CLOSING";
        // The position jumps to half-open whatever the start, and the target follows one second
        // later. A real board reports the positions its opener gives as the door actually moves.
        position = 0.5;
        Broadcast("state", Door());
        Task.Delay(1000, t.Token).ContinueWith(_ =>
        {
            lock (gate)
            {
                if (t.IsCancellationRequested) return;
                doorState = target;
                position = end;
                operation = "IDLE";
                Broadcast("state", Door());
            }
        });
    }
}

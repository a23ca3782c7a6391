// Stand-in for a ratgdo garage-door board (ESPHome web_server firmware), written from the driver's calls.
// Usage: ratgdo [ip:port (127.0.0.1:8080)] [name (Garage)]; stdin: motion|obstruction|button on|off, drop, quit.
namespace Ratgdo.StandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        var address = args.Length > 0 ? args[0] : "127.0.0.1:8080";
        var name = args.Length > 1 ? args[1] : "Garage";
        using var board = new Board(address, name) { Log = Console.WriteLine };
        board.Start();
        Console.WriteLine($"board \"{name}\" listening on http://{address}, advertised as _esphomelib._tcp");
        for (string? line; (line = Console.ReadLine()) != null && line.Trim() != "quit"; )
        {
            Console.WriteLine("command: " + line);
            board.command(line);
        }
        Console.WriteLine("quit");
    }
}

// The host's part, no more: starts the driver through its entry point, shows the setup step, applies
// the address list (first argument; empty: discovery only), prints each paired device as it appears
// and each change as it comes, and takes commands on stdin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Ratgdo;

// The returned controller is cast to the platform type; the cast throws InvalidCastException if
// the entry point returns anything else.
var platform = (CPLLCSDKPlatform)new EntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs());
var setup = platform.ConfigurationController;
// These are the paired devices printed so far, in the order first seen; a command's device number
// is the index here plus one.
var known = new List<DriverController>();
// This lock serializes console output and access to known between the platform's notices, device
// notices and the input loop.
var gate = new object();
// This holds the error text last printed. It starts empty while errors() never returns empty, so
// the first notice prints "errors: none" when there are none.
string shownErrors = "";

foreach (var step in setup.Definition.Steps)
    Console.WriteLine($"step {step.Id} (learn more: {step.LearnMoreUrl})");
foreach (var item in setup.Definition.Items)
    Console.WriteLine($"  {item.StepId}/{item.Id} \"{item.Label}\" = {item.Value}");

// A null or empty set gives "none"; otherwise the key: value pairs are joined with commas.
string errors(ConfigurationItemErrors e) => e == null || e.Count == 0 ? "none" : string.Join(", ", e.Select(x => $"{x.Key}: {x.Value}"));

string show(DriverController c)
{
    // Each paired device is cast to the extension base to read its availability and enabled flags;
    // a controller not derived from it would throw here.
    var e = (CPLLCSDKExtensionBase)c;
    var text = c switch
    {
        CPLLCSDKPairedEntry d => $"Entry \"{d.Name}\" {d.State} position {d.Position:0.##} {d.EntryError}",
        CPLLCSDKPairedLight l => $"Light \"{l.Name}\" {(l.isOn ? "on" : "off")} level {l.Level:0.##}",
        CPLLCSDKPairedSwitch s => $"Switch \"{s.Name}\" {s.Text}",
        CPLLCSDKPairedBinarySensor b => $"BinarySensor \"{b.Name}\" {b.Text}",
        _ => c.ControllerId,
    };
    return $"{known.IndexOf(c) + 1}: {text}{(e.isAvailable ? "" : " (unavailable)")}{(e.isEnabled ? "" : " (disabled)")}";
}

void changed(DriverController c)
{
    lock (gate) Console.WriteLine("~ " + show(c));
}

// The platform's notice: new paired devices, or the errors beside the setup items changed.
platform.StateChanged += _ =>
{
    lock (gate)
    {
        // ToList materializes the unseen devices before known is added to inside the loop.
        foreach (var c in platform.PairedDevices.Except(known).ToList())
        {
            known.Add(c);
            // The handler is subscribed once per device, on first sight, so each change prints one
            // "~" line.
            c.StateChanged += changed;
            Console.WriteLine("+ " + show(c));
        }
        // The rendered text is compared, so an error set is printed once and not repeated on later
        // notices.
        if (errors(setup.Errors) != shownErrors)
            Console.WriteLine("errors: " + (shownErrors = errors(setup.Errors)));
    }
};

void apply(string list)
{
    // The whole list goes as one IPAddress value of the "Setup" step; the returned set is that
    // call's errors.
    var result = setup.ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.DeviceCreation, "Setup",
        new Dictionary<string, DriverEntityValue?> { ["IPAddress"] = new DriverEntityValue(list) });
    // The errors are recorded so the next platform notice does not print the same text again.
    lock (gate) Console.WriteLine($"apply IPAddress=\"{list}\": errors: " + (shownErrors = errors(result)));
}

apply(args.Length > 0 ? string.Join(" ", args) : "");

for (string line; (line = Console.ReadLine()) != null;)
{
    // The line splits into at most three words: command, device number and value, with the third
    // keeping any remaining spaces; "position 2 0.5" gives three words.
    var w = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    if (w[0] == "quit") break;
    // The words after "address" are rejoined with single spaces into one list; a bare "address"
    // applies the empty list.
    if (w[0] == "address") { apply(w.Length > 1 ? string.Join(" ", w.Skip(1)) : ""); continue; }
    // Anything but "on" after debug, including nothing, turns debugging off.
    if (w[0] == "debug") { platform.onDebuggingStateChange(w.Length > 1 && w[1] == "on"); continue; }
    if (w[0] == "list") { lock (gate) known.ForEach(c => Console.WriteLine(show(c))); continue; }
    DriverController d;
    // The number is 1-based into known, so "open 2" picks known[1]. A missing, non-numeric or
    // out-of-range number gives null, which matches no case and prints the help line.
    lock (gate) d = w.Length > 1 && int.TryParse(w[1], out var n) && n >= 1 && n <= known.Count ? known[n - 1] : null;
    // The value is parsed with the invariant culture, so "0.5" is read the same in every locale; a
    // missing or unparsable value becomes 0, so "level 1" sets level 0.
    double v = w.Length > 2 && double.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : 0;
    // The match is on the command and the device type together, so "on" reaches a light or a
    // switch, and a command for the wrong kind prints help.
    switch (w[0], d)
    {
        case ("open", CPLLCSDKPairedEntry e): e.Open(); break;
        case ("close", CPLLCSDKPairedEntry e): e.Close(); break;
        case ("stop", CPLLCSDKPairedEntry e): e.Stop(); break;
        case ("position", CPLLCSDKPairedEntry e): e.SetPosition(v); break;
        case ("on", CPLLCSDKPairedLight l): l.On(); break;
        case ("off", CPLLCSDKPairedLight l): l.Off(); break;
        case ("level", CPLLCSDKPairedLight l): l.SetLevel(v); break;
        case ("on", CPLLCSDKPairedSwitch s): s.On(); break;
        case ("off", CPLLCSDKPairedSwitch s): s.Off(); break;
        default: Console.WriteLine("commands: list, open|close|stop N, position N V, on|off N, level N V, address LIST, debug on|off, quit"); break;
    }
}
// This is reached on quit or at the end of input.
platform.Dispose();
Console.WriteLine("disposed");

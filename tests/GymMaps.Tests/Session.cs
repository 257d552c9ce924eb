using System;
using System.IO;
using System.Linq;
using GymMaps.Example;
using UIFramework.UiExtensions;
using Xunit;

// The mod and the stand-ins keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GymMaps.Tests;

/// <summary>
/// One run of the mod as the example host drives it: a fresh game folder, a fresh Gym, the loader's steps, and
/// the console captured.
/// </summary>
public sealed class Session : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter output = new();

    public Session()
    {
        Folder = Path.Combine(Path.GetTempPath(), "GymMaps.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(MapFolder);
        Console.SetOut(output);
    }

    public string Folder { get; }
    public string MapFolder => Path.Combine(Folder, "UserData", "GymMaps");
    public Host Host { get; private set; }
    public string Output => output.ToString();

    public Session Start()
    {
        Host = new Host(Folder);
        // Settings outlive a run in static state, so the menu's shown values are applied again.
        foreach (var entry in Host.Menu.Categories.SelectMany(c => c.Entries).Where(e => e.UiExtension is IUserEditedNotifier))
            entry.TryApply(entry.ModelBoxedValue);
        return this;
    }

    /// <summary>Runs the commands as typed into the example and returns what they printed.</summary>
    public string Run(params string[] commands)
    {
        int start = output.GetStringBuilder().Length;
        foreach (string command in commands) Host.Run(command);
        return output.ToString()[start..];
    }

    /// <summary>Writes a map; each shape is "NAME X|Y|Z SX|SY|SZ [RX|RY|RZ [R|G|B]]", and the name may hold spaces.</summary>
    public void Map(string file, params string[] shapes)
    {
        var lines = shapes.Select(shape => shape.Split(' ')).SelectMany(parts =>
        {
            int numbers = parts.Reverse().TakeWhile(p => p.Contains('|')).Count();
            string[] values = parts[^numbers..];
            return new[] { string.Join(' ', parts[..^numbers]), numbers > 3 ? values[3] : "0.5|0.5|0.5", values[0], numbers > 2 ? values[2] : "0|0|0", values[1] };
        });
        File.WriteAllLines(Path.Combine(MapFolder, file), lines.Prepend(shapes.Length.ToString()));
    }

    /// <summary>Writes a map, switches trigger commands on, refreshes the list and loads the map from the menu.</summary>
    public Session Load(string map, params string[] shapes)
    {
        Map(map, shapes);
        Run("set TriggerCommands true", "press Refresh", "set Map " + map, "press Load");
        return this;
    }

    /// <summary>The end of the example's input: the mod is shut down.</summary>
    public void Stop()
    {
        Host?.Stop();
        Host = null;
    }

    public string[] Dropdown() => Host.Menu.Categories.SelectMany(c => c.Entries).Select(e => e.UiExtension)
        .OfType<DynamicDropdownDescriptor>().Single().GetDropdownItems().Select(item => (string)item.Value).ToArray();

    public void Dispose()
    {
        Stop();
        Console.SetOut(console);
        Directory.Delete(Folder, true);
    }
}

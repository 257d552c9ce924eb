/*
 * Dispatches commands attached to map trigger primitives. A command's first space-separated word
 * is its name, and the rest is its argument text. Handlers live in a case-insensitive registry
 * filled by Boot or by outside callers through Register. Sound clip ids, map teleport buttons and
 * map.load commands are parsed directly rather than registered. Validate checks every OnEnter and
 * OnLoad command when a map loads; Run executes them only while Enabled and gameplay is allowed,
 * logging any failure. ResetMap clears per-map feature state, and Shutdown also drops all
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace GymMaps;

/// <summary>
/// Passed to handlers. PrimitiveName is captured once at construction, while MapName reads Runtime
/// each time it is accessed.
/// </summary>
public sealed class CommandContext
{
    public string PrimitiveName { get; }
    public string MapName => Runtime.ActiveName;
    public GameObject Primitive { get; }
    internal CommandContext(GameObject primitive) { Primitive = primitive; PrimitiveName = primitive.name; }
}

public static class MapCommands
{
    private static readonly Dictionary<string, Action<CommandContext, string>> handlers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One timer is shared by every trigger on the map, and ResetMap resets it.
    /// </summary>
    private static readonly Stopwatch timer = new();
    internal static bool Enabled { get; private set; }

    internal static void SetEnabled(bool enabled) { Enabled = enabled; }

    public static void Register(string name, Action<CommandContext, string> callback)
    {
        // The name cannot contain a space because Name splits at the first space. Parentheses and
        // '=' belong to tag syntax such as (Height=NUMBER).
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { ' ', '(', ')', '=' }) >= 0) throw new ArgumentException("Command name must be one word.");
        if (callback == null) throw new ArgumentNullException(nameof(callback));
        // A duplicate name throws instead of replacing the existing handler.
        if (!handlers.TryAdd(name, callback)) throw new ArgumentException("Command already registered: " + name);
    }

    public static bool Unregister(string name) => handlers.Remove(name);

    /// <summary>
    /// Example: "log hello world" gives "log".
    /// </summary>
    private static string Name(string command) => command.Split(new[] { ' ' }, 2)[0];

    /// <summary>
    /// Throws FormatException at the first invalid command. Map buttons are checked before map.load
    /// commands, and a sound command with a bad id throws inside IsCommand.
    /// </summary>
    internal static void Validate(TriggerTags tags)
    {
        foreach (var command in tags.OnEnter.Concat(tags.OnLoad))
        {
            // Checked here because the killfloor handler dereferences Height without checking it.
            if (Name(command).Equals("interface.killfloor.height", StringComparison.OrdinalIgnoreCase) && !tags.Height.HasValue)
                throw new FormatException("interface.killfloor.height requires a (Height=NUMBER) tag.");
            if (TryMapButton(command, out var reference))
            {
                Runtime.ResolveMap(reference);
                continue;
            }
            if (TryMapLoad(command, out var targetMap, out _)) Runtime.ResolveMap(targetMap);
            else if (!GameSounds.IsCommand(command) && !handlers.ContainsKey(Name(command)))
                throw new FormatException("Unknown map command: " + Name(command));
        }
    }

    internal static void Boot()
    {
        // Boot leaves execution off; SetEnabled(true) must be called before Run does anything.
        SetEnabled(false);
        Register("log", (c, args) => MelonLogger.Msg("[MapTrigger] " + c.PrimitiveName + ": " + args));
        Register("status", (c, args) => Runtime.ReportTrigger(args));
        Register("timer.start", (c, args) => { timer.Restart(); Runtime.ReportTrigger("Timer started"); });
        Register("timer.stop", (c, args) => { timer.Stop(); Runtime.ReportTrigger($"Finish: {timer.Elapsed.TotalSeconds:F3}s"); });
        Register("timer.reset", (c, args) => { timer.Reset(); Runtime.ReportTrigger("Timer reset"); });
        Register("structure.summon.cube", (c, args) => LoadFeatures.SummonCube(c.Primitive));
        // "disk" and "disc" both map to the same Disc resource.
        foreach (var shape in new Dictionary<string, string> { ["wall"]="Wall", ["pillar"]="Pillar", ["ball"]="Ball", ["disk"]="Disc", ["disc"]="Disc" })
            Register("structure.summon." + shape.Key, (c, args) => LoadFeatures.Summon(c.Primitive, shape.Value));
        Register("summon.asset.button.interface.teleport.gym", (c, args) => AssetButtons.SpawnGym(c.Primitive));
        Register("interface.respawn.start", (c, args) => RespawnPoint.Set(c.Primitive));
        // Re-parses the primitive's name for the height; Validate has already ensured the tag
        // exists.
        Register("interface.killfloor.height", (c, args) => MapTools.SetKillFloorHeight(TriggerTags.Parse(c.PrimitiveName).Height!.Value));
        Register("play.sound.telephone", (c, args) => TelephoneSound.Play(c.Primitive));
        Register("play.sound.firework", (c, args) => FireworkSound.Play(c.Primitive));
    }

    internal static void ResetMap()
    {
        timer.Reset();
        TelephoneSound.Clear();
        FireworkSound.Clear();
        GameSounds.Clear();
        LoadFeatures.Clear();
        RespawnPoint.Clear();
        MapTools.Clear();
        AssetButtons.Clear();
    }

    /// <summary>
    /// Clearing the handlers lets a later Boot register the same names without duplicate errors.
    /// </summary>
    internal static void Shutdown() { handlers.Clear(); ResetMap(); }

    /// <summary>
    /// Returns false only without the prefix; otherwise it returns true or throws. Example:
    /// "map.load.Arena.North.append" gives target "Arena.North" and append true. "map.load.replace"
    /// throws, because its last dot (index 8) is not past the prefix length of 9.
    /// </summary>
    private static bool TryMapLoad(string command, out string target, out bool append)
    {
        target = null; append = false;
        if (!command.StartsWith("map.load.", StringComparison.OrdinalIgnoreCase)) return false;
        var lastDot = command.LastIndexOf('.');
        if (lastDot <= "map.load.".Length) throw new FormatException("Map command needs a map name and replace/append: " + command);
        var mode = command.Substring(lastDot + 1);
        append = mode.Equals("append", StringComparison.OrdinalIgnoreCase);
        if (!append && !mode.Equals("replace", StringComparison.OrdinalIgnoreCase)) throw new FormatException("Map command must end in .replace or .append: " + command);
        target = command.Substring("map.load.".Length, lastDot - "map.load.".Length);
        return true;
    }

    private static bool TryMapButton(string command, out string mapName)
    {
        const string prefix = "summon.asset.button.interface.teleport.map.";
        mapName = null;
        if (!command.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        mapName = command.Substring(prefix.Length);
        if (string.IsNullOrWhiteSpace(mapName)) throw new FormatException("Map button requires a destination map name.");
        return true;
    }

    internal static void Run(GameObject primitive, string command)
    {
        if (!Enabled || !Runtime.GameplayAllowed) return;
        var name = Name(command);
        // Takes the text after the first space, or "" if there is none. Example: "status Hello
        // there" gives "Hello there".
        var args = command.Length > name.Length ? command.Substring(name.Length + 1) : "";
        try
        {
            // Sound ids are tried first, then map buttons, then map.load, then the registry.
            // Unknown names are ignored here because Validate already rejected them.
            if (GameSounds.IsCommand(command))
            {
                GameSounds.Play(primitive, command);
                return;
            }
            if (TryMapButton(command, out var mapReference))
            {
                AssetButtons.SpawnMap(primitive, mapReference);
                return;
            }
            if (TryMapLoad(command, out var targetMap, out var append))
            {
                Runtime.Request(Runtime.ResolveMap(targetMap), append, false);
                return;
            }
            if (handlers.TryGetValue(name, out var action)) action(new CommandContext(primitive), args);
        }
        catch (Exception exception) { MelonLogger.Warning("[MapTrigger] " + primitive.name + ": " + exception.Message); }
    }
}

/*
 * Parses map text into entries: a count line, then five lines per object holding a name, colour,
 * position, rotation and scale. The name must begin with a supported primitive, each other line is
 * three pipe-separated finite numbers, and trigger tags are parsed from the name and checked
 * against the shape. MapEntry.Has then answers category questions from the name's parenthesised
 * modifiers or its plain text, where the plain-text check ignores everything from an event onward.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace GymMaps;

public sealed class MapEntry
{
    public string Name = "";
    public string Shape = "";
    public float[] Color = Array.Empty<float>();
    public float[] Position = Array.Empty<float>();
    public float[] Rotation = Array.Empty<float>();
    public float[] Scale = Array.Empty<float>();
    public TriggerTags Tags = new();
    public bool Has(string category)
    {
        // Known categories also match their one-letter modifier, so "(D)" counts as death; any
        // other category only matches itself.
        string shortName = category.ToLowerInvariant() switch { "invisible" => "i", "wall" => "w", "environment" => "e", "visual" => "v", "death" => "d", _ => category };
        foreach (Match modifier in Regex.Matches(Name, @"\(([^()]*)\)"))
            if (modifier.Groups[1].Value.Equals(category, StringComparison.OrdinalIgnoreCase) || modifier.Groups[1].Value.Equals(shortName, StringComparison.OrdinalIgnoreCase)) return true;

        // Templates are metadata. A path or filename containing a word such as
        // "Death" must not become a gameplay category unless explicitly tagged.
        string withoutModifiers = Regex.Replace(Name, @"\([^()]*\)", "");
        var eventMatch = Regex.Match(withoutModifiers, @"\.On(?:TriggerEnter|MapLoad)\.", RegexOptions.IgnoreCase);
        // Cutting at the event keeps template text out of the search:
        // "Cube.OnTriggerEnter.DeathPit" asked for "death" leaves "Cube" and returns false.
        if (eventMatch.Success) withoutModifiers = withoutModifiers[..eventMatch.Index];
        return withoutModifiers.IndexOf(category, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

public static class MapFile
{
    public static readonly string[] Files = { "slipnslide.txt", "rings3.txt", "towers.txt", "rings.txt" };
    public static readonly string[] Labels = { "Slip 'n Slide", "Rings 3", "Towers", "Rings" };

    public static MapEntry[] Read(string path) => Parse(File.ReadAllLines(path));

    public static MapEntry[] Parse(string[] lines)
    {
        int lastContent = lines.Length;
        while (lastContent > 0 && string.IsNullOrWhiteSpace(lines[lastContent - 1])) lastContent--;
        // Trailing blank lines are ignored and a leading byte-order mark is trimmed from the
        // count, which must be 1 to 10,000.
        if (lastContent == 0 || !int.TryParse(lines[0].Trim().Trim('\uFEFF'), out int count) || count < 1 || count > 10_000)
            throw new FormatException("Invalid object count.");
        // Blank lines inside the file count as content, so two objects need exactly 11 lines up to
        // the last non-blank one.
        if (lastContent != 1 + count * 5) throw new FormatException("Object count does not match the five-line records.");

        var entries = new MapEntry[count];
        for (int i = 0; i < count; i++)
        {
            int line = 1 + i * 5;
            string name = lines[line].Trim();
            string shape = "";
            // Shape is a case-insensitive prefix match, so "cubeKillFloor" becomes "Cube".
            foreach (string candidate in new[] { "Capsule", "Cube", "Cylinder", "Plane", "Quad", "Sphere" })
                if (name.StartsWith(candidate, StringComparison.OrdinalIgnoreCase)) { shape = candidate; break; }
            // line + 1 turns the zero-based index into a one-based file line for the message.
            if (shape.Length == 0) throw new FormatException($"Unsupported primitive at line {line + 1}: {name}");

            var entry = new MapEntry
            {
                Name = name,
                Shape = shape,
                Color = Triple(lines[line + 1]),
                Position = Triple(lines[line + 2]),
                Rotation = Triple(lines[line + 3]),
                Scale = Triple(lines[line + 4]),
            };
            // Any zero axis is rejected; negative scale passes.
            foreach (float value in entry.Scale) if (value == 0f) throw new FormatException("Zero scale: " + name);
            entry.Tags = TriggerTags.Parse(name);
            if (entry.Tags.Marker && shape != "Cube") throw new FormatException("Event markers must be Cube primitives: " + name);
            entries[i] = entry;
        }
        return entries;
    }

    private static float[] Triple(string line)
    {
        string[] parts = line.Split('|');
        // Exactly three parts are needed, so "1|2" or "1|2|3|4" throws, and NaN or Infinity parse
        // but are then rejected.
        if (parts.Length != 3) throw new FormatException("Expected three pipe-separated numbers.");
        var values = new float[3];
        for (int i = 0; i < 3; i++)
            if (!float.TryParse(parts[i], NumberStyles.Float | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out values[i]) || !float.IsFinite(values[i]))
                throw new FormatException("Invalid or non-finite number.");
        return values;
    }
}

/*
 * Reads trigger settings from an object name: at most one dot event such as ".OnTriggerEnter.Door"
 * outside parentheses, plus parenthesised key or key=value tags. An event marks the object as a
 * trigger-only marker and files its template under OnEnter or OnLoad; tags add commands, cooldown,
 * height and flags. Malformed input throws FormatException, while parenthesised text with an
 * unknown key is left alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GymMaps;

public sealed class TriggerTags
{
    public readonly List<string> OnEnter = new();
    public readonly List<string> OnLoad = new();
    public bool TriggerOnly;
    public bool Once;
    public bool Placeholder;
    /// <summary>
    /// Default 0.5; a Cooldown tag may replace it with any finite non-negative value, the last tag
    /// winning.
    /// </summary>
    public double Cooldown = .5;
    public bool Marker;
    public float? Height;

    public static TriggerTags Parse(string name)
    {
        var result = new TriggerTags();
        string withoutTags = Regex.Replace(name, @"\([^()]*\)", "");
        // The lookahead needs a dot or the end after the event, so ".OnTriggerEntered" is not an
        // event.
        var eventMatches = Regex.Matches(withoutTags, @"\.On(?:TriggerEnter|MapLoad)(?=\.|$)", RegexOptions.IgnoreCase);
        if (eventMatches.Count > 1) throw new FormatException("Use one dot event per marker: " + name);
        if (eventMatches.Count == 1)
        {
            var eventMatch = eventMatches[0];
            string value = withoutTags[(eventMatch.Index + eventMatch.Length)..];
            if (!value.StartsWith(".")) throw new FormatException("Event requires a template: " + name);
            // A trailing suffix of three or more digits is dropped: "Door.001" becomes "Door".
            value = Regex.Replace(value[1..], @"\.\d{3,}$", "");
            // Templates start with a letter and use letters, digits, _, . or -, with no trailing
            // or doubled dot.
            if (!Regex.IsMatch(value, @"^[A-Za-z][A-Za-z0-9_.-]*$") || value.EndsWith(".") || value.Contains(".."))
                throw new FormatException("Invalid event template: " + name);
            result.Marker = true;
            result.TriggerOnly = true;
            (string.Equals(eventMatch.Value, ".OnMapLoad", StringComparison.OrdinalIgnoreCase) ? result.OnLoad : result.OnEnter).Add(value);
        }

        // Parenthesised names are metadata. Parentheses elsewhere are valid names.
        foreach (Match tag in Regex.Matches(name, @"\((?:OnEnter|Cooldown|Height|Trigger|Once|Placeholder)\b", RegexOptions.IgnoreCase))
        {
            int close = name.IndexOf(')', tag.Index), open = name.IndexOf('(', tag.Index + 1);
            // A known tag must close before any new one opens: "(Once" or "(Height=(2)" throws.
            if (close < 0 || (open >= 0 && open < close)) throw new FormatException("Unclosed trigger tag: " + name);
        }
        foreach (Match tag in Regex.Matches(name, @"\(([^()]*)\)"))
        {
            string body = tag.Groups[1].Value.Trim();
            int separator = body.IndexOf('=');
            // The key is split at the first '=' and lower-cased, so "COOLDOWN=2" matches.
            string key = (separator < 0 ? body : body[..separator]).Trim().ToLowerInvariant();
            string value = separator < 0 ? "" : body[(separator + 1)..].Trim();
            switch (key)
            {
                case "onenter":
                    if (value.Length == 0) throw new FormatException("Empty OnEnter command: " + name);
                    result.OnEnter.Add(value); break;
                case "cooldown":
                    if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result.Cooldown) || !double.IsFinite(result.Cooldown) || result.Cooldown < 0)
                        throw new FormatException("Invalid Cooldown: " + name);
                    break;
                case "height":
                    // A second Height tag throws even if its value is valid.
                    if (result.Height.HasValue || !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float height) || !float.IsFinite(height))
                        throw new FormatException("Height requires one finite world Y value: " + name);
                    result.Height = height; break;
                case "trigger":
                case "once":
                case "placeholder":
                    // Flags reject any '=', even an empty "(Once=)".
                    if (separator >= 0) throw new FormatException("Flag tag takes no value: " + body);
                    if (key == "trigger") result.TriggerOnly = true;
                    if (key == "once") result.Once = true;
                    if (key == "placeholder") result.Placeholder = true;
                    break;
            }
        }
        // Placeholders may still carry Trigger, Once, Cooldown or Height.
        if (result.Placeholder && (result.OnEnter.Count > 0 || result.OnLoad.Count > 0))
            throw new FormatException("A Placeholder cannot also run OnEnter commands: " + name);
        return result;
    }
}

/*
 * Plays loaded game audio clips named by trigger commands of the form Prefix + "id-" + hex of the
 * clip name's UTF-8 bytes. ExportCatalog writes every clip currently in memory to
 * sound-templates.md as ready-made command lines built with Token. Decode reverses Token and is
 * used both to check commands at load time (IsCommand) and to find the clip at play time (Play).
 * Play creates a short-lived 3D AudioSource object at the marker and records it in the shared
 * playing list, and Clear destroys everything still in that list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MelonLoader;
using UnityEngine;

namespace GymMaps;

internal static class GameSounds
{
    /// <summary>
    /// Matched case-insensitively, and the rest of the command must be a token in the form Token
    /// produces.
    /// </summary>
    private const string Prefix = "play.sound.clip.";
    /// <summary>
    /// Temporary player objects: Play prunes destroyed entries from this list and Clear destroys
    /// the rest.
    /// </summary>
    private static readonly List<GameObject> playing = new();

    /// <summary>
    /// Example: the name "ab" has bytes 0x61 0x62, giving "id-6162" (Convert.ToHexString writes
    /// uppercase hex).
    /// </summary>
    private static string Token(string name) => "id-" + Convert.ToHexString(Encoding.UTF8.GetBytes(name));

    /// <summary>
    /// Returns false only when the prefix is missing. With the prefix, a malformed id throws
    /// FormatException rather than returning false, so Validate rejects bad sound ids when the map
    /// loads.
    /// </summary>
    internal static bool IsCommand(string command)
    {
        if (!command.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
        // The result is discarded; the call is made only for its validation throw.
        Decode(command);
        return true;
    }

    private static string Decode(string command)
    {
        var token = command.Substring(Prefix.Length);
        if (!token.StartsWith("id-", StringComparison.OrdinalIgnoreCase)) throw new FormatException("Sound clip commands require an id from sound-templates.md.");
        try
        {
            // Strict UTF8Encoding makes invalid byte sequences throw DecoderFallbackException, and
            // odd-length or non-hex text makes FromHexString throw FormatException; the catch
            // below turns both into one message.
            var clipName = new UTF8Encoding(false, true).GetString(Convert.FromHexString(token.Substring(3)));
            if (string.IsNullOrWhiteSpace(clipName)) throw new FormatException();
            return clipName;
        }
        catch (Exception exception) when (exception is FormatException || exception is DecoderFallbackException) { throw new FormatException("Invalid sound clip id."); }
    }

    internal static void ExportCatalog()
    {
        try
        {
            var lines = new List<string>
            {
                "Loaded game audio clips. Enable trigger commands before use.",
                "Refresh this catalog after visiting scenes that load additional sounds."
            };
            // The implicit Unity check drops destroyed clips, and ordinal Distinct plus OrderBy
            // keep the catalog stable. Only clips already loaded are listed, which is why the
            // header asks for a refresh after visiting other scenes.
            foreach (var name in Resources.FindObjectsOfTypeAll<AudioClip>().Where(c => c).Select(c => c.name).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal))
            {
                lines.Add("Asset: " + name);
                // Each clip gets two templates with the same command, one on trigger entry and one
                // on map load.
                lines.Add("CubeSound.OnTriggerEnter." + Prefix + Token(name));
                lines.Add("CubeSound.OnMapLoad." + Prefix + Token(name));
            }
            Directory.CreateDirectory(Runtime.MapDirectory);
            var path = Path.Combine(Runtime.MapDirectory, "sound-templates.md");
            File.WriteAllLines(path, lines);
            Runtime.ReportTrigger("Sound templates exported to " + path);
        }
        catch (Exception exception) { MelonLogger.Warning("Sound catalog: " + exception.Message); }
    }

    internal static void Play(GameObject marker, string command)
    {
        // A bad id throws here, before any lookup; MapCommands.Run catches the exception and logs
        // it.
        var clipName = Decode(command);
        AudioClip clip = null;
        // The first in-memory clip with an exact ordinal name match wins; Resources.Load is only a
        // fallback that treats the name as a Resources path.
        foreach (var candidate in Resources.FindObjectsOfTypeAll<AudioClip>()) { if (candidate && candidate.name.Equals(clipName, StringComparison.Ordinal)) { clip = candidate; break; } }
        if (!clip) clip = Resources.Load<AudioClip>(clipName);
        if (!clip) throw new InvalidOperationException("Sound asset is not loaded: " + clipName);
        // Prunes players that have already destroyed themselves, so the list does not grow with
        // each play.
        playing.RemoveAll(go => !go);
        var player = new GameObject("GymMaps.Sound." + clipName);
        playing.Add(player);
        try
        {
            player.transform.position = marker.transform.position;
            var source = player.AddComponent<AudioSource>();
            source.playOnAwake = false; source.loop = false; source.clip = clip;
            // Copies the mixer group and volume from another AudioSource already using this clip,
            // so the sound follows the game's mixing; if none exists, the defaults stay.
            foreach (var existing in Resources.FindObjectsOfTypeAll<AudioSource>())
                if (existing && existing != source && existing.clip == clip) { source.outputAudioMixerGroup = existing.outputAudioMixerGroup; source.volume = existing.volume; break; }
            // Fully 3D, with falloff starting at 2 units and ending at 30.
            source.pitch = 1f; source.spatialBlend = 1f; source.minDistance = 2f; source.maxDistance = 30f;
            source.Play();
            // The object is destroyed a quarter second after the clip ends; its list entry stays
            // until the next prune or Clear.
            UnityEngine.Object.Destroy(player, clip.length + 0.25f);
        }
        catch { UnityEngine.Object.Destroy(player); throw; }
    }

    internal static void Clear()
    {
        foreach (var go in playing) if (go) UnityEngine.Object.Destroy(go);
        playing.Clear();
    }
}

/*
 * Copies map text files embedded in the assembly into the maps directory once. Each resource is
 * written to a uniquely named temp file, parsed with MapFile.Read as a check, then moved into
 * place without overwriting anything already there. The marker file is written only when every
 * resource was either already present or added. A failed copy is therefore retried on the next
 * call, while files already present are left alone.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader;

namespace GymMaps;

internal static class DefaultMaps
{
    private const string Prefix = "GymMaps.DefaultMaps.";

    internal static void AddMissing(string directory)
    {
        Directory.CreateDirectory(directory);
        string marker = Path.Combine(directory, ".default-maps-installed");
        if (File.Exists(marker))
            return;

        Assembly assembly = typeof(DefaultMaps).Assembly;
        int added = 0;
        bool complete = true;
        foreach (string name in assembly.GetManifestResourceNames().Where(name =>
                     name.StartsWith(Prefix, StringComparison.Ordinal)
                     && name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
        {
            // Strips the prefix, e.g. GymMaps.DefaultMaps.Arena.txt becomes Arena.txt; the check
            // below rejects names with invalid characters or any directory part.
            string fileName = name.Substring(Prefix.Length);
            string temporary = null;
            try
            {
                if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                    || !Path.GetFileName(fileName).Equals(fileName, StringComparison.Ordinal))
                    throw new InvalidDataException("Invalid bundled map filename.");
                string destination = Path.Combine(directory, fileName);
                if (File.Exists(destination))
                    continue;

                temporary = Path.Combine(
                    directory,
                    ".GymMaps-" + Guid.NewGuid().ToString("N") + ".tmp");
                // CreateNew fails instead of overwriting if the temp path already exists.
                using (Stream source = assembly.GetManifestResourceStream(name)
                                        ?? throw new InvalidDataException("Bundled map resource unavailable."))
                using (var output = new FileStream(
                           temporary, FileMode.CreateNew,
                           FileAccess.Write, FileShare.None))
                    source.CopyTo(output);
                // Reading the copy throws on a map that doesn't parse, which skips the move and
                // marks the run incomplete.
                MapFile.Read(temporary);
                try
                {
                    File.Move(temporary, destination);
                    added++;
                }
                catch (IOException) when (File.Exists(destination))
                {
                    // Another process or User edit beat us to it; User files win.
                }
            }
            catch (Exception exception)
            {
                complete = false;
                MelonLogger.Warning($"[GymMaps] Could not add default map {fileName}: {exception.Message}");
            }
            finally
            {
                // After a successful move the temp path no longer exists, and File.Delete does
                // nothing for a missing file.
                if (temporary != null)
                {
                    try
                    {
                        File.Delete(temporary);
                    }
                    catch (Exception exception)
                    {
                        MelonLogger.Warning("[GymMaps] Temporary map cleanup: " + exception.Message);
                    }
                }
            }
        }
        if (added > 0)
            MelonLogger.Msg($"[GymMaps] Added {added} bundled default maps to {directory}");
        if (complete)
            File.WriteAllText(marker, "Default maps installed once.");
    }
}

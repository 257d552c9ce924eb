/*
 * Drives the mod through its menu inside a Session and checks status text, the map dropdown, scene
 * objects and console output after each job. Each test builds a fresh Session over a temporary
 * game folder, so map files written with Map or File calls are in the map folder before Refresh or
 * Load reads them. Presses, settings and scene changes go through Session.Run as typed commands,
 * and the static Runtime values are read back afterwards. Disposing the session stops the mod and
 * deletes the folder.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace GymMaps.Tests;

/// <summary>Jobs driven from the menu: start, refresh, load, unload, tools, scene changes and shutdown.</summary>
public class MenuJobTests
{
    /// <summary>
    /// The four bundled maps in name order; Dropdown is compared against this array element by
    /// element, so the order matters.
    /// </summary>
    private static readonly string[] Bundled = { "rings.txt", "rings3.txt", "slipnslide.txt", "towers.txt" };

    [Fact]
    public void StartInstallsBundledMapsOnceAndKeepsUserFiles()
    {
        // A user towers.txt exists before the first Start, so only the other three bundled maps
        // are installed and the count in the output is 3.
        using var session = new Session();
        session.Map("towers.txt", "CubeMine 0|0|0 1|1|1");
        session.Start();
        Assert.Contains("Added 3 bundled default maps", session.Output);
        // The user's file keeps its own content and is not replaced by the bundled towers map.
        Assert.Contains("CubeMine", File.ReadAllText(Path.Combine(session.MapFolder, "towers.txt")));
        Assert.Equal(Bundled, session.Dropdown());

        // After rings.txt is deleted, a second Start does not install it again, so the dropdown
        // loses only its first entry.
        File.Delete(Path.Combine(session.MapFolder, "rings.txt"));
        session.Stop();
        session.Start();
        Assert.Equal(Bundled.Skip(1), session.Dropdown());
    }

    [Fact]
    public void RefreshListsValidMapsAndCountsInvalidFiles()
    {
        using var session = new Session().Start();
        session.Map("course.txt", "CubeFloor 0|0|0 4|1|4");
        // The header says 3 records but only one line follows, so Refresh skips the file as
        // invalid: 4 bundled maps plus course.txt make the 5 found.
        File.WriteAllText(Path.Combine(session.MapFolder, "broken.txt"), "3\nCube");
        session.Run("press Refresh");
        Assert.Equal("Found 5 maps; skipped 1 invalid files. Active: None", Runtime.Status);
        // The dropdown is sorted by file name, which puts course.txt first.
        Assert.Equal(Bundled.Prepend("course.txt").OrderBy(f => f), session.Dropdown());
    }

    [Fact]
    public void LoadBuildsTheMapOrKeepsThePreviousOne()
    {
        using var session = new Session().Start();
        // The fifth shape has a red colour, while the other four take the default grey that
        // Session.Map writes.
        session.Map("course.txt", "CubeFloor 0|0|0 4|1|4", "CubeRock(Environment) 3|0|0 1|1|1", "SphereGlow(v) 0|3|0 1|1|1",
            "CubeZone(OnEnter=log hi)(Trigger) 0|1|3 1|1|1", "CylinderRed 0|0|6 1|1|1 0|0|0 1|0|0");
        session.Map("bad.txt", "Cube(OnEnter=fly away) 0|0|0 1|1|1");
        // Both files are listed after Refresh; the bad command in bad.txt is only reported when
        // that map is loaded.
        session.Run("press Refresh", "set Map course.txt", "press Load");
        // Only CubeZone has an OnEnter command, so it is the single entry trigger among the five
        // objects.
        Assert.Equal("Loaded course - 5 objects, 1 entry triggers", Runtime.Status);
        Assert.Equal(9, GameObject.Find("CubeFloor").layer);
        Assert.Equal(10, GameObject.Find("CubeRock(Environment)").layer);
        // Solid shapes get a mesh collider: plain ones on layer 9 and (Environment) ones on layer
        // 10.
        Assert.All(new[] { "CubeFloor", "CubeRock(Environment)" }, n => Assert.NotNull(GameObject.Find(n).GetComponent<MeshCollider>().sharedMesh));
        foreach (string name in new[] { "SphereGlow(v)", "CubeZone(OnEnter=log hi)(Trigger)" })
        {
            // The visual (v) shape and the trigger shape stay on layer 0 and have no collider of
            // any kind.
            Assert.Equal(0, GameObject.Find(name).layer);
            Assert.Empty(GameObject.Find(name).GetComponents<Collider>());
        }
        // The renderers under GymMaps.ActiveMap use two distinct shared materials, matching the
        // two colours in the file.
        Assert.Equal(2, GameObject.Find("GymMaps.ActiveMap").GetComponentsInChildren<Renderer>().Select(r => r.sharedMaterial).Distinct().Count());

        session.Run("set Map bad.txt", "press Load");
        // A failed load leaves the previous map loaded, with its name and object count unchanged.
        Assert.Equal("Load failed; previous map kept. Unknown map command: fly", Runtime.Status);
        Assert.Equal("course", Runtime.ActiveName);
        Assert.Equal(5, Runtime.ActiveCount);

        // Leaving the Gym clears the map, and Load is refused while outside it.
        session.Run("scene Park", "set Map course.txt", "press Load");
        Assert.Equal("GymMaps disabled outside the Gym (matches and Park).", Runtime.Status);
        Assert.Equal("None", Runtime.ActiveName);
    }

    [Fact]
    public void UnloadRemovesTheMap()
    {
        using var session = new Session().Start();
        session.Run("set Map towers.txt", "press Load", "press Unload");
        Assert.Equal("Custom map unloaded. Active: None", Runtime.Status);
        // FindObjectsOfTypeAll also returns inactive objects, so disabled leftovers from the map
        // would fail the check as well.
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name is "CubeBridge" or "GymMaps.ActiveMap");
    }

    [Fact]
    public void ExportWritesEachLoadedClipWithItsCommands()
    {
        using var session = new Session().Start();
        // The export goes into the map folder as sound-templates.md.
        session.Run("press Export sound templates");
        string path = Path.Combine(session.MapFolder, "sound-templates.md");
        Assert.Equal("Sound templates exported to " + path, Runtime.Status);
        string[] lines = File.ReadAllLines(path);
        // Each loaded clip has an "Asset:" header followed by its trigger-entry command and then
        // its map-load command.
        int bell = System.Array.IndexOf(lines, "Asset: Gym_Bell");
        Assert.Equal("CubeSound.OnTriggerEnter.play.sound.clip.id-47796D5F42656C6C", lines[bell + 1]);
        Assert.Equal("CubeSound.OnMapLoad.play.sound.clip.id-47796D5F42656C6C", lines[bell + 2]);
        // Four clips are loaded, so the file has four headers.
        Assert.Equal(4, lines.Count(l => l.StartsWith("Asset: ")));
    }

    [Fact]
    public void InspectLogsOneStateLine()
    {
        using var session = new Session().Start();
        // The Multiline option anchors the pattern to a single console line, so the whole state
        // must be printed on one line.
        Assert.Matches(new Regex(@"^\[GymMaps\] Gym=True; active=towers; count=6; busy=False; maps=4; status=Loaded towers - 6 objects, 0 entry triggers$", RegexOptions.Multiline),
            session.Run("set Map towers.txt", "press Load", "press Inspect"));
    }

    [Fact]
    public void RunTestsPassesOnTheBundledMaps()
    {
        using var session = new Session().Start();
        // The wait gives the self-tests time to finish before the log is read; each bundled map,
        // unload and cancelling a pending load must report a pass.
        string log = session.Run("press Run tests", "wait 200");
        Assert.All(Bundled.Append("unload").Append("cancel pending load"), test => Assert.Contains("TEST PASS " + test, log));
        Assert.DoesNotContain("TEST FAIL", log);
    }

    [Fact]
    public void LeavingTheGymClearsTheMapAndComingBackMakesItReady()
    {
        using var session = new Session().Start();
        // Returning to the Gym restores the Ready status, and the selected map is kept, so Load
        // alone brings towers back.
        session.Run("set Map towers.txt", "press Load", "scene Park");
        Assert.Equal("GymMaps disabled outside the Gym (matches and Park).", Runtime.Status);
        Assert.Null(GameObject.Find("CubeBridge"));
        session.Run("scene Gym");
        Assert.Equal("Ready — select a map and press Load.", Runtime.Status);
        session.Run("press Load");
        Assert.Equal("towers", Runtime.ActiveName);
    }

    [Fact]
    public void ShutdownStopsTheModAndClearsWhatItOwns()
    {
        // The map-load command summons a structure, and the kill-floor press adds a tool object;
        // both are owned by the mod and must be cleared.
        using var session = new Session().Start().Load("course.txt", "CubeFloor 0|0.5|10 10|1|10", "CubeDrop.OnMapLoad.structure.summon.cube 0|5|10 1|1|1");
        session.Run("press Raise kill floor");
        session.Stop();
        // One frame is advanced so deferred destruction has taken effect before the Find checks
        // run.
        UnityEngine.Engine.Frame();
        Assert.Contains("[GymMaps] Stopped.", session.Output);
        Assert.Null(GameObject.Find("CubeFloor"));
        Assert.Null(GameObject.Find("CubeKillFloor(D)(I).GymMaps.Tools"));
        Assert.Null(GameObject.Find("RockCube"));
        Assert.Equal("None", Runtime.ActiveName);
    }
}

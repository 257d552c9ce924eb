/*
 * Checks the rules the menu jobs depend on: MapCommands validation when a map loads and command
 * routing at run time, entry gates walked through in a live map, map-name resolution, and the
 * kill-floor tool's limits. Most cases start a Session, then either call the static MapCommands
 * and Runtime members directly or drive walks and presses through Session.Run, and read the status
 * or console output afterwards.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace GymMaps.Tests;

/// <summary>The rules the jobs rest on: command validation and routing, gates, map names and the kill-floor tool.</summary>
public class RuleTests
{
    [Fact]
    public void ValidationChecksEveryCommandWhenTheMapLoads()
    {
        using var session = new Session().Start();
        // Names are matched regardless of case, append is an accepted load mode, and
        // killfloor.height is accepted here because a Height tag is present.
        foreach (string name in new[] { "Cube.OnTriggerEnter.log", "Cube(OnEnter=status hi)", "Cube.OnMapLoad.structure.summon.disk",
                     "Cube.OnTriggerEnter.map.load.Towers.append", "Cube.OnMapLoad.summon.asset.button.interface.teleport.map.rings",
                     "Cube(Height=2).OnMapLoad.interface.killfloor.height", "Cube.OnMapLoad.play.sound.clip.id-4869" })
            MapCommands.Validate(TriggerTags.Parse(name));

        // A map that does not exist raises FileNotFoundException, which is kept separate from the
        // FormatException used for malformed commands.
        Assert.Throws<FileNotFoundException>(() => MapCommands.Validate(TriggerTags.Parse("Cube.OnTriggerEnter.map.load.nowhere.replace")));
        // Rejected: killfloor.height without a Height tag, map.load without a mode or with an
        // unknown one, a blank teleport map name, clip names not in id form or with an unaccepted
        // id, and unknown commands.
        foreach (string bad in new[] { "Cube.OnMapLoad.interface.killfloor.height", "Cube.OnTriggerEnter.map.load.towers",
                     "Cube.OnTriggerEnter.map.load.towers.jump", "Cube(OnEnter=summon.asset.button.interface.teleport.map. )",
                     "Cube.OnMapLoad.play.sound.clip.bell", "Cube.OnMapLoad.play.sound.clip.id-FF", "Cube(OnEnter=fly away)" })
            Assert.Throws<FormatException>(() => MapCommands.Validate(TriggerTags.Parse(bad)));
    }

    [Fact]
    public void CommandsRunOnlyInPlayAndTheirFailuresAreLogged()
    {
        using var session = new Session().Start();
        var marker = new GameObject("CubeX");
        // While TriggerCommands is off, the command is dropped without any output.
        session.Run("set TriggerCommands false");
        MapCommands.Run(marker, "log off");
        session.Run("set TriggerCommands true");
        MapCommands.Run(marker, "log on");
        // A clip that is not loaded is logged as a warning prefixed with the marker's name, and no
        // exception is thrown.
        MapCommands.Run(marker, "play.sound.clip.id-4E6F7065");
        // Outside the Gym, commands are ignored.
        session.Run("scene Park");
        MapCommands.Run(marker, "log away");
        string log = session.Output;
        Assert.DoesNotContain("CubeX: off", log);
        Assert.Contains("[MapTrigger] CubeX: on", log);
        Assert.Contains("[Warning] [MapTrigger] CubeX: Sound asset is not loaded: Nope", log);
        Assert.DoesNotContain("CubeX: away", log);
    }

    [Fact]
    public void GatesFireOnceOrAfterTheirCooldownAndNeverOnSwitchingOn()
    {
        // Three trigger strips lie across the walking line at z=-5, -3 and -1, so walking out to
        // -10 and back crosses each one.
        using var session = new Session().Start().Load("gates.txt", "CubeOnce(OnEnter=log once)(Once)(Trigger) 0|1|-5 4|2|1",
            "CubeSlow(OnEnter=log slow)(Cooldown=100)(Trigger) 0|1|-3 4|2|1", "CubeFree(OnEnter=log free)(Cooldown=0)(Trigger) 0|1|-1 4|2|1");
        string log = session.Run("walk 0 0 0", "walk 0 0 -10", "walk 0 0 0");
        // Counts only whole log lines ending in ": word", so longer words do not match.
        int Count(string text, string word) => Regex.Matches(text, ": " + word + "\n").Count;
        Assert.Equal(1, Count(log, "once"));
        Assert.Equal(1, Count(log, "slow"));
        // With no cooldown, CubeFree fires on each entry, three times over these walks, while Once
        // and a 100 cooldown allow a single fire.
        Assert.Equal(3, Count(log, "free"));
        // Switching commands back on while already standing in the strip does not count as an
        // entry.
        Assert.Equal(0, Count(session.Run("set TriggerCommands false", "walk 0 0 -1", "set TriggerCommands true", "wait 5"), "free"));
    }

    [Fact]
    public void MapNamesResolveInTheMapFolderOnly()
    {
        using var session = new Session().Start();
        // Matching ignores case and adds the .txt extension; paths that leave the folder and blank
        // names are rejected.
        Assert.Equal("towers.txt", Runtime.ResolveMap("TOWERS"));
        Assert.Throws<FormatException>(() => Runtime.ResolveMap("../towers"));
        Assert.Throws<FormatException>(() => Runtime.ResolveMap(" "));
        Assert.Throws<FileNotFoundException>(() => Runtime.ResolveMap("atlantis"));

        session.Load("twice.txt", "CubeA.OnTriggerEnter.map.load.towers.append 0|1|-6 4|2|1", "CubeB.OnTriggerEnter.map.load.towers.append 0|1|-3 4|2|1");
        session.Run("walk 0 0 -5", "walk 0 0 -2");
        // The second append trigger names a map that is already loaded, so it only reports that,
        // and the active name stays "twice + towers".
        Assert.Equal("Map already present: towers", Runtime.Status);
        Assert.Equal("twice + towers", Runtime.ActiveName);
    }

    [Fact]
    public void KillFloorToolKeepsItsRaiseAmountInRangeAndWorksOnlyInTheGym()
    {
        using var session = new Session().Start();
        // A raise amount of 100 is held to the tool's range: that press reports 1.00 units.
        session.Run("press Raise kill floor", "set RaiseAmount 100", "press Raise kill floor");
        Assert.Equal("Raised kill floor 1.00 units. Center Y=-9.50.", Runtime.Status);
        session.Run("scene Park", "press Raise kill floor");
        Assert.Equal("Enter the Gym to adjust the kill floor.", Runtime.Status);
    }
}

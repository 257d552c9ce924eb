/*
 * Drives map commands end to end through the Session harness, with one session per test that is
 * disposed by its using declaration. Each test writes one or more maps as primitive lines of the
 * form "name x|y|z sx|sy|sz". It then moves or prompts the player with Run strings such as walk,
 * set, press and touch. Results are checked through the text Run returns, Runtime.Status,
 * Runtime.ActiveName and Gym.Body.position. Maps written with Map are loaded only later, through
 * set Map and press Load.
 */
using System;
using Il2CppRUMBLE;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Utilities;
using UnityEngine;
using Xunit;

namespace GymMaps.Tests;

/// <summary>Jobs run by map commands, with trigger commands switched on in the menu.</summary>
public class MapCommandJobTests
{
    // A kill surface of the Gym's own, which the map does not own.
    private static void AddLava()
    {
        // Adds lava near (-5, 0.5, -5). Walking to -5 0.2 -5 then hits the game's own kill rather
        // than a map death surface.
        var lava = new GameObject("Lava");
        lava.transform.position = new Vector3(-5f, 0.5f, -5f);
        lava.AddComponent<BoxCollider>();
        lava.AddComponent<KillPlayerOnCollision>();
    }

    [Fact]
    public void TriggerZonesRunTimerStatusAndLogCommands()
    {
        // The four zones lie along z at -5, 0, 2 and 5, each one unit deep. Commands attach either
        // as a dotted OnTriggerEnter suffix or as an OnEnter=... tag with (Trigger).
        using var session = new Session().Start().Load("course.txt", "CubeGate.OnTriggerEnter.timer.start 0|1|-5 4|2|1",
            "CubeNote(OnEnter=status Halfway there)(Trigger) 0|1|0 4|2|1", "CubeLog(OnEnter=log passing by)(Trigger) 0|1|2 4|2|1",
            "CubeFinish(OnEnter=timer.stop)(Trigger) 0|1|5 4|2|1");
        Assert.Contains("Timer started", session.Run("walk 0 0 -3"));
        session.Run("walk 0 0 1");
        Assert.Equal("Halfway there", Runtime.Status);
        Assert.Contains("[MapTrigger] CubeLog(OnEnter=log passing by)(Trigger): passing by", session.Run("walk 0 0 3"));
        session.Run("walk 0 0 6");
        // The finish status gives the elapsed seconds with exactly three decimals.
        Assert.Matches(@"^Finish: \d+\.\d{3}s$", Runtime.Status);

        // A zone hidden while the player walks through it does not fire when it is shown again.
        var note = GameObject.Find("CubeNote(OnEnter=status Halfway there)(Trigger)");
        // Walking back to z=-3 crosses the hidden zone at z=0. Waiting after it is shown again
        // proves no enter is replayed, because the status stays on the finish text.
        note.SetActive(false);
        session.Run("walk 0 0 -3");
        note.SetActive(true);
        session.Run("wait 2");
        Assert.Matches(@"^Finish: \d+\.\d{3}s$", Runtime.Status);

        session.Run("set TriggerCommands false");
        // Crossing both the gate and the finish line with the setting off must print nothing about
        // the timer.
        Assert.DoesNotContain("Timer", session.Run("walk 0 0 -10", "walk 0 0 6"));
    }

    [Fact]
    public void MapLoadCommandsAppendAndReplace()
    {
        // One trigger appends another map and the other replaces everything, so the walks to z=-5
        // and then z=-2 run them in that order.
        using var session = new Session().Start().Load("course.txt", "CubeFloor 0|0|0 4|1|4", "CubeNext.OnTriggerEnter.map.load.towers.append 0|1|-6 4|2|1",
            "CubeSwap.OnTriggerEnter.map.load.rings.replace 0|1|-3 4|2|1");
        session.Map("lost.txt", "CubeLost.OnTriggerEnter.map.load.atlantis.replace 0|1|0 1|1|1");
        session.Run("walk 0 0 -5");
        // Appending joins the map names with " + ", and the active count of 9 covers both maps
        // together.
        Assert.Equal("course + towers", Runtime.ActiveName);
        Assert.Equal(9, Runtime.ActiveCount);
        session.Run("walk 0 0 -2");
        Assert.Equal("rings", Runtime.ActiveName);

        // lost.txt is written after the session starts, so Refresh comes before it is picked. The
        // bad map.load target fails when the map loads, before any walk, and the current map stays
        // active.
        session.Run("press Refresh", "set Map lost.txt", "press Load");
        Assert.Equal("Load failed; previous map kept. Map not found: atlantis.txt", Runtime.Status);
    }

    [Fact]
    public void RespawnStartTakesResetsUntilTheMapIsUnloaded()
    {
        // The OnMapLoad respawn command runs when the map loads and moves the reset point to the
        // marker at (0, 1, 8).
        using var session = new Session().Start().Load("course.txt", "CubeFloor 0|0.5|10 10|1|10", "CubeStart.OnMapLoad.interface.respawn.start 0|1|8 1|1|1",
            "CubeSpikes(Death) 5|0.5|-5 2|1|2");
        AddLava();
        session.Run("walk 5 0.2 -5");
        Assert.Equal(new Vector3(0f, 1f, 8f), Gym.Body.position);
        // The game's first spawn point keeps the Gym position, so the map's respawn start is held
        // apart from it.
        Assert.Equal(Gym.SpawnPosition, PlayerManager.instance.activeSpawnPointHandler.points[0].Position);
        // After unloading, a death on the lava resets the player to the Gym spawn again.
        session.Run("press Unload", "walk -5 0.2 -5");
        Assert.Equal(Gym.SpawnPosition, Gym.Body.position);
    }

    [Fact]
    public void KillFloorResetsThePlayerAndRisesByTheRaiseAmount()
    {
        // Height=-3 sets where the top of the kill floor sits, and the status reports it with two
        // decimals.
        using var session = new Session().Start().Load("course.txt", "CubeFloor 0|0.5|10 10|1|10", "CubeKill(Height=-3).OnMapLoad.interface.killfloor.height 0|-3|0 1|1|1");
        Assert.Equal("Kill floor top set to Y=-3.00.", Runtime.Status);
        // The floor is looked up again on each call, so after unloading the ?. yields null instead
        // of throwing.
        Collider Floor() => GameObject.Find("CubeKillFloor(D)(I).GymMaps.Tools")?.GetComponent<Collider>();
        Assert.Equal(-3f, Floor().bounds.max.y, 3);
        Assert.Contains("[KillFloor] Local player reached a death surface", session.Run("walk 0 -4 0"));
        Assert.Equal(Gym.SpawnPosition, Gym.Body.position);

        session.Run("set RaiseAmount 2.5", "press Raise kill floor");
        // Raising adds RaiseAmount to the top: -3 + 2.5 = -0.5.
        Assert.Equal(-0.5f, Floor().bounds.max.y, 3);
        session.Run("press Unload");
        Assert.Null(Floor());
        // With no map loaded, Raise creates a new floor, placed at Y=-10 as the status reports.
        session.Run("press Raise kill floor");
        Assert.Equal("Created kill floor below the course at Y=-10.00.", Runtime.Status);
    }

    [Fact]
    public void DeathSurfacesResetTheLocalPlayerInsteadOfTheGamesKill()
    {
        // The lower-case (d) tag marks a death surface just as (Death) does in the respawn test.
        using var session = new Session().Start().Load("course.txt", "CubeSpikes(d) 5|0.5|-5 2|1|2");
        AddLava();
        string log = session.Run("walk 5 0.2 -5");
        Assert.Contains("[KillFloor] Local player reached a death surface; native reset requested.", log);
        // No [Game] line appears, because the map surface resets the player in place of the game's
        // kill.
        Assert.DoesNotContain("[Game]", log);
        Assert.Equal(Gym.SpawnPosition, Gym.Body.position);
        Assert.Contains("[Game] Player Controller was killed by Lava.", session.Run("walk -5 0.2 -5"));
    }

    [Fact]
    public void SummonedStructuresRestOnSolidGroundAndReturnToThePool()
    {
        // Three summons are set up: one over the plain floor, one over an (Environment) rock and
        // one over a (d) death surface. Only the first finds ground it can summon onto.
        using var session = new Session().Start().Load("course.txt", "CubeFloor 0|0.5|10 10|1|10", "CubeDrop.OnMapLoad.structure.summon.cube 0|5|10 1|1|1",
            "CubeRock(Environment) -8|0.5|-5 2|1|2", "CubeBallDrop.OnMapLoad.structure.summon.ball -8|4|-5 1|1|1",
            "CubeLava(d) 8|0.5|-5 2|1|2", "CubeDiscDrop.OnMapLoad.structure.summon.disc 8|4|-5 1|1|1");
        Assert.Contains("[MapLoad] Summoned RockCube for CubeDrop.OnMapLoad.structure.summon.cube", session.Output);
        Assert.Contains("CubeBallDrop.OnMapLoad.structure.summon.ball: skipped; no summonable ground directly below.", session.Output);
        Assert.Contains("CubeDiscDrop.OnMapLoad.structure.summon.disc: skipped; no summonable ground directly below.", session.Output);
        var rock = GameObject.Find("RockCube").GetComponent<Structure>();
        // The floor is centred at y=0.5 with height 1, so its top is at 1.0. The cube comes to
        // rest with its bottom at 1.02.
        Assert.Equal(1.02f, rock.collider.bounds.min.y, 3);
        session.Run("press Unload");
        // Unloading returns the summoned structure to its pool instead of leaving it in the scene.
        Assert.True(rock.IsInPool);
    }

    [Fact]
    public void SafetyPlatformCatchesAPlayerLeftWithoutGround()
    {
        using var session = new Session().Start();
        string log = session.Run("set SafetyPlatform true", "walk 0 30 0", "set Map towers.txt", "press Load");
        Assert.Contains("[SafetyPlatform] Created once beneath player after map load.", log);
        // The player stands at y=30, and the platform top is placed 0.05 below at 29.95.
        Assert.Equal(29.95f, GameObject.Find("GymMaps.SafetyPlatform").GetComponent<Collider>().bounds.max.y, 3);
        session.Run("set SafetyPlatform false");
        // Turning the setting off removes an existing platform at once.
        Assert.Null(GameObject.Find("GymMaps.SafetyPlatform"));
        // After walking to z=-10 there is ground under the player, so no platform is created.
        log = session.Run("set SafetyPlatform true", "walk 0 0 -10", "press Load");
        Assert.Contains("[SafetyPlatform] Supporting ground found; no platform needed.", log);
        Assert.Null(GameObject.Find("GymMaps.SafetyPlatform"));
    }

    [Fact]
    public void TeleportButtonsGoToTheGymOrToAnotherMapsStart()
    {
        using var session = new Session().Start();
        session.Map("nostart.txt", "CubeFloor 0|0.5|10 10|1|10");
        session.Load("buttons.txt", "CubeFloor 0|0.5|10 10|1|10",
            "CubeHome.OnMapLoad.summon.asset.button.interface.teleport.gym 2|1.5|8 1|1|1",
            "CubeGo.OnMapLoad.summon.asset.button.interface.teleport.map.towers -2|1.5|8 1|1|1",
            "CubeNowhere.OnMapLoad.summon.asset.button.interface.teleport.map.nostart 0|1.5|12 1|1|1");
        // Button objects are named "GymMaps.Button." followed by the action, any target map and
        // the full primitive name.
        const string Prefix = "touch GymMaps.Button.";
        session.Run("walk 0 1 8", Prefix + "TeleportMap.nostart.CubeNowhere.OnMapLoad.summon.asset.button.interface.teleport.map.nostart");
        // nostart.txt has only a floor and no start, so the map teleport fails and buttons stays
        // loaded.
        Assert.StartsWith("Load failed; previous map kept. Map teleport requires", Runtime.Status);
        Assert.Equal("buttons", Runtime.ActiveName);

        session.Run(Prefix + "TeleportGym.CubeHome.OnMapLoad.summon.asset.button.interface.teleport.gym");
        Assert.Equal("Returned to the Gym start.", Runtime.Status);
        Assert.Equal(Gym.SpawnPosition, Gym.Body.position);
        // Teleporting to the Gym also unloads the map, so the active name becomes "None".
        Assert.Equal("None", Runtime.ActiveName);

        // Load brings buttons back first, so its towers button exists to be touched. The player
        // then lands at (0, 1, 7).
        session.Run("press Load", Prefix + "TeleportMap.towers.CubeGo.OnMapLoad.summon.asset.button.interface.teleport.map.towers");
        Assert.Equal("Loaded and teleported to towers.", Runtime.Status);
        Assert.Equal(new Vector3(0f, 1f, 7f), Gym.Body.position);
    }

    [Fact]
    public void SoundCommandsPlayTheGamesSoundsAtTheMarker()
    {
        // The three zones lie at z -5, 0 and 5. The last plays a clip chosen by an id- value, not
        // by a sound name.
        using var session = new Session().Start().Load("sounds.txt", "CubeRing.OnTriggerEnter.play.sound.telephone 0|1|-5 4|2|1",
            "CubeShop.OnTriggerEnter.play.sound.firework 0|1|0 4|2|1", "CubeBell.OnTriggerEnter.play.sound.clip.id-47796D5F42656C6C 0|1|5 4|2|1");
        session.Map("bad.txt", "CubeBad.OnMapLoad.play.sound.clip.id-XYZ 0|1|-5 1|1|1");
        string log = session.Run("walk 0 0 6 10");
        Assert.Contains("[MapTrigger] play.sound.telephone: Phone_Notification at CubeRing.OnTriggerEnter.play.sound.telephone", log);
        Assert.Contains("[MapTrigger] play.sound.firework: shop unlockPurchaseSFX / Gear_Purchase at CubeShop.OnTriggerEnter.play.sound.firework", log);
        var bell = GameObject.Find("GymMaps.Sound.Gym_Bell");
        // The bell's sound object is placed at its marker's position and is left playing.
        Assert.Equal(new Vector3(0f, 1f, 5f), bell.transform.position);
        Assert.True(bell.GetComponent<AudioSource>().isPlaying);

        session.Run("press Refresh", "set Map bad.txt", "press Load");
        // The malformed clip id is rejected when the map loads.
        Assert.Equal("Load failed; previous map kept. Invalid sound clip id.", Runtime.Status);
    }

    [Fact]
    public void AnotherModsCommandRunsFromAMapUntilUnregistered()
    {
        using var session = new Session().Start();
        string seen = null;
        // The handler gets the primitive's name, the map name without .txt, the text after the
        // command word, and the primitive itself.
        MapCommands.Register("confetti", (context, args) => seen = $"{context.PrimitiveName}|{context.MapName}|{args}|{context.Primitive.transform.position}");
        session.Load("party.txt", "CubeParty(OnEnter=confetti gold)(Trigger) 0|1|-5 4|2|1").Run("walk 0 0 -3");
        Assert.Equal("CubeParty(OnEnter=confetti gold)(Trigger)|party|gold|(0.00, 1.00, -5.00)", seen);

        // Names are rejected for containing a space, "(" or "=". "confetti" is rejected as already
        // registered, and "LOG" as a capitalised spelling of the built-in log.
        foreach (string name in new[] { "two words", "a(b", "a=b", "confetti", "LOG" })
            Assert.Throws<ArgumentException>(() => MapCommands.Register(name, (c, a) => { }));
        Assert.True(MapCommands.Unregister("confetti"));
        session.Run("press Unload", "press Load");
        // After unregistering, the same map fails at load with the command reported as unknown.
        Assert.Equal("Load failed; previous map kept. Unknown map command: confetti", Runtime.Status);
    }
}

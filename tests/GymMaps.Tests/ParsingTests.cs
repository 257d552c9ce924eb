/*
 * Tests the parsing layer without running the menu: MapFile turns map lines into entries, and
 * TriggerTags reads the tags, events and commands in an object's name. EntryGate and
 * TrackedPrimitive.SegmentIntersects are then fed positions and times directly, to check when an
 * entry fires. Each case passes either well-formed input and checks the parsed values, or
 * malformed input that must raise FormatException.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace GymMaps.Tests;

public class ParsingTests
{
    /// <summary>
    /// Builds one five-line record in the order the parser reads: name, colour, position, rotation,
    /// scale; the position 0|1|2 is what the first assertion below reads back.
    /// </summary>
    private static string[] Record(string name, string scale = "1|1|1") => new[] { name, "1|0|0", "0|1|2", "0|90|0", scale };

    [Fact]
    public void MapFileReadsFiveLineRecordsAndRejectsBadOnes()
    {
        // A byte-order mark before the count and blank lines after the last record are accepted.
        var lines = new[] { "\uFEFF2" }.Concat(Record("CylinderPost(v)")).Concat(Record("cubeFloor(W)")).Concat(new[] { "", "  " }).ToArray();
        var entries = MapFile.Parse(lines);
        // The shape comes from the start of the name regardless of case, so cubeFloor gives Cube;
        // the tags (v) and (W) likewise map to visual and wall.
        Assert.Equal(new[] { "Cylinder", "Cube" }, entries.Select(e => e.Shape));
        Assert.Equal(new[] { 0f, 1f, 2f }, entries[0].Position);
        Assert.True(entries[0].Has("visual") && entries[1].Has("wall") && !entries[1].Has("visual"));

        // A count of 2 with only one record is rejected.
        Assert.Throws<FormatException>(() => MapFile.Parse(new[] { "2" }.Concat(Record("Cube")).ToArray()));
        // A blank line is only allowed after the records, not between the count and the first
        // record.
        Assert.Throws<FormatException>(() => MapFile.Parse(new[] { "1", "" }.Concat(Record("Cube")).ToArray()));
        Assert.Throws<FormatException>(() => MapFile.Parse(new[] { "0" }));
        // Here the scale has a zero component; the next cases use an unknown shape, two components
        // and NaN.
        Assert.Throws<FormatException>(() => MapFile.Parse(new[] { "1" }.Concat(Record("Cube", "1|0|1")).ToArray()));
        Assert.Throws<FormatException>(() => MapFile.Parse(new[] { "1" }.Concat(Record("Torus")).ToArray()));
        Assert.Throws<FormatException>(() => MapFile.Parse(new[] { "1" }.Concat(Record("Cube", "1|1")).ToArray()));
        Assert.Throws<FormatException>(() => MapFile.Parse(new[] { "1" }.Concat(Record("Cube", "1|NaN|1")).ToArray()));
        // Dot-event names are accepted only on Cube shapes, and the error message says so.
        var marker = Assert.Throws<FormatException>(() => MapFile.Parse(new[] { "1" }.Concat(Record("Sphere.OnTriggerEnter.log")).ToArray()));
        Assert.Contains("must be Cube", marker.Message);
    }

    [Fact]
    public void CategoriesComeFromTagsOrTheNameBeforeTheEvent()
    {
        Assert.True(new MapEntry { Name = "CubeSpikes(d)" }.Has("death"));
        Assert.True(new MapEntry { Name = "CubeDeathPit" }.Has("death"));
        // Text after the event belongs to the command, so "Death" there does not give the death
        // category.
        Assert.False(new MapEntry { Name = "Cube.OnTriggerEnter.log.Death" }.Has("death"));
    }

    [Fact]
    public void DotEventsGiveOneTemplate()
    {
        // The trailing ".001" is dropped from the command, leaving timer.start; a dot event also
        // makes the object a trigger-only marker.
        var enter = TriggerTags.Parse("CubeGate.OnTriggerEnter.timer.start.001");
        Assert.Equal(new[] { "timer.start" }, enter.OnEnter);
        Assert.True(enter.Marker && enter.TriggerOnly && enter.OnLoad.Count == 0);
        // Event names are matched regardless of case.
        Assert.Equal(new[] { "interface.respawn.start" }, TriggerTags.Parse("CubeStart.onmapload.interface.respawn.start").OnLoad);
        Assert.False(TriggerTags.Parse("CubeFloor(Death)").Marker);

        // Only one event per name is allowed, it needs a command, segments may not start with a
        // digit, and empty segments are rejected.
        Assert.Throws<FormatException>(() => TriggerTags.Parse("Cube.OnMapLoad.a.OnTriggerEnter.b"));
        Assert.Throws<FormatException>(() => TriggerTags.Parse("Cube.OnTriggerEnter"));
        Assert.Throws<FormatException>(() => TriggerTags.Parse("Cube.OnTriggerEnter.9lives"));
        Assert.Throws<FormatException>(() => TriggerTags.Parse("Cube.OnTriggerEnter.a..b"));
    }

    [Fact]
    public void ParenthesisedTagsSetTheirValuesOrFail()
    {
        var tags = TriggerTags.Parse("CubeFinish(OnEnter=timer.stop)(OnEnter=log done)(Cooldown=2)(Once)(Trigger)(Height=-3)(w)");
        // Repeated OnEnter tags add their commands in the order they appear.
        Assert.Equal(new[] { "timer.stop", "log done" }, tags.OnEnter);
        Assert.Equal(2, tags.Cooldown);
        Assert.True(tags.Once && tags.TriggerOnly && !tags.Marker);
        Assert.Equal(-3f, tags.Height);
        // Without a Cooldown tag the cooldown is 0.5.
        Assert.Equal(0.5, TriggerTags.Parse("Cube").Cooldown);
        Assert.True(TriggerTags.Parse("Cube(Placeholder)").Placeholder);

        // Each bad name fails: empty or negative values, non-numbers, duplicate Height, values on
        // flag tags, unclosed brackets, and Placeholder combined with a command.
        foreach (string bad in new[] { "Cube(OnEnter=)", "Cube(Cooldown=-1)", "Cube(Cooldown=soon)", "Cube(Height=1)(Height=2)",
                     "Cube(Height=)", "Cube(Once=yes)", "Cube(Trigger", "Cube(Once(Trigger)", "Cube(Placeholder)(OnEnter=log x)" })
            Assert.Throws<FormatException>(() => TriggerTags.Parse(bad));
    }

    [Fact]
    public void EntryGateFiresOnEnteringWithOnceAndCooldown()
    {
        var gate = new EntryGate();
        // A gate that starts inside does not fire; it must first see the outside.
        Assert.False(gate.Step(true, false, 0, false, 0.5));
        Assert.False(gate.Step(true, false, 1, false, 0.5));
        Assert.False(gate.Step(false, false, 2, false, 0.5));
        // At time 3 the second flag is true while the first is false, and the gate fires, so a
        // crossing during the step counts as an entry.
        Assert.True(gate.Step(false, true, 3, false, 0.5));
        // At 3.2 the entry is 0.2 after the last fire, within the 0.5 cooldown, so nothing fires;
        // at 4 it does.
        Assert.False(gate.Step(true, false, 3.2, false, 0.5));
        Assert.False(gate.Step(false, false, 3.3, false, 0.5));
        Assert.True(gate.Step(true, false, 4, false, 0.5));

        var once = new EntryGate();
        once.Step(false, false, 0, true, 0);
        Assert.True(once.Step(true, false, 1, true, 0));
        // ResetOccupancy clears the inside state but not the Once record, so the later entry at 3
        // still does not fire.
        once.ResetOccupancy();
        once.Step(false, false, 2, true, 0);
        Assert.False(once.Step(true, false, 3, true, 0));
    }

    [Fact]
    public void SegmentTestFindsPassesThroughTheBox()
    {
        // The box is centred at the origin with half-size 0.5 on each axis.
        var box = new Bounds(Vector3.zero, Vector3.one);
        Assert.True(TrackedPrimitive.SegmentIntersects(new Vector3(0, 0, -5), new Vector3(0, 0, 5), box));
        // A segment that lies entirely inside the box counts as a pass.
        Assert.True(TrackedPrimitive.SegmentIntersects(new Vector3(0.2f, 0.2f, 0.2f), new Vector3(0.3f, 0.2f, 0.2f), box));
        Assert.False(TrackedPrimitive.SegmentIntersects(new Vector3(0, 0, -5), new Vector3(0, 0, -1), box));
        Assert.False(TrackedPrimitive.SegmentIntersects(new Vector3(2, 0, -5), new Vector3(2, 0, 5), box));
        // This segment runs from z=3 to z=1.5 and stays beyond the box's z extent of 0.5, so it
        // misses.
        Assert.False(TrackedPrimitive.SegmentIntersects(new Vector3(-5, 0, 3), new Vector3(5, 0, 1.5f), box));
    }
}

/*
 * Checks each frame whether the local player has entered any tracked map primitive and runs that
 * primitive's OnEnter commands. The tracked list is only replaced here, never edited, so a running
 * Tick can tell from a reference compare that a command swapped it and stop. Losing gameplay,
 * commands, the player body or the player identity resets occupancy, and errors are logged at most
 * once every ten seconds.
 */
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Players.Subsystems;
using Il2CppRUMBLE.Utilities;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using System.Collections.Generic;
using UnityEngine;

namespace GymMaps;

internal static class TriggerTracking
{
    private static List<TrackedPrimitive> current = new();
    private static int playerId;
    private static double nextErrorLog;

    internal static void Set(List<TrackedPrimitive> entries) { Clear(); current = entries; }
    internal static void Clear() { current = new List<TrackedPrimitive>(); playerId = 0; MapCommands.ResetMap(); }
    internal static void Append(List<TrackedPrimitive> entries)
    {
        // Building a new list leaves any snapshot being iterated by Tick unchanged.
        var combined = new List<TrackedPrimitive>(current);
        combined.AddRange(entries);
        current = combined;
    }
    internal static int Count => current.Count;

    internal static void Tick()
    {
        if (!Runtime.GameplayAllowed || !MapCommands.Enabled) { ResetTracking(); return; }
        if (current.Count == 0) return;
        try
        {
            var localPlayer = PlayerManager.instance?.localPlayer?.Controller;
            var physics = localPlayer ? localPlayer.GetComponentInChildren<PlayerPhysics>(true) : null;
            if (!physics || !physics.PhysicsRigidbody) { ResetTracking(); return; }
            int id = localPlayer.GetInstanceID();
            // A new controller instance means a different body, so old occupancy is dropped before
            // tracking it.
            if (id != playerId) { ResetTracking(); playerId = id; }
            var position = physics.PhysicsRigidbody.position;
            double now = Time.realtimeSinceStartupAsDouble;
            var snapshot = current;
            foreach (var tracked in snapshot)
            {
                // Stops once a command starts a load or replaces the list, since later entries
                // belong to a stale map.
                if (Runtime.IsBusy || !ReferenceEquals(snapshot, current)) break;
                // A hidden shape drops its last sample, so the path walked while it was hidden
                // does not count as crossing it once it is shown again.
                if (!tracked.Object || !tracked.Object.activeInHierarchy) { tracked.HasPrevious = false; continue; }
                if (!tracked.Entered(position, now)) continue;
                foreach (var command in tracked.Tags.OnEnter)
                {
                    // Checked again between commands, as one command may load a map or destroy the
                    // object.
                    if (Runtime.IsBusy || !ReferenceEquals(snapshot, current) || !tracked.Object) break;
                    MapCommands.Run(tracked.Object, command);
                }
            }
        }
        catch (System.Exception e)
        {
            if (Time.realtimeSinceStartupAsDouble >= nextErrorLog)
            {
                nextErrorLog = Time.realtimeSinceStartupAsDouble + 10.0;
                MelonLogger.Warning("[MapTrigger] " + e.Message);
            }
        }
    }

    private static void ResetTracking()
    {
        // Zero means state is already reset, so repeated calls on idle frames skip the loop.
        if (playerId == 0) return;
        foreach (var tracked in current) { tracked.Gate.ResetOccupancy(); tracked.HasPrevious = false; }
        playerId = 0;
    }

}

/*
 * Manages one kill floor per Gym session: it picks the largest flat, enabled kill collider in the
 * scene, or creates an invisible trigger cube when none qualifies, then raises it by a step or
 * moves its top to a chosen height. Static fields share the selected floor, the created cube and
 * the original positions of moved scene floors, so Clear can put scene floors back and destroy the
 * cube. CheckKillFloor resets the local player when gameplay is allowed and the player is within
 * the selected floor's footprint at or below its top.
 */
using Il2CppRUMBLE.Players.Subsystems;
using Il2CppRUMBLE.Utilities;
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;

namespace GymMaps;

internal static class MapTools
{
    /// <summary>
    /// Holds each scene floor's position from before its first move, once per transform.
    /// </summary>
    private static readonly List<MovedFloor> moved = new();
    private static GameObject? created;
    private static Transform? selected;
    private static float raiseAmount = 1f;

    private sealed class MovedFloor { internal Transform? Transform; internal Vector3 Position; }
    /// <summary>
    /// True when the given kill component is the one on or above the selected floor.
    /// </summary>
    internal static bool ControlsDeathSurface(KillPlayerOnCollision? source) =>
        selected && source && selected.GetComponentInParent<KillPlayerOnCollision>() == source;

    internal static void CheckKillFloor()
    {
        if (!Runtime.GameplayAllowed) return;
        if (!selected || !selected.gameObject.activeInHierarchy) return;
        var collider = selected.GetComponent<Collider>();
        var kill = selected.GetComponentInParent<KillPlayerOnCollision>();
        if (!collider || !collider.enabled || !kill || !kill.enabled) return;
        var physics = LoadFeatures.PlayerBody(); if (!physics || !physics.PhysicsRigidbody) return;
        var position = physics.PhysicsRigidbody.position; var bounds = collider.bounds;
        float feet = physics.FootCollider ? physics.FootCollider.bounds.min.y : position.y;
        // The column test has no lower bound, so a player who has fallen through the floor is
        // still reset.
        if (position.x >= bounds.min.x && position.x <= bounds.max.x && position.z >= bounds.min.z &&
            position.z <= bounds.max.z && feet <= bounds.max.y)
            DeathSurfaces.ResetLocal();
    }
    internal static void SetRaiseAmount(float value)
    {
        // Values outside 0.25 to 25 are ignored and the previous step stays.
        if (float.IsFinite(value) && value is >= .25f and <= 25f) raiseAmount = value;
    }

    internal static void SetKillFloorHeight(float height)
    {
        if (!float.IsFinite(height)) throw new ArgumentException("Kill floor height must be finite.");
        if (SceneManager.GetActiveScene().name != "Gym") throw new InvalidOperationException("Kill floors are adjusted in the Gym.");
        if (!selected) selected = FindFloor();
        if (!selected) CreateFloor(height);
        else
        {
            var collider = selected.GetComponent<Collider>(); if (!collider) throw new InvalidOperationException("Selected kill floor has no collider.");
            // Shifting by the gap between target and current top lands the top on the height: top
            // 2 and height 5 moves it up 3. Syncing transforms lets collider bounds reflect the
            // move at once.
            RememberFloor(); selected.position += Vector3.up * (height - collider.bounds.max.y); Physics.SyncTransforms();
        }
        Runtime.ReportTrigger($"Kill floor top set to Y={height:F2}.");
    }

    private static void RememberFloor()
    {
        // The created cube is left out because Clear destroys it instead of restoring it.
        if (!created || selected != created!.transform)
        {
            // The first raise defines this session's kill-floor baseline. Raising a
            // map object must not be mistaken for a new baseline.
            if (!moved.Any(f => f.Transform == selected)) moved.Add(new MovedFloor { Transform = selected, Position = selected!.position });
        }
    }

    private static void CreateFloor(float top)
    {
        Runtime.TryCourseBounds(out var bounds); var physics = LoadFeatures.PlayerBody();
        // Centre falls back from the course bounds to the player's position, then to the origin.
        var center = bounds.size != Vector3.zero ? bounds.center : physics && physics.PhysicsRigidbody ? physics.PhysicsRigidbody.position : Vector3.zero;
        created = GameObject.CreatePrimitive(PrimitiveType.Cube); created.name = "CubeKillFloor(D)(I).GymMaps.Tools"; created.layer = 9;
        // Each horizontal side is at least 200, or the course size plus 40, so a 300-wide course
        // gets 340.
        created.transform.localScale = new Vector3(Math.Max(200, bounds.size.x + 40f), 1f, Math.Max(200, bounds.size.z + 40f));
        // With a height of 1, centring half a unit below top puts the top face exactly at top.
        created.transform.position = new Vector3(center.x, top - 0.5f, center.z); created.GetComponent<Renderer>().enabled = false;
        created.GetComponent<Collider>().isTrigger = true; created.AddComponent<KillPlayerOnCollision>().useLayermask = false;
        selected = created.transform; Physics.SyncTransforms();
    }

    internal static void RaiseKillFloor()
    {
        if (SceneManager.GetActiveScene().name != "Gym") { Runtime.ReportTrigger("Enter the Gym to adjust the kill floor."); return; }
        if (Runtime.IsBusy) { Runtime.ReportTrigger("Wait for the map to finish loading."); return; }
        try
        {
            if (!selected) selected = FindFloor();
            if (!selected)
            {
                Runtime.TryCourseBounds(out var bounds); var physics = LoadFeatures.PlayerBody();
                var center = bounds.size != Vector3.zero ? bounds.center : physics && physics.PhysicsRigidbody ? physics.PhysicsRigidbody.position : Vector3.zero;
                // Five units under the course bottom, or ten under the fallback centre when no
                // bounds exist.
                float top = bounds.size != Vector3.zero ? bounds.min.y - 5f : center.y - 10f;
                CreateFloor(top);
                Runtime.ReportTrigger($"Created kill floor below the course at Y={top:F2}."); return;
            }
            RememberFloor();
            selected.position += Vector3.up * raiseAmount;
            Physics.SyncTransforms();
            Runtime.ReportTrigger($"Raised kill floor {raiseAmount:F2} units. Center Y={selected.position.y:F2}.");
        }
        catch (Exception e) { MelonLogger.Warning("[Tools] Kill floor: " + e.Message); Runtime.ReportTrigger("Kill floor adjustment failed: " + e.Message); }
    }

    private static Transform? FindFloor()
    {
        Transform? found = null; float best = 0f;
        foreach (var kill in UnityEngine.Object.FindObjectsOfType<KillPlayerOnCollision>())
        {
            if (!kill || !kill.enabled || !kill.gameObject.activeInHierarchy || !kill.gameObject.scene.IsValid()) continue;
            foreach (var c in kill.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy) continue;
                // Only wide, thin colliders qualify: at least 10 by 10 and no thicker than a fifth
                // of the smaller side. A 50 by 2 by 40 box passes (limit 8) and scores 2000.
                Vector3 s = c.bounds.size; if (s.x < 10 || s.z < 10 || s.y > Math.Min(s.x, s.z) * .2f) continue;
                float score = s.x * s.z; if (score > best) { best = score; found = c.transform; }
            }
        }
        return found;
    }

    internal static void Clear()
    {
        foreach (var f in moved) if (f.Transform) { f.Transform!.position = f.Position; }
        moved.Clear();
        selected = null;
        // Deactivating first stops the cube acting before Unity's deferred Destroy runs at frame
        // end.
        if (created) { created.SetActive(false); UnityEngine.Object.Destroy(created); }
        created = null; Physics.SyncTransforms();
    }
}

/*
 * Provides two map-load features. The first is a safety platform created under the player when
 * nothing supports their feet. The second places gameplay structures taken from the game's pool
 * onto the ground below a marker. Enabled gates only the platform, while Summon checks only
 * Runtime.GameplayAllowed. The platform and its material are shared static state that
 * CheckSafetyAt replaces and ClearPlatform removes. Summoned structures are tracked by instance
 * id, and the Harmony prefix drops an entry when the pool hands that structure out again, so Clear
 * only returns structures the map still owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.Players.Subsystems;
using MelonLoader;
using UnityEngine;

namespace GymMaps;

internal static class LoadFeatures
{
    internal static bool Enabled { get; private set; }

    /// <summary>
    /// Turning the feature off also removes any existing platform immediately.
    /// </summary>
    internal static void SetEnabled(bool enabled) { Enabled = enabled; if (!enabled) ClearPlatform(); }

    internal static PlayerPhysics PlayerBody()
    {
        // Returns null when the manager, local player or controller is missing.
        var controller = Il2CppRUMBLE.Utilities.Singleton<PlayerManager>.instance?.localPlayer?.Controller;
        return controller ? controller.GetComponentInChildren<PlayerPhysics>(true) : null;
    }

    /// <summary>
    /// Casts straight down through all layers, ignores triggers and the local player's own
    /// colliders, and keeps the closest hit, because RaycastAll does not sort its results. Returns
    /// false when nothing else was hit.
    /// </summary>
    private static bool Nearest(Vector3 origin, float distance, out RaycastHit nearest)
    {
        nearest = default;
        float nearestDistance = float.PositiveInfinity;
        var self = Il2CppRUMBLE.Utilities.Singleton<PlayerManager>.instance?.localPlayer?.Controller;
        foreach (var hit in Physics.RaycastAll(origin, Vector3.down, distance, ~0, QueryTriggerInteraction.Ignore))
        {
            if (!hit.collider || (self && hit.collider.transform.IsChildOf(self.transform))) continue;
            if (hit.distance < nearestDistance) { nearest = hit; nearestDistance = hit.distance; }
        }
        return !float.IsPositiveInfinity(nearestDistance);
    }

    internal static void CheckSafetyOnce()
    {
        if (!Enabled || !Runtime.GameplayAllowed) return;
        try
        {
            var body = PlayerBody();
            if (!body || !body.PhysicsRigidbody) { MelonLogger.Warning("[SafetyPlatform] Player body unavailable; check skipped for this load."); return; }
            var feet = body.PhysicsRigidbody.position;
            bool found = false;
            float lowest = float.PositiveInfinity;
            // The feet height is the lowest bottom among enabled, non-trigger colliders on the
            // player's rigidbody; x and z come from the rigidbody. Example: collider bottoms at
            // 0.9 and 0.05 give feet.y = 0.05.
            foreach (var collider in body.PhysicsRigidbody.GetComponentsInChildren<Collider>())
            {
                if (!collider.enabled || collider.isTrigger || collider.attachedRigidbody != body.PhysicsRigidbody) continue;
                lowest = Math.Min(lowest, collider.bounds.min.y); found = true;
            }
            if (!found) { MelonLogger.Warning("[SafetyPlatform] Body collider unavailable; check skipped."); return; }
            feet.y = lowest;
            CheckSafetyAt(feet);
        }
        catch (Exception exception) { MelonLogger.Warning("[SafetyPlatform] " + exception.Message); }
    }

    internal static void CheckSafetyAt(Vector3 feet)
    {
        if (!Enabled || !Runtime.GameplayAllowed) return;
        // Syncs transforms so the raycast sees objects the map load just moved.
        Physics.SyncTransforms();

        // The ray starts 0.1 above the feet and reaches 0.6, so it checks 0.5 below them. The hit
        // must face upward (normal.y > 0.3, slopes up to about 72°) and must not belong to a
        // kill-on-collision object.
        if (Nearest(feet + Vector3.up * 0.1f, 0.6f, out var support) && support.normal.y > 0.3f && !support.collider.GetComponentInParent<Il2CppRUMBLE.Utilities.KillPlayerOnCollision>()) { MelonLogger.Msg("[SafetyPlatform] Supporting ground found; no platform needed."); return; }
        // Any earlier platform is removed first, so at most one exists.
        ClearPlatform();
        platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
        platform.name = "GymMaps.SafetyPlatform";
        // Layer 9 is also the only ground Summon accepts, so structures can be summoned onto this
        // platform.
        platform.layer = 9;
        platform.transform.localScale = new Vector3(4f, 0.25f, 4f);
        // The cube is 0.25 thick and centered 0.175 below the feet, so its top sits 0.05 under
        // them.
        platform.transform.position = feet - Vector3.up * 0.175f;
        var shader = Shader.Find("Universal Render Pipeline/Lit");
        // If the shader is not found, the cube keeps its default material. The material is stored
        // so ClearPlatform can destroy it.
        if (shader) { platformMaterial = new Material(shader) { color = new Color(0.35f, 0.8f, 1f) }; platform.GetComponent<Renderer>().sharedMaterial = platformMaterial; }
        Physics.SyncTransforms();
        MelonLogger.Msg("[SafetyPlatform] Created once beneath player after map load.");
    }

    internal static void SummonCube(GameObject marker) => Summon(marker, "RockCube");

    /// <summary>
    /// Looks up to 100 units below the marker. The nearest hit must be on layer 9, face upward
    /// (normal.y &gt;= 0.5) and not belong to a kill, structure-killing or structure object;
    /// otherwise it logs and returns without throwing.
    /// </summary>
    internal static void Summon(GameObject marker, string resourceName)
    {
        if (!Runtime.GameplayAllowed) return;
        Physics.SyncTransforms();
        if (!Nearest(marker.transform.position, 100f, out var groundHit)
            || groundHit.collider.gameObject.layer != 9
            || groundHit.normal.y < 0.5f
            || groundHit.collider.GetComponentInParent<Il2CppRUMBLE.Utilities.KillPlayerOnCollision>()
            || groundHit.collider.GetComponentInParent<Il2Cpp.KillStructureOnImpact>()
            || groundHit.collider.GetComponentInParent<Structure>())
        { MelonLogger.Msg("[MapLoad] " + marker.name + ": skipped; no summonable ground directly below."); return; }

        var pool = Il2CppRUMBLE.Utilities.Singleton<PoolManager>.instance;
        if (!pool) throw new InvalidOperationException("Structure pool unavailable.");
        Structure prefab = null;
        foreach (var candidate in pool.GetAllStructurePrefabsFromPool())
        {
            // The resource name is compared case-insensitively, and the first match wins.
            if (candidate && string.Equals(candidate.ResourceName, resourceName, StringComparison.OrdinalIgnoreCase))
            { prefab = candidate; break; }
        }
        if (!prefab) throw new InvalidOperationException("Gameplay " + resourceName + " prefab unavailable in structure pool.");
        var pooled = pool.GetPooledObject(prefab.ResourceName, groundHit.point, marker.transform.rotation);
        var structure = pooled ? pooled.TryCast<Structure>() : null;
        if (!structure)
        {
            // A pooled object that is not a Structure is handed back before the throw, so it is
            // not lost from the pool.
            if (pooled) pooled.ReturnToPool();
            throw new InvalidOperationException("Pool did not return a gameplay Structure.");
        }
        // Tracked before positioning, so the catch below can untrack the structure on failure.
        structures[structure.GetInstanceID()] = structure;
        try
        {
            structure.transform.SetPositionAndRotation(groundHit.point, marker.transform.rotation);
            Physics.SyncTransforms();
            if (!structure.rigidBody) structure.rigidBody = structure.GetComponentInChildren<Rigidbody>(true);
            if (!structure.collider) structure.collider = structure.GetComponentsInChildren<Collider>(true).FirstOrDefault(c => c && !c.isTrigger && c.attachedRigidbody == structure.rigidBody);
            if (!structure.collider) throw new InvalidOperationException("Structure collider unavailable.");
            // Raises the structure so its collider's bottom sits 0.02 above the hit. Example: hit
            // y 1.0 and collider bottom 0.7 give a lift of 0.32.
            var target = structure.transform.position; target.y += groundHit.point.y - structure.collider.bounds.min.y + 0.02f;
            structure.transform.SetPositionAndRotation(target, marker.transform.rotation);
            if (structure.rigidBody)
            {
                // The rigidbody pose is set as well, and its velocities are zeroed, so the body
                // does not keep an earlier pose or motion.
                structure.rigidBody.position = target; structure.rigidBody.rotation = marker.transform.rotation;
                structure.rigidBody.velocity = Vector3.zero; structure.rigidBody.angularVelocity = Vector3.zero;
            }
            structure.CurrentPhysicsState = Structure.PhysicsState.Idle;
            Physics.SyncTransforms();
            MelonLogger.Msg("[MapLoad] Summoned " + prefab.ResourceName + " for " + marker.name);
        }
        catch
        {
            // On any failure, the structure is untracked and returned to the pool before the
            // exception propagates.
            structures.Remove(structure.GetInstanceID());
            structure.ReturnToPool();
            throw;
        }
    }
    private static readonly Dictionary<int, Structure> structures = new();

    internal static void Forget(Structure structure) { if (structure) structures.Remove(structure.GetInstanceID()); }

    private static void ClearPlatform()
    {
        // Deactivating first matters because Destroy is deferred to the end of the frame; this
        // stops the collider from supporting anything right away.
        if (platform) { platform.SetActive(false); UnityEngine.Object.Destroy(platform); }
        platform = null;
        if (platformMaterial) UnityEngine.Object.Destroy(platformMaterial);
        platformMaterial = null;
    }

    internal static void Clear()
    {
        ClearPlatform();
        // Works on a copy of the tracked structures, returning each one separately so that one
        // failure is logged without stopping the rest; structures already in the pool are skipped.
        var tracked = new List<Structure>(structures.Values);
        structures.Clear();
        foreach (var structure in tracked)
        {
            try { if (structure && !structure.IsInPool) structure.ReturnToPool(); }
            catch (Exception exception) { MelonLogger.Warning("[MapLoad] Structure cleanup: " + exception.Message); }
        }
    }

    private static GameObject platform;
    private static Material platformMaterial;
}

/// <summary>
/// Runs before Structure.OnFetchFromPool, so a structure the game reuses is no longer returned by
/// Clear.
/// </summary>
[HarmonyPatch(typeof(Structure), nameof(Structure.OnFetchFromPool))]
internal static class StructureFetchPatch
{
    private static void Prefix(Structure __instance) => LoadFeatures.Forget(__instance);
}

/*
 * Keeps the current map's respawn marker and makes local resets land on it. A Harmony patch on the
 * reset coroutine's MoveNext decides in the prefix whether this step is a local reset while the
 * marker is usable; if so it swaps the spawn handler's point array for marker-posed copies and
 * redirects the coroutine's chosen point. The postfix and finalizer put the original array and the
 * previous flag back. TeleportLocal moves the player to the marker directly instead.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Players.Subsystems;
using Il2CppRUMBLE.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GymMaps;

internal static class RespawnPoint
{
    private static GameObject? marker;

    internal static void Set(GameObject source)
    {
        marker = source;
        MelonLogger.Msg("[MapLoad] Respawn start: " + source.name + " at " + source.transform.position);
    }

    /// <summary>
    /// Unity's object check also fails once the marker has been destroyed.
    /// </summary>
    internal static bool Available => marker && marker!.activeInHierarchy && SceneManager.GetActiveScene().name == "Gym";

    internal static bool IsLocal(PlayerResetSystem reset)
    {
        var player = PlayerManager.instance?.localPlayer?.Controller;
        return reset && player && reset.ParentController == player;
    }

    /// <summary>
    /// Only yaw is copied so the player spawns upright; Create uses index -1, while Redirect keeps
    /// the original index and point type.
    /// </summary>
    internal static SpawnPoint Create(SpawnPointHandler.SpawnPointType type)
        => new(-1, marker!.transform.position, Quaternion.Euler(0f, marker!.transform.eulerAngles.y, 0f), type);

    internal static SpawnPoint Redirect(SpawnPoint original) => new(original.SpawnIndexNo, marker!.transform.position, Quaternion.Euler(0f, marker!.transform.eulerAngles.y, 0f), original.PointType);
    /// <summary>
    /// Thread-static, so each thread sees its own reset flag.
    /// </summary>
    [System.ThreadStatic]
    internal static bool InLocalReset;
    internal static void Clear()
    {
        marker = null;
        InLocalReset = false;
    }

    internal static void TeleportLocal()
    {
        if (!Available) throw new System.InvalidOperationException("Destination map has no active respawn start marker.");
        var player = PlayerManager.instance?.localPlayer?.Controller;
        var movement = player ? player.GetComponentInChildren<PlayerMovement>(true) : null;
        var physics = player ? player.GetComponentInChildren<PlayerPhysics>(true) : null;
        if (!movement || !physics) throw new System.InvalidOperationException("Player movement or physics is not ready.");
        var point = Create(SpawnPointHandler.SpawnPointType.Any);
        // Velocities are cleared first so no momentum survives the reposition.
        physics.ClearAllVelocities(PlayerPhysics.RigidbodyTarget.MainAndVelocityRigidbody);
        movement.RepositionWithFade(point.Position, point.Rotation, .25f, .1f, true, movement.ActiveFeatures, true);
        MelonLogger.Msg("[MapButton] Teleporting to map start: " + marker!.name);
    }
}

[HarmonyPatch(typeof(PlayerResetSystem._ResetRoutine_d__26), nameof(PlayerResetSystem._ResetRoutine_d__26.MoveNext))]
internal static class RespawnRoutinePatch
{
    internal sealed class ResetScope
    {
        /// <summary>
        /// Flag value from before this MoveNext step; Restore puts it back.
        /// </summary>
        internal bool PreviousScope;
        internal SpawnPointHandler? Handler;
        internal Il2CppReferenceArray<SpawnPoint>? OriginalPoints;
        internal bool Restored;
        internal void Restore()
        {
            // Postfix and Finalizer both call Restore, and the catch may too, so later calls do
            // nothing.
            if (Restored) return;
            Restored = true;
            // Handler stays null when no array was swapped, leaving the points untouched.
            if (Handler) Handler.points = OriginalPoints!;
            RespawnPoint.InLocalReset = PreviousScope;
        }
    }

    private static void Prefix(PlayerResetSystem._ResetRoutine_d__26 __instance, out ResetScope __state)
    {
        __state = new ResetScope { PreviousScope = RespawnPoint.InLocalReset };
        RespawnPoint.InLocalReset = RespawnPoint.Available && RespawnPoint.IsLocal(__instance.__4__this);
        if (!RespawnPoint.InLocalReset) return;

        // Native local respawn remains the owner. The active m_ActiveSpawnPoints
        // array is shared by clients, so only this local operation is remapped.
        try
        {
            var handler = PlayerManager.instance?.activeSpawnPointHandler;
            var original = handler ? handler!.points : null;
            if (original != null && original.Length > 0)
            {
                // The copy has the same length; null slots stay null.
                var replacement = new Il2CppReferenceArray<SpawnPoint>(original.Length);
                for (int i = 0; i < original.Length; i++)
                    replacement[i] = original[i] != null ? RespawnPoint.Redirect(original[i]) : null;
                __state.Handler = handler;
                __state.OriginalPoints = original;
                handler!.points = replacement;
            }

            // A point the coroutine already holds is redirected too, since swapping the array
            // alone would not change it.
            if (__instance._spawnPoint_5__2 != null)
                __instance._spawnPoint_5__2 = RespawnPoint.Redirect(__instance._spawnPoint_5__2);

            MelonLogger.Msg("[MapRespawn] Native local reset redirected to course start.");
        }
        catch
        {
            // Undo a partial swap before rethrowing, so the array and flag are not left changed.
            __state.Restore();
            throw;
        }
    }

    private static void Postfix(ResetScope __state) => __state?.Restore();

    private static System.Exception? Finalizer(System.Exception? __exception, ResetScope __state)
    {
        __state?.Restore();
        // Returning the exception unchanged lets it propagate after cleanup.
        return __exception;
    }
}

/*
 * Takes over Rumble's kill-on-collision for death surfaces that belong to a loaded map or are
 * controlled by MapTools. In place of the kill it requests a rate-limited native reset of the
 * local player in the Gym scene.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Players.Subsystems;
using Il2CppRUMBLE.Utilities;
using HarmonyLib;

namespace GymMaps;

internal static class DeathSurfaces
{
    private static float nextReset;

    internal static bool Handle(KillPlayerOnCollision surface, Transform contact)
    {
        // Any other surface returns false, so the Harmony prefix lets the original
        // AttemptKillPlayer run.
        if (!surface || !Runtime.OwnsMapObject(surface.gameObject) && !MapTools.ControlsDeathSurface(surface))
            return false;

        PlayerController player = Singleton<PlayerManager>.instance?.localPlayer?.Controller;
        // A handled surface returns true even when the contact isn't part of the local player, so
        // the native kill is skipped for every contact.
        if (player && contact && contact.IsChildOf(player.transform))
            ResetLocal();
        return true;
    }

    internal static void ResetLocal()
    {
        if (SceneManager.GetActiveScene().name != "Gym" || Runtime.IsBusy
            || Time.realtimeSinceStartup < nextReset)
            return;

        PlayerController player = Singleton<PlayerManager>.instance?.localPlayer?.Controller;
        PlayerResetSystem resets = player
            ? player.GetComponentInChildren<PlayerResetSystem>(true) : null;
        if (!resets || resets.currentResetRoutine != null)
            return;

        // A cooldown of 1.25 seconds of real time: a reset at 10.0 blocks further resets until
        // 11.25.
        nextReset = Time.realtimeSinceStartup + 1.25f;
        MelonLogger.Msg("[KillFloor] Local player reached a death surface; native reset requested.");
        resets.ResetPlayerController();
    }
}

[HarmonyPatch(typeof(KillPlayerOnCollision), nameof(KillPlayerOnCollision.AttemptKillPlayer))]
internal static class MapDeathSurfacePatch
{
    private static bool Prefix(KillPlayerOnCollision __instance, Transform tr)
        => !DeathSurfaces.Handle(__instance, tr);
}

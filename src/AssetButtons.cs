/*
 * Spawns teleport buttons by cloning RumbleModdingAPI's native button asset at marker objects. One
 * kind returns the player to the Gym start and the other loads a named map through Runtime. A
 * press is accepted only while Runtime.GameplayAllowed and MapCommands.Enabled hold. It is then
 * deferred to a coroutine that waits a frame and checks the same conditions again before acting.
 * One static flag keeps map and Gym requests from overlapping, and the owned list lets Clear
 * destroy the spawned clones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace GymMaps;

internal static class AssetButtons
{
    /// <summary>
    /// Pairs a spawned clone with the listener attached to its button.
    /// </summary>
    private sealed class OwnedButton
    {
        internal GameObject Object;
        internal UnityAction Callback;
    }

    private static readonly List<OwnedButton> owned = new();
    /// <summary>
    /// Shared by RequestMap and RequestGym: it is set when a coroutine starts and cleared in that
    /// coroutine's finally block, so any further press of either kind is ignored until the first
    /// request finishes.
    /// </summary>
    private static bool teleporting;

    internal static void SpawnGym(GameObject marker)
        => Spawn(marker, "TeleportGym", RequestGym);

    /// <summary>
    /// The purpose string becomes part of the clone name, e.g. map Arena at marker M gives
    /// GymMaps.Button.TeleportMap.Arena.M.
    /// </summary>
    internal static void SpawnMap(GameObject marker, string mapName)
        => Spawn(marker, "TeleportMap." + mapName, source => RequestMap(source, mapName));

    private static void Spawn(GameObject marker, string purpose, Action<GameObject> pressed)
    {
        if (!RumbleModdingAPI.RMAPI.Create.newButtonGameObject)
            throw new InvalidOperationException("RumbleModdingAPI's native button asset is not ready.");

        var clone = UnityEngine.Object.Instantiate(RumbleModdingAPI.RMAPI.Create.newButtonGameObject);
        try
        {
            // The clone stays inactive while it is renamed, placed and rewired, and is activated
            // only after the listener is attached. SetParent with false keeps local values, so the
            // world pose is then copied from the marker explicitly.
            clone.SetActive(false);
            clone.name = "GymMaps.Button." + purpose + "." + marker.name;
            clone.transform.SetParent(marker.transform.parent, false);
            clone.transform.SetPositionAndRotation(marker.transform.position, marker.transform.rotation);

            var button = clone.GetComponentInChildren<Il2CppRUMBLE.Interactions.InteractionBase.InteractionButton>(true);
            if (!button)
                throw new InvalidOperationException("Native button asset has no InteractionButton.");

            // Fresh events replace any listeners the cloned asset carried, so only the callback
            // added below reacts to a press.
            button.onPressed = new UnityEvent();
            button.onPressedByPlayer = new UnityEvent<Il2CppRUMBLE.Players.Player>();
            button.onToggledByPlayerController = new UnityEvent<bool, Il2CppRUMBLE.Players.PlayerController>();
            button.isToggleButton = false;
            button.useLongPress = false;
            button.disableButtonAfterInit = false;
            button.pressInterval = 0.75f;
            button.enabled = true;

            UnityAction callback = (UnityAction)new Action(() =>
            {
                // Checked at press time, since either setting may change after the button exists.
                if (Runtime.GameplayAllowed && MapCommands.Enabled)
                    pressed(clone);
            });
            button.onPressed.AddListener(callback);
            owned.Add(new OwnedButton { Object = clone, Callback = callback });
            clone.SetActive(true);
            MelonLogger.Msg($"[MapLoad] Spawned {purpose} button at {marker.name}");
        }
        catch
        {
            // Any failure destroys the half-built clone and rethrows, so the caller sees the
            // error.
            if (clone)
                UnityEngine.Object.Destroy(clone);
            throw;
        }
    }

    private static void RequestMap(GameObject source, string mapName)
    {
        if (teleporting || Runtime.IsBusy || !source || !source.activeInHierarchy)
            return;
        teleporting = true;
        MelonCoroutines.Start(LoadMap(source, mapName));
    }

    private static IEnumerator LoadMap(GameObject source, string mapName)
    {
        // Waits one frame, then checks every condition again, because the source, scene or Runtime
        // state may have changed since the press.
        yield return null;
        try
        {
            if (Runtime.GameplayAllowed && MapCommands.Enabled && source
                && source.activeInHierarchy && !Runtime.IsBusy)
                Runtime.Request(mapName, false, true);
        }
        catch (Exception exception)
        {
            MelonLogger.Warning("[MapButton] " + exception.Message);
            Runtime.ReportTrigger("Map button failed: " + exception.Message);
        }
        finally
        {
            teleporting = false;
        }
    }

    private static void RequestGym(GameObject source)
    {
        if (teleporting || Runtime.IsBusy || !source || !source.activeInHierarchy)
            return;
        teleporting = true;
        MelonCoroutines.Start(ReturnGym(source));
    }

    private static IEnumerator ReturnGym(GameObject source)
    {
        yield return null;
        try
        {
            // A yield break inside the try still runs the finally block, so the flag is released
            // on this path too.
            if (!Runtime.GameplayAllowed || !MapCommands.Enabled || !source
                || !source.activeInHierarchy || Runtime.IsBusy)
                yield break;
            if (SceneManager.GetActiveScene().name != "Gym")
                throw new InvalidOperationException("Gym teleport buttons are available on Gym custom maps.");

            Il2CppRUMBLE.Managers.PlayerManager manager =
                Il2CppRUMBLE.Utilities.Singleton<Il2CppRUMBLE.Managers.PlayerManager>.instance;
            Il2CppRUMBLE.Players.PlayerController player = manager?.localPlayer?.Controller;
            Il2CppRUMBLE.Players.SpawnPointHandler handler = manager?.activeSpawnPointHandler;
            if (!player || !handler)
                throw new InvalidOperationException("Gym player or spawn-point handler unavailable.");
            var movement = player.GetComponentInChildren<Il2CppRUMBLE.Players.Subsystems.PlayerMovement>(true);
            var physics = player.GetComponentInChildren<Il2CppRUMBLE.Players.Subsystems.PlayerPhysics>(true);
            if (!movement)
                throw new InvalidOperationException("Player movement subsystem unavailable.");
            bool valid = false;
            // GetDesiredSpawnPoint reports success through the ref flag; both that flag and a
            // non-null point are required.
            Il2CppRUMBLE.Players.SpawnPoint point = handler.GetDesiredSpawnPoint(
                Il2CppRUMBLE.Players.SpawnPointHandler.SpawnPointType.Gym, ref valid);
            if (!valid || point == null)
                throw new InvalidOperationException("Gym startup spawn point unavailable.");

            // Velocities are cleared, when a physics subsystem exists, before the faded reposition
            // to the Gym spawn point. Runtime.Unload is reached only if the reposition call
            // returns without throwing.
            if (physics)
                physics.ClearAllVelocities(Il2CppRUMBLE.Players.Subsystems.PlayerPhysics.RigidbodyTarget.Both);
            movement.RepositionWithFade(point.Position, point.Rotation, 0.25f, 0.1f, true, movement.ActiveFeatures, true);
            Runtime.Unload();
            Runtime.ReportTrigger("Returned to the Gym start.");
        }
        catch (Exception exception)
        {
            MelonLogger.Warning("[GymButton] " + exception.Message);
            Runtime.ReportTrigger("Gym teleport failed: " + exception.Message);
        }
        finally
        {
            teleporting = false;
        }
    }

    internal static void Clear()
    {
        // Entries whose object was already destroyed fail the Unity null check and are skipped;
        // the list is emptied regardless.
        foreach (OwnedButton entry in owned)
        {
            if (entry.Object)
            {
                entry.Object.SetActive(false);
                UnityEngine.Object.Destroy(entry.Object);
            }
        }
        owned.Clear();
    }
}

/*
 * Plays the shop purchase sound at a marker by borrowing the AudioCall from a GearMarket in a
 * loaded scene. It builds a temporary 3D AudioSource from that call's clip, mixer, volume, pitch
 * and distance settings. Each host object is destroyed on a timer after its clip ends, and the
 * list of hosts lets Clear remove any still alive.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppRUMBLE.Audio;
using Il2CppRUMBLE.Economy.Interactables;
using Il2CppRUMBLE.Utilities;

namespace GymMaps;

internal static class FireworkSound
{
    private static readonly List<GameObject> playing = new();

    internal static void Play(GameObject marker)
    {
        AudioCall call = null;
        foreach (GearMarket market in Resources.FindObjectsOfTypeAll<GearMarket>())
        {
            // FindObjectsOfTypeAll also returns assets and inactive objects; the scene check keeps
            // only instances that live in a scene.
            if (market && market.gameObject.scene.IsValid() && market.unlockPurchaseSFX)
            {
                call = market.unlockPurchaseSFX;
                break;
            }
        }
        if (!call)
            throw new InvalidOperationException("The shop purchase sound asset is not loaded in this scene.");

        var clip = call.GetRandomClip();
        if (clip == null || !clip.Clip)
            throw new InvalidOperationException("The shop purchase sound asset has no playable clip.");

        // Drops hosts that were already destroyed, so the list doesn't grow across plays.
        playing.RemoveAll(go => !go);
        var host = new GameObject("GymMaps.FireworkSound");
        playing.Add(host);
        try
        {
            host.transform.position = marker.transform.position;
            var source = host.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.clip = clip.Clip;

            var general = call.GeneralSettings;
            source.outputAudioMixerGroup = general.MixerGroup;
            source.volume = general.GetRandomVolume();
            source.pitch = general.GetRandomPitch();

            var spatial = call.SpatialSettings;
            source.spatialBlend = 1f;
            source.minDistance = spatial != null ? spatial.MinMaxDistance.x : 2f;
            source.maxDistance = spatial != null ? spatial.MinMaxDistance.y : 30f;
            source.Play();
            // Lifetime scales with pitch: a 2 s clip at pitch 0.5 lives 2 / 0.5 + 0.25 = 4.25 s;
            // the 0.01 floor avoids dividing by zero.
            UnityEngine.Object.Destroy(host, clip.Clip.length / Math.Max(
                0.01f, Math.Abs(source.pitch)) + 0.25f);
            MelonLogger.Msg($"[MapTrigger] play.sound.firework: shop unlockPurchaseSFX / {clip.Clip.name} at {marker.name}");
        }
        catch
        {
            if (host)
                UnityEngine.Object.Destroy(host);
            throw;
        }
    }

    internal static void Clear()
    {
        foreach (GameObject host in playing)
        {
            if (host)
                UnityEngine.Object.Destroy(host);
        }
        playing.Clear();
    }
}

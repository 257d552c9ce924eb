/*
 * Plays the game's phone notification sound at a marker. It takes the notification AudioSource
 * from the first PhoneHandler that is in a valid scene and has a clip, and throws if none is
 * found. It copies that source's clip, mixer group and volume onto a temporary 3D AudioSource. The
 * temporary object destroys itself after the clip ends; Clear destroys any that remain.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace GymMaps;

internal static class TelephoneSound
{
    internal static void Play(GameObject marker)
    {
        AudioSource notificationSource = null;
        // FindObjectsOfTypeAll also returns objects outside any scene, such as prefabs; checking
        // scene.IsValid keeps only instances placed in a scene.
        foreach (var phone in Resources.FindObjectsOfTypeAll<Il2CppRUMBLE.Social.Phone.PhoneHandler>())
        {
            if (!phone) continue;
            if (phone.gameObject.scene.IsValid() && phone.notificationAudioSource && phone.notificationAudioSource.clip)
            { notificationSource = phone.notificationAudioSource; break; }
        }
        if (!notificationSource) throw new InvalidOperationException("Telephone notification audio is not loaded in this scene.");

        // Drops players that have already destroyed themselves before adding a new one.
        playing.RemoveAll(go => !go);
        var player = new GameObject("GymMaps.TelephoneSound");
        playing.Add(player);
        player.transform.position = marker.transform.position;
        var source = player.AddComponent<AudioSource>();
        source.playOnAwake = false; source.loop = false; source.clip = notificationSource.clip;
        source.outputAudioMixerGroup = notificationSource.outputAudioMixerGroup; source.volume = notificationSource.volume;
        source.pitch = 1f; source.spatialBlend = 1f; source.minDistance = 2f; source.maxDistance = 30f;
        source.Play();
        // Destroyed a quarter second after the clip's length.
        UnityEngine.Object.Destroy(player, notificationSource.clip.length + 0.25f);
        MelonLogger.Msg("[MapTrigger] play.sound.telephone: " + notificationSource.clip.name + " at " + marker.name);
    }

    internal static void Clear()
    {
        foreach (var player in playing) if (player) UnityEngine.Object.Destroy(player);
        playing.Clear();
    }

    private static readonly List<GameObject> playing = new();
}

// Stand-in for MelonLoader (MelonLoader, MelonLoader.Utils): the mod base with its callbacks, the logger writing
// to standard output, coroutines on the Unity stand-in's scheduler, the update event and the game folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelonLoader
{
    public abstract class MelonBase
    {
        /// <summary>
        /// The melons the loader has loaded; the host adds each one. A scene unload reaches every one of them.
        /// </summary>
        public static readonly List<MelonBase> Loaded = new();

        // Scenes here have no build list, so the build index is always -1.
        static MelonBase() => SceneManager.sceneUnloaded += scene =>
        {
            foreach (var melon in Loaded.ToArray()) melon.OnSceneWasUnloaded(-1, scene.name);
        };

        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }

    public abstract class MelonMod : MelonBase { }

    public static class MelonLogger
    {
        public static void Msg(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("[Warning] " + text);
    }

    public static class MelonCoroutines
    {
        public static object Start(IEnumerator routine) => Engine.StartCoroutine(routine);
    }

    public sealed class MelonEvent
    {
        private readonly List<Action> subscribers = new();
        public void Subscribe(Action action) => subscribers.Add(action);
        public void Unsubscribe(Action action) => subscribers.Remove(action);
        public void Invoke() { foreach (var action in subscribers.ToArray()) action(); }
    }

    public static class MelonEvents
    {
        public static readonly MelonEvent OnUpdate = new();
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>The game folder, chosen by the host; the current directory by default.</summary>
        public static string GameRootDirectory { get; set; } = Directory.GetCurrentDirectory();
    }
}

// The host's part: loads the mod as MelonLoader does, runs the Gym stand-in frame by frame and runs typed commands.
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Il2CppRUMBLE;
using Il2CppRUMBLE.Interactions.InteractionBase;
using MelonLoader;
using MelonLoader.Utils;
using UIFramework;
using UIFramework.Models;
using UIFramework.UiExtensions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GymMaps.Example;

public sealed class Host
{
    /// <summary>
    /// Set once per process, so a second Host in the same process reuses the patches already
    /// applied to the mod's assembly instead of patching it again.
    /// </summary>
    private static bool patched;

    public Host(string gameFolder)
    {
        MelonEnvironment.GameRootDirectory = gameFolder;
        // The Gym is built before the mod starts, so the mod's initialization finds the player,
        // the managers and the button template already in place. Build also destroys every object
        // left from an earlier Host.
        Gym.Build();
        // MelonLoader applies a mod's Harmony patches before its OnInitializeMelon, once per process.
        if (!patched) { new Harmony("GymMaps").PatchAll(typeof(Mod).Assembly); patched = true; }
        Mod = new Mod();
        // Being listed in MelonBase.Loaded is what lets a scene change, such as the scene command,
        // reach the mod's OnSceneWasUnloaded.
        MelonBase.Loaded.Add(Mod);
        Mod.OnInitializeMelon();
        // A few frames let coroutines the mod started while initializing run past their first
        // yields before the first command arrives.
        Engine.Frames(5);
    }

    public Mod Mod { get; }
    /// <summary>
    /// UI.Registered is read on each use. If no model is registered for Mod, Last throws
    /// InvalidOperationException, which Run reports as an error.
    /// </summary>
    public MelonModel Menu => UI.Registered.Last(model => model.Melon == Mod);

    public void Stop()
    {
        Mod.OnDeinitializeMelon();
        MelonBase.Loaded.Remove(Mod);
    }

    /// <summary>Runs one command line, then one second of frames, and prints the status.</summary>
    public void Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        // Only these parse and lookup failures are printed and the session goes on. Any other
        // exception is not caught here and leaves Run.
        try { Execute(words[0], words.Skip(1).ToArray()); }
        catch (Exception exception) when (exception is FormatException or InvalidOperationException or IndexOutOfRangeException or InvalidCastException)
        { Console.WriteLine("Error: " + exception.Message); }
        // At the default frame length of 1/60 s, sixty frames are one second, so the timed effects
        // of a command show before the status is printed.
        Engine.Frames(60);
        Console.WriteLine("Status: " + Runtime.Status);
    }

    private void Execute(string command, string[] args)
    {
        // The arguments are joined again with single spaces, so press, touch and find accept names
        // that contain spaces. Runs of spaces in the input become one space.
        string name = string.Join(' ', args);
        switch (command)
        {
            case "menu": PrintMenu(); break;
            case "press":
                if (Entry(name).UiExtension is not IButtonDescriptor button) throw new InvalidOperationException("Not a button: " + name);
                button.Handler();
                break;
            case "set":
                // The menu edits a setting in the type it shows.
                var entry = Entry(args[0]);
                string text = string.Join(' ', args.Skip(1));
                entry.TryApply(entry.ModelBoxedValue switch
                {
                    bool => bool.Parse(text),
                    float => float.Parse(text, CultureInfo.InvariantCulture),
                    _ => text,
                });
                break;
            case "walk":
                // With fewer than three numbers, to is too short and indexing it throws
                // IndexOutOfRangeException, which Run reports. For example, walk 0 0 5 12 reaches
                // (0, 0, 5) in 12 frames; without the fourth number it takes 30.
                float[] to = args.Take(3).Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray();
                Walk(new Vector3(to[0], to[1], to[2]), args.Length > 3 ? int.Parse(args[3], CultureInfo.InvariantCulture) : 30);
                break;
            case "touch":
                var pressed = GameObject.Find(name)?.GetComponentInChildren<InteractionButton>(true);
                // The bool conversion of Object treats a missing button and a destroyed one alike.
                if (!pressed) throw new InvalidOperationException("No button on " + name);
                pressed.Press();
                break;
            case "wait": Engine.Frames(int.Parse(args[0], CultureInfo.InvariantCulture)); break;
            case "scene": SceneManager.LoadScene(args[0]); break;
            case "where": Console.WriteLine("Body at " + Gym.Body.position); break;
            case "find":
                // Every object of that name, active ones first (a pool keeps inactive copies).
                var found = Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == name).OrderBy(g => !g.activeInHierarchy).ToList();
                if (found.Count == 0) throw new InvalidOperationException("No object named " + name);
                foreach (var item in found)
                    Console.WriteLine($"{item.name}: position {item.transform.position}, scale {item.transform.lossyScale}, active {item.activeInHierarchy}");
                break;
            default: throw new InvalidOperationException("Unknown command: " + command);
        }
    }

    /// <summary>
    /// The first entry with that identifier is used, searching categories in their order and
    /// entries in order within each category.
    /// </summary>
    private DataEntryModelBase Entry(string id) =>
        Menu.Categories.SelectMany(category => category.Entries).FirstOrDefault(entry => entry.Identifier == id)
        ?? throw new InvalidOperationException("No menu entry " + id);

    // One step a frame; a walk stops when something else moves the body, as a reset does.
    private static void Walk(Vector3 target, int frames)
    {
        Vector3 start = Gym.Body.position;
        for (int step = 1; step <= frames; step++)
        {
            // Walking from (0, 0, -10) to (0, 0, -4) in 3 frames puts the body at z -8, then -6,
            // then -4, so the last step lands exactly on the target.
            Vector3 next = start + (target - start) * ((float)step / frames);
            Gym.Body.position = next;
            Engine.Frame();
            // The comparison is exact, so anything during the frame that puts the body elsewhere
            // stops the walk, such as the reset routine after a kill.
            if (Gym.Body.position != next) { Console.WriteLine("Walk stopped: body moved to " + Gym.Body.position); return; }
        }
    }

    private void PrintMenu()
    {
        // Only EmptyCategory categories are listed. Entries in other category types can still be
        // set or pressed by their identifier.
        foreach (var category in Menu.Categories.OfType<EmptyCategory>())
        {
            Console.WriteLine($"[{category.DisplayName}]");
            foreach (var entry in category.Entries)
            {
                if (entry.UiExtension is IButtonDescriptor) { Console.WriteLine($"  press {entry.Identifier} - {entry.DisplayName}"); continue; }
                Console.WriteLine($"  set {entry.Identifier} = {entry.ModelBoxedValue} - {entry.DisplayName}");
                if (entry.UiExtension is DynamicDropdownDescriptor dropdown)
                    foreach (var item in dropdown.GetDropdownItems()) Console.WriteLine($"      {item.DisplayName}: {item.Value}");
            }
        }
    }
}

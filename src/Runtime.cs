/*
 * Loads text map files from UserData/GymMaps into the Gym scene as Unity primitives, and drives
 * them from a mod settings menu built at Boot. Tick watches each frame for entering or leaving the
 * Gym, and leaving tears the map down. Request checks a name, sets busy and starts a Switch
 * coroutine tagged with a new generation ticket. Switch builds everything under an inactive
 * staging root, then either replaces the active root or moves its children into it, and runs load
 * commands. Unload, Shutdown and leaving the Gym bump the generation, so a stale coroutine notices
 * at its next check and stops.
 */
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UIFramework;
using UIFramework.Models;
using UIFramework.UiExtensions;

namespace GymMaps
{
    public static class Runtime
    {
        /// <summary>
        /// started is true only between Boot and Shutdown. busy blocks new requests while a Switch
        /// runs. wasInGym holds the previous frame's scene check, so Tick reacts only to
        /// transitions.
        /// </summary>
        static bool started, busy, wasInGym;
        /// <summary>
        /// Each Request and each ClearOwned increments this. A Switch whose ticket no longer
        /// matches stops at its next check and must not clear busy, because busy may belong to a
        /// newer load.
        /// </summary>
        static int generation;
        /// <summary>
        /// Root of the loaded map; every map object is parented under it, so destroying it removes
        /// the whole map.
        /// </summary>
        static GameObject activeMap;
        /// <summary>
        /// Canonical file names in the current map, in load order. Append refuses duplicates
        /// case-insensitively, and ActiveName joins these with " + ".
        /// </summary>
        static readonly List<string> loadedFiles = new List<string>();
        /// <summary>
        /// Materials created for the active map. They are destroyed explicitly through
        /// ReleaseMaterials, replaced on a full load and extended on append.
        /// </summary>
        static List<Material> mapMaterials = new List<Material>();
        public static string ActiveName { get; private set; } = "None";
        public static string Status { get; private set; } = "Ready";
        internal static bool IsBusy => busy;
        /// <summary>
        /// Counts only direct children of the root; appended objects are reparented there, so they
        /// count too.
        /// </summary>
        public static int ActiveCount => activeMap ? activeMap.transform.childCount : 0;
        public static string MapDirectory => Path.Combine(MelonEnvironment.GameRootDirectory, "UserData", "GymMaps");
        /// <summary>
        /// Names, not paths, of files that parsed during the last Refresh, sorted
        /// case-insensitively.
        /// </summary>
        static List<string> files = new List<string>();
        static MelonModel menu;
        static MenuEntry selection, statusEntry;
        static DynamicDropdownDescriptor dropdown;
        /// <summary>
        /// The live root uses this name and staging uses RootName + ".Staging", so a prefix search
        /// finds both.
        /// </summary>
        const string RootName = "GymMaps.ActiveMap";

        /// <summary>
        /// The id is reused as the button text, while title becomes the entry's title.
        /// </summary>
        static void AddButton(EmptyCategory category, string id, string title, System.Action action)
        {
            category.AddEntry(new MenuEntry(category, id, title, string.Empty, id,
                new ActionDescriptor { ButtonText = id, Handler = action }));
        }

        public static void Boot(MelonMod mod)
        {
            // Runs before the first Refresh, so the initial list can include these defaults.
            DefaultMaps.AddMissing(MapDirectory);
            MapCommands.Boot();
            menu = UI.RegisterMelon(mod);
            EmptyCategory category = new EmptyCategory("GymMaps", "Gym Maps", menu);
            menu.AddModelCategory(category);
            dropdown = new DynamicDropdownDescriptor();
            // Holds a file name with extension, taken from the dropdown item values, or "" when
            // nothing valid is listed.
            selection = new MenuEntry(category, "Map", "Map", "Map file in UserData/GymMaps.", "", dropdown);
            category.AddEntry(selection);
            AddButton(category, "Load", "Load the selected map", LoadSelected);
            AddButton(category, "Unload", "Unload the custom map", Unload);
            AddButton(category, "Refresh", "Refresh the map list", Refresh);
            AddButton(category, "Raise kill floor", "Raise the kill floor", MapTools.RaiseKillFloor);
            AddButton(category, "Export sound templates", "Export sound templates", GameSounds.ExportCatalog);
            AddButton(category, "Inspect", "Log the runtime state", () => Inspect());
            AddButton(category, "Run tests", "Load every map and log the results", RunTests);
            // The shown defaults are the features' own: commands and platform off, a raise of 1 unit.
            category.AddEntry(
                new MenuEntry(category, "TriggerCommands", "Trigger commands", "Run map commands from trigger zones.", false,
                    new UserEditNotifier { OnUserEdit = value => MapCommands.SetEnabled((bool)value) }),
                new MenuEntry(category, "SafetyPlatform", "Safety platform", "Place a platform under a player left without ground after a load.", false,
                    new UserEditNotifier { OnUserEdit = value => LoadFeatures.SetEnabled((bool)value) }),
                new MenuEntry(category, "RaiseAmount", "Raise amount", "Units the kill floor rises per press.", 1f,
                    new UserEditNotifier { OnUserEdit = value => MapTools.SetRaiseAmount(System.Convert.ToSingle(value)) }));
            // SetStatus uses null-conditionals, so calls made before this entry exists only update
            // Status.
            statusEntry = new MenuEntry(category, "Status", "Status", string.Empty, Status, null);
            category.AddEntry(statusEntry);
            // Tick runs every frame from here until Shutdown unsubscribes it.
            MelonEvents.OnUpdate.Subscribe(Tick);
            started = true;
            Refresh();
            Log("Started. Maps folder: " + MapDirectory);
        }

        /// <summary>
        /// Unlike InGym, this also requires Boot to have run and Shutdown not to have.
        /// </summary>
        internal static bool GameplayAllowed => started && SceneManager.GetActiveScene().name == "Gym";

        static bool InGym() => SceneManager.GetActiveScene().name == "Gym";

        /// <summary>
        /// Drops the map and cancels any pending load through ClearOwned, but leaves the MapCreator
        /// store alone, unlike Unload.
        /// </summary>
        internal static void SuspendForScene()
        {
            if (!started) return;
            ClearOwned();
            // Resetting this makes the next frame spent in the Gym show the Ready status again.
            wasInGym = false;
            SetStatus("GymMaps disabled outside the Gym (matches and Park).");
        }

        /// <summary>
        /// Example: on the frame the scene changes away from the Gym, wasInGym is true and inGym is
        /// false, so the map is suspended. Kill-floor and trigger checks are skipped while busy, so
        /// they never run against a half-swapped map.
        /// </summary>
        static void Tick()
        {
            bool inGym = InGym();
            if (wasInGym && !inGym)
                SuspendForScene();
            if (!wasInGym && inGym)
                SetStatus("Ready — select a map and press Load.");
            wasInGym = inGym;
            if (inGym && !busy)
            {
                MapTools.CheckKillFloor();
                TriggerTracking.Tick();
            }
        }

        /// <summary>
        /// Rebuilds the list by fully parsing every .txt file. One unreadable file is counted and
        /// logged without stopping the others, while a folder-level error only sets the status.
        /// </summary>
        public static void Refresh()
        {
            try
            {
                Directory.CreateDirectory(MapDirectory);
                List<string> next = new List<string>();
                int invalid = 0;
                foreach (string path in Directory.EnumerateFiles(MapDirectory, "*")
                    .Where(p => Path.GetExtension(p).Equals(".txt", System.StringComparison.OrdinalIgnoreCase))
                    .OrderBy(p => p, System.StringComparer.OrdinalIgnoreCase))
                {
                    // Only files that parse are listed as valid maps.
                    try { MapFile.Read(path); next.Add(Path.GetFileName(path)); }
                    catch (System.Exception ex)
                    { invalid++; Log("Skipped " + Path.GetFileName(path) + ": " + ex.Message); }
                }
                // The selection is kept if it is still listed, else the first file, else "".
                // Example: "b.txt" was selected and deleted, and files are [a.txt, c.txt], so it
                // becomes "a.txt".
                files = next;
                string current = selection.ModelBoxedValue as string;
                if (!files.Contains(current)) current = files.FirstOrDefault() ?? "";
                selection.Set(current);
                // With no maps, the single item has value "", which ResolveMap rejects as an
                // invalid name if Load is pressed.
                dropdown.SetDropdownItems(files.Count > 0
                    ? files.Select(f => new DropdownItem(Path.GetFileNameWithoutExtension(f), f)).ToList()
                    : new List<DropdownItem> { new DropdownItem("No valid maps found", "") });
                SetStatus($"Found {files.Count} maps" + (invalid > 0 ? $"; skipped {invalid} invalid files" : "") + ". Active: " + ActiveName);
            }
            catch (System.Exception ex) { SetStatus("Refresh failed: " + ex.Message); Log(ex.ToString()); }
        }

        /// <summary>
        /// Always a full replace with no teleport.
        /// </summary>
        public static void LoadSelected() => Request(selection.ModelBoxedValue as string);

        /// Resolves a user-supplied name to a canonical map filename, or throws
        /// with a specific, user-actionable reason. Path traversal is rejected—
        /// only bare filenames already in MapDirectory are reachable.
        internal static string ResolveMap(string mapName)
        {
            // Path.GetFileName strips any directory part, so "maps/a" yields "a", fails the
            // equality check and is rejected.
            if (string.IsNullOrWhiteSpace(mapName)
                || mapName == "." || mapName == ".."
                || mapName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || !Path.GetFileName(mapName).Equals(mapName, System.StringComparison.Ordinal))
                throw new System.FormatException("Invalid map name: " + mapName);
            // Adds .txt only when it is missing, case-insensitively: "Ramp" becomes "Ramp.txt",
            // and "Ramp.TXT" is unchanged.
            string want = mapName.EndsWith(".txt", System.StringComparison.OrdinalIgnoreCase)
                ? mapName : mapName + ".txt";
            // Searches the folder itself, not the files list, and returns the on-disk spelling.
            // That canonical name is what loadedFiles stores and compares.
            foreach (string f in Directory.EnumerateFiles(MapDirectory))
                if (Path.GetFileName(f).Equals(want, System.StringComparison.OrdinalIgnoreCase))
                    return Path.GetFileName(f);
            throw new FileNotFoundException("Map not found: " + want);
        }

        public static void Request(string filename) => Request(filename, false, false);

        public static void Request(string filename, bool append, bool teleport = false)
        {
            // A request made while busy is dropped, not queued. Rejected requests never touch
            // generation, so they cannot cancel a running load.
            if (busy) return;
            if (!GameplayAllowed)
            {
                SetStatus("GymMaps disabled outside the Gym (matches and Park).");
                return;
            }
            try { filename = ResolveMap(filename); }
            catch (System.Exception ex) { SetStatus(ex.Message); return; }
            // The duplicate check applies only to append; reloading the same file as a replace
            // proceeds.
            if (append && loadedFiles.Contains(filename, System.StringComparer.OrdinalIgnoreCase))
            { SetStatus("Map already present: " + Path.GetFileNameWithoutExtension(filename)); return; }
            busy = true;
            // The incremented generation becomes this coroutine's ticket.
            MelonCoroutines.Start(Switch(filename, ++generation, append, teleport));
        }

        /// Completely stages and verifies the replacement before touching the
        /// active map. Missing file, partial write, unknown token, or creation
        /// failure leaves the existing map intact.
        static IEnumerator Switch(string filename, int ticket, bool append = false, bool teleport = false)
        {
            // The finally clears busy on every exit, including yield break and exceptions, but
            // only while this is still the newest ticket.
            try
            {
                GameObject staged = null; List<Material> stagedMaterials = new List<Material>();
                List<TrackedPrimitive> stagedTriggers = new List<TrackedPrimitive>();
                // Errors are stored in failure and handled after each try, so cleanup and Fail run
                // in one place.
                MapEntry[] entries = null; System.Exception failure = null;
                try
                {
                    entries = MapFile.Read(Path.Combine(MapDirectory, filename));
                    // Every entry's commands are checked before any object is built, so one
                    // unknown command rejects the whole file.
                    foreach (MapEntry entry in entries) MapCommands.Validate(entry.Tags);
                    // A teleport needs at least one entry whose OnLoad list holds that command,
                    // matched case-insensitively.
                    if (teleport && !entries.Any(e => e.Tags.OnLoad.Any(c => c.Equals("interface.respawn.start", System.StringComparison.OrdinalIgnoreCase))))
                        throw new System.FormatException("Map teleport requires CubeStart.OnMapLoad.interface.respawn.start in the destination map.");
                }
                catch (System.Exception ex) { failure = ex; }
                if (failure != null) { Fail(failure); yield break; }

                SetStatus("Loading " + Path.GetFileNameWithoutExtension(filename));
                try
                {
                    // The root stays inactive, so staged objects neither render nor collide until
                    // the swap.
                    staged = new GameObject(RootName + ".Staging"); staged.SetActive(false);
                    Shader shader = Shader.Find("Universal Render Pipeline/Lit");
                    if (!shader) throw new System.InvalidOperationException("RUMBLE surface shader unavailable.");
                    Dictionary<string, Material> materials = new Dictionary<string, Material>();
                    foreach (MapEntry entry in entries)
                    {
                        // Placeholders produce nothing. Markers become empty objects with
                        // unit-cube local bounds. They join stagedTriggers so their OnLoad
                        // commands run, but only entries with OnEnter reach TriggerTracking.
                        if (entry.Tags.Placeholder) continue;
                        if (entry.Tags.Marker)
                        {
                            GameObject marker = new GameObject(entry.Name);
                            marker.transform.SetParent(staged.transform, false);
                            marker.transform.localPosition = Vector(entry.Position);
                            marker.transform.localRotation = Quaternion.Euler(Vector(entry.Rotation));
                            marker.transform.localScale = Vector(entry.Scale);
                            stagedTriggers.Add(new TrackedPrimitive { Object = marker, Tags = entry.Tags, LocalBounds = new Bounds(Vector3.zero, Vector3.one) });
                            continue;
                        }
                        // Enum.Parse is case-sensitive here and throws on an unknown shape, which
                        // lands in failure.
                        GameObject primitive = GameObject.CreatePrimitive((PrimitiveType)System.Enum.Parse(typeof(PrimitiveType), entry.Shape));
                        primitive.transform.SetParent(staged.transform, false);
                        primitive.name = entry.Name;
                        primitive.transform.localPosition = Vector(entry.Position);
                        primitive.transform.localRotation = Quaternion.Euler(Vector(entry.Rotation));
                        primitive.transform.localScale = Vector(entry.Scale);
                        // Object.Destroy is deferred, so disabling first keeps the default
                        // collider out of physics until it is gone.
                        foreach (Collider collider in primitive.GetComponents<Collider>()) { collider.enabled = false; Object.Destroy(collider); }
                        // Visual and trigger-only entries get layer 0 and no collider. Solid ones
                        // get layer 10 for environment or 9 otherwise, plus a MeshCollider from
                        // their own mesh.
                        if (entry.Has("visual") || entry.Tags.TriggerOnly) primitive.layer = 0;
                        else {
                            primitive.layer = entry.Has("environment") ? 10 : 9;
                            primitive.AddComponent<MeshCollider>().sharedMesh = primitive.GetComponent<MeshFilter>().sharedMesh;
                            if (entry.Has("wall")) primitive.AddComponent<BoxCollider>();
                            if (entry.Has("death")) primitive.AddComponent<Il2CppRUMBLE.Utilities.KillPlayerOnCollision>();
                            if (entry.Has("environment")) primitive.AddComponent<Il2Cpp.KillStructureOnImpact>();
                        }
                        // Trigger bounds are the mesh's local-space bounds, before the object's
                        // scale.
                        if (entry.Tags.OnEnter.Count > 0)
                            stagedTriggers.Add(new TrackedPrimitive { Object = primitive, Tags = entry.Tags, LocalBounds = primitive.GetComponent<MeshFilter>().sharedMesh.bounds });
                        Renderer renderer = primitive.GetComponent<Renderer>();
                        // Invisible entries keep their collider and trigger but get no material.
                        if (entry.Has("invisible")) { renderer.enabled = false; continue; }
                        // Entries with identical color arrays share one material. Example: two
                        // entries with [1,0,0] both use key "1|0|0", and only the first three
                        // components set the color.
                        string key = string.Join("|", entry.Color); Material material;
                        if (!materials.TryGetValue(key, out material)) { material = new Material(shader) { color = new Color(entry.Color[0], entry.Color[1], entry.Color[2]) }; materials.Add(key, material); stagedMaterials.Add(material); }
                        renderer.sharedMaterial = material;
                    }
                }
                catch (System.Exception ex) { failure = ex; }
                // The staged root and its materials are discarded, and activeMap is never touched
                // on this path.
                if (failure != null)
                {
                    if (staged) Object.Destroy(staged);
                    ReleaseMaterials(stagedMaterials);
                    Fail(failure); yield break;
                }

                // Append keeps the active object tree and the MapCreator store.
                bool retain = append && activeMap;
                if (!retain) DestroyActive();
                int removed = retain ? 0 : ClearMapCreator();
                // The old map and the MapCreator store are already scheduled for destruction;
                // waiting one frame lets those deferred destroys complete before the new root
                // activates.
                yield return null;
                // An Unload, newer request, Shutdown or scene change during that frame invalidates
                // this load. For a replace, the old map is already gone by then.
                if (ticket != generation || !started || !InGym() || !staged)
                {
                    if (staged) Object.Destroy(staged);
                    ReleaseMaterials(stagedMaterials);
                    if (ticket == generation) busy = false;
                    yield break;
                }
                var triggerEntries = stagedTriggers.Where(e => e.Tags.OnEnter.Count > 0).ToList();
                if (retain)
                {
                    // worldPositionStays keeps each object's world pose while moving it under the
                    // existing root.
                    while (staged.transform.childCount > 0)
                        staged.transform.GetChild(0).SetParent(activeMap.transform, true);
                    Object.Destroy(staged);
                    mapMaterials.AddRange(stagedMaterials);
                    TriggerTracking.Append(triggerEntries);
                }
                else
                {
                    // Ownership of the staged materials passes to the active map.
                    activeMap = staged; mapMaterials = stagedMaterials;
                    staged.name = RootName; staged.SetActive(true);
                    TriggerTracking.Set(triggerEntries);
                }
                // After a replace, DestroyActive has cleared this list, so it now holds only this
                // file.
                loadedFiles.Add(filename);
                ActiveName = string.Join(" + ", loadedFiles.Select(Path.GetFileNameWithoutExtension));
                SetStatus($"{(retain ? "Appended" : "Loaded")} {Path.GetFileNameWithoutExtension(filename)} - {ActiveCount} objects, {TriggerTracking.Count} entry triggers");
                Log($"{(retain ? "Appended" : "Loaded")} {filename}: {entries.Length} objects; cleared {removed} MapCreator objects.");
                // The snapshot plus the live check below means enabling the safety platform
                // mid-load has no effect, and disabling it cancels the check.
                bool safetyRequested = LoadFeatures.Enabled;
                // Wait for Unity's first physics pass before running load commands.
                yield return new WaitForFixedUpdate();
                if (ticket != generation || !started || !InGym() || !activeMap) yield break;
                // Pushes the new transforms into physics so load commands see the current poses.
                Physics.SyncTransforms();
                foreach (TrackedPrimitive entry in stagedTriggers)
                {
                    // Rechecked before every entry and every command, so an unload or scene change
                    // between commands stops all that remain.
                    if (ticket != generation || !entry.Object) yield break;
                    foreach (string command in entry.Tags.OnLoad)
                    {
                        if (ticket != generation || !entry.Object) yield break;
                        MapCommands.Run(entry.Object, command);
                    }
                }

                // When a teleport or safety check is pending, polls once per frame for up to 5
                // real-time seconds for the player body. After the deadline, the teleport is still
                // attempted.
                double deadline = Time.realtimeSinceStartupAsDouble + 5d;
                while ((teleport || (safetyRequested && LoadFeatures.Enabled)) && !LoadFeatures.PlayerBody() && Time.realtimeSinceStartupAsDouble < deadline)
                { if (ticket != generation || !started || !InGym() || !activeMap) yield break; yield return null; }
                if (teleport && ticket == generation && started && InGym() && activeMap)
                {
                    bool moved = false;
                    // A teleport failure is reported, but the loaded map stays.
                    try { RespawnPoint.TeleportLocal(); moved = true; }
                    catch (System.Exception ex) { ReportTrigger("Map loaded; teleport failed: " + ex.Message); }
                    if (moved)
                    {
                        // Allow the physics step to deliver the pose change before releasing IsBusy.
                        yield return new WaitForSecondsRealtime(0.5f);
                        if (ticket != generation || !started || !InGym() || !activeMap) yield break;
                        ReportTrigger("Loaded and teleported to " + Path.GetFileNameWithoutExtension(filename) + ".");
                    }
                }
                // Runs the safety check once, only if it was enabled both when loading started and
                // now.
                if (ticket == generation && started && InGym() && activeMap && safetyRequested && LoadFeatures.Enabled) LoadFeatures.CheckSafetyOnce();
                if (ticket == generation) busy = false;
            }
            finally { if (ticket == generation) busy = false; }
        }

        /// <summary>
        /// Removes every child of the object named "StoreHere" and returns how many. It returns 0
        /// when no such object exists, and deactivation hides items at once despite the deferred
        /// Destroy.
        /// </summary>
        static int ClearMapCreator()
        {
            GameObject store = GameObject.Find("StoreHere"); int removed = 0;
            if (store)
                for (int i = store.transform.childCount - 1; i >= 0; i--)
                {
                    GameObject item = store.transform.GetChild(i).gameObject;
                    item.SetActive(false); Object.Destroy(item); removed++;
                }
            return removed;
        }

        /// <summary>
        /// Clears trigger tracking first, so no trigger refers to destroyed objects. It leaves busy
        /// and generation alone, so Switch can call it without cancelling itself.
        /// </summary>
        static void DestroyActive()
        {
            TriggerTracking.Clear();
            if (activeMap) { activeMap.SetActive(false); Object.Destroy(activeMap); }
            activeMap = null;
            ReleaseMaterials(mapMaterials);
            loadedFiles.Clear(); ActiveName = "None";
        }
        static void ClearOwned()
        {
            // The bump invalidates any running Switch, and busy is cleared here because that stale
            // coroutine will no longer clear it.
            ++generation; busy = false;
            DestroyActive();
        }
        public static void Unload()
        {
            ClearOwned();
            // Only Unload also empties the MapCreator store, and only while in the Gym.
            if (InGym()) ClearMapCreator();
            SetStatus("Custom map unloaded. Active: None");
        }

        /// <summary>
        /// Expects at least three elements; extra ones are ignored.
        /// </summary>
        static Vector3 Vector(float[] a) => new Vector3(a[0], a[1], a[2]);
        static void ReleaseMaterials(List<Material> materials)
        {
            // Clears the caller's list in place, so passing mapMaterials empties the active list.
            foreach (Material material in materials) if (material) Object.Destroy(material);
            materials.Clear();
        }
        static void SetStatus(string value)
        {
            // Also works before Boot creates the menu, where it only updates Status.
            Status = value; statusEntry?.Set(value);
            menu?.RequestUpdateUI();
        }
        /// Combined render bounds of the active map. False until a map is loaded.
        internal static bool TryCourseBounds(out Bounds bounds)
        {
            // These are world-space renderer bounds: the first renderer seeds them and the rest
            // are merged in. A loaded map with no renderers, such as one holding only markers,
            // also returns false.
            bounds = default;
            if (!activeMap) return false;
            bool any = false;
            foreach (MeshFilter filter in activeMap.GetComponentsInChildren<MeshFilter>())
            {
                Renderer renderer = filter.GetComponent<Renderer>();
                if (!renderer) continue;
                if (!any) { bounds = renderer.bounds; any = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            return any;
        }
        /// True when the object belongs to the active map.
        internal static bool OwnsMapObject(GameObject source) => activeMap && source && source.transform.IsChildOf(activeMap.transform);
        internal static void ReportTrigger(string value)
        {
            SetStatus(value);
            Log(value);
        }
        /// <summary>
        /// Clears busy without checking the ticket and leaves the active map as it was.
        /// </summary>
        static void Fail(System.Exception ex) { busy = false; SetStatus("Load failed; previous map kept. " + ex.Message); Log("LOAD FAILED: " + ex); }
        static void Log(string text) { MelonLogger.Msg("[GymMaps] " + text); }
        public static string Inspect()
        {
            // Returns the same line that it logs.
            string text = $"Gym={InGym()}; active={ActiveName}; count={ActiveCount}; busy={busy}; maps={files.Count}; status={Status}";
            Log(text); return text;
        }

        public static void Shutdown()
        {
            MelonEvents.OnUpdate.Unsubscribe(Tick);
            // Cleared before ClearOwned, so a surviving coroutine also fails its started check.
            started = false;
            ClearOwned();
            MapCommands.Shutdown();
            Log("Stopped.");
        }
        public static void RunTests() { MelonCoroutines.Start(TestAll()); }
        /// <summary>
        /// Loads each listed file through the menu selection and, after 0.5 s, checks the result,
        /// stopping at the first failure. Example: 5 entries with 1 placeholder and 1 visual should
        /// give 4 root children, one root and 3 mesh colliders.
        /// </summary>
        static IEnumerator TestAll()
        {
            foreach (string file in files.ToArray())
            {
                selection.TryApply(file);
                LoadSelected(); yield return new WaitForSecondsRealtime(0.5f);
                MapEntry[] entries = MapFile.Read(Path.Combine(MapDirectory, file));
                // Counts every transform in the scene named RootName; more than one would mean an
                // old root survived the replace.
                int roots = Object.FindObjectsOfType<Transform>().Count(t => t.name == RootName);
                int expected = entries.Count(e => !e.Has("visual") && !e.Tags.TriggerOnly && !e.Tags.Placeholder);
                var colliders = activeMap ? activeMap.GetComponentsInChildren<MeshCollider>(true) : null;
                bool ok = ActiveName == Path.GetFileNameWithoutExtension(file)
                    && ActiveCount == entries.Count(e => !e.Tags.Placeholder) && roots == 1
                    && colliders != null && colliders.Length == expected
                    && colliders.All(c => c.sharedMesh != null);
                Log($"TEST {(ok ? "PASS" : "FAIL")} {file}: objects={ActiveCount}/{entries.Length}, roots={roots}, colliders={colliders?.Length}/{expected}");
                if (!ok) yield break;
            }
            // Waits one frame so the deferred destroy of the root finishes before checking.
            Unload(); yield return null;
            Log("TEST " + ((ActiveCount == 0 && !Object.FindObjectsOfType<Transform>().Any(t => t.name == RootName)) ? "PASS" : "FAIL") + " unload");
            // Unload right after Load bumps the generation, so a staged tree, if one was built, is
            // destroyed when the coroutine sees its stale ticket. The prefix check also catches a
            // leftover staging root.
            if (files.Count > 0)
            {
                LoadSelected();
                Unload();
                yield return null;
                yield return null;
                Log("TEST " + ((ActiveCount == 0 && !Object.FindObjectsOfType<Transform>().Any(t => t.name.StartsWith(RootName))) ? "PASS" : "FAIL") + " cancel pending load");
            }
        }
    }
}

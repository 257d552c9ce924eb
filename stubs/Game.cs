// Stand-in for the game (Il2CppRUMBLE.*, Il2Cpp): not the game, only what GymMaps calls. The local player with its
// physics, movement and reset routine, spawn points, the kill component, the structure pool, the interaction button
// and the audio holders, doing plain work on the Unity stand-in. Gym builds what the game's Gym holds for this mod
// and runs the game's contact step each frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRUMBLE.Audio;
using Il2CppRUMBLE.Economy.Interactables;
using Il2CppRUMBLE.Interactions.InteractionBase;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Players.Subsystems;
using Il2CppRUMBLE.Pools;
using Il2CppRUMBLE.Social.Phone;
using Il2CppRUMBLE.Utilities;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Il2CppRUMBLE.Utilities
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T instance { get; internal set; }
    }

    public class KillPlayerOnCollision : MonoBehaviour
    {
        public bool useLayermask { get; set; } = true;

        /// <summary>The game's own kill: the touched player is reset.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttemptKillPlayer(Transform tr)
        {
            var player = tr ? tr.GetComponentInParent<PlayerController>() : null;
            if (!player) return;
            Console.WriteLine("[Game] " + player.name + " was killed by " + name + ".");
            player.GetComponentInChildren<PlayerResetSystem>(true).ResetPlayerController();
        }
    }
}

namespace Il2Cpp
{
    public class KillStructureOnImpact : MonoBehaviour { }
}

namespace Il2CppRUMBLE.Players
{
    public class Player : Il2CppObjectBase
    {
        public PlayerController Controller { get; internal set; }
    }

    public class PlayerController : MonoBehaviour { }

    public class SpawnPoint : Il2CppObjectBase
    {
        public SpawnPoint(int spawnIndexNo, Vector3 position, Quaternion rotation, SpawnPointHandler.SpawnPointType pointType)
        {
            SpawnIndexNo = spawnIndexNo;
            Position = position;
            Rotation = rotation;
            PointType = pointType;
        }

        public int SpawnIndexNo { get; }
        public Vector3 Position { get; }
        public Quaternion Rotation { get; }
        public SpawnPointHandler.SpawnPointType PointType { get; }
    }

    public class SpawnPointHandler : MonoBehaviour
    {
        public enum SpawnPointType { Any, Gym }

        public Il2CppReferenceArray<SpawnPoint> points { get; set; }

        /// <summary>The first point of the wanted type (any point for Any); valid tells whether one was found.</summary>
        public SpawnPoint GetDesiredSpawnPoint(SpawnPointType type, ref bool valid)
        {
            for (int i = 0; points != null && i < points.Length; i++)
                if (points[i] != null && (type == SpawnPointType.Any || points[i].PointType == type))
                {
                    valid = true;
                    return points[i];
                }
            valid = false;
            return null;
        }
    }
}

namespace Il2CppRUMBLE.Players.Subsystems
{
    [Flags]
    public enum MovementFeatures { None = 0, Walk = 1, Jump = 2 }

    public class PlayerPhysics : MonoBehaviour
    {
        public enum RigidbodyTarget { Both, MainAndVelocityRigidbody }

        /// <summary>The body; its position is at the feet.</summary>
        public Rigidbody PhysicsRigidbody { get; internal set; }
        public Collider FootCollider { get; internal set; }

        // The body has one rigidbody here, so every target clears it.
        public void ClearAllVelocities(RigidbodyTarget target)
        {
            PhysicsRigidbody.velocity = Vector3.zero;
            PhysicsRigidbody.angularVelocity = Vector3.zero;
        }
    }

    public class PlayerMovement : MonoBehaviour
    {
        public MovementFeatures ActiveFeatures { get; set; } = MovementFeatures.Walk | MovementFeatures.Jump;

        /// <summary>Puts the body at the pose; there is no screen here to fade.</summary>
        public void RepositionWithFade(Vector3 position, Quaternion rotation, float fadeOutSeconds, float fadeInSeconds,
            bool clearVelocities, MovementFeatures features, bool restoreFeatures)
        {
            var physics = GetComponentInParent<PlayerController>().GetComponentInChildren<PlayerPhysics>(true);
            if (clearVelocities) physics.ClearAllVelocities(PlayerPhysics.RigidbodyTarget.Both);
            physics.PhysicsRigidbody.position = position;
            physics.PhysicsRigidbody.rotation = rotation;
            if (restoreFeatures) ActiveFeatures = features;
        }
    }

    public class PlayerResetSystem : MonoBehaviour
    {
        public Coroutine currentResetRoutine;
        public PlayerController ParentController => GetComponentInParent<PlayerController>();

        /// <summary>Starts the reset routine, unless one is running.</summary>
        public void ResetPlayerController()
        {
            if (currentResetRoutine == null)
                currentResetRoutine = StartCoroutine(new _ResetRoutine_d__26 { __4__this = this });
        }

        /// <summary>The reset routine: the first step picks the Gym spawn point, the next moves the player there.</summary>
        public sealed class _ResetRoutine_d__26 : Il2CppObjectBase, IEnumerator
        {
            private int state;
            public PlayerResetSystem __4__this;
            public SpawnPoint _spawnPoint_5__2 { get; set; }
            public object Current => null;
            public void Reset() => state = 0;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                switch (state++)
                {
                    case 0:
                        bool valid = false;
                        _spawnPoint_5__2 = PlayerManager.instance.activeSpawnPointHandler.GetDesiredSpawnPoint(SpawnPointHandler.SpawnPointType.Gym, ref valid);
                        return true;
                    case 1:
                        var physics = __4__this.ParentController.GetComponentInChildren<PlayerPhysics>(true);
                        physics.ClearAllVelocities(PlayerPhysics.RigidbodyTarget.Both);
                        if (_spawnPoint_5__2 != null)
                            physics.PhysicsRigidbody.transform.SetPositionAndRotation(_spawnPoint_5__2.Position, _spawnPoint_5__2.Rotation);
                        __4__this.currentResetRoutine = null;
                        return false;
                    default:
                        return false;
                }
            }
        }
    }
}

namespace Il2CppRUMBLE.Managers
{
    public class PlayerManager : Singleton<PlayerManager>
    {
        public Player localPlayer { get; internal set; }
        public SpawnPointHandler activeSpawnPointHandler { get; internal set; }
    }

    public class PoolManager : Singleton<PoolManager>
    {
        internal readonly List<Structure> Prefabs = new();
        private readonly List<Structure> pooled = new();

        public IEnumerable<Structure> GetAllStructurePrefabsFromPool() => Prefabs;

        /// <summary>Takes a pooled structure of that resource, or makes one, and places it.</summary>
        public PooledMonoBehaviour GetPooledObject(string resourceName, Vector3 position, Quaternion rotation)
        {
            var prefab = Prefabs.FirstOrDefault(p => p.ResourceName == resourceName);
            if (!prefab) return null;
            var structure = pooled.FirstOrDefault(s => s && s.IsInPool && s.ResourceName == resourceName);
            if (!structure)
            {
                // A new one has its parts; its fields are left for the caller.
                var made = new GameObject(resourceName);
                made.transform.localScale = prefab.transform.localScale;
                structure = made.AddComponent<Structure>();
                structure.ResourceName = resourceName;
                made.AddComponent<Rigidbody>();
                made.AddComponent<BoxCollider>();
                pooled.Add(structure);
            }
            structure.transform.SetPositionAndRotation(position, rotation);
            structure.OnFetchFromPool();
            structure.IsInPool = false;
            structure.gameObject.SetActive(true);
            return structure;
        }
    }
}

namespace Il2CppRUMBLE.Pools
{
    public class PooledMonoBehaviour : MonoBehaviour
    {
        public bool IsInPool { get; internal set; }

        public void ReturnToPool()
        {
            gameObject.SetActive(false);
            IsInPool = true;
        }
    }
}

namespace Il2CppRUMBLE.MoveSystem
{
    public class Structure : PooledMonoBehaviour
    {
        public enum PhysicsState { Idle }

        public string ResourceName { get; internal set; }
        public Rigidbody rigidBody { get; set; }
        public Collider collider { get; set; }
        public PhysicsState CurrentPhysicsState { get; set; }

        // A fetched structure starts at rest.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFetchFromPool()
        {
            CurrentPhysicsState = PhysicsState.Idle;
            if (rigidBody) rigidBody.velocity = rigidBody.angularVelocity = Vector3.zero;
        }
    }
}

namespace Il2CppRUMBLE.Audio
{
    public class AudioCall : UnityEngine.Object
    {
        private static readonly System.Random random = new();

        public sealed class CallClip { public AudioClip Clip; }

        public sealed class General
        {
            public AudioMixerGroup MixerGroup;
            public Vector2 VolumeRange, PitchRange;
            public float GetRandomVolume() => Between(VolumeRange);
            public float GetRandomPitch() => Between(PitchRange);
        }

        public sealed class Spatial { public Vector2 MinMaxDistance; }

        public readonly List<CallClip> Clips = new();
        public General GeneralSettings { get; internal set; }
        public Spatial SpatialSettings { get; internal set; }

        public CallClip GetRandomClip() => Clips.Count == 0 ? null : Clips[random.Next(Clips.Count)];

        private static float Between(Vector2 range) => range.x + (float)random.NextDouble() * (range.y - range.x);
    }
}

namespace Il2CppRUMBLE.Economy.Interactables
{
    public class GearMarket : MonoBehaviour
    {
        public AudioCall unlockPurchaseSFX { get; internal set; }
    }
}

namespace Il2CppRUMBLE.Social.Phone
{
    public class PhoneHandler : MonoBehaviour
    {
        public AudioSource notificationAudioSource { get; internal set; }
    }
}

namespace Il2CppRUMBLE.Interactions.InteractionBase
{
    public class InteractionButton : MonoBehaviour
    {
        private double lastPress = double.NegativeInfinity;

        public UnityEvent onPressed { get; set; } = new();
        public UnityEvent<Player> onPressedByPlayer { get; set; } = new();
        public UnityEvent<bool, PlayerController> onToggledByPlayerController { get; set; } = new();
        public bool isToggleButton { get; set; }
        public bool useLongPress { get; set; }
        public bool disableButtonAfterInit { get; set; }
        public float pressInterval { get; set; } = 0.5f;

        /// <summary>The player's hand touching the button: onPressed runs if enabled and pressInterval has passed.</summary>
        public void Press()
        {
            if (!enabled || !gameObject.activeInHierarchy || Time.realtimeSinceStartupAsDouble - lastPress < pressInterval) return;
            lastPress = Time.realtimeSinceStartupAsDouble;
            onPressed.Invoke();
        }
    }
}

namespace Il2CppRUMBLE
{
    /// <summary>
    /// Stand-in only: the Gym as this mod finds it. Build makes a fresh one and the active scene "Gym".
    /// </summary>
    public static class Gym
    {
        public static readonly Vector3 SpawnPosition = new(0f, 0f, -10f);

        /// <summary>The local player's body; its position is at the feet.</summary>
        public static Rigidbody Body => PlayerManager.instance.localPlayer.Controller.GetComponentInChildren<PlayerPhysics>(true).PhysicsRigidbody;

        public static void Build()
        {
            Engine.Reset();
            SceneManager.LoadScene("Gym");
            _ = new Shader("Universal Render Pipeline/Lit");

            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Gym Floor";
            floor.layer = 9;
            floor.transform.localScale = new Vector3(80f, 1f, 80f);
            floor.transform.position = new Vector3(0f, -0.5f, 0f);

            var managers = new GameObject("Managers");
            var spawns = managers.AddComponent<SpawnPointHandler>();
            spawns.points = new Il2CppReferenceArray<SpawnPoint>(1) { [0] = new SpawnPoint(0, SpawnPosition, Quaternion.identity, SpawnPointHandler.SpawnPointType.Gym) };
            PlayerManager.instance = managers.AddComponent<PlayerManager>();
            PlayerManager.instance.activeSpawnPointHandler = spawns;
            PoolManager.instance = managers.AddComponent<PoolManager>();
            foreach (var (resource, scale) in new[] { ("RockCube", Vector3.one), ("Wall", new Vector3(2f, 2.5f, 0.5f)),
                         ("Pillar", new Vector3(0.8f, 2.5f, 0.8f)), ("Ball", new Vector3(0.7f, 0.7f, 0.7f)), ("Disc", new Vector3(1.2f, 0.2f, 1.2f)) })
            {
                // Prefabs are assets: inactive, so nothing touches or finds them.
                var prefab = new GameObject(resource);
                prefab.SetActive(false);
                prefab.transform.localScale = scale;
                var structure = prefab.AddComponent<Structure>();
                structure.ResourceName = resource;
                PoolManager.instance.Prefabs.Add(structure);
            }

            var player = new GameObject("Player Controller");
            var controller = player.AddComponent<PlayerController>();
            player.AddComponent<PlayerMovement>();
            player.AddComponent<PlayerResetSystem>();
            var physics = Part(player, "Physics").AddComponent<PlayerPhysics>();
            var body = Part(physics.gameObject, "Body");
            physics.PhysicsRigidbody = body.AddComponent<Rigidbody>();
            Part(body, "Body Collider", new Vector3(0f, 0.9f, 0f), new Vector3(0.5f, 1.8f, 0.5f)).AddComponent<BoxCollider>();
            physics.FootCollider = Part(body, "Foot Collider", new Vector3(0f, 0.1f, 0f), new Vector3(0.3f, 0.2f, 0.3f)).AddComponent<BoxCollider>();
            PlayerManager.instance.localPlayer = new Player { Controller = controller };
            body.transform.position = SpawnPosition;

            var sfx = new AudioMixerGroup { name = "SFX" };
            var phone = new GameObject("Phone").AddComponent<PhoneHandler>();
            phone.notificationAudioSource = phone.gameObject.AddComponent<AudioSource>();
            phone.notificationAudioSource.clip = new AudioClip("Phone_Notification", 1.5f);
            phone.notificationAudioSource.outputAudioMixerGroup = sfx;
            var purchase = new AudioCall
            {
                name = "Gear_Unlock_Purchase",
                GeneralSettings = new AudioCall.General { MixerGroup = sfx, VolumeRange = new Vector2(0.8f, 1f), PitchRange = new Vector2(0.95f, 1.05f) },
                SpatialSettings = new AudioCall.Spatial { MinMaxDistance = new Vector2(1f, 25f) },
            };
            purchase.Clips.Add(new AudioCall.CallClip { Clip = new AudioClip("Gear_Purchase", 2f) });
            new GameObject("Gear Market").AddComponent<GearMarket>().unlockPurchaseSFX = purchase;
            _ = new AudioClip("Structure_Spawn", 0.6f);
            _ = new AudioClip("Gym_Bell", 3f);

            // The modding API's template is an inactive asset, cloned for each button.
            var template = new GameObject("Native Button");
            template.SetActive(false);
            Part(template, "Button").AddComponent<InteractionButton>().gameObject.AddComponent<BoxCollider>();
            RumbleModdingAPI.RMAPI.Create.newButtonGameObject = template;

            Engine.FixedStep += Contacts;
        }

        private static GameObject Part(GameObject parent, string name, Vector3 position = default, Vector3? scale = null)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale ?? Vector3.one;
            return part;
        }

        // The game's physics contacts: every collider the body touches that carries a kill component tries to kill.
        private static void Contacts()
        {
            var body = Body;
            var own = body.GetComponentsInChildren<Collider>().Where(c => c.enabled).ToArray();
            foreach (var other in UnityEngine.Object.FindObjectsOfType<Collider>())
            {
                if (!other || !other.enabled || other.transform.IsChildOf(body.transform) || !own.Any(c => c.bounds.Intersects(other.bounds))) continue;
                var kill = other.GetComponentInParent<KillPlayerOnCollision>();
                if (kill) kill.AttemptKillPlayer(body.transform);
            }
        }
    }
}

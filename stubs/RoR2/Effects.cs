// Stand-in for the game's effects (definitions, data, catalog, spawning), screen shakes and projectiles.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    public partial class EffectDef
    {
        public GameObject prefab;
        public EffectIndex index = EffectIndex.Invalid;
        public EffectDef() { }
        public EffectDef(GameObject effectPrefab) { prefab = effectPrefab; }
    }
    public enum EffectIndex { Invalid = -1 }

    public static partial class EffectCatalog
    {
        static EffectDef[] defs = new EffectDef[0];
        public static int effectCount => defs.Length;
        internal static void Set(IEnumerable<EffectDef> all)
        {
            defs = all.Where(d => d != null && d.prefab).ToArray();
            for (int i = 0; i < defs.Length; i++) defs[i].index = (EffectIndex)i;
        }
        public static EffectDef GetEffectDef(EffectIndex i) => (int)i >= 0 && (int)i < defs.Length ? defs[(int)i] : null;
        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab) =>
            prefab ? (EffectIndex)Array.FindIndex(defs, d => d.prefab == prefab) : EffectIndex.Invalid;
    }

    /// <summary>What an effect is spawned with.</summary>
    public partial class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public float genericFloat;
        public GameObject rootObject;
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public partial class EffectComponent : MonoBehaviour
    {
        /// <summary>Set by <see cref="EffectManager.SpawnEffect"/> before the effect's Start.</summary>
        [NonSerialized] public EffectData effectData;
        public bool applyScale;
        public bool parentToReferencedTransform;
        void Start()
        {
            if (effectData == null) return;
            if (applyScale) transform.localScale = Vector3.one * effectData.scale;
            if (parentToReferencedTransform && effectData.rootObject) transform.SetParent(effectData.rootObject.transform, true);
        }
    }

    public static partial class EffectManager
    {
        public sealed class SpawnedEffect { public GameObject prefab; public EffectData data; public GameObject instance; public float time; public bool transmit; }
        /// <summary>Every effect spawned so far; the host and tests read it.</summary>
        public static readonly List<SpawnedEffect> Spawned = new List<SpawnedEffect>();

        /// <summary>Spawns a registered effect prefab at data.origin with data.rotation; it gets its own copy of the data.</summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            var index = EffectCatalog.FindEffectIndexFromPrefab(effectPrefab);
            if (index == EffectIndex.Invalid)
            {
                Debug.LogError("EffectManager.SpawnEffect: prefab \"" + effectPrefab.name + "\" is not in the effect catalog.");
                return;
            }
            var data = effectData.Clone();
            var go = Object.Instantiate(effectPrefab, data.origin, data.rotation);
            var ec = go.GetComponent<EffectComponent>();
            if (ec) ec.effectData = data;
            // transmit is only recorded in Spawned and nothing is sent to other clients, whereas
            // the game's EffectManager sends the effect over the network when transmit is set.
            Spawned.Add(new SpawnedEffect { prefab = effectPrefab, data = data, instance = go, time = Time.time, transmit = transmit });
        }
    }

    public partial struct Wave
    {
        public float amplitude, frequency;
    }

    /// <summary>A screen shake source: lives <see cref="duration"/> seconds, felt within <see cref="radius"/>.</summary>
    public partial class ShakeEmitter : MonoBehaviour
    {
        public static readonly List<ShakeEmitter> instances = new List<ShakeEmitter>();
        public Wave wave;
        public float duration, radius;
        public bool scaleShakeRadiusWithLocalScale;
        float age;
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
        void Update() { age += Time.deltaTime; if (age >= duration) Destroy(gameObject); }
        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var s = go.AddComponent<ShakeEmitter>();
            s.wave = wave; s.duration = duration; s.radius = radius; s.scaleShakeRadiusWithLocalScale = scaleShakeRadiusWithLocalScale;
            return s;
        }
    }

    public partial class TeamFilter : NetworkBehaviour
    {
        public TeamIndex defaultTeam = TeamIndex.None;
        [NonSerialized] bool overridden;
        [NonSerialized] TeamIndex team;
        public TeamIndex teamIndex { get => overridden ? team : defaultTeam; set { team = value; overridden = true; } }
    }
}
namespace RoR2.Projectile
{
    [RequireComponent(typeof(TeamFilter))]
    public partial class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public TeamFilter teamFilter => GetComponent<TeamFilter>();
    }

    /// <summary>Flies straight along its forward at <see cref="desiredForwardSpeed"/> and is removed after <see cref="lifetime"/>.</summary>
    public partial class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 20f, lifetime = 5f;
        float age;
        void FixedUpdate()
        {
            // Moves the transform directly instead of setting a Rigidbody's velocity as the game's
            // ProjectileSimple does, so physics does not drive its flight.
            transform.position += transform.forward * desiredForwardSpeed * Time.fixedDeltaTime;
            age += Time.fixedDeltaTime;
            if (age >= lifetime) Destroy(gameObject);
        }
    }
}

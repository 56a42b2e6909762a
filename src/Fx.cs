using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace GaaraMod
{
    // Shared effect helpers: the common textures and materials, effect prefabs and their
    // registration, and small particle and debris builders.
    public static class Fx
    {
        /// <summary>
        /// Every effect made by MakeEffect; Plugin copies this into the content pack, so all
        /// effects must be made before content loads.
        /// </summary>
        public static readonly List<EffectDef> Effects = new List<EffectDef>();

        public static Material SmokeMat { get; private set; }
        public static Material Glow { get; private set; }
        public static Texture2D Soft { get; private set; }
        public static Texture2D Cloud { get; private set; }

        // Runs before anything reads the shared assets. Only missing ones are rebuilt, so a second
        // call is harmless.
        public static void Prepare()
        {
            if (!Soft) Soft = Tex("GaaraSoft", (u, v, r) => Edge(r));
            if (!Cloud) Cloud = Tex("GaaraCloud", (u, v, r) =>
            {
                // Two octaves of Perlin noise break the round blob into puffs. Fixed offsets keep
                // the texture the same on every run.
                float n = 0.65f * Mathf.PerlinNoise(u * 4f + 3.1f, v * 4f + 7.7f)
                    + 0.35f * Mathf.PerlinNoise(u * 9f + 11.3f, v * 9f + 1.9f);
                return Edge(r) * Mathf.Clamp01(0.15f + n);
            });
            if (!SmokeMat)
            {
                SmokeMat = AlphaTex(Cloud);
                SmokeMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.6f));
            }
            if (!Glow)
            {
                // Additive, so overlapping flashes brighten instead of covering each other.
                Glow = new Material(Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Standard"));
                Glow.mainTexture = Soft;
                Glow.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            }
        }

        // Falls from 1 at the centre to 0 at the rim, with a smooth shoulder so no ring shows.
        static float Edge(float r) => Mathf.SmoothStep(0f, 1f, 1f - r);

        // A white square texture whose alpha comes from f(u, v, r); r is the distance from the
        // centre, 1 at the middle of each edge.
        static Texture2D Tex(string name, Func<float, float, float, float> f)
        {
            const int n = 64;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.name = name;
            t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
            Color[] p = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n, v = (y + 0.5f) / n;
                    float r = Mathf.Clamp01(new Vector2(u * 2 - 1, v * 2 - 1).magnitude);
                    p[y * n + x] = new Color(1, 1, 1, Mathf.Clamp01(f(u, v, r)));
                }
            t.SetPixels(p); t.Apply();
            return t;
        }

        /// <summary>
        /// A new material on every call, because callers tint and keep their own copy.
        /// </summary>
        public static Material AlphaTex(Texture tex)
        {
            Material m = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Standard"));
            m.mainTexture = tex;
            // 0.5 grey is neutral for the legacy particle shaders, which double the tint.
            m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            return m;
        }

        public static GameObject MakeEffect(string name, Action<GameObject> setup)
        {
            GameObject raw = new GameObject(name);
            raw.AddComponent<EffectComponent>();
            // Cloned like the network prefabs, so the prefab persists and never runs on its own;
            // the template is then dropped.
            GameObject prefab = PrefabAPI.InstantiateClone(raw, name, false);
            Object.DestroyImmediate(raw);
            setup(prefab);
            Effects.Add(new EffectDef(prefab));
            return prefab;
        }

        // The callers run on the server and delete things right after, so a failure here is logged
        // and swallowed.
        public static void Emit(GameObject prefab, Vector3 origin, float scale, Vector3 start,
            float genericFloat = 0f, GameObject root = null)
        {
            if (!prefab) return;
            try
            {
                EffectData d = new EffectData { origin = origin, scale = scale, start = start, genericFloat = genericFloat };
                if (root) d.rootObject = root;
                EffectManager.SpawnEffect(prefab, d, true);
            }
            catch (Exception e) { Plugin.Log?.LogWarning("GAARA_FX emit " + prefab.name + " " + e); }
        }

        /// <summary>
        /// A child particle system that stays idle until the caller calls Emit(n). The shape and
        /// size-over-lifetime modules are on, so callers only adjust them.
        /// </summary>
        public static ParticleSystem Particles(Transform parent, Material mat, Color color, float size, float life,
            float speed, int max)
        {
            GameObject go = new GameObject("GaaraFxParticles");
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped first, because Unity refuses a duration change on a playing system.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false; main.duration = 1f; main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
            main.startColor = color;
            main.maxParticles = max;
            // World space, so particles stay where they were thrown if the effect moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = ps.emission; em.rateOverTime = 0f;
            // A sphere sends Emit(n) particles out in every direction at startSpeed.
            var shape = ps.shape; shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = Mathf.Max(0.01f, size * 0.25f);
            var rend = ps.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var col = ps.colorOverLifetime; col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.1f), new GradientAlphaKey(0.5f, 0.6f), new GradientAlphaKey(0, 1) });
            col.color = g;
            var szl = ps.sizeOverLifetime; szl.enabled = true;
            szl.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0.7f, 1, 1.3f));
            return ps;
        }

        // The main camera is the local player's scene camera, the same lookup the selection voice
        // uses. It is null with no camera; every caller has a fallback.
        public static Camera Cam() => Camera.main;

        /// <summary>
        /// Throws count sand chunks from random points within radius of at, outward and upward,
        /// or along dir when one is given.
        /// </summary>
        public static void Debris(Vector3 at, float radius, int count, float speed, float size, float life,
            Vector3? dir = null)
        {
            Vector3 up = dir.HasValue && dir.Value.sqrMagnitude > 1e-6f ? dir.Value.normalized : Vector3.up;
            for (int i = 0; i < count; i++)
            {
                Vector3 off = Random.insideUnitSphere * radius;
                Vector3 outward = off.sqrMagnitude > 1e-6f ? off.normalized : Random.onUnitSphere;
                // up is a unit vector and outward is scaled to 0.6, so every chunk leaves at least
                // 0.4 along up.
                Vector3 vel = (outward * 0.6f + up).normalized * speed * Random.Range(0.6f, 1f);
                SandGrains.Chunk(at + off, vel, size * Random.Range(0.6f, 1f), life * Random.Range(0.75f, 1f));
            }
        }
    }

    /// <summary>
    /// Base of the effect prefabs' scripts: takes the EffectData the effect was spawned with, runs
    /// Begin once, and removes the object when its life is over. Subclasses set life in Begin.
    /// </summary>
    public abstract class FxBase : MonoBehaviour
    {
        protected EffectData data;
        protected float life;
        float born;

        // Seconds since Begin.
        protected float Age => Time.time - born;

        protected abstract void Begin();

        void Start()
        {
            EffectComponent ec = GetComponent<EffectComponent>();
            // An effect placed without EffectManager still gets data at its own position.
            data = ec && ec.effectData != null ? ec.effectData
                : new EffectData { origin = transform.position, start = transform.position, scale = 1f };
            born = Time.time;
            // life stays 0 if Begin fails, so Update removes the broken effect on the next frame.
            try { Begin(); }
            catch (Exception e) { life = 0f; Plugin.Log?.LogWarning("GAARA_FX " + GetType().Name + " " + e); }
        }

        void Update()
        {
            if (Age >= life) Destroy(gameObject);
        }
    }
}

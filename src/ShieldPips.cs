/*
 * Adds HUD and particle feedback for the sand character. ShieldPips hooks HUD.Awake to attach
 * itself to every HUD. Each frame it reads the SandGuard on the HUD's target body and draws one
 * shield-shaped pip per max charge above the third skill icon. SandVfx builds non-looping particle
 * systems from lazily cached materials and feeds each particle by hand through Emit. It counts the
 * systems still alive, so puffs and crumbles thin out when too many exist. The two stream
 * components move an emission point along an arc each frame until their duration runs out.
 */
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace GaaraMod
{
    // Charge pips over the UTILITY skill icon. Built on HUD awake and hidden for bodies without a
    // sand guard, so other characters' HUD stays unchanged.
    public sealed class ShieldPips : MonoBehaviour
    {
        /// <summary>
        /// Set by the HUD.Awake hook right after AddComponent; Update does nothing until it is
        /// assigned.
        /// </summary>
        HUD hud;
        RectTransform root;
        Image[] frames = new Image[0], fills = new Image[0], flashes = new Image[0];
        /// <summary>
        /// Charge count from the previous frame. -1 means no frame has been seen yet, so the first
        /// frame never flashes a pip.
        /// </summary>
        int seen = -1;
        /// <summary>
        /// Unscaled time at which each pip last flashed. It is resized together with frames, fills
        /// and flashes, so index i refers to the same pip in all four arrays.
        /// </summary>
        float[] flashAt = new float[0];

        public static bool LastVisible;
        public static int LastCharges = -1;
        /// <summary>
        /// Read only in Build, so changes take effect only when the pips are rebuilt.
        /// </summary>
        public static float PipW = 15, PipH = 17, Gap = 5;

        public static void Install()
        {
            // orig runs first so the HUD is fully initialised before the component is added. A
            // failure is only logged, so HUD startup still completes.
            On.RoR2.UI.HUD.Awake += (orig, self) =>
            {
                orig(self);
                try { self.gameObject.AddComponent<ShieldPips>().hud = self; }
                catch (System.Exception e) { Plugin.Log.LogWarning("GAARA_PIPS " + e); }
            };
        }

        /// <summary>
        /// Lazily built sprites. Unity's destroyed-object check on the field rebuilds them if the
        /// texture is lost.
        /// </summary>
        static Sprite white, shield;
        static Sprite White
        {
            get
            {
                if (!white)
                {
                    // A 4x4 texture filled with opaque white, usable as a plain tintable sprite.
                    Texture2D t = new Texture2D(4, 4);
                    Color[] p = new Color[16];
                    for (int i = 0; i < 16; i++) p[i] = Color.white;
                    t.SetPixels(p); t.Apply();
                    white = Sprite.Create(t, new Rect(0, 0, 4, 4), Vector2.one * 0.5f);
                }
                return white;
            }
        }

        // A heater-shield silhouette in sprite space (UI rects do not mask, so the shape has to be a sprite):
        // straight sides into a round bottom and tapered toe, soft one-pixel edge.
        static Sprite Shield
        {
            get
            {
                if (shield) return shield;
                // A 30x34 texture keeps the shield slightly taller than wide, close to the 15x17
                // pip aspect.
                int w = 30, h = 34;
                Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
                Color[] p = new Color[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        // nx maps each column centre to -1..1. u maps rows from 0 at the bottom of
                        // the texture to 1 at the top.
                        float nx = (x + 0.5f) / w * 2 - 1;
                        float u = (y + 0.5f) / h;
                        const float shoulder = 0.42f;
                        // Above the shoulder the half-width is a constant 0.96. Below it the shape
                        // narrows toward the toe. For example, at u = 0.21 the half-width is 0.96
                        // * sqrt(0.5) * (0.35 + 0.325) ≈ 0.46, and it approaches 0 at u = 0.
                        float halfW = u > shoulder ? 0.96f : 0.96f * Mathf.Sqrt(Mathf.Clamp01(u / shoulder)) * (0.35f + 0.65f * u / shoulder);
                        float inside = halfW - Mathf.Abs(nx);
                        // Inside the top 4% of rows the top edge fades out. At u = 0.985 the limit
                        // is 0.045, giving alpha ≈ 0.63.
                        if (u > 0.96f) inside = Mathf.Min(inside, (1 - u) * 3.0f);
                        // Full alpha is reached at inside = 1/14 ≈ 0.071, about the 2/30 = 0.067
                        // width of one column in nx units.
                        float a = Mathf.Clamp01(inside * 14f);
                        p[y * w + x] = new Color(1, 1, 1, a);
                    }
                t.SetPixels(p); t.Apply();
                shield = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
                return shield;
            }
        }

        /// <summary>
        /// Makes a child image stretched over its parent with zero offsets, so every layer follows
        /// the cell's size.
        /// </summary>
        static Image Box(string name, Transform parent, Sprite sp, Color c)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform r = (RectTransform)go.transform; r.SetParent(parent, false);
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero;
            Image im = go.AddComponent<Image>();
            im.sprite = sp; im.color = c; im.preserveAspect = false;
            return im;
        }

        /// <summary>
        /// Rebuilds the whole pip row for n charges. The root is anchored at the icon's top-left
        /// with a bottom-left pivot, so the row sits 8 units above the icon's top edge. With the
        /// default sizes, 3 pips give a width of 3 * (15 + 5) = 60.
        /// </summary>
        void Build(int n)
        {
            if (root) Destroy(root.gameObject);
            // Update calls Build only after checking that more than three icons exist and that the
            // third one is non-null.
            RectTransform icon = (RectTransform)hud.skillIcons[2].transform;
            root = new GameObject("GaaraShieldPips", typeof(RectTransform)).GetComponent<RectTransform>();
            root.SetParent(icon, false);
            root.anchorMin = root.anchorMax = new Vector2(0, 1);
            root.pivot = new Vector2(0, 0);
            root.anchoredPosition = new Vector2(2, 8);
            root.sizeDelta = new Vector2(n * (PipW + Gap), PipH);
            frames = new Image[n]; fills = new Image[n]; flashes = new Image[n]; flashAt = new float[n];
            for (int i = 0; i < n; i++)
            {
                RectTransform cell = new GameObject("Pip" + i, typeof(RectTransform)).GetComponent<RectTransform>();
                cell.SetParent(root, false);
                cell.anchorMin = cell.anchorMax = new Vector2(0, 0);
                cell.pivot = Vector2.zero;
                cell.sizeDelta = new Vector2(PipW, PipH);
                cell.anchoredPosition = new Vector2(i * (PipW + Gap), 0);
                // black border = the shield outline, a touch larger than the body behind it
                frames[i] = Box("Frame", cell, Shield, new Color(0, 0, 0, 0.9f));
                frames[i].rectTransform.offsetMin = new Vector2(-2f, -2f);
                frames[i].rectTransform.offsetMax = new Vector2(2f, 2f);
                Box("Empty", cell, Shield, new Color(0.16f, 0.12f, 0.08f, 0.95f));
                fills[i] = Box("Fill", cell, Shield, new Color(0.98f, 0.84f, 0.52f, 1));
                // A vertical fill from origin 0 grows from the bottom, so fillAmount reads as
                // recharge rising up the shield.
                fills[i].type = Image.Type.Filled; fills[i].fillMethod = Image.FillMethod.Vertical; fills[i].fillOrigin = 0;
                flashes[i] = Box("Flash", cell, Shield, new Color(1f, 1f, 0.95f, 0));
                // -9 keeps the flash fade term negative at start, so it clamps to 0 and no pip
                // flashes when built.
                flashAt[i] = -9f;
            }
        }

        void Update()
        {
            if (!hud) return;
            GameObject body = hud.targetBodyObject;
            SandGuard g = body ? body.GetComponent<SandGuard>() : null;
            // The pips show only when the target body has a SandGuard and the HUD has at least
            // four skill icons with a live third one.
            bool show = g && hud.skillIcons != null && hud.skillIcons.Length > 3 && hud.skillIcons[2];
            LastVisible = show;
            // The pips are hidden, not destroyed, so the same objects are reused when a guarded
            // body is targeted again.
            if (!show) { if (root) root.gameObject.SetActive(false); return; }
            // At least one pip is shown even if MaxCharges is 0 or less. A change in max charges
            // triggers a full rebuild.
            int n = Mathf.Max(1, g.MaxCharges);
            if (!root || frames.Length != n) Build(n);
            root.gameObject.SetActive(true);
            int c = g.Charges;
            LastCharges = c;
            if (seen >= 0 && c != seen)
            {
                // the pip that just lit, or just went dark, gets a gold flare
                int i = c < seen ? c : c - 1;
                // The range check covers charge counts outside 0..n.
                if (i >= 0 && i < n) flashAt[i] = Time.unscaledTime;
            }
            seen = c;
            for (int i = 0; i < n; i++)
            {
                bool on = i < c;
                // Example with n = 3, c = 1 and RechargeFrac 0.4: pip 0 is full gold, pip 1 is 40%
                // filled in the dimmer colour, and pip 2 is empty.
                fills[i].fillAmount = on ? 1 : (i == c ? Mathf.Clamp01(g.RechargeFrac) : 0);
                fills[i].color = on ? new Color(0.98f, 0.84f, 0.52f, 1) : new Color(0.62f, 0.5f, 0.32f, 0.9f);
                // The flash fades linearly over 0.35 s. After 0.175 s, fl is 0.5 and the flash
                // alpha is 0.425.
                float fl = Mathf.Clamp01(1 - (Time.unscaledTime - flashAt[i]) / 0.35f);
                flashes[i].color = new Color(1f, 1f, 0.95f, 0.85f * fl);
            }
        }
    }

    public static class SandVfx
    {
        public static readonly Color Tan = new Color(0.8f, 0.67f, 0.48f);
        public static readonly Color Ochre = new Color(0.56f, 0.46f, 0.33f);
        public static readonly Color Pale = new Color(0.9f, 0.8f, 0.62f);

        /// <summary>
        /// -1 disables these caps. When positive, they limit the lifetime and alpha of every
        /// non-grain system that Make builds.
        /// </summary>
        public static float LifeCap = -1f;
        public static float AlphaCap = -1f;

        static Material dust, dustTan, grains, wisp;
        /// <summary>
        /// Falls back to Fx.Cloud when Media.Texture returns nothing. Each property below caches
        /// its material and rebuilds it only if it was destroyed.
        /// </summary>
        static Material Tinted(string tex, Color tint)
        {
            Texture2D t = Media.Texture(tex);
            Material m = Fx.AlphaTex(t ? t : Fx.Cloud);
            m.SetColor("_TintColor", tint);
            return m;
        }
        public static Material Dust => dust ? dust : dust = Tinted("Storm_3garspl1_smk03_0.png", new Color(0.5f, 0.5f, 0.5f));
        public static Material DustTan => dustTan ? dustTan : dustTan = Tinted("Storm_3garspl1_smk01_0.png", new Color(0.5f, 0.5f, 0.5f));
        public static Material Grains => grains ? grains : grains = Tinted("Gaara_grains.png", new Color(0.42f, 0.42f, 0.42f));
        public static Material Wisp => wisp ? wisp : wisp = Tinted("Gaara_streak.png", new Color(0.5f, 0.5f, 0.5f));

        /// <summary>
        /// Number of systems from Make whose objects still exist. Make increments it, and
        /// LiveCount.OnDestroy decrements it when the object goes away.
        /// </summary>
        public static int Live;
        /// <summary>
        /// Above this count, Puff and Crumble cut their particle counts. Stream also uses it as the
        /// grain system's particle limit.
        /// </summary>
        const int MaxLive = 90;

        class LiveCount : MonoBehaviour { void OnDestroy() => Live--; }

        /// <summary>
        /// Builds a non-looping system that emits nothing by itself; callers feed it through Emit.
        /// size and life are maxima: particles start at 55-100% of size and live 60-100% of life.
        /// </summary>
        static ParticleSystem Make(Vector3 pos, Material mat, Color c, float size, float life, int max,
            float gravity, bool sheet, bool held = false)
        {
            if (LifeCap > 0 && mat != Grains) life = Mathf.Min(life, LifeCap);
            if (AlphaCap > 0 && mat != Grains) c.a = Mathf.Min(c.a, AlphaCap);
            GameObject go = new GameObject("GaaraSandFx");
            go.transform.position = pos;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before the main module is changed, since Unity only accepts a
            // new duration on a stopped system.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false; main.duration = 1f; main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.55f, size);
            main.startColor = c;
            main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = gravity;
            main.startRotation = new ParticleSystem.MinMaxCurve(0, 6.28f);
            var em = ps.emission; em.rateOverTime = 0;
            var shape = ps.shape; shape.enabled = false; // bursts are fed by Emit so direction comes from our code
            var rend = ps.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var col = ps.colorOverLifetime; col.enabled = true;
            Gradient g = new Gradient();
            // Alpha fades in by 12% of life, drops to 0.6 at 55%, and reaches 0 at the end. This
            // multiplies the start colour's alpha.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.12f), new GradientAlphaKey(0.6f, 0.55f), new GradientAlphaKey(0, 1) });
            col.color = g;
            var szl = ps.sizeOverLifetime; szl.enabled = true;
            // Each particle grows linearly from 0.7x to 1.35x of its start size.
            szl.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0.7f, 1, 1.35f));
            if (sheet)
            {
                var tsa = ps.textureSheetAnimation; tsa.enabled = true;
                // A 5x4 sheet holds 20 tiles. A flat zero frame curve plus a random start frame of
                // 0-19.99 gives each particle one random tile for its whole life.
                tsa.numTilesX = 5; tsa.numTilesY = 4;
                tsa.animation = ParticleSystemAnimationType.WholeSheet;
                tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0, new AnimationCurve(
                    new Keyframe(0, 0), new Keyframe(1, 0)));
                tsa.startFrame = new ParticleSystem.MinMaxCurve(0, 19.99f);
                tsa.cycleCount = 1;
            }
            // Grain systems get further setup from SandGrains.Apply after the shared
            // configuration.
            if (mat == Grains) SandGrains.Apply(ps, 0.7f);
            // The object is removed 0.3 s after the longest particle life, which also triggers the
            // Live decrement. A held system lives as long as the stream object it is parented to.
            if (!held) Object.Destroy(go, life + 0.3f);
            // Held systems are counted too. Their count drops when the stream object they are
            // parented to is destroyed.
            Live++;
            go.AddComponent<LiveCount>();
            return ps;
        }

        // emits n particles at a point with per-particle position jitter and velocity spread
        static void Emit(ParticleSystem ps, Vector3 at, Vector3 vel, int n, float jitter, float spread)
        {
            // Only position and velocity are set, so size, colour and lifetime come from the main
            // module.
            var ep = new ParticleSystem.EmitParams();
            for (int i = 0; i < n; i++)
            {
                ep.position = at + Random.insideUnitSphere * jitter;
                ep.velocity = vel + Random.insideUnitSphere * spread;
                ps.Emit(ep, 1);
            }
        }

        // a ground puff: a fast-thinning dust cloud plus flung grains
        public static void Puff(Vector3 at, float scale, Vector3 dir, int dustN = 8, int grainN = 10, float gravity = 0.8f)
        {
            // When more than 90 systems are live, a default Puff of 8 dust and 10 grains becomes 3
            // and 3.
            if (Live > MaxLive) { dustN = Mathf.Min(dustN, 3); grainN = Mathf.Min(grainN, 3); }
            // Integer division sends a third of the dust to the Dust cloud and the rest to Wisp.
            // For example, dustN 8 gives 2 and 6.
            int skyN = dustN / 3;
            Emit(Make(at, Dust, new Color(Pale.r, Pale.g, Pale.b, 0.26f), 0.7f * scale, 0.6f, 24, -0.05f, false),
                at, dir * 1.5f * scale, skyN, 0.35f * scale, 1.6f * scale);
            Emit(Make(at, Wisp, new Color(Pale.r, Pale.g, Pale.b, 0.55f), 1.0f * scale, 0.55f, 24, -0.05f, false),
                at, dir * 2.2f * scale, dustN - skyN, 0.30f * scale, 2.2f * scale);
            // Grains get an extra upward kick of 2.5 * scale on top of the puff direction.
            Emit(Make(at, Grains, new Color(Ochre.r * 1.2f, Ochre.g * 1.2f, Ochre.b * 1.2f, 1), 0.32f * scale,
                0.9f, 30, gravity, true), at, dir * 3.5f * scale + Vector3.up * 2.5f * scale, grainN, 0.3f * scale, 2.6f * scale);
        }

        // a sand spike punching up: a ring of pale dust whipping off to the sides plus a grain shower
        public static void Impact(Vector3 at, float scale, bool heavy)
        {
            ParticleSystem ring = Make(at, Wisp, new Color(Pale.r, Pale.g, Pale.b, 0.28f), 0.75f * scale,
                heavy ? 0.7f : 0.45f, 40, -0.03f, false);
            int n = heavy ? 10 : 5;
            for (int i = 0; i < n; i++)
            {
                // Splits the ring into n equal angles, 36° apart when heavy. Each direction has a
                // small upward part before the speed of 6 or 4 times scale is applied.
                float ang = i * Mathf.PI * 2 / n;
                Vector3 d = new Vector3(Mathf.Cos(ang), 0.25f, Mathf.Sin(ang)) * (heavy ? 6f : 4f) * scale;
                Emit(ring, at, d, 1, 0.2f * scale, 0.6f);
            }
            Emit(Make(at, Grains, new Color(Ochre.r * 1.25f, Ochre.g * 1.25f, Ochre.b * 1.25f, 1), 0.38f * scale,
                1f, 40, 1.4f, true), at, Vector3.up * 4f * scale, heavy ? 22 : 12, 0.4f * scale, 4f * scale);
            // Heavy impacts also throw debris through Fx.Debris.
            if (heavy) Fx.Debris(at, 0.8f * scale, 5, 6f * scale, 0.75f * scale, 0.9f, null);
        }

        // a drop being consumed: a spray of grains falling as ochre dust
        public static void Crumble(System.Collections.Generic.IList<Vector3> pts, float scale, bool dust = true)
        {
            // An empty list returns before the centroid would divide by zero.
            if (pts.Count == 0) return;
            Vector3 c = Vector3.zero;
            foreach (var p in pts) c += p;
            // The systems sit at the centroid, but world simulation space lets each particle
            // appear at its own point.
            c /= pts.Count;
            ParticleSystem grains = Make(c, Grains, new Color(Ochre.r * 1.15f, Ochre.g * 1.15f, Ochre.b * 1.15f, 1),
                0.34f * scale, 1.1f, 80, 1.6f, true);
            ParticleSystem dst = dust ? Make(c, Dust, new Color(Pale.r, Pale.g, Pale.b, 0.55f),
                1.1f * scale, 1.1f, 40, -0.02f, false) : null;
            foreach (var p in pts)
            {
                // Emits three grains per point, dropping to one when the live count is over the
                // limit.
                Emit(grains, p, Vector3.zero, Live > MaxLive ? 1 : 3, 0.25f * scale, 1.2f);
                if (dst) Emit(dst, p, Vector3.up * 0.4f, 1, 0.2f * scale, 0.5f);
            }
        }

        // the sand column: grains and dust follow an arc from a moving source to the target
        public sealed class SandStream : MonoBehaviour
        {
            public Transform from;
            /// <summary>
            /// Fallback origin used when the source transform has been destroyed.
            /// </summary>
            public Vector3 start;
            public Vector3 to;
            public float secs;
            public float scale;
            public ParticleSystem grains, dust;
            /// <summary>
            /// The start time and last head position are taken on the first Update rather than at
            /// creation.
            /// </summary>
            float t0 = -1f;
            Vector3 last;

            void Update()
            {
                if (t0 < 0) { t0 = Time.time; last = from ? from.position : start; }
                // f runs from 0 to 1 over secs. After that emission stops, and Stream keeps the
                // object 0.8 s longer so particles can finish.
                float f = (Time.time - t0) / secs;
                if (f > 1f || !grains) return;
                Vector3 o = from ? from.position : start;
                // The control point rises 0.6 m plus 15% of the distance above the midpoint. For
                // 20 m that is 3.6 m.
                Vector3 m = (o + to) * 0.5f + Vector3.up * (0.6f + 0.15f * Vector3.Distance(o, to));
                // Nested Lerps trace a quadratic Bezier. At f = 0.5 the head sits halfway up the
                // control height, 1.8 m in the 20 m example.
                Vector3 at = Vector3.Lerp(Vector3.Lerp(o, m, f), Vector3.Lerp(m, to, f), f);
                // velocity of the stream's head, so the particles trail it instead of showering at it
                Vector3 vel = (at - last) / Mathf.Max(0.001f, Time.deltaTime);
                last = at;
                // scaled to the frame, so framerate doesn't change how much sand streams out
                int n = Mathf.Max(1, Mathf.RoundToInt(Time.deltaTime * 170));
                Emit(grains, at, vel * 0.25f, n, 0.12f * scale, 0.5f);
                // Dust is a third of the grain count, with at least one per frame.
                Emit(dust, at, vel * 0.15f, Mathf.Max(1, n / 3), 0.1f * scale, 0.3f);
            }
        }

        // sand rising back up along an arc to the gourd mouth, with a small puff on arrival
        public sealed class ReturnStream : MonoBehaviour
        {
            public Transform to;
            public Vector3 start;
            public float secs;
            public ParticleSystem grains;
            float t0 = -1f;
            bool done;

            void Update()
            {
                if (t0 < 0) t0 = Time.time;
                // Emission stops for good if the target or the grain system is destroyed.
                if (!to || !grains) return;
                float f = (Time.time - t0) / secs;
                if (f > 1f)
                {
                    // done ensures only one arrival puff, since Update keeps running until the
                    // object is destroyed.
                    if (!done) { done = true; SandVfx.Puff(to.position, 0.35f, Vector3.up, 2, 4, 0.5f); }
                    return;
                }
                // The target position is read every frame, so the arc bends to follow a moving
                // gourd.
                Vector3 m = to.position;
                // The arc lifts 1 m plus 12% of the distance. For 10 m that is 2.2 m above the
                // midpoint.
                Vector3 mid = (start + m) * 0.5f + Vector3.up * (1f + 0.12f * Vector3.Distance(start, m));
                Vector3 at = Vector3.Lerp(Vector3.Lerp(start, mid, f), Vector3.Lerp(mid, m, f), f);
                int n = Mathf.Max(1, Mathf.RoundToInt(Time.deltaTime * 140));
                // Velocity points along the straight start-to-target direction at 2 m/s, not along
                // the arc's tangent.
                Emit(grains, at, (m - start).normalized * 2f, n, 0.15f, 0.4f);
            }
        }

        public static void Stream(Transform from, Vector3 to, float secs, float scale)
        {
            if (!from) return;
            GameObject go = new GameObject("GaaraSandStream");
            var s = go.AddComponent<SandStream>();
            // secs has a floor of 0.06, which keeps the progress divisor away from zero.
            s.from = from; s.start = from.position; s.to = to; s.secs = Mathf.Max(0.06f, secs); s.scale = scale;
            s.grains = Make(from.position, Grains, new Color(Ochre.r * 1.25f, Ochre.g * 1.25f, Ochre.b * 1.25f, 1),
                0.24f * scale, 0.55f, MaxLive, 0.3f, true, true);
            s.dust = Make(from.position, Dust, new Color(Tan.r, Tan.g, Tan.b, 0.45f),
                0.4f * scale, 0.45f, 40, -0.02f, false, true);
            Puff(from.position, 0.45f * scale, Vector3.up, 3, 8, 0.6f);
            // worldPositionStays keeps both systems at the source while they become children. They
            // are then destroyed with the stream object, since they were made held.
            s.grains.transform.SetParent(go.transform, true);
            s.dust.transform.SetParent(go.transform, true);
            Object.Destroy(go, s.secs + 0.8f);
        }

        // sand rises back up to the owner's gourd mouth
        public static void Return(Vector3 from, GameObject owner)
        {
            CharacterBody b = owner ? owner.GetComponent<CharacterBody>() : null;
            CharVisual v = b ? CharVisual.Find(b) : null;
            if (!v || !v.GourdMouth) return;
            GameObject go = new GameObject("GaaraSandReturn");
            var s = go.AddComponent<ReturnStream>();
            s.to = v.GourdMouth; s.start = from;
            // Duration is distance / 30, clamped to 0.35-0.8 s. 15 m gives 0.5 s, and 3 m rises to
            // the 0.35 s floor.
            s.secs = Mathf.Clamp(Vector3.Distance(from, v.GourdMouth.position) / 30f, 0.35f, 0.8f);
            s.grains = Make(from, Grains, new Color(Ochre.r * 1.2f, Ochre.g * 1.2f, Ochre.b * 1.2f, 1),
                0.2f, 0.4f, 120, 0f, true, true);
            s.grains.transform.SetParent(go.transform, true);
            Object.Destroy(go, s.secs + 1f);
        }

        /// <summary>
        /// A temporary object with an AkGameObj gives Snd.Sfx a positioned emitter. It is removed
        /// after 4 s.
        /// </summary>
        public static void SfxAt(string key, Vector3 at)
        {
            GameObject go = new GameObject("GaaraSfx");
            go.transform.position = at;
            go.AddComponent<AkGameObj>();
            Snd.Sfx(key, go);
            Object.Destroy(go, 4f);
        }
    }
}

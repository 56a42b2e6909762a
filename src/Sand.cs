/*
 * Renders the sand block shield. It keeps a shared sand palette and lazily made materials, and
 * runs a short-lived effect that shapes a curved, two-sided sand panel around its owner's core on
 * the side of a hit. SandFx.Prepare creates the shield and wall-hit effect prefabs. When a shield
 * plays, Begin sets its lifetime, builds the mesh topology once and, if the owner's gourd is
 * found, launches a sand whip along a path to the hit side. LateUpdate then rewrites every vertex
 * each frame through the form, hold and pour phases, swapping the whip for a reversed one when
 * pouring starts.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

namespace GaaraMod
{
    // === SAND: EFFECTS =================================================================
    /// <summary>Gaara's sand look: one tan, one grain texture, one grain rate. Every strand, pile, trail
    /// and shield in the character reads as the same sand rather than several colors at once.</summary>
    public static class SandFx
    {
        public static readonly Color Tan = new Color(0.72f, 0.58f, 0.38f);
        public static readonly Color Ochre = new Color(0.60f, 0.45f, 0.26f);
        public static readonly Color Shadow = new Color(0.36f, 0.27f, 0.16f);

        public static GameObject Shield;
        public static GameObject WallHit;
        private static Material grain;
        /// <summary>
        /// Created on first access and reused after that. If the texture lookup returns null the
        /// soft fallback texture is used, and the tint is applied only once, at creation.
        /// </summary>
        public static Material GrainMat
        {
            get
            {
                if (!grain)
                {
                    grain = Fx.AlphaTex(Media.Texture("Storm_1gareff1_snd10_0.png") ?? Fx.Soft);
                    grain.SetColor("_TintColor", new Color(0.55f, 0.44f, 0.30f, 0.85f));
                }
                return grain;
            }
        }

        /// <summary>
        /// Must run before any Shield or WallHit emission; Build calls it before the body exists.
        /// </summary>
        public static void Prepare()
        {
            Shield = Fx.MakeEffect("GaaraSandShield", g => g.AddComponent<SandShieldFx>());
            WallHit = Fx.MakeEffect("GaaraBastionHit", g => g.AddComponent<BastionHitFx>());
        }
    }

    /// <summary>The Sand Block's rendered barrier: a thick, curved panel of sand between Gaara and the attack.
    /// It forms as the sand whips out of the gourd, holds, then pours back toward the gourd.</summary>
    public sealed class SandShieldFx : FxBase
    {
        /// <summary>
        /// Grid resolution of each panel face: GU quads across and GV rows up, so each face has 10
        /// by 9 vertices.
        /// </summary>
        private const int GU = 9;
        private const int GV = 8;

        private Mesh mesh;
        private Vector3[] v;
        private Vector2[] uv;
        private MeshRenderer mr;
        private Vector3 dir;
        private float size;
        private float seed;
        private MaterialPropertyBlock mpb;
        private Transform gourd;
        private CharacterBody owner;
        private Func<float, Vector3> path;
        private SandTube whip;
        private float formDelay;
        private bool retracted;

        /// <summary>
        /// Phase lengths in seconds and panel size in world units. They are static, so a change
        /// affects every panel, including ones already playing.
        /// </summary>
        public static float Form = 0.06f;
        public static float HoldT = 0.17f;
        public static float Pour = 0.13f;
        public static float Width = 0.82f;
        public static float Height = 0.95f;
        public static float Thick = 0.14f;

        private static readonly int fadeId = Shader.PropertyToID("_Fade");
        private Vector3 core0;

        /// <summary>
        /// The lifetime pads the three phases: 0.05 + 0.06 + 0.17 + 0.13 + 0.15 = 0.56 s with these
        /// values. dir points from start to origin and falls back to world forward when the two
        /// coincide. genericFloat from 0 to 1 scales the panel between 0.9 and 1.15.
        /// </summary>
        protected override void Begin()
        {
            life = 0.05f + Form + HoldT + Pour + 0.15f;
            dir = data.origin - data.start;
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            size = Mathf.Lerp(0.9f, 1.15f, Mathf.Clamp01(data.genericFloat));
            seed = Random.value * 40f;
            core0 = data.start;

            mesh = new Mesh { name = "GaaraShieldPanel" };
            mesh.MarkDynamic();
            // Two faces of (GU + 1) x (GV + 1) vertices: the outer one first, the inner one after it.
            int layer = (GU + 1) * (GV + 1);
            // With 9 by 8 quads, layer is 90, so v holds 180 vertices: 0 to 89 for the outer face
            // and 90 to 179 for the inner.
            v = new Vector3[layer * 2]; uv = new Vector2[layer * 2];
            var tris = new List<int>();
            // Each quad adds two triangles per face, 288 face triangles in total. The inner face
            // uses the opposite winding so that it faces away from the outer one.
            for (int row = 0; row < GV; row++)
                for (int c = 0; c < GU; c++)
                {
                    int i0 = row * (GU + 1) + c, i1 = i0 + GU + 1;
                    tris.AddRange(new[] { i0, i1, i0 + 1, i0 + 1, i1, i1 + 1 });
                    tris.AddRange(new[] { layer + i0, layer + i0 + 1, layer + i1, layer + i0 + 1, layer + i1 + 1, layer + i1 });
                }
            // Bottom and top rims joining the faces.
            for (int c = 0; c < GU; c++)
            {
                // The rims stitch matching outer and inner edge vertices together: 36 triangles
                // top and bottom plus 32 left and right, for 356 overall.
                int lo = c, hi = GV * (GU + 1) + c;
                tris.AddRange(new[] { lo, lo + 1, layer + lo, lo + 1, layer + lo + 1, layer + lo });
                tris.AddRange(new[] { hi, layer + hi, hi + 1, hi + 1, layer + hi, layer + hi + 1 });
            }
            // Left and right rims.
            for (int row = 0; row < GV; row++)
            {
                int l0 = row * (GU + 1), l1 = l0 + GU + 1;
                int r0 = l0 + GU, r1 = r0 + GU + 1;
                tris.AddRange(new[] { l0, layer + l0, l1, l1, layer + l0, layer + l1 });
                tris.AddRange(new[] { r0, r1, layer + r0, r1, layer + r1, layer + r0 });
            }
            // Every vertex is still zero here. LateUpdate fills them in, and the renderer stays
            // disabled until then.
            mesh.vertices = v;
            mesh.SetTriangles(tris, 0);
            // The panel is a separate root object, not a child of the effect. It is placed purely
            // by world-space vertices and has to be destroyed in OnDestroy.
            var panel = new GameObject("GaaraShieldPanel");
            panelGo = panel;
            panel.AddComponent<MeshFilter>().sharedMesh = mesh;
            mr = panel.AddComponent<MeshRenderer>();
            mr.sharedMaterial = ShieldMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.enabled = false;
            mpb = new MaterialPropertyBlock();
            Snd.Sfx("S_SandHit", gameObject);

            // The sand whips out of the gourd and around to the side of the hit.
            var ownerBody = DefenseWhip.Owner(data.start);
            var ownerCv = ownerBody ? CharVisual.Find(ownerBody) : null;
            gourd = ownerCv ? ownerCv.GourdMouth : null;
            owner = ownerBody;
            // The whip runs only when both an owner body and its gourd mouth are found; otherwise
            // formDelay stays 0 and the panel forms at once with no whip.
            if (ownerBody && gourd)
            {
                path = DefenseWhip.Around(ownerBody, gourd, data.origin);
                whip = SandTube.Make(path, DefenseWhip.Travel, 0.14f * size, DefenseWhip.StartU, 1.2f, 99f, 0.1f);
                whip.grainRate = 2f;
                formDelay = 0.03f;
            }
            Combat.Trace?.Invoke("DEFENSE_FX t=" + Time.time.ToString("0.0000") + " frame=" + Time.frameCount +
                " owner=" + (ownerBody ? ownerBody.name : "none") + " gourd=" + (gourd != null) +
                " side=" + Vector3.SignedAngle(ownerBody ? Aim.Flat(ownerBody.transform.forward) : Vector3.forward,
                Aim.Flat(dir), Vector3.up).ToString("0"));
        }

        /// <summary>
        /// Rebuilds the panel every frame from its age. The panel follows the owner's core, or the
        /// starting core if the owner is gone, by moving the hit point as far as the core has moved
        /// since Begin.
        /// </summary>
        private void LateUpdate()
        {
            if (!mesh) return;
            float t = Age; float now = Time.time;
            Vector3 corePos = owner ? owner.corePosition : core0;
            // The panel rides its owner: the side of the hit moves with the core.
            Vector3 hitPoint = data.origin + (corePos - core0);
            float formT = Mathf.Clamp01((t - formDelay) / Form);
            // Eases formT out: 0.03 s into the 0.06 s form gives a linear 0.5, which becomes 0.75.
            formT = 1f - (1f - formT) * (1f - formT);
            // Pouring starts after formDelay, form and hold, which is 0.26 s with a whip and 0.23
            // s without, and finishes 0.13 s later.
            float emptyT = Mathf.Clamp01((t - formDelay - Form - HoldT) / Pour);
            // Once the hold ends the whip is replaced by one pouring back along the same path.
            if (!retracted && emptyT > 0f && path != null)
            {
                retracted = true;
                if (whip) UnityEngine.Object.Destroy(whip.gameObject);
                var p0 = path;
                SandTube.Make(u => p0(1f - u), Pour + 0.05f, 0.12f * size, 0f, 1.1f, 0.02f, 0.1f).grainRate = 1f;
            }
            // The panel is hidden before formDelay and after the pour ends, while the effect lives
            // on through its trailing padding.
            mr.enabled = t >= formDelay && emptyT < 1f;
            if (!mr.enabled) return;
            Vector3 toCore = hitPoint - corePos;
            // The panel sits on a ring around the core at the hit's horizontal distance, never
            // closer than 0.55. Dividing the half width by that radius turns it into an angle:
            // width 0.82 at size, scale and radius 1 spans 0.41 radians to each side.
            float hDist = Mathf.Max(0.55f, new Vector2(toCore.x, toCore.z).magnitude);
            float centerAngle = Mathf.Atan2(toCore.z, toCore.x);
            float centerY = toCore.y;
            // scale grows from 0.15 to 1 while forming and shrinks to 0.45 by the end of the pour.
            float scale = Mathf.Lerp(0.15f, 1f, formT) * (1f - 0.55f * emptyT);
            float halfW = Width * 0.5f * size * scale / hDist;
            float halfH = Height * 0.5f * size * scale;
            // While pouring, the whole panel slides toward the gourd, or toward the core if there
            // is none, along a quadratic curve, so it lingers before it moves.
            Vector3 pourOffset = Vector3.Lerp(Vector3.zero, (gourd ? gourd.position : corePos) - hitPoint, emptyT * emptyT);
            int back = (GU + 1) * (GV + 1);
            for (int row = 0; row <= GV; row++)
                for (int c = 0; c <= GU; c++)
                {
                    float uu = c / (float)GU * 2f - 1f;
                    float vv = row / (float)GV * 2f - 1f;
                    // Narrowing x toward the top and bottom rows rounds the outline: the middle
                    // row spans the full -1 to 1, while the top and bottom rows span only about
                    // ±0.28.
                    float x = uu * Mathf.Sqrt(Mathf.Max(0f, 1f - 0.92f * vv * vv));
                    float radial = Mathf.Clamp01(Mathf.Sqrt(uu * uu * 0.6f + vv * vv * 0.6f) * 1.15f);
                    // Ragged edge: noise eats into the outline only near the rim.
                    float edge = 1f - 0.16f * Mathf.PerlinNoise(x * 3f + seed, vv * 3f + now * 2f) * Mathf.SmoothStep(0.6f, 1f, radial);
                    float ang = centerAngle + x * halfW * edge;
                    float y = centerY + vv * halfH * edge * (1f - 0.12f * x * x);
                    float ripple = 0.05f * (Mathf.PerlinNoise(x * 2.6f + seed + now * 1.5f, vv * 2.6f - now) - 0.5f) * 2f * size;
                    // Thickness is full at the center, drops to 12 percent at the rim, and starts
                    // at 40 percent while forming.
                    float thick = Thick * size * Mathf.Lerp(1f, 0.12f, radial * radial) * Mathf.Lerp(0.4f, 1f, formT);
                    Vector3 outDir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                    float bulge = 0.14f * size * (1f - vv * vv) * (1f - uu * uu) - 0.08f * size * vv * vv;
                    int vi = row * (GU + 1) + c;
                    // Outer vertices get the bulge and the full ripple, while inner vertices get
                    // half the ripple and no bulge.
                    v[vi] = corePos + outDir * (hDist + thick * 0.5f + ripple + bulge) + Vector3.up * y + pourOffset;
                    v[back + vi] = corePos + outDir * (hDist - thick * 0.5f + ripple * 0.5f) + Vector3.up * y + pourOffset;
                    uv[vi] = new Vector2(x * 1.6f + now * 0.4f, vv * 1.8f - now * 0.6f);
                    uv[back + vi] = uv[vi];
                }

            mesh.vertices = v; mesh.uv = uv;
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            float camFade = 1f;
            var cam = Fx.Cam();
            if (cam != null && owner)
            {
                Vector3 camPos = cam.transform.position;
                Vector3 toCenter = corePos - camPos;
                // The test uses the mesh's axis-aligned bounds, so the panel dims whenever the
                // line from the camera to the core enters that box before reaching the core.
                if (mesh.bounds.IntersectRay(new Ray(camPos, toCenter.normalized), out float entry) &&
                    entry < toCenter.magnitude)
                    camFade = 0.35f;
            }
            // Dimmed while the panel sits between the camera and its owner; fades as it pours away.
            mpb.SetFloat(fadeId, camFade * (1f - emptyT * 0.5f));
            mr.SetPropertyBlock(mpb);
            // During forming plus 0.02 s, grains spray back against dir on about nine frames in
            // ten.
            if (t - formDelay < Form + 0.02f && Random.value < 0.9f)
                Grains.Emit(hitPoint + Random.insideUnitSphere * 0.3f * size,
                    -dir * Random.Range(1f, 3f) + Random.insideUnitSphere, 0.12f, 0.35f);
        }

        private static Material shieldMat;
        /// <summary>
        /// One material shared by every panel, created on first use from SandPalette.SoftSand, with
        /// NoRim applied once.
        /// </summary>
        private static Material ShieldMat
        {
            get
            {
                if (!shieldMat)
                {
                    shieldMat = new Material(SandPalette.SoftSand);
                    SandGrains.NoRim(shieldMat);
                }
                return shieldMat;
            }
        }

        private GameObject panelGo;
        /// <summary>
        /// Destroys the runtime mesh and the separate panel object, which would otherwise outlive
        /// the effect.
        /// </summary>
        private void OnDestroy()
        {
            if (mesh) UnityEngine.Object.Destroy(mesh);
            if (panelGo) UnityEngine.Object.Destroy(panelGo);
        }
    }
    }

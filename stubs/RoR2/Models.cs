// Stand-in for the game's character models: model locator, character model and renderer infos, child locator, skins, item display rules, overlays, model panel.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace RoR2
{
    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelParentTransform;
    }

    public partial class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public partial struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        [NonSerialized] public readonly List<TemporaryOverlayInstance> temporaryOverlays = new List<TemporaryOverlayInstance>();
        /// <summary>Puts each renderer's default material and shadow mode on it.</summary>
        public void UpdateRendererMaterials()
        {
            foreach (var ri in baseRendererInfos)
                if (ri.renderer) { ri.renderer.sharedMaterial = ri.defaultMaterial; ri.renderer.shadowCastingMode = ri.defaultShadowCastingMode; }
        }
    }

    public partial class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public partial struct NameTransformPair { public string name; public Transform transform; }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
    }

    /// <summary>The skins of a model. Start applies the skin its owner's loadout picks (or the first).</summary>
    public partial class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        [NonSerialized] public int currentSkinIndex = -1;
        public CharacterModel characterModel => GetComponent<CharacterModel>();

        void Start()
        {
            if (currentSkinIndex >= 0 || skins == null || skins.Length == 0) return;
            var cm = characterModel;
            var body = cm && cm.body ? cm.body : GetComponentInParent<CharacterBody>();
            // The body carries the skin its master's loadout chose at spawn.
            ApplySkin(body ? (int)body.skinIndex : 0);
        }

        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            currentSkinIndex = skinIndex;
            skins[skinIndex].Apply(gameObject);
        }
    }

    public partial class SkinDef : ScriptableObject
    {
        [Serializable] public partial struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        [Serializable] public partial struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
        [Serializable] public partial struct ProjectileGhostReplacement { }
        [Serializable] public partial struct MinionSkinReplacement { }
        public SkinDef[] baseSkins = new SkinDef[0];
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        /// <summary>
        /// ProjectileGhostReplacement and MinionSkinReplacement have no fields in this stub, so
        /// these arrays carry nothing and Apply replaces no projectile ghosts or minion skins. In
        /// the game, each entry names a projectile or minion body and the ghost prefab or skin that
        /// replaces it.
        /// </summary>
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];

        /// <summary>
        /// Applies the base skins, then this one, to <paramref name="modelObject"/>: the objects named under
        /// rootObject are found at the same place under the model; each is set active or not, the renderer
        /// infos become the model's, and mesh replacements are put on their renderers.
        /// </summary>
        public void Apply(GameObject modelObject)
        {
            if (!modelObject) return;
            foreach (var b in baseSkins ?? new SkinDef[0]) if (b && b != this) b.Apply(modelObject);
            foreach (var a in gameObjectActivations ?? new GameObjectActivation[0])
            {
                var t = Find(a.gameObject ? a.gameObject.transform : null, modelObject.transform);
                if (t) t.gameObject.SetActive(a.shouldActivate);
            }
            var cm = modelObject.GetComponent<CharacterModel>();
            if (cm && rendererInfos != null && rendererInfos.Length > 0)
            {
                cm.baseRendererInfos = rendererInfos.Select(ri => { ri.renderer = FindComponent(ri.renderer, modelObject.transform); return ri; }).ToArray();
                cm.UpdateRendererMaterials();
            }
            foreach (var m in meshReplacements ?? new MeshReplacement[0])
            {
                var r = FindComponent(m.renderer, modelObject.transform);
                if (r is SkinnedMeshRenderer smr) smr.sharedMesh = m.mesh;
                else if (r && r.GetComponent<MeshFilter>() is MeshFilter mf && mf) mf.sharedMesh = m.mesh;
            }
        }

        /// <summary>The transform at <paramref name="t"/>'s place under rootObject, looked up under <paramref name="target"/> by names.</summary>
        Transform Find(Transform t, Transform target)
        {
            if (!t) return null;
            if (!rootObject || !t.IsChildOf(rootObject.transform)) return t;
            var path = new List<(string name, int nth)>();
            for (var x = t; x != rootObject.transform; x = x.parent)
                path.Add((x.name, Enumerable.Range(0, x.GetSiblingIndex()).Count(i => x.parent.GetChild(i).name == x.name)));
            var cur = target;
            for (int i = path.Count - 1; i >= 0 && cur; i--)
            {
                var (name, nth) = path[i];
                Transform next = null;
                for (int c = 0, seen = 0; c < cur.childCount; c++)
                    if (cur.GetChild(c).name == name && seen++ == nth) { next = cur.GetChild(c); break; }
                cur = next;
            }
            return cur;
        }
        T FindComponent<T>(T c, Transform target) where T : Component
        {
            if (!c) return null;
            var t = Find(c.transform, target);
            if (!t) return null;
            int nth = Array.IndexOf(c.GetComponents<T>(), c);
            var all = t.GetComponents<T>();
            return nth >= 0 && nth < all.Length ? all[nth] : null;
        }
    }
    public partial class SkinDefParams : ScriptableObject { }

    public partial class ItemDisplayRuleSet : ScriptableObject
    {
        public DisplayRuleGroup[] runtimeItemRuleGroups = new DisplayRuleGroup[0];
        public DisplayRuleGroup[] runtimeEquipmentRuleGroups = new DisplayRuleGroup[0];
    }
    [Serializable] public partial struct ItemDisplayRule { }
    [Serializable] public partial struct DisplayRuleGroup
    {
        /// <summary>
        /// ItemDisplayRule has no fields in this stub, so a rule holds no prefab, child name,
        /// position, angles or scale. In the game, each rule names the prefab to show and the child
        /// transform and offsets where it is placed.
        /// </summary>
        public ItemDisplayRule[] rules;
    }

    public partial class ModelPanelParameters : MonoBehaviour
    {
        public Transform focusPointTransform, cameraPositionTransform;
        public Quaternion modelRotation = Quaternion.identity;
        public float minDistance = 1.5f, maxDistance = 10f;
    }

    /// <summary>A material laid over a model for <see cref="duration"/> seconds.</summary>
    public partial class TemporaryOverlayInstance
    {
        public GameObject gameObject;
        public float duration = 1f, stopwatch;
        public bool animateShaderAlpha, destroyComponentOnEnd;
        public AnimationCurve alphaCurve;
        public Material originalMaterial;
        public CharacterModel characterModel;
        public void AddToCharacterModel(CharacterModel cm) { characterModel = cm; if (cm) cm.temporaryOverlays.Add(this); }
    }

    public static partial class TemporaryOverlayManager
    {
        public static readonly List<TemporaryOverlayInstance> instances = new List<TemporaryOverlayInstance>();
        public static TemporaryOverlayInstance AddOverlay(GameObject go)
        {
            if (instances.Count == 0) Engine.BeforeUpdate += Tick;
            var o = new TemporaryOverlayInstance { gameObject = go };
            instances.Add(o);
            return o;
        }
        /// <summary>Ages every overlay; one past its duration (or on a destroyed object) leaves its model.</summary>
        static void Tick()
        {
            // This stub only ages overlays and drops them when they expire. It ignores
            // animateShaderAlpha, alphaCurve and destroyComponentOnEnd. In the game, the overlay
            // material's alpha is animated along alphaCurve, and the overlay component is
            // destroyed at its end when destroyComponentOnEnd is set.
            foreach (var o in instances.ToArray())
            {
                o.stopwatch += Time.deltaTime;
                if (o.stopwatch < o.duration && o.gameObject) continue;
                instances.Remove(o);
                if (o.characterModel) o.characterModel.temporaryOverlays.Remove(o);
            }
            if (instances.Count == 0) Engine.BeforeUpdate -= Tick;
        }
    }
}

// Stand-in for the game's content system and catalogs, application events, effects, projectiles, models, skins, users, profiles, loadouts, HUD.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    public partial class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab, displayPrefab;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }
    public enum SurvivorIndex { None = -1 }

    /// <summary>Bodies: the stock bodies first, then every content pack's, each index its place in the list.</summary>
    public static partial class BodyCatalog
    {
        static GameObject[] prefabs = new GameObject[0];
        internal static void Set(IEnumerable<GameObject> bodies) => prefabs = bodies.Where(b => b).Distinct().ToArray();
        public static GameObject GetBodyPrefab(BodyIndex i) => (int)i >= 0 && (int)i < prefabs.Length ? prefabs[(int)i] : null;
        public static string GetBodyName(BodyIndex i) => GetBodyPrefab(i)?.name;
        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)Array.FindIndex(prefabs, p => p.name == bodyName);
        /// <summary>A prefab, or a spawned copy of one (found by its name without "(Clone)").</summary>
        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            if (!bodyObject) return BodyIndex.None;
            int i = Array.IndexOf(prefabs, bodyObject);
            return i >= 0 ? (BodyIndex)i : FindBodyIndex(bodyObject.name.Replace("(Clone)", "").Trim());
        }
    }

    public static partial class SurvivorCatalog
    {
        static SurvivorDef[] defs = new SurvivorDef[0];
        internal static void Set(IEnumerable<SurvivorDef> all)
        {
            defs = all.Where(d => d).Distinct().ToArray();
        }
        public static SurvivorIndex FindSurvivorIndex(string survivorName) => (SurvivorIndex)Array.FindIndex(defs, d => d.cachedName == survivorName);
        public static SurvivorDef GetSurvivorDef(SurvivorIndex i) => (int)i >= 0 && (int)i < defs.Length ? defs[(int)i] : null;
    }

    public static partial class RoR2Application
    {
        /// <summary>Fired once, after every content pack is loaded and the catalogs are filled.</summary>
        public static Action onLoad;
    }

    public static partial class LegacyResourcesAPI
    {
        static readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();
        /// <summary>The game's stock prefabs by resource path (built once, kept as inactive prefabs); null for anything else.</summary>
        public static T Load<T>(string path) where T : Object
        {
            if (!loaded.TryGetValue(path, out var prefab))
            {
                prefab = StockPrefabs.Build(path);
                if (prefab) prefab.transform.SetParent(R2API.PrefabAPI.Holder, false);
                loaded[path] = prefab;
            }
            if (!prefab) return null;
            if (prefab is T t) return t;
            return typeof(Component).IsAssignableFrom(typeof(T)) ? (T)(object)prefab.GetComponent(typeof(T)) : null;
        }
    }

    /// <summary>Display strings by token.</summary>
    public static partial class Language
    {
        internal static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        public static string GetString(string token) => token != null && tokens.TryGetValue(token, out var s) ? s : token;
    }

    public static partial class ViewablesCatalog
    {
        public partial class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
        }
    }

    public static partial class RoR2Content { }
}
namespace RoR2.ContentManagement
{
    /// <summary>A named list of assets in a content pack.</summary>
    public partial class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();
        public void Add(T[] newItems) { if (newItems != null) items.AddRange(newItems); }
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        internal void CopyFrom(NamedAssetCollection<T> other) { items.Clear(); items.AddRange(other.items); }
    }

    public partial class ContentPack
    {
        public string identifier { get; internal set; }
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.networkedObjectPrefabs.CopyFrom(src.networkedObjectPrefabs);
            dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.skillDefs.CopyFrom(src.skillDefs);
            dest.skillFamilies.CopyFrom(src.skillFamilies);
            dest.buffDefs.CopyFrom(src.buffDefs);
            dest.effectDefs.CopyFrom(src.effectDefs);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes);
        }
    }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }
    public partial class LoadStaticContentAsyncArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float p) => progress = Mathf.Clamp01(p);
    }
    public partial class GetContentPackAsyncArgs
    {
        public readonly ContentPack output = new ContentPack();
        public float progress { get; private set; }
        public void ReportProgress(float p) => progress = Mathf.Clamp01(p);
    }
    public partial class FinalizeAsyncArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float p) => progress = Mathf.Clamp01(p);
    }

    public static partial class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;
        /// <summary>The stock game bodies, registered ahead of any pack's.</summary>
        public static readonly List<string> stockBodyPaths = new List<string> { "Prefabs/CharacterBodies/CommandoBody" };

        /// <summary>
        /// The host's load: collects the providers, runs each step of every provider to its end, fills the
        /// catalogs from the generated packs, then fires <see cref="RoR2Application.onLoad"/>.
        /// </summary>
        public static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            // Each provider's steps run to their end within this one call. Any yielded value that
            // is not an IEnumerator, such as a WaitForSeconds, is passed over at once, whereas the
            // game loads content asynchronously across frames, so waits inside a provider delay
            // nothing here.
            foreach (var p in providers) Run(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            var packs = new List<ContentPack>();
            foreach (var p in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Run(p.GenerateContentPackAsync(args));
                if (args.output.identifier == null) args.output.identifier = p.identifier;
                packs.Add(args.output);
            }
            foreach (var p in providers) Run(p.FinalizeAsync(new FinalizeAsyncArgs()));

            // The stock part of the catalog comes only from stockBodyPaths, which names Commando
            // alone. MercBody can still be built through its master, but it gets no body index
            // unless a pack adds it; the game's catalog holds every stock body.
            BodyCatalog.Set(stockBodyPaths.Select(LegacyResourcesAPI.Load<GameObject>).Concat(packs.SelectMany(k => k.bodyPrefabs)));
            SurvivorCatalog.Set(packs.SelectMany(k => k.survivorDefs));
            EffectCatalog.Set(packs.SelectMany(k => k.effectDefs));
            RoR2Application.onLoad?.Invoke();
        }

        /// <summary>Steps a coroutine to its end, nested enumerators included.</summary>
        static void Run(IEnumerator e)
        {
            while (e != null && e.MoveNext()) if (e.Current is IEnumerator inner) Run(inner);
        }
    }
}
namespace RoR2.Audio { class Marker { } }
namespace RoR2.Orbs { class Marker { } }
namespace RoR2.Navigation { class Marker { } }
namespace RoR2.Networking { class Marker { } }
namespace RoR2.CharacterAI { class Marker { } }

// Stand-in for R2API: prefab cloning, language tokens, stat hooks, sound banks, network compatibility.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static partial class PrefabAPI
    {
        static GameObject holder;
        /// <summary>A hidden, inactive parent: prefabs kept under it never run a script.</summary>
        internal static Transform Holder
        {
            get
            {
                if (!holder) { holder = new GameObject("PrefabAPI prefabs"); holder.SetActive(false); }
                return holder.transform;
            }
        }
        /// <summary>A copy of <paramref name="g"/> named <paramref name="nameToSet"/>, kept inactive as a prefab.</summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            var clone = UnityEngine.Object.Instantiate(g, g.transform.position, g.transform.rotation, Holder);
            clone.name = nameToSet;
            if (registerNetwork && !clone.GetComponent<NetworkIdentity>()) clone.AddComponent<NetworkIdentity>();
            return clone;
        }
    }

    public static partial class LanguageAPI
    {
        public static void Add(string key, string value) => RoR2.Language.tokens[key] = value;
    }

    public static partial class RecalculateStatsAPI
    {
        public partial class StatHookEventArgs { }
    }

    public static partial class SoundAPI
    {
        public static partial class SoundBanks
        {
            /// <summary>Loads a bank from its bytes; returns its id, or 0 when the device refuses it.</summary>
            public static uint Add(byte[] bank) => AkSoundEngine.LoadBank(bank, out uint id) == AKRESULT.AK_Success ? id : 0u;
        }
    }
}
namespace R2API.Utils
{
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)] public partial class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness) { }
    }
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }
}

// Stand-in for R2API: prefab cloning, language tokens, stat hooks, sound banks, network compatibility.
using System;

namespace R2API
{
    public static partial class PrefabAPI { }
    public static partial class LanguageAPI { }
    public static partial class RecalculateStatsAPI
    {
        public partial class StatHookEventArgs { }
    }
    public static partial class SoundAPI { }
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

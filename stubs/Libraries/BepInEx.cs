// Stand-in for BepInEx: plugin attributes, the plugin base class, config files and log sources.
using System;
using UnityEngine;

namespace BepInEx
{
    public partial class BaseUnityPlugin : MonoBehaviour { }
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }
}
namespace BepInEx.Configuration
{
    public partial class ConfigFile { }
    public partial class ConfigEntry<T> { }
    public partial class ConfigDescription { }
    public partial class AcceptableValueRange<T> { }
}
namespace BepInEx.Logging
{
    public partial class ManualLogSource { }
}

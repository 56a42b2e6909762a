// Temporary stand-in until the branches merge: the body helper writes the real one.
namespace RoR2 { internal static class StockPrefabs { internal static UnityEngine.GameObject Build(string path) => null; } }

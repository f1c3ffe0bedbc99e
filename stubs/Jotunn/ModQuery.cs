// Stand-in for Jotunn: which mod registered which prefab.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Jotunn.Utils
{
    public interface IModPrefab
    {
        GameObject Prefab { get; }
        BepInPlugin SourceMod { get; }
    }

    public static class ModQuery
    {
        private static readonly List<IModPrefab> prefabs = new List<IModPrefab>();
        private static bool enabled;

        private sealed class ModPrefab : IModPrefab
        {
            public GameObject Prefab { get; set; }
            public BepInPlugin SourceMod { get; set; }
        }

        /// <summary>Turns the query on; until then GetPrefabs reports nothing.</summary>
        public static void Enable()
        {
            enabled = true;
        }

        /// <summary>Records that the named mod registered this prefab.</summary>
        public static void Register(GameObject prefab, string modName)
        {
            prefabs.Add(new ModPrefab { Prefab = prefab, SourceMod = new BepInPlugin(modName, modName, "1.0.0") });
        }

        public static IEnumerable<IModPrefab> GetPrefabs()
        {
            return enabled ? prefabs.ToArray() : new IModPrefab[0];
        }
    }
}

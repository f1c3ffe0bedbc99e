// Stand-in for BepInEx: the chainloader, which starts the plug-ins of the given assemblies.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Adds each [BepInPlugin] type of the assemblies, in the order given, as a component of the
        /// persistent manager object, so its Awake runs; a plug-in that fails to start is logged and skipped.
        /// </summary>
        public static void Load(GameObject manager, params Assembly[] assemblies)
        {
            foreach (Assembly assembly in assemblies)
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() == null) continue;
                    try
                    {
                        manager.AddComponent(type);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("Error loading [" + type.GetCustomAttribute<BepInPlugin>().Name + "]: " + e);
                    }
                }
        }
    }
}

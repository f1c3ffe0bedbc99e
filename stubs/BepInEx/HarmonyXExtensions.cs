// Stand-in for BepInEx's HarmonyX: Harmony.UnpatchSelf, missing from Lib.Harmony.
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            foreach (MethodBase method in Harmony.GetAllPatchedMethods().ToList())
                harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
        }
    }
}

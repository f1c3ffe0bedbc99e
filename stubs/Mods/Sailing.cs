// Stand-in for the optional Sailing mod: makes building pieces sturdier by raising their health as they wake.
using BepInEx;
using HarmonyLib;

namespace Sailing
{
    [BepInPlugin(Guid, "Sailing", "1.0.0")]
    public class Sailing : BaseUnityPlugin
    {
        public const string Guid = "smoothbrain.sailing";
        public const float HealthFactor = 2f;

        private void Awake()
        {
            new Harmony(Guid).CreateClassProcessor(typeof(IncreaseHealth)).Patch();
        }

        [HarmonyPatch(typeof(WearNTear), "Awake")]
        public static class IncreaseHealth
        {
            private static void Prefix(WearNTear __instance)
            {
                __instance.m_health *= HealthFactor;
            }
        }
    }
}

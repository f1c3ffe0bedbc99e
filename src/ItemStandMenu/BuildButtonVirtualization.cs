/*
 * Wraps the build menu's button rebuild so ProgressiveBuildMenu decides beforehand whether the
 * native rebuild runs, and gets a hook after it.
 */
using HarmonyLib;

namespace ItemStandMenu
{
    [HarmonyPatch(typeof(BuildUi), "UpdatePieceButtons")]
    internal static class BuildButtonVirtualization
    {
        private static bool Prefix(BuildUi __instance)
        {
            return ProgressiveBuildMenu.BeforeNativeRebuild(__instance);
        }

        private static void Postfix(BuildUi __instance)
        {
            ProgressiveBuildMenu.AfterNativeRebuild(__instance);
        }
    }
}

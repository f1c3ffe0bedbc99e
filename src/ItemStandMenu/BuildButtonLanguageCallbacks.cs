/*
 * A Harmony prefix on BuildUiPieceButton.Setup finds the static OnLanguageChange delegate by
 * reflection and unsubscribes this button's RefreshSearchTerm from it, so repeated setups leave no
 * duplicate handlers.
 */
using HarmonyLib;
using UnityEngine;

namespace ItemStandMenu
{
    // Removes the button's own language-change callback before the button is set up again.
    [HarmonyPatch(typeof(BuildUiPieceButton), nameof(BuildUiPieceButton.Setup))]
    internal static class BuildButtonLanguageCallbacks
    {
        private static readonly System.Reflection.FieldInfo LanguageChangeField =
            AccessTools.Field(AccessTools.TypeByName("Localization"), "OnLanguageChange");

        private static void Prefix(BuildUiPieceButton __instance)
        {
            if (!__instance || LanguageChangeField == null)
            {
                return;
            }

            // This also fails when nothing is subscribed and the delegate is null.
            if (!(LanguageChangeField.GetValue(null) is System.Action callback))
            {
                return;
            }

            // Delegate.Remove matches by target and method, so a freshly built delegate removes
            // the existing subscription.
            LanguageChangeField.SetValue(null, System.Delegate.Remove(callback, new System.Action(__instance.RefreshSearchTerm)));
        }
    }
}

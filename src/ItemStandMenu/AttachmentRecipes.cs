/*
 * Makes shortcut pieces behave like regular build-menu recipes. While PieceTable.UpdateAvailable
 * runs, each shortcut whose stand is a known recipe is added to the known set and removed again
 * afterwards, so materials preview as for any piece. HaveRequirements is then narrowed for
 * shortcut and menu-choice pieces.
 */
using HarmonyLib;
using System.Collections.Generic;

namespace ItemStandMenu
{
    [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
    internal static class ShortcutRecipeVisibility
    {
        // Add concrete shortcut recipes so construction materials preview normally.
        private static void Prefix(PieceTable __instance, HashSet<string> knownRecipies, out List<string> __state)
        {
            __state = new List<string>();
            foreach (var obj in __instance.m_pieces)
            {
                ShortcutPiece shortcut = obj ? obj.GetComponent<ShortcutPiece>() : null;
                if (!shortcut || !shortcut.StandPiece)
                {
                    continue;
                }
                Piece piece = obj.GetComponent<Piece>();
                // HashSet.Add returns false for a name already known, so only names added here are
                // recorded and later removed.
                if (knownRecipies.Contains(shortcut.StandPiece.m_name) && knownRecipies.Add(piece.m_name))
                {
                    __state.Add(piece.m_name);
                }
            }
        }

        private static void Postfix(HashSet<string> knownRecipies, List<string> __state)
        {
            if (__state == null)
            {
                return;
            }
            foreach (string name in __state)
            {
                knownRecipies.Remove(name);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new System.Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class ShortcutRequirements
    {
        private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            MenuChoice menuChoice = piece ? piece.GetComponent<MenuChoice>() : null;
            ShortcutPiece shortcut;
            bool isShortcut = ShortcutPlacement.IsShortcut(piece, out shortcut);
            if (!isShortcut && !menuChoice)
            {
                return;
            }
            // Free build overrides everything for the CanBuild check, even a false base result.
            if (mode == Player.RequirementMode.CanBuild && ShortcutPlacement.IsFreeBuild(__instance, piece))
            {
                __result = true;
                return;
            }
            // A false base result is kept; in the two build modes a true one still needs the item
            // on top of the stand's materials, and other modes pass through unchanged.
            if (!__result)
            {
                return;
            }

            if (mode == Player.RequirementMode.CanBuild || mode == Player.RequirementMode.CanAlmostBuild)
            {
                if (isShortcut)
                {
                    __result = ShortcutPlacement.HasItemPlusMaterials(__instance, piece, shortcut);
                    return;
                }
                // Menu choices name the item directly; with no plugin instance the stand piece is
                // null and HasItemPlusMaterials returns false.
                __result = ShortcutPlacement.HasItemPlusMaterials(__instance, menuChoice.ItemName, Plugin.Instance?.StandPieceFor(menuChoice.Horizontal));
            }
        }
    }
}

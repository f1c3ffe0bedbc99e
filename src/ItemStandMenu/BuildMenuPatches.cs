/*
 * Hooks three build-menu steps for pieces that carry a MenuChoice. Selecting one hands it to the
 * plugin instead of running the native selection. Hovering one always counts as available. The
 * detail panel shows the plugin's chosen display piece instead of the hovered entry. Pieces
 * without MenuChoice pass through unchanged.
 */
using HarmonyLib;
using UnityEngine;

namespace ItemStandMenu
{
    [HarmonyPatch(typeof(BuildUi), "OnSelectPiece")]
    internal static class ChoiceSelection
    {
        private static bool Prefix(Piece piece)
        {
            MenuChoice choice = piece ? piece.GetComponent<MenuChoice>() : null;
            if (!choice) return true;
            Player player = Player.m_localPlayer;
            if (Plugin.Instance == null || !Plugin.Instance.SelectChoice(player, choice))
            {
                Attachment.Warn(
                    choice.ItemName,
                    choice.Horizontal ? "itemstandh" : "itemstand",
                    "Could not select item from the Hammer menu.");
                // Returning false skips native selection on this failure path as well, so the menu
                // entry itself is not selected as a piece.
                return false;
            }

            // With touch input the menu closes only on a double tap; otherwise it closes right
            // after a successful selection.
            if (!ZInput.IsTouchActive() || ZInput.HasDoubleTapped())
            {
                player.PlayButtonSound();
                Hud.CloseBuildUi();
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "IsPieceAvailable")]
    internal static class CatalogueHoverAvailability
    {
        private static void Postfix(Piece piece, ref bool __result)
        {
            // Only turns a false result into true, and only for MenuChoice pieces while the plugin
            // exists.
            if (!__result && piece && piece.GetComponent<MenuChoice>() && Plugin.Instance != null) __result = true;
        }
    }

    [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
    internal static class CatalogueDetailPanel
    {
        private static void Prefix(ref Piece piece)
        {
            Piece displayPiece;
            if (Plugin.Instance != null && Plugin.Instance.TryGetSelectedDisplayPiece(piece, out displayPiece))
            {
                piece = displayPiece;
            }
        }
    }
}

/*
 * Harmony prefix on Player.ConsumeResources that swaps the charged cost when the selected piece is
 * a shortcut: nothing in free-build, otherwise the real stand's resources.
 */
using HarmonyLib;

namespace ItemStandMenu
{
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    internal static class ShortcutResourceConsumption
    {
        private static void Prefix(Player __instance, ref Piece.Requirement[] requirements)
        {
            Piece selected = __instance.GetSelectedPiece();
            // The reference check limits the swap to calls charging the shortcut's own array, so
            // other consumption passes through untouched.
            if (ShortcutPlacement.IsShortcut(selected, out ShortcutPiece shortcut) && requirements == selected.m_resources)
            {
                requirements = ShortcutPlacement.IsFreeBuild(__instance, selected)
                    ? System.Array.Empty<Piece.Requirement>()
                    : shortcut.StandPiece.m_resources;
            }
        }
    }
}

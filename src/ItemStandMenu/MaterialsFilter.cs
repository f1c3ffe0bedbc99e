/*
 * Strips every piece whose object name starts with "ItemStandMenu_Proxy" from the by-material
 * piece list after the game fills it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ItemStandMenu
{
    [HarmonyPatch(typeof(ByMaterialPieceList), "GetAvailablePiecesWithTag")]
    internal static class MaterialsFilter
    {
        private static void Postfix(IList<Piece> resultOut)
        {
            // Walks backwards so RemoveAt does not shift entries that are still to be checked.
            for (int i = resultOut.Count - 1; i >= 0; i--)
            {
                if (resultOut[i] && resultOut[i].gameObject.name.StartsWith(Plugin.PiecePrefix, System.StringComparison.Ordinal))
                {
                    resultOut.RemoveAt(i);
                }
            }
        }
    }
}

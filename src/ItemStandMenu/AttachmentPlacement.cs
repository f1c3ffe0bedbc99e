/*
 * Holds the data and checks behind build-menu shortcut pieces that put a chosen item on a stand.
 * ShortcutPiece marks such a piece with its item and stand, and the helpers decide whether
 * placement is free and whether the player carries the item on top of the stand's own materials.
 */
using UnityEngine;

namespace ItemStandMenu
{
    internal sealed class ShortcutPiece : MonoBehaviour
    {
        internal string ItemPrefabName;
        internal string StandPrefabName;
        internal Piece StandPiece;
    }

    internal static class ShortcutPlacement
    {
        internal static Pending Current;

        internal sealed class Pending
        {
            internal string ItemName;
            internal string StandName;
            internal ItemStand Spawned;
            internal bool FreeBuild;
        }

        internal static bool IsFreeBuild(Player player, Piece piece)
        {
            // Building counts as free when placement cost is disabled or the piece's free-build
            // global key is set.
            return player && (player.PlacementCostDisabled || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())));
        }

        internal static bool IsShortcut(Piece piece, out ShortcutPiece shortcut)
        {
            shortcut = piece ? piece.GetComponent<ShortcutPiece>() : null;
            return shortcut != null;
        }

        /// <summary>
        /// Returns the first non-empty inventory stack whose drop prefab has exactly this name, or
        /// null.
        /// </summary>
        internal static ItemDrop.ItemData FindInventoryItem(Player player, string prefabName)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item != null && item.m_dropPrefab && item.m_dropPrefab.name == prefabName && item.m_stack > 0)
                {
                    return item;
                }
            }
            return null;
        }

        internal static bool HasItemPlusMaterials(Player player, Piece piece, ShortcutPiece shortcut)
        {
            return HasItemPlusMaterials(player, shortcut.ItemPrefabName, shortcut.StandPiece);
        }

        // Count the item itself plus any stand requirement for the same item.
        internal static bool HasItemPlusMaterials(Player player, string itemPrefabName, Piece standPiece)
        {
            if (!player || !standPiece || string.IsNullOrEmpty(itemPrefabName))
            {
                return false;
            }
            GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemPrefabName) : null;
            ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
            if (!drop || drop.m_itemData?.m_shared == null)
            {
                return false;
            }

            string itemName = drop.m_itemData.m_shared.m_name;
            // Example: a stand needing 2 of the very item being displayed makes needed 3, so the
            // player must hold 3 by shared name, with at least one stack of the exact prefab.
            int needed = 1;
            foreach (Piece.Requirement requirement in standPiece.m_resources)
            {
                if (requirement.m_resItem && requirement.m_resItem.m_itemData.m_shared.m_name == itemName)
                {
                    needed += requirement.GetAmount(0);
                }
            }
            return FindInventoryItem(player, itemPrefabName) != null
                && player.GetInventory().CountItems(itemName, -1, true) >= needed;
        }
    }
}

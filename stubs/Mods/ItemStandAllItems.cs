// Stand-in for the optional ItemStandAllItems mod: gives item stands a model for items the game has no attach model for.
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ItemStandAllItems
{
    [BepInPlugin(Guid, "ItemStandAllItems", "1.0.0")]
    public class ItemStandAllItemsPlugin : BaseUnityPlugin
    {
        public const string Guid = "item_stand_all_items";

        private void Awake()
        {
            new Harmony(Guid).CreateClassProcessor(typeof(AttachPrefabPatch)).Patch();
        }
    }

    public static class Attacher
    {
        /// <summary>The item's first child holding a Renderer, or null; throws when the object is no item.</summary>
        public static GameObject GetAttach(GameObject item)
        {
            if (!item.GetComponent<ItemDrop>())
            {
                throw new InvalidOperationException(item.name + " is not an item.");
            }
            foreach (Transform child in item.transform)
            {
                if (child.GetComponentInChildren<Renderer>(true))
                {
                    return child.gameObject;
                }
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.GetAttachPrefab))]
    internal static class AttachPrefabPatch
    {
        private static void Postfix(GameObject item, ref GameObject __result)
        {
            if (__result == null && item && item.GetComponent<ItemDrop>())
            {
                __result = Attacher.GetAttach(item);
            }
        }
    }
}

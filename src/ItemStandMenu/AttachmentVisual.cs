/*
 * Watches ItemStand.SetVisualItem on world stands and logs a warning when a real visual change
 * ends without a usable model, with an invalid transform, or with an exception. Prefix decides
 * once, before the method runs, whether the call is such a change: a nonzero hash that differs
 * from the current hash, variant or orientation, on a valid networked stand. That flag travels as
 * Harmony state to Postfix and Finalizer, so cleared or unchanged stands are never reported.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace ItemStandMenu
{
    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.SetVisualItem))]
    internal static class AttachmentVisual
    {
        private static void Prefix(ItemStand __instance, int itemHash, int variant, int orientation, int ___m_visualHash, int ___m_visualVariant, int ___m_orientation, ZNetView ___m_nview, out bool __state)
        {
            __state = itemHash != 0
                      && (itemHash != ___m_visualHash || variant != ___m_visualVariant || orientation != ___m_orientation)
                      && ___m_nview && ___m_nview.IsValid()
                      && Attachment.IsWorldStand(__instance);
        }

        /// <summary>
        /// Last priority makes this postfix run after the other postfixes, so it judges the visual
        /// as they left it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ItemStand __instance, int itemHash, GameObject ___m_visualItem, bool __state)
        {
            if (!__state)
            {
                return;
            }

            GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
            string itemName = item ? item.name : "hash " + itemHash;
            if (string.IsNullOrEmpty(__instance.m_currentItemName) || !___m_visualItem || !___m_visualItem.GetComponentInChildren<Renderer>(true))
            {
                Attachment.Warn(itemName, __instance.name, "Saved attachment has no visual model or renderer.");
                return;
            }

            if (!Attachment.ValidTransform(___m_visualItem.transform))
            {
                Attachment.Warn(itemName, __instance.name, "Saved attachment has an invalid visual transform.");
            }
        }

        /// <summary>
        /// Returning void, this finalizer only reports; the exception still reaches the caller.
        /// </summary>
        private static void Finalizer(ItemStand __instance, int itemHash, bool __state, Exception __exception)
        {
            if (!__state || __exception == null)
            {
                return;
            }

            GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
            Attachment.Warn(item ? item.name : "hash " + itemHash, __instance.name, "Attachment visual creation threw an exception.");
        }
    }
}

/*
 * Prepares and aligns the model shown when a world stand's visual changes. DisplayScope's Prefix
 * pushes a Context onto a thread-static stack for the length of ItemStand.SetVisualItem. While a
 * Context is current, DisplayPrefab's Postfix on GetAttachPrefab swaps in the whole item or an
 * isolated copy from Model.Prepare and records the holder and flags in it. Afterwards DisplayScope
 * aligns prepared recovered models, and its Finalizer destroys the holder and pops the Context.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace ItemStandMenu
{
    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.SetVisualItem))]
    internal static class DisplayScope
    {
        [ThreadStatic]
        internal static Context Current;

        private static void Prefix(ItemStand __instance, int itemHash, int variant, int orientation, int ___m_visualHash, int ___m_visualVariant, int ___m_orientation, out Context __state)
        {
            __state = null;
            if (!Attachment.IsWorldStand(__instance) || itemHash == 0 || (itemHash == ___m_visualHash && variant == ___m_visualVariant && orientation == ___m_orientation))
            {
                return;
            }

            // Previous lets nested SetVisualItem calls on this thread restore the outer scope in
            // the Finalizer.
            __state = new Context { Previous = Current, Stand = __instance, Hash = itemHash };
            Current = __state;
        }

        /// <summary>
        /// Ordered before the patch with that Harmony id, so alignment acts on the visual first.
        /// </summary>
        [HarmonyBefore("item_stand_all_items")]
        private static void Postfix(ItemStand __instance, GameObject ___m_visualItem, Context __state)
        {
            if (__state == null || !__state.Prepared || !___m_visualItem || !ObjectDB.instance)
            {
                return;
            }
            GameObject item = ObjectDB.instance.GetItemPrefab(__state.Hash);
            ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
            if (!drop || drop.m_itemData?.m_shared == null)
            {
                return;
            }
            try
            {
                Model.Align(__instance, ___m_visualItem, __state.Recovered);
            }
            catch (Exception exception)
            {
                Attachment.Warn(item.name, __instance.name, "Display alignment failed.", exception);
            }
        }

        /// <summary>
        /// Runs even when SetVisualItem throws, so the template holder is always destroyed and the
        /// scope always popped.
        /// </summary>
        private static void Finalizer(Context __state)
        {
            if (__state == null)
            {
                return;
            }
            if (__state.Holder)
            {
                UnityEngine.Object.Destroy(__state.Holder);
            }
            Current = __state.Previous;
        }

        internal sealed class Context
        {
            internal Context Previous;
            internal ItemStand Stand;
            internal int Hash;
            internal GameObject Holder;
            internal bool Recovered;
            internal bool Prepared;
        }
    }

    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.GetAttachPrefab))]
    internal static class DisplayPrefab
    {
        [ThreadStatic]
        internal static GameObject EligibilityItem;

        [HarmonyAfter("item_stand_all_items")]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(GameObject item, ref GameObject __result)
        {
            if (!item)
            {
                return;
            }
            // Eligibility must inspect the same hierarchy that would be spawned.
            DisplayScope.Context context = DisplayScope.Current;
            if (context == null)
            {
                // Outside a scope, only the item set in EligibilityItem gets a fallback: when no
                // attach prefab was found but Model.CanRecover finds a mesh, the whole item is
                // offered.
                if (!__result && item == EligibilityItem && Model.CanRecover(item))
                {
                    __result = item;
                }
                return;
            }
            // A set Holder means this scope already prepared a model, and the hash check skips
            // requests for any item other than the one being displayed.
            if (!Attachment.IsWorldStand(context.Stand) || context.Hash != item.name.GetStableHashCode() || context.Holder)
            {
                return;
            }
            bool recover = false;
            if (!Attachment.HasRenderer(__result))
            {
                recover = Model.CanRecover(item);
                if (recover)
                {
                    __result = item;
                }
            }
            if (!__result)
            {
                return;
            }
            // Prepare may swap in an isolated copy or return null; Prepared records success and is
            // what lets DisplayScope's Postfix align.
            __result = Model.Prepare(item, __result, recover, out context.Holder, out context.Recovered);
            context.Prepared = __result != null;
        }
    }
}

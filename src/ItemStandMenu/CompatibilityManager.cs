/*
 * Adds choices to an optional external build menu and draws orientation badges on its slots when
 * that menu is installed. The menu's type and members are found by reflection. Prefix and
 * finalizer patches on its collect and count methods keep a per-thread depth counter, which
 * TryAppendExternalChoices reads to decide whether to append extra pieces. A postfix on its
 * virtualize step, patched only when every cell and slot member resolves, applies badges to
 * visible slots. If patching throws, every patch is removed and a warning is logged, so Active
 * stays false.
 */
using HarmonyLib;

namespace ItemStandMenu
{
    internal static class CompatibilityManager
    {
        [System.ThreadStatic] internal static bool CreatingProxy;

        /// <summary>
        /// Gives the same answer as Active, so it stays false until install has succeeded and the
        /// menu instance exists with its applied flag set.
        /// </summary>
        internal static bool UsesExternalBuildMenu => SeneaLUI.Active;

        internal static void Initialize(Harmony harmony)
        {
            SmoothBrainSailing.TryInstall(harmony);
            SeneaLUI.TryInstall(harmony);
        }

        /// <summary>
        /// Returns false outside the external menu's collect or count calls, so the caller keeps
        /// its normal path. Inside them it returns true even when Plugin.Instance is null and
        /// nothing was appended.
        /// </summary>
        internal static bool TryAppendExternalChoices(
            PieceTable table,
            int tagId,
            ByUsagePieceList usage,
            System.Collections.Generic.IList<Piece> results)
        {
            if (!SeneaLUI.Enumerating)
            {
                return false;
            }

            Plugin.Instance?.AppendSeneaLChoices(table, tagId, usage, results);
            return true;
        }
    }

    internal static class SeneaLUI
    {
        private static System.Reflection.FieldInfo instanceField;
        private static System.Reflection.FieldInfo appliedField;
        private static System.Reflection.FieldInfo cellsField;
        private static System.Reflection.FieldInfo cellPieceField;
        private static System.Reflection.FieldInfo cellSlotField;
        private static System.Reflection.FieldInfo slotRootField;
        private static System.Reflection.FieldInfo slotIconField;
        /// <summary>
        /// A counter rather than a flag, so nested or reentrant patched calls on one thread keep
        /// Enumerating true until the outermost finalizer runs. ThreadStatic keeps other threads at
        /// zero.
        /// </summary>
        [System.ThreadStatic] private static int enumerationDepth;

        internal static bool Enumerating => enumerationDepth > 0;

        internal static bool Active
        {
            get
            {
                // instanceField is null before a successful install, so this yields null and
                // Active returns false without touching appliedField.
                object menu = instanceField?.GetValue(null);
                return menu != null && (bool)appliedField.GetValue(menu);
            }
        }

        /// <summary>
        /// Returns without logging when the menu type is absent, and warns only when the type
        /// exists but a required member does not resolve.
        /// </summary>
        internal static void TryInstall(Harmony harmony)
        {
            System.Type type = AccessTools.TypeByName("SeneaLUI.Hud.BuildMenuView");
            if (type == null)
            {
                return;
            }

            System.Reflection.FieldInfo instance = AccessTools.Field(type, "_instance");
            System.Reflection.FieldInfo applied = AccessTools.Field(type, "_applied");
            System.Reflection.MethodInfo collect = AccessTools.Method(
                type,
                "Collect",
                new[] { typeof(BuildUi) });
            System.Reflection.MethodInfo countTag = AccessTools.Method(
                type,
                "CountTag",
                new[] { typeof(BuildUi), typeof(int) });
            if (instance == null || applied == null || collect == null || countTag == null)
            {
                UnityEngine.Debug.LogWarning(
                    "[LorraRa] SeneaL UI compatibility unavailable: build menu signature changed.");
                return;
            }

            // Virtualize and the cell and slot fields are only needed for badges. If any of them
            // is missing, the enumeration hooks are still installed and only the badge warning is
            // issued.
            System.Reflection.MethodInfo virtualize = AccessTools.Method(
                type,
                "Virtualize",
                new[] { typeof(BuildUi), typeof(Player) });
            System.Type cellType = type.GetNestedType("Cell2", System.Reflection.BindingFlags.NonPublic);
            System.Type slotType = AccessTools.TypeByName("SeneaLUI.Components.Slot");
            cellsField = AccessTools.Field(type, "_cells");
            cellPieceField = cellType == null ? null : AccessTools.Field(cellType, "Piece");
            cellSlotField = cellType == null ? null : AccessTools.Field(cellType, "Slot");
            slotRootField = slotType == null ? null : AccessTools.Field(slotType, "Root");
            slotIconField = slotType == null ? null : AccessTools.Field(slotType, "_icon");

            HarmonyMethod begin = new HarmonyMethod(typeof(SeneaLUI), nameof(BeginEnumeration));
            HarmonyMethod end = new HarmonyMethod(typeof(SeneaLUI), nameof(EndEnumeration));
            try
            {
                // A finalizer runs even when the original method throws, so every prefix increment
                // is paired with a decrement and the depth cannot stay raised.
                harmony.Patch(collect, prefix: begin, finalizer: end);
                harmony.Patch(countTag, prefix: begin, finalizer: end);
                if (virtualize != null
                    && cellsField != null
                    && cellPieceField != null
                    && cellSlotField != null
                    && slotRootField != null
                    && slotIconField != null)
                {
                    harmony.Patch(
                        virtualize,
                        postfix: new HarmonyMethod(typeof(SeneaLUI), nameof(UpdateBadges)));
                }
                else
                {
                    OrientationBadge.WarnOrientationLabels();
                }

                // These are assigned only after all patches succeed, so a failure in the try
                // leaves Active false.
                instanceField = instance;
                appliedField = applied;
                // Subscribed only on success, so cached external choices are cleared whenever the
                // catalogue is invalidated.
                Plugin.Instance.CatalogueInvalidated += Plugin.Instance.ClearSeneaLChoices;
                UnityEngine.Debug.Log("[LorraRa] SeneaL UI compatibility enabled.");
            }
            catch (System.Exception error)
            {
                // Passing harmony.Id removes only this instance's patches from these methods and
                // leaves other patchers' patches in place.
                harmony.Unpatch(collect, HarmonyPatchType.All, harmony.Id);
                harmony.Unpatch(countTag, HarmonyPatchType.All, harmony.Id);
                if (virtualize != null)
                {
                    harmony.Unpatch(virtualize, HarmonyPatchType.All, harmony.Id);
                }
                UnityEngine.Debug.LogWarning(
                    "[LorraRa] SeneaL UI compatibility failed: " + error);
            }
        }

        /// <summary>
        /// Runs after each virtualize pass and re-applies a badge to every cell's slot, pairing the
        /// slot root and icon with the cell's Piece.
        /// </summary>
        private static void UpdateBadges(object __instance)
        {
            System.Collections.IList cells = cellsField.GetValue(__instance) as System.Collections.IList;
            if (cells == null)
            {
                return;
            }

            foreach (object cell in cells)
            {
                object slot = cellSlotField.GetValue(cell);
                if (slot == null)
                {
                    continue;
                }
                UnityEngine.RectTransform root = slotRootField.GetValue(slot) as UnityEngine.RectTransform;
                // Unity's bool conversion also rejects destroyed objects, and inactive slots are
                // skipped so hidden cells get no badge.
                if (root && root.gameObject.activeSelf)
                {
                    OrientationBadge.Apply(
                        root.gameObject,
                        slotIconField.GetValue(slot) as UnityEngine.UI.Image,
                        cellPieceField.GetValue(cell) as Piece);
                }
            }
        }

        private static void BeginEnumeration()
        {
            enumerationDepth++;
        }

        private static void EndEnumeration()
        {
            enumerationDepth--;
        }
    }
}

/*
 * Replaces the build menu's outer piece grid with a small recycled set of buttons while a stand
 * tag on the hammer list is shown, and leaves other tabs to the normal rebuild.
 * BeforeNativeRebuild and AfterNativeRebuild bracket each native rebuild: the first restores the
 * normal layout and can hand back a cached show-all button set without rebuilding, and the second
 * either records what was rendered or calls Activate. Activate sizes a slot pool to the viewport,
 * turns off the grid and size fitter, and Bind then places each slot by hand from the scroll
 * position. OnScroll, Tick and SearchChanged keep the bound slots, content height, search term and
 * saved scroll in step through shared static state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ItemStandMenu
{
    /// Virtualizes only vanilla's OUTER build grid while a stand tab is shown.
    /// Vanilla's normal filter/TagFilter methods provide the results.
    internal static class ProgressiveBuildMenu
    {
        /// <summary>
        /// Reflection handles on the build UI and its buttons; AccessTools yields null for a
        /// missing member, so the code checks each one before use.
        /// </summary>
        private static readonly FieldInfo ScrollField = AccessTools.Field(typeof(BuildUi), "m_pieceScrollRect");
        private static readonly FieldInfo SearchField = AccessTools.Field(typeof(BuildUi), "m_searchField");
        private static readonly FieldInfo TagField = AccessTools.Field(typeof(BuildUi), "m_currentTagId");
        private static readonly FieldInfo TabField = AccessTools.Field(typeof(BuildUi), "m_currentPieceList");
        private static readonly FieldInfo ButtonsField = AccessTools.Field(typeof(BuildUi), "m_pieceButtons");
        private static readonly FieldInfo ContainerField = AccessTools.Field(typeof(BuildUi), "m_pieceButtonsContainer");
        private static readonly FieldInfo ButtonPrefabField = AccessTools.Field(typeof(BuildUi), "m_pieceButtonPrefab");
        private static readonly PropertyInfo ButtonPiece = AccessTools.Property(typeof(BuildUiPieceButton), "Piece");
        private static readonly FieldInfo ButtonIcon = AccessTools.Field(typeof(BuildUiPieceButton), "m_icon");
        private static readonly FieldInfo ButtonUpgrade = AccessTools.Field(typeof(BuildUiPieceButton), "m_upgradeArrow");
        private static readonly FieldInfo ButtonFavorite = AccessTools.Field(typeof(BuildUiPieceButton), "m_favoriteStar");
        private static readonly FieldInfo ButtonOwner = AccessTools.Field(typeof(BuildUiPieceButton), "m_buildUi");
        private static readonly MethodInfo RefreshMethod = AccessTools.Method(typeof(BuildUi), "UpdatePieceButtons");
        private static readonly MethodInfo ConfigureNavigationMethod = AccessTools.Method(typeof(BuildUi), "ConfigureButtonNavigation");
        private static readonly FieldInfo ToolField = AccessTools.Field(typeof(BuildUi), "m_currentBuildTool");
        private static readonly FieldInfo NativePoolField = AccessTools.Field(typeof(BuildUi), "m_pieceButtonPool");

        /// <summary>
        /// Slot pool used in virtual mode; list position is the slot number, and boundIndex holds
        /// the match index each slot shows, or -1 for none.
        /// </summary>
        private static readonly List<BuildUiPieceButton> buttons = new List<BuildUiPieceButton>();
        private static readonly List<int> boundIndex = new List<int>();
        /// <summary>
        /// The show-all buttons taken out of the live list on entering a stand tag, kept with the
        /// tool and piece fingerprint they were built for.
        /// </summary>
        private static readonly List<BuildUiPieceButton> cachedAllButtons = new List<BuildUiPieceButton>();
        private static PieceTable cachedAllTool;
        private static int cachedAllFingerprint;
        private static bool hasCachedAll;
        private static PieceTable lastRenderedTool;
        private static BuildUi ui;
        private static ScrollRect scroll;
        private static RectTransform content;
        private static GridLayoutGroup grid;
        private static ContentSizeFitter fitter;
        /// <summary>
        /// rebuilding, binding and restoringStandScroll are re-entry guards; virtualMode is true
        /// only between Activate and Restore.
        /// </summary>
        private static bool originalGridEnabled, originalFitterEnabled, virtualMode, rebuilding, binding, restoringStandScroll;
        private static Vector2 originalContentSize;
        private static int capacity, columns = 1, cachedRows, cachedColumns;
        private static float rowStep, colStep, totalHeight;
        /// <summary>
        /// Sentinels that match no real render, so nothing counts as a show-all render until
        /// AfterNativeRebuild records one.
        /// </summary>
        private static int lastRenderedList = -1, lastRenderedTag = int.MinValue;
        private static string lastSearch = "", lastRenderedSearch = "", savedStandSearch = "";
        /// <summary>
        /// Normalized vertical scroll for the stand view, where 1 is the top; it is reset to 1
        /// whenever the search term changes.
        /// </summary>
        private static float savedStandScroll = 1f;

        /// <summary>
        /// Order-sensitive hash of the table's piece instance IDs, e.g. IDs a then b give (17*31 +
        /// a)*31 + b; a null table gives 0.
        /// </summary>
        private static int Fingerprint(PieceTable table)
        {
            if (!table) return 0;
            int hash = 17;
            foreach (Piece piece in table.m_availablePieces)
                hash = unchecked(hash * 31 + (piece ? piece.GetInstanceID() : 0));
            return hash;
        }

        /// <summary>
        /// Hides every cached clone and pushes it back onto the native button pool when that pool
        /// can be read.
        /// </summary>
        private static void ReleaseShowAllCache()
        {
            if (!hasCachedAll) return;
            Stack<BuildUiPieceButton> pool = ui && NativePoolField != null ? NativePoolField.GetValue(ui) as Stack<BuildUiPieceButton> : null;
            foreach (BuildUiPieceButton clone in cachedAllButtons)
                if (clone)
                {
                    clone.gameObject.SetActive(false);
                    pool?.Push(clone);
                }
            cachedAllButtons.Clear();
            cachedAllTool = null;
            hasCachedAll = false;
        }

        private static void SaveShowAllBeforeEnteringStands(BuildUi buildUi)
        {
            // Caches only when the last render was list 0 with tag -1 and no search, and the
            // search box is still empty, so the cache always holds the full unfiltered set.
            if (hasCachedAll || lastRenderedList != 0 || lastRenderedTag != -1 || lastRenderedSearch.Length != 0 ||
                !string.IsNullOrEmpty(Search(buildUi)))
                return;
            PieceTable table = Tool(buildUi);
            List<BuildUiPieceButton> live = ButtonsField?.GetValue(buildUi) as List<BuildUiPieceButton>;
            // A different tool since that render means the live buttons belong to another table.
            if (!table || table != lastRenderedTool || live == null || live.Count == 0) return;
            cachedAllTool = table;
            cachedAllFingerprint = Fingerprint(table);
            cachedAllButtons.AddRange(live);
            // Emptying the live list keeps the rebuild that follows from recycling these buttons.
            live.Clear();
            // Hide the cached buttons so the stand results render in their place.
            foreach (BuildUiPieceButton clone in cachedAllButtons)
                if (clone) clone.gameObject.SetActive(false);
            hasCachedAll = true;
        }

        private static bool RestoreShowAllWithoutRebuild(BuildUi buildUi)
        {
            // The cache is reused only for show-all with no search on the same tool, and only if
            // the fingerprint still matches, so changes to the available pieces force a normal
            // rebuild.
            if (!hasCachedAll || !ShowAllTag(buildUi) || Search(buildUi).Length != 0 ||
                Tool(buildUi) != cachedAllTool || Fingerprint(cachedAllTool) != cachedAllFingerprint)
                return false;
            List<BuildUiPieceButton> live = ButtonsField?.GetValue(buildUi) as List<BuildUiPieceButton>;
            Stack<BuildUiPieceButton> pool = NativePoolField?.GetValue(buildUi) as Stack<BuildUiPieceButton>;
            if (live == null || pool == null) return false;
            // Recycle the current live buttons and return the cached complete set.
            foreach (BuildUiPieceButton clone in live)
                if (clone)
                {
                    clone.gameObject.SetActive(false);
                    pool.Push(clone);
                }
            live.Clear();
            live.AddRange(cachedAllButtons);
            cachedAllButtons.Clear();
            cachedAllTool = null;
            hasCachedAll = false;
            foreach (BuildUiPieceButton clone in live)
                if (clone) clone.gameObject.SetActive(true);
            // Navigation links are rebuilt because the live button set has been swapped.
            ConfigureNavigationMethod?.Invoke(buildUi, null);
            return true;
        }

        private static int Tag(BuildUi buildUi) =>
            buildUi != null && TagField != null ? (int)TagField.GetValue(buildUi) : -1;
        /// <summary>
        /// True only on the hammer list when the current tag belongs to an item stand.
        /// </summary>
        private static bool StandTag(BuildUi buildUi) =>
            buildUi && TabField != null && (int)TabField.GetValue(buildUi) == (int)BuildUi.PieceList.Hammer &&
            ItemStandUsageTab.IsStandTagForAny(Tag(buildUi));
        private static bool ShowAllTag(BuildUi buildUi) =>
            buildUi && TabField != null && (int)TabField.GetValue(buildUi) == (int)BuildUi.PieceList.Hammer &&
            Tag(buildUi) == -1;
        private static PieceTable Tool(BuildUi buildUi) =>
            buildUi != null && ToolField != null ? ToolField.GetValue(buildUi) as PieceTable : null;
        private static string Search(BuildUi buildUi)
        {
            object field = buildUi && SearchField != null ? SearchField.GetValue(buildUi) : null;
            // Reads the search field's text property by reflection and trims it; a missing field
            // or null text gives an empty string.
            return ((field?.GetType().GetProperty("text")?.GetValue(field, null) as string) ?? "").Trim();
        }

        /// <summary>
        /// Rebinds to a new build UI or scroll rect, moving the scroll listener over and dropping
        /// layout changes and cached buttons tied to the old one.
        /// </summary>
        internal static void Attach(BuildUi buildUi)
        {
            if (!buildUi || ScrollField == null) return;
            ScrollRect next = ScrollField.GetValue(buildUi) as ScrollRect;
            if (!next || (ui == buildUi && scroll == next)) return;
            if (scroll) scroll.onValueChanged.RemoveListener(OnScroll);
            Restore();
            ReleaseShowAllCache();
            lastRenderedList = -1;
            lastRenderedTag = int.MinValue;
            lastRenderedTool = null;
            ui = buildUi;
            scroll = next;
            scroll.onValueChanged.AddListener(OnScroll);
        }

        /// <summary>
        /// A false return means the cached show-all set was put back and no native rebuild is
        /// needed.
        /// </summary>
        internal static bool BeforeNativeRebuild(BuildUi buildUi)
        {
            rebuilding = true;
            if (buildUi != ui) Attach(buildUi);
            bool stand = StandTag(buildUi);
            if (stand) SaveShowAllBeforeEnteringStands(buildUi);
            // The normal grid layout is restored first so the native rebuild lays its buttons out
            // normally.
            if (virtualMode) Restore();
            if (!stand)
            {
                if (RestoreShowAllWithoutRebuild(buildUi)) return false;
                ReleaseShowAllCache();
                return true;
            }
            lastSearch = Search(buildUi);
            // A different term (ignoring case) starts the stand view at the top; the same term
            // keeps the saved scroll.
            if (!string.Equals(lastSearch, savedStandSearch, StringComparison.OrdinalIgnoreCase))
            {
                savedStandSearch = lastSearch;
                savedStandScroll = 1f;
            }
            Plugin.Instance?.SetSearch(lastSearch);
            return true;
        }

        /// <summary>
        /// For non-stand tabs this records the rendered state that SaveShowAllBeforeEnteringStands
        /// checks next time.
        /// </summary>
        internal static void AfterNativeRebuild(BuildUi buildUi)
        {
            rebuilding = false;
            if (StandTag(buildUi)) Activate();
            else if (buildUi && TabField != null)
            {
                lastRenderedList = (int)TabField.GetValue(buildUi);
                lastRenderedTag = Tag(buildUi);
                lastRenderedTool = Tool(buildUi);
                lastRenderedSearch = Search(buildUi);
            }
        }

        /// <summary>
        /// Builds the slot pool from the rebuilt live list and switches the grid to manual
        /// placement.
        /// </summary>
        private static void Activate()
        {
            if (virtualMode || !ui || !scroll || Plugin.Instance == null || ContainerField == null || ButtonsField == null || ButtonPrefabField == null) return;
            content = ContainerField.GetValue(ui) as RectTransform;
            grid = content ? content.GetComponent<GridLayoutGroup>() : null;
            List<BuildUiPieceButton> live = ButtonsField.GetValue(ui) as List<BuildUiPieceButton>;
            GameObject prefab = ButtonPrefabField.GetValue(ui) as GameObject;
            if (!content || !grid || live == null || !prefab || ButtonPiece == null || ButtonIcon == null || ButtonOwner == null) return;

            float viewportW = scroll.viewport ? scroll.viewport.rect.width : content.rect.width;
            float viewportH = scroll.viewport ? scroll.viewport.rect.height : content.rect.height;
            colStep = Mathf.Max(1f, grid.cellSize.x + grid.spacing.x);
            rowStep = Mathf.Max(1f, grid.cellSize.y + grid.spacing.y);
            // Columns that fit with trailing spacing allowed, e.g. viewport 500, padding 10+10,
            // spacing 5, cell 70: colStep 75, (500-20+5)/75 gives 6.
            columns = Mathf.Max(1, Mathf.FloorToInt((viewportW - grid.padding.left - grid.padding.right + grid.spacing.x) / colStep));
            int rows = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(viewportH, grid.cellSize.y) / rowStep));
            // Two spare rows, one above and one below, cover partly visible rows; 4 visible rows
            // and 6 columns give 36 slots.
            capacity = (rows + 2) * columns;
            cachedRows = rows;
            cachedColumns = columns;
            // Capacities above 512 leave the menu in normal mode.
            if (capacity <= 0 || capacity > 512) return;
            Plugin.Instance.EnsureMenuPool(capacity);
            // Extra clones join the live list, so they are handled like the native buttons when
            // they are recycled.
            while (live.Count < capacity)
            {
                BuildUiPieceButton clone = UnityEngine.Object.Instantiate(prefab, content).GetComponent<BuildUiPieceButton>();
                if (!clone) return;
                live.Add(clone);
                clone.gameObject.SetActive(false);
            }
            buttons.Clear();
            boundIndex.Clear();
            for (int i = 0; i < capacity; i++)
            {
                buttons.Add(live[i]);
                boundIndex.Add(-1);
            }

            originalGridEnabled = grid.enabled;
            originalContentSize = content.sizeDelta;
            fitter = content.GetComponent<ContentSizeFitter>();
            originalFitterEnabled = fitter && fitter.enabled;
            if (fitter) fitter.enabled = false;
            // Both layout components stay off while slots are placed by hand, otherwise they would
            // override the positions set in Bind.
            grid.enabled = false;
            virtualMode = true;
            // Keeps OnScroll from treating the restored position as a user scroll.
            restoringStandScroll = true;
            try
            {
                // The height must be set before the saved position is applied, since the
                // normalized value is scaled by the content height.
                UpdateHeight();
                scroll.verticalNormalizedPosition = savedStandScroll;
            }
            finally
            {
                restoringStandScroll = false;
            }
            Bind(CurrentScrollRow());
        }

        /// <summary>
        /// Height fits every match, not just bound slots: 50 matches over 6 columns give 9 rows, so
        /// padding 20 + 9*75 - 5 = 690, at least the viewport height.
        /// </summary>
        private static void UpdateHeight()
        {
            if (!content || !grid || !scroll || Plugin.Instance == null) return;
            int rows = Mathf.CeilToInt((float)Plugin.Instance.MatchCount / columns);
            totalHeight = grid.padding.top + grid.padding.bottom +
                (rows > 0 ? rows * rowStep - grid.spacing.y : 0f);
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                Mathf.Max(totalHeight, scroll.viewport ? scroll.viewport.rect.height : grid.cellSize.y));
        }

        /// <summary>
        /// Slots form a ring, index % capacity, so on scrolling one row only the newly exposed row
        /// gets a different index and is rebound.
        /// </summary>
        private static void Bind(int scrollRow)
        {
            if (!virtualMode || binding || Plugin.Instance == null) return;
            // Starting one row above the visible top uses the spare row; e.g. row 3 with 6 columns
            // starts at index 12.
            int start = Mathf.Max(0, scrollRow - 1) * columns;
            binding = true;
            try
            {
                for (int index = start; index < start + capacity; index++)
                {
                    // e.g. capacity 36, index 40 lands in slot 4, the slot index 4 used before.
                    int slot = index % capacity;
                    BuildUiPieceButton button = buttons[slot];
                    if (!button) continue;
                    if (index >= Plugin.Instance.MatchCount)
                    {
                        if (button.gameObject.activeSelf) button.gameObject.SetActive(false);
                        boundIndex[slot] = -1;
                        continue;
                    }
                    // Binding runs only when the slot's index changed, so steady scrolling just
                    // re-enables buttons.
                    if (boundIndex[slot] != index)
                    {
                        Piece piece = Plugin.Instance.BindVisibleSlot(slot, index);
                        if (!piece)
                        {
                            button.gameObject.SetActive(false);
                            boundIndex[slot] = -1;
                            continue;
                        }
                        ButtonPiece.SetValue(button, piece, null);
                        ButtonOwner.SetValue(button, ui);
                        if (ButtonIcon.GetValue(button) is Image icon && icon) { icon.sprite = piece.m_icon; icon.color = Color.white; }
                        if (ButtonUpgrade?.GetValue(button) is Image arrow && arrow) arrow.gameObject.SetActive(false);
                        if (ButtonFavorite?.GetValue(button) is Image star && star) star.gameObject.SetActive(false);
                        OrientationBadge.Apply(button, piece);
                        if (button.transform is RectTransform rt && rt)
                        {
                            // Top-left anchor and pivot make the position a plain offset from the
                            // content's top-left corner.
                            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                            rt.pivot = new Vector2(0f, 1f);
                            rt.sizeDelta = grid.cellSize;
                            rt.anchoredPosition = new Vector2(
                                grid.padding.left + (index % columns) * colStep,
                                -grid.padding.top - (index / columns) * rowStep);
                        }
                        boundIndex[slot] = index;
                    }
                    if (!button.gameObject.activeSelf) button.gameObject.SetActive(true);
                }
            }
            finally { binding = false; }
        }

        /// <summary>
        /// Rows scrolled past the top; e.g. content 690, viewport 300, position 0.5 give 195 units,
        /// and with rowStep 75 that is row 2.
        /// </summary>
        private static int CurrentScrollRow()
        {
            float viewportH = scroll.viewport ? scroll.viewport.rect.height : 0f;
            float travel = Mathf.Max(0f, (content.rect.height - viewportH) * (1f - scroll.verticalNormalizedPosition));
            return Mathf.FloorToInt(travel / rowStep);
        }

        private static void OnScroll(Vector2 value)
        {
            // Only real user scrolling on a stand tag is saved and rebound.
            if (!virtualMode || rebuilding || binding || restoringStandScroll || !ui || !scroll || !StandTag(ui)) return;
            savedStandScroll = Mathf.Clamp01(scroll.verticalNormalizedPosition);
            Bind(CurrentScrollRow());
        }

        /// <summary>
        /// Slot buttons stay in the live list; only the layout state and slot bookkeeping are
        /// dropped.
        /// </summary>
        private static void Restore()
        {
            if (!virtualMode) return;
            virtualMode = false;
            if (content) content.sizeDelta = originalContentSize;
            if (grid) grid.enabled = originalGridEnabled;
            if (fitter) fitter.enabled = originalFitterEnabled;
            buttons.Clear();
            boundIndex.Clear();
        }

        internal static void Tick()
        {
            // Leaves virtual mode as soon as the tab or tag is no longer a stand tag.
            if (virtualMode && ui && !StandTag(ui)) Restore();
            if (!virtualMode || !ui || !scroll || rebuilding) return;
            // A resolution change alters the viewport; refresh when the visible
            // grid size differs from the one the pool was built for.
            float viewportW = scroll.viewport ? scroll.viewport.rect.width : content.rect.width;
            float viewportH = scroll.viewport ? scroll.viewport.rect.height : content.rect.height;
            int nextColumns = Mathf.Max(1, Mathf.FloorToInt((viewportW - grid.padding.left - grid.padding.right + grid.spacing.x) / colStep));
            int nextRows = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(viewportH, grid.cellSize.y) / rowStep));
            // A changed grid shape asks for a full native refresh, which rebuilds the pool through
            // the rebuild hooks.
            if (nextColumns != cachedColumns || nextRows != cachedRows) RefreshMethod?.Invoke(ui, null);
        }

        /// <summary>
        /// Returns true to let the normal search handling go ahead for non-stand views, and false
        /// when this class handled or ignored the change.
        /// </summary>
        internal static bool SearchChanged(BuildUi buildUi, string term)
        {
            if (!buildUi || binding || !StandTag(buildUi)) return true;
            if (rebuilding) return false;
            term = (term ?? "").Trim();
            // An unchanged term, ignoring case, is treated as no change.
            if (string.Equals(term, lastSearch, StringComparison.OrdinalIgnoreCase)) return false;
            lastSearch = term;
            savedStandSearch = term;
            savedStandScroll = 1f;
            Plugin.Instance?.SetSearch(term);
            if (virtualMode)
            {
                restoringStandScroll = true;
                try
                {
                    UpdateHeight();
                    // Clearing every bound index forces each slot to rebind, since the same
                    // indexes now point at different matches.
                    for (int i = 0; i < boundIndex.Count; i++) boundIndex[i] = -1;
                    scroll.verticalNormalizedPosition = 1f;
                }
                finally { restoringStandScroll = false; }
                Bind(0);
            }
            else RefreshMethod?.Invoke(buildUi, null);
            return false;
        }

        /// Vanilla fills `results`. This removes proxy pieces, then appends
        /// ByUsagePieceList choices through AppendChoices.
        internal static void Filter(ByUsagePieceList usage, PieceTable table, int tagId, IList<Piece> results)
        {
            // Walking backwards keeps RemoveAt from skipping the element after each removed one.
            if (results == null) return;
            for (int i = results.Count - 1; i >= 0; i--)
            {
                Piece piece = results[i];
                // Pieces whose object name starts with the plugin's prefix are removed so only the
                // appended choices remain.
                if (piece && piece.gameObject.name.StartsWith(Plugin.PiecePrefix, StringComparison.Ordinal))
                    results.RemoveAt(i);
            }
            // While the SeneaL menu collects or counts, it gets every choice instead of the tab's.
            if (CompatibilityManager.TryAppendExternalChoices(table, tagId, usage, results)) return;
            Plugin.Instance?.AppendChoices(table, tagId, usage, results);
        }
    }
}

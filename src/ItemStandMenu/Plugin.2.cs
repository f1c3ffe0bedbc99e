using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Managers; using Jotunn.Utils;

namespace ItemStandMenu
{
    /// <summary>
    /// Adds every item that can be attached to an item stand as a display-only choice in the
    /// Hammer build menu.  One proxy piece exists per stand orientation, and a small pool of
    /// menu pieces is rebound to the current search matches.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "belbevan.itemstandmenu";
        public const string PluginName = "LorraRa";
        public const string PluginVersion = "1.0.0";
        internal const string PiecePrefix = "ItemStandMenu_Proxy";

        internal static Plugin Instance { get; private set; }

        private Harmony harmony;
        private readonly List<Entry> catalogue = new List<Entry>();
        private readonly List<Entry> matches = new List<Entry>();
        private readonly List<Piece> menuPool = new List<Piece>();
        private PieceTable table;
        private Piece horizontal;
        private Piece vertical;
        private int shown;
        private int windowStart;
        private int lastDatabaseCount = -1;
        private bool building;
        private Piece selectedDisplayPiece;
        private Piece selectedPlacementProxy;
        private string search = string.Empty;
        internal const int BatchSize = 1;

        /// <summary>
        /// Installs the two stand proxies in the Hammer table and builds the item catalogue.
        /// The catalogue is rebuilt only when the item database size has changed.
        /// </summary>
        private void Register()
        {
            // The building flag stops nested calls while a build is in progress. Both subscribed
            // events call this method. lastDatabaseCount starts at -1, so the first call never
            // skips.
            if (!ObjectDB.instance || building) return;
            if (HasCatalogue && lastDatabaseCount == ObjectDB.instance.m_items.Count) return;
            PieceTable hammerTable = PieceManager.Instance.GetPieceTable("Hammer");
            GameObject horizontalPrefab = PrefabManager.Instance.GetPrefab("itemstandh");
            GameObject verticalPrefab = PrefabManager.Instance.GetPrefab("itemstand");
            if (!hammerTable || !horizontalPrefab || !verticalPrefab) return;
            building = true;
            try
            {
                // A new Hammer table instance means the old proxies belong to a stale table. They
                // are removed and destroyed so fresh ones get created below. With the same table,
                // the existing proxies are reused.
                if (table && table != hammerTable)
                {
                    if (horizontal) { table.m_pieces.Remove(horizontal.gameObject); UnityEngine.Object.Destroy(horizontal.gameObject); }
                    if (vertical) { table.m_pieces.Remove(vertical.gameObject); UnityEngine.Object.Destroy(vertical.gameObject); }
                    horizontal = null; vertical = null;
                }
                table = hammerTable;
                Piece.PieceCategory category = PieceManager.Instance.AddPieceCategory("Item Stands");
                if (!horizontal) horizontal = CreateProxy(horizontalPrefab, true, category);
                if (!vertical) vertical = CreateProxy(verticalPrefab, false, category);
                // Returning here still runs finally. lastDatabaseCount is not updated, so the next
                // event tries again.
                if (!horizontal || !vertical) return;
                // Both proxies are disabled objects registered in the Hammer table.
                if (!table.m_pieces.Contains(horizontal.gameObject)) table.m_pieces.Add(horizontal.gameObject);
                if (!table.m_pieces.Contains(vertical.gameObject)) table.m_pieces.Add(vertical.gameObject);

                // Union the item database with all loaded item prefabs and keep one
                // instance for each real prefab name.
                var seenItems = new Dictionary<string, GameObject>(StringComparer.Ordinal);
                foreach (GameObject candidate in ObjectDB.instance.m_items)
                    if (candidate && candidate.GetComponent<ItemDrop>() && !candidate.name.EndsWith("(Clone)", StringComparison.Ordinal))
                        seenItems[candidate.name] = candidate;
                // FindObjectsOfTypeAll also returns inactive and non-scene objects. Names already
                // taken from the database are kept, and others are added only when PrefabManager
                // resolves them to a prefab with an ItemDrop.
                foreach (ItemDrop loaded in Resources.FindObjectsOfTypeAll<ItemDrop>())
                {
                    if (!loaded || !loaded.gameObject || loaded.gameObject.name.EndsWith("(Clone)", StringComparison.Ordinal)) continue;
                    string prefabName = loaded.gameObject.name;
                    if (seenItems.ContainsKey(prefabName)) continue;
                    GameObject source = PrefabManager.Instance.GetPrefab(prefabName);
                    if (source && source.GetComponent<ItemDrop>()) seenItems[prefabName] = source;
                }

                // Source mod is optional searchable metadata.
                Dictionary<string, string> modOrigins = SearchIndex.GetModOrigins();
                List<string> names = new List<string>(seenItems.Keys);
                // The ordinal dictionary keeps "Axe" and "axe" as separate keys. This sort is
                // case-insensitive, so the menu is alphabetical, and each item gives a horizontal
                // entry directly followed by a vertical one.
                names.Sort(StringComparer.OrdinalIgnoreCase);
                catalogue.Clear();
                foreach (string name in names)
                {
                    ItemDrop source = seenItems[name].GetComponent<ItemDrop>();
                    // Items without a stand model or an icon get no entries at all.
                    if (!source || source.m_itemData == null || !Attachment.HasModel(seenItems[name])) continue;
                    Sprite icon = source.m_itemData.GetIcon();
                    if (!icon) continue;
                    string displayName = source.m_itemData.m_shared?.m_name;
                    // Falls back to the prefab name when there is no display name or the
                    // translation comes back empty.
                    string label = string.IsNullOrEmpty(displayName) ? name : LocalizationManager.Instance.TryTranslate(displayName);
                    if (string.IsNullOrEmpty(label)) label = name;
                    string baseDescription = source.m_itemData.m_shared?.m_description ?? string.Empty;
                    modOrigins.TryGetValue(name, out string modName);
                    AddEntry(name, label, icon, baseDescription, source, true,
                        SearchIndex.Build(label, name, modName, source, true));
                    AddEntry(name, label, icon, baseDescription, source, false,
                        SearchIndex.Build(label, name, modName, source, false));
                }
                RebuildMatches();
                SetLoadedCount(BatchSize);
                lastDatabaseCount = ObjectDB.instance.m_items.Count;
            }
            finally { building = false; }
        }
        /// <summary>
        /// description and requirement list are immutable catalogue data — compute them
        /// once at registration, not per hover/refresh.
        /// </summary>
        private void AddEntry(string name, string label, Sprite icon, string description,
            ItemDrop attachment, bool horizontalSide, SearchIndex.Record searchable)
        {
            // The cost is the real stand's own requirements plus one of the attached item, which
            // is marked not recoverable. If the stand has two requirements, the array has three
            // and the item is at index 2. The proxies must exist already. Without a stand piece,
            // only the item is listed.
            Piece.Requirement[] baseResources = StandPieceFor(horizontalSide)?.m_resources ?? Array.Empty<Piece.Requirement>();
            Piece.Requirement[] requirements = new Piece.Requirement[baseResources.Length + 1];
            Array.Copy(baseResources, requirements, baseResources.Length);
            requirements[baseResources.Length] = new Piece.Requirement { m_resItem = attachment, m_amount = 1, m_recover = false };
            catalogue.Add(new Entry
            {
                ItemName = name,
                Label = label,
                Icon = icon,
                Horizontal = horizontalSide,
                Description = description,
                DisplayRequirements = requirements,
                SearchKey = searchable
            });
        }

        private void RebuildMatches()
        {
            matches.Clear();
            string[] terms = SearchIndex.Terms(search);
            // An empty or whitespace-only search lists the whole catalogue.
            if (terms.Length == 0)
            {
                matches.AddRange(catalogue);
                return;
            }
            var ranked = new List<KeyValuePair<Entry, int>>();
            foreach (Entry entry in catalogue)
            {
                int score = SearchIndex.Score(entry.SearchKey, terms);
                if (score >= 0) ranked.Add(new KeyValuePair<Entry, int>(entry, score));
            }
            // OrderByDescending is a stable sort, so entries with equal scores keep their
            // catalogue order, which is alphabetical with horizontal first.
            foreach (var pair in ranked.OrderByDescending(pair => pair.Value))
                matches.Add(pair.Key);
        }

        internal bool SetSearch(string value)
        {
            value = (value ?? string.Empty).Trim();
            // A change of case alone returns false and keeps the current matches, since terms are
            // lowercased anyway.
            if (string.Equals(search, value, StringComparison.OrdinalIgnoreCase)) return false;
            search = value;
            RebuildMatches();
            SetLoadedCount(BatchSize);
            return true;
        }

        internal void EnsureMenuPool(int count)
        {
            // The pool only grows. Objects stay inactive and survive scene loads, and they are
            // destroyed in OnDestroy.
            while (menuPool.Count < count)
            {
                GameObject menuObject = new GameObject("ItemStand_MenuIcon");
                menuObject.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(menuObject);
                Piece choice = menuObject.AddComponent<Piece>();
                menuObject.AddComponent<MenuChoice>();
                menuPool.Add(choice);
            }
        }

        internal Piece BindVisibleSlot(int slot, int absolute)
        {
            // An out-of-range slot or index returns null and leaves the pool untouched.
            if (slot < 0 || absolute < 0 || absolute >= matches.Count) return null;
            EnsureMenuPool(slot + 1);
            Entry entry = matches[absolute];
            Piece choice = menuPool[slot];
            // Each item appears twice, so the orientation in the name tells the two choices apart.
            choice.m_name = entry.Label + (entry.Horizontal ? " (Horizontal)" : " (Vertical)");
            choice.m_description = entry.Description;
            choice.m_icon = entry.Icon;
            choice.m_resources = entry.DisplayRequirements;
            choice.m_usage = Piece.UsageTagFlags.ItemStand;
            // Workbench rules must follow the selected attachment's orientation.
            choice.m_craftingStation = StandPieceFor(entry.Horizontal)?.m_craftingStation;
            MenuChoice marker = choice.GetComponent<MenuChoice>();
            marker.ItemName = entry.ItemName;
            marker.Horizontal = entry.Horizontal;
            return choice;
        }

        private void SetLoadedCount(int requested)
        {
            EnsureMenuPool(BatchSize);
            // With BatchSize 1, at most one choice is bound and shown. No matches means nothing is
            // bound and the tab stays empty. The requested argument does not affect the result.
            shown = Mathf.Min(BatchSize, matches.Count);
            windowStart = 0;
            if (shown != 0) BindVisibleSlot(0, 0);
        }

        internal void AppendChoices(PieceTable source, int tagId, ByUsagePieceList usageList, IList<Piece> pieces)
        {
            // Usage-tag ids are not stable across tabs, so append only when the
            // active tab is the item stand category of the catalogue table.
            if (source != table || !horizontal || !vertical) return;
            if (!ItemStandUsageTab.IsStandTag(usageList, tagId)) return;
            // If neither proxy is available in the table, the tab gets no catalogue choices at
            // all.
            if (!source.m_availablePieces.Contains(horizontal) && !source.m_availablePieces.Contains(vertical))
                return;
            for (int i = 0; i < shown; i++) pieces.Add(menuPool[i]);
        }

        internal bool TryGetSelectedDisplayPiece(Piece requested, out Piece display)
        {
            display = null;
            // The display piece only stands in when the panel asks about the proxy that
            // SelectChoice most recently set.
            if (!requested || requested != selectedPlacementProxy || !selectedDisplayPiece) return false;
            display = selectedDisplayPiece;
            return true;
        }

        private void Update()
        {
            ProgressiveBuildMenu.Tick();
        }

        /// <summary>
        /// This is the original stand prefab's Piece, not the proxy's. It is null until both
        /// proxies exist.
        /// </summary>
        internal Piece StandPieceFor(bool h) => h ? horizontal?.GetComponent<ShortcutPiece>()?.StandPiece :
            vertical?.GetComponent<ShortcutPiece>()?.StandPiece;

        internal int MatchCount => matches.Count;
        internal int LoadedCount => shown;
        internal Piece VisiblePiece(int index) { return index >= 0 && index < shown ? menuPool[index] : null; }
        internal int WindowStart => windowStart;
        /// <summary>
        /// An empty catalogue counts as not built, so Register rebuilds even if the database count
        /// has not changed.
        /// </summary>
        internal bool HasCatalogue => table && horizontal && vertical && catalogue.Count != 0;
        internal bool IsCatalogueTable(PieceTable candidate) { return HasCatalogue && candidate == table; }

        private void Awake()
        {
            Instance = this;
            ModQuery.Enable();
            harmony = new Harmony(PluginGuid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            SmoothBrainSailing.TryInstall(harmony);
            PieceManager.OnPiecesRegistered += Register;
            ItemManager.OnItemsRegisteredFejd += Register;
        }

        private void OnDestroy()
        {
            PieceManager.OnPiecesRegistered -= Register;
            ItemManager.OnItemsRegisteredFejd -= Register;
            harmony?.UnpatchSelf();
            if (table)
            {
                // The proxies are taken out of the table before they are destroyed, so the table
                // does not keep destroyed references.
                if (horizontal) table.m_pieces.Remove(horizontal.gameObject);
                if (vertical) table.m_pieces.Remove(vertical.gameObject);
            }
            if (selectedDisplayPiece) UnityEngine.Object.Destroy(selectedDisplayPiece.gameObject);
            selectedDisplayPiece = selectedPlacementProxy = null;
            foreach (Piece choice in menuPool) if (choice) UnityEngine.Object.Destroy(choice.gameObject);
            if (horizontal) UnityEngine.Object.Destroy(horizontal.gameObject);
            if (vertical) UnityEngine.Object.Destroy(vertical.gameObject);
            Instance = null;
        }

        private static Piece CreateProxy(GameObject original, bool isHorizontal,
            Piece.PieceCategory category)
        {
            // Instantiate the stand without initializing its network view.
            bool priorInitBlock = ZNetView.m_forceDisableInit;
            GameObject proxyObject;
            try
            {
                SmoothBrainSailing.CreatingProxy = true;
                ZNetView.m_forceDisableInit = true;
                proxyObject = UnityEngine.Object.Instantiate(original);
            }
            finally
            {
                ZNetView.m_forceDisableInit = priorInitBlock;
                SmoothBrainSailing.CreatingProxy = false;
            }
            if (!proxyObject) return null;
            proxyObject.name = PiecePrefix + (isHorizontal ? "Horizontal" : "Vertical");
            // Placed far below the world and deactivated, so the proxy is never active in the
            // scene.
            proxyObject.transform.position = new Vector3(0f, -10000f, 0f);
            proxyObject.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(proxyObject);

            Piece proxy = proxyObject.GetComponent<Piece>();
            // A prefab without a Piece cannot serve as a proxy, so the copy is destroyed.
            if (!proxy) { UnityEngine.Object.Destroy(proxyObject); return null; }
            proxy.m_name = isHorizontal ? "Item Stand (Horizontal)" : "Item Stand (Vertical)";
            proxy.m_description = "Place a normal item stand with the selected item attached.";
            proxy.m_category = category;
            proxy.m_usage = Piece.UsageTagFlags.ItemStand;
            ShortcutPiece shortcut = proxyObject.AddComponent<ShortcutPiece>();
            shortcut.StandPrefabName = original.name;
            // Costs and crafting-station rules come from the real stand prefab through this
            // reference.
            shortcut.StandPiece = original.GetComponent<Piece>();
            if (isHorizontal) PlacementGhost.AddDirectionArrow(proxyObject);
            return proxy;
        }

        internal bool SelectChoice(Player player, MenuChoice choice)
        {
            if (!player || !choice) return false;
            Piece stand = choice.Horizontal ? horizontal : vertical;
            if (!stand || !table || !table.IsPieceAvailable(stand)) return false;

            Piece prior = player.GetSelectedPiece();
            // There is one proxy per orientation shared by every item, so the item chosen most
            // recently decides what gets attached. It is set before SetSelectedPiece so the new
            // ghost already sees it.
            stand.GetComponent<ShortcutPiece>().ItemPrefabName = choice.ItemName;
            if (!player.SetSelectedPiece(stand)) return false;
            selectedPlacementProxy = stand;

            // Re-selecting the current proxy still needs a fresh placement ghost
            // for the new attachment, and the detail panel needs a display-only piece.
            if (!selectedDisplayPiece)
            {
                GameObject display = new GameObject("ItemStand_SelectedDisplay");
                display.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(display);
                selectedDisplayPiece = display.AddComponent<Piece>();
            }
            // Copies values rather than keeping the pool piece, because that slot is rebound
            // whenever the search or window changes.
            Piece source = choice.GetComponent<Piece>();
            selectedDisplayPiece.m_name = source.m_name;
            selectedDisplayPiece.m_description = source.m_description;
            selectedDisplayPiece.m_icon = source.m_icon;
            selectedDisplayPiece.m_resources = source.m_resources;
            selectedDisplayPiece.m_usage = source.m_usage;
            selectedDisplayPiece.m_craftingStation = source.m_craftingStation;
            // Re-selecting the proxy that was already selected still needs a new ghost for the new
            // attachment. The private method is looked up by name each time, and if it is not
            // found the ghost is simply not rebuilt.
            if (prior == stand) AccessTools.Method(typeof(Player), "SetupPlacementGhost")?.Invoke(player, null);
            return true;
        }
        internal sealed class Entry
        {
            internal string ItemName;
            internal string Label;
            internal Sprite Icon;
            internal bool Horizontal;
            internal SearchIndex.Record SearchKey;
            internal string Description;
            internal Piece.Requirement[] DisplayRequirements;
        }
    }

    // ================ Build menu integration ================

    [HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.UpdateAvailableTags))]
    [HarmonyPriority(Priority.Last)]
    internal static class StandTabAvailability
    {
        private static void Postfix(ByUsagePieceList __instance, PieceTable pieceTable)
        {
            ItemStandUsageTab.Updated(__instance, pieceTable);
        }
    }

    [HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.GetAvailablePiecesWithTag))]
    [HarmonyPriority(Priority.Last)]
    internal static class BuildMenuFilter
    {
        private static void Postfix(ByUsagePieceList __instance, int tagId,
            PieceTable pieceTable, IList<Piece> resultOut)
        {
            ProgressiveBuildMenu.Filter(__instance, pieceTable, tagId, resultOut);
        }
    }

    [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.OpenBuildMenu))]
    internal static class BuildMenuScrollSetup
    {
        private static void Postfix(BuildUi __instance) => ProgressiveBuildMenu.Attach(__instance);
    }

    [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.UpdateSearch))]
    internal static class BuildMenuSearchRefresh
    {
        private static bool Prefix(BuildUi __instance, string term)
        {
            // Returning false skips the game's own search handling.
            return ProgressiveBuildMenu.SearchChanged(__instance, term);
        }
    }

    [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.UpdatePieceButtons))]
    internal static class BuildButtonVirtualization
    {
        private static bool Prefix(BuildUi __instance) => ProgressiveBuildMenu.BeforeNativeRebuild(__instance);
        private static void Postfix(BuildUi __instance) => ProgressiveBuildMenu.AfterNativeRebuild(__instance);
    }

    [HarmonyPatch(typeof(ByMaterialPieceList), nameof(ByMaterialPieceList.GetAvailablePiecesWithTag))]
    internal static class MaterialsFilter
    {
        private static void Postfix(IList<Piece> resultOut)
        {
            // Keep the stand proxies out of the material lists.
            for (int i = resultOut.Count - 1; i >= 0; --i)
                if (resultOut[i] && resultOut[i].gameObject.name.StartsWith(Plugin.PiecePrefix, StringComparison.Ordinal))
                    resultOut.RemoveAt(i);
        }
    }

    [HarmonyPatch(typeof(BuildUi), "OnSelectPiece")]
    internal static class ChoiceSelection
    {
        /// <summary>
        /// Pool pieces are never passed on to the game's own selection. This returns false even
        /// when selecting fails, and pieces without MenuChoice go through unchanged.
        /// </summary>
        private static bool Prefix(Piece piece)
        {
            MenuChoice choice = piece ? piece.GetComponent<MenuChoice>() : null;
            if (!choice) return true;
            Player player = Player.m_localPlayer;
            if (Plugin.Instance == null || !Plugin.Instance.SelectChoice(player, choice))
            {
                UnityEngine.Debug.LogWarning("[LorraRa] Could not select " + choice.ItemName + " from the Hammer menu.");
                return false;
            }
            // On touch, the first tap only selects and the menu stays open. A double tap, or any
            // non-touch input, closes it.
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
            // This only raises false to true, and only for menu choices, so they can be hovered
            // and picked even if the player lacks the materials. Other pieces are not affected.
            if (!__result && piece && piece.GetComponent<MenuChoice>() && Plugin.Instance != null)
                __result = true;
        }
    }

    [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
    internal static class CatalogueDetailPanel
    {
        private static void Prefix(ref Piece piece)
        {
            if (Plugin.Instance != null && Plugin.Instance.TryGetSelectedDisplayPiece(piece, out Piece display))
                piece = display;
        }
    }

    internal static class ItemStandUsageTab
    {
        private const string CategoryToken = "$jotunn_cat_item_stands";
        private static readonly Dictionary<ByUsagePieceList, int> TagIds = new Dictionary<ByUsagePieceList, int>();

        internal static void Updated(ByUsagePieceList usage, PieceTable table)
        {
            if (usage == null) return;
            // The old id is dropped first, so a list showing any table other than the catalogue
            // table keeps no stale tag.
            TagIds.Remove(usage);
            if (Plugin.Instance == null || !Plugin.Instance.IsCatalogueTable(table)) return;
            for (int i = 0; i < usage.TagCount; ++i)
            {
                // Display names are literal Jotunn/Vanilla localization keys.
                if (usage.GetTagDisplayName(i) == CategoryToken)
                {
                    // The first tab whose display name equals the category key wins.
                    TagIds[usage] = usage.GetTagIdByIndex(i);
                    return;
                }
            }
        }
        internal static bool IsStandTagForAny(int tagId) {
            foreach (KeyValuePair<ByUsagePieceList, int> entry in TagIds)
                if (entry.Key != null && entry.Value == tagId) return true;
            return false;
        }

        internal static bool IsStandTag(ByUsagePieceList usage, int tagId)
        {
            return usage != null && TagIds.TryGetValue(usage, out int id) && id == tagId;
        }
    }

    /// <summary>
    /// Metadata-only catalogue search.
    /// </summary>
    internal static class SearchIndex
    {
        internal static Dictionary<string, string> GetModOrigins()
        {
            var origins = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (IModPrefab entry in ModQuery.GetPrefabs())
            {
                // When several mods report the same prefab name, the last one reported is kept.
                if (entry?.Prefab == null || entry.SourceMod == null) continue;
                string prefabName = entry.Prefab.name;
                string mod = entry.SourceMod.Name;
                if (!string.IsNullOrEmpty(prefabName) && !string.IsNullOrEmpty(mod))
                    origins[prefabName] = mod;
            }
            return origins;
        }

        internal static Record Build(string label, string prefab, string mod,
            ItemDrop item, bool horizontal)
        {
            var fields = new List<string>();
            ItemDrop.ItemData.SharedData shared = item.m_itemData?.m_shared;
            if (shared != null)
            {
                string type = shared.m_itemType.ToString();
                fields.Add(type);
                // Any type containing "Weapon", plus Bow and Attach_Atgeir, gets the weapon words
                // and its skill name, so a search like "weapon" or "swords" can find it.
                if (type.Contains("Weapon") || type == "Bow" || type == "Attach_Atgeir")
                {
                    fields.Add("weapon weapons");
                    string skill = shared.m_skillType.ToString();
                    if (skill != "None") fields.Add(skill);
                }
                if (type == "Helmet" || type == "Chest" || type == "Legs" ||
                    type == "Hands" || type == "Shoulder") fields.Add("armor armour equipment");
                if (type == "Material") fields.Add("material materials");
                if (type == "Consumable") fields.Add("consumable consumables food");
            }
            return new Record
            {
                Name = Normalize(label),
                Prefab = Normalize(prefab),
                Mod = Normalize(mod),
                Category = Normalize(string.Join(" ", fields.ToArray())),
                Orientation = horizontal ? "horizontal" : "vertical"
            };
        }

        internal static string[] Terms(string query)
        {
            // Splits on whitespace only. A term made only of "_" or "-" is emptied by Normalize
            // and skipped in Score, so it does not reject records.
            return (query ?? string.Empty).ToLowerInvariant().Split(
                new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal static int Score(Record record, string[] terms)
        {
            if (record == null) return -1;
            // With no terms, every record scores 0, which counts as a match.
            if (terms.Length == 0) return 0;
            int total = 0;
            for (int i = 0; i < terms.Length; ++i)
            {
                string key = Normalize(terms[i]);
                if (key.Length == 0) continue;
                int best = -1;
                // Every term has to hit some field or the whole record scores -1. The name checks
                // are else-if, so an exact name wins over a prefix match. For "iron horiz" against
                // Name "ironsword", Orientation "horizontal": 75 + 10 = 85.
                if (record.Name == key) best = 100;
                else if (record.Name.StartsWith(key, StringComparison.Ordinal)) best = 75;
                else if (record.Name.Contains(key)) best = 60;
                if (record.Prefab == key) best = Math.Max(best, 55);
                else if (record.Prefab.Contains(key)) best = Math.Max(best, 40);
                if (record.Category.Contains(key)) best = Math.Max(best, 30);
                if (record.Mod.Contains(key)) best = Math.Max(best, 25);
                if (record.Orientation.Contains(key)) best = Math.Max(best, 10);
                if (best < 0) return -1;
                total += best;
            }
            return total;
        }

        private static string Normalize(string text)
        {
            // "Iron Sword", "iron_sword" and "Iron-Sword" all become "ironsword", so labels,
            // prefab names and typed terms compare the same way.
            return (text ?? string.Empty).ToLowerInvariant()
                .Replace("_", "").Replace("-", "").Replace(" ", "");
        }
        internal sealed class Record
        {
            internal string Name;
            internal string Prefab;
            internal string Mod;
            internal string Category;
            internal string Orientation;
        }
    }
    /// <summary>
    /// Resolves the attachment prefab through the vanilla item stand lookup and, when it
    /// finds nothing, through the optional ItemStandAllItems provider if that is installed.
    /// </summary>
    internal static class Attachment
    {
        /// <summary>
        /// Resolved once when the type is initialized. It stays null when the provider type is not
        /// loaded, and then only the vanilla lookup is used.
        /// </summary>
        private static readonly System.Reflection.MethodInfo ExternalGetAttach =
            AccessTools.Method(AccessTools.TypeByName("ItemStandAllItems.Attacher"),
                "GetAttach", new[] { typeof(GameObject) });
        private static bool providerWarningLogged;
        private static bool modelWarningLogged;
        internal static GameObject GetPrefab(GameObject item)
        {
            if (!item) return null;
            // The optional provider is asked only when the vanilla lookup finds
            // nothing; its failures are treated as no attachment data.
            GameObject vanilla = ItemStand.GetAttachPrefab(item);
            if (vanilla || ExternalGetAttach == null) return vanilla;
            try { return ExternalGetAttach.Invoke(null, new object[] { item }) as GameObject; }
            catch (Exception error)
            {
                // Each kind of warning is logged at most once per session, so a provider that
                // fails for every item does not flood the log.
                if (!providerWarningLogged) {
                    providerWarningLogged = true;
                    UnityEngine.Debug.LogWarning("[LorraRa] Attachment provider failed: " + error.GetBaseException().Message);
                }
                return null;
            }
        }
        internal static bool HasModel(GameObject item) {
            try {
                GameObject data = GetPrefab(item);
                if (!data) return false;
                GameObject model = ItemStand.GetAttachGameObject(data);
            // Needs at least one Renderer, inactive children included, so attachments with nothing
            // visible are left out of the catalogue.
            return model && model.GetComponentInChildren<Renderer>(true) != null;
            } catch (Exception error) {
                if (!modelWarningLogged) {
                    modelWarningLogged = true;
                    UnityEngine.Debug.LogWarning("[LorraRa] Attachment model inspection failed: " + error.GetBaseException().Message);
                }
                return false;
            }
        }
    }

}

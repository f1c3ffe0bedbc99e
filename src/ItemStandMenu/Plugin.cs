/*
 * Builds a searchable catalogue of droppable items and adds it to a custom Hammer category. There
 * are two hidden cloned item stands, one horizontal and one vertical, and pooled menu pieces
 * carrying a MenuChoice show the matches. Register runs on the piece and item registration events
 * and rebuilds only when the ObjectDB instance or its item count changes. SetSearch filters the
 * catalogue into matches, which AppendChoices feeds to the build menu. SelectChoice stores the
 * chosen item on the proxy and mirrors the slot's metadata into a display piece. Missing icons are
 * rendered and cached, and OrientationBadge marks buttons H or V.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace ItemStandMenu
{
    /// <summary>
    /// Plugin singleton. Awake publishes Instance and hooks Register, and the menu members depend
    /// on Register having set table and both proxies, which HasCatalogue checks.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("seneaL.valheim.ui", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "belbevan.itemstandmenu";
        public const string PluginName = "LorraRa";
        public const string PluginVersion = "1.1.4";
        internal const string PiecePrefix = "ItemStandMenu_Proxy";
        /// <summary>
        /// Maximum number of loaded menu slots. SetLoadedCount caps shown at this value and at the
        /// match count, so shown is 1 when any match exists and 0 otherwise.
        /// </summary>
        internal const int BatchSize = 1;
        private Harmony harmony;
        private PieceTable table;
        private Piece horizontal;
        private Piece vertical;
        /// <summary>
        /// Holds one dedicated piece per catalogue entry for AppendSeneaLChoices, kept apart from
        /// menuPool so that rebinding visible slots never changes these pieces.
        /// </summary>
        private readonly List<Piece> seneaLChoices = new List<Piece>();
        /// <summary>
        /// Maps item name to its rendered icon, compared ordinally. A stored null records a failed
        /// or empty render, so that item is not rendered again until ClearGeneratedIcons runs.
        /// </summary>
        private readonly Dictionary<string, Sprite> generatedIcons = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        /// <summary>
        /// catalogue holds two entries per item in sorted name order, horizontal first. matches is
        /// the filtered and ranked view that the menu windows read from.
        /// </summary>
        private readonly List<Entry> catalogue = new List<Entry>();
        private readonly List<Entry> matches = new List<Entry>();
        /// <summary>
        /// Pooled menu pieces that are rebound to different matches. The pool only grows, and
        /// OnDestroy destroys its members.
        /// </summary>
        private readonly List<Piece> menuPool = new List<Piece>();
        /// <summary>
        /// A lastDatabaseCount of -1 means no catalogue has been built, so the freshness check in
        /// Register cannot match on the first call.
        /// </summary>
        private int shown, windowStart, lastDatabaseCount = -1;
        /// <summary>
        /// Re-entrancy guard, so a registration event raised while Register is running returns at
        /// once instead of rebuilding the catalogue halfway through.
        /// </summary>
        private bool building;
        private ObjectDB lastDatabase;
        private string search = string.Empty;
        /// <summary>
        /// selectedPlacementProxy is the proxy last handed to SetSelectedPiece.
        /// selectedDisplayPiece carries the chosen item's name, icon and costs for that proxy.
        /// </summary>
        private Piece selectedDisplayPiece, selectedPlacementProxy;

        /// <summary>Adds every current catalogue choice to the SeneaL menu's item stand tab.</summary>
        internal void AppendSeneaLChoices(PieceTable source, int tagId, ByUsagePieceList usage, IList<Piece> pieces)
        {
            // Adds pieces only to the catalogue's own table and only for the stand usage tab.
            if (!IsCatalogueTable(source) || !ItemStandUsageTab.IsStandTag(usage, tagId)) return;
            // When neither proxy is in the table's available list, nothing is added, so the tab
            // stays empty until a stand piece is available.
            if (!source.m_availablePieces.Contains(horizontal) && !source.m_availablePieces.Contains(vertical)) return;
            // Entries are bound only while the list is empty. After that, later calls reuse the
            // same pieces until ClearSeneaLChoices empties the list.
            if (seneaLChoices.Count == 0)
                for (int i = 0; i < catalogue.Count; i++)
                {
                    // The _H or _V suffix tells apart the two objects built from one item.
                    var go = new GameObject("ItemStand_MenuIcon_" + catalogue[i].ItemName + (catalogue[i].Horizontal ? "_H" : "_V"));
                    // Deactivated before components are added, so Unity defers their Awake.
                    // DontDestroyOnLoad keeps the pieces across scene loads.
                    go.SetActive(false);
                    DontDestroyOnLoad(go);
                    Piece choicePiece = go.AddComponent<Piece>();
                    go.AddComponent<MenuChoice>();
                    seneaLChoices.Add(BindEntry(choicePiece, catalogue[i]));
                }
            for (int i = 0; i < seneaLChoices.Count; i++) pieces.Add(seneaLChoices[i]);
        }
        internal void ClearSeneaLChoices()
        {
            // The Unity null check skips pieces that were already destroyed elsewhere.
            for (int i = 0; i < seneaLChoices.Count; i++)
                if (seneaLChoices[i]) Destroy(seneaLChoices[i].gameObject);
            seneaLChoices.Clear();
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private void RecordGallerySkip(string name, SkipReason reason)
        {
        }
        internal event Action CatalogueInvalidated;

        /// <summary>
        /// Builds the proxies and the catalogue. The second guard skips the rebuild when the same
        /// ObjectDB with the same item count was already catalogued, so when both registration
        /// events fire with an unchanged database, the second call returns early.
        /// </summary>
        private void Register()
        {
            if (!ObjectDB.instance || building) return;
            if (HasCatalogue && lastDatabase == ObjectDB.instance && lastDatabaseCount == ObjectDB.instance.m_items.Count) return;
            PieceTable hammerTable = PieceManager.Instance.GetPieceTable("Hammer");
            GameObject standH = PrefabManager.Instance.GetPrefab("itemstandh");
            GameObject standV = PrefabManager.Instance.GetPrefab("itemstand");
            // Returns before building is set when the Hammer table or either stand prefab is
            // missing, leaving all state unchanged.
            if (!hammerTable || !standH || !standV) return;
            building = true;
            try
            {
                // When the Hammer table object has changed, the old proxies are removed from the
                // old table and destroyed, so that fresh clones are made below.
                if (table && table != hammerTable)
                {
                    if (horizontal) { table.m_pieces.Remove(horizontal.gameObject); Destroy(horizontal.gameObject); }
                    if (vertical) { table.m_pieces.Remove(vertical.gameObject); Destroy(vertical.gameObject); }
                    horizontal = null; vertical = null;
                }

                table = hammerTable;
                Piece.PieceCategory category = PieceManager.Instance.AddPieceCategory("Item Stands");
                if (!horizontal) horizontal = CreateProxy(standH, true, category);
                if (!vertical) vertical = CreateProxy(standV, false, category);
                // If cloning failed, this return keeps the previous catalogue and the
                // last-database markers, so the next event tries again. The finally block still
                // clears building.
                if (!horizontal || !vertical) return;

                // The Contains checks keep repeated Register calls from adding a proxy to the
                // table twice.
                if (!table.m_pieces.Contains(horizontal.gameObject)) table.m_pieces.Add(horizontal.gameObject);
                if (!table.m_pieces.Contains(vertical.gameObject)) table.m_pieces.Add(vertical.gameObject);

                // Candidates are keyed by prefab name. ObjectDB items come first, and names ending
                // in (Clone) are excluded because they are runtime instances, not prefabs.
                var candidates = new Dictionary<string, GameObject>(StringComparer.Ordinal);
                foreach (GameObject item in ObjectDB.instance.m_items)
                    if (item && item.GetComponent<ItemDrop>() && !item.name.EndsWith("(Clone)", StringComparison.Ordinal)) candidates[item.name] = item;
                // A second pass finds ItemDrop objects loaded in memory but missing from ObjectDB
                // and maps each to the PrefabManager prefab of the same name. Names already
                // present keep their ObjectDB object.
                foreach (ItemDrop drop in Resources.FindObjectsOfTypeAll<ItemDrop>())
                    if (drop && drop.gameObject && !drop.gameObject.name.EndsWith("(Clone)", StringComparison.Ordinal) && !candidates.ContainsKey(drop.gameObject.name))
                    {
                        GameObject prefab = PrefabManager.Instance.GetPrefab(drop.gameObject.name);
                        if (prefab && prefab.GetComponent<ItemDrop>()) candidates[drop.gameObject.name] = prefab;
                    }

                Dictionary<string, string> origins = SearchIndex.GetModOrigins();
                var ordered = new List<string>(candidates.Keys);
                // Case-insensitive ordering, so "amber" sorts before "Bronze", which plain ordinal
                // order would reverse.
                ordered.Sort(StringComparer.OrdinalIgnoreCase);
                // Listeners are notified before the old icons are destroyed and the entries
                // cleared.
                CatalogueInvalidated?.Invoke();
                ClearGeneratedIcons();
                catalogue.Clear();
                int systemItems = 0, invalidItems = 0, unavailableItems = 0, unregistered = 0;
                foreach (string itemName in ordered)
                {
                    // These two names are always excluded, compared without regard to case.
                    if (string.Equals(itemName, "TrophyForestTroll", StringComparison.OrdinalIgnoreCase) || string.Equals(itemName, "BeardNone", StringComparison.OrdinalIgnoreCase)) { systemItems++; continue; }
                    ItemDrop drop = candidates[itemName].GetComponent<ItemDrop>();
                    // Each failed check skips both orientations of the item. Missing data and
                    // unregistered items log a warning, while items without a display source are
                    // skipped silently.
                    if (!drop || drop.m_itemData?.m_shared == null) { invalidItems++; Attachment.Warn(itemName, "catalogue", "Missing item data."); continue; }
                    if (!Attachment.GetDisplaySource(candidates[itemName], out _)) { unavailableItems++; continue; }
                    if (!Attachment.Resolve(itemName)) { unregistered++; Attachment.Warn(itemName, "catalogue", "Item is not registered in ObjectDB."); continue; }
                    ItemDrop.ItemData data = drop.m_itemData;
                    if (data.m_shared.m_icons == null || data.m_variant < 0) { invalidItems++; Attachment.Warn(itemName, "catalogue", "Invalid item icon data."); continue; }
                    // A variant past the icon array leaves the icon null, so the menu renders one.
                    Sprite icon = data.m_variant < data.m_shared.m_icons.Length ? data.GetIcon() : null;
                    string rawName = drop.m_itemData.m_shared?.m_name;
                    // The display name falls back to the prefab name when the shared name is empty
                    // or its translation comes back empty.
                    string label = string.IsNullOrEmpty(rawName) ? itemName : LocalizationManager.Instance.TryTranslate(rawName);
                    if (string.IsNullOrEmpty(label)) label = itemName;
                    string description = drop.m_itemData.m_shared?.m_description ?? string.Empty;
                    origins.TryGetValue(itemName, out string modOrigin);

                    // Each item yields two entries, horizontal then vertical. They share label,
                    // icon and description, while the search record and the stand costs depend on
                    // orientation.
                    AddEntry(itemName, label, icon, description, drop, true, SearchIndex.Build(label, itemName, modOrigin, drop, true));
                    AddEntry(itemName, label, icon, description, drop, false, SearchIndex.Build(label, itemName, modOrigin, drop, false));
                }
                // Matches are recomputed against the current search, so an active filter survives
                // a catalogue rebuild.
                RebuildMatches();
                SetLoadedCount(BatchSize);
                // These markers are written only after a complete build, which is what lets the
                // freshness check at the top skip later calls.
                lastDatabase = ObjectDB.instance;
                lastDatabaseCount = ObjectDB.instance.m_items.Count;
            }
            finally { building = false; }
        }

        /// <summary>
        /// Builds the displayed cost as the stand's own requirements plus one of the attached item,
        /// marked non-recoverable. A stand with two requirements gives three, with the item last.
        /// With no stand piece, only the item is listed.
        /// </summary>
        private void AddEntry(string name, string label, Sprite icon, string description, ItemDrop attachment, bool horizontalSide, SearchIndex.Record searchable)
        {
            Piece.Requirement[] standResources = StandPieceFor(horizontalSide)?.m_resources ?? Array.Empty<Piece.Requirement>();
            var displayResources = new Piece.Requirement[standResources.Length + 1];
            Array.Copy(standResources, displayResources, standResources.Length);
            displayResources[standResources.Length] = new Piece.Requirement { m_resItem = attachment, m_amount = 1, m_recover = false };
            catalogue.Add(new Entry
            {
                ItemName = name,
                Label = label,
                Icon = icon,
                Horizontal = horizontalSide,
                SearchKey = searchable,
                Description = description,
                DisplayRequirements = displayResources
            });
        }

        /// <summary>
        /// Filters and ranks the catalogue into matches. An empty search copies the whole catalogue
        /// in order, and a negative score excludes an entry.
        /// </summary>
        private void RebuildMatches()
        {
            matches.Clear();
            string[] terms = SearchIndex.Terms(search);
            if (terms.Length == 0) { matches.AddRange(catalogue); return; }
            var ranked = new List<KeyValuePair<Entry, int>>();
            foreach (Entry entry in catalogue)
            {
                int score = SearchIndex.Score(entry.SearchKey, terms);
                if (score >= 0) ranked.Add(new KeyValuePair<Entry, int>(entry, score));
            }
            // OrderByDescending is stable, so ties keep catalogue order. Scores 5, -1, 5 and 8
            // give the 8 entry first, then the two 5 entries in their original order.
            foreach (var match in ranked.OrderByDescending(pair => pair.Value)) matches.Add(match.Key);
        }

        /// <summary>
        /// Null counts as empty and the text is trimmed. Returns false without rebuilding when the
        /// value matches the current search apart from case, so "  Axe " after "axe" changes
        /// nothing.
        /// </summary>
        internal bool SetSearch(string value)
        {
            value = (value ?? string.Empty).Trim();
            if (string.Equals(search, value, StringComparison.OrdinalIgnoreCase)) return false;
            search = value;
            RebuildMatches();
            SetLoadedCount(BatchSize);
            return true;
        }

        /// <summary>Builds only the small menu piece pool needed for visible slots.</summary>
        internal void EnsureMenuPool(int count)
        {
            // Adds pieces only when the pool is too small. Existing pieces are reused and never
            // removed here.
            while (menuPool.Count < count)
            {
                var go = new GameObject("ItemStand_MenuIcon");
                go.SetActive(false);
                DontDestroyOnLoad(go);
                Piece menuPiece = go.AddComponent<Piece>();
                go.AddComponent<MenuChoice>();
                menuPool.Add(menuPiece);
            }
        }

        /// <summary>Binds menu identity and metadata of one match to one pooled slot.</summary>
        internal Piece BindVisibleSlot(int slot, int absolute)
        {
            // Returns null for a negative slot or an absolute index outside matches. A slot past
            // the end of the pool grows the pool first.
            if (slot < 0 || absolute < 0 || absolute >= matches.Count) return null;
            EnsureMenuPool(slot + 1);
            return BindEntry(menuPool[slot], matches[absolute]);
        }
        /// <summary>
        /// Overwrites every displayed field on the reused piece. The " (Horizontal)" and "
        /// (Vertical)" suffixes are parsed again by OrientationBadge.GetOrientation, so both places
        /// must keep the same text.
        /// </summary>
        private Piece BindEntry(Piece piece, Entry entry)
        {
            piece.m_name = entry.Label + (entry.Horizontal ? " (Horizontal)" : " (Vertical)");
            piece.m_description = entry.Description;
            // Unity's bool conversion treats a destroyed or missing sprite as absent, which sends
            // such entries to the generated icon.
            piece.m_icon = entry.Icon ? entry.Icon : GeneratedIcon(entry);
            piece.m_resources = entry.DisplayRequirements;
            piece.m_usage = Piece.UsageTagFlags.Wagon;
            piece.m_craftingStation = StandPieceFor(entry.Horizontal)?.m_craftingStation;
            MenuChoice choice = piece.GetComponent<MenuChoice>();
            choice.ItemName = entry.ItemName;
            choice.Horizontal = entry.Horizontal;
            return piece;
        }

        private Sprite GeneratedIcon(Entry entry)
        {
            // Without a graphics device, returns null and caches nothing, so no render is
            // attempted.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;
            // A cached null is reused as a failure, and the stand's own icon is shown in its
            // place.
            if (generatedIcons.TryGetValue(entry.ItemName, out Sprite generated))
                return generated ? generated : StandPieceFor(entry.Horizontal)?.m_icon;

            GameObject baked = null;
            try
            {
                ItemDrop item = Attachment.Resolve(entry.ItemName);
                if (item)
                {
                    GameObject source = Attachment.GetDisplaySource(item.gameObject, out bool heuristicSource);
                    // Compose onto one private item clone only long enough to photograph the completed pair.
                    GameObject renderSource = Model.Prepare(item.gameObject, source, heuristicSource, out baked, out _, true);
                    if (renderSource && baked)
                    {
                        // The clone is moved far below the world before it is activated, so it
                        // only exists for the render call.
                        baked.transform.position = Vector3.down * 10000f;
                        baked.SetActive(true);
                        generated = RenderManager.Instance.Render(new RenderManager.RenderRequest(renderSource)
                        {
                            Rotation = RenderManager.IsometricRotation,
                            ParticleSimulationTime = -1f
                        });
                    }
                }
                // A null or failed render is also cached below, so a throwing item is not rendered
                // again on every bind.
                if (!generated) Attachment.Warn(entry.ItemName, "icon", "Could not generate a menu icon.");
            }
            catch (Exception e)
            {
                Attachment.Warn(entry.ItemName, "icon", "Icon rendering failed.", e);
            }
            finally
            {
                // Runs even after an exception, so the temporary clone never outlives this call.
                if (baked) { baked.SetActive(false); Destroy(baked); }
            }
            // The cache is keyed by item name only, so the horizontal and vertical entries of one
            // item share one rendered icon.
            generatedIcons[entry.ItemName] = generated;
            return generated ? generated : StandPieceFor(entry.Horizontal)?.m_icon;
        }

        /// <summary>
        /// Generated sprites and their textures belong to this cache, so both are destroyed before
        /// the references are dropped.
        /// </summary>
        private void ClearGeneratedIcons()
        {
            foreach (Sprite icon in generatedIcons.Values)
                if (icon)
                {
                    if (icon.texture) Destroy(icon.texture);
                    Destroy(icon);
                }
            generatedIcons.Clear();
        }
        /// <summary>
        /// Resets the window to the first match and binds slot 0. With 0 matches, shown is 0 and
        /// nothing is bound. With 40 matches, shown is 1 and slot 0 shows match 0.
        /// </summary>
        private void SetLoadedCount(int requested)
        {
            EnsureMenuPool(1);
            shown = Mathf.Min(BatchSize, matches.Count);
            windowStart = 0;
            if (shown > 0) BindVisibleSlot(0, 0);
        }

        /// <summary>
        /// Adds the first shown pooled pieces. SetLoadedCount guarantees the pool holds at least
        /// that many.
        /// </summary>
        internal void AppendChoices(PieceTable source, int tagId, ByUsagePieceList usageList, IList<Piece> pieces)
        {
            if (source != table || !horizontal || !vertical) return;
            if (!ItemStandUsageTab.IsStandTag(usageList, tagId)) return;
            if (!source.m_availablePieces.Contains(horizontal) && !source.m_availablePieces.Contains(vertical)) return;
            for (int i = 0; i < shown; i++) pieces.Add(menuPool[i]);
        }

        internal static Plugin Instance { get; private set; }

        /// <summary>
        /// Succeeds only for the exact proxy last selected through SelectChoice, and only while its
        /// display piece exists. Any other piece gets false and a null display.
        /// </summary>
        internal bool TryGetSelectedDisplayPiece(Piece requested, out Piece display)
        {
            display = null;
            if (!requested || requested != selectedPlacementProxy || !selectedDisplayPiece) return false;
            display = selectedDisplayPiece;
            return true;
        }
        private void Update()
        {
            ProgressiveBuildMenu.Tick();
        }
        /// <summary>
        /// Returns the original stand Piece that CreateProxy stored in ShortcutPiece, or null when
        /// that proxy is missing.
        /// </summary>
        internal Piece StandPieceFor(bool horizontalSide)
        {
            return horizontalSide
                ? horizontal?.GetComponent<ShortcutPiece>()?.StandPiece
                : vertical?.GetComponent<ShortcutPiece>()?.StandPiece;
        }
        internal int MatchCount => matches.Count;
        internal int LoadedCount => shown;
        internal Piece VisiblePiece(int index) { return index >= 0 && index < shown ? menuPool[index] : null; }
        internal int WindowStart => windowStart;
        /// <summary>
        /// True only after Register has finished a build that produced at least one entry.
        /// </summary>
        internal bool HasCatalogue => table && horizontal && vertical && catalogue.Count > 0;
        internal bool IsCatalogueTable(PieceTable candidate) { return HasCatalogue && candidate == table; }
        /// <summary>
        /// Instance is set before the Harmony patches are applied. The registration handlers are
        /// hooked last.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            ModQuery.Enable();
            harmony = new Harmony(PluginGuid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            CompatibilityManager.Initialize(harmony);
            PieceManager.OnPiecesRegistered += Register;
            ItemManager.OnItemsRegisteredFejd += Register;
        }

        /// <summary>
        /// Teardown unhooks the events first so Register cannot run again, then takes the proxies
        /// off the table before destroying them.
        /// </summary>
        private void OnDestroy()
        {
            PieceManager.OnPiecesRegistered -= Register;
            ItemManager.OnItemsRegisteredFejd -= Register;
            harmony?.UnpatchSelf();
            if (table)
            {
                if (horizontal) table.m_pieces.Remove(horizontal.gameObject);
                if (vertical) table.m_pieces.Remove(vertical.gameObject);
            }
            if (selectedDisplayPiece) Destroy(selectedDisplayPiece.gameObject);
            selectedDisplayPiece = null;
            selectedPlacementProxy = null;
            foreach (Piece p in menuPool) if (p) Destroy(p.gameObject);
            if (horizontal) Destroy(horizontal.gameObject);
            if (vertical) Destroy(vertical.gameObject);
            CatalogueInvalidated?.Invoke();
            ClearGeneratedIcons();
            Attachment.ResetWarnings();
            Instance = null;
        }

        private static Piece CreateProxy(GameObject original, bool isHorizontal, Piece.PieceCategory category)
        {
            GameObject proxy;
            // The previous flag is saved so that the finally block restores it, together with
            // CreatingProxy, even if Instantiate throws.
            bool previous = ZNetView.m_forceDisableInit;
            try
            {
                // Temporarily clone the built-in item stand so every base and addon field is carried forward.
                CompatibilityManager.CreatingProxy = true;
                ZNetView.m_forceDisableInit = true;
                proxy = Instantiate(original);
            }
            finally
            {
                ZNetView.m_forceDisableInit = previous;
                CompatibilityManager.CreatingProxy = false;
            }
            if (!proxy) return null;
            proxy.name = PiecePrefix + (isHorizontal ? "Horizontal" : "Vertical");
            // Parked below the world, inactive and persistent, so the clone only serves as a
            // template for placement.
            proxy.transform.position = new Vector3(0f, -10000f, 0f);
            proxy.SetActive(false);
            DontDestroyOnLoad(proxy);
            Piece piece = proxy.GetComponent<Piece>();
            // A clone without a Piece component cannot join the table, so it is destroyed and null
            // is returned.
            if (!piece)
            {
                Destroy(proxy);
                return null;
            }
            piece.m_name = isHorizontal ? "Item Stand (Horizontal)" : "Item Stand (Vertical)";
            piece.m_description = "Place a normal item stand with the selected item attached.";
            piece.m_category = category;
            piece.m_usage = Piece.UsageTagFlags.Wagon;
            // ShortcutPiece links the proxy back to the real stand by name and by Piece.
            // StandPieceFor and SelectChoice read that link.
            ShortcutPiece shortcut = proxy.AddComponent<ShortcutPiece>();
            shortcut.StandPrefabName = original.name;
            shortcut.StandPiece = original.GetComponent<Piece>();
            // Only the horizontal proxy gets a direction arrow on its placement ghost.
            if (isHorizontal) PlacementGhost.AddDirectionArrow(proxy);
            return piece;
        }

        /// <summary>
        /// Validates the proxy, the menu piece, the item and the attachment point before changing
        /// anything. It then selects the proxy and mirrors the slot's metadata into the shared
        /// display piece.
        /// </summary>
        internal bool SelectChoice(Player player, MenuChoice choice)
        {
            if (!player || !choice) return false;
            Piece proxy = choice.Horizontal ? horizontal : vertical;
            if (!proxy || !table || !table.IsPieceAvailable(proxy)) return false;
            Piece current = player.GetSelectedPiece();

            ShortcutPiece shortcut = proxy.GetComponent<ShortcutPiece>();
            Piece menuPiece = choice.GetComponent<Piece>();
            ItemDrop attachment = Attachment.Resolve(choice.ItemName);
            if (!shortcut || !menuPiece || !attachment)
            {
                Attachment.Warn(choice.ItemName, "selection", "Missing proxy, menu piece or registered item data.");
                return false;
            }
            // Validate the exact route that will select the proxy before replacing the live ghost identity.
            ItemStand stand = shortcut.StandPiece ? shortcut.StandPiece.GetComponent<ItemStand>() : null;
            // Checks that the real stand has an attachment point for this item's data before the
            // ghost is touched.
            if (!stand || !stand.GetAttach(attachment.m_itemData))
            {
                Attachment.Warn(choice.ItemName, shortcut.StandPrefabName, "Missing stand or attachment point.");
                return false;
            }

            // The old item name is kept, so a rejected selection restores the proxy exactly as it
            // was.
            string previousAttachment = shortcut.ItemPrefabName;
            shortcut.ItemPrefabName = choice.ItemName;
            if (!player.SetSelectedPiece(proxy))
            {
                shortcut.ItemPrefabName = previousAttachment;
                return false;
            }
            selectedPlacementProxy = proxy;
            // The display piece is created once and then reused for every later selection.
            if (!selectedDisplayPiece)
            {
                var displayObject = new GameObject("ItemStand_SelectedDisplay");
                displayObject.SetActive(false);
                DontDestroyOnLoad(displayObject);
                selectedDisplayPiece = displayObject.AddComponent<Piece>();
            }
            // Keep one cold proxy as the placement object, but express the selected item while the player UI reads pieceInfo.
            selectedDisplayPiece.m_name = menuPiece.m_name;
            selectedDisplayPiece.m_description = menuPiece.m_description;
            selectedDisplayPiece.m_icon = menuPiece.m_icon;
            selectedDisplayPiece.m_resources = menuPiece.m_resources;
            selectedDisplayPiece.m_usage = menuPiece.m_usage;
            selectedDisplayPiece.m_craftingStation = menuPiece.m_craftingStation;
            // When the same proxy was already selected, the ghost is rebuilt through reflection so
            // it shows the new item. If the method is not found, the lookup gives null and the
            // call is skipped.
            if (current == proxy)
            {
                AccessTools.Method(typeof(Player), "SetupPlacementGhost")?.Invoke(player, null);
            }
            return true;
        }

        /// <summary>
        /// One orientation of one catalogue item, holding the data BindEntry copies onto a menu
        /// piece.
        /// </summary>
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

        private enum SkipReason
        {
            Excluded = 0,
            InvalidData = 1,
            NoModel = 2,
            Unregistered = 3
        }
    }

    /// <summary>Optional compatibility with SmoothBrain's Sailing patch.</summary>
    internal static class SmoothBrainSailing
    {
        /// <summary>
        /// Looks up the IncreaseHealth prefix by name. When it is absent, returns without any log,
        /// and a changed signature logs one warning instead.
        /// </summary>
        internal static void TryInstall(Harmony harmony)
        {
            Type type = AccessTools.TypeByName("Sailing.Sailing+IncreaseHealth");
            if (type == null) return;
            MethodInfo from = AccessTools.Method(type, "Prefix", new[] { typeof(WearNTear) });
            MethodInfo to = AccessTools.Method(typeof(SmoothBrainSailing), nameof(BeforeSailingPrefix));
            if (from == null || to == null) { Debug.LogWarning("[LorraRa] Sailing compatibility unavailable: IncreaseHealth signature changed."); return; }
            // Priority.First places this prefix ahead of others, and a failed Patch call is
            // logged, not thrown.
            try { harmony.Patch(from, prefix: new HarmonyMethod(to) { priority = Priority.First }); }
            catch (Exception e) { Debug.LogWarning("[LorraRa] Sailing compatibility patch failed: " + e); }
        }
        /// <summary>
        /// Returning false makes Harmony skip the patched Prefix method while a proxy is being
        /// cloned or when the WearNTear belongs to an object with ShortcutPiece. Otherwise that
        /// method runs as usual.
        /// </summary>
        private static bool BeforeSailingPrefix(WearNTear __0) { return !CompatibilityManager.CreatingProxy && (!__0 || !__0.GetComponent<ShortcutPiece>()); }
    }

    [HarmonyPatch(typeof(BuildUiPieceButton), nameof(BuildUiPieceButton.Setup))]
    internal static class OrientationBadge
    {
        /// <summary>
        /// Both fields are looked up by name once. When a lookup gives null, the code that uses it
        /// returns early.
        /// </summary>
        private static readonly FieldInfo IconField = AccessTools.Field(typeof(BuildUiPieceButton), "m_icon");
        private static readonly FieldInfo LanguageChangeField = AccessTools.Field(AccessTools.TypeByName("Localization"), "OnLanguageChange");
        /// <summary>
        /// Ensures the missing-icon warning is logged at most once per session.
        /// </summary>
        private static bool warnedOrientationLabels;

        /// <summary>
        /// Before Setup runs, removes this button's RefreshSearchTerm handler from the static
        /// OnLanguageChange delegate. Delegate.Remove drops the last matching occurrence and leaves
        /// the delegate unchanged when none matches.
        /// </summary>
        private static void Prefix(BuildUiPieceButton __instance)
        {
            if (!__instance || LanguageChangeField == null) return;
            var refresh = LanguageChangeField.GetValue(null) as Action;
            if (refresh == null) return;

            LanguageChangeField.SetValue(null, Delegate.Remove(refresh, new Action(__instance.RefreshSearchTerm)));
        }

        /// <summary>
        /// Reads the suffix that BindEntry writes: "Wood (Horizontal)" gives "H", "Wood (Vertical)"
        /// gives "V", and any other name gives null.
        /// </summary>
        private static string GetOrientation(string name)
        {
            if (name == null) return null;
            if (name.EndsWith(" (Horizontal)", StringComparison.Ordinal)) return "H";
            if (name.EndsWith(" (Vertical)", StringComparison.Ordinal)) return "V";
            return null;
        }

        internal static void WarnOrientationLabels()
        {
            if (warnedOrientationLabels) return;
            warnedOrientationLabels = true;
            Debug.LogWarning("[LorraRa] Could not display orientation labels on Hammer menu icons.");
        }

        /// <summary>
        /// Lets other code badge a button without going through the Setup patch.
        /// </summary>
        internal static void Apply(BuildUiPieceButton button, Piece piece) { Postfix(button, piece); }

        /// <summary>
        /// Runs after Setup and passes on the button's icon Image, read by reflection. It may be
        /// null.
        /// </summary>
        private static void Postfix(BuildUiPieceButton __instance, Piece pieceInfo)
        {
            if (!__instance) return;
            Apply(__instance.gameObject, IconField?.GetValue(__instance) as Image, pieceInfo);
        }

        internal static void Apply(GameObject root, Image icon, Piece piece)
        {
            if (!root) return;
            var view = root.GetComponent<OrientationBadgeView>();
            // Only pieces carrying a MenuChoice get a badge, so the proxies themselves, which have
            // no MenuChoice, stay unmarked.
            string orientation = piece && piece.GetComponent<MenuChoice>() ? GetOrientation(piece.m_name) : null;
            // Reused buttons that now show a non-catalogue piece have their existing badge
            // cleared.
            if (orientation == null)
            {
                if (view) view.SetOrientation(null);
                return;
            }
            // The badge view is created the first time it is needed, anchored to the icon's
            // RectTransform. Without an icon, a single warning is logged.
            if (!view)
            {
                if (!icon) { WarnOrientationLabels(); return; }
                view = root.AddComponent<OrientationBadgeView>();
                view.Initialize(icon.rectTransform);
            }
            view.SetOrientation(orientation);
        }
    }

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
}

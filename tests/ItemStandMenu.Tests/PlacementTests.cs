// Jobs 7, 8 and 9: what a chosen stand costs, the item previewed on its ghost, placing it with the
// item mounted; then the rules and failure paths behind them.
using System;
using System.Linq;
using HarmonyLib;
using ItemStandMenu;
using UnityEngine;
using Object = UnityEngine.Object;
using Mode = Player.RequirementMode;

/// <summary>
/// Each test loads its own host, usually through Choose, and the using declaration unloads it when
/// the test ends.
/// </summary>
public class PlacementTests
{
    private const string Sword = "SwordIron:OneHandedWeapon";
    /// <summary>
    /// The stand records its item as the stable hash of the prefab name, which is what
    /// GetAttachedItem returns below.
    /// </summary>
    private static readonly int SwordHash = "SwordIron".GetStableHashCode();

    private static Player Player => Loaded.Player;

    /// <summary>
    /// Loads the items, opens the Item Stands tab and clicks the named entry so its proxy becomes
    /// the selected piece. The caller owns the returned host and must dispose it.
    /// </summary>
    private static Loaded Choose(string choice, params string[] items)
    {
        var host = new Loaded(items);
        Loaded.OpenTab();
        Loaded.Button(choice).OnClick();
        return host;
    }

    private static void Give(string item, int amount) => Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);

    private static int Count(string item) => Player.GetInventory().CountItems(item);

    /// <summary>
    /// Places the selected piece at the origin, then takes an ItemStand whose name ends in (Clone),
    /// so a placed instance rather than a prefab.
    /// </summary>
    private static ItemStand Place()
    {
        Player.PlacePiece(Player.GetSelectedPiece(), Vector3.zero, Quaternion.identity, false);
        return Resources.FindObjectsOfTypeAll<ItemStand>().Last(s => s.name.EndsWith("(Clone)"));
    }

    /// <summary>
    /// Destroys the item's attach and model children, leaving it no attachment prefab to show on a
    /// stand.
    /// </summary>
    private static void StripModel(GameObject item)
    {
        Object.Destroy(item.transform.Find("attach").gameObject);
        Object.Destroy(item.transform.Find("model").gameObject);
    }

    /// <summary>
    /// SetupPlacementGhost is private to Player, so it is reached by reflection to rebuild the
    /// ghost for the selected piece.
    /// </summary>
    private static void SetupGhost() => AccessTools.Method(typeof(Player), "SetupPlacementGhost").Invoke(Player, null);

    [Fact]
    public void TheChosenStandCostsItsMaterialsPlusTheItem()
    {
        using var host = Choose("SwordIron (Horizontal)", Sword);
        Piece proxy = Player.GetSelectedPiece();
        Give("FineWood", 1);
        // FineWood pays for the stand itself, but without the sword the proxy still cannot be
        // built.
        Assert.False(Player.HaveRequirements(proxy, Mode.CanBuild));
        Give("SwordIron", 1);
        Assert.True(Player.HaveRequirements(proxy, Mode.CanBuild));
        Place();
        Assert.Equal(0, Count("FineWood"));
    }

    [Fact]
    public void TheGhostShowsTheChosenItemAtTheAttachPoint()
    {
        using var host = Choose("SwordIron (Horizontal)", Sword);
        ItemDrop.ItemData sword = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData;
        // Quality 2 with a scale of 1 per quality level doubles the preview. The first
        // orientation's (1, 1, 3) becomes the (2, 2, 6) checked below and keeps its offset, while
        // the second orientation plays no part.
        sword.m_quality = 2;
        sword.m_shared.m_scaleByQuality = 1f;
        Player.GetSelectedPiece().GetComponent<ItemStand>().m_orientations.AddRange(new[]
        {
            new ItemStand.OrientationSettings { m_position = new Vector3(0f, 0.05f, 0f), m_scale = new Vector3(1f, 1f, 3f) },
            new ItemStand.OrientationSettings { m_scale = new Vector3(5f, 5f, 5f) }
        });
        SetupGhost();

        GameObject ghost = Loaded.Ghost;
        Transform preview = Assert.Single(Loaded.Previews());
        Assert.Same(ghost.GetComponent<ItemStand>().m_attachOther, preview.parent);
        Assert.Equal(new Vector3(2f, 2f, 6f), preview.localScale);
        Assert.Equal(new Vector3(0f, 0.05f, 0f), preview.localPosition);
        // The proxy prefab itself stays inactive while the ghost carries the preview.
        Assert.False(Player.GetSelectedPiece().gameObject.activeSelf);
        Assert.Equal(0.26f, ghost.transform.Find("ItemStand_DirectionPreview").GetComponent<MeshRenderer>().sharedMaterial.color.a);
    }

    [Fact]
    public void PlacingMountsTheItemFromTheInventoryOrForFreeInFreeBuild()
    {
        using var host = Choose("SwordIron (Horizontal)", Sword);
        Give("FineWood", 1);
        Give("SwordIron", 1);
        void PlacedHolding(int inventoryLeft)
        {
            ItemStand stand = Place();
            // The item is not mounted at once; it appears after the next frame.
            Assert.False(stand.HaveAttachment());
            Host.RunFrame();
            Assert.Equal(SwordHash, stand.GetAttachedItem());
            Assert.Equal("SwordIron", stand.m_currentItemName);
            // With costs, the FineWood and the sword are both used up. With the NoBuildCost key,
            // both stay, leaving two.
            Assert.Equal(inventoryLeft, Count("SwordIron") + Count("FineWood"));
        }
        PlacedHolding(0);
        Give("FineWood", 1);
        Give("SwordIron", 1);
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
        PlacedHolding(2);
        Assert.Empty(host.Warnings);
    }

    [Fact]
    public void TheItemCountsOnTopOfTheStandsOwnNeedUnlessBuildingIsFree()
    {
        using var host = new Loaded("Wood");
        Loaded.OpenTab();
        // entry is the catalogue button's piece and proxy is the selected piece; both are checked
        // against the same costs.
        Piece entry = Loaded.Button("FineWood (Vertical)").Piece;
        Loaded.Button("FineWood (Vertical)").OnClick();
        Piece proxy = Player.GetSelectedPiece();

        // Either way of free building makes the piece buildable with an empty inventory.
        Player.m_noPlacementCost = true;
        Assert.True(Player.HaveRequirements(proxy, Mode.CanBuild));
        Player.m_noPlacementCost = false;
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
        Assert.True(Player.HaveRequirements(entry, Mode.CanBuild));
        ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoBuildCost);

        // The stand itself needs one FineWood: one is not enough to put FineWood on it too.
        Give("FineWood", 1);
        Assert.False(Player.HaveRequirements(proxy, Mode.CanBuild));
        Assert.False(Player.HaveRequirements(entry, Mode.CanAlmostBuild));
        // Lacking materials does not make the proxy unknown.
        Assert.True(Player.HaveRequirements(proxy, Mode.IsKnown));
        Give("FineWood", 1);
        Assert.True(Player.HaveRequirements(proxy, Mode.CanBuild));
        Assert.True(Player.HaveRequirements(entry, Mode.CanAlmostBuild));
    }

    [Fact]
    public void TheProxyIsKnownOnlyDuringTheUpdateAndOnlyItsOwnCostIsSwapped()
    {
        using var host = Choose("Wood (Horizontal)", "Wood");
        Piece proxy = Player.GetSelectedPiece();
        // Only the real stand's recipe is in the known list; the proxy is not added to it.
        Assert.Equal(new[] { "$piece_itemstand" }, Player.m_knownRecipes);
        proxy.GetComponent<ShortcutPiece>().StandPiece.m_resources[0].m_amount = 2;
        Give("FineWood", 5);
        // The proxy's own resource array is swapped for the stand's cost of two FineWood, so five
        // drop to three. A copy of that array is not recognised and costs the single FineWood it
        // lists.
        Player.ConsumeResources(proxy.m_resources, 0);
        Assert.Equal(3, Count("FineWood"));
        Player.ConsumeResources(proxy.m_resources.ToArray(), 0);
        Assert.Equal(2, Count("FineWood"));

        // The proxy is available only while the real stand is known. Once the recipes are cleared
        // and the list is updated, it drops out.
        Player.m_knownRecipes.Clear();
        Player.UpdateAvailablePiecesList();
        Assert.False(Player.IsPieceAvailable(proxy));
    }

    [Fact]
    public void APreviewThatCannotBeMadeWarnsAndIsLeftOut()
    {
        using var host = Choose("SwordIron (Vertical)", Sword);
        GameObject sword = ObjectDB.instance.GetItemPrefab("SwordIron");
        ItemStand stand = Player.GetSelectedPiece().GetComponent<ItemStand>();
        var postfix = AccessTools.Method(typeof(PlacementGhost), "Postfix");
        // The vertical stand gets no direction preview.
        Assert.Null(Loaded.Ghost.transform.Find("ItemStand_DirectionPreview"));
        // Running the postfix again still leaves a single preview rather than adding a second.
        postfix.Invoke(null, new object[] { Player, null });
        Assert.Single(Loaded.Previews());

        void NoPreview(string reason)
        {
            SetupGhost();
            Assert.Empty(Loaded.Previews());
            Assert.True(host.Warned(reason), reason);
        }
        // The spoils accumulate, except the attach point, which is put back. Since each step needs
        // a new warning, each later check must run before the faults already left in place.
        Transform attach = stand.m_attachOther;
        stand.m_attachOther = null;
        NoPreview("Preview model or attachment point is missing.");
        stand.m_attachOther = attach;
        sword.transform.Find("attach").GetComponent<MeshRenderer>().enabled = false;
        NoPreview("Preview has no active renderer.");
        stand.m_orientations.Add(new ItemStand.OrientationSettings { m_scale = Vector3.zero });
        NoPreview("Preview transform is invalid.");
        StripModel(sword);
        NoPreview("Preview attachment prefab is missing.");
        ObjectDB.instance.m_items.Remove(sword);
        NoPreview("Preview is missing stand or registered item data.");
        // With no placement ghost, the postfix warns.
        AccessTools.Field(typeof(Player), "m_placementGhost").SetValue(Player, null);
        postfix.Invoke(null, new object[] { Player, null });
        Assert.True(host.Warned("Placement ghost is missing."));
    }

    [Fact]
    public void OnlyTheStandOfThePendingNameIsCapturedAndThePendingRecordIsAlwaysCleared()
    {
        using var host = Choose("Wood (Horizontal)", "Wood");
        GameObject ghost = Loaded.Ghost;
        // The ghost is not among the WearNTear instances.
        Assert.DoesNotContain(WearNTear.GetAllInstances(), w => w.gameObject == ghost);

        ShortcutPiece shortcut = Player.GetSelectedPiece().GetComponent<ShortcutPiece>();
        // Renaming the pending prefab to something other than the placed stand leaves the stand
        // uncaptured, so it warns and stays empty.
        shortcut.StandPrefabName = "itemstand";
        ItemStand stand = Place();
        Host.RunFrame();
        Assert.True(host.Warned("Placed stand was not captured."));
        Assert.False(stand.HaveAttachment());
        // Even when placement throws, the pending record is cleared, as the Current check after it
        // shows.
        shortcut.StandPiece = null;
        Assert.Throws<NullReferenceException>(() => Place());
        Assert.Null(ShortcutPlacement.Current);
    }

    [Fact]
    public void EachMountFailureWarnsAndLeavesTheStandEmpty()
    {
        using var host = Choose("SwordIron (Horizontal)", Sword);
        GameObject sword = ObjectDB.instance.GetItemPrefab("SwordIron");
        Give("SwordIron", 1);
        // Places a stand and spoils it in one way before the next frame. It then expects that
        // spoil's warning and no sword on the stand.
        void Fails(Action<ItemStand> spoil, string reason)
        {
            ItemStand stand = Place();
            spoil(stand);
            Host.RunFrame();
            Assert.True(host.Warned(reason), reason);
            Assert.NotEqual(SwordHash, stand.GetAttachedItem());
        }
        // The first cases spoil the stand: an item already saved, a destroyed network view, or a
        // stand owned by someone else in free build.
        Fails(s => s.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_item, 1), "Placed stand already contains an item.");
        Fails(s => Object.Destroy(s.GetComponent<ZNetView>()), "Placed stand has no valid network view.");
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
        Fails(s => s.GetComponent<ZNetView>().GetZDO().SetOwner(2L), "Free-build attachment requires stand ownership.");
        ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoBuildCost);
        // The failed mounts so far left the single sword in the inventory.
        Assert.Equal(1, Count("SwordIron"));
        // From here the cases spoil the item side: the sword is taken away, its model is stripped,
        // or its ObjectDB entry is removed.
        Fails(s => Player.GetInventory().RemoveItem("SwordIron", 1), "Selected item is no longer in inventory.");
        Give("SwordIron", 1);
        Fails(s => StripModel(sword), "Attachment was not accepted or queued.");
        Fails(s => ObjectDB.instance.m_items.Remove(sword), "Registered item data is missing after placement.");
    }

    [Fact]
    public void AnAttachmentEndingWithoutTheSavedItemWarns()
    {
        using var host = Choose("SwordIron (Horizontal)", Sword);
        Give("SwordIron", 1);
        var other = new Harmony("tests.other-mod");
        // A separate Harmony id plays another mod whose postfix on UpdateAttach clears the saved
        // item once the game has attached it. The finally block unpatches it so it cannot reach
        // other tests.
        other.Patch(AccessTools.Method(typeof(ItemStand), "UpdateAttach"), postfix: new HarmonyMethod(typeof(PlacementTests), nameof(DropSavedItem)));
        try
        {
            Place();
            Host.RunFrame();
        }
        finally
        {
            other.UnpatchAll(other.Id);
        }
        Assert.True(host.Warned("Queued attachment completed without the expected saved item."));
    }

    // Another mod that empties the stand again after the game attached the item.
    private static void DropSavedItem(ZNetView ___m_nview) => ___m_nview.GetZDO().Set(ZDOVars.s_item, 0);
}

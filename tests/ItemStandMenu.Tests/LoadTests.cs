// Jobs 1, 2 and 15: loading builds the proxies and the catalogue, the Item Stands tab shows it,
// unloading takes everything away; then the rules Register rests on.
using System.Linq;
using HarmonyLib;
using ItemStandMenu;
using Jotunn.Managers;
using UnityEngine;

/// <summary>
/// Each test builds its own Loaded host and disposes it at the end, so the plug-in, its proxies and
/// its patches never carry over into the next test.
/// </summary>
public class LoadTests
{
    /// <summary>
    /// Finds the plug-in's proxies in a piece table by their name prefix. The p check drops entries
    /// whose objects were destroyed, because a destroyed Unity object tests false.
    /// </summary>
    private static Piece[] Proxies(PieceTable table)
    {
        return table.m_pieces.Where(p => p && p.name.StartsWith(Plugin.PiecePrefix)).Select(p => p.GetComponent<Piece>()).ToArray();
    }

    [Fact]
    public void LoadingAddsTwoProxiesAndASortedCatalogue()
    {
        // Items are given as Name or Name:ItemType. The world adds FineWood and Hammer of its own.
        using var host = new Loaded("bronze", "Amber:Trophy", "TrophyForestTroll:Trophy", "BeardNone:Customization");
        PieceTable table = PieceManager.Instance.GetPieceTable("Hammer");
        Piece[] proxies = Proxies(table);
        Assert.Equal(new[] { "Item Stand (Horizontal)", "Item Stand (Vertical)" }, proxies.Select(p => p.m_name));
        Assert.All(proxies, p => Assert.Equal(PieceManager.Instance.AddPieceCategory("Item Stands"), p.m_category));

        // Each item shown gives a horizontal and a vertical entry. They are ordered without regard
        // to case, so bronze falls between Amber and FineWood. The troll trophy and the beard do
        // not appear.
        Assert.Equal(new[]
        {
            "Amber (Horizontal)", "Amber (Vertical)", "bronze (Horizontal)", "bronze (Vertical)",
            "FineWood (Horizontal)", "FineWood (Vertical)", "Hammer (Horizontal)", "Hammer (Vertical)"
        }, Loaded.OpenTab());
    }

    [Fact]
    public void ProxiesStayOutOfEveryOtherList()
    {
        using var host = new Loaded("Wood");
        World.OpenBuildMenu();
        // A null tab is the ordinary list of every piece: the real item stand must still show
        // there, and the proxies must not.
        World.SelectTab(null);
        Assert.DoesNotContain(Loaded.Shown(), n => n.StartsWith("Item Stand ("));
        Assert.Contains("$piece_itemstand", Loaded.Shown());
        World.Menu.SelectPieceList(BuildUi.PieceList.Materials);
        // Checking that the list is not empty keeps the next assertion from passing on an empty
        // menu.
        Assert.NotEmpty(World.ShownButtons());
        Assert.DoesNotContain(World.ShownButtons(), b => b.Piece.name.StartsWith(Plugin.PiecePrefix));
        World.Menu.SelectPieceList(BuildUi.PieceList.Hammer);
        // Wood, FineWood and Hammer, each horizontal and vertical, make the six entries.
        Assert.Equal(6, Loaded.OpenTab().Count);
    }

    [Fact]
    public void UnloadingUnhooksUnpatchesAndRemovesWhatItMade()
    {
        // This is not a using declaration, so the proxies can be taken before disposal and checked
        // after it.
        var host = new Loaded("Wood");
        PieceTable table = PieceManager.Instance.GetPieceTable("Hammer");
        Piece[] proxies = Proxies(table);
        host.Dispose();

        Assert.Null(Plugin.Instance);
        Assert.Empty(Proxies(table));
        // A destroyed proxy tests false, so each one must have been destroyed rather than only
        // dropped from the table.
        Assert.All(proxies, p => Assert.False(p));
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid));
        // A database change and a data-loaded event after unloading must not bring proxies back,
        // as a handler left subscribed would.
        World.AddItem("Stone");
        Jotunn.Main.OnGameDataLoaded();
        Assert.Empty(Proxies(table));
    }

    [Fact]
    public void RegisterLeavesOutItemsItCannotShowWithItsWarnings()
    {
        using var host = new Loaded("Wood");
        Localization.AddWord("$item_amber", "Amber stone");
        World.AddItem("AmberRaw").GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_amber";
        World.AddItem("Blank").GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_unknown";
        World.AddItem("NoData").GetComponent<ItemDrop>().m_itemData.m_shared = null;
        World.AddItem("NoIcons").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = null;
        GameObject bare = World.AddItem("NoModel", model: false);
        foreach (Renderer renderer in bare.GetComponentsInChildren<Renderer>(true)) Object.Destroy(renderer);
        GameObject loose = World.AddItem("Loose");
        // Loose stays a live item but leaves the item list, so Register reports it as not
        // registered in ObjectDB.
        ObjectDB.instance.m_items.Remove(loose);
        Jotunn.Main.OnGameDataLoaded();

        var names = Loaded.OpenTab().Where((n, i) => i % 2 == 0).ToList();
        // AmberRaw shows under its localized name, and Blank under its raw token because no word
        // exists for it. NoData, NoIcons and Loose are dropped with warnings, and NoModel is
        // dropped without one.
        Assert.Equal(new[] { "Amber stone (Horizontal)", "$item_unknown (Horizontal)", "FineWood (Horizontal)", "Hammer (Horizontal)", "Wood (Horizontal)" }, names);
        Assert.True(host.Warned("NoData / catalogue: Missing item data."));
        Assert.True(host.Warned("NoIcons / catalogue: Invalid item icon data."));
        Assert.True(host.Warned("Loose / catalogue: Item is not registered in ObjectDB."));
        Assert.False(host.Warned("NoModel"));
    }

    [Fact]
    public void RegisterRebuildsOnlyWhenTheDatabaseOrTheTableChanged()
    {
        using var host = new Loaded("Wood");
        int rebuilds = 0;
        Plugin.Instance.CatalogueInvalidated += () => rebuilds++;
        Jotunn.Main.OnGameDataLoaded();
        Assert.Equal(0, rebuilds);
        World.AddItem("Stone");
        Jotunn.Main.OnGameDataLoaded();
        Assert.Equal(1, rebuilds);

        // The old table is renamed and a copy without the proxies takes the Hammer table's name.
        // Register must then destroy the old proxies and add two to the new table.
        PieceTable old = PieceManager.Instance.GetPieceTable("Hammer");
        Piece[] oldProxies = Proxies(old);
        old.name = "_OldPieceTable";
        PieceTable fresh = Object.Instantiate(old.gameObject).GetComponent<PieceTable>();
        fresh.name = "_HammerPieceTable";
        fresh.m_pieces.RemoveAll(p => p.name.StartsWith(Plugin.PiecePrefix));
        World.AddItem("Flint");
        Jotunn.Main.OnGameDataLoaded();
        Assert.Empty(Proxies(old));
        Assert.All(oldProxies, p => Assert.False(p));
        Assert.Equal(2, Proxies(fresh).Length);
    }
}

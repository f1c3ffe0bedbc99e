// Job 4: a long catalogue scrolls in a virtual grid of pooled buttons; then the grid arithmetic,
// the ring of slots, the resize refresh and the show-all cache.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ItemStandMenu;
using UnityEngine;
using UnityEngine.UI;

public class ScrollTests : IDisposable
{
    // With the world's FineWood and Hammer: 102 items, 204 entries, 41 rows of 5 in a 500x400 view.
    private static readonly string[] Items = Enumerable.Range(0, 100).Select(i => $"Item{i:000}").ToArray();

    private static ScrollRect Scroll => World.Menu.m_pieceScrollRect;

    private static RectTransform Content => World.Menu.m_pieceButtonsContainer;

    // The remembered stand-tab position is static and outlives the plug-in: each test starts and
    // leaves at the top, as a fresh game would.
    public ScrollTests() => Dispose();

    public void Dispose() => AccessTools.Field(typeof(ProgressiveBuildMenu), "savedStandScroll").SetValue(null, 1f);

    private static string Entry(int index)
    {
        string item = index < 4 ? (index < 2 ? "FineWood" : "Hammer") : Items[index / 2 - 2];
        return item + (index % 2 == 0 ? " (Horizontal)" : " (Vertical)");
    }

    /// <summary>The shown buttons are entries first..last, each at its row and column (cells 90, spacing 5, padding 10).</summary>
    private static void AssertBound(int first, int last, int columns)
    {
        List<BuildUiPieceButton> shown = World.ShownButtons();
        Assert.Equal(Enumerable.Range(first, last - first + 1).Select(Entry), shown.Select(b => b.Piece.m_name));
        for (int i = first; i <= last; i++)
        {
            Vector2 position = ((RectTransform)shown[i - first].transform).anchoredPosition;
            Assert.Equal((10f + i % columns * 95f, -10f - i / columns * 95f), (position.x, position.y));
        }
    }

    [Fact]
    public void ScrollingHalfWayShowsTheMiddleRows()
    {
        using var host = new Loaded(Items);
        Loaded.OpenTab();
        Scroll.verticalNormalizedPosition = 0.5f;
        // Content 3910 in a 400 view: travel 1755 is row 18; the ring starts a row above, at entry 85.
        AssertBound(85, 119, 5);
    }

    [Fact]
    public void TheGridHoldsTwoRowsMoreThanTheViewAndTheContentCoversEveryMatch()
    {
        using (var host = new Loaded(Items))
        {
            Loaded.OpenTab();
            // (500 - 20 + 5) / 95 gives 5 columns, 400 / 95 gives 5 rows: (5 + 2) * 5 = 35 buttons.
            AssertBound(0, 34, 5);
            Assert.Equal(20f + 41 * 95f - 5f, Content.sizeDelta.y);
            Assert.False(Content.GetComponent<GridLayoutGroup>().enabled);
            Assert.False(Content.GetComponent<ContentSizeFitter>().enabled);
        }
        using (var host = new Loaded("Item000"))
        {
            Loaded.OpenTab();
            AssertBound(0, 5, 5);
            Assert.Equal(400f, Content.sizeDelta.y);
        }
    }

    [Fact]
    public void ScrollingRebindsOnlyTheSlotsWhoseEntryChangedAndKeepsThePositionPerSearch()
    {
        using var host = new Loaded(Items);
        Loaded.OpenTab();
        List<BuildUiPieceButton> top = World.ShownButtons();
        // Binding sets the icon white, so grey marks the buttons left alone.
        foreach (BuildUiPieceButton button in top) button.m_icon.color = Color.gray;
        // Travel 200 is row 2: the ring moves on one row and entries 35-39 take the slots of 0-4.
        Scroll.verticalNormalizedPosition = 1f - 200f / 3510f;
        AssertBound(5, 39, 5);
        Assert.Equal(top.Take(5), World.ShownButtons().Where(b => !b.m_icon.color.Equals(Color.gray)));

        // Row 36 at the bottom: the ring's last six slots lie past entry 203 and are hidden.
        Scroll.verticalNormalizedPosition = 0f;
        AssertBound(175, 203, 5);
        World.SelectTab(null);
        World.SelectTab(Loaded.StandTab);
        AssertBound(175, 203, 5);

        World.SelectTab(null);
        World.Search("Item09");
        World.SelectTab(Loaded.StandTab);
        Assert.Equal(1f, Scroll.verticalNormalizedPosition);
        Assert.Equal(Enumerable.Range(184, 20).Select(Entry), World.ShownButtons().Select(b => b.Piece.m_name));
    }

    [Fact]
    public void AResizedViewRebuildsTheGridOnTheNextFrame()
    {
        using var host = new Loaded(Items);
        Loaded.OpenTab();
        Scroll.viewport.sizeDelta = new Vector2(295f, 200f);
        Host.RunFrame();
        // (295 - 20 + 5) / 95 gives 2 columns (a third needs 300), 200 / 95 gives 3 rows: 10 buttons over 102 rows.
        AssertBound(0, 9, 2);
        Assert.Equal(20f + 102 * 95f - 5f, Content.sizeDelta.y);
    }

    [Fact]
    public void LeavingTheTabRestoresTheGridAndTheCachedShowAllButtonsUnlessThePiecesChanged()
    {
        using var host = new Loaded(Items);
        World.OpenBuildMenu();
        List<BuildUiPieceButton> showAll = World.Menu.m_pieceButtons.ToList();
        World.SelectTab(Loaded.StandTab);
        World.SelectTab(null);
        Assert.Equal(showAll, World.Menu.m_pieceButtons);
        Assert.All(showAll, b => Assert.True(b.gameObject.activeSelf));
        Assert.True(Content.GetComponent<GridLayoutGroup>().enabled);
        Assert.True(Content.GetComponent<ContentSizeFitter>().enabled);
        Assert.Equal(new Vector2(500f, 400f), Content.sizeDelta);

        // The player learns a new piece while on the tab: the cached set is stale.
        Loaded.OpenTab();
        GameObject bench = new GameObject("piece_workbench");
        bench.AddComponent<Piece>().m_name = "$piece_workbench";
        Loaded.Player.m_buildPieces.m_pieces.Add(bench);
        Loaded.Player.m_knownRecipes.Add("$piece_workbench");
        Loaded.Player.UpdateAvailablePiecesList();
        World.SelectTab(null);
        Assert.Equal(new[] { "$piece_itemstand", "$piece_itemstand", "$piece_workbench" }, Loaded.Shown());
    }
}

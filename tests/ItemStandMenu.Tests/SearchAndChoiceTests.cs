// Jobs 3, 6 and 14: searching the Item Stands tab, choosing an entry from it, and button setup
// leaving one language handler per button; then the rules they rest on.
using System.Linq;
using ItemStandMenu;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

public class SearchAndChoiceTests
{
    /// <summary>
    /// Reads the item a choice carries from the ShortcutPiece on the player's selected piece, so
    /// tests can check which item the shared proxy now holds.
    /// </summary>
    private static ShortcutPiece Selected => Loaded.Player.GetSelectedPiece().GetComponent<ShortcutPiece>();

    [Fact]
    public void TypingOnTheStandTabShowsRankedMatchesFromTheTop()
    {
        using var host = new Loaded("AnIron", "Iron", "IronNails", "Wood");
        // Hewer has no "iron" in its own name and is tied to the search only through the mod name
        // it is registered under, so it is expected to rank last.
        ModQuery.Register(World.AddItem("Hewer"), "IronWorks");
        // Fired after the registration, so the loaded-data handling already sees Hewer's mod.
        Jotunn.Main.OnGameDataLoaded();
        Loaded.OpenTab();
        var scroll = World.Menu.m_pieceScrollRect;
        int buttons = World.Menu.m_pieceButtonsContainer.childCount;
        // Starting at the bottom (0) lets the check after the search prove the search scrolled the
        // list to the top (1).
        scroll.verticalNormalizedPosition = 0f;

        World.Search("iron");
        // Ranking runs exact name, then prefix, then a match inside the name, then a mod-name
        // match; each item keeps its Horizontal entry before its Vertical one.
        Assert.Equal(new[]
        {
            "Iron (Horizontal)", "Iron (Vertical)", "IronNails (Horizontal)", "IronNails (Vertical)",
            "AnIron (Horizontal)", "AnIron (Vertical)", "Hewer (Horizontal)", "Hewer (Vertical)"
        }, Loaded.Shown());
        Assert.Equal(1f, scroll.verticalNormalizedPosition);
        // The plug-in rebinds its pooled buttons; a native rebuild would clone a new set.
        Assert.Equal(buttons, World.Menu.m_pieceButtonsContainer.childCount);

        // Padding and case alone do not make a new query, so the list is not redrawn and the
        // scroll position stays at 0.
        scroll.verticalNormalizedPosition = 0f;
        World.Search(" IRON ");
        Assert.Equal(0f, scroll.verticalNormalizedPosition);
        World.Search("");
        Assert.Equal(14, Loaded.Shown().Count);

        // On other tabs the game's own pieces are searched instead, so catalogue items such as
        // Wood give no match there.
        World.SelectTab(null);
        World.Search("stand");
        Assert.Equal(new[] { "$piece_itemstand", "$piece_itemstand" }, Loaded.Shown());
        World.Search("wood");
        Assert.Empty(Loaded.Shown());
    }

    [Fact]
    public void ClickingAnEntrySelectsItsProxyShowsTheItemAndClosesTheMenu()
    {
        using var host = new Loaded("Wood", "Stone");
        Loaded.OpenTab();
        Loaded.Button("Wood (Horizontal)").OnClick();
        Piece proxy = Loaded.Player.GetSelectedPiece();
        Assert.Equal(Plugin.PiecePrefix + "Horizontal", proxy.name);
        Assert.Equal("Wood", Selected.ItemPrefabName);
        Assert.False(Hud.IsPieceSelectionVisible());
        // The HUD piece info is filled on a frame update, not when the button is clicked.
        Host.RunFrame();
        Assert.Equal("Wood (Horizontal)", Hud.instance.m_pieceInfoName);
        Assert.Equal("Wood description", Hud.instance.m_pieceInfoDescription);
        Assert.Equal(new[] { "FineWood x1", "Wood x1" }, Hud.instance.m_pieceInfoRequirements);

        // Taken before the second choice, because the same proxy is reused and only its ghost is
        // replaced.
        GameObject ghost = Loaded.Ghost;
        Loaded.OpenTab();
        Loaded.Button("Stone (Horizontal)").OnClick();
        Assert.Same(proxy, Loaded.Player.GetSelectedPiece());
        // A destroyed Unity object compares as false, so this checks that the old ghost was
        // destroyed.
        Assert.False(ghost);
        // The preview must show the mesh under the chosen item's "attach" child, here Stone's.
        Assert.Same(World.Prefabs.transform.Find("Stone/attach").GetComponent<MeshFilter>().sharedMesh, Loaded.Previews().First().GetComponentInChildren<MeshFilter>(true).sharedMesh);
    }

    [Fact]
    public void SettingButtonsUpAgainLeavesOneLanguageHandlerEach()
    {
        using var host = new Loaded("Wood");
        Loaded.OpenTab();
        // Switching tabs and searching rebinds the pooled buttons several times before the count
        // is taken.
        World.SelectTab(null);
        World.Search("item");
        World.Search("stand");
        World.Search("");
        Loaded.OpenTab("wood");

        // The Unity bool test skips handlers whose button has been destroyed; each live button
        // must then appear exactly once.
        var handlers = Localization.OnLanguageChange.GetInvocationList().Where(d => d.Target is BuildUiPieceButton b && b).ToList();
        Assert.NotEmpty(handlers);
        Assert.All(handlers.GroupBy(d => d.Target), g => Assert.Single(g));
    }

    [Fact]
    public void ScoreValuesEachFieldAndRejectsARecordOnOneUnmatchedTerm()
    {
        using var host = new Loaded();
        ItemDrop sword = World.AddItem("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon).GetComponent<ItemDrop>();
        ItemDrop hood = World.AddItem("HelmetTroll", ItemDrop.ItemData.ItemType.Helmet).GetComponent<ItemDrop>();
        SearchIndex.Record blade = SearchIndex.Build("Iron Sword", "SwordIron", "Troll_Works", sword, true);
        SearchIndex.Record helmet = SearchIndex.Build("Troll Hood", "HelmetTroll", null, hood, false);
        int Score(SearchIndex.Record record, string query) => SearchIndex.Score(record, SearchIndex.Terms(query));

        // Underscores act as spaces, so "Iron_Sword" equals the display name "Iron Sword" in full
        // and gets the top score of 100.
        Assert.Equal(100, Score(blade, "Iron_Sword"));
        Assert.Equal(75, Score(blade, "IRON"));
        Assert.Equal(60, Score(blade, "sword"));
        // One term taken against the prefab name, not split at the hyphen; splitting would give 60
        // + 75 = 135.
        Assert.Equal(55, Score(blade, "sword-iron"));
        Assert.Equal(40, Score(blade, "dir"));
        // Item-type words score 30, so "weapons" matches the one-handed weapon and "armour"
        // matches the helmet.
        Assert.Equal(30, Score(blade, "weapons"));
        Assert.Equal(30, Score(helmet, "armour"));
        Assert.Equal(25, Score(blade, "works"));
        // The last argument to Build sets the orientation: blade was built as horizontal and
        // helmet as vertical, so "horizontal" rejects helmet with -1.
        Assert.Equal(10, Score(blade, "horizontal"));
        Assert.Equal(10, Score(helmet, "vert"));
        // Scores from separate terms add up, but a single term that matches nothing makes the
        // whole record -1.
        Assert.Equal(75 + 30, Score(blade, "iron weapon"));
        Assert.Equal(-1, Score(blade, "iron axe"));
        Assert.Equal(-1, Score(helmet, "horizontal"));
        // Terms made only of separators are dropped, so " - " leaves no terms and scores 0, not
        // -1.
        Assert.Equal(75, Score(blade, "iron - _"));
        Assert.Equal(0, Score(blade, " - "));
    }

    [Fact]
    public void SetSearchIgnoresTheSameTextApartFromCaseAndSpaces()
    {
        using var host = new Loaded("Iron", "Wood");
        // Returns true only when the normalised text changes; "  IRON " normalises to the current
        // "iron" and returns false.
        Assert.True(Plugin.Instance.SetSearch("iron"));
        Assert.False(Plugin.Instance.SetSearch("  IRON "));
        Assert.Equal(2, Plugin.Instance.MatchCount);
        Assert.True(Plugin.Instance.SetSearch(null));
        Assert.Equal(8, Plugin.Instance.MatchCount);
    }

    [Fact]
    public void OnTouchTheMenuClosesOnlyOnADoubleTap()
    {
        using var host = new Loaded("Wood");
        try
        {
            // A single tap on touch selects the entry but leaves the menu open for further
            // choices.
            ZInput.TouchActive = true;
            Loaded.OpenTab();
            Loaded.Button("Wood (Vertical)").OnClick();
            Assert.Equal("Wood", Selected.ItemPrefabName);
            Assert.True(Hud.IsPieceSelectionVisible());
            ZInput.DoubleTapped = true;
            Loaded.Button("Wood (Vertical)").OnClick();
            Assert.False(Hud.IsPieceSelectionVisible());
        }
        finally
        {
            // Resets the static input flags even on failure, so later tests do not run in touch
            // mode.
            ZInput.TouchActive = ZInput.DoubleTapped = false;
        }
    }

    [Fact]
    public void CatalogueEntriesHoverAsAvailableWhereOtherPiecesKeepTheGamesAnswer()
    {
        using var host = new Loaded("Wood");
        Loaded.OpenTab();
        // With no known recipes the game's stand piece is unavailable, but a catalogue entry must
        // still hover as available.
        Loaded.Player.m_knownRecipes.Clear();
        Loaded.Player.UpdateAvailablePiecesList();
        Assert.True(Loaded.Button("Wood (Horizontal)").OnHover());
        Assert.Equal("Wood (Horizontal)", Hud.instance.m_pieceInfoName);
        Assert.False(Loaded.Player.IsPieceAvailable(PrefabManager.Instance.GetPrefab("itemstand").GetComponent<Piece>()));
    }

    [Fact]
    public void AChoiceThatCannotBeMadeWarnsAndKeepsTheSelectionAndTheMenu()
    {
        using var host = new Loaded("Wood", "Stone", "Flint");
        Loaded.OpenTab();
        Loaded.Button("Wood (Vertical)").OnClick();
        Piece selected = Loaded.Player.GetSelectedPiece();
        Loaded.OpenTab();

        void AssertRefused(string button, string warning)
        {
            Loaded.Button(button).OnClick();
            Assert.True(host.Warned(warning));
            Assert.Same(selected, Loaded.Player.GetSelectedPiece());
            Assert.Equal("Wood", Selected.ItemPrefabName);
            Assert.True(Hud.IsPieceSelectionVisible());
        }

        // Removing Stone's item data makes the selection step fail for that item.
        ObjectDB.instance.m_items.Remove(ObjectDB.instance.GetItemPrefab("Stone"));
        AssertRefused("Stone (Vertical)", "Stone / selection: Missing proxy, menu piece or registered item data.");
        // A stand without an attachment point is refused before any selection is made.
        PrefabManager.Instance.GetPrefab("itemstand").GetComponent<ItemStand>().m_attachOther = null;
        AssertRefused("Flint (Vertical)", "Flint / itemstand: Missing stand or attachment point.");
        // With no known recipes, selecting the horizontal stand in the Hammer menu fails, so the
        // Wood entry on that stand is refused.
        Loaded.Player.m_knownRecipes.Clear();
        Loaded.Player.UpdateAvailablePiecesList();
        AssertRefused("Wood (Horizontal)", "Wood / itemstandh: Could not select item from the Hammer menu.");
    }
}

// Stand-in for the game: the build menu's part of the shared world (Hud, BuildUi, scroll view, button prefab) and a player's menu actions.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static partial class World
{
    public static BuildUi Menu => Hud.instance ? Hud.instance.m_buildUi : null;

    /// <summary>
    /// Builds the Hud and its closed build menu: a 500x400 scroll view whose content holds a grid
    /// (cells 90x90, spacing 5, padding 10) and a size fitter, a search field, and an inactive button prefab.
    /// </summary>
    public static void CreateMenu()
    {
        Hud hud = new GameObject("Hud").AddComponent<Hud>();
        RectTransform menuRect = Rect("BuildMenu", hud.transform, new Vector2(500f, 460f));
        BuildUi ui = menuRect.gameObject.AddComponent<BuildUi>();
        hud.m_buildHud = ui.gameObject;
        hud.m_buildUi = ui;

        RectTransform scrollRect = Rect("PieceScroll", menuRect, new Vector2(500f, 400f));
        ScrollRect scroll = scrollRect.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = Rect("Viewport", scrollRect, new Vector2(500f, 400f));
        RectTransform content = Rect("Content", scroll.viewport, new Vector2(500f, 400f));
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        scroll.content = content;
        GridLayoutGroup grid = content.gameObject.AddComponent<GridLayoutGroup>();
        grid.cellSize = new Vector2(90f, 90f);
        grid.spacing = new Vector2(5f, 5f);
        grid.padding = new RectOffset(10, 10, 10, 10);
        content.gameObject.AddComponent<ContentSizeFitter>();

        GameObject prefab = Rect("PieceButton", menuRect, new Vector2(90f, 90f)).gameObject;
        prefab.SetActive(false);
        BuildUiPieceButton button = prefab.AddComponent<BuildUiPieceButton>();
        button.m_icon = Rect("Icon", prefab.transform, new Vector2(80f, 80f)).gameObject.AddComponent<Image>();
        button.m_upgradeArrow = Rect("UpgradeArrow", prefab.transform, new Vector2(20f, 20f)).gameObject.AddComponent<Image>();
        button.m_favoriteStar = Rect("FavoriteStar", prefab.transform, new Vector2(20f, 20f)).gameObject.AddComponent<Image>();

        ui.m_pieceScrollRect = scroll;
        ui.m_pieceButtonsContainer = content;
        ui.m_pieceButtonPrefab = prefab;
        ui.gameObject.SetActive(false);
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 size)
    {
        RectTransform rect = new GameObject(name).AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        return rect;
    }

    /// <summary>Opens the build menu of the local player's equipped tool (the Hammer).</summary>
    public static void OpenBuildMenu()
    {
        Menu.OpenBuildMenu();
    }

    /// <summary>Clicks the tab with this display token (null: show all); false when the menu has no such tab.</summary>
    public static bool SelectTab(string displayToken)
    {
        if (displayToken != null) return Menu.SelectTab(displayToken);
        Menu.SelectTag(-1);
        return true;
    }

    /// <summary>Types into the search field, which raises its change handler.</summary>
    public static void Search(string text)
    {
        Menu.m_searchField.text = text;
    }

    /// <summary>
    /// The active piece buttons as the player sees them: in list order while the grid lays them out,
    /// by position (rows top down, then left to right) when they are placed by hand.
    /// </summary>
    public static List<BuildUiPieceButton> ShownButtons()
    {
        BuildUi ui = Menu;
        IEnumerable<BuildUiPieceButton> shown = ui.m_pieceButtons.Where(b => b && b.gameObject.activeSelf);
        GridLayoutGroup grid = ui.m_pieceButtonsContainer.GetComponent<GridLayoutGroup>();
        if (grid && grid.enabled) return shown.ToList();
        return shown.OrderBy(b => -((RectTransform)b.transform).anchoredPosition.y)
            .ThenBy(b => ((RectTransform)b.transform).anchoredPosition.x).ToList();
    }
}

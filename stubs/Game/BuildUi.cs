// Stand-in for the game: the build menu (tabs, search field, pooled piece buttons, selection).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BuildUi : MonoBehaviour
{
    public enum PieceList
    {
        Hammer = 0,
        Materials = 1
    }

    /// <summary>A list of tabs and the pieces under each (by usage or by material).</summary>
    public interface IPieceList
    {
        int TagCount { get; }
        string GetTagDisplayName(int index);
        int GetTagIdByIndex(int index);
        void UpdateAvailableTags(PieceTable pieceTable);
        void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut);
    }

    /// <summary>The search box: setting text raises onValueChanged, as an input field does.</summary>
    public sealed class SearchField
    {
        private string m_text = "";
        public event Action<string> onValueChanged;

        public string text
        {
            get => m_text;
            set
            {
                value = value ?? "";
                if (value == m_text) return;
                m_text = value;
                onValueChanged?.Invoke(value);
            }
        }

        public void SetTextWithoutNotify(string value)
        {
            m_text = value ?? "";
        }
    }

    public ScrollRect m_pieceScrollRect;
    public SearchField m_searchField = new SearchField();
    public int m_currentTagId = -1;
    public PieceList m_currentPieceList = PieceList.Hammer;
    public List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();
    public RectTransform m_pieceButtonsContainer;
    public GameObject m_pieceButtonPrefab;
    public PieceTable m_currentBuildTool;
    public Stack<BuildUiPieceButton> m_pieceButtonPool = new Stack<BuildUiPieceButton>();
    public ByUsagePieceList m_byUsagePieceList = new ByUsagePieceList();
    public ByMaterialPieceList m_byMaterialPieceList = new ByMaterialPieceList();
    private readonly List<Piece> m_pieces = new List<Piece>();

    private IPieceList CurrentList => m_currentPieceList == PieceList.Hammer ? (IPieceList)m_byUsagePieceList : m_byMaterialPieceList;

    private void Awake()
    {
        m_searchField.onValueChanged += UpdateSearch;
    }

    /// <summary>Opens the menu for the local player's build tool, keeping the current tab while it exists.</summary>
    public void OpenBuildMenu()
    {
        Player player = Player.m_localPlayer;
        if (!player || !player.m_buildPieces) return;
        m_currentBuildTool = player.m_buildPieces;
        player.UpdateAvailablePiecesList();
        m_byUsagePieceList.UpdateAvailableTags(m_currentBuildTool);
        m_byMaterialPieceList.UpdateAvailableTags(m_currentBuildTool);
        if (FindTab(m_currentTagId) < 0) m_currentTagId = -1;
        gameObject.SetActive(true);
        UpdatePieceButtons();
    }

    public void SelectPieceList(PieceList list)
    {
        m_currentPieceList = list;
        m_currentTagId = -1;
        UpdatePieceButtons();
    }

    /// <summary>Shows a tab by its tag id (-1: all pieces).</summary>
    public void SelectTag(int tagId)
    {
        m_currentTagId = tagId;
        UpdatePieceButtons();
    }

    /// <summary>Shows the current list's tab with this display token; false when there is none.</summary>
    public bool SelectTab(string displayToken)
    {
        IPieceList list = CurrentList;
        for (int i = 0; i < list.TagCount; i++)
        {
            if (list.GetTagDisplayName(i) != displayToken) continue;
            SelectTag(list.GetTagIdByIndex(i));
            return true;
        }
        return false;
    }

    private int FindTab(int tagId)
    {
        IPieceList list = CurrentList;
        for (int i = 0; i < list.TagCount; i++)
            if (list.GetTagIdByIndex(i) == tagId) return i;
        return -1;
    }

    /// <summary>The search field's change handler: keeps the term and rebuilds the buttons.</summary>
    public void UpdateSearch(string term)
    {
        m_searchField.SetTextWithoutNotify(term);
        UpdatePieceButtons();
    }

    /// <summary>Recycles the live buttons, then sets up one button per piece of the current tag that matches the search.</summary>
    private void UpdatePieceButtons()
    {
        foreach (BuildUiPieceButton button in m_pieceButtons)
        {
            if (!button) continue;
            button.gameObject.SetActive(false);
            m_pieceButtonPool.Push(button);
        }
        m_pieceButtons.Clear();
        CurrentList.GetAvailablePiecesWithTag(m_currentTagId, m_currentBuildTool, m_pieces);
        string term = m_searchField.text.Trim().ToLowerInvariant();
        foreach (Piece piece in m_pieces)
        {
            if (!piece) continue;
            BuildUiPieceButton button = null;
            while (!button && m_pieceButtonPool.Count > 0) button = m_pieceButtonPool.Pop();
            if (!button) button = Instantiate(m_pieceButtonPrefab, m_pieceButtonsContainer).GetComponent<BuildUiPieceButton>();
            button.gameObject.SetActive(true);
            button.Setup(piece, this);
            if (term.Length > 0 && !button.m_searchTerm.Contains(term))
            {
                button.gameObject.SetActive(false);
                m_pieceButtonPool.Push(button);
                continue;
            }
            m_pieceButtons.Add(button);
        }
        ConfigureButtonNavigation();
    }

    /// <summary>Links each live button to its neighbours in the list.</summary>
    private void ConfigureButtonNavigation()
    {
        for (int i = 0; i < m_pieceButtons.Count; i++)
        {
            BuildUiPieceButton button = m_pieceButtons[i];
            if (!button) continue;
            button.m_navLeft = i > 0 ? m_pieceButtons[i - 1] : null;
            button.m_navRight = i + 1 < m_pieceButtons.Count ? m_pieceButtons[i + 1] : null;
        }
    }

    /// <summary>Selects the clicked piece and closes the menu (with touch input, only on a double tap).</summary>
    public void OnSelectPiece(Piece piece)
    {
        Player player = Player.m_localPlayer;
        if (!player || !player.SetSelectedPiece(piece)) return;
        if (!ZInput.IsTouchActive() || ZInput.HasDoubleTapped())
        {
            player.PlayButtonSound();
            Hud.CloseBuildUi();
        }
    }
}

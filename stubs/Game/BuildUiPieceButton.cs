// Stand-in for the game: one piece button of the build menu (icon, search term, click and hover).
using UnityEngine;
using UnityEngine.UI;

public class BuildUiPieceButton : MonoBehaviour
{
    public Image m_icon;
    public Image m_upgradeArrow;
    public Image m_favoriteStar;
    public BuildUi m_buildUi;
    public BuildUiPieceButton m_navLeft;
    public BuildUiPieceButton m_navRight;
    /// <summary>The piece's translated name in lower case, matched against the search.</summary>
    public string m_searchTerm = "";

    public Piece Piece { get; private set; }

    /// <summary>Shows the piece: icon (greyed when the player cannot build it), no arrow or star.</summary>
    public void Setup(Piece pieceInfo, BuildUi buildUi)
    {
        Piece = pieceInfo;
        m_buildUi = buildUi;
        Player player = Player.m_localPlayer;
        if (m_icon)
        {
            m_icon.sprite = pieceInfo.m_icon;
            m_icon.color = player && player.HaveRequirements(pieceInfo, Player.RequirementMode.CanBuild) ? Color.white : Color.gray;
        }
        if (m_upgradeArrow) m_upgradeArrow.gameObject.SetActive(false);
        if (m_favoriteStar) m_favoriteStar.gameObject.SetActive(false);
        RefreshSearchTerm();
        Localization.OnLanguageChange += RefreshSearchTerm;
    }

    public void RefreshSearchTerm()
    {
        m_searchTerm = Piece ? (Localization.Translate(Piece.m_name) ?? "").ToLowerInvariant() : "";
    }

    public void OnClick()
    {
        if (m_buildUi && Piece) m_buildUi.OnSelectPiece(Piece);
    }

    /// <summary>Hovering fills the piece info panel; returns whether the piece shows as available.</summary>
    public bool OnHover()
    {
        Player player = Player.m_localPlayer;
        bool available = player && Piece && player.IsPieceAvailable(Piece);
        if (Hud.instance) Hud.instance.SetupPieceInfo(Piece);
        return available;
    }
}

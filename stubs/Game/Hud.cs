// Stand-in for the game: the HUD, holding the build menu and the piece info panel.
using System.Collections.Generic;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_buildHud;
    public BuildUi m_buildUi;
    /// <summary>What the piece info panel shows: name, description and one "Name xN" line per requirement.</summary>
    public string m_pieceInfoName = "";
    public string m_pieceInfoDescription = "";
    public List<string> m_pieceInfoRequirements = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public static bool IsPieceSelectionVisible()
    {
        return instance && instance.m_buildHud && instance.m_buildHud.activeSelf;
    }

    public static void CloseBuildUi()
    {
        if (instance && instance.m_buildHud) instance.m_buildHud.SetActive(false);
    }

    /// <summary>With the menu closed, the panel shows the selected piece.</summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player && !IsPieceSelectionVisible()) SetupPieceInfo(player.GetSelectedPiece());
    }

    public void SetupPieceInfo(Piece piece)
    {
        m_pieceInfoName = piece ? Localization.Translate(piece.m_name) : "";
        m_pieceInfoDescription = piece ? Localization.Translate(piece.m_description) : "";
        m_pieceInfoRequirements.Clear();
        if (!piece || piece.m_resources == null) return;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement == null || !requirement.m_resItem) continue;
            string name = requirement.m_resItem.m_itemData?.m_shared?.m_name ?? requirement.m_resItem.name;
            m_pieceInfoRequirements.Add(Localization.Translate(name) + " x" + requirement.m_amount);
        }
    }
}

// Stand-in for the game: the build menu's by-material list, one tab per first-requirement item.
using System.Collections.Generic;

/// <summary>
/// Groups available pieces into tabs by the item name of their first requirement; a tab's id is its
/// index, and -1 selects every piece.
/// </summary>
public class ByMaterialPieceList : BuildUi.IPieceList
{
    private readonly List<string> m_tags = new List<string>();

    public int TagCount => m_tags.Count;

    public void UpdateAvailableTags(PieceTable pieceTable)
    {
        m_tags.Clear();
        if (!pieceTable) return;
        foreach (Piece piece in pieceTable.m_availablePieces)
            if (piece && !m_tags.Contains(Material(piece))) m_tags.Add(Material(piece));
    }

    public string GetTagDisplayName(int index)
    {
        return m_tags[index];
    }

    public int GetTagIdByIndex(int index)
    {
        return index;
    }

    /// <summary>The available pieces whose first requirement is the tag's item (-1: all).</summary>
    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        resultOut.Clear();
        if (!pieceTable) return;
        foreach (Piece piece in pieceTable.m_availablePieces)
            if (piece && (tagId == -1 || tagId >= 0 && tagId < m_tags.Count && Material(piece) == m_tags[tagId])) resultOut.Add(piece);
    }

    private static string Material(Piece piece)
    {
        Piece.Requirement[] resources = piece.m_resources;
        return resources != null && resources.Length > 0 && resources[0] != null && resources[0].m_resItem ? resources[0].m_resItem.name : "";
    }
}

// Stand-in for the game: the build menu's by-usage list, one tab per category of the available pieces.
using System.Collections.Generic;

public class ByUsagePieceList : BuildUi.IPieceList
{
    /// <summary>Display tokens of categories added by mods (Jotunn writes here); others use "$piece_category_name".</summary>
    public static readonly Dictionary<Piece.PieceCategory, string> CategoryTokens = new Dictionary<Piece.PieceCategory, string>();

    private readonly List<Piece.PieceCategory> m_tags = new List<Piece.PieceCategory>();

    public int TagCount => m_tags.Count;

    public void UpdateAvailableTags(PieceTable pieceTable)
    {
        m_tags.Clear();
        if (!pieceTable) return;
        foreach (Piece piece in pieceTable.m_availablePieces)
            if (piece && !m_tags.Contains(piece.m_category)) m_tags.Add(piece.m_category);
        m_tags.Sort();
    }

    public string GetTagDisplayName(int index)
    {
        Piece.PieceCategory category = m_tags[index];
        return CategoryTokens.TryGetValue(category, out string token) ? token : "$piece_category_" + category.ToString().ToLowerInvariant();
    }

    public int GetTagIdByIndex(int index)
    {
        return (int)m_tags[index];
    }

    /// <summary>The available pieces of the tag's category (-1: all), in the table's order.</summary>
    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        resultOut.Clear();
        if (!pieceTable) return;
        foreach (Piece piece in pieceTable.m_availablePieces)
            if (piece && (tagId == -1 || (int)piece.m_category == tagId)) resultOut.Add(piece);
    }
}

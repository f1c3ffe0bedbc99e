// Stand-in for the game: a build tool's pieces and the ones its player may build now.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_availablePieces = new List<Piece>();

    /// <summary>
    /// Rebuilds the available list in m_pieces order: every piece whose name is a known recipe (all of them
    /// when placement is free), leaving out, when hideUnavailable, those the player cannot almost build.
    /// </summary>
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (piece && (noPlacementCost || (knownRecipies.Contains(piece.m_name)
                && (!hideUnavailable || player.HaveRequirements(piece, Player.RequirementMode.CanAlmostBuild)))))
            {
                m_availablePieces.Add(piece);
            }
        }
    }

    public bool IsPieceAvailable(Piece piece)
    {
        return m_availablePieces.Contains(piece);
    }
}

// Stand-in for the game: a buildable piece with its menu data and building costs, and the crafting station type.
using System;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Max = 5,
        All = 100
    }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0,
        Crafting = 1,
        Building = 2,
        Furniture = 4,
        Misc = 8,
        Wagon = 16
    }

    /// <summary>An amount of one item needed to build (or, per level, to upgrade) a piece.</summary>
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    /// <summary>The global key that makes this piece free to build.</summary>
    public GlobalKeys FreeBuildKey()
    {
        return GlobalKeys.NoBuildCost;
    }
}

/// <summary>A workbench or other station that a piece may need nearby.</summary>
public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

// Stand-in for the game: the local player with its inventory, known recipes, selected piece, placement ghost and building.
using System.Collections.Generic;
using UnityEngine;

public partial class Player : MonoBehaviour
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public static Player m_localPlayer;
    /// <summary>The piece table of the equipped build tool.</summary>
    public PieceTable m_buildPieces;
    /// <summary>Names (m_name tokens) of the pieces the player may build.</summary>
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    /// <summary>Shared names of the materials the player has met.</summary>
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public bool m_noPlacementCost;
    /// <summary>How many times a button sound was played (there is no audio).</summary>
    public int m_buttonSounds;

    private readonly Inventory m_inventory = new Inventory();
    private Piece m_selectedPiece;
    private GameObject m_placementGhost;

    public bool PlacementCostDisabled => m_noPlacementCost;

    private void Awake()
    {
        m_localPlayer = this;
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public void PlayButtonSound()
    {
        m_buttonSounds++;
    }

    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces)
        {
            m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
        }
    }

    public bool IsPieceAvailable(Piece piece)
    {
        return m_buildPieces && m_buildPieces.IsPieceAvailable(piece);
    }

    public Piece GetSelectedPiece()
    {
        return m_selectedPiece;
    }

    /// <summary>Selects an available piece of the tool and builds its ghost; false when it is not available.</summary>
    public bool SetSelectedPiece(Piece piece)
    {
        if (!piece || !IsPieceAvailable(piece))
        {
            return false;
        }
        if (m_selectedPiece != piece)
        {
            m_selectedPiece = piece;
            SetupPlacementGhost();
        }
        return true;
    }

    /// <summary>Replaces the ghost with a copy of the selected piece whose net views get no ZDO.</summary>
    private void SetupPlacementGhost()
    {
        if (m_placementGhost)
        {
            Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        Piece piece = GetSelectedPiece();
        if (!piece)
        {
            return;
        }
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = Instantiate(piece.gameObject);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        m_placementGhost.name = piece.gameObject.name;
    }

    /// <summary>Builds a copy of the piece at pos (it wakes there), then charges the selected piece's cost.</summary>
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        Instantiate(piece.gameObject, pos, rot);
        Piece selected = GetSelectedPiece();
        if (selected && !PlacementCostDisabled)
        {
            ConsumeResources(selected.m_resources, 0, -1);
        }
        return true;
    }

    /// <summary>Removes each requirement's amount at this quality level from the inventory.</summary>
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            int amount = requirement.m_resItem ? requirement.GetAmount(qualityLevel) : 0;
            if (amount > 0)
            {
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
            }
        }
    }

    /// <summary>
    /// CanBuild: every amount is in the inventory; CanAlmostBuild: at least one of each; IsKnown: each material
    /// is known. The piece's free-build key makes the build checks pass.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode != RequirementMode.IsKnown && ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
        {
            return true;
        }
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (!requirement.m_resItem || requirement.m_amount <= 0)
            {
                continue;
            }
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            int count = m_inventory.CountItems(name);
            if (mode == RequirementMode.CanBuild ? count < requirement.m_amount
                : mode == RequirementMode.CanAlmostBuild ? count == 0
                : !m_knownMaterial.Contains(name) && count == 0)
            {
                return false;
            }
        }
        return true;
    }
}

/// <summary>The player's items, in stacks that merge by shared name and quality.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Adds amount of the prefab's item.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop || amount <= 0)
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData stack = m_inventory.Find(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality);
        if (stack != null)
        {
            stack.m_stack += item.m_stack;
        }
        else
        {
            m_inventory.Add(item);
        }
        return true;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    /// <summary>How many items with this shared name (and quality, unless -1) the inventory holds.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    /// <summary>Removes up to amount items with this shared name (and quality, unless -1).</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount > 0 && item.m_shared.m_name == name && (itemQuality < 0 || item.m_quality == itemQuality))
            {
                int taken = Mathf.Min(item.m_stack, amount);
                amount -= taken;
                RemoveItem(item, taken);
            }
        }
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        RemoveItem(item, 1);
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
    }
}

// Stand-in for the game: a stand that takes an item from a player, saves it on its ZDO and shows the item's attach model.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    [Flags]
    public enum PieceOrientationType
    {
        Horizontal = 1,
        Vertical = 2
    }

    /// <summary>An extra offset, rotation and scale for the shown item.</summary>
    [Serializable]
    public class OrientationSettings
    {
        public Vector3 m_position;
        public Vector3 m_rotation;
        public Vector3 m_scale = Vector3.one;
    }

    public ZNetView m_netViewOverride;
    /// <summary>The plate where items are attached.</summary>
    public Transform m_attachOther;
    public PieceOrientationType m_orientationType = PieceOrientationType.Vertical;
    public List<OrientationSettings> m_orientations = new List<OrientationSettings>();
    /// <summary>The shared name of the item shown, empty when none.</summary>
    public string m_currentItemName = "";

    private ZNetView m_nview;
    private int m_visualHash;
    private int m_visualVariant;
    private int m_orientation;
    private GameObject m_visualItem;
    private ItemDrop.ItemData m_queuedItem;
    private Player m_queuedAttachPlayer;

    private void Awake()
    {
        m_nview = m_netViewOverride ? m_netViewOverride : GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<int, int, int, int>("SetVisualItem", RPC_SetVisualItem);
    }

    /// <summary>Queues the item and attaches it; false when something is attached or the item has no attach model.</summary>
    public bool UseItem(Player user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || item == null || !GetAttachPrefab(item.m_dropPrefab))
        {
            return false;
        }
        m_queuedItem = item;
        m_queuedAttachPlayer = user;
        UpdateAttach();
        return true;
    }

    /// <summary>Moves one of the queued item from its player onto the stand and shows it everywhere.</summary>
    private void UpdateAttach()
    {
        ItemDrop.ItemData queued = m_queuedItem;
        Player user = m_queuedAttachPlayer;
        m_queuedItem = null;
        m_queuedAttachPlayer = null;
        if (queued == null || !queued.m_dropPrefab || !m_nview || !m_nview.IsOwner() || HaveAttachment())
        {
            return;
        }
        ItemDrop.ItemData item = queued.Clone();
        item.m_stack = 1;
        if (user)
        {
            user.GetInventory().RemoveOneItem(queued);
        }
        int hash = item.m_dropPrefab.name.GetStableHashCode();
        m_nview.GetZDO().Set(ZDOVars.s_item, hash);
        ItemDrop.SaveToZDO(item, m_nview.GetZDO());
        m_nview.InvokeRPC(ZNetView.Everybody, "SetVisualItem", hash, item.m_variant, item.m_quality, 0);
    }

    public bool HaveAttachment()
    {
        return GetAttachedItem() != 0;
    }

    /// <summary>The stable hash of the attached item's prefab name, 0 when none.</summary>
    public int GetAttachedItem()
    {
        return m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_item) : 0;
    }

    private void RPC_SetVisualItem(long sender, int hash, int variant, int quality, int orientation)
    {
        SetVisualItem(hash, variant, orientation);
    }

    /// <summary>Replaces the shown model with the attach model of the item with this hash (none for 0).</summary>
    public void SetVisualItem(int itemHash, int variant, int orientation)
    {
        if (m_visualHash == itemHash && m_visualVariant == variant && m_orientation == orientation)
        {
            return;
        }
        m_visualHash = itemHash;
        m_visualVariant = variant;
        m_orientation = orientation;
        m_currentItemName = "";
        if (m_visualItem)
        {
            Destroy(m_visualItem);
            m_visualItem = null;
        }
        if (itemHash == 0)
        {
            return;
        }
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        if (!prefab)
        {
            Debug.LogWarning("Missing item prefab " + itemHash);
            return;
        }
        GameObject attachPrefab = GetAttachPrefab(prefab);
        if (!attachPrefab)
        {
            Debug.LogWarning("Failed to get attach prefab for item " + prefab.name);
            return;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
        m_currentItemName = item.m_shared.m_name;
        GameObject attach = GetAttachGameObject(attachPrefab);
        m_visualItem = Instantiate(attach, GetAttach(item), false);
        Transform visual = m_visualItem.transform;
        visual.localPosition = attach.transform.localPosition;
        visual.localRotation = attach.transform.localRotation;
        visual.localScale = Vector3.Scale(attach.transform.localScale, item.GetScale());
        List<OrientationSettings> settings = new List<OrientationSettings>();
        GetOrientationSettings(item, ref settings);
        if (orientation >= 0 && orientation < settings.Count)
        {
            visual.localPosition += settings[orientation].m_position;
            visual.localRotation *= Quaternion.Euler(settings[orientation].m_rotation);
            visual.localScale = Vector3.Scale(visual.localScale, settings[orientation].m_scale);
        }
        m_visualItem.SetActive(true);
    }

    /// <summary>The item's child named "attach", or null.</summary>
    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform attach = item ? item.transform.Find("attach") : null;
        return attach ? attach.gameObject : null;
    }

    /// <summary>The object to show for an attach prefab.</summary>
    public static GameObject GetAttachGameObject(GameObject prefab)
    {
        return prefab;
    }

    public Transform GetAttach(ItemDrop.ItemData item)
    {
        return m_attachOther;
    }

    public void GetOrientationSettings(ItemDrop.ItemData item, ref List<OrientationSettings> list)
    {
        if (list == null)
        {
            list = new List<OrientationSettings>();
        }
        list.Clear();
        list.AddRange(m_orientations);
    }
}

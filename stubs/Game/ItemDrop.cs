// Stand-in for the game: an item prefab's component with its item data, shared data and skill types.
using System;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Writes the item's own values onto a ZDO; index >= 0 prefixes the keys for a slot.</summary>
    public static void SaveToZDO(ItemData itemData, ZDO zdo, int index = -1)
    {
        zdo.Set(Key("durability", index), itemData.m_durability);
        zdo.Set(Key("stack", index), itemData.m_stack);
        zdo.Set(Key("quality", index), itemData.m_quality);
        zdo.Set(Key("variant", index), itemData.m_variant);
    }

    private static int Key(string name, int index)
    {
        return (index < 0 ? name : index + "_" + name).GetStableHashCode();
    }

    /// <summary>One stack of an item: its own values plus the data shared by every item of its kind.</summary>
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
            Trinket = 24
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public SharedData m_shared = new SharedData();
        /// <summary>The item's prefab; set when the item enters an inventory, not on prefabs.</summary>
        [NonSerialized]
        public GameObject m_dropPrefab;

        /// <summary>A copy of this stack that shares the same SharedData.</summary>
        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public Sprite GetIcon()
        {
            return m_shared.m_icons[m_variant];
        }

        public Vector3 GetScale()
        {
            float scale = 1f + (m_quality - 1) * m_shared.m_scaleByQuality;
            return new Vector3(scale, scale, scale);
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public float m_scaleByQuality;
            /// <summary>The build pieces of a tool such as the Hammer.</summary>
            public PieceTable m_buildPieces;
        }
    }
}

/// <summary>The game's skills; only their types are needed here.</summary>
public class Skills
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14
    }
}

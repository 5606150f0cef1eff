// Stand-in for the game's ItemDrop: an item lying in the world, and ItemData, one stack of an item kind (no game here).
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            Attach_Atgeir,
            Fish,
            TwoHandedWeaponLeft,
            AmmoNonEquipable,
            Trinket
        }

        // What every stack of one item kind shares.
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_value;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public bool m_questItem;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        // A copy with its own custom data; the shared data stays shared.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        // Same kind: same name, quality and world level, so the two may share a stack.
        public bool IsSameType(ItemData other)
        {
            return other != null && other.m_shared.m_name == m_shared.m_name
                && other.m_quality == m_quality && other.m_worldLevel == m_worldLevel;
        }

        public float GetWeight(int worldLevel)
        {
            return m_shared.m_weight * m_stack;
        }

        public Sprite GetIcon()
        {
            return m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.None:
                case ItemType.Material:
                case ItemType.Consumable:
                case ItemType.Trophy:
                case ItemType.Misc:
                case ItemType.Fish:
                case ItemType.AmmoNonEquipable:
                    return false;
                default:
                    return true;
            }
        }
    }
}

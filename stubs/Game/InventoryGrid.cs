// Stand-in for the game's InventoryGrid (one slot element per grid cell), InventoryElement and UIInputHandler (no game here).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour
{
    // The keys held while clicking: Shift splits, Ctrl moves, else a plain select.
    public enum Modifier
    {
        Select,
        Split,
        Move
    }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onReleased;
    public Action<InventoryGrid, Vector2i> m_onEnter;
    public Func<ItemDrop.ItemData, bool> CanDropDragOntoItem;
    public UIGroupHandler m_uiGroup;
    public Component m_ensureVisible;

    private List<InventoryElement> m_elements = new List<InventoryElement>();
    private int m_width = -1;
    private int m_height = -1;
    private Inventory m_inventory;

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // Makes the slots when the grid's size changes, then shows each slot's item; the held item is drawn faded.
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        int w = inventory.GetWidth();
        int h = inventory.GetHeight();
        if (w != m_width || h != m_height || m_elements.Count != w * h)
        {
            foreach (InventoryElement old in m_elements)
            {
                if (old != null)
                {
                    old.transform.SetParent(null, false);
                    Destroy(old.gameObject);
                }
            }
            m_elements.Clear();
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    GameObject go = Instantiate(m_elementPrefab, m_gridRoot, false);
                    ((RectTransform)go.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    UIInputHandler input = go.GetComponent<UIInputHandler>();
                    input.m_onLeftClick = OnLeftClick;
                    input.m_onRightClick = OnRightClick;
                    m_elements.Add(go.GetComponent<InventoryElement>());
                }
            }
            m_width = w;
            m_height = h;
        }
        // Only the icon, amount and worn mark are drawn; the game's slots also show durability,
        // quality and a tooltip.
        for (int i = 0; i < m_elements.Count; i++)
        {
            InventoryElement e = m_elements[i];
            ItemDrop.ItemData item = inventory.GetItemAt(i % w, i / w);
            e.m_icon.enabled = item != null;
            e.m_equiped.SetActive(item != null && item.m_equipped);
            if (item == null)
            {
                e.m_amount.text = "";
                continue;
            }
            e.m_icon.sprite = item.GetIcon();
            e.m_icon.color = item == dragItem ? new Color(1f, 1f, 1f, 0.4f) : Color.white;
            e.m_amount.text = item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
        }
    }

    private void OnLeftClick(UIInputHandler element)
    {
        Modifier mod = ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift) ? Modifier.Split
            : ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl) ? Modifier.Move
            : Modifier.Select;
        Vector2i pos = Pos(element);
        if (pos.x >= 0)
        {
            m_onSelected(this, m_inventory.GetItemAt(pos.x, pos.y), pos, mod);
        }
    }

    private void OnRightClick(UIInputHandler element)
    {
        Vector2i pos = Pos(element);
        if (pos.x >= 0)
        {
            m_onRightClick(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
        }
    }

    private Vector2i Pos(UIInputHandler element)
    {
        int i = m_elements.IndexOf(element.GetComponent<InventoryElement>());
        return i < 0 ? new Vector2i(-1, -1) : new Vector2i(i % m_width, i / m_width);
    }
}

// One slot: the item's icon, its amount and the worn mark.
public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public TMP_Text m_amount;
    public GameObject m_equiped;
}

// Passes a slot's mouse clicks on: left and right.
public class UIInputHandler : MonoBehaviour, IPointerClickHandler
{
    public Action<UIInputHandler> m_onLeftClick;
    public Action<UIInputHandler> m_onRightClick;

    /// <summary>
    /// Only left and right clicks are passed on; the game's handler also reports presses, releases
    /// and the pointer entering or leaving a slot.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            m_onLeftClick(this);
        }
        else if (eventData.button == PointerEventData.InputButton.Right)
        {
            m_onRightClick(this);
        }
    }
}

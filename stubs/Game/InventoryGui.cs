// Stand-in for the game's InventoryGui: the inventory screen (bag, chest window, held item, split dialog) as the game's prefab builds it (no game here).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    private static InventoryGui m_instance;

    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public InventoryGrid m_playerGrid;
    public RectTransform m_container;
    public TextMeshProUGUI m_containerName;
    public Button m_takeAllButton;
    public SplitDialog m_splitDialog;

    private InventoryGrid m_containerGrid;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private GameObject m_dragGo;
    private ItemDrop.ItemData m_splitItem;
    private Inventory m_splitInventory;

    public static InventoryGui instance
    {
        get { return m_instance; }
    }

    // Builds what the game's prefab holds: a screen canvas "GUI" with the inventory root, the bag, the chest window
    // and the split dialog; the slot template stays off screen under this object.
    private void Awake()
    {
        m_instance = this;
        Texture2D tex = new Texture2D(4, 4);
        Sprite wood = Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        wood.name = "woodpanel_playerinventory";

        GameObject gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        Stretch((RectTransform)gui.transform);
        m_inventoryRoot = Part("Inventory", gui.transform, Vector2.zero, Vector2.zero, Vector2.zero, typeof(CanvasGroup), typeof(UIGroupHandler));
        Stretch(m_inventoryRoot);

        GameObject templates = new GameObject("Templates");
        templates.transform.SetParent(transform, false);
        templates.SetActive(false);
        GameObject element = Slot(templates.transform);

        m_player = Part("Player", m_inventoryRoot, new Vector2(0f, 1f), new Vector2(280f, -110f), new Vector2(590f, 330f), typeof(Image));
        m_player.GetComponent<Image>().sprite = wood;
        m_playerGrid = Grid("PlayerGrid", m_player, new Vector2(15f, -25f), new Vector2(560f, 280f), element);

        m_container = Part("Container", m_inventoryRoot, new Vector2(0f, 1f), new Vector2(280f, -450f), new Vector2(590f, 330f), typeof(Image));
        m_container.GetComponent<Image>().sprite = wood;
        m_containerName = Part("Name", m_container, new Vector2(0.5f, 1f), new Vector2(0f, -6f), new Vector2(300f, 30f), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        m_containerGrid = Grid("ContainerGrid", m_container, new Vector2(15f, -40f), new Vector2(560f, 240f), element);
        Hint(m_containerGrid.gameObject);

        RectTransform take = Part("TakeAll", m_container, Vector2.zero, new Vector2(15f, 12f), new Vector2(110f, 30f), typeof(Image), typeof(Button), typeof(UITooltip));
        RectTransform label = Part("Text", take, Vector2.zero, Vector2.zero, Vector2.zero, typeof(TextMeshProUGUI));
        Stretch(label);
        label.GetComponent<TextMeshProUGUI>().text = "Take all";
        Hint(take.gameObject);
        m_takeAllButton = take.GetComponent<Button>();
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        m_container.gameObject.SetActive(false);

        RectTransform split = Part("SplitDialog", m_inventoryRoot, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(300f, 100f), typeof(Image), typeof(SplitDialog));
        m_splitDialog = split.GetComponent<SplitDialog>();
        m_splitDialog.m_text = Part("Text", split, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(280f, 40f), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        split.gameObject.SetActive(false);

        m_inventoryRoot.gameObject.SetActive(false);
    }

    // A UI object under parent, anchored and pivoted at anchor.
    private static RectTransform Part(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, params Type[] parts)
    {
        List<Type> types = new List<Type> { typeof(RectTransform) };
        types.AddRange(parts);
        RectTransform rt = (RectTransform)new GameObject(name, types.ToArray()).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    private static void Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
    }

    // The slot template: icon, amount and worn mark.
    private static GameObject Slot(Transform parent)
    {
        RectTransform slot = Part("InventoryElement", parent, new Vector2(0f, 1f), Vector2.zero, new Vector2(64f, 64f),
            typeof(Image), typeof(InventoryElement), typeof(UIInputHandler), typeof(Button), typeof(ButtonSfx));
        slot.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
        InventoryElement e = slot.GetComponent<InventoryElement>();
        RectTransform icon = Part("Icon", slot, Vector2.zero, Vector2.zero, Vector2.zero, typeof(Image));
        Stretch(icon);
        icon.offsetMin = new Vector2(4f, 4f);
        icon.offsetMax = new Vector2(-4f, -4f);
        e.m_icon = icon.GetComponent<Image>();
        e.m_amount = Part("Amount", slot, new Vector2(1f, 0f), new Vector2(-4f, 2f), new Vector2(50f, 20f), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        e.m_equiped = Part("Equipped", slot, new Vector2(0f, 0f), new Vector2(2f, 2f), new Vector2(12f, 12f), typeof(Image)).gameObject;
        return slot.gameObject;
    }

    // A grid whose clicks come here.
    private InventoryGrid Grid(string name, Transform parent, Vector2 pos, Vector2 size, GameObject element)
    {
        RectTransform rt = Part(name, parent, new Vector2(0f, 1f), pos, size, typeof(InventoryGrid));
        InventoryGrid grid = rt.GetComponent<InventoryGrid>();
        grid.m_elementPrefab = element;
        grid.m_gridRoot = Part("Root", rt, Vector2.zero, Vector2.zero, Vector2.zero);
        Stretch(grid.m_gridRoot);
        grid.m_onSelected = (g, item, p, mod) => OnSelectedItem(g, item, p, mod);
        grid.m_onRightClick = (g, item, p) => OnRightClickItem(g, item, p);
        return grid;
    }

    // A gamepad key hint on go.
    private static void Hint(GameObject go)
    {
        UIGamePad pad = go.AddComponent<UIGamePad>();
        pad.m_hint = Part("Hint", go.transform, new Vector2(0f, 1f), new Vector2(-8f, 8f), new Vector2(20f, 20f), typeof(Image)).gameObject;
    }

    public static bool IsVisible()
    {
        // This throws when no InventoryGui exists yet, whereas the game's check returns false
        // then.
        return m_instance.m_inventoryRoot.gameObject.activeInHierarchy;
    }

    public bool IsContainerOpen()
    {
        return m_currentContainer != null;
    }

    /// <summary>
    /// activeGroup is ignored here; the game uses it to pick which panel gets gamepad focus.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_inventoryRoot.gameObject.SetActive(true);
        if (container != null && container != m_currentContainer)
        {
            CloseContainer();
            m_currentContainer = container;
            container.SetInUse(true);
        }
    }

    public void Hide()
    {
        CloseContainer();
        SetupDragItem(null, null, 1);
        m_splitDialog.gameObject.SetActive(false);
        m_inventoryRoot.gameObject.SetActive(false);
    }

    // Shuts the chest window; a held item from the chest is let go.
    public void CloseContainer()
    {
        if (m_currentContainer == null)
        {
            m_currentContainer = null;
            return;
        }
        if (m_dragInventory == m_currentContainer.GetInventory())
        {
            SetupDragItem(null, null, 1);
        }
        m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    // The game's keys: the Inventory button (Tab) opens and closes the screen, Escape closes it.
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (IsVisible())
        {
            if (ZInput.GetButtonDown("Inventory") || ZInput.GetKeyDown(KeyCode.Escape))
            {
                Hide();
                return;
            }
        }
        else if (ZInput.GetButtonDown("Inventory"))
        {
            Show(null);
        }
        if (!IsVisible())
        {
            return;
        }
        if (m_dragItem != null && !m_dragInventory.ContainsItem(m_dragItem))
        {
            SetupDragItem(null, null, 1);
        }
        UpdateContainer(player);
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
    }

    // The chest window shows while a chest is open: its title and its grid; the chest stays marked in use.
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null)
        {
            m_currentContainer = null;
            m_container.gameObject.SetActive(false);
            return;
        }
        m_currentContainer.SetInUse(true);
        m_container.gameObject.SetActive(true);
        m_containerName.text = Localization.instance.Localize(m_currentContainer.GetInventory().GetName());
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }

    // A left click on a slot: put the held item down (or swap), else pick up, split or send the stack across.
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        Inventory here = grid.GetInventory();
        if (m_dragItem != null)
        {
            ItemDrop.ItemData held = m_dragItem;
            Inventory from = m_dragInventory;
            ItemDrop.ItemData there = here.GetItemAt(pos.x, pos.y);
            if (there == held)
            {
                SetupDragItem(null, null, 1);
            }
            else if (there == null || (there.IsSameType(held) && there.m_shared.m_maxStackSize > 1))
            {
                int before = held.m_stack;
                if (!here.MoveItemToThis(from, held, m_dragAmount, pos.x, pos.y))
                {
                    return;
                }
                bool whole = !from.ContainsItem(held) || (here.ContainsItem(held) && held.m_gridPos.x == pos.x && held.m_gridPos.y == pos.y);
                int left = whole ? 0 : m_dragAmount - (before - held.m_stack);
                Unequip(player, held);
                SetupDragItem(left > 0 ? held : null, left > 0 ? from : null, left > 0 ? left : 1);
            }
            else if (m_dragAmount == held.m_stack && (grid.CanDropDragOntoItem == null || grid.CanDropDragOntoItem(held)))
            {
                Vector2i old = held.m_gridPos;
                here.Place(held, from, pos.x, pos.y);
                from.Place(there, here, old.x, old.y);
                Unequip(player, held);
                Unequip(player, there);
                SetupDragItem(null, null, 1);
            }
            return;
        }
        if (item == null)
        {
            return;
        }
        if (mod == InventoryGrid.Modifier.Move)
        {
            Inventory mine = player.GetInventory();
            Inventory other = here != mine ? mine : m_currentContainer != null ? m_currentContainer.GetInventory() : null;
            if (other != null)
            {
                other.MoveItemToThis(here, item);
                Unequip(player, item);
            }
        }
        else if (mod == InventoryGrid.Modifier.Split && item.m_stack > 1)
        {
            m_splitItem = item;
            m_splitInventory = here;
            string text = Localization.instance.Localize(item.m_shared.m_name) + ": 1 to " + item.m_stack;
            m_splitDialog.m_text.text = "Split " + text;
            m_splitDialog.gameObject.SetActive(true);
            // The console line is stub-only; the game shows the split dialog with a slider and
            // prints nothing.
            System.Console.WriteLine("[split] " + text);
        }
        else
        {
            SetupDragItem(item, here, item.m_stack);
        }
    }

    // A worn item that left the bag comes off.
    private static void Unequip(Player player, ItemDrop.ItemData item)
    {
        if (item.m_equipped && !player.GetInventory().ContainsItem(item))
        {
            player.UnequipItem(item, false);
        }
    }

    // A right click on a bag slot puts the item on or takes it off.
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || grid != m_playerGrid)
        {
            return;
        }
        if (item.m_equipped)
        {
            player.UnequipItem(item);
        }
        else
        {
            player.EquipItem(item);
        }
    }

    // The mouse let go of a dragged item over a slot: it goes down there.
    private void OnReleasedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (m_dragItem != null && item != m_dragItem)
        {
            OnSelectedItem(grid, item, pos, InventoryGrid.Modifier.Select);
        }
    }

    // Holds amount of the item from inventory (the item stays in its slot, drawn faded), or nothing when item is null.
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null)
        {
            Destroy(m_dragGo);
            m_dragGo = null;
        }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null)
        {
            return;
        }
        RectTransform go = Part("DragItem", m_inventoryRoot, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(64f, 64f), typeof(Image));
        Image icon = go.GetComponent<Image>();
        icon.sprite = item.GetIcon();
        icon.raycastTarget = false;
        TextMeshProUGUI count = Part("Amount", go, new Vector2(1f, 0f), new Vector2(-4f, 2f), new Vector2(50f, 20f), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        count.text = amount > 1 ? amount.ToString() : "";
        // The held icon is placed at the mouse once; the game moves it to the mouse every frame,
        // which this stub never does.
        go.position = Input.mousePosition;
        m_dragGo = go.gameObject;
    }

    // Stand-in only: the player picks amount in the split dialog and presses OK; false when the dialog isn't open.
    public bool Split(int amount)
    {
        if (!m_splitDialog.IsActive)
        {
            return false;
        }
        m_splitDialog.gameObject.SetActive(false);
        if (m_splitInventory == null || !m_splitInventory.ContainsItem(m_splitItem))
        {
            return false;
        }
        SetupDragItem(m_splitItem, m_splitInventory, Mathf.Clamp(amount, 1, m_splitItem.m_stack));
        m_splitItem = null;
        m_splitInventory = null;
        return true;
    }

    private void OnTakeAll()
    {
        if (m_currentContainer == null)
        {
            return;
        }
        Inventory from = m_currentContainer.GetInventory();
        foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(from.GetAllItems()))
        {
            Player.m_localPlayer.GetInventory().MoveItemToThis(from, it);
        }
    }
}

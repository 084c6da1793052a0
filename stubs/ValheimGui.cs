// Stand-in for Valheim's HUD and inventory screen (assembly_valheim): InventoryGui with its player
// grid, container and crafting pages and split dialog, the grid elements, tooltips, the message
// HUD, the minimap's pins and ZInput. Nothing is drawn; the objects and the moves they make are real.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class ZInput
{
    public static bool GetKey(KeyCode key, bool logUsage = true) => Input.GetKey(key);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>Every message shown, newest last.</summary>
    public readonly List<string> m_messages = new List<string>();
    private void Awake() { instance = this; }
    /// <summary>
    /// Only appends the localized text to m_messages and nothing appears on screen, unlike the
    /// game, whose HUD displays the message.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => m_messages.Add(Localization.instance.Localize(text));
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_buildUi;
    public TextMeshProUGUI m_hoverName;
    private void Awake()
    {
        instance = this;
        m_buildUi = new GameObject("BuildHud");
        m_buildUi.transform.SetParent(transform, false);
        m_hoverName = new GameObject("HoverName", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        m_hoverName.transform.SetParent(transform, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        m_hoverName.text = "";
        if (!player || player.InPlaceMode()) return;
        var hit = player.LookHit();
        var hover = hit ? hit.GetComponentInParent<Hoverable>() : null;
        if (hover != null) m_hoverName.text = hover.GetHoverText();
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4 }
    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save, m_checked;
    }
    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();
    private void Awake() { instance = this; }
    /// <summary>
    /// ownerID is ignored, so no pin here records an owner, unlike the game's pins, which keep the
    /// owner's ID.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }
    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "", m_text = "";
}

public class GuiBar : MonoBehaviour
{
    public float m_value = 1f;
    /// <summary>
    /// Only stores the clamped value; the game's bar also resizes its visible fill to match.
    /// </summary>
    public void SetValue(float value) => m_value = Mathf.Clamp01(value);
}

public class UIInputHandler : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler
{
    public Action<UIInputHandler> m_onLeftDown, m_onRightDown;
    public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
    {
        if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left) m_onLeftDown?.Invoke(this);
        else if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right) m_onRightDown?.Invoke(this);
    }
}

public class InventoryElement : MonoBehaviour
{
    public Image m_icon, m_equiped, m_food, m_noteleport, m_queued;
    public TMP_Text m_amount, m_quality;
    public GameObject m_selected;
    public GuiBar m_durability;
    public UITooltip m_tooltip;
    public Vector2i Position { get; private set; }
    public void Initialize(int x, int y) => Position = new Vector2i(x, y);

    /// <summary>Builds the element prefab with the children the game's prefab has.</summary>
    internal static GameObject CreatePrefab()
    {
        var root = new GameObject("InventoryElement", typeof(RectTransform));
        T Child<T>(string name) where T : Component
        {
            var child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(root.transform, false);
            return child.AddComponent<T>();
        }
        var element = root.AddComponent<InventoryElement>();
        element.m_icon = Child<Image>("icon");
        element.m_amount = Child<TextMeshProUGUI>("amount");
        element.m_quality = Child<TextMeshProUGUI>("quality");
        element.m_equiped = Child<Image>("equiped");
        element.m_food = Child<Image>("foodicon");
        element.m_noteleport = Child<Image>("noteleport");
        element.m_queued = Child<Image>("queued");
        element.m_selected = Child<Image>("selected").gameObject;
        element.m_durability = Child<GuiBar>("durability");
        Child<TextMeshProUGUI>("binding");
        Child<UIInputHandler>("input");
        element.m_tooltip = root.AddComponent<UITooltip>();
        element.m_tooltip.m_tooltipPrefab = new GameObject("InventoryTooltip", typeof(RectTransform));
        return root;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public GameObject m_elementPrefab;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    private Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;

    /// <summary>Keeps one element per slot of the shown inventory.</summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (m_elements.Count == inventory.GetWidth() * inventory.GetHeight()) return;
        foreach (var old in m_elements) Destroy(old.gameObject);
        m_elements.Clear();
        for (int y = 0; y < inventory.GetHeight(); y++)
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                var element = Instantiate(m_elementPrefab, transform, false).GetComponent<InventoryElement>();
                element.Initialize(x, y);
                m_elements.Add(element);
            }
    }

    /// <summary>A click on a slot, as the element's input handler reports it.</summary>
    public void Click(Vector2i pos, Modifier mod) => m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, mod);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        var there = m_inventory.GetItemAt(pos.x, pos.y);
        if (there == item) return true;
        if (there != null && !(there.m_shared.m_name == item.m_shared.m_name && there.m_quality == item.m_quality &&
            there.m_shared.m_maxStackSize > 1)) return false;
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

public class SplitDialog : MonoBehaviour
{
    public int m_max;
    /// <summary>
    /// Only stores max; resetValue is ignored, so nothing is reset here.
    /// </summary>
    public void UpdateLimits(int max, bool resetValue) => m_max = max;
}

/// <summary>The inventory screen: the backpack grid, the open container and the drag in hand.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_container, m_crafting;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public SplitDialog m_splitDialog;
    public TextMeshProUGUI m_containerName, m_recipeDecription;
    private bool m_visible;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem, m_splitItem;
    private Inventory m_dragInventory, m_splitInventory;
    private int m_dragAmount = 1;

    private void Awake()
    {
        instance = this;
        RectTransform Page(string name)
        {
            var page = new GameObject(name, typeof(RectTransform));
            page.transform.SetParent(transform, false);
            return (RectTransform)page.transform;
        }
        var prefab = InventoryElement.CreatePrefab();
        var holder = new GameObject("Prefabs", typeof(RectTransform));
        holder.transform.SetParent(transform, false);
        holder.SetActive(false);
        prefab.transform.SetParent(holder.transform, false);
        m_playerGrid = Page("Player").gameObject.AddComponent<InventoryGrid>();
        m_container = Page("Container");
        m_containerGrid = m_container.gameObject.AddComponent<InventoryGrid>();
        m_crafting = Page("Crafting");
        foreach (var grid in new[] { m_playerGrid, m_containerGrid })
        {
            grid.m_elementPrefab = prefab;
            grid.m_onSelected = OnSelectedItem;
        }
        m_containerName = Page("ContainerName").gameObject.AddComponent<TextMeshProUGUI>();
        m_recipeDecription = m_crafting.gameObject.AddComponent<TextMeshProUGUI>();
        m_splitDialog = Page("SplitDialog").gameObject.AddComponent<SplitDialog>();
        m_splitDialog.gameObject.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;

    /// <summary>
    /// activeGroup is ignored, so the crafting page is just shown or hidden, with no tab selected.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        if (container) container.SetInUse(true);
        m_crafting.gameObject.SetActive(!container);
        UpdateContainer(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        SetupDragItem(null, null, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!m_visible || !Player.m_localPlayer) return;
        m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, m_dragItem);
        UpdateContainer(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player)
    {
        if (!m_visible || !player) return;
        m_container.gameObject.SetActive(m_currentContainer);
        if (!m_currentContainer) return;
        m_containerName.text = m_currentContainer.m_name;
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, m_dragItem);
    }

    /// <summary>Picks up, drops, splits or moves the stack in a grid slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var player = Player.m_localPlayer;
        if (m_dragItem != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move)
        {
            var target = grid == m_playerGrid ? m_currentContainer?.GetInventory() : player.GetInventory();
            if (target != null)
            {
                var slot = target.FindEmptySlot();
                target.MoveItemToThis(grid.GetInventory(), item, item.m_stack, slot.x, slot.y);
            }
        }
        else if (mod == InventoryGrid.Modifier.Split && item.m_stack > 1) ShowSplitDialog(item, grid.GetInventory());
        else SetupDragItem(item, grid.GetInventory(), item.m_stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDropOutside()
    {
        if (m_dragItem == null) return;
        if (m_dragInventory.RemoveItem(m_dragItem, m_dragAmount))
            ItemDrop.DropItem(m_dragItem, m_dragAmount, Player.m_localPlayer.transform.position, Quaternion.identity);
        SetupDragItem(null, null, 1);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount;
    }

    private void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory)
    {
        m_splitItem = item; m_splitInventory = fromInventory;
        m_splitDialog.UpdateLimits(item.m_stack, true);
        m_splitDialog.gameObject.SetActive(true);
    }

    /// <summary>Confirms the split dialog: the chosen amount goes into the hand.</summary>
    public void OnSplitOk(int amount)
    {
        SetupDragItem(m_splitItem, m_splitInventory, Mathf.Clamp(amount, 1, m_splitDialog.m_max));
        m_splitDialog.gameObject.SetActive(false);
    }

    private void OnSplitCancel()
    {
        m_splitItem = null; m_splitInventory = null;
        m_splitDialog.gameObject.SetActive(false);
    }
}

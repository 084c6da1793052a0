using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneStorage;

///<summary>RuneKeeper's fixed takedown/deposit panel. It reuses vanilla item slots.</summary>
internal sealed class LecternWindow
{
    ///<summary>Identifies a stack entering the cursor as presentation-only.</summary>
    internal static bool IsSnapshotDrag(Inventory inventory) => inventory != null && ReferenceEquals(inventory, snapshotDrag);
    /// <summary>
    /// Vanilla's cursor and split state live in private InventoryGui members, reached through
    /// delegates and field refs resolved once.
    /// </summary>
    private static readonly Vector2 Center = new(0.5f, 0.5f);
    private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory> ShowSplit = AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData, Inventory>>(AccessTools.Method(typeof(InventoryGui), "ShowSplitDialog"));
    private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory, int> SetDrag = AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(AccessTools.Method(typeof(InventoryGui), "SetupDragItem"));
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
    private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragSource = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
    private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount = AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");

    [HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
    private static class CancelSnapshotDrop
    {
        /// <summary>
        /// Returning false skips vanilla's drop-into-world for a storage drag and only empties the
        /// cursor; every other drag keeps vanilla behaviour.
        /// </summary>
        private static bool Prefix(InventoryGui __instance)
        {
            if (!IsSnapshotDrag(DragSource(__instance))) return true;
            SetDrag(__instance, null, null, 0);
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    private static class ProtectSnapshot
    {
        /// <summary>
        /// Refuses to let vanilla place a browse-mode stack into any grid, so storage items leave
        /// only through MutationClient.
        /// </summary>
        private static bool Prefix(Inventory fromInventory) => !IsSnapshotDrag(fromInventory);
    }

    // The storage inventory a browse-mode drag was taken from.
    private static Inventory snapshotDrag;
    /// <summary>
    /// Chest id recorded when a browse-mode drag starts.
    /// </summary>
    private ZDOID dragChest;

    private const int Columns = 8;
    private const int Rows = 9;
    /// <summary>
    /// 8 * 69 + 52 = 604.
    /// </summary>
    private const int PanelWidth = Columns * 69 + 26 * 2;
    private const int GridTop = 161;
    private const int RowHeight = 62;
    /// <summary>
    /// 161 + 9 * 62 + 6 = 725, so PanelHeight is 779.
    /// </summary>
    private const int FooterTop = GridTop + Rows * RowHeight + 6;
    private const int PanelHeight = FooterTop + 54;
    /// <summary>
    /// 72 cells per page.
    /// </summary>
    private const int PageSize = Columns * Rows;
    private readonly InventoryGui gui;
    private readonly RuneLectern desk;
    private readonly BrowseSession browse;
    private readonly InventoryElement[] cells = new InventoryElement[PageSize];
    private readonly List<(ItemDrop.ItemData item, int count, string name, int score, bool pending)> rows = new();
    private readonly Button find;
    private readonly Button[] suggestions = new Button[3];
    private readonly Text[] suggestionLabels = new Text[3];
    private readonly UITooltip upgradeTip;
    private readonly GameObject panel;
    private readonly BackpackTransferOverlay backpackOverlay;
    private readonly InputField search;
    private string selectedName;
    private string findKey;
    private int highlightedIndex;
    private int suggestionCount;
    private Color suggestionColor;
    private readonly TMP_Text heading;
    private readonly TMP_Text pagination;
    private readonly Button previous;
    private readonly Button next;
    private readonly Button upgrade;
    private readonly bool craftingWasVisible;
    private readonly Transform splitParent;
    private readonly int splitIndex;
    private readonly Dropdown category;
    private readonly Dropdown rarity;
    private int page;
    private float nextRefresh;
    private int browseRevision;
    private int transferRevision;

    ///<summary>True while vanilla's split dialog is open.</summary>
    internal bool Splitting => gui.m_splitDialog.gameObject.activeInHierarchy;

    public bool Editing => search.isFocused;

    internal LecternWindow(RuneLectern lectern, Action close, BrowseSession browse = null)
    {
        desk = lectern;
        this.browse = browse;
        gui = InventoryGui.instance;
        // Only browse mode gets an overlay; Refresh draws to it only when browse is set.
        if (browse != null) backpackOverlay = new BackpackTransferOverlay(gui.m_playerGrid);
        // Show the player's vanilla grid, but not its built-in crafting panel.
        gui.Show(null, 1);
        // Read after gui.Show but before hiding, so Dispose restores the state vanilla chose.
        craftingWasVisible = gui.m_crafting.gameObject.activeSelf;

        panel = GUIManager.Instance.CreateWoodpanel(gui.m_crafting.parent, Center, Center, Vector2.zero, PanelWidth, PanelHeight, false);
        panel.name = "Runebound Storage";
        var graphic = panel.GetComponent<Graphic>();
        if (!graphic)
        {
            graphic = panel.AddComponent<Image>();
            graphic.color = Color.clear;
        }
        // The panel must own hover before its vanilla children are created.
        graphic.raycastTarget = true;
        panel.AddComponent<StoragePageScroll>().TurnPage = TurnPage;
        PositionPanel((RectTransform)panel.transform);
        gui.m_crafting.gameObject.SetActive(false);
        panel.transform.SetSiblingIndex(gui.m_crafting.GetSiblingIndex() + 1);

        // Vanilla split confirmation works in InventoryGui-local screen space.
        Transform split = gui.m_splitDialog.transform;
        // Remembered so Dispose can put the dialog back exactly where vanilla had it.
        splitParent = split.parent;
        splitIndex = split.GetSiblingIndex();
        // Keeping world position and moving it last makes it draw above the panel.
        split.SetParent(gui.transform, true);
        split.SetAsLastSibling();

        Label("Runekeeper", 26, 26, 195, 42, 30);
        upgrade = ButtonAt("", 272, 24, 205, 38, () =>
        {
            // Without a browse session the upgrade is local and closes the
            // window once it succeeds.
            if (browse != null) MutationClient.Upgrade(desk, browse);
            else if (desk.Upgrade()) close();
        });
        ButtonAt("Close", PanelWidth - 120, 24, 92, 38, close);
        heading = Label("", 28, 70, PanelWidth - 108, 29, 20);

        category = FilterDropdown(26, 124, new List<string> { "All items", "Ammo", "Weapons", "Bows", "Armor", "Shields", "Tools", "Food", "Materials" });
        int searchX = 156;
        // Without the rarity functions the rarity field stays null, and the search box takes its
        // 160 px. Search width is then 422 instead of 262.
        if (EpicLootRarity.RarityCount != null)
        {
            var options = new List<string> { "All rarities" };
            for (int i = 0; i < EpicLootRarity.RarityCount(); ++i) options.Add(Localization.instance.Localize(EpicLootRarity.RarityName(i)));
            rarity = FilterDropdown(searchX, 154, options);
            searchX += 160;
        }
        int searchW = PanelWidth - searchX - 26;
        search = Input("Search stored items", searchX, 109, searchW, 40);
        // Typing drops a chosen suggestion and returns to the first page and first highlight.
        search.onValueChanged.AddListener(_ => { selectedName = null; highlightedIndex = 0; page = 0; Refresh(); });
        for (int i = 0; i < PageSize; ++i)
        {
            var clone = UnityEngine.Object.Instantiate(gui.m_playerGrid.m_elementPrefab, panel.transform, false);
            // For example cell 9 is column 1, row 1 at x 97, y 223.
            Place((RectTransform)clone.transform, 28 + i % Columns * 69, GridTop + i / Columns * RowHeight, 65, 58);
            var grid = clone.GetComponent<InventoryElement>();
            int index = i;
            grid.Initialize(i % Columns, i / Columns);
            // Shrink the pending-transfer marker into a small corner diamond
            // so it stays off the item icon.
            var favorite = ((RectTransform)grid.m_queued.transform);
            favorite.anchorMin = favorite.anchorMax = new Vector2(0, 1);
            favorite.pivot = new Vector2(.5f, .5f);
            favorite.sizeDelta = new Vector2(7, 7);
            favorite.anchoredPosition = new Vector2(8, -8);
            favorite.localRotation = Quaternion.Euler(0, 0, 45);
            favorite.SetAsLastSibling();
            grid.m_queued.raycastTarget = false;
            clone.transform.Find("binding").gameObject.SetActive(false);
            // index is copied per iteration so each cell reports its own position.
            clone.GetComponentInChildren<UIInputHandler>(true).m_onLeftDown += _ => ChooseStorage(index);
            cells[i] = grid;
        }
        // Vanilla slots can hide themselves; the lectern's upgrade button is
        // always present and therefore owns a stable explanatory hover.
        upgradeTip = upgrade.gameObject.GetComponent<UITooltip>() ?? upgrade.gameObject.AddComponent<UITooltip>();
        // Borrows a slot's tooltip prefab so the upgrade hover matches item hovers.
        upgradeTip.m_tooltipPrefab = cells[0].m_tooltip.m_tooltipPrefab;
        upgradeTip.m_topic = "Upgrade cost";
        if (browse != null) find = ButtonAt("Find chest", 431, FooterTop, 145, 32, () =>
        {
            // Drop a stack still held from storage before locating its chest.
            if (IsSnapshotDrag(DragSource(gui))) SetDrag(gui, null, null, 0);
            // Looks the row up again by findKey because rows are rebuilt on each refresh. If the
            // row is gone, nothing happens.
            var row = rows.FirstOrDefault(r => TypeKey(r.item) == findKey);
            if (row.item != null) browse.Find(row.item, MatchesFilters);
        });
        previous = ButtonAt("<", 28, FooterTop, 52, 32, () => TurnPage(-1));
        pagination = Label("", 93, FooterTop, 92, 32, 18);
        next = ButtonAt(">", 185, FooterTop, 52, 32, () => TurnPage(1));
        for (int i = 0; i < suggestions.Length; ++i)
        {
            int suggestion = i;
            // Rows sit at y 149, 181 and 213 and cover the top of the grid while shown.
            suggestions[i] = ButtonAt("", searchX, 149 + i * 32, searchW, 32, () => AcceptSuggestion(suggestion));
            suggestionLabels[i] = suggestions[i].GetComponentInChildren<Text>();
            suggestionColor = suggestionLabels[i].color;
            // Item names vary widely; keep each row on one legible line.
            suggestionLabels[i].resizeTextForBestFit = true;
            suggestionLabels[i].resizeTextMinSize = 12;
            suggestionLabels[i].resizeTextMaxSize = 18;
            suggestionLabels[i].alignment = TextAnchor.MiddleLeft;
            suggestionLabels[i].rectTransform.offsetMin += new Vector2(8, 0);
        }
        Refresh();
    }

    ///<summary>Compose at the smaller player inventory scale, letting the slot
    ///bases overlap the panel's pronounced lower side borders without cropping.</summary>
    private static void PositionPanel(RectTransform rect)
    {
        var root = (RectTransform)rect.GetComponentInParent<Canvas>().rootCanvas.transform;
        var viewport = root.rect;
        // With a lower-right pivot, the position set below fixes that corner, and scaling shrinks
        // the panel toward it.
        rect.pivot = new Vector2(1, 0);
        // Fit whichever presentation dimension is currently tighter. The scaling
        // viewport is not identical to Screen.height, and unscaled UI sizing can
        // leave normal left/top placement beyond the actual display height. Keep
        // the panel deliberately reduced, but bounded by both screen dimensions.
        var size = root.InverseTransformVector(rect.TransformVector(rect.rect.size));
        // Never enlarges. A 720-high viewport gives 720 * 0.73 / 779 ≈ 0.675, while 1080 high and
        // 1920 wide both exceed 1, so the scale is 1.
        float scale = Mathf.Min(1, viewport.height * 0.730f / size.y, viewport.width * 0.440f / size.x);
        // Scale the panel as a whole instead of resizing every child slot independently.
        rect.localScale *= scale;
        // Put the panel's lower-right corner near the lower-right of the display.
        rect.position = root.TransformPoint(new Vector2(viewport.xMax - viewport.width * 0.012f, viewport.yMin + viewport.height * 0.054f));
    }

    private static void Place(RectTransform rect, float x, float y, float w, float h)
    {
        // Top-left anchor and pivot, so y counts downward from the panel top. Scale is reset to
        // one.
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(w, h);
        rect.localScale = Vector3.one;
    }

    private TMP_Text Label(string value, float x, float y, float w, float h, float size)
    {
        // Sizes of 26 or more copy the container title style; smaller ones copy the recipe
        // description.
        var label = UnityEngine.Object.Instantiate(size >= 26 ? gui.m_containerName : gui.m_recipeDecription, panel.transform, false);
        label.gameObject.SetActive(true);
        Place(label.rectTransform, x, y, w, h);
        label.color = size >= 26 ? gui.m_containerName.color : new Color(.95f, .88f, .74f);
        label.raycastTarget = false;
        label.enableAutoSizing = false;
        label.fontSize = size;
        label.alignment = TextAlignmentOptions.Left;
        label.text = value;
        return label;
    }

    private Button ButtonAt(string title, float x, float y, float w, float h, Action action)
    {
        var clone = GUIManager.Instance.CreateButton(title, panel.transform, Center, Center, Vector2.zero, w, h);
        Place((RectTransform)clone.transform, x, y, w, h);
        var button = clone.GetComponent<Button>();
        button.onClick.AddListener(() => action());
        return button;
    }

    private InputField Input(string hint, float x, float y, float w, float h)
    {
        var clone = GUIManager.Instance.CreateInputField(panel.transform, Center, Center, Vector2.zero, InputField.ContentType.Standard, hint, 19, w, h);
        Place((RectTransform)clone.transform, x, y, w, h);
        var field = clone.GetComponent<InputField>();
        field.characterLimit = 64;
        return field;
    }

    ///<summary>Let keyboard navigation consume Tab and Enter before Jotunn's Enter submit.</summary>
    internal bool HandleSuggestionKey(InputField field, Event key)
    {
        // Returning false leaves the key to the field and other handlers.
        if (!ReferenceEquals(field, search) || !search.isFocused || suggestionCount == 0) return false;
        switch (key.keyCode)
        {
            case KeyCode.Tab:
                int delta = key.shift ? -1 : 1;
                // Wraps at both ends: with 3 suggestions, Shift+Tab from 0 gives 2.
                highlightedIndex = (highlightedIndex + delta + suggestionCount) % suggestionCount;
                PaintHighlight();
                return true;
            case KeyCode.Return:
            case KeyCode.KeypadEnter:
                AcceptSuggestion(highlightedIndex);
                return true;
        }
        return false;
    }

    private void PaintHighlight()
    {
        for (int i = 0; i < suggestionCount; ++i)
            suggestionLabels[i].color = i == highlightedIndex ? Color.white : suggestionColor;
    }

    private void AcceptSuggestion(int index)
    {
        // The chosen name becomes an exact filter in Refresh and also hides the suggestion list.
        selectedName = suggestionLabels[index].text;
        // Setting the text without notifying skips the search listener, which would otherwise
        // clear selectedName again.
        search.SetTextWithoutNotify(selectedName);
        search.caretPosition = selectedName.Length;
        page = 0;
        Refresh();
    }

    ///<summary>Polling keeps the storage view truthful while chests are added,
    ///sorted, or consumed outside this player's transfer handlers.
    ///Pending local predictions remain visible until the server accepts them.</summary>
    internal void Tick()
    {
        // Refresh at most every 0.25 s, unless the browse or transfer revision has moved on, which
        // forces it at once.
        if (Time.unscaledTime < nextRefresh &&
            browseRevision == (browse?.Revision ?? 0) &&
            (browse == null || transferRevision == MutationClient.Revision)) return;
        browseRevision = browse?.Revision ?? 0;
        nextRefresh = Time.unscaledTime + .25f;
        Refresh();
    }

    internal void Dispose()
    {
        // Clears a storage stack from the cursor and cancels an open split before the window goes
        // away. Clearing snapshotDrag stops the patches from intercepting later drags.
        if (IsSnapshotDrag(DragSource(gui))) SetDrag(gui, null, null, 0);
        if (browse != null && Splitting) AccessTools.Method(typeof(InventoryGui), "OnSplitCancel").Invoke(gui, null);
        snapshotDrag = null;
        backpackOverlay?.Dispose();
        // Vanilla owns the split dialog; return it to its original place
        // before the panel is destroyed.
        gui.m_splitDialog.transform.SetParent(splitParent, true);
        gui.m_splitDialog.transform.SetSiblingIndex(splitIndex);
        // Destroy takes effect later in the frame, so deactivating first stops the panel from
        // drawing or taking clicks in the meantime.
        panel.SetActive(false);
        UnityEngine.Object.Destroy(panel);
        gui.m_crafting.gameObject.SetActive(craftingWasVisible);
    }

    private static string Name(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name);

    ///<summary>Private mods can share display names; prefab identity distinguishes resources.</summary>
    private static string TypeKey(ItemDrop.ItemData item) => item.m_dropPrefab ? Utils.GetPrefabName(item.m_dropPrefab) : item.m_shared.m_name;

    private void ChooseStorage(int cell)
    {
        // Shift takes precedence over Ctrl; neither means a plain select.
        var mod = ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true)
            ? InventoryGrid.Modifier.Split
            : ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true) ? InventoryGrid.Modifier.Move : InventoryGrid.Modifier.Select;
        StorageClick(cell, mod);
    }

    private void StorageClick(int cell, InventoryGrid.Modifier mod)
    {
        // Ignore clicks while vanilla's split dialog is open or the lectern
        // is out of reach.
        if (Splitting || (browse == null ? !desk.CanUse(5f) : !desk.CanBrowseLocally())) return;
        var inv = ((Humanoid)Player.m_localPlayer).GetInventory();
        var cursor = DragItem(gui);
        if (cursor is not null)
        {
            // A stack held from the backpack is deposited. Any other held stack is just dropped
            // from the cursor.
            if (ReferenceEquals(DragSource(gui), inv))
            {
                int requested = DragAmount(gui);
                if (browse != null)
                {
                    // Keep the stack on the cursor if the deposit is refused.
                    if (MutationClient.Deposit(desk, browse, cursor, requested)) SetDrag(gui, null, null, 0);
                    return;
                }
                // The returned count is treated as the amount taken. If less than requested was
                // taken, a message explains why. A partial take leaves requested minus that count
                // on the cursor; taking nothing leaves the cursor unchanged.
                int remainder = StorageTransfer.Move(inv, cursor, desk.Inventories(), requested);
                if (remainder < requested)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, cursor.m_equipped
                        ? "Unequip this item before depositing it." : "Storage cannot accept the full stack.");
                    if (remainder > 0) SetDrag(gui, cursor, inv, requested - remainder);
                    Refresh();
                    return;
                }
            }
            SetDrag(gui, null, null, 0);
            Refresh();
            return;
        }
        // For example page 1, cell 5 gives row 77.
        int index = page * PageSize + cell;
        if (index >= rows.Count) return;
        var row = rows[index];
        var storages = browse?.Inventories ?? desk.Inventories();
        string key = TypeKey(row.item);
        // The row's sample may be a pending entry that no chest holds, which leaves source null;
        // the check below then stops the click.
        var source = storages.FirstOrDefault(chest => chest.ContainsItem(row.item));
        int count = row.item.m_stack;
        if (browse != null)
        {
            findKey = key;
            if (mod == InventoryGrid.Modifier.Move)
            {
                // Rows made only of pending transfers have a count of 0 and request nothing.
                if (row.count > 0)
                    MutationClient.Collect(desk, browse, row.item,
                        Math.Min(row.count, row.item.m_shared.m_maxStackSize), MatchesFilters);
                Refresh();
                return;
            }
            // Take the matching filtered stack with the largest amount the
            // session can still release.
            var transfer = storages.SelectMany(inv => inv.GetAllItems().Where(item => TypeKey(item) == key && MatchesFilters(item))
                .Select(item => (inv, item))).Select(entry => (entry.inv, entry.item,
                    count: browse.TrySource(entry.inv, out var id) ? MutationClient.Available(browse, id, entry.item) : 0))
                .Where(entry => entry.count > 0).OrderByDescending(entry => entry.count).FirstOrDefault();
            if (transfer.item == null) { Refresh(); return; }
            source = transfer.inv; row.item = transfer.item; count = transfer.count;
            // The chest id is kept for BackpackClick's withdraw. Marking the source as the
            // snapshot lets the Harmony prefixes intercept this drag.
            if (!browse.TrySource(source, out dragChest)) return;
            snapshotDrag = source;
        }
        if (source == null) { Refresh(); return; }
        if (mod == InventoryGrid.Modifier.Move)
        {
            // One stack at most, for example max stack 50 and a row total of 120 gives 50.
            int wanted = Math.Min(row.item.m_shared.m_maxStackSize, row.count);
            foreach (var chest in storages.OrderByDescending(inv => ReferenceEquals(inv, source)))
                foreach (var stored in chest.GetAllItems().Where(i => TypeKey(i) == key && MatchesFilters(i)).OrderByDescending(i => ReferenceEquals(i, row.item)).ToArray())
                    wanted -= StorageTransfer.Move(chest, stored, new[] { inv }, wanted);
            Refresh();
        }
        else if (mod == InventoryGrid.Modifier.Split && count > 1)
        {
            ShowSplit(gui, row.item, source);
            // In browse mode the releasable amount can be below the stack size, so the split
            // dialog's maximum is lowered to it.
            if (count < row.item.m_stack) gui.m_splitDialog.UpdateLimits(count, false);
        }
        else SetDrag(gui, row.item, source, count);
        // Repaints the find marker for the new findKey.
        if (browse != null) Refresh();
    }

    ///<summary>Handles a click on the player's own grid; returns true to let vanilla handle it.</summary>
    internal bool BackpackClick(ItemDrop.ItemData item, InventoryGrid.Modifier mod, Vector2i position)
    {
        if (browse != null)
        {
            var cursor = DragItem(gui);
            // Places the storage stack into the clicked backpack slot. A refused withdraw keeps it
            // on the cursor, and returning false keeps vanilla out either way.
            if (cursor != null && IsSnapshotDrag(DragSource(gui)))
            {
                // Withdraw the stack taken from storage into the clicked slot.
                if (MutationClient.Withdraw(desk, dragChest, cursor, DragAmount(gui), position)) SetDrag(gui, null, null, 0);
                return false;
            }
            // Anything other than a Ctrl-click on an item with an empty cursor is left to vanilla.
            if (cursor != null || mod != InventoryGrid.Modifier.Move || item == null) return true;
            MutationClient.Deposit(desk, browse, item, item.m_stack);
            return false;
        }
        var inv = ((Humanoid)Player.m_localPlayer).GetInventory();
        if (DragItem(gui) is not null)
        {
            // Same-inventory swaps remain vanilla. A drag from nested storage is
            // its temporary nearby loan, so do not try to pair its slot with this
            // local panel before it returns to the source storage above.
            if (ReferenceEquals(DragSource(gui), inv) || desk.CanUse(5f) && desk.CanAccessInventory(DragSource(gui))) return true;
            // The loan ended while the cursor still named it. Delegating at that
            // point would write another loose item into the equipped player slot.
            SetDrag(gui, null, null, 0);
            return false;
        }
        if (mod != InventoryGrid.Modifier.Move || item is null) return true;
        // Equipped items are refused; a local deposit also needs the lectern in range.
        if (item.m_equipped) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Unequip this item before depositing it.");
        else if (desk.CanUse(5f)) StorageTransfer.Move(inv, item, desk.Inventories(), item.m_stack);
        Refresh();
        return false;
    }

    ///<summary>A real dropdown gives category discovery without occupying the
    ///intentionally compact comparison column. All filters reset to page one.</summary>
    private Dropdown FilterDropdown(int x, int width, List<string> options)
    {
        var clone = GUIManager.Instance.CreateDropDown(panel.transform, Center, Center, Vector2.zero, 18, width, 40);
        Place((RectTransform)clone.transform, x, 109, width, 40);
        var selector = clone.GetComponent<Dropdown>();
        selector.ClearOptions();
        selector.AddOptions(options);
        selector.onValueChanged.AddListener(_ => { page = 0; Refresh(); });
        return selector;
    }

    /// <summary>
    /// The order must match the category dropdown options, because MatchesFilters compares the
    /// dropdown index with this enum's value. Other (9) has no option, so those items show only
    /// under All items.
    /// </summary>
    private enum Category { All, Ammo, Weapons, Bows, Armor, Shields, Tools, Food, Materials, Other }
    private static Category CategoryOf(ItemDrop.ItemData item)
    {
        var shared = item.m_shared;
        return shared.m_itemType switch
        {
            ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable => Category.Ammo,
            ItemDrop.ItemData.ItemType.Bow => Category.Bows,
            ItemDrop.ItemData.ItemType.Shield => Category.Shields,
            ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Utility => Category.Armor,
            ItemDrop.ItemData.ItemType.Tool => Category.Tools,
            ItemDrop.ItemData.ItemType.Material => Category.Materials,
            // Consumables that feed the player go into the food bucket.
            ItemDrop.ItemData.ItemType.Consumable when shared.m_food > 0 || shared.m_foodStamina > 0 || shared.m_foodEitr > 0 || shared.m_foodRegen > 0 => Category.Food,
            // One-handed melee, two-handed melee/staff, polearms, spears, and
            // torches. Any remaining weapon type should appear here, not vanish.
            _ when item.IsWeapon() => Category.Weapons,
            _ => Category.Other
        };
    }
    /// <summary>
    /// Rarity option 0 means all, so the index is shifted down by one.
    /// </summary>
    private bool MatchesFilters(ItemDrop.ItemData item) => (category.value == 0 || category.value == (int)CategoryOf(item))
        && (rarity == null || rarity.value == 0 || EpicLootRarity.HasRarity(item, rarity.value - 1));

    private void TurnPage(int direction)
    {
        // Also reached from the scroll wheel. The button state bounds the page, and nothing turns
        // during a split.
        if (Splitting || !(direction > 0 ? next : previous).interactable) return;
        page += direction;
        Refresh();
    }

    private void Refresh()
    {
        var storages = browse != null ? browse.Inventories : desk.Inventories();
        rows.Clear();
        // Every stored stack that passes the filters; equal items form one row.
        var visible = storages.SelectMany(inv => inv.GetAllItems())
            .Where(MatchesFilters)
            .Select(item => (item, count: item.m_stack, pending: false));
        if (browse != null)
        {
            // Show transfers still awaiting the server alongside stored items.
            transferRevision = MutationClient.Revision;
            var pending = MutationClient.PendingFor(browse);
            backpackOverlay.Draw(pending);
            // StorageDelta becomes the row count and can be negative for a pending withdrawal.
            // Entries without an item are skipped.
            visible = visible.Concat(pending.Where(t => t.Item != null && MatchesFilters(t.Item)).Select(t => (t.Item, t.StorageDelta, true)));
        }
        string textFilter = search.text.Trim();
        // Equal items from all chests combine into one row per TypeKey.
        foreach (var group in visible.GroupBy(entry => TypeKey(entry.item)))
        {
            // Prefer a real stack as the movable/clickable example when one exists.
            var sample = group.OrderBy(entry => entry.pending).ThenByDescending(entry => entry.item.m_stack).First().item;
            string name = Name(sample);
            if (selectedName != null && selectedName != name) continue;
            // A negative score means the name does not match the search text.
            int match = StorageSearch.Score(textFilter, name);
            if (match < 0) continue;
            // Pending withdrawals can subtract more than is stored; never show a negative total.
            rows.Add((sample, Math.Max(0, group.Sum(v => v.count)), name, match, group.Any(v => v.pending)));
        }
        // Ascending score, then name ignoring case.
        rows.Sort((a, b) => a.score != b.score
            ? a.score.CompareTo(b.score)
            : string.Compare(a.name, b.name, StringComparison.CurrentCultureIgnoreCase));

        // Keep the completer open while either its field is active or a suggestion
        // is pressed; the button immediately replaces the text and filters.
        var focused = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
        bool suggestionFocused = suggestions.Any(button => button.gameObject == focused);
        // Up to three distinct names, only while text is typed, nothing is chosen yet, and the
        // field or a suggestion has focus.
        var names = textFilter.Length > 0 && selectedName == null && (search.isFocused || suggestionFocused)
            ? rows.Select(row => row.name).Distinct().Take(suggestions.Length).ToArray() : Array.Empty<string>();
        suggestionCount = names.Length;
        // Keeps the highlight valid when the list shrinks; an empty list gives 0.
        highlightedIndex = Mathf.Clamp(highlightedIndex, 0, Math.Max(0, suggestionCount - 1));
        for (int i = 0; i < suggestions.Length; ++i)
        {
            suggestions[i].gameObject.SetActive(i < names.Length);
            if (i < names.Length) suggestionLabels[i].text = names[i];
        }
        PaintHighlight();

        // 0 rows still give 1 page; 73 rows give 2.
        int pages = Math.Max(1, (rows.Count + PageSize - 1) / PageSize);
        page = Mathf.Clamp(page, 0, pages - 1);
        previous.interactable = page > 0;
        next.interactable = page + 1 < pages;
        pagination.text = $"{page + 1} / {pages}";
        for (int i = 0; i < PageSize; ++i)
        {
            int index = page * PageSize + i;
            var element = cells[i];
            var item = index < rows.Count ? rows[index].item : null;
            element.m_icon.enabled = item != null;
            element.m_icon.sprite = item?.GetIcon();
            bool pending = item != null && rows[index].pending;
            // Pending rows always show their count, even 0 or 1; stored rows only above 1.
            element.m_amount.text = item != null && (pending || rows[index].count > 1) ? rows[index].count.ToString() : "";
            // A pending visual withdrawal remains reversible until the authority
            // accepts it; keep its item at reduced intensity.
            element.m_icon.color = pending && rows[index].count == 0 ? new Color(1, 1, 1, .5f) : Color.white;
            element.m_quality.text = item != null && item.m_quality > 1 ? item.m_quality.ToString() : "";
            element.m_selected.SetActive(browse != null && item != null && TypeKey(item) == findKey);
            element.m_queued.enabled = pending;
            // Equipped and food markers describe the player's own slots, so storage cells never
            // show them.
            element.m_equiped.enabled = element.m_food.enabled = false;
            element.m_noteleport.enabled = item != null && !item.m_shared.m_teleportable;
            element.m_durability.gameObject.SetActive(item != null && item.m_shared.m_useDurability);
            if (item != null && item.m_shared.m_useDurability) element.m_durability.SetValue(item.GetDurabilityPercentage());
            element.m_tooltip.m_topic = item == null ? "" : Name(item);
            element.m_tooltip.m_text = item == null ? "" : (pending ? "Transfer pending\n" : "") + item.GetTooltip();
        }

        // Counts stacks, not items, against total slots.
        int occupied = storages.Sum(inventory => inventory.GetAllItems().Count);
        int capacity = storages.Sum(inventory => inventory.GetWidth() * inventory.GetHeight());
        int currentTier = browse?.Tier ?? desk.Tier;
        // Find targets a real visible item; stale fingerprints should not click silently.
        if (find != null) find.interactable = findKey != null && rows.Any(row => row.count > 0 && TypeKey(row.item) == findKey && storages.Any(inv => inv.ContainsItem(row.item)));
        heading.text = browse != null && browse.Status.Length > 0 ? browse.Status : $"Tier {currentTier}     Slots {occupied} / {capacity}";
        upgradeTip.m_text = desk.UpgradeCost;
        upgradeTip.enabled = desk.Tier < 4;
        upgrade.GetComponentInChildren<Text>().text = desk.UpgradeLabel;
        // In browse mode the session's tier must equal the desk's and no mutation may be in
        // flight.
        upgrade.interactable = (browse == null || currentTier == desk.Tier && !MutationClient.Busy) && desk.CanAfford;
    }
}

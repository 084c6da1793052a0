/*
 * Builds a storage panel next to the game's inventory screen and shows every stack from the
 * lectern's inventories, or from a browse session's copies of them, in a paged grid of 8 columns
 * and 72 cells. Refresh rebuilds the row list from the inventories plus any pending transfers. It
 * filters, merges compatible stacks into one row, sorts, and then repaints the cells, suggestions,
 * buttons and heading. Cell clicks go through ChooseStorage to StorageClick, and clicks on the
 * player grid go to BackpackClick. In local mode items move directly; with a browse session,
 * changes are sent as MutationClient requests, and the static snapshotDrag lets two Harmony
 * prefixes stop the game from dropping or moving a dragged copy. The owner calls Tick each frame
 * for timed refreshes and Dispose to restore the split dialog and crafting panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static ItemDrop.ItemData;

namespace RuneStorage
{
    /// <summary>
    /// One instance owns its panel until Dispose. A null browse session means local mode, where
    /// items are moved straight between real inventories.
    /// </summary>
    internal sealed class LecternWindow
    {
        /// <summary>
        /// Anchor passed to the GUIManager factory calls; Place replaces the anchoring right
        /// afterwards.
        /// </summary>
        private static readonly Vector2 Center = new Vector2(.5f, .5f);
        /// <summary>
        /// Bound by reflection to InventoryGui's non-public ShowSplitDialog; the InventoryGui
        /// instance is passed as the first argument.
        /// </summary>
        private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory> ShowSplit =
            AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData, Inventory>>(
                AccessTools.Method(typeof(InventoryGui), "ShowSplitDialog"));
        /// <summary>
        /// Bound to SetupDragItem; calling it with null, null, 0 clears whatever is being dragged.
        /// </summary>
        private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory, int> SetDrag =
            AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(
                AccessTools.Method(typeof(InventoryGui), "SetupDragItem"));
        /// <summary>
        /// Field references that read and write InventoryGui's private drag state: the dragged
        /// item, its source inventory and its amount.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragSource = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
        private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount = AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");
        /// <summary>
        /// When a drag of a snapshot copy is released outside the window, the prefix clears the
        /// drag and returns false, so the game's own drop-outside handling never runs for it.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnDropOutside))]
        private static class CancelSnapshotDrop
        {
            private static bool Prefix(InventoryGui __instance)
            {
                if (!IsSnapshotDrag(DragSource(__instance))) return true;
                SetDrag(__instance, null, null, 0);
                return false;
            }
        }
        /// <summary>
        /// Returning false skips the game's grid drop for items dragged from a snapshot inventory,
        /// so the game never moves them itself; BackpackClick sends a Withdraw request for such
        /// drags.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
        private static class ProtectSnapshot
        {
            private static bool Prefix(Inventory fromInventory) => !IsSnapshotDrag(fromInventory);
        }
        /// <summary>
        /// PageSize equals Columns × GridRows (8 × 9). The grid ends at 161 + 9 × 62 = 719, just
        /// above the footer buttons at 725.
        /// </summary>
        private const int Columns = 8;
        private const int GridRows = 9, GridTop = 161;
        private const int PanelWidth = 604, RowHeight = 62;
        private const int FooterTop = 725, PanelHeight = 779, PageSize = 72;
        private readonly InventoryGui gui;
        private readonly RuneLectern desk;
        private readonly BrowseSession browse;
        /// <summary>
        /// The null check keeps a null source from matching while no snapshot drag is set.
        /// </summary>
        internal static bool IsSnapshotDrag(Inventory inventory)
            => inventory != null && inventory == snapshotDrag;
        /// <summary>
        /// True while the game's split dialog is shown; clicks, page turns and sorting are ignored
        /// during that time.
        /// </summary>
        internal bool Splitting => gui.m_splitDialog.gameObject.activeInHierarchy;
        public bool Editing => search.isFocused;
        /// <summary>
        /// Static because the Harmony prefixes are static. StorageClick sets it when a drag or
        /// split starts from a snapshot inventory, and Dispose clears it.
        /// </summary>
        private static Inventory snapshotDrag;
        /// <summary>
        /// Cells are created once and repainted for each page; cell i shows rows[page * PageSize +
        /// i].
        /// </summary>
        private readonly InventoryElement[] cells = new InventoryElement[PageSize];
        private readonly List<StorageRow> rows = new List<StorageRow>();
        private ItemDrop.ItemData findItem;
        /// <summary>
        /// findItem and findChest remember the last clicked stack and its container so its row can
        /// be highlighted and located. dragChest is the container of the current snapshot drag and
        /// is passed to Withdraw.
        /// </summary>
        private ZDOID findChest, dragChest;
        private readonly Button find, upgrade;
        private readonly UITooltip upgradeTip;
        private readonly GameObject panel;
        private BackpackTransferOverlay backpackOverlay;
        private readonly InputField search;
        /// <summary>
        /// The values match the category dropdown indices 0 to 8. Other has no dropdown entry, so
        /// such items appear only under All.
        /// </summary>
        private enum Category
        {
            All = 0,
            Ammo = 1,
            Weapons = 2,
            Bows = 3,
            Armor = 4,
            Shields = 5,
            Tools = 6,
            Food = 7,
            Materials = 8,
            Other = 9,
        }
        /// <summary>
        /// Set when a suggestion is accepted and cleared by any edit of the search text; while set,
        /// only rows whose localized name equals it are listed.
        /// </summary>
        private string selectedName;
        private int highlightedIndex, suggestionCount;
        private Color suggestionColor;
        private readonly Button[] suggestions = new Button[3];
        private readonly Text[] suggestionLabels = new Text[3];
        private readonly TMP_Text heading, pagination;
        private readonly Button previous, next, sort;
        /// <summary>
        /// Saved by the constructor so Dispose can put the crafting panel and split dialog back as
        /// they were.
        /// </summary>
        private readonly bool craftingWasVisible;
        private readonly Transform splitParent;
        private readonly int splitIndex;
        private readonly Dropdown category, rarity;
        private int page;
        private float nextRefresh;
        /// <summary>
        /// Revisions last seen by Tick and Refresh; a change forces an immediate refresh.
        /// </summary>
        private int browseRevision, transferRevision;
        /// <summary>
        /// Opens the inventory screen, hides the crafting panel and puts this panel in its place,
        /// then builds all controls. Refresh comes last because it writes to every control.
        /// </summary>
        internal LecternWindow(
            RuneLectern lectern,
            Action close,
            BrowseSession browse = null)
        {
            desk = lectern;
            this.browse = browse;
            gui = InventoryGui.instance;
            // The backpack overlay exists only with a browse session, where Refresh draws pending
            // transfers on it.
            if (browse != null) backpackOverlay = new BackpackTransferOverlay(gui.m_playerGrid);
            gui.Show(null);
            craftingWasVisible = gui.m_crafting.gameObject.activeSelf;
            panel = GUIManager.Instance.CreateWoodpanel(gui.m_crafting.parent, Center, Center,
                Vector2.zero, PanelWidth, PanelHeight, false);
            panel.name = "Runebound Storage";
            // The panel needs a graphic with raycastTarget so that pointer and scroll events over
            // its empty areas reach it and the StoragePageScroll handler.
            var background = panel.GetComponent<Graphic>();
            if (!background)
            {
                background = panel.AddComponent<Image>();
                background.color = Color.clear;
            }
            background.raycastTarget = true;
            panel.AddComponent<StoragePageScroll>().TurnPage = TurnPage;
            PositionPanel((RectTransform)panel.transform);
            gui.m_crafting.gameObject.SetActive(false);
            // Drawn directly after the crafting panel it replaces.
            panel.transform.SetSiblingIndex(gui.m_crafting.GetSiblingIndex() + 1);
            // The split dialog is moved to the root of the inventory screen and made the last
            // sibling so it draws above this panel. Its old parent and index are kept for Dispose.
            var split = gui.m_splitDialog.transform;
            splitParent = split.parent;
            splitIndex = split.GetSiblingIndex();
            split.SetParent(gui.transform, true);
            split.SetAsLastSibling();
            Label("Runekeeper", 26, 26, 195, 42, 30);
            // With a browse session this sends an upgrade request; locally the lectern upgrades
            // itself, and the window closes if that succeeds.
            upgrade = ButtonAt("", 272, 24, 205, 38, () =>
            {
                if (browse != null) MutationClient.Upgrade(desk, browse);
                else if (desk.Upgrade()) close();
            });
            ButtonAt("Close", 484, 24, 92, 38, close);
            heading = Label("", 28, 70, 496, 29, 20);
            // The option order must follow the Category enum, since MatchesFilters casts the
            // selected index to Category.
            category = FilterDropdown(26, 124, new List<string>
            {
                "All items", "Ammo", "Weapons", "Bows", "Armor", "Shields", "Tools",
                "Food", "Materials"
            });
            // Layout example: the category dropdown spans x 26 to 150. If a rarity dropdown exists
            // it takes x 156 with width 154 and the search starts at 316 with width 604 − 316 − 26
            // = 262; otherwise the search starts at 156 with width 422.
            float filterX = 156;
            // A null RarityCount leaves rarity null, and MatchesFilters then skips the rarity
            // test. Option i + 1 stands for rarity index i.
            if (EpicLootRarity.RarityCount != null)
            {
                var options = new List<string> { "All rarities" };
                for (int rarity = 0; rarity < EpicLootRarity.RarityCount(); rarity++)
                    options.Add(Localization.instance.Localize(EpicLootRarity.RarityName(rarity)));
                this.rarity = FilterDropdown(filterX, 154, options);
                filterX += 160;
            }
            float searchWidth = PanelWidth - filterX - 26;
            search = Input("Search stored items", filterX, 109, searchWidth, 40);
            // Any edit clears the accepted suggestion and returns to the first page and the first
            // highlighted suggestion.
            search.onValueChanged.AddListener((_) => { selectedName = null; highlightedIndex = 0; page = 0; Refresh(); });
            // Cell i sits at column i % 8 and row i / 8. For example, cell 10 is at x 28 + 2 × 69
            // = 166 and y 161 + 1 × 62 = 223.
            for (int i = 0; i < PageSize; i++)
            {
                var cellObject = UnityEngine.Object.Instantiate(gui.m_playerGrid.m_elementPrefab,
                    panel.transform, false);
                Place((RectTransform)cellObject.transform, 28 + (i % Columns) * 69,
                    GridTop + (i / Columns) * RowHeight, 65, 58);
                // A copy of the loop index, so each click handler keeps its own cell number.
                int cell = i;
                var element = cellObject.GetComponent<InventoryElement>();
                element.Initialize(i % Columns, i / Columns);
                // Turns the queued marker into a small square rotated 45° in the top-left corner,
                // which Refresh shows on pending rows; it takes no raycasts, so it does not
                // intercept clicks.
                var queued = element.m_queued.rectTransform;
                queued.anchorMax = queued.anchorMin = new Vector2(0, 1);
                queued.pivot = new Vector2(.5f, .5f);
                queued.sizeDelta = new Vector2(7, 7);
                queued.anchoredPosition = new Vector2(8, -8);
                queued.localRotation = Quaternion.Euler(0, 0, 45);
                queued.SetAsLastSibling();
                element.m_queued.raycastTarget = false;
                cellObject.transform.Find("binding").gameObject.SetActive(false);
                // A left press on the element's input handler picks the storage cell with the
                // captured index.
                cellObject.GetComponentInChildren<UIInputHandler>(true).m_onLeftDown +=
                    (_) => ChooseStorage(cell);
                cells[i] = element;
            }
            // Tooltips reuse the grid cells' tooltip prefab so they look the same as item
            // tooltips.
            upgradeTip = upgrade.gameObject.GetComponent<UITooltip>() ?? upgrade.gameObject.AddComponent<UITooltip>();
            upgradeTip.m_tooltipPrefab = cells[0].m_tooltip.m_tooltipPrefab;
            upgradeTip.m_topic = "Upgrade cost";
            // This button exists only with a browse session. It first cancels a snapshot drag,
            // then locates the first row that CanFind accepts. A stackable item matches any
            // compatible stack; a non-stackable one must be the same item at the same grid
            // position.
            if (browse != null) find = ButtonAt("Find chest", 431, 725, 145, 32, () =>
            {
                if (IsSnapshotDrag(DragSource(gui))) SetDrag(gui, null, null, 0);
                var row = rows.FirstOrDefault(CanFind);
                if (row == null) return;
                ItemDrop.ItemData exactStack = row.Item;
                Vector2i position = exactStack.m_gridPos;
                browse.Find(row.Source, exactStack, current =>
                    exactStack.m_shared.m_maxStackSize > 1
                        ? StorageTransfer.Matches(exactStack, current)
                        : current.m_gridPos == position &&
                          StorageTransfer.SameItem(exactStack, current));
            });
            sort = ButtonAt("Sort", 277, 725, 144, 32, SortChests);
            var sortTip = sort.gameObject.GetComponent<UITooltip>() ?? sort.gameObject.AddComponent<UITooltip>();
            sortTip.m_tooltipPrefab = cells[0].m_tooltip.m_tooltipPrefab;
            sortTip.m_topic = "Sort";
            sortTip.m_text = "Merge compatible stacks and arrange all items by name, filling the closest accessible chests first.";
            previous = ButtonAt("<", 28, 725, 52, 32, () => TurnPage(-1));
            pagination = Label("", 93, 725, 92, 32, 18);
            next = ButtonAt(">", 185, 725, 52, 32, () => TurnPage(1));
            // The three suggestion buttons stack under the search field at y 149, 181 and 213. The
            // label colour is kept as the colour used when a suggestion is not highlighted.
            for (int i = 0; i < suggestions.Length; i++)
            {
                int index = i;
                suggestions[i] = ButtonAt("", filterX, 149 + i * 32, searchWidth, 32, () => AcceptSuggestion(index));
                suggestionLabels[i] = suggestions[i].GetComponentInChildren<Text>();
                suggestionColor = suggestionLabels[i].color;
                suggestionLabels[i].resizeTextForBestFit = true;
                suggestionLabels[i].resizeTextMinSize = 12;
                suggestionLabels[i].resizeTextMaxSize = 18;
                suggestionLabels[i].alignment = TextAnchor.MiddleLeft;
                suggestionLabels[i].rectTransform.offsetMin += new Vector2(8, 0);
            }
            Refresh();
        }

        /// <summary>
        /// Shrinks the panel, never enlarging it, to fit within 73% of the canvas height and 44% of
        /// its width, then pins its bottom-right corner near the canvas's bottom-right. Example: on
        /// a 1280×720 canvas with a 604×779 panel, min(1, 525.6/779, 563.2/604) gives a scale of
        /// about 0.675.
        /// </summary>
        private static void PositionPanel(RectTransform rect)
        {
            var root = (RectTransform)rect.GetComponentInParent<Canvas>().rootCanvas.transform;
            var area = root.rect;
            rect.pivot = new Vector2(1, 0);
            // The size is converted into root canvas units, so any scale the panel already has is
            // taken into account.
            var size = root.InverseTransformVector(rect.TransformVector(rect.rect.size));
            float scale = Mathf.Min(1, area.height * .73f / size.y, area.width * .44f / size.x);
            rect.localScale *= scale;
            rect.position = root.TransformPoint(new Vector2(
                area.xMax - area.width * .012f,
                area.yMin + area.height * .054f));
        }

        /// <summary>
        /// Positions from the parent's top-left corner, with y measured downward. The scale is
        /// reset so that w and h are in panel units.
        /// </summary>
        private static void Place(RectTransform rect, float x, float y, float w, float h)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            rect.localScale = Vector3.one;
        }

        /// <summary>
        /// Sizes of 26 and above clone the container-name text and keep its colour; smaller sizes
        /// clone the recipe description text with a fixed light colour. Labels take no raycasts.
        /// </summary>
        private TMP_Text Label(string value, float x, float y, float w, float h, float size)
        {
            var label = UnityEngine.Object.Instantiate(size >= 26 ?
                gui.m_containerName : gui.m_recipeDecription, panel.transform, false);
            label.gameObject.SetActive(true);
            Place(label.rectTransform, x, y, w, h);
            label.color = size >= 26 ? gui.m_containerName.color :
                new Color(.95f, .88f, .74f);
            label.raycastTarget = false;
            label.enableAutoSizing = false;
            label.fontSize = size;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.text = value;
            return label;
        }

        private Button ButtonAt(string title, float x, float y, float w, float h,
            Action action)
        {
            var control = GUIManager.Instance.CreateButton(title, panel.transform, Center,
                Center, Vector2.zero, w, h);
            Place((RectTransform)control.transform, x, y, w, h);
            var button = control.GetComponent<Button>();
            button.onClick.AddListener(() => action());
            return button;
        }

        /// <summary>
        /// Input is capped at 64 characters.
        /// </summary>
        private InputField Input(string hint, float x, float y, float w, float h)
        {
            var control = GUIManager.Instance.CreateInputField(panel.transform, Center,
                Center, Vector2.zero, InputField.ContentType.Standard, hint, 19, w, h);
            Place((RectTransform)control.transform, x, y, w, h);
            var field = control.GetComponent<InputField>();
            field.characterLimit = 64;
            return field;
        }

        /// <summary>
        /// Returns true only when the key was used, and only while the search field has focus and
        /// suggestions are shown. Tab moves forward and Shift+Tab backward with wraparound: with 3
        /// suggestions, Shift+Tab from 0 gives (0 − 1 + 3) % 3 = 2.
        /// </summary>
        internal bool HandleSuggestionKey(InputField field, Event key)
        {
            if (field != search || !search.isFocused || suggestionCount == 0)
                return false;
            switch (key.keyCode)
            {
                case KeyCode.Tab:
                    int direction = key.shift ? -1 : 1;
                    highlightedIndex = (highlightedIndex + direction + suggestionCount) % suggestionCount;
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
            for (int i = 0; i < suggestionCount; i++)
                suggestionLabels[i].color = i == highlightedIndex ? Color.white : suggestionColor;
        }

        /// <summary>
        /// SetTextWithoutNotify keeps the search listener from clearing selectedName. The next
        /// Refresh hides the suggestions because a name is now selected.
        /// </summary>
        private void AcceptSuggestion(int index)
        {
            selectedName = suggestionLabels[index].text;
            search.SetTextWithoutNotify(selectedName);
            search.caretPosition = selectedName.Length;
            page = 0;
            Refresh();
        }

        /// <summary>
        /// Sorting needs no split dialog and no drag. With a browse session it also needs an empty
        /// session status and no MutationClient request in progress; locally it needs the lectern
        /// to be usable.
        /// </summary>
        private bool CanSort => !Splitting && DragItem(gui) == null && (browse != null
            ? browse.Status.Length == 0 && !MutationClient.Busy : desk.CanUse());

        /// <summary>
        /// With a browse session this only sends a request; locally the lectern sorts at once, and
        /// the message it returns is shown in the centre of the screen.
        /// </summary>
        private void SortChests()
        {
            if (!CanSort) return;
            if (browse != null) MutationClient.SortChests(desk);
            else Player.m_localPlayer.Message(MessageHud.MessageType.Center, desk.SortChests());
            Refresh();
        }

        /// <summary>
        /// The sort button state is updated every call. A full Refresh runs at most every 0.25 s,
        /// unless the browse revision or the MutationClient revision has changed, in which case it
        /// runs at once.
        /// </summary>
        internal void Tick()
        {
            sort.interactable = CanSort;
            if (Time.unscaledTime < nextRefresh &&
                browseRevision == (browse?.Revision ?? 0) &&
                (browse == null || transferRevision == MutationClient.Revision))
                return;
            browseRevision = browse?.Revision ?? 0;
            nextRefresh = Time.unscaledTime + .25f;
            Refresh();
        }

        /// <summary>
        /// Clears a snapshot drag and, with a browse session, cancels an open split through the
        /// non-public OnSplitCancel. It then puts the split dialog back in its old place, destroys
        /// the panel and restores the crafting panel.
        /// </summary>
        internal void Dispose()
        {
            if (IsSnapshotDrag(DragSource(gui))) SetDrag(gui, null, null, 0);
            if (browse != null && Splitting)
                AccessTools.Method(typeof(InventoryGui), "OnSplitCancel").Invoke(gui, null);
            snapshotDrag = null;
            backpackOverlay?.Dispose();
            gui.m_splitDialog.transform.SetParent(splitParent, true);
            gui.m_splitDialog.transform.SetSiblingIndex(splitIndex);
            panel.SetActive(false);
            UnityEngine.Object.Destroy(panel);
            gui.m_crafting.gameObject.SetActive(craftingWasVisible);
        }

        private static string Name(ItemDrop.ItemData item) =>
            Localization.instance.Localize(item.m_shared.m_name);

        /// <summary>
        /// The drop prefab's name when there is one, otherwise the unlocalized shared name. It
        /// groups stackable rows in Refresh and serves as a late sort key.
        /// </summary>
        private static string TypeKey(ItemDrop.ItemData item) => item.m_dropPrefab
            ? Utils.GetPrefabName(item.m_dropPrefab) : item.m_shared.m_name;

        /// <summary>
        /// Only stackable items with the same drop prefab can share a row; only a's stack size is
        /// checked. They match if StorageTransfer.Matches accepts them, or if both are
        /// EpicLootRarity crafting materials of the same rarity that SameItem accepts under the
        /// given component key.
        /// </summary>
        private static bool SameDisplayStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (a.m_shared.m_maxStackSize <= 1 || a.m_dropPrefab != b.m_dropPrefab)
                return false;
            return StorageTransfer.Matches(a, b) || ((EpicLootRarity.IsCraftingMaterial?.Invoke(a) ?? false)
                && (EpicLootRarity.IsCraftingMaterial?.Invoke(b) ?? false)
                && EpicLootRarity.SameRarity(a, b)
                && StorageTransfer.SameItem(a, b, "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent"));
        }

        /// <summary>
        /// Stackable items highlight every row showing the same stack. Non-stackable ones need the
        /// same container as findChest, the same grid position and the same item. browse is
        /// dereferenced here; every caller reaches this only in browse mode.
        /// </summary>
        private bool IsFindRow(StorageRow row) =>
            findItem != null && (findItem.m_shared.m_maxStackSize > 1
                ? SameDisplayStack(findItem, row.Item)
                : row.Source != null && browse.TrySource(row.Source, out var current)
                    && current == findChest && row.Item.m_gridPos == findItem.m_gridPos
                    && StorageTransfer.SameItem(findItem, row.Item));

        /// <summary>
        /// Rows made only of pending transfers have a null Source and cannot be located.
        /// </summary>
        private bool CanFind(StorageRow row) =>
            row.Count > 0 && row.Source != null && IsFindRow(row);

        /// <summary>
        /// Shift takes priority over Ctrl: Shift chooses Split, Ctrl chooses Move, and a plain
        /// click chooses Select.
        /// </summary>
        private void ChooseStorage(int cell)
        {
            var modifier = ZInput.GetKey(KeyCode.LeftShift) ||
                           ZInput.GetKey(KeyCode.RightShift)
                ? InventoryGrid.Modifier.Split
                : ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl)
                    ? InventoryGrid.Modifier.Move
                    : InventoryGrid.Modifier.Select;
            StorageClick(cell, modifier);
        }

        private void StorageClick(int cell, InventoryGrid.Modifier mod)
        {
            // Clicks are ignored while splitting, or when the lectern cannot be used (local mode)
            // or browsed locally (browse mode).
            if (Splitting || (browse == null
                ? !desk.CanUse()
                : !desk.CanBrowseLocally())) return;
            var backpack = Player.m_localPlayer.GetInventory();
            var dragging = DragItem(gui);
            // A drag from the backpack is deposited; with a browse session the drag clears only if
            // the request is accepted. Locally, a partial move leaves the rest on the cursor:
            // dragging 50 with 30 moved leaves 20. A drag from any other source is simply
            // cancelled.
            if (dragging != null)
            {
                if (DragSource(gui) == backpack)
                {
                    int amount = DragAmount(gui);
                    if (browse != null)
                    {
                        if (MutationClient.Deposit(desk, browse, dragging, amount))
                            SetDrag(gui, null, null, 0);
                        return;
                    }
                    int moved = StorageTransfer.Move(backpack, dragging, desk.Inventories(), amount);
                    if (moved < amount)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                            dragging.m_equipped ? "Unequip this item before depositing it."
                                : "Storage cannot accept the full stack.");
                        if (moved > 0) SetDrag(gui, dragging, backpack, amount - moved);
                        Refresh();
                        return;
                    }
                }
                SetDrag(gui, null, null, 0);
                Refresh();
                return;
            }
            // Maps the cell to a row; for example, page 2, cell 5 is row 149. Cells past the last
            // row do nothing.
            int index = page * PageSize + cell;
            if (index >= rows.Count) return;
            var row = rows[index];
            var source = row.Source;
            // Pending-only rows and rows whose count has dropped to zero cannot be taken.
            if (source == null || row.Count <= 0) return;
            var item = row.Item;
            var inventories = browse?.Inventories ?? desk.Inventories();
            int sourceAmount = item.m_stack;
            if (browse != null)
            {
                // Remembers the clicked stack and its container for the find highlight. If the
                // inventory no longer resolves to a container, the view is refreshed and the click
                // is dropped.
                if (!browse.TrySource(source, out findChest)) { Refresh(); return; }
                findItem = item;
                if (mod == InventoryGrid.Modifier.Move)
                {
                    // Ctrl-click asks the server to collect up to one full stack from every
                    // matching stack that passes the filters.
                    MutationClient.Collect(desk, browse, item,
                        Math.Min(row.Count, item.m_shared.m_maxStackSize),
                        it => it == item || (MatchesFilters(it) && SameDisplayStack(item, it)));
                    Refresh();
                    return;
                }
                // Among all matching stacks, the one with the highest count reported by
                // MutationClient.Available becomes the drag or split source, so it can differ from
                // the row's displayed stack. Stacks whose inventory cannot be resolved count as 0
                // and are dropped.
                var snapshot = inventories
                    .SelectMany(inv => inv.GetAllItems()
                        .Where(it => it == row.Item || (MatchesFilters(it) &&
                            SameDisplayStack(row.Item, it)))
                        .Select(stack => (Inventory: inv, Stack: stack)))
                    .Select(v => (Inventory: v.Inventory, v.Stack,
                        Count: browse.TrySource(v.Inventory, out var sourceChest)
                            ? MutationClient.Available(browse, sourceChest, v.Stack)
                            : 0))
                    .Where(v => v.Count > 0)
                    .OrderByDescending(v => v.Count)
                    .FirstOrDefault();
                // With no match, FirstOrDefault returns the default tuple, whose Stack is null.
                if (snapshot.Stack == null)
                {
                    Refresh();
                    return;
                }
                source = snapshot.Inventory;
                item = snapshot.Stack;
                sourceAmount = snapshot.Count;
                if (!browse.TrySource(source, out dragChest)) return;
                // Marks this inventory so the Harmony prefixes block game drops from it, and
                // records dragChest for Withdraw in BackpackClick.
                snapshotDrag = source;
            }
            // This branch is reached only locally, since browse mode returned above. It moves up
            // to one full stack, taking first from the row's own inventory and from the clicked
            // stack. Example: max 50 with stacks of 30 and 40 moves 30, then 20. ToArray fixes the
            // list before Move changes the inventory.
            if (mod == InventoryGrid.Modifier.Move)
            {
                int amount = Math.Min(item.m_shared.m_maxStackSize, row.Count);
                foreach (var inventory in inventories.OrderByDescending(inv => inv == source))
                    foreach (var stack in inventory.GetAllItems().Where(it =>
                        it == row.Item || (MatchesFilters(it) && SameDisplayStack(row.Item, it)))
                        .OrderByDescending(i => i == item).ToArray())
                        amount -= StorageTransfer.Move(inventory, stack, new[] { backpack }, amount);
                Refresh();
            }
            else if (mod == InventoryGrid.Modifier.Split && sourceAmount > 1)
            {
                ShowSplit(gui, item, source);
                // The split limit is lowered when less is available than the stack holds; for
                // example, a stack of 40 with 25 available caps the split at 25.
                if (sourceAmount < item.m_stack) gui.m_splitDialog.UpdateLimits(sourceAmount, false);
            }
            else
            {
                // A plain click drags the whole available amount from the chosen source.
                SetDrag(gui, item, source, sourceAmount);
            }
            if (browse != null) Refresh();
        }

        /// <summary>
        /// Returns true to let the game handle the click on the player grid, or false when it was
        /// handled here.
        /// </summary>
        internal bool BackpackClick(ItemDrop.ItemData item, InventoryGrid.Modifier mod, Vector2i position)
        {
            if (browse != null)
            {
                var dragging = DragItem(gui);
                // Dropping a snapshot drag on a backpack slot sends a Withdraw to that slot; the
                // drag clears only if the request is accepted.
                if (dragging != null && IsSnapshotDrag(DragSource(gui)))
                {
                    if (MutationClient.Withdraw(desk, dragChest, dragging,
                        DragAmount(gui), position))
                        SetDrag(gui, null, null, 0);
                    return false;
                }
                // Ctrl-clicking a backpack item deposits its whole stack by request.
                if (dragging == null && mod == InventoryGrid.Modifier.Move && item != null)
                {
                    MutationClient.Deposit(desk, browse, item, item.m_stack);
                    return false;
                }
                return true;
            }
            var backpack = Player.m_localPlayer.GetInventory();
            if (DragItem(gui) != null)
            {
                // Locally, drags from the backpack or from an inventory the lectern can reach are
                // left to the game; any other drag is cancelled.
                if (DragSource(gui) == backpack || desk.CanUse() &&
                    desk.CanAccessInventory(DragSource(gui))) return true;
                SetDrag(gui, null, null, 0);
                return false;
            }
            if (mod != InventoryGrid.Modifier.Move || item == null) return true;
            // A Ctrl-click on an equipped item only shows a message; otherwise the whole stack is
            // moved into the lectern's inventories if it is usable.
            if (item.m_equipped)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    "Unequip this item before depositing it.");
            else if (desk.CanUse())
                StorageTransfer.Move(backpack, item, desk.Inventories(), item.m_stack);
            Refresh();
            return false;
        }

        /// <summary>
        /// Every dropdown sits on the filter row at y 109 with height 40; changing one returns to
        /// the first page.
        /// </summary>
        private Dropdown FilterDropdown(float x, int width, List<string> options)
        {
            var control = GUIManager.Instance.CreateDropDown(panel.transform, Center,
                Center, Vector2.zero, 18, width, 40);
            Place((RectTransform)control.transform, x, 109, width, 40);
            var dropdown = control.GetComponent<Dropdown>();
            dropdown.ClearOptions();
            dropdown.AddOptions(options);
            dropdown.onValueChanged.AddListener(_ => { page = 0; Refresh(); });
            return dropdown;
        }

        /// <summary>
        /// Consumables count as Food when any food stat is positive; other consumables and unlisted
        /// types fall through to the weapon test, so they end up as Weapons or Other.
        /// </summary>
        private static Category CategoryOf(ItemDrop.ItemData item)
        {
            var shared = item.m_shared;
            switch (shared.m_itemType)
            {
                case ItemType.Ammo:
                case ItemType.AmmoNonEquipable: return Category.Ammo;
                case ItemType.Bow: return Category.Bows;
                case ItemType.Shield: return Category.Shields;
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Helmet:
                case ItemType.Shoulder:
                case ItemType.Utility: return Category.Armor;
                case ItemType.Tool: return Category.Tools;
                case ItemType.Material: return Category.Materials;
                case ItemType.Consumable:
                    if (shared.m_food > 0 || shared.m_foodStamina > 0 ||
                        shared.m_foodEitr > 0 || shared.m_foodRegen > 0)
                        return Category.Food;
                    break;
            }
            return item.IsWeapon() ? Category.Weapons : Category.Other;
        }

        /// <summary>
        /// Category index 0 allows everything. The rarity index is shifted by one because option 0
        /// is "All rarities".
        /// </summary>
        private bool MatchesFilters(ItemDrop.ItemData item) =>
            (category.value == 0 || (Category)category.value == CategoryOf(item)) &&
            (rarity == null || rarity.value == 0 ||
                EpicLootRarity.HasRarity(item, rarity.value - 1));

        /// <summary>
        /// Uses the matching button's interactable state, so scrolling past the first or last page
        /// does nothing.
        /// </summary>
        private void TurnPage(int direction)
        {
            if (Splitting || !(direction > 0 ? next : previous).interactable) return;
            page += direction;
            Refresh();
        }

        /// <summary>
        /// Rebuilds rows from scratch and repaints every control. Real items are added before
        /// pending transfers so transfers can merge into existing rows.
        /// </summary>
        private void Refresh()
        {
            var inventories = browse != null ? browse.Inventories : desk.Inventories();
            rows.Clear();
            string query = search.text.Trim();
            // Rows for stackable items, keyed by TypeKey, used to find a row to merge into.
            var stackable = new Dictionary<string, List<StorageRow>>();
            // A stackable item that matches an existing row adds its quantity to that row and ORs
            // its pending flag. A real stack larger than the row's item becomes the row's item and
            // source: stacks of 10 and 30 give one row of 40 that shows the 30-stack.
            void Add(ItemDrop.ItemData item, Inventory source, int quantity, bool pending)
            {
                if (!MatchesFilters(item)) return;
                string key = TypeKey(item);
                List<StorageRow> stacks = null;
                if (item.m_shared.m_maxStackSize > 1)
                {
                    if (!stackable.TryGetValue(key, out stacks)) stackable[key] = stacks = new List<StorageRow>();
                    var existing = stacks.Find((row) => SameDisplayStack(row.Item, item));
                    if (existing != null)
                    {
                        if (source != null && item.m_stack > existing.Item.m_stack)
                        {
                            existing.Item = item;
                            existing.Source = source;
                        }
                        existing.Count += quantity;
                        existing.Pending |= pending;
                        return;
                    }
                }
                string name = Name(item);
                // A negative score from StorageSearch means no match; lower scores sort first.
                if (selectedName != null && selectedName != name) return;
                int score = StorageSearch.Score(query, name);
                if (score < 0) return;
                // Order records the insertion position and is the final sort key.
                var row = new StorageRow
                {
                    Item = item, Source = source, Key = key, Name = name, Count = quantity,
                    Score = score, Pending = pending, Order = rows.Count
                };
                stacks?.Add(row);
                rows.Add(row);
            }

            foreach (var inventory in inventories)
                foreach (var item in inventory.GetAllItems())
                    Add(item, inventory, item.m_stack, false);
            // Stackable or incoming transfers are added as pending rows with no source, merging
            // where possible. An outgoing non-stackable transfer instead finds the original item
            // at transfer.Source in the container equal to transfer.Target and lowers that row's
            // count, for example from 1 to 0.
            if (browse != null)
            {
                // Stored so Tick can tell that this MutationClient revision is already shown.
                transferRevision = MutationClient.Revision;
                var pending = MutationClient.PendingFor(browse);
                backpackOverlay.Draw(pending);
                foreach (var transfer in pending)
                {
                    if (transfer.Item != null)
                    {
                        if (transfer.Item.m_shared.m_maxStackSize > 1 || transfer.StorageDelta > 0)
                            Add(transfer.Item, null, transfer.StorageDelta, true);
                        else if (transfer.StorageDelta != 0)
                        {
                            var originSource = Array.Find(inventories,
                                inv => browse.TrySource(inv, out var container)
                                    && container == transfer.Target);
                            var original = originSource?.GetItemAt(transfer.Source.x,
                                transfer.Source.y);
                            if (original != null && StorageTransfer.SameItem(original, transfer.Item))
                            {
                                var displayed = rows.Find(candidate =>
                                    candidate.Item == original);
                                if (displayed != null)
                                {
                                    displayed.Count += transfer.StorageDelta;
                                    displayed.Pending = true;
                                }
                            }
                        }
                    }
                }
            }
            // Pending withdrawals can push counts below zero; a row of 5 with −8 pending shows 0.
            foreach (var row in rows) row.Count = Math.Max(0, row.Count);
            // Sort order is score ascending, then category (only while the query is empty), then
            // name ignoring case, then larger count first, then ordinal key, then insertion order.
            rows.Sort((a, b) => a.Score != b.Score ? a.Score.CompareTo(b.Score) :
                (query.Length == 0 ? CategoryOf(a.Item).CompareTo(CategoryOf(b.Item)) : 0) is int category && category != 0 ? category :
                string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase) is int nameOrder && nameOrder != 0 ? nameOrder :
                b.Count.CompareTo(a.Count) is int quantityOrder && quantityOrder != 0 ? quantityOrder :
                string.CompareOrdinal(a.Key, b.Key) is int keyOrder && keyOrder != 0 ? keyOrder :
                a.Order.CompareTo(b.Order));
            // Suggestions appear only while typing: the query is non-empty, no name is selected,
            // and focus is on the search field or a suggestion button. They are the first three
            // distinct names in the sorted order.
            var focused = EventSystem.current.currentSelectedGameObject;
            bool suggestionsFocused = suggestions.Any(button => button.gameObject == focused);
            var options = query.Length > 0 && selectedName == null && (search.isFocused || suggestionsFocused)
                ? rows.Select(row => row.Name).Distinct().Take(suggestions.Length).ToArray()
                : Array.Empty<string>();
            suggestionCount = options.Length;
            // Keeps the highlight within range; for example, 2 with only one suggestion becomes 0.
            highlightedIndex = Mathf.Clamp(highlightedIndex, 0, Math.Max(0, suggestionCount - 1));
            for (int i = 0; i < suggestions.Length; i++)
            {
                suggestions[i].gameObject.SetActive(i < options.Length);
                if (i < options.Length) suggestionLabels[i].text = options[i];
            }
            PaintHighlight();
            // Rounds up, with at least one page: 145 rows give (145 + 71) / 72 = 3 pages and 0
            // rows give 1.
            int pages = Math.Max(1, (rows.Count + PageSize - 1) / PageSize);
            page = Mathf.Clamp(page, 0, pages - 1);
            previous.interactable = page > 0;
            next.interactable = page + 1 < pages;
            pagination.text = $"{page + 1} / {pages}";
            for (int i = 0; i < PageSize; i++)
            {
                int index = page * PageSize + i;
                var cell = cells[i];
                var rowData = index < rows.Count ? rows[index] : null;
                var item = rowData?.Item;
                cell.m_icon.enabled = item != null;
                cell.m_icon.sprite = item?.GetIcon();
                bool pending = rowData != null && rowData.Pending;
                // Pending rows always show their count; other rows show it only above 1. A pending
                // row at zero draws its icon at half alpha.
                cell.m_amount.text = rowData != null && (pending || rowData.Count > 1) ? rowData.Count.ToString() : "";
                cell.m_icon.color = pending && rowData.Count == 0 ? new Color(1f, 1f, 1f, .5f) : Color.white;
                cell.m_quality.text = item != null && item.m_quality > 1 ? item.m_quality.ToString() : "";
                cell.m_selected.SetActive(browse != null && rowData != null && IsFindRow(rowData));
                cell.m_queued.enabled = pending;
                cell.m_equiped.enabled = cell.m_food.enabled = false;
                EpicLootRarity.ApplyBackground?.Invoke(cell.gameObject, cell.m_equiped.gameObject, item, false);
                cell.m_noteleport.enabled = item != null && !item.m_shared.m_teleportable;
                cell.m_durability.gameObject.SetActive(item != null && item.m_shared.m_useDurability);
                if (item != null && item.m_shared.m_useDurability) cell.m_durability.SetValue(item.GetDurabilityPercentage());
                cell.m_tooltip.m_topic = item == null ? "" : Name(item);
                cell.m_tooltip.m_text = item == null ? "" : (pending ? "Transfer pending\n" : "") + item.GetTooltip();
            }
            // Used slots count stacks, and the total is width × height summed over all
            // inventories.
            int slotsUsed = inventories.Sum(inventory => inventory.GetAllItems().Count);
            int slotsTotal = inventories.Sum(inventory => inventory.GetWidth() * inventory.GetHeight());
            int tier = browse?.Tier ?? desk.Tier;
            if (find != null) find.interactable = rows.Any(CanFind);
            sort.interactable = CanSort;
            // In browse mode the heading shows the sort status first, then the session status, and
            // otherwise tier and slots.
            heading.text = browse != null ? MutationClient.SortStatus ?? (browse.Status.Length > 0
                ? browse.Status : $"Tier {tier}     Slots {slotsUsed} / {slotsTotal}")
                : $"Tier {tier}     Slots {slotsUsed} / {slotsTotal}";
            upgradeTip.m_text = desk.UpgradeCost;
            // The upgrade tooltip is off from tier 4 upward.
            upgradeTip.enabled = desk.Tier < RuneLectern.MaxTier;
            upgrade.GetComponentInChildren<Text>().text = desk.UpgradeLabel;
            // Locally only affordability matters. With a browse session, the session's tier must
            // also equal the lectern's and no request may be in progress.
            upgrade.interactable = (browse == null || tier == desk.Tier && !MutationClient.Busy) && desk.CanAfford;
        }

        /// <summary>
        /// One display row. Item is the stack shown and taken from, and Source is null for
        /// pending-only rows. Count is the summed quantity and is only clamped to zero at the end
        /// of Refresh.
        /// </summary>
        private sealed class StorageRow
        {
            internal ItemDrop.ItemData Item;
            internal Inventory Source;
            internal string Name;
            internal string Key;
            internal int Count;
            internal int Score;
            internal int Order;
            internal bool Pending;
        }
    }
}

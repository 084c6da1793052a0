/*
 * Tests the window with the lectern that Window.Linked builds without the open flag, where takes,
 * deposits, sorts and upgrades take effect right after each click and no frame time has to run.
 * Each test reads the rows, heading, search field, pages and buttons through the Window helper,
 * and the last test also checks the EpicLoot rarity filter.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class WindowTests
{
    [Fact]
    public void WindowListsTheLinkedChest()
    {
        var (lectern, _) = Window.Linked(("Bronze", 12), ("Iron", 5), ("Wood", 40));
        var window = Window.Open(lectern);
        // The 3 in the slot count matches the three stacks listed.
        Assert.Equal("Tier 1     Slots 3 / 10", window.Heading);
        Assert.Equal(new[] { "Bronze x12", "Iron x5", "Wood x40" }, window.Rows.OrderBy(r => r));
    }

    [Fact]
    public void CtrlClickTakesAStackIntoTheBackpack()
    {
        var (lectern, chest) = Window.Linked(("Iron", 5), ("Wood", 40));
        var window = Window.Open(lectern);
        window.Click("Iron", KeyCode.LeftControl);
        Assert.Equal(5, Player.m_localPlayer.GetInventory().CountItems("Iron"));
        Assert.Equal(0, chest.GetInventory().CountItems("Iron"));
        Assert.Equal(new[] { "Wood x40" }, window.Rows);
    }

    [Fact]
    public void DragAndShiftSplitTakeIntoTheBackpack()
    {
        var (lectern, chest) = Window.Linked(("Iron", 5), ("Wood", 40));
        var window = Window.Open(lectern);
        var backpack = InventoryGui.instance.m_playerGrid;
        window.Click("Wood");
        // The clicked Wood row is held by the cursor, and clicking backpack slot 0,0 drops all 40
        // there.
        backpack.Click(new Vector2i(0, 0), InventoryGrid.Modifier.Select);
        Assert.Equal(40, Player.m_localPlayer.GetInventory().CountItems("Wood"));
        window.Click("Iron", KeyCode.LeftShift);
        Assert.True(window.Splitting);
        // A Shift-click opens the split dialog. Confirming 2 and dropping them in slot 1,0 leaves
        // 3 Iron in the chest.
        InventoryGui.instance.OnSplitOk(2);
        backpack.Click(new Vector2i(1, 0), InventoryGrid.Modifier.Select);
        Assert.Equal(2, Player.m_localPlayer.GetInventory().CountItems("Iron"));
        Assert.Equal(3, chest.GetInventory().CountItems("Iron"));
    }

    [Fact]
    public void DraggedBackpackStackIsDeposited()
    {
        var (lectern, chest) = Window.Linked(("Wood", 40));
        var backpack = Player.m_localPlayer.GetInventory();
        backpack.AddItem(Host.Item("Stone", 7));
        var window = Window.Open(lectern);
        InventoryGui.instance.m_playerGrid.Click(backpack.GetItemAt(0, 0).m_gridPos, InventoryGrid.Modifier.Select);
        // Dropping the held Stone on a window cell deposits all 7 into the linked chest.
        window.Click(5);
        Assert.Equal(7, chest.GetInventory().CountItems("Stone"));
        Assert.Equal(0, backpack.CountItems("Stone"));
    }

    [Fact]
    public void SearchNarrowsTheRows()
    {
        var (lectern, _) = Window.Linked(("Iron", 5), ("Wood", 40), ("Bronze", 3));
        var window = Window.Open(lectern);
        // The search ignores case, so "iron" finds Iron, and text that matches nothing empties the
        // list.
        window.Search.text = "iron";
        Assert.Equal(new[] { "Iron x5" }, window.Rows);
        window.Search.text = "zzz";
        Assert.Empty(window.Rows);
    }

    [Fact]
    public void PagesTurnByButtonAndWheel()
    {
        var (lectern, first) = Window.Linked();
        var chests = new[] { first }.Concat(Enumerable.Range(1, 7).Select(i =>
        {
            // Places seven more chests at 45° steps on a circle of radius 6 around x 2.
            var chest = Host.Build("piece_chest_wood", new Vector3(2 + 6 * Mathf.Cos(i * .785f), 0, 6 * Mathf.Sin(i * .785f)));
            Host.Crystal(chest);
            return chest.GetComponent<Container>();
        })).ToList();
        foreach (var chest in chests)
            for (var slot = 0; slot < 10; slot++) chest.GetInventory().AddItem(Host.Item("Hammer", 1));
        var window = Window.Open(lectern);
        // Eight chests with ten single Hammers each give 80 rows, shown as 72 on the first page
        // and 8 on the next.
        Assert.Equal(72, window.Rows.Length);
        window.Press(">");
        Assert.Equal(8, window.Rows.Length);
        window.Press(">");
        // Pressing > on the last page keeps it there, and a wheel scroll up goes back to the
        // 72-row first page.
        Assert.Equal(8, window.Rows.Length);
        window.Panel.GetComponent<UnityEngine.EventSystems.IScrollHandler>()
            .OnScroll(new UnityEngine.EventSystems.PointerEventData { scrollDelta = new Vector2(0, 1) });
        Assert.Equal(72, window.Rows.Length);
    }

    [Fact]
    public void UpgradeTakesTheListedMaterialsAndRaisesTheTier()
    {
        var (lectern, _) = Window.Linked(("Wood", 1));
        var backpack = Player.m_localPlayer.GetInventory();
        backpack.AddItem(Host.Item("Iron", 4));
        backpack.AddItem(Host.Item("ShardBonemass_TW", 2));
        var window = Window.Open(lectern);
        window.Press("");
        Assert.Equal(2, lectern.Tier);
        Assert.Equal(0, backpack.CountItems("Iron") + backpack.CountItems("ShardBonemass_TW"));
    }

    [Fact]
    public void SortMergesSplitStacksAcrossChests()
    {
        var (lectern, chest) = Window.Linked(("Wood", 20));
        var second = Host.Build("piece_chest_wood", new Vector3(-2, 0, 2));
        Host.Crystal(second);
        second.GetComponent<Container>().GetInventory().AddItem(Host.Item("Wood", 15));
        var window = Window.Open(lectern);
        window.Press("Sort");
        var stacks = chest.GetInventory().GetAllItems().Concat(second.GetComponent<Container>().GetInventory().GetAllItems()).ToList();
        Assert.Equal(new[] { 35 }, stacks.Select(s => s.m_stack));
        Assert.NotEmpty(MessageHud.instance.m_messages);
        ZNet.instance.Save(true, false, false);
        Host.Enter(world: ZNet.instance.GetWorld().m_name);
        // The merged stack of 35 is still a single stack after the world is saved and entered
        // again.
        Assert.Equal(new[] { 35 }, Object.FindObjectsOfType<Container>().SelectMany(c => c.GetInventory().GetAllItems()).Select(s => s.m_stack));
    }
}

public class EpicLootTests
{
    [Fact]
    public void RarityFilterNarrowsTheRows()
    {
        var (lectern, chest) = Window.Linked(("Wood", 5));
        var rare = Host.Item("Bronze", 2);
        rare.m_customData[EpicLoot.API.MagicItemKey] = "1";
        chest.GetInventory().AddItem(rare);
        var window = Window.Open(lectern);
        // The second dropdown is the rarity filter, and option 2, Rare, leaves only the Bronze
        // that carries the magic item key.
        var rarity = window.Panel.GetComponentsInChildren<UnityEngine.UI.Dropdown>()[1];
        Assert.Equal("Rare", rarity.options[2].text);
        rarity.value = 2;
        Assert.Equal(new[] { "Bronze x2" }, window.Rows);
    }
}

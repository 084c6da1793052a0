/*
 * Tests rules of the rune storage that need little or no network: search scoring, stack moves and
 * merge rules, the deposit refusal for equipped items, crystal and relay ghost hints, and the
 * chest arrangement plan. Most tests start a world through Host, whose Enter and Lectern set the
 * Eikthyr key and place a lectern at (2,0,0).
 */
using System.Linq;
using RuneStorage;
using UnityEngine;
using Xunit;

public class StorageRuleTests
{
    [Fact]
    public void SearchRanksExactThenPrefixThenWordThenAnywhere()
    {
        // Scores rank matches, lower being better: 0 for a case-insensitive exact name, 1 for a
        // prefix, 2 for a later word's start, 3 for anywhere inside, -1 for none.
        Assert.Equal(0, StorageSearch.Score("iron", "Iron"));
        Assert.Equal(1, StorageSearch.Score("iron", "Iron nails"));
        Assert.Equal(2, StorageSearch.Score("metal", "Black metal"));
        Assert.Equal(3, StorageSearch.Score("ron", "Iron"));
        Assert.Equal(-1, StorageSearch.Score("wood", "Iron"));
        // An empty query scores as an exact match, so it matches every name.
        Assert.Equal(0, StorageSearch.Score("", "Iron"));
    }

    [Fact]
    public void MoveTopsUpStacksBeforeEmptySlotsAndStopsWhenFull()
    {
        Host.Enter();
        var from = new Inventory("from", null, 2, 1);
        var to = new Inventory("to", null, 2, 1);
        to.AddItem(Host.Item("Wood", 45));
        from.AddItem(Host.Item("Wood", 50));
        var wood = from.GetAllItems()[0];
        // Trace: the target's 45 Wood takes 5 to reach 50, the other 25 go into the empty slot,
        // leaving 20 in the source.
        Assert.Equal(30, StorageTransfer.Move(from, wood, new[] { to }, 30));
        Assert.Equal(new[] { 50, 25 }, to.GetAllItems().Select(i => i.m_stack));
        Assert.Equal(20, wood.m_stack);
        to.AddItem(Host.Item("Stone", 1));
        // Asked for 50 but the source holds only 20, which all fit on the 25-stack, bringing it to
        // 45.
        Assert.Equal(20, StorageTransfer.Move(from, wood, new[] { to }, 50));
        // Moving within one inventory moves nothing, although its 45-stack still has room for 5.
        Assert.Equal(0, StorageTransfer.Move(to, to.GetAllItems()[0], new[] { to }, 5));
    }

    [Fact]
    public void StacksMergeOnlyWithTheSameQualityAndCustomData()
    {
        Host.Enter();
        var plain = Host.Item("Wood", 1);
        var better = Host.Item("Wood", 1);
        better.m_quality = 2;
        var marked = Host.Item("Wood", 1);
        marked.m_customData["k"] = "v";
        Assert.True(StorageTransfer.Matches(plain, Host.Item("Wood", 3)));
        Assert.False(StorageTransfer.Matches(plain, better));
        Assert.False(StorageTransfer.Matches(plain, marked));
        // SameItem ignores custom data unless a key is named, then compares that key's values.
        Assert.True(StorageTransfer.SameItem(plain, marked));
        Assert.False(StorageTransfer.SameItem(plain, marked, "k"));
        Assert.False(StorageTransfer.Matches(Host.Item("Hammer", 1), Host.Item("Hammer", 1)));
    }

    [Fact]
    public void EquippedItemIsNotDeposited()
    {
        var (lectern, chest) = Window.Linked();
        var backpack = Player.m_localPlayer.GetInventory();
        backpack.AddItem(Host.Item("Hammer", 1));
        backpack.GetAllItems()[0].m_equipped = true;
        Window.Open(lectern);
        // A Move-modifier click on the backpack's first slot with the lectern window open is a
        // deposit attempt.
        InventoryGui.instance.m_playerGrid.Click(new Vector2i(0, 0), InventoryGrid.Modifier.Move);
        Assert.Equal(0, chest.GetInventory().NrOfItems());
        Assert.Equal("Unequip this item before depositing it.", MessageHud.instance.m_messages.Last());
    }
}

public class PlacementTests
{
    [Fact]
    public void CrystalGhostNamesTheRunestoneTheChestNeeds()
    {
        Host.Lectern();
        var player = Player.m_localPlayer;
        var iron = Host.Build("piece_chest", new Vector3(4, 0, 2));
        // Same offset and forward normal that Host.Crystal uses for a chest's front face.
        var face = iron.transform.position + new Vector3(0, .4f, .4f);
        Host.Ghost("RuneStorage_Crystal1", face, Vector3.forward);
        Hud.instance.UpdateCrosshair(player, 0);
        Assert.Equal("Use the Iron-bound runestone", Hud.instance.m_hoverName.text);
        // Putting the first runestone away takes a frame, as it does for a player.
        player.SetupPlacementGhost(null);
        FrameLoop.Step();
        Host.Ghost("RuneStorage_Crystal2", face, Vector3.forward);
        Hud.instance.UpdateCrosshair(player, 0);
        // Crystal2 suits this chest, so the hint turns to the lectern's tier instead.
        Assert.Equal("Needs a Runekeeper of tier 2", Hud.instance.m_hoverName.text);
    }

    [Fact]
    public void RelayGhostDrawsItsLineToTheNearestSignal()
    {
        Host.Lectern();
        var player = Player.m_localPlayer;
        Host.Ghost("RuneStorage_Relay", new Vector3(2, 0, 10));
        Hud.instance.UpdateCrosshair(player, 0);
        // The lectern stands at (2,0,0), so a ghost aimed at (2,0,10) is 10.0 m from it.
        Assert.Equal("Signal 10.0 m away", Hud.instance.m_hoverName.text);
        var line = Object.FindObjectsOfType<LineRenderer>().Single();
        // The line ends 0.65 above the lectern's base.
        Assert.Equal(new Vector3(2, .65f, 0), line.GetPosition(1));
        player.m_lookPoint = new Vector3(2, 0, 30);
        player.UpdatePlacementGhost(false);
        // At 30 m the signal is out of reach, so the line is hidden.
        Assert.False(line.enabled);
    }
}

public class ArrangementRuleTests
{
    [Fact]
    public void PlanMergesIntoTheLargestStacksAndFillsTheNearestChestByName()
    {
        Host.Enter();
        var near = new Inventory("near", null, 2, 2);
        var far = new Inventory("far", null, 2, 2);
        near.AddItem(Host.Item("Wood", 40), 40, 0, 0);
        near.AddItem(Host.Item("Wood", 20), 20, 1, 0);
        far.AddItem(Host.Item("Bronze", 10), 10, 0, 0);
        far.AddItem(Host.Item("Wood", 30), 30, 1, 0);
        // The far chest is listed first, so the plan must order chests by distance from the origin
        // itself.
        var chests = new[] { (ZDOID.None, new Vector3(5, 0, 0), far), (ZDOID.None, new Vector3(1, 0, 0), near) };
        var plan = ChestArrangementPlan.Create(Vector3.zero, chests);
        // Trace: Wood 40, 20 and 30 total 90, which fits in stacks of 50 and 40, so three Wood
        // slots become two.
        Assert.Equal("Sorted storage and freed 1 slot.", plan.Result);
        plan.Apply();
        // Everything lands in the nearer 2x2 chest, Bronze first by name, then Wood largest stack
        // first.
        Assert.Equal(new[] { "Bronze 10 0,0", "Wood 50 1,0", "Wood 40 0,1" },
            near.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                .Select(i => $"{i.m_dropPrefab.name} {i.m_stack} {i.m_gridPos.x},{i.m_gridPos.y}"));
        Assert.Empty(far.GetAllItems());
        // A second plan over the arranged chests finds nothing to change.
        Assert.Equal("Storage is already sorted and consolidated.", ChestArrangementPlan.Create(Vector3.zero, chests).Result);
    }
}

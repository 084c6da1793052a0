/*
 * Builds and applies a plan that repacks a set of chest inventories. Create orders the chests by
 * distance from the desk and copies every item into a mutable Stack. It merges partial stacks on
 * those copies, then hands out the surviving stacks in name order to slots, chest by chest. It
 * records only stacks whose chest, slot or count would differ. Apply replays those records onto
 * the live items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RuneStorage;

internal sealed class ChestArrangementPlan
{
    /// <summary>
    /// Delegate over Inventory's Changed method, looked up by name through Harmony so Apply can
    /// raise the change notification.
    /// </summary>
    private static readonly Action<Inventory, bool, bool> InventoryChanged = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed"));

    /// <summary>
    /// One record per item to touch: a zero Quantity means the item was emptied and is removed, and
    /// Source equal to Target means the item is updated in place.
    /// </summary>
    private readonly (Inventory Source, Inventory Target, ItemDrop.ItemData Item, int Quantity, Vector2i Position)[] changes;

    internal Inventory[] ChangedInventories { get; }
    internal string Result { get; }

    private ChestArrangementPlan((Inventory Source, Inventory Target, ItemDrop.ItemData Item, int Quantity, Vector2i Position)[] changes, int freed)
    {
        this.changes = changes;
        // Union drops duplicates, so an inventory that is both a source and a target is notified
        // once.
        ChangedInventories = changes.Select(change => change.Source).Union(changes.Select(change => change.Target)).ToArray();
        // freed counts emptied stacks, so 2 gives "freed 2 slots".
        Result = changes.Length == 0
            ? "Storage is already sorted and consolidated."
            : freed == 0
                ? "Sorted storage."
                : $"Sorted storage and freed {freed} {(freed == 1 ? "slot" : "slots")}.";
    }

    internal static ChestArrangementPlan Create(Vector3 desk, IEnumerable<(ZDOID ID, Vector3 Position, Inventory Inventory)> chests)
    {
        // Ties in distance fall back to coordinates and then ID, so the chest order is the same on
        // every run.
        Inventory[] inventories = chests.OrderBy(chest => (chest.Position - desk).sqrMagnitude)
            .ThenBy(chest => chest.Position.x).ThenBy(chest => chest.Position.y).ThenBy(chest => chest.Position.z)
            .ThenBy(chest => chest.ID).Select(chest => chest.Inventory).ToArray();
        // Items are read row by row, then column by column, so later stable sorts keep this order
        // for equal keys.
        Stack[] inventoriesStacks = inventories.SelectMany(inventory => inventory.GetAllItems().OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x)
            .Select(item => new Stack { Inventory = inventory, Item = item, Quantity = item.m_stack })).ToArray();
        // Equipped items and full stacks are left out of merging. The Stack objects are shared, so
        // merged quantities show up in inventoriesStacks.
        MergePartialStacks(inventoriesStacks.Where(stack => !stack.Item.m_equipped && stack.Quantity > 0 && stack.Quantity < stack.Item.m_shared.m_maxStackSize));
        // Stable sort: items with the same localized name keep the nearest-chest, row-major order.
        Stack[] stacks = inventoriesStacks.Where(stack => stack.Quantity > 0).OrderBy(stack => Localization.instance.Localize(stack.Item.m_shared.m_name), StringComparer.OrdinalIgnoreCase).ToArray();
        List<(Inventory Source, Inventory Target, ItemDrop.ItemData Item, int Quantity, Vector2i Position)> changes =
            inventoriesStacks.Where(stack => stack.Quantity == 0).Select(stack => (stack.Inventory, stack.Inventory, stack.Item, 0, stack.Item.m_gridPos)).ToList();
        // Every stack emptied by merging frees one slot.
        int freed = changes.Count;
        int stackIndex = 0;

        foreach (Inventory inventory in inventories)
        {
            int width = inventory.GetWidth();
            int capacity = width * inventory.GetHeight();
            for (int slot = 0; slot < capacity && stackIndex < stacks.Length; ++slot)
            {
                Stack stack = stacks[stackIndex++];
                // Slots fill row-major, so slot 7 in a chest 5 wide is (2, 1).
                Vector2i position = new(slot % width, slot / width);
                if (stack.Inventory != inventory || stack.Item.m_gridPos != position || stack.Quantity != stack.Item.m_stack)
                    changes.Add((stack.Inventory, inventory, stack.Item, stack.Quantity, position));
            }
        }

        // Leftover stacks mean the chests hold too few slots; this throws rather than return a
        // partial plan.
        if (stackIndex != stacks.Length)
            throw new InvalidOperationException("Chest inventories exceed their slot capacity.");
        return new ChestArrangementPlan([.. changes], freed);
    }

    private static void MergePartialStacks(IEnumerable<Stack> stacks)
    {
        foreach (IGrouping<GameObject, Stack> prefab in stacks.GroupBy(stack => stack.Item.m_dropPrefab))
        {
            List<List<Stack>> groups = [];
            foreach (Stack stack in prefab)
            {
                // A stack joins the first group whose first member matches it; otherwise it starts
                // a new group.
                List<Stack> group = groups.Find(candidate => StorageTransfer.Matches(candidate[0].Item, stack.Item));
                if (group == null)
                    groups.Add(group = []);
                group.Add(stack);
            }
            foreach (List<Stack> group in groups)
            {
                Stack[] ordered = group.OrderByDescending(stack => stack.Quantity).ToArray();
                // Fills the largest stacks from the smallest. With a maximum of 50 and stacks 40,
                // 30 and 20, the 40 takes 10 to reach 50. The 30 then takes the remaining 10,
                // leaving 50, 40 and 0.
                for (int back = ordered.Length - 1, front = 0; front < back; ++front)
                {
                    Stack destination = ordered[front];
                    int maximum = destination.Item.m_shared.m_maxStackSize;
                    while (front < back && destination.Quantity < maximum)
                    {
                        Stack source = ordered[back];
                        int amount = Math.Min(maximum - destination.Quantity, source.Quantity);
                        destination.Quantity += amount;
                        source.Quantity -= amount;
                        if (source.Quantity == 0)
                            --back;
                    }
                }
            }
        }
    }

    internal void Apply()
    {
        foreach (var change in changes)
        {
            // Emptied and moved items leave their source list, and the new count and slot are
            // written straight onto the item. All removals happen before any addition.
            if (change.Quantity == 0 || change.Source != change.Target)
                change.Source.GetAllItems().Remove(change.Item);
            change.Item.m_stack = change.Quantity;
            change.Item.m_gridPos = change.Position;
        }

        foreach (var change in changes)
        {
            if (change.Source != change.Target)
                change.Target.GetAllItems().Add(change.Item);
        }
        // Notification runs once per touched inventory, after every item is in place.
        foreach (Inventory inventory in ChangedInventories)
            InventoryChanged(inventory, true, false);
    }

    /// <summary>
    /// Holds a planned quantity apart from the live item, so merging changes nothing until Apply.
    /// </summary>
    private sealed class Stack
    {
        internal Inventory Inventory;
        internal ItemDrop.ItemData Item;
        internal int Quantity;
    }
}

// The host's part and no more: the stand-in game starts, BepInEx loads the plugin, Jotunn raises
// its event, and a player builds a Runekeeper, a chest and a crystal and opens the window.
// Usage: dotnet run --project example -- [single|server]
using System;
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using RuneStorage;
using TMPro;
using UnityEngine;

// Only "server" opens the session to other players; "single", any other argument or none leaves it
// closed.
var open = args.FirstOrDefault() == "server";
// A new GUID on each run gives each run its own world name.
GameHost.Create(server: true, dedicated: false, open: open, world: "Example" + Guid.NewGuid().ToString("N"));
Chainloader.Load<LecternPlugin>();
// Only handlers subscribed before this call receive the event, so it comes after the plugin has
// loaded.
PrefabManager.RaiseVanillaPrefabsAvailable();
ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
var player = GameHost.Enter(Vector3.zero);
// These materials pay for the placements below; each crystal costs 2 resin and 1 stone.
foreach (var (item, amount) in new[] { ("Wood", 10), ("Stone", 5), ("Resin", 4) })
    player.GetInventory().AddItem(ZNetScene.instance.GetPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone().WithStack(amount));

// Points the player's look at aim with the given surface normal, then places the piece through the
// player's own ghost-and-place path. It steps one frame and prints the result with the HUD
// messages, which carry the reason for a refusal. It returns the last Piece whose object name
// starts with the prefab name, or null if there is none; after a refused placement, that can be an
// earlier piece of the same prefab.
GameObject Build(string prefab, Vector3 aim, Vector3 normal)
{
    var piece = ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();
    player.m_lookPoint = aim; player.m_lookNormal = normal;
    player.SetupPlacementGhost(piece);
    player.UpdatePlacementGhost(false);
    var placed = player.TryPlacePiece(piece);
    player.SetupPlacementGhost(null);
    FrameLoop.Step();
    Console.WriteLine($"placed {prefab}: {placed} {string.Join(" | ", MessageHud.instance.m_messages)}");
    return UnityEngine.Object.FindObjectsOfType<Piece>().LastOrDefault(p => p.gameObject.name.StartsWith(prefab))?.gameObject;
}

var lectern = Build("RuneStorage_Lectern", new Vector3(2, 0, 0), Vector3.up);
var chest = Build("piece_chest_wood", new Vector3(4, 0, 2), Vector3.up);
// The window is expected to list these three stacks.
foreach (var (item, amount) in new[] { ("Bronze", 12), ("Iron", 5), ("Wood", 40) })
    chest.GetComponent<Container>().GetInventory().AddItem(ZNetScene.instance.GetPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone().WithStack(amount));
// Tier 1 is the wood chest's tier. The crystal lands 0.4 up and 0.4 across from the chest's
// origin, inside the 2-unit limit of RuneNetwork.Mounted, and about 3.1 m from the Runekeeper,
// well within 12 m.
Build("RuneStorage_Crystal1", chest.transform.position + new Vector3(0, .4f, .4f), Vector3.forward);

lectern.GetComponent<RuneLectern>().Interact(player, false, false);
// Runs three seconds of frames so the window can build and fill its cells.
FrameLoop.Run(3f);

// The window's cells are the only grid elements that no InventoryGrid holds.
var panel = UnityEngine.Object.FindObjectsOfType<InventoryElement>().FirstOrDefault(e => !e.transform.parent.GetComponent<InventoryGrid>())?.transform.parent;
// Exit code 1 marks a failed run.
if (panel == null) { Console.WriteLine("The Runekeeper window did not open: " + string.Join(" | ", MessageHud.instance.m_messages)); return 1; }
foreach (Transform child in panel)
    if (child.GetComponent<TMP_Text>() is { } text && text.text.Length > 0) Console.WriteLine(text.text);
foreach (var cell in panel.GetComponentsInChildren<InventoryElement>().Where(c => c.m_tooltip.m_topic.Length > 0))
    Console.WriteLine($"  {cell.m_tooltip.m_topic} x{(cell.m_amount.text.Length > 0 ? cell.m_amount.text : "1")}");
return 0;

static class ItemStacks
{
    /// <summary>
    /// Sets the stack on the same object and returns it, so it chains after Clone and leaves the
    /// prefab's item data unchanged.
    /// </summary>
    public static ItemDrop.ItemData WithStack(this ItemDrop.ItemData item, int stack) { item.m_stack = stack; return item; }
}

using System.Linq;
using RuneStorage;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Reads and clicks the Runekeeper window as a player would.</summary>
internal sealed class Window
{
    internal readonly Transform Panel;

    private Window(Transform panel) { Panel = panel; }

    /// <summary>A Runekeeper beside the player and a wood chest linked to it, holding the given stacks.</summary>
    internal static (RuneLectern Lectern, Container Chest) Linked(params (string Item, int Stack)[] items)
    {
        var lectern = Host.Lectern();
        var chest = Host.Build("piece_chest_wood", new Vector3(4, 0, 2));
        Host.Crystal(chest);
        foreach (var (item, stack) in items) chest.GetComponent<Container>().GetInventory().AddItem(Host.Item(item, stack));
        return (lectern, chest.GetComponent<Container>());
    }

    internal static Window Open(RuneLectern lectern)
    {
        lectern.Interact(Player.m_localPlayer, false, false);
        FrameLoop.Step();
        // The window's cells are the only grid elements that no InventoryGrid holds.
        var cell = Object.FindObjectsOfType<InventoryElement>().FirstOrDefault(e => !e.transform.parent.GetComponent<InventoryGrid>());
        return cell ? new Window(cell.transform.parent) : null;
    }

    /// <summary>Puts a stack in the first backpack slot and Ctrl-clicks it, which deposits it.</summary>
    internal static Inventory CtrlDeposit(string item, int stack)
    {
        var backpack = Player.m_localPlayer.GetInventory();
        backpack.AddItem(Host.Item(item, stack));
        InventoryGui.instance.m_playerGrid.Click(new Vector2i(0, 0), InventoryGrid.Modifier.Move);
        return backpack;
    }

    internal string Heading => Panel.Cast<Transform>().Select(t => t.GetComponent<TMP_Text>()).Where(t => t).ElementAt(1).text;
    internal InventoryElement[] Cells => Panel.Cast<Transform>().Select(t => t.GetComponent<InventoryElement>()).Where(e => e).ToArray();
    internal string[] Rows => Cells.Where(c => c.m_tooltip.m_topic.Length > 0)
        .Select(c => c.m_tooltip.m_topic + " x" + (c.m_amount.text.Length > 0 ? c.m_amount.text : "1")).ToArray();
    internal bool Splitting => InventoryGui.instance.m_splitDialog.gameObject.activeInHierarchy;
    internal InputField Search => Panel.GetComponentInChildren<InputField>();

    internal void Click(string topic) => Click(System.Array.FindIndex(Cells, c => c.m_tooltip.m_topic == topic));
    /// <summary>Clicks a row while a key is held, as Ctrl-click and Shift-click do.</summary>
    internal void Click(string topic, KeyCode held)
    {
        Input.Hold(held, true);
        try { Click(topic); } finally { Input.Hold(held, false); }
    }
    internal void Click(int cell)
    {
        Cells[cell].GetComponentInChildren<UIInputHandler>(true).m_onLeftDown(null);
        FrameLoop.Step();
    }
    internal void Press(string button)
    {
        Panel.Cast<Transform>().First(t => t.gameObject.name == button).GetComponent<Button>().Click();
        FrameLoop.Step();
    }
}

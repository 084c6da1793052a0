/*
 * Checks that the Runekeeper lectern stays off the Hammer and cannot be built until the world has
 * the "defeated_eikthyr" key, and that then it builds and costs its materials. Also checks that a
 * legacy Tee piece removes itself within two seconds and drops its refund once.
 */
using System.Linq;
using RuneStorage;
using UnityEngine;
using Xunit;

public class GateAndRefundTests
{
    [Fact]
    public void RunekeeperCannotBeBuiltUntilEikthyrIsDefeated()
    {
        // Host.Load rather than Host.Enter, so the Eikthyr key is not yet set when the player
        // enters.
        Host.Load();
        var player = GameHost.Enter(Vector3.zero);
        // Exactly the lectern's cost, so a successful build leaves 0 Wood, which is asserted
        // below.
        foreach (var (item, stack) in new[] { ("Wood", 10), ("Stone", 4), ("Resin", 2) })
            player.GetInventory().AddItem(Host.Item(item, stack));
        FrameLoop.Run(.5f);
        var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        var lectern = ZNetScene.instance.GetPrefab("RuneStorage_Lectern").GetComponent<Piece>();
        Assert.DoesNotContain(lectern, hammer.GetAvailablePieces());
        Assert.Null(Host.Build("RuneStorage_Lectern", new Vector3(2, 0, 0)));
        Assert.Contains("Defeat Eikthyr", MessageHud.instance.m_messages.Last());

        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        FrameLoop.Run(.5f);
        Assert.Contains(lectern, hammer.GetAvailablePieces());
        Assert.NotNull(Host.Build("RuneStorage_Lectern", new Vector3(2, 0, 0)));
        Assert.Equal(0, player.GetInventory().CountItems("Wood"));
    }

    [Fact]
    public void LegacyPipeIsRefundedOnceAndRemoved()
    {
        Host.Enter();
        var tee = Object.Instantiate(ZNetScene.instance.GetPrefab("RuneStorage_Tee"), new Vector3(3, 0, 0), Quaternion.identity);
        // Cleared after spawning the Tee so only drops made while frames run are counted.
        ItemDrop.Dropped.Clear();
        FrameLoop.Run(2f);
        // A destroyed Unity object compares false, so this asserts the Tee was removed.
        Assert.False(tee);
        Assert.Equal(new[] { ("RuneStorage_Binding", 2), ("Wood", 2) },
            ItemDrop.Dropped.Select(d => (d.m_itemData.m_dropPrefab.name, d.m_itemData.m_stack)).OrderBy(d => d.name));
    }
}

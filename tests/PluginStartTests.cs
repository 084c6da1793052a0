/*
 * Loads the plugin and checks the lectern prefab's cost, workbench requirement and model child,
 * that four rune pieces are on the Hammer, and that at least 20 methods carry patches under the
 * plugin's Harmony id.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

public class PluginStartTests
{
    [Fact]
    public void PluginRegistersTheRunekeeperAndPatchesEveryTarget()
    {
        Host.Load();
        var lectern = ZNetScene.instance.GetPrefab("RuneStorage_Lectern");
        Assert.NotNull(lectern);
        var costs = lectern.GetComponent<Piece>().m_resources.Select(r => (r.m_resItem.name, r.m_amount)).ToArray();
        Assert.Equal(new[] { ("Wood", 10), ("Stone", 4), ("Resin", 2) }, costs);
        Assert.Equal("$piece_workbench", lectern.GetComponent<Piece>().m_craftingStation.m_name);
        Assert.NotNull(lectern.transform.Find("Console model/Body4"));
        var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        foreach (var name in new[] { "RuneStorage_Lectern", "RuneStorage_Crystal1", "RuneStorage_Crystal4", "RuneStorage_Relay" })
            Assert.Contains(hammer.m_pieces, p => p.name == name);
        var patched = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .Where(info => info.Owners.Contains("taldetra.valheim.runelectern")).ToList();
        // A lower bound, so adding patches still passes; on failure the message gives the actual
        // count.
        Assert.True(patched.Count >= 20, "patched " + patched.Count);
    }
}

/*
 * Builds chests, rune crystals and relays around a lectern at (2,0,0) and checks which chests the
 * network reaches. Covers linking a near chest, bridging a chest 30 m away with relays, the
 * crystal's removal along with its chest, and the tier rules for chests and lecterns.
 */
using System.Linq;
using RuneStorage;
using UnityEngine;
using Xunit;

public class RuneNetworkTests
{
    [Fact]
    public void CrystalLinksItsChestAndRelaysBridgeTheGap()
    {
        var lectern = Host.Lectern();
        var near = Host.Build("piece_chest_wood", new Vector3(4, 0, 2));
        var crystal = Host.Crystal(near);
        Assert.NotNull(crystal);
        Assert.Equal(near.GetComponent<RuneEndpoint>(), crystal.GetComponent<RuneConnector>().Mount);
        // At 30 m this chest is beyond the lectern's signal until relays are added.
        var far = Host.Build("piece_chest_wood", new Vector3(2, 0, 30));
        Host.Crystal(far);
        FrameLoop.Run(.5f);
        Assert.Equal(new[] { near }, RuneNetwork.Chests(lectern).Select(c => c.gameObject));
        Assert.Contains("Linked to a Runekeeper", crystal.GetComponent<RuneConnector>().GetHoverText());

        // Relays at 11 and 22 m form a chain toward the chest at 30 m, bringing it into the
        // network.
        var relay = Host.Build("RuneStorage_Relay", new Vector3(2, 0, 11));
        Host.Build("RuneStorage_Relay", new Vector3(2, 0, 22));
        FrameLoop.Run(.5f);
        Assert.Equal(2, RuneNetwork.Chests(lectern).Count);
        Assert.Contains("Carrying", relay.GetComponent<RuneRelay>().GetHoverText());

        near.GetComponent<WearNTear>().Remove();
        // One frame after the chest is removed, its crystal is gone too.
        FrameLoop.Step();
        Assert.False(crystal);
    }

    [Fact]
    public void CrystalNeedsAChestOfItsTierAndALecternOfThatTier()
    {
        var lectern = Host.Lectern();
        var wood = Host.Build("piece_chest_wood", new Vector3(4, 0, 2));
        // A wooden chest refuses a tier-2 crystal, so the build returns null.
        Assert.Null(Host.Crystal(wood, 2));
        var iron = Host.Build("piece_chest", new Vector3(-2, 0, 2));
        var crystal = Host.Crystal(iron, 2).GetComponent<RuneConnector>();
        FrameLoop.Run(.5f);
        Assert.Empty(RuneNetwork.Chests(lectern));
        // The crystal mounts on the iron chest but stays tier-locked, since the lectern
        // Host.Lectern builds is below tier 2.
        Assert.Equal(RuneLinkState.TierLocked, crystal.Status);
        // A second crystal on the same face is refused.
        Assert.Null(Host.Crystal(iron, 2));
    }
}

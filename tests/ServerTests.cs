/*
 * Drives the lectern's server path end to end, where each window action becomes a request answered
 * after frame time runs rather than at once. OpenServer builds the shared scene that ServerTests
 * and ServerRuleTests reuse. JournalTests check ledger files named by world UID, with .redo for
 * pending transfers and .done receipts, across world reloads. PhysicalAccessTests and the rule
 * tests drive raw RPCs from a fake peer and check the refusals, leases, request budgets and packet
 * checks.
 */
using System.Linq;
using RuneStorage;
using UnityEngine;
using Xunit;

/// <summary>An open server: the window browses snapshots and moves items through MutationServer.</summary>
public class ServerTests
{
    /// <summary>
    /// Builds an open lectern and one crystal-bound wood chest holding the given stacks, then opens
    /// the window. It runs one second of frames so the window's rows already show the chest when
    /// the caller starts asserting.
    /// </summary>
    internal static (RuneLectern Lectern, Container Chest, Window Window) OpenServer(params (string Item, int Stack)[] items)
    {
        var lectern = Host.Lectern(open: true);
        var chest = Host.Build("piece_chest_wood", new Vector3(4, 0, 2));
        Host.Crystal(chest);
        foreach (var (item, stack) in items) chest.GetComponent<Container>().GetInventory().AddItem(Host.Item(item, stack));
        var window = Window.Open(lectern);
        FrameLoop.Run(1f);
        return (lectern, chest.GetComponent<Container>(), window);
    }

    [Fact]
    public void BrowseListsTheChestAndFindMarksIt()
    {
        var (_, chest, window) = OpenServer(("Iron", 5), ("Wood", 40));
        // Row order is not part of the contract, so the rows are sorted before they are compared.
        Assert.Equal(new[] { "Iron x5", "Wood x40" }, window.Rows.OrderBy(r => r));
        window.Click("Iron");
        // Find chest needs a selected row first, and it answers only after frames run: it drops a
        // minimap pin named after the chest and highlights the chest's WearNTear.
        window.Press("Find chest");
        FrameLoop.Run(1f);
        Assert.Contains(Minimap.instance.m_pins, pin => pin.m_name == "Wood chest");
        Assert.True(chest.GetComponent<WearNTear>().Highlighted);
    }

    [Fact]
    public void CtrlClickDepositGoesThroughTheServer()
    {
        var (_, chest, window) = OpenServer(("Wood", 40));
        var backpack = Window.CtrlDeposit("Stone", 7);
        // The deposit travels through the server, so the chest, the backpack and the row all
        // change only after two seconds of frames.
        FrameLoop.Run(2f);
        Assert.Equal(7, chest.GetInventory().CountItems("Stone"));
        Assert.Equal(0, backpack.CountItems("Stone"));
        Assert.Contains("Stone x7", window.Rows);
    }

    [Fact]
    public void CtrlClickTakeShowsItsPendingDeliveryOnTheBackpack()
    {
        var (_, chest, window) = OpenServer(("Iron", 5));
        window.Click("Iron", KeyCode.LeftControl);
        // Lists the visible texts under the backpack's pending-delivery marker, so the test can
        // watch the marker appear and clear.
        string[] Pending() => Object.FindObjectsOfType<TMPro.TMP_Text>()
            .Where(t => t.transform.parent.name == "Runebound pending delivery" && t.gameObject.activeInHierarchy).Select(t => t.text).ToArray();
        // Right after the Ctrl-click the marker reads +5 while the backpack is still empty,
        // because the items arrive only after the server replies.
        Assert.Equal(new[] { "+5" }, Pending());
        Assert.Equal(0, Player.m_localPlayer.GetInventory().CountItems("Iron"));
        FrameLoop.Run(1f);
        Assert.Empty(Pending());
        Assert.Equal(5, Player.m_localPlayer.GetInventory().CountItems("Iron"));
        Assert.Equal(0, chest.GetInventory().CountItems("Iron"));
    }

    [Fact]
    public void SortGoesThroughTheServerAndShowsItsStatus()
    {
        var (lectern, chest, window) = OpenServer(("Wood", 20));
        var second = Host.Build("piece_chest_wood", new Vector3(-2, 0, 2));
        Host.Crystal(second);
        second.GetComponent<Container>().GetInventory().AddItem(Host.Item("Wood", 15));
        // Gives the window 2.5 seconds to pick up the second chest before Sort is pressed.
        FrameLoop.Run(2.5f);
        window.Press("Sort");
        // The heading switches to the sorting status at once, before any reply comes back.
        Assert.Equal("Sorting chests...", window.Heading);
        FrameLoop.Run(3f);
        var stacks = chest.GetInventory().GetAllItems().Concat(second.GetComponent<Container>().GetInventory().GetAllItems());
        // The 20 and 15 Wood in the two chests end up as a single stack of 35.
        Assert.Equal(new[] { 35 }, stacks.Select(s => s.m_stack));
    }
}

public class JournalTests
{
    [Fact]
    public void AppliedTransferSurvivesAWorldReloadWithItsReceipt()
    {
        // A fresh world name gives a fresh world UID, so earlier runs leave no ledger files in
        // this directory.
        var world = "Journal" + System.Guid.NewGuid().ToString("N");
        var lectern = Host.Lectern(open: true, world: world);
        var chest = Host.Build("piece_chest_wood", new Vector3(4, 0, 2));
        Host.Crystal(chest);
        Window.Open(lectern);
        FrameLoop.Run(1f);
        var backpack = Window.CtrlDeposit("Stone", 7);
        FrameLoop.Run(2f);
        ZNet.instance.Save(true, false, false);
        // The ledger directory is keyed by this UID, so it is read before the world is entered
        // again.
        var worldId = ZNet.instance.GetWorldUID();

        Host.Enter(server: true, open: true, world: world);
        var reloaded = Object.FindObjectsOfType<Container>().Single();
        Assert.Equal(7, reloaded.GetInventory().CountItems("Stone"));
        var ledger = System.IO.Path.Combine(Utils.SaveDataPath, "RuneboundStorage", worldId.ToString());
        Assert.NotEmpty(System.IO.Directory.GetFiles(ledger, "*.done"));
        // After an applied transfer and a save, the ledger holds only a receipt and no pending
        // entry.
        Assert.Empty(System.IO.Directory.GetFiles(ledger, "*.redo"));
    }

    [Fact]
    public void DedicatedServerReplaysAJournaledTransferAfterACrash()
    {
        var world = "Crash" + System.Guid.NewGuid().ToString("N");
        Host.Enter(dedicated: true, world: world).m_noPlacementCost = true;
        Host.Build("RuneStorage_Lectern", new Vector3(2, 0, 0));
        Host.Crystal(Host.Build("piece_chest_wood", new Vector3(4, 0, 2)));
        // Saving here keeps the lectern and chest for the reload below, but no transfer has been
        // made yet.
        ZNet.instance.Save(true, false, false);

        Host.Enter(dedicated: true, world: world);
        var desk = Object.FindObjectOfType<RuneLectern>().GetComponent<ZNetView>().GetZDO().m_uid;
        var chest = Object.FindObjectOfType<Container>();
        var (client, _, _) = Host.Peer(new Vector3(3, 0, 1));
        var answers = new System.Collections.Generic.List<string>();
        // The reply's first int and string are skipped, and its status code and message are
        // recorded, for example "1 Transfer completed.".
        client.Register<ZPackage>(MutationServer.Reply, (rpc, p) => { p.ReadInt(); p.ReadString(); answers.Add(p.ReadInt() + " " + p.ReadString()); });
        // Sends a deposit of 7 for an encoded one-Stone item, addressed by the lectern's and the
        // chest's ZDO ids.
        Host.Deposit(client, desk, chest.GetComponent<ZNetView>().GetZDO().m_uid, 7, MutationServer.Encode(Host.Item("Stone", 1)));
        FrameLoop.Run(1f);
        Assert.Equal(new[] { "1 Transfer completed." }, answers);
        var ledger = System.IO.Path.Combine(Utils.SaveDataPath, "RuneboundStorage", ZNet.instance.GetWorldUID().ToString());
        // The reply has gone out but the world has not been saved, so the transfer is still
        // journaled as one .redo file.
        Assert.Single(System.IO.Directory.GetFiles(ledger, "*.redo"));

        // Entering the world again without a save acts as the crash. The replayed journal must put
        // the 7 Stone back, and the next save turns the .redo into a .done.
        Host.Enter(dedicated: true, world: world);
        Assert.Equal(7, Object.FindObjectOfType<Container>().GetInventory().CountItems("Stone"));
        ZNet.instance.Save(true, false, false);
        FrameLoop.Step();
        Assert.Empty(System.IO.Directory.GetFiles(ledger, "*.redo"));
        Assert.Single(System.IO.Directory.GetFiles(ledger, "*.done"));
    }
}

public class PhysicalAccessTests
{
    [Fact]
    public void ServerAnswersAPeerStandingAtABoundChest()
    {
        Host.Enter();
        Player.m_localPlayer.m_noPlacementCost = true;
        var chest = Host.Build("piece_chest_wood", new Vector3(4, 0, 2));
        Host.Crystal(chest);
        // This second chest gets no crystal, so it stays unbound.
        Host.Build("piece_chest_wood", new Vector3(-2, 0, 2));
        var chestId = chest.GetComponent<ZNetView>().GetZDO().m_uid;
        var (clientEnd, character, serverEnd) = Host.Peer(new Vector3(5, 0, 2));
        var answered = new System.Collections.Generic.List<(int Token, long Owner)>();
        // The ready reply echoes the request token and carries the owner UID, which here is the
        // server's own.
        clientEnd.Register<ZPackage>("Runebound_PhysicalChestReady", (rpc, p) => answered.Add((p.ReadInt(), p.ReadLong())));
        // Sends a token and the chest id, then pumps the RPC and runs 0.2 seconds so that any
        // answer arrives.
        void Ask(int token)
        {
            var packet = new ZPackage();
            packet.Write(token);
            packet.Write(chestId);
            clientEnd.Invoke("Runebound_PhysicalChest", packet);
            ZRpc.Pump();
            FrameLoop.Run(.2f);
        }

        Ask(5);
        Assert.Equal(new[] { (5, ZNet.GetUID()) }, answered);
        // At x 40 the peer is far from the chest, so token 6 gets no answer and the list keeps
        // only token 5.
        character.SetPosition(new Vector3(40, 0, 2));
        Ask(6);
        Assert.Single(answered);
        serverEnd.Close();
        // Used by hand, the chest opens itself, not the one built after it.
        chest.GetComponent<Container>().Interact(Player.m_localPlayer, false, false);
        Assert.True(chest.GetComponent<Container>().IsInUse());
    }
}

public class ServerRuleTests
{
    [Fact]
    public void ChestInUseRefusesTheDepositAndTheStackStaysInTheBackpack()
    {
        var (_, chest, _) = ServerTests.OpenServer();
        // A chest marked in use refuses the deposit even after three seconds, and the 7 Stone stay
        // in the backpack.
        chest.SetInUse(true);
        var backpack = Window.CtrlDeposit("Stone", 7);
        FrameLoop.Run(3f);
        Assert.Equal(0, chest.GetInventory().CountItems("Stone"));
        Assert.Equal(7, backpack.CountItems("Stone"));
    }

    [Fact]
    public void ChestThatLeftTheNetworkRefusesTheDeposit()
    {
        var lectern = Host.Lectern(open: true);
        // The far chest at z 20 reaches the lectern only through this relay at z 10.
        var relay = Host.Build("RuneStorage_Relay", new Vector3(2, 0, 10));
        var far = Host.Build("piece_chest_wood", new Vector3(2, 0, 20)).GetComponent<Container>();
        Host.Crystal(far.gameObject);
        far.GetInventory().AddItem(Host.Item("Wood", 5));
        var window = Window.Open(lectern);
        FrameLoop.Run(1f);
        Assert.Equal(new[] { "Wood x5" }, window.Rows);
        // Removing the relay cuts the far chest off the network. The deposit is then refused and
        // its Wood row disappears from the window.
        relay.GetComponent<WearNTear>().Remove();
        var backpack = Window.CtrlDeposit("Wood", 7);
        FrameLoop.Run(3f);
        Assert.Equal(5, far.GetInventory().CountItems("Wood"));
        Assert.Equal(7, backpack.CountItems("Wood"));
        Assert.Empty(window.Rows);
    }

    [Fact]
    public void ChestOwnerThatNeverYieldsTimesOutTheLease()
    {
        var (_, chest, _) = ServerTests.OpenServer();
        Host.Peer(new Vector3(5, 0, 2));
        // The chest's ZDO gets an owner that never hands it back, so the server waits on a lease
        // for it.
        chest.GetComponent<ZNetView>().GetZDO().SetOwner(777);
        var backpack = Window.CtrlDeposit("Stone", 7);
        FrameLoop.Run(3f);
        // After three seconds the Stone has already left the backpack while the lease is pending.
        // By nine seconds the lease has timed out, the message has shown, and the 7 Stone are
        // back.
        Assert.Equal(0, backpack.CountItems("Stone"));
        FrameLoop.Run(6f);
        Assert.Contains("The chest owner did not yield. Try again.", MessageHud.instance.m_messages);
        Assert.Equal(0, chest.GetInventory().CountItems("Stone"));
        Assert.Equal(7, backpack.CountItems("Stone"));
    }

    [Fact]
    public void PeerThatFloodsRequestsIsAnsweredOnlyWithinItsBudget()
    {
        Host.Enter();
        var (client, _, _) = Host.Peer(new Vector3(5, 0, 2));
        var answers = 0;
        client.Register<ZPackage>(MutationServer.Reply, (rpc, p) => answers++);
        void Send(int count)
        {
            // These deposits name no chest and carry no item. Only the number of replies is
            // counted, not what they say.
            for (var i = 0; i < count; i++) Host.Deposit(client, ZDOID.None, ZDOID.None, 1, new byte[0]);
            FrameLoop.Step();
            FrameLoop.Step();
        }

        Send(12);
        // Of a burst of 12 requests only 8 get a reply. After one second the budget has refilled,
        // and the next request is the ninth answered.
        Assert.Equal(8, answers);
        FrameLoop.Run(1f);
        Send(1);
        Assert.Equal(9, answers);
    }

    [Fact]
    public void ItemLengthThatMissesThePacketIsRefusedWithoutAStrayReceipt()
    {
        Host.Enter();
        var (client, _, _) = Host.Peer(new Vector3(5, 0, 2));
        var answers = new System.Collections.Generic.List<string>();
        client.Register<ZPackage>(MutationServer.Reply, (rpc, p) => { p.ReadInt(); p.ReadString(); answers.Add(p.ReadInt() + " " + p.ReadString()); });
        // The stated item length of 4 exceeds the empty payload, so the reply is status 0 "Invalid
        // item data." and no .refused file is written.
        Host.Deposit(client, ZDOID.None, ZDOID.None, 1, new byte[0], itemLength: 4);
        FrameLoop.Run(.5f);
        Assert.Equal(new[] { "0 Invalid item data." }, answers);
        Assert.False(System.IO.File.Exists(".refused"));
    }

    [Fact]
    public void FullChestsAndAFullBackpackRefuseTheTransfer()
    {
        var (_, chest, window) = ServerTests.OpenServer();
        var inventory = chest.GetInventory();
        // Wood at 50 per slot across width times height slots fills the chest, and frames run so
        // the window sees it full.
        inventory.AddItem(Host.Item("Wood", inventory.GetWidth() * inventory.GetHeight() * 50));
        FrameLoop.Run(2.5f);
        var backpack = Window.CtrlDeposit("Stone", 7);
        // The refusal message appears before any frame runs, so this deposit is refused without a
        // server round trip.
        Assert.Equal("No connected storage space available.", MessageHud.instance.m_messages.Last());
        // Bronze fills every backpack slot except the one the Stone holds, so the Wood that is
        // Ctrl-clicked has nowhere to go.
        backpack.AddItem(Host.Item("Bronze", (backpack.GetWidth() * backpack.GetHeight() - 1) * 30));
        window.Click("Wood", KeyCode.LeftControl);
        Assert.Equal("No available items or backpack space.", MessageHud.instance.m_messages.Last());
        FrameLoop.Run(2f);
        Assert.Equal(7, backpack.CountItems("Stone"));
        Assert.Equal(0, backpack.CountItems("Wood"));
    }

    [Fact]
    public void UpgradeThroughTheServerUnlocksHigherTierChests()
    {
        var lectern = Host.Lectern(open: true);
        var iron = Host.Build("piece_chest", new Vector3(4, 0, 2)).GetComponent<Container>();
        // An iron chest bound at level 2 stays hidden while the lectern is at tier 1, so the first
        // rows are empty.
        Host.Crystal(iron.gameObject, 2);
        iron.GetInventory().AddItem(Host.Item("Bronze", 3));
        var backpack = Player.m_localPlayer.GetInventory();
        backpack.AddItem(Host.Item("Iron", 4));
        backpack.AddItem(Host.Item("ShardBonemass_TW", 2));
        var window = Window.Open(lectern);
        FrameLoop.Run(1f);
        Assert.Empty(window.Rows);
        // The upgrade button is the panel child with an empty name. Through the server it takes
        // the 4 Iron and raises the tier, which reveals the Bronze.
        window.Press("");
        FrameLoop.Run(3f);
        Assert.Equal(2, lectern.Tier);
        Assert.Equal(0, backpack.CountItems("Iron"));
        Assert.Equal(new[] { "Bronze x3" }, window.Rows);
    }
}

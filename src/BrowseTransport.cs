/*
 * Carries read-only storage snapshots from server to client over a pair of RPCs. A Harmony postfix
 * on each new connection registers the request handler on the server and the reply handler on the
 * client. BrowseSession drives the client side: Tick sends a full poll, a single-chest partial
 * refresh or a targeted find, with at most one request outstanding, and Receive matches the reply
 * by request number and rebuilds the snapshot inventories. Answer builds the reply both for remote
 * clients and for a hosting player, who calls it directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RuneStorage;

[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
internal static class BrowseTransport
{
	internal const int Protocol = 4;
	internal const string Request = "RuneLectern_Browse";
	private const string Reply = "RuneLectern_BrowseReply";
	internal const int MaxTracked = 64;
	// Enforce the response ceiling before either the server sends or a client stores.
	private const int MaxBytes = 1024 * 1024;

	private static void Postfix(ZNet __instance, ZNetPeer peer)
	{
		if (__instance.IsServer())
		{
			// Captured by the handler below, so the rate limit is kept per connection.
			var nextRequest = 0f;
			// The server answers read-only snapshots inside this registrar.
			peer.m_rpc.Register<ZPackage>(Request, (rpc, input) =>
			{
				// Rejects requests from a peer that is not ready or was replaced, from another
				// RPC, within 0.1 s of the last accepted one, or larger than a header plus
				// MaxTracked entries allows.
				if (!peer.IsReady() || __instance.GetPeer(peer.m_uid) != peer || rpc != peer.m_rpc ||
					Time.unscaledTime < nextRequest || input.Size() > 64 + MaxTracked * 52) return;
				nextRequest = Time.unscaledTime + .1f;
				// A truncated request throws EndOfStreamException while being read and is dropped
				// without a reply.
				try
				{ rpc.Invoke(Reply, Answer(peer.m_uid, input)); }
				catch (EndOfStreamException) { }
			});
			return;
		}
		if (!peer.m_server) return;
		// Replies are accepted only from the server connection and only up to MaxBytes, then
		// handed to the current browse session if there is one.
		peer.m_rpc.Register<ZPackage>(Reply, (rpc, result) =>
		{ if (rpc == __instance.GetServerRPC() && result.Size() <= MaxBytes) LecternPlugin.Instance.Browse?.Receive(result); });
	}

	internal static ZPackage Answer(long sender, ZPackage input)
	{
		var protocol = input.ReadInt();
		var request = input.ReadInt();
		var console = input.ReadZDOID();
		var target = input.ReadZDOID();
		var partial = input.ReadBool();
		var countIds = input.ReadInt();
		var ownedById = new Dictionary<ZDOID, List<string>>();
		var result = new ZPackage();
		// The request number is echoed first so the client can discard replies to older requests;
		// error text follows and counts as failure when non-empty.
		result.Write(request);
		// Between 0 and MaxTracked operation ids are accepted, each a GUID in 32-digit form,
		// grouped by chest.
		if (countIds < 0 || countIds > MaxTracked)
		{ result.Write("Invalid transfer list."); return result; }
		for (var i = 0; i < countIds; i++)
		{
			var id = input.ReadZDOID();
			var text = input.ReadString();
			if (!Guid.TryParseExact(text, "N", out _))
			{ result.Write("Invalid transfer identifier."); return result; }
			if (!ownedById.TryGetValue(id, out var ids)) ownedById[id] = ids = [];
			ids.Add(text);
		}
		// Checks run in order: protocol, snapshot availability, size. The size estimate counts
		// each chest's item data plus 64 bytes against MaxBytes less 64 bytes and 34 per id; with
		// 64 ids the budget is 1048576 - 64 - 2176 = 1046336 bytes.
		if (protocol != Protocol)
		{ result.Write("Runebound Storage protocol mismatch. Install the server's build."); }
		else if (!DedicatedSnapshot.TryRead(sender, console, out var tier, out var snapshot, partial ? target : ZDOID.None, default, true))
		{ result.Write("This Runekeeper is unavailable."); }
		else if (snapshot.Sum(c => c.Items.Length + 64L) > MaxBytes - 64L - 34L * countIds)
		{ result.Write("This network exceeds the storage snapshot limit."); }
		else
		{
			result.Write("");
			result.Write(tier);
			result.Write(snapshot.Count);
			foreach (var chest in snapshot)
			{
				result.Write(chest.Id);
				result.Write(chest.Width);
				result.Write(chest.Height);
				result.Write(chest.Items);
				// Only for chests named in the request does MutationServer.Included pick ids to
				// return; the client checks them through IncludesOperation.
				var suppressed = ownedById.TryGetValue(chest.Id, out var ids) ? MutationServer.Included(sender, ZDOMan.instance.GetZDO(chest.Id), ids) : [];
				result.Write(suppressed.Length);
				foreach (var id in suppressed) result.Write(id);
				// Position and tier go out only for the chest named by a full, targeted request;
				// the client uses them to place a map marker.
				if (!partial && target != ZDOID.None && target == chest.Id)
				{
					result.Write(true);
					result.Write(chest.Position);
					result.Write(chest.Tier);
				}
				else result.Write(false);
			}
		}
		return result;
	}
}

internal sealed class BrowseSession
{
	/// <summary>
	/// Static so request numbers stay unique across sessions and a reply meant for an earlier
	/// session cannot match.
	/// </summary>
	private static int sequence;
	internal Inventory[] Inventories { get; private set; } = [];
	internal string Status { get; private set; } = "Reading storage...";
	internal int Tier { get; private set; }
	internal int Revision { get; private set; }
	private readonly ZDOID desk;
	/// <summary>
	/// Number of the outstanding request, or 0 when idle.
	/// </summary>
	private int waiting;
	private float sent;
	private float nextPoll;
	private ZDOID queuedChest;
	private ZDOID pendingPartial;
	private string queuedPrefab;
	private Func<ItemDrop.ItemData, bool> queuedFilter;
	private string findPrefab;
	private Func<ItemDrop.ItemData, bool> findFilter;
	internal ZDOID DeskId => desk;

	// Suppressed IDs are transient client rendering data, never persisted.
	private readonly Dictionary<ZDOID, HashSet<string>> included = new();
	internal bool IncludesOperation(ZDOID chest, string id) => included.TryGetValue(chest, out var ids) && ids.Contains(id);

	/// <summary>
	/// Chests whose confirmed transfers still need a partial refresh.
	/// </summary>
	private readonly HashSet<ZDOID> changed = new();

	// A confirmed local mutation requests only its changed remote chest.
	internal void TransferConfirmed(ZDOID console, ZDOID chest)
	{
		if (desk != console) return;
		// A change at the desk itself triggers an early full poll instead of a partial one.
		if (chest == desk) nextPoll = 0;
		else changed.Add(chest);
	}
	private readonly Dictionary<Inventory, ZDOID> sources = new();

	internal BrowseSession(ZDOID deskId)
	{
		desk = deskId;
	}

	internal void Tick()
	{
		// After 4 s without a reply the snapshot is cleared and a new request may go out.
		if (waiting != 0 && Time.unscaledTime - sent > 4)
		{ Clear("Server did not respond."); waiting = 0; }
		// Requests are spaced at least 0.2 s after the last send; a queued find goes first, then
		// one changed chest, then the periodic full poll.
		if (queuedChest != ZDOID.None && waiting == 0 && Time.unscaledTime >= sent + .2f)
		{
			findPrefab = queuedPrefab;
			findFilter = queuedFilter;
			Request(queuedChest);
			queuedChest = ZDOID.None;
		}
		else if (waiting == 0 && changed.Count > 0 && Time.unscaledTime >= sent + .2f)
		{
			var id = changed.First();
			changed.Remove(id);
			Request(id, true);
		}
		else if (waiting == 0 && Time.unscaledTime >= sent + .2f && Time.unscaledTime >= nextPoll)
		{ Request(ZDOID.None); }
	}

	private void Clear(string message)
	{
		Status = message;
		Inventories = [];
		sources.Clear();
		included.Clear();
	}

	internal bool TrySource(Inventory inventory, out ZDOID id) => sources.TryGetValue(inventory, out id);

	internal void Find(Inventory source, ItemDrop.ItemData item, Func<ItemDrop.ItemData, bool> filter)
	{
		foreach (var pair in sources)
			if (pair.Key == source && pair.Key.GetAllItems().Any(current => current.m_dropPrefab == item.m_dropPrefab && filter(current)))
			{
				// Only the row's source chest is queued, and only while it still holds a match.
				queuedPrefab = Utils.GetPrefabName(item.m_dropPrefab);
				queuedFilter = filter;
				queuedChest = pair.Value;
				// Ticks at once so the find goes out immediately when idle.
				Tick();
				return;
			}
	}


	private void Request(ZDOID target, bool partial = false)
	{
		var server = ZNet.instance.IsServer();
		var rpc = server ? null : ZNet.instance.GetServerRPC();
		// With no server connection nothing is sent and waiting stays unchanged.
		if (!server && rpc == null) return;
		waiting = ++sequence;
		sent = Time.unscaledTime;
		pendingPartial = partial ? target : ZDOID.None;
		// Full requests schedule the next poll 2 s later; partial ones leave the schedule alone.
		if (!partial) nextPoll = sent + 2;
		var package = new ZPackage();
		package.Write(BrowseTransport.Protocol);
		package.Write(waiting);
		package.Write(desk);
		package.Write(target);
		package.Write(partial);
		MutationClient.SnapshotStarted(this);
		var ownedIds = MutationClient.SnapshotOperations(desk)
			.Where(op => !partial || op.Chest == target).Take(BrowseTransport.MaxTracked).ToArray();
		package.Write(ownedIds.Length);
		foreach (var id in ownedIds) { package.Write(id.Chest); package.Write(id.Id); }
		if (partial || target == ZDOID.None)
		{
			// Find data survives only for a full request aimed at one chest, which is the path a
			// queued find takes.
			findPrefab = null;
			findFilter = null;
		}
		// A host answers itself; the package is rebuilt from its bytes so Answer reads it from the
		// start.
		if (server) Receive(new(BrowseTransport.Answer(ZNet.GetUID(), new(package.GetArray())).GetArray()));
		else rpc.Invoke(BrowseTransport.Request, package);
	}

	internal void Receive(ZPackage input)
	{
		// Replies to anything but the outstanding request are ignored.
		if (input.ReadInt() != waiting || waiting == 0) return;
		waiting = 0;
		var error = input.ReadString();
		Revision++;
		// An error or full reply replaces all state; a partial reply drops only the target chest's
		// entries before they are re-added below.
		if (error.Length > 0 || pendingPartial == ZDOID.None) Clear(error);
		else
		{
			// A partial response updates one previously accepted source ZDO.
			// Its complete source and suppression state are replaced together.
			var source = sources.FirstOrDefault(pair => pair.Value == pendingPartial).Key;
			if (source != null) sources.Remove(source);
			included.Remove(pendingPartial);
		}
		if (error.Length > 0) return;
		Tier = input.ReadInt();
		var chests = input.ReadInt();
		var found = false;
		for (var index = 0; index < chests; index++)
		{
			var id = input.ReadZDOID();
			var inventory = new Inventory("Rune snapshot", null, input.ReadInt(), input.ReadInt());
			var data = input.ReadString();
			if (data.Length > 0) inventory.Load(new(data));
			sources.Add(inventory, id);
			var count = input.ReadInt();
			if (count > 0)
			{
				var ids = new HashSet<string>();
				for (var i = 0; i < count; i++) ids.Add(input.ReadString());
				included[id] = ids;
			}
			if (input.ReadBool())
			{
				var position = input.ReadVector3();
				var chestTier = input.ReadInt();
				// The chest is marked only if it still holds an item of the searched prefab that
				// passes the find filter.
				if (inventory.GetAllItems().Any(item => item.m_dropPrefab &&
					Utils.GetPrefabName(item.m_dropPrefab) == findPrefab && (findFilter?.Invoke(item) ?? false)))
				{
					ChestMarker.Show(id, position, RuneNetwork.ChestName(chestTier) + " chest");
					found = true;
				}
			}
		}
		if (findPrefab != null && !found)
			Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "That item is no longer available in this chest.");
		Inventories = [.. sources.Keys];
		MutationClient.SnapshotReceived(this, pendingPartial);
		Status = "";
	}
}

/*
 * Applies client-requested item and tier changes to chests bound with
 * "RuneStorage.ChestCrystalId", with the server as the only writer. Peers send batches of
 * operations that are validated, rate-limited and queued per target chest in Waiting. The server
 * then obtains ownership of the chest's ZDO from its current owner through a token lease, applies
 * the queue and answers each request. On-disk receipts (.pending, .done, .refused) and, on
 * dedicated servers, a durable redo journal let a retried request id get the same answer after a
 * crash or rollback. Changes become final only once a world save includes them: PrepareSave
 * captures a checkpoint, EndSave confirms it and the per-frame ZNet.Update postfix drains it,
 * while journaled chests stay pinned to the server and native chest access waits on a forced save.
 * On clients, opening a bound chest is held back until the server reports the chest ready and the
 * local copy shows the owner it named.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace RuneStorage;

[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
internal static class MutationServer
{
    /// <summary>
    /// Accepted operations not yet answered as final, keyed by request id. A retry with the same id
    /// reuses the entry instead of queuing twice, and Initialize clears the whole table when a new
    /// session starts.
    /// </summary>
    private static readonly Dictionary<string, Operation> Active = [];
    /// <summary>
    /// Per target chest, the operations waiting for or holding the server's lease. The first
    /// element is the holder, whose Token, OriginalOwner, Deadline and RetryLease drive the lease
    /// for the whole list; later entries are applied in order behind it.
    /// </summary>
    private static readonly Dictionary<ZDOID, List<Operation>> Waiting = [];
    /// <summary>
    /// Cache of finished request ids mapped to the subject and chest identity that own them, read
    /// by Included; Remember clears it wholesale when it reaches 1024 entries.
    /// </summary>
    private static readonly Dictionary<string, (string Subject, string Identity)> Completed = [];
    /// <summary>
    /// Receipt markers that a successful world save is known to contain. They are added under
    /// saveLock by the EndSave postfix and consumed by the Update postfix.
    /// </summary>
    private static readonly HashSet<string> Saved = [];
    /// <summary>
    /// Reflection accessors for game internals: the save thread tells whether an asynchronous save
    /// is still running, and the autosave timer is read and written back around forced saves so
    /// they leave the native autosave countdown where it was.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZNet, Thread> SaveThread = AccessTools.FieldRefAccess<ZNet, Thread>("m_saveThread");
    private static readonly AccessTools.FieldRef<Game, float> AutoSaveTimer = AccessTools.FieldRefAccess<Game, float>("m_saveTimer");
    /// <summary>
    /// Delegate to Container.Load, used to rebuild a live container's inventory from its ZDO bytes
    /// after the server writes them.
    /// </summary>
    private static readonly Func<Container, bool> Reload = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
    /// <summary>
    /// Markers of applied operations captured at PrepareSave; they are promoted into Saved only if
    /// the matching EndSave reports success.
    /// </summary>
    private static List<string> checkpoint = [];
    /// <summary>
    /// Guards checkpoint, Saved, persisted, capturedEntries, snapshotAnchors and persistedAnchors,
    /// which the save path and the Update postfix both touch.
    /// </summary>
    private static readonly object saveLock = new();
    /// <summary>
    /// Holders whose lease ended with an error; the Update postfix keeps calling RestoreOwner on
    /// each until its Deadline passes, 30 seconds after release.
    /// </summary>
    private static readonly List<Operation> Released = [];
    /// <summary>
    /// Client-side request counter. Each deferral increments it, and WaitForPhysical stops once the
    /// counter no longer equals its own request, so only the newest wait can act.
    /// </summary>
    private static int nativeRequest;
    private static int nativeReply;
    private static long nativeOwner;
    /// <summary>
    /// Set while the coroutine calls the native Interact or TakeAll, so DeferPhysical returns false
    /// and the patched prefixes let that call through instead of deferring it again.
    /// </summary>
    private static bool invokingNative;
    private const string NativeAccessRequest = "Runebound_PhysicalChest";
    private const string NativeAccessReady = "Runebound_PhysicalChestReady";

    private static void RegisterNativeAccess(ZNet net, ZNetPeer peer)
    {
        if (net.IsServer())
        {
            // Throttle captured per connection: after an accepted request, anything from this peer
            // in the next 0.1 seconds is ignored.
            float next = 0f;
            peer.m_rpc.Register<ZPackage>(NativeAccessRequest, (rpc, p) =>
            {
                // The request must be exactly an int request number followed by a ZDOID, must
                // arrive on this peer's own connection while it is ready and still registered, and
                // must respect the throttle.
                if (p.Size() != 16 || !peer.IsReady() || rpc != peer.m_rpc || net.GetPeer(peer.m_uid) != peer || Time.unscaledTime < next) return;
                next = Time.unscaledTime + 0.1f;
                int request = p.ReadInt();
                ZDOID target = p.ReadZDOID();
                ZDO chest = ZDOMan.instance.GetZDO(target), actor = ZDOMan.instance.GetZDO(peer.m_characterID);
                // Rejected silently unless the chest and the peer's character exist, the character
                // is owned by this peer, the chest is within 8 units, is a supported prefab, is
                // bound, has no queued mutation and passes NativeBarrier. NativeBarrier may force
                // a synchronous world save first.
                if (chest == null || actor == null || actor.GetOwner() != peer.m_uid || Vector3.Distance(actor.GetPosition(), chest.GetPosition()) > 8f || !DedicatedSnapshot.IsSupportedChest(chest.GetPrefab()) || chest.GetString("RuneStorage.ChestCrystalId").Length == 0 ||
                    Waiting.ContainsKey(target) || !NativeBarrier(chest)) return;
                // The answer echoes the request number with the chest's current owner, and the
                // chest ZDO is pushed to the peer before the answer is sent.
                ZPackage answer = new();
                answer.Write(request);
                answer.Write(chest.GetOwner());
                ZDOMan.instance.ForceSendZDO(peer.m_uid, target);
                rpc.Invoke(NativeAccessReady, answer);
            });
        }
        else if (peer.m_server)
            peer.m_rpc.Register<ZPackage>(NativeAccessReady, (rpc, p) =>
            {
                // Only answers from the current server connection with exactly 12 bytes, an int
                // then a long, are stored; WaitForPhysical polls these two fields.
                if (rpc != net.GetServerRPC() || p.Size() != 12) return;
                nativeReply = p.ReadInt();
                nativeOwner = p.ReadLong();
            });
    }

    /// <summary>
    /// Returns true when it takes over the interaction. That happens only on a connected client,
    /// for the local player, on a valid chest that carries a binding, and never while
    /// invokingNative is set.
    /// </summary>
    private static bool DeferPhysical(Container chest, Humanoid actor, bool takeAll, bool alt)
    {
        ZNet net = ZNet.instance;
        if (invokingNative || !net || net.IsServer() || actor != Player.m_localPlayer) return false;
        ZNetView view = chest.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || view.GetZDO().GetString("RuneStorage.ChestCrystalId").Length == 0) return false;
        // Pre-incrementing nativeRequest makes any older WaitForPhysical coroutine fail its loop
        // check and end on its next frame.
        chest.StartCoroutine(WaitForPhysical(chest, Player.m_localPlayer, view, net.GetServerRPC(), ++nativeRequest, takeAll, alt));
        return true;
    }

    /// <summary>
    /// Runs once per frame as a coroutine: it resends the access request every 0.25 seconds for up
    /// to 8 seconds and calls the native interaction once the server's reply matches.
    /// </summary>
    private static IEnumerator WaitForPhysical(Container chest, Player player, ZNetView view, ZRpc rpc, int request, bool takeAll, bool alt)
    {
        ZPackage packet = new();
        packet.Write(request);
        packet.Write(view.GetZDO().m_uid);
        float deadline = Time.unscaledTime + 8f, next = 0f;
        // Any of these failing ends the wait without a message: the chest or view is gone, the
        // local player changed, died or is teleporting, the server connection changed, a newer
        // request started, or the player is more than 6 units from the chest.
        while (chest && view && view.IsValid() && player && player == Player.m_localPlayer && !player.IsDead() && !player.IsTeleporting() &&
            ZNet.instance && rpc != null && rpc == ZNet.instance.GetServerRPC() && request == nativeRequest && Vector3.Distance(player.transform.position, chest.transform.position) <= 6f)
        {
            // Both conditions are needed: the reply must be for this request number, and the chest
            // ZDO replicated to this client must show the owner the server named in that reply.
            if (nativeReply == request && view.GetZDO().GetOwner() == nativeOwner)
            {
                try
                {
                    // The finally block clears invokingNative even if the native call throws, so
                    // later interactions are deferred again.
                    invokingNative = true;
                    if (takeAll) chest.TakeAll(player);
                    else chest.Interact(player, false, alt);
                }
                finally { invokingNative = false; }
                // Exactly one native interaction is made per accepted wait.
                yield break;
            }
            // On timeout the player is told to retry; no native interaction happens.
            if (Time.unscaledTime >= deadline)
            {
                player.Message(MessageHud.MessageType.Center, "Waiting for the chest to finish saving. Try again.");
                yield break;
            }
            if (Time.unscaledTime >= next)
            {
                // Requests repeat until answered because the server drops them silently, for
                // example while the chest is still queued or within the throttle.
                rpc.Invoke(NativeAccessRequest, packet);
                next = Time.unscaledTime + 0.25f;
            }
            yield return null;
        }
    }

    /// <summary>
    /// Prefix on Container.Interact: hold interactions and anything DeferPhysical declines go to
    /// the native method; a deferred one reports success and skips the native method for now.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    private static class OpenPhysical
    {
        private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            if (hold || !DeferPhysical(__instance, character, false, alt)) return true;
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// Same deferral for TakeAll, which always passes alt as false.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.TakeAll))]
    private static class TakePhysical
    {
        private static bool Prefix(Container __instance, Humanoid character, ref bool __result)
        {
            if (!DeferPhysical(__instance, character, true, false)) return true;
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// RPC names and ZDO keys shared with the client side. MaxItemBytes bounds one item's bytes; a
    /// whole operation may be up to MaxItemBytes + 160 with its header; MaxBatch and MaxBatchBytes
    /// bound a batch.
    /// </summary>
    internal const string Request = "Runebound_Mutate";
    internal const string Reply = "Runebound_Mutated";
    private const string Lease = "Runebound_Yield";
    private const string YieldResult = "Runebound_Yielded";
    private const string LeaseKey = "Runebound.Lease";
    private const string IdentityKey = "Runebound.StorageObject";
    private const string ReceiptKey = "Runebound.LastMutation";
    internal const int MaxItemBytes = 65536;
    internal const int MaxBatch = 32;
    internal const int MaxBatchBytes = 524288;
    /// <summary>
    /// ZNet instance for which Initialize last prepared directory and serverId; a different
    /// instance triggers a full re-initialisation.
    /// </summary>
    private static ZNet session;
    /// <summary>
    /// World instance and save number recorded right after LoadWorld succeeds, compared by
    /// RolledBack.
    /// </summary>
    private static ZNet loadedWorld;
    private static long loadedSave;
    private static string directory;
    /// <summary>
    /// Earliest time for the next forced save in the Update postfix, spaced 2 seconds apart.
    /// </summary>
    private static float nextSave;
    /// <summary>
    /// Time at which an operation became applied while no other applied operation existed; the
    /// Update postfix waits 0.75 seconds from it while queues are still busy before forcing a save.
    /// </summary>
    private static float firstAppliedAt;
    /// <summary>
    /// serverId is this server's ledger id read from disk; remoteId is the same value as received
    /// by a client.
    /// </summary>
    private static string serverId, remoteId;
    /// <summary>
    /// The server connection remoteId belongs to, and the earliest time for the next identity
    /// query.
    /// </summary>
    private static ZRpc ledgerConnection;
    private static float nextIdentityQuery;
    private const string IdentityRequest = "Runebound_ReceiptStore";
    private const string IdentityReply = "Runebound_ReceiptStoreID";
    /// <summary>
    /// On a server with a loaded world this returns the ledger id through Initialize; on a client
    /// it returns the cached remote id, which is empty until the server has replied; otherwise it
    /// is empty.
    /// </summary>
    internal static string LedgerId => ZNet.instance switch
    {
        { } net when net && net.IsServer() => net.GetWorld() is null ? "" : Initialize(),
        { } net when net => UpdateRemote(net),
        _ => ""
    };

    /// <summary>
    /// Resets the cached id whenever the server connection object changes, then asks again at most
    /// every 2 seconds until a valid reply fills remoteId.
    /// </summary>
    private static string UpdateRemote(ZNet net)
    {
        ZRpc rpc = net.GetServerRPC();
        if (rpc != ledgerConnection)
        {
            ledgerConnection = rpc;
            remoteId = "";
            nextIdentityQuery = 0f;
        }
        if (rpc is not null && string.IsNullOrEmpty(remoteId) && Time.unscaledTime >= nextIdentityQuery)
        {
            nextIdentityQuery = Time.unscaledTime + 2f;
            rpc.Invoke(IdentityRequest);
        }
        return remoteId ?? "";
    }

    /// <summary>
    /// Postfix on ZNet.OnNewConnection: registers the handlers for each new peer. On the server
    /// they go on every peer; on a client only on the server connection.
    /// </summary>
    private static void Postfix(ZNet __instance, ZNetPeer peer)
    {
        RegisterNativeAccess(__instance, peer);
        if (__instance.IsServer())
        {
            // Answers only on the peer's own connection while it is ready and registered;
            // Initialize makes sure serverId is loaded before it is sent.
            peer.m_rpc.Register(IdentityRequest, rpc =>
            {
                if (rpc != peer.m_rpc || !peer.IsReady() || __instance.GetPeer(peer.m_uid) != peer) return;
                Initialize();
                rpc.Invoke(IdentityReply, serverId);
            });
            // Token bucket per connection: at most 8 credits, refilled at 10 per second, one
            // credit per batch. For example, after 8 batches in a burst the bucket is empty, and a
            // batch 0.1 seconds later refills 1 credit and is accepted.
            float replenished = Time.unscaledTime, credits = 8f;
            peer.m_rpc.Register<ZPackage>(Request, (rpc, p) =>
            {
                if (!peer.IsReady() || rpc != peer.m_rpc || __instance.GetPeer(peer.m_uid) != peer) return;
                float now = Time.unscaledTime;
                credits = Math.Min(8f, credits + 10f * (now - replenished));
                replenished = now;
                if (credits < 1f) return;
                credits--;
                // Replies go back over the same connection the batch arrived on.
                HandleBatch(peer.m_uid, peer, p, answer => rpc.Invoke(Reply, answer));
            });
            // The current owner's answer to a lease request. Only a refusal from the holder's
            // original owner with the matching token has an effect here: it refuses the whole
            // queue. A grant is noticed by the Update postfix when ownership arrives.
            peer.m_rpc.Register<ZPackage>(YieldResult, (rpc, p) =>
            {
                if (p.Size() > 100 || !peer.IsReady() || rpc != peer.m_rpc || __instance.GetPeer(peer.m_uid) != peer) return;
                try
                {
                    ZDOID target = p.ReadZDOID();
                    string token = p.ReadString();
                    if (Waiting.TryGetValue(target, out List<Operation> moves) && moves[0].OriginalOwner == peer.m_uid &&
                        moves[0].Token == token && !p.ReadBool())
                        Release(moves, "The chest or Runekeeper is busy. Try again.");
                }
                catch (IOException) { }
            });
        }
        else if (peer.m_server)
        {
            // Accepted only from the current server connection that was queried, and only if it is
            // a 32-digit Guid in "N" form.
            peer.m_rpc.Register<string>(IdentityReply, (rpc, value) =>
            {
                if (rpc == __instance.GetServerRPC() && rpc == ledgerConnection && Guid.TryParseExact(value, "N", out _))
                    remoteId = value;
            });
            // Runs on the client that owns the chest and decides whether to hand ownership to the
            // server for the given token.
            peer.m_rpc.Register<ZPackage>(Lease, (rpc, p) =>
            {
                if (rpc != __instance.GetServerRPC() || p.Size() > 100) return;
                ZDOID target = p.ReadZDOID();
                string token = p.ReadString();
                ZDO z = ZDOMan.instance.GetZDO(target);
                ZNetView view = z == null ? null : ZNetScene.instance.FindInstance(z);
                ZNetView component = view ? view.GetComponent<ZNetView>() : null;
                Container container = view ? view.GetComponent<Container>() : null;
                // Only the current owner of the ZDO can yield it; otherwise no answer is sent and
                // the server keeps retrying until its deadline.
                if (!component || !component.IsValid() || !component.IsOwner()) return;
                // && binds tighter than ||: an endpoint object must also have a private container
                // that is closed, both locally and in the ZDO's in-use value, while an object with
                // RuneLectern is always granted.
                bool allowed = view.GetComponent<RuneEndpoint>() &&
                    container && container.m_privacy == Container.PrivacySetting.Private && !container.IsInUse() && z.GetInt(ZDOVars.s_inUse) == 0 ||
                    view.GetComponent<RuneLectern>();
                if (allowed)
                {
                    // Here peer is the server, so its uid becomes the owner. The stored token is
                    // what the server later compares to recognise ownership that came from this
                    // lease.
                    z.Set(LeaseKey, token);
                    z.SetOwner(peer.m_uid);
                    ZDOMan.instance.ForceSendZDO(peer.m_uid, target);
                }
                // The answer is sent for a grant and for a refusal, echoing the target and token
                // so the server can match it to the holder.
                ZPackage answer = new();
                answer.Write(target);
                answer.Write(token);
                answer.Write(allowed);
                rpc.Invoke(YieldResult, answer);
            });
        }
    }

    /// <summary>
    /// Listen-server path for the host's own requests: only on a non-dedicated server, with the
    /// host's uid as sender and no peer, and with the input copied into a fresh package.
    /// </summary>
    internal static void Local(ZPackage input, Action<ZPackage> reply)
    {
        if (ZNet.instance && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated())
            HandleBatch(ZNet.GetUID(), null, new ZPackage(input.GetArray()), reply);
    }

    /// <summary>
    /// Canonical bytes for one item: a clone with stack 1, grid position 0,0 and unequipped, saved
    /// alone in a 1x1 inventory. ChangeInventory compares these bytes, so stack size and slot never
    /// affect a match.
    /// </summary>
    internal static byte[] Encode(ItemDrop.ItemData item)
    {
        Inventory inventory = new("", null, 1, 1);
        ItemDrop.ItemData clone = item.Clone();
        clone.m_stack = 1;
        clone.m_gridPos = new(0, 0);
        clone.m_equipped = false;
        inventory.GetAllItems().Add(clone);
        return Serialize(inventory);
    }

    private static byte[] Serialize(Inventory inventory)
    {
        ZPackage p = new();
        inventory.Save(p);
        return p.GetArray();
    }

    /// <summary>
    /// Batch layout: an int count, then for each operation an int size and that many bytes. The
    /// whole batch is parsed and checked before any operation is handled, so one malformed entry
    /// drops the entire batch without any reply.
    /// </summary>
    private static void HandleBatch(long sender, ZNetPeer peer, ZPackage packet, Action<ZPackage> respond)
    {
        if (journalUnavailable ||
            packet.Size() < 4 || packet.Size() > MaxBatchBytes) return;
        int count = packet.ReadInt();
        // Count must be 1 to 32.
        if (count is < 1 or > MaxBatch) return;
        List<ZPackage> operations = new(count);
        HashSet<string> ids = [];
        for (int index = 0; index < count; index++)
        {
            if (packet.Size() - packet.GetPos() < 4) return;
            int size = packet.ReadInt();
            // Each size must be positive, at most MaxItemBytes + 160 (65696), and no larger than
            // the bytes that remain.
            if (size <= 0 || size > MaxItemBytes + 160 || size > packet.Size() - packet.GetPos()) return;
            ZPackage operation = new(packet.ReadByteArray(size));
            try
            {
                string id = operation.ReadString();
                // Each operation starts with its request id, which must parse as a Guid and be
                // unique within the batch.
                if (!Guid.TryParseExact(id, "N", out _) || !ids.Add(id)) return;
            }
            catch (IOException) { return; }
            catch (FormatException) { return; }
            // Rewound so Handle reads the id again from the start.
            operation.SetPos(0);
            operations.Add(operation);
        }
        // Trailing bytes after the last operation reject the batch.
        if (packet.Size() != packet.GetPos()) return;
        foreach (ZPackage operation in operations)
            Handle(sender, peer, operation, answer =>
            {
                ZPackage wrapped = new();
                wrapped.Write(1);
                wrapped.Write(answer.ReadString());
                wrapped.Write(answer.ReadInt());
                wrapped.Write(answer.ReadString());
                respond(new(wrapped.GetArray()));
            });
    }

    /// <summary>
    /// Ties receipts to the sender: the peer socket's host name, or "host" for the listen-server
    /// host, then the character id and a trailing slash, e.g. "host/42/".
    /// </summary>
    private static string Subject(ZNetPeer peer, long characterId) => (peer == null ? "host" : peer.m_socket.GetHostName()) + "/" + characterId.ToString(CultureInfo.InvariantCulture) + "/";

    /// <summary>
    /// Operation layout: id, desk ZDOID, target ZDOID, kind, tier, X, Y, amount, an int size, then
    /// exactly that many item bytes. Answer states are 0 for a final refusal stored on disk, 1 for
    /// completed and 2 for a retryable result that is not stored.
    /// </summary>
    private static void Handle(long sender, ZNetPeer peer, ZPackage p, Action<ZPackage> respond)
    {
        if (p.Size() > MaxItemBytes + 160) return;
        Operation op = null;
        try
        {
            Initialize();
            string id = p.ReadString();
            // The round trip rejects ids that parse but are not in lowercase "N" form, so each
            // Guid maps to one receipt file name.
            if (!Guid.TryParseExact(id, "N", out Guid guid) || guid.ToString("N") != id) return;
            op = new Operation
            {
                Id = id,
                Sender = sender,
                Peer = peer,
                Respond = respond,
                Desk = p.ReadZDOID(),
                Target = p.ReadZDOID(),
                Kind = p.ReadInt(),
                Tier = p.ReadInt(),
                X = p.ReadInt(),
                Y = p.ReadInt(),
                Amount = p.ReadInt()
            };
            int size = p.ReadInt();
            if (size < 0 || size > MaxItemBytes || size != p.Size() - p.GetPos()) { Answer(op, 0, "Invalid item data."); return; }
            op.Item = p.ReadByteArray(size);
            // The host uses its local player's id; a peer uses the player id stored on its
            // character ZDO. Zero means the character is not loaded yet and gives a retryable
            // answer.
            long requestingCharacter = peer == null ? Player.m_localPlayer.GetPlayerID() : ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID) ?? 0L;
            if (requestingCharacter == 0) { Answer(op, 2, "Waiting for the player to load."); return; }
            op.Character = requestingCharacter;
            op.Subject = Subject(peer, requestingCharacter);
            // SHA-256 over the subject's UTF-8 bytes and then the full operation bytes, id
            // included. The same id sent with different content, or by a different sender, yields
            // a different digest.
            using (SHA256 digest = SHA256.Create())
            {
                byte[] subject = Encoding.UTF8.GetBytes(op.Subject);
                digest.TransformBlock(subject, 0, subject.Length, subject, 0);
                byte[] raw = p.GetArray();
                digest.TransformFinalBlock(raw, 0, raw.Length);
                op.Digest = Convert.ToBase64String(digest.Hash);
            }
            // Base path for this request's records; the .pending, .done, .refused and .redo
            // suffixes are appended to it.
            op.File = Path.Combine(directory, id);
            // The marker written onto the chest's ReceiptKey; finding it in the saved world proves
            // the change landed.
            op.Marker = id + ":" + op.Digest;
            // A retry of an active request gets no answer now: an identical one only replaces the
            // responder, so the eventual answer goes to the newest connection, while a different
            // digest under the same id is refused.
            if (Active.TryGetValue(id, out Operation retry))
            {
                if (retry.Marker != op.Marker) { Answer(op, 2, "Transfer identity conflict."); return; }
                retry.Respond = respond;
                return;
            }
            // Requests already seen on disk or in the journal are answered from that record and
            // never re-applied.
            if (ResolveReceipt(op)) return;
            // Bounding each character's accepted pipeline preserves exact local
            // optimistic rollback without allowing unbounded queue memory or starvation.
            if (Active.Count >= 256 || Active.Values.Count(active => active.Subject == op.Subject) >= 64)
            {
                Answer(op, 2, "Waiting for the current transfers.");
                return;
            }
            // The first authorization is checked with no lease; Apply checks again once the server
            // owns the chest.
            if (!Authorized(op, default, out _, out _))
            {
                Answer(op, 0, "The selected chest or Runekeeper is unavailable.");
                return;
            }
            Active.Add(op.Id, op);
            // If the chest is already being acquired, the operation joins that queue and rides on
            // the existing holder's lease.
            if (Waiting.TryGetValue(op.Target, out List<Operation> moves)) moves.Add(op);
            else
            {
                moves = [op];
                Waiting.Add(op.Target, moves);
                ZDO target = ZDOMan.instance.GetZDO(op.Target);
                // The first operation becomes the holder and records who owned the chest, a fresh
                // token and a 6 second deadline for the owner to yield.
                op.OriginalOwner = target.GetOwner();
                op.Token = Guid.NewGuid().ToString("N");
                op.Deadline = Time.unscaledTime + 6f;
                // When the server already owns the chest there is nothing to request; the Update
                // postfix applies the queue on its next pass.
                if (op.OriginalOwner == ZNet.GetUID()) return;
                ZNetPeer owner = ZNet.instance.GetPeer(op.OriginalOwner);
                // If the owner is gone the queue, which holds only this operation, is refused at
                // once.
                if (owner is null || !owner.IsReady()) { Release(moves, "The chest owner has left."); return; }
                RequestLease(op, owner);
            }
        }
        catch (Exception ex)
        {
            // Any exception, including a failed Initialize, is logged; if the operation was parsed
            // it gets a retryable answer.
            Debug.LogWarning("Runebound transfer request: " + ex.Message);
            if (op != null) Answer(op, 2, "The transfer could not be verified.");
        }
    }

    /// <summary>
    /// Sends the lease request to the chest's owner and schedules the next resend 0.25 seconds
    /// later, which the Update postfix uses while the owner still holds the chest.
    /// </summary>
    private static void RequestLease(Operation holder, ZNetPeer owner)
    {
        holder.RetryLease = Time.unscaledTime + .25f;
        ZPackage lease = new();
        lease.Write(holder.Target);
        lease.Write(holder.Token);
        owner.m_rpc.Invoke(Lease, lease);
    }

    /// <summary>
    /// For a remote sender, the peer must still be connected under the sender id and its character
    /// must still carry the same player id. DedicatedSnapshot.TryRead then supplies the desk's tier
    /// and chest list. Kind 3 needs no item bytes, the target equal to the desk, a tier matching
    /// the request and below 4. Kinds 1 and 2 need the target in the chest list and a positive
    /// amount; any other kind is refused.
    /// </summary>
    private static bool Authorized(Operation op, ZDOID lease, out int tier, out DedicatedChest chest)
    {
        chest = null;
        tier = 0;
        if (op.Target == ZDOID.None) return false;
        if (op.Peer is { } sender)
        {
            if (ZNet.instance.GetPeer(op.Sender) != sender ||
                ZDOMan.instance.GetZDO(sender.m_characterID)?.GetLong(ZDOVars.s_playerID) != op.Character)
                return false;
        }
        if (!DedicatedSnapshot.TryRead(op.Sender, op.Desk, out tier, out List<DedicatedChest> archive, op.Target, lease, false))
            return false;
        if (op.Kind == 3) return op.Item.Length == 0 && op.Target == op.Desk && op.Tier == tier && tier < 4;
        chest = archive.FirstOrDefault(candidate => candidate.Id == op.Target);
        return ((op.Kind is 1 or 2 && chest != null && op.Amount > 0));
    }

    /// <summary>
    /// Runs from Release once the server owns the target. Authorization is checked again with the
    /// target as lease, because access may have changed while the lease was pending.
    /// </summary>
    private static void Apply(Operation op)
    {
        ZDO target = ZDOMan.instance.GetZDO(op.Target);
        if (target == null || target.GetOwner() != ZNet.GetUID() || !Authorized(op, op.Target, out int tier, out DedicatedChest chest))
        {
            Finish(op, 0, "Access or storage changed. Try again.");
            return;
        }
        byte[] after = null;
        if (op.Kind != 3)
        {
            // The working inventory uses the authorised chest's size and starts from the chest's
            // current ZDO bytes, or empty if it has none.
            Inventory inventory = new("", null, chest.Width, chest.Height);
            byte[] before = target.GetByteArray(ZDOVars.s_items);
            if (before != null) inventory.Load(new(before));
            if (!ChangeInventory(op, inventory)) { Finish(op, 0, "The stack changed or the chest has insufficient space."); return; }
            after = Serialize(inventory);
        }
        // A persistent id for this chest object is created on its first mutation and kept
        // afterwards; receipts name it so Included can confirm a transfer only against the same
        // chest.
        string identity = target.GetString(IdentityKey);
        if (identity.Length == 0) identity = Guid.NewGuid().ToString("N");
        op.ObjectIdentity = identity;
        // Receipt layout: digest, position, save number before the change, subject, identity.
        // ResolveReceipt, Initialize, Included and ReadRedo read it in this order.
        ZPackage record = new();
        record.Write(op.Digest);
        record.Write(target.GetPosition());
        record.Write((long)SaveSystem.GetSaveNumber());
        record.Write(op.Subject);
        record.Write(identity);
        // Prepare before replacing replicated state. Save synchronizes the complete
        // object snapshot; the per-request .done marker remains the atomic commit receipt.
        bool exactRollback = after != null && CanJournal(target);
        if (exactRollback) CommitJournal(op, target, after, record);
        else WriteRecord(op.File + ".pending", record.GetArray());
        op.Prepared = true;
        // Kind 3 raises the stored tier by one and leaves the item bytes untouched.
        if (op.Kind == 3) target.Set("RuneLectern.Tier", tier + 1);
        else target.Set(ZDOVars.s_items, after);
        // The revision stamped on the chest lets LoadJournal tell whether a saved world already
        // contains this redo entry.
        if (exactRollback) target.Set(JournalRevision, journalEntries[op.Id].Revision);
        target.Set(IdentityKey, identity);
        // ReceiptKey lists the markers of every applied, still active operation on this chest plus
        // this one, joined by newlines. For example, with a and b applied and awaiting a save,
        // applying c writes "a\nb\nc", so one save proves all three.
        IEnumerable<string> applied = Active.Values.Where(other => other.Target == op.Target && other.Applied).Select(other => other.Marker).Concat([op.Marker]);
        target.Set(ReceiptKey, string.Join("\n", applied));
        // Checked before op.Applied is set, so firstAppliedAt marks only the start of a new
        // applied period.
        if (!Active.Values.Any(other => other.Applied)) firstAppliedAt = Time.unscaledTime;
        op.Applied = true;
        // A loaded container is rebuilt from the new bytes so local views match what was written.
        if (ZNetScene.instance.FindInstance(target) is { } view && view && view.TryGetComponent(out Container container))
            Reload(container);
        // Authoritative value first; delayed native autosaves must not overwrite it.
        ZDOMan.instance.ForceSendZDO(op.Target);
        // Non-journaled operations stay in Active until the Update postfix sees their marker in a
        // completed save.
        if (exactRollback)
        {
            Remember(op.Id, (op.Subject, identity));
            Finish(op, 1, "Transfer completed.");
        }
    }

    /// <summary>
    /// Returns false unless the change fits. Item bytes need at least 8 bytes and must begin with
    /// the exact int and ushort values checked here.
    /// </summary>
    private static bool ChangeInventory(Operation op, Inventory inventory)
    {
        if (op.Item.Length < 8 || BitConverter.ToInt32(op.Item, 0) != 110 || BitConverter.ToUInt16(op.Item, 4) != 1) return false;
        if (op.Kind == 2)
        {
            // Kind 2 takes Amount from slot X,Y. The slot must hold at least that many, and its
            // canonical encoding must equal the supplied bytes, so a stack that changed since the
            // client saw it is refused.
            ItemDrop.ItemData selected = inventory.GetItemAt(op.X, op.Y);
            if (selected == null || selected.m_stack < op.Amount || !Encode(selected).SequenceEqual(op.Item)) return false;
            inventory.RemoveItem(selected, op.Amount);
            return true;
        }
        // Otherwise the item is parsed from the supplied bytes and must re-encode to the same
        // canonical form. Amount may not exceed the item's max stack, and the move must place the
        // whole amount into the chest.
        Inventory carried = new("", null, 1, 1);
        carried.Load(new(op.Item));
        ItemDrop.ItemData item = carried.GetAllItems().SingleOrDefault();
        if (item == null || op.Amount > item.m_shared.m_maxStackSize || !Encode(item).SequenceEqual(op.Item)) return false;
        item.m_stack = op.Amount;
        return StorageTransfer.Move(carried, item, [inventory], op.Amount) == op.Amount;
    }

    /// <summary>
    /// Gives the chest back only while the server still owns it under this holder's token; the
    /// lease key is removed in that case. If the original owner is no longer connected, the server
    /// keeps ownership.
    /// </summary>
    private static void RestoreOwner(Operation op)
    {
        // A mutation marked applied can already be durable in redo. Returning ownership before
        // the periodic digest commit lets a reconnect or another writer invalidate that recovery.
        if (JournalHolds(op.Target)) return;
        ZDO target = ZDOMan.instance.GetZDO(op.Target);
        if (target == null || target.GetOwner() != ZNet.GetUID() || target.GetString(LeaseKey) != op.Token) return;
        target.RemoveString(LeaseKey.GetStableHashCode());
        ZNetPeer original = ZNet.instance.GetPeer(op.OriginalOwner);
        if (original is not null && original.IsReady())
        {
            target.SetOwner(op.OriginalOwner);
            ZDOMan.instance.ForceSendZDO(op.OriginalOwner, op.Target);
        }
    }

    /// <summary>
    /// A final refusal is written once as a .refused record of digest and message, so a retry of
    /// the same id gets the same refusal. Nothing is written while op.File is still unset.
    /// </summary>
    private static void Answer(Operation op, int state, string message)
    {
        if (state == 0 && op.File != null && !File.Exists(op.File + ".refused"))
        {
            ZPackage refusal = new();
            refusal.Write(op.Digest);
            refusal.Write(message);
            WriteRecord(op.File + ".refused", refusal.GetArray());
        }
        ZPackage answer = new();
        answer.Write(op.Id);
        answer.Write(state);
        answer.Write(message);
        op.Respond(new(answer.GetArray()));
    }

    /// <summary>
    /// Removing the operation before answering means a retry that arrives later goes to
    /// ResolveReceipt instead of the active table.
    /// </summary>
    private static void Finish(Operation op, int state, string message)
    {
        Active.Remove(op.Id);
        Answer(op, state, message);
    }

    /// <summary>
    /// The queue is removed first, so requests arriving during release start a new queue. With no
    /// error each operation is applied in order; with an error each is refused with it.
    /// </summary>
    private static void Release(List<Operation> moves, string error = null)
    {
        Operation holder = moves[0];
        Waiting.Remove(holder.Target);
        try
        {
            // Preserve acknowledged contiguous writes from a character. Ownership is restored once.
            foreach (Operation move in moves)
            {
                try
                {
                    if (error == null) Apply(move);
                    else Finish(move, 0, error);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("Runebound transfer: " + ex.Message);
                    // Never release a chest after a lost durability branch. Exact rollback is
                    // stronger than ownership; stop before another peer reads an unbounded baseline.
                    if ((move.Prepared && journalEntries.ContainsKey(move.Id)) || File.Exists(move.File + ".redo")) throw StopJournal("Could not complete transfer " + move.Id + ": " + ex.Message);
                    // An operation that failed before its record was prepared is refused; one
                    // already prepared without a journal stays active until a save resolves it.
                    if (!move.Prepared) Finish(move, 0, "The transfer was rejected.");
                }
            }
        }
        finally
        {
            // After a failed lease with another original owner, the holder goes on the Released
            // list so ownership keeps being returned for 30 seconds in case it arrives late.
            if (error != null && holder.OriginalOwner != ZNet.GetUID())
            {
                holder.Deadline = Time.unscaledTime + 30f;
                Released.Add(holder);
            }
            // While the journal pins the chest, the holder is remembered so ReturnJournalOwner can
            // hand ownership back after the checkpoint drains; RestoreOwner returns early while
            // the pin holds.
            if (JournalHolds(holder.Target) && holder.OriginalOwner != ZNet.GetUID()) journalOwners[holder.Target] = holder;
            ReturnJournalOwner(holder.Target);
            RestoreOwner(holder);
        }
    }

    /// <summary>
    /// Platform calls for durable publishing: MoveFileEx on Windows, and open, fsync and close on a
    /// directory elsewhere.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string existing, string name, uint flags);
    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)]
    private static extern int fsync(int fd);
    [DllImport("libc", SetLastError = true)]
    private static extern int close(int fd);

    /// <summary>
    /// Writes to a .tmp sibling, flushes it to disk, then renames it into place, so readers see
    /// either no file or a complete one. File.Move throws if the destination already exists.
    /// </summary>
    private static void WriteRecord(string path, byte[] bytes)
    {
        string temporary = path + ".tmp";
        using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        File.Move(temporary, path);
    }

    /// <summary>
    /// True when the marker is one of the newline-separated entries in the chest's ReceiptKey.
    /// </summary>
    private static bool ContainsMarker(ZDO chest, string marker) => chest.GetString(ReceiptKey).Split('\n').Contains(marker);

    /// <summary>
    /// Returns the subset of the requested ids, at most the first 64, proven applied for this
    /// sender's subject on this same chest identity. Sources are applied active operations, the
    /// Completed cache, and .done or .redo files. Records that end after the save number carry no
    /// owner and are skipped.
    /// </summary>
    internal static string[] Included(long sender, ZDO chest, IEnumerable<string> requested)
    {
        if (chest == null || requested == null || !requested.Any()) return [];
        Initialize();
        ZNetPeer peer = sender == ZNet.GetUID() ? null : ZNet.instance.GetPeer(sender);
        long playerId = peer is not null ? ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID) ?? 0L :
            sender == ZNet.GetUID() && Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        if (playerId == 0) return [];
        string subject = Subject(peer, playerId), identity = chest.GetString(IdentityKey);
        if (identity.Length == 0) return [];
        List<string> confirmed = [];
        foreach (string id in requested.Take(64))
        {
            if (!Guid.TryParseExact(id, "N", out _)) continue;
            if (Active.TryGetValue(id, out Operation operation))
            {
                if (operation.Applied && operation.Subject == subject && operation.ObjectIdentity == identity)
                    confirmed.Add(id);
                continue;
            }
            if (!Completed.TryGetValue(id, out (string Subject, string Identity) owner))
            {
                string path = Path.Combine(directory, id + ".done");
                // Path.ChangeExtension turns "id.done" into "id.redo", so a journaled but not yet
                // archived transfer also counts.
                if (!File.Exists(path)) path = Path.ChangeExtension(path, ".redo");
                if (!File.Exists(path)) continue;
                ZPackage p = new(File.ReadAllBytes(path));
                p.ReadString();
                p.ReadVector3();
                p.ReadLong();
                if (p.GetPos() == p.Size()) continue;
                owner = (p.ReadString(), p.ReadString());
                Remember(id, owner);
            }
            if (owner.Subject == subject && owner.Identity == identity)
                confirmed.Add(id);
        }
        return confirmed.ToArray();
    }

    /// <summary>
    /// Bounds the cache by clearing it whenever it holds 1024 ids; dropped entries are read back
    /// from their files on demand.
    /// </summary>
    private static void Remember(string id, (string Subject, string Identity) owner)
    {
        if (Completed.Count >= 1024) Completed.Clear();
        Completed[id] = owner;
    }

    /// <summary>
    /// Returns true when the request was answered from a record. Checked in order: refused,
    /// journal, done, pending. A pending record is promoted to done if a chest near its recorded
    /// position carries the marker. It becomes a refusal if the world was rolled back to the save
    /// it recorded, and otherwise gets a retryable answer.
    /// </summary>
    private static bool ResolveReceipt(Operation op)
    {
        if (File.Exists(op.File + ".refused"))
        {
            ZPackage refusal = new(File.ReadAllBytes(op.File + ".refused"));
            if (refusal.ReadString() != op.Digest)
                Answer(op, 2, "The transfer receipt does not match this request.");
            else Answer(op, 0, refusal.ReadString());
            return true;
        }
        if (journalEntries.TryGetValue(op.Id, out Redo journaled))
        {
            Answer(op, journaled.Digest == op.Digest ? 1 : 2, journaled.Digest == op.Digest ? "Transfer completed." : "Transfer identity conflict.");
            return true;
        }
        bool archived = File.Exists(op.File + ".done");
        if (!archived && !File.Exists(op.File + ".pending")) return false;
        ZPackage receipt = new(File.ReadAllBytes(op.File + (archived ? ".done" : ".pending")));
        if (receipt.ReadString() != op.Digest)
        {
            Answer(op, 2, "The transfer receipt does not match this request.");
            return true;
        }
        if (archived) { Answer(op, 1, "Transfer completed."); return true; }
        Vector3 position = receipt.ReadVector3();
        long previousSave = receipt.ReadLong();
        List<ZDO> chests = [];
        // The search covers the objects of the zone holding the recorded position.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), new SimulationDistance(0, 0, true), chests);
        if (chests.Any(z => ContainsMarker(z, op.Marker)))
        {
            File.Move(op.File + ".pending", op.File + ".done");
            Answer(op, 1, "Transfer completed.");
        }
        else if (RolledBack(previousSave))
        {
            Answer(op, 0, "The interrupted transfer was rolled back with the world.");
            File.Delete(op.File + ".pending");
        }
        else Answer(op, 2, "The transfer needs reconciliation with the server world save.");
        return true;
    }

    /// <summary>
    /// &amp;&amp; binds before ||: true when the recorded save number is the one loaded with this
    /// world, or when the save counter has not moved since the record was written.
    /// </summary>
    private static bool RolledBack(long previousSave) =>
        ReferenceEquals(loadedWorld, ZNet.instance) && previousSave == loadedSave || previousSave == SaveSystem.GetSaveNumber();

    /// <summary>
    /// Runs once per ZNet instance and returns the ledger id. It creates the per-world directory,
    /// creates the ledger id file once, and settles leftover .pending records against the loaded
    /// world. Then it clears every in-memory queue. serverId is set only at the end, so a throw
    /// leaves it unset and the next call starts over.
    /// </summary>
    private static string Initialize()
    {
        if (ReferenceEquals(session, ZNet.instance) && directory != null && serverId != null) return serverId;
        session = ZNet.instance;
        serverId = null;
        directory = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "RuneboundStorage", session.GetWorldUID().ToString(CultureInfo.InvariantCulture));
        Directory.CreateDirectory(directory);
        string ledger = Path.Combine(directory, "ledger");
        if (!File.Exists(ledger)) WriteRecord(ledger, Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N")));
        string id = File.ReadAllText(ledger);
        if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid Runebound receipt store identity.");
        foreach (string path in Directory.GetFiles(directory, "*.pending"))
        {
            ZPackage p = new(File.ReadAllBytes(path));
            string hash = p.ReadString(), id2 = Path.GetFileNameWithoutExtension(path);
            List<ZDO> chests = [];
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(p.ReadVector3()), new SimulationDistance(0, 0, true), chests);
            // A leftover record whose marker is in the world becomes .done; one from a rolled-back
            // save becomes a stored refusal; anything else stays pending for ResolveReceipt.
            if (chests.Any(z => ContainsMarker(z, id2 + ":" + hash))) File.Move(path, Path.Combine(directory, id2 + ".done"));
            else if (RolledBack(p.ReadLong()))
            {
                string refusal = Path.Combine(directory, id2 + ".refused");
                if (!File.Exists(refusal))
                {
                    ZPackage value = new();
                    value.Write(hash);
                    value.Write("The interrupted transfer was rolled back with the world.");
                    WriteRecord(refusal, value.GetArray());
                }
                File.Delete(path);
            }
        }
        serverId = id;
        Completed.Clear();
        Waiting.Clear();
        Released.Clear();
        Active.Clear();
        lock (saveLock) { checkpoint.Clear(); Saved.Clear(); }
        nextSave = 0f;
        return serverId;
    }

    /// <summary>
    /// Reflection access to every loaded ZDO, which LoadJournal scans to find bound chests.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> AllObjects = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
    private const string JournalRevision = "Runebound.JournalRevision";
    /// <summary>
    /// The MoveFileEx write-through flag, so the rename is flushed before the call returns.
    /// </summary>
    private const uint MoveWriteThrough = 8;
    /// <summary>
    /// One request: its parsed fields, the responder to answer, derived Digest, Marker, File and
    /// Subject, and lease state that is used only on the queue holder. Prepared means a durable
    /// record exists; Applied means the chest was changed.
    /// </summary>
    private sealed class Operation
    {
        internal string Id, Digest, Marker, File, Token, Subject, ObjectIdentity;
        internal long Sender, OriginalOwner, Character;
        internal ZNetPeer Peer;
        internal ZDOID Desk, Target;
        internal int Kind, Tier, X, Y, Amount;
        internal byte[] Item;
        internal Action<ZPackage> Respond;
        internal float Deadline;
        internal float RetryLease;
        internal bool Prepared, Applied;
    }

    /// <summary>
    /// Before a chest opens, one that carries receipts and is not in use is rebuilt from its ZDO,
    /// so the native container does not show stale contents.
    /// </summary>
    private static void ReloadMutatedChest(Container chest)
    {
        ZNetView view = chest.GetComponent<ZNetView>();
        if (view && view.IsValid() && !chest.IsInUse() && view.GetZDO().GetString(ReceiptKey).Length > 0)
            Reload(chest);
    }

    /// <summary>
    /// A chest is pinned to the server while the journal session is current and either a journaled
    /// change on it awaits a checkpoint, or a journal owner is recorded for it while its queue is
    /// still waiting.
    /// </summary>
    internal static bool JournalHolds(ZDOID id) => journalSession && ReferenceEquals(journalSession, ZNet.instance) && (dirtyChests.ContainsKey(id) || (journalOwners.ContainsKey(id) && Waiting.ContainsKey(id)));

    [HarmonyPatch(typeof(ZNet), "LoadWorld")]
    private static class LoadedCheckpoint
    {
        /// <summary>
        /// Records the world and save number for RolledBack. On dedicated servers it replays the
        /// journal; a replay failure stops the journal and makes LoadWorld report failure.
        /// </summary>
        private static void Postfix(ZNet __instance, ref bool __result)
        {
            if (!__result || !__instance.IsServer()) return;
            loadedWorld = __instance;
            loadedSave = SaveSystem.GetSaveNumber();
            if (__instance.IsDedicated())
            {
                try { LoadJournal(__instance); }
                catch (Exception ex) { StopJournal("Cannot recover the transfer journal: " + ex); __result = false; }
            }
        }
    }

    [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
    private static class OpeningChest
    {
        private static void Prefix(Container __instance) => ReloadMutatedChest(__instance);
    }

    [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
    private static class ReceivingChest
    {
        private static void Prefix(Container __instance) => ReloadMutatedChest(__instance);
    }

    /// <summary>
    /// Snapshot of a chest's binding and item bytes, with missing items read as empty.
    /// </summary>
    private static Anchor ReadAnchor(ZDO target) => new()
    {
        Binding = target.GetString("RuneStorage.ChestCrystalId"),
        Items = target.GetByteArray(ZDOVars.s_items) ?? []
    };

    /// <summary>
    /// Dedicated only. The chest's binding must be a Guid, unique among chests, and equal to its
    /// snapshot. Its current bytes must equal either the last journaled result or the last
    /// persisted snapshot, so the redo record's predecessor is known. The chest is added to
    /// candidates either way.
    /// </summary>
    private static bool CanJournal(ZDO target)
    {
        if (!journalSession || !ReferenceEquals(journalSession, ZNet.instance) || !journalSession.IsDedicated()) return false;
        candidates.Add(target.m_uid);
        Anchor anchor = ReadAnchor(target);
        if (!Guid.TryParseExact(anchor.Binding, "N", out _) || duplicateAnchors.Contains(anchor.Binding) ||
            !anchors.TryGetValue(target.m_uid, out Anchor snapshot) || snapshot.Binding != anchor.Binding) return false;
        byte[] expected = dirtyChests.TryGetValue(target.m_uid, out Redo last) ? last.After : snapshot.Items;
        return anchor.Items.SequenceEqual(expected);
    }

    private static byte[] HashBytes(byte[] data)
    {
        using SHA256 sha = SHA256.Create();
        return sha.ComputeHash(data);
    }

    /// <summary>
    /// Revision is the chest's stored revision plus one, with checked overflow. The receipt is
    /// extended with binding, prefab, revision, before-hash and after bytes, then closed with a
    /// SHA-256 of all of it. Apply changes the chest only after this durable write.
    /// </summary>
    private static void CommitJournal(Operation op, ZDO target, byte[] after, ZPackage record)
    {
        Redo entry = new()
        {
            Id = op.Id, Digest = op.Digest, File = op.File,
            Binding = target.GetString("RuneStorage.ChestCrystalId"), Identity = op.ObjectIdentity,
            Prefab = target.GetPrefab(), Target = target.m_uid,
            Revision = checked(target.GetLong(JournalRevision) + 1),
            After = after, Receipt = record.GetArray(),
            BeforeHash = HashBytes(target.GetByteArray(ZDOVars.s_items) ?? [])
        };
        record.Write(entry.Binding);
        record.Write(entry.Prefab);
        record.Write(entry.Revision);
        record.Write(entry.BeforeHash);
        record.Write(entry.After);
        byte[] signed = record.GetArray();
        record.Write(HashBytes(signed));
        PublishDurably(entry.File + ".redo", record.GetArray());
        op.Prepared = true;
        journalEntries.Add(op.Id, entry);
        float now = Time.unscaledTime;
        if (dirtyChests.Count == 0) firstDirty = now;
        // A checkpoint is due within 4 seconds, but no later than 30 seconds after the first dirty
        // commit. For example, with the first commit at 100, a commit at 101 sets 105 and a commit
        // at 128 sets 130.
        checkpointAt = Math.Min(firstDirty + 30f, now + 4f);
        dirtyChests[entry.Target] = entry;
    }

    /// <summary>
    /// Parses a redo file. Receipt keeps only the leading bytes through the identity, the same
    /// layout as a .done record. The record is refused unless the hash matches, nothing trails it,
    /// the binding is a Guid, the revision is at least 1 and the before-hash is 32 bytes long.
    /// </summary>
    private static Redo ReadRedo(string file)
    {
        byte[] raw = File.ReadAllBytes(file);
        ZPackage p = new(raw);
        Redo entry = new()
        {
            Id = Path.GetFileNameWithoutExtension(file), File = Path.ChangeExtension(file, null),
            Digest = p.ReadString(), Position = p.ReadVector3()
        };
        p.ReadLong();
        p.ReadString();
        entry.Identity = p.ReadString();
        entry.Receipt = raw.Take(p.GetPos()).ToArray();
        entry.Binding = p.ReadString();
        entry.Prefab = p.ReadInt();
        entry.Revision = p.ReadLong();
        entry.BeforeHash = p.ReadByteArray();
        entry.After = p.ReadByteArray();
        int bodyEnd = p.GetPos();
        if (!HashBytes(raw.Take(bodyEnd).ToArray()).SequenceEqual(p.ReadByteArray()) || p.GetPos() != raw.Length ||
            !Guid.TryParseExact(entry.Binding, "N", out _) || entry.Revision < 1 || entry.BeforeHash.Length != MaxBatch)
            throw new InvalidDataException("Invalid Runebound transfer journal record " + file);
        return entry;
    }

    /// <summary>
    /// Resets all journal state, then indexes every bound supported chest by binding and records
    /// duplicates and anchors. Redo files are then replayed in revision order. Any record that
    /// cannot be placed exactly throws, which stops the world load.
    /// </summary>
    private static void LoadJournal(ZNet net)
    {
        journalSession = net;
        journalUnavailable = false;
        journalEntries.Clear();
        anchors.Clear();
        candidates.Clear();
        dirtyChests.Clear();
        journalOwners.Clear();
        lock (saveLock) { capturedEntries = null; snapshotAnchors = null; persistedAnchors = null; persisted.Clear(); }
        duplicateAnchors.Clear();
        Dictionary<string, List<ZDO>> byBinding = [];
        foreach (ZDO z in AllObjects(ZDOMan.instance).Values)
        {
            if (!DedicatedSnapshot.IsSupportedChest(z.GetPrefab())) continue;
            string id = z.GetString("RuneStorage.ChestCrystalId");
            if (id.Length == 0) continue;
            if (!byBinding.TryGetValue(id, out List<ZDO> matches)) byBinding.Add(id, matches = []);
            else duplicateAnchors.Add(id);
            matches.Add(z);
            anchors[z.m_uid] = ReadAnchor(z);
            candidates.Add(z.m_uid);
        }
        string durableDirectory = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "RuneboundStorage", net.GetWorldUID().ToString(CultureInfo.InvariantCulture));
        if (!Directory.Exists(durableDirectory)) return;
        foreach (Redo entry in Directory.GetFiles(durableDirectory, "*.redo").Select(ReadRedo).OrderBy(r => r.Revision))
        {
            // The target must share the binding and prefab; when several chests share a binding it
            // must also lie within 0.1 units of the recorded position, since squared distance
            // under .01 is distance under 0.1.
            ZDO target = byBinding.TryGetValue(entry.Binding, out List<ZDO> matches)
                ? matches.SingleOrDefault(c => c.GetPrefab() == entry.Prefab && (matches.Count == 1 || Vector3.SqrMagnitude(c.GetPosition() - entry.Position) < .01f))
                : null;
            if (target == null) throw new InvalidDataException("Cannot locate the anchored chest for transfer " + entry.Id);
            entry.Target = target.m_uid;
            long current = target.GetLong(JournalRevision);
            // A world that already holds this revision only needs the record archived.
            if (current >= entry.Revision) { Archive(entry); continue; }
            // Replay requires the chest to be exactly one revision behind with bytes hashing to
            // the recorded before-hash; anything else is treated as a divergent world.
            if (current != entry.Revision - 1 || !HashBytes(ReadAnchor(target).Items).SequenceEqual(entry.BeforeHash))
                throw new InvalidDataException("Chest differs from its journal predecessor for transfer " + entry.Id);
            target.Set(ZDOVars.s_items, entry.After);
            target.Set(JournalRevision, entry.Revision);
            target.Set(IdentityKey, entry.Identity);
            target.Set(ReceiptKey, entry.Id + ":" + entry.Digest);
            // Replayed chests are pinned to server ownership, and checkpointAt 0 makes
            // ServiceJournal save them on the first pass.
            target.SetOwner(ZNet.GetUID());
            journalEntries.Add(entry.Id, entry);
            dirtyChests[entry.Target] = entry;
        }
        if (dirtyChests.Count != 0)
        {
            checkpointAt = 0f;
            Debug.Log("Runebound replayed " + journalEntries.Count + " durable transfer(s) before peers connected.");
        }
    }

    /// <summary>
    /// Turns a persisted redo entry into a .done receipt. An existing .done with different bytes is
    /// a conflict and throws; the .redo file is deleted only after the .done record is in place.
    /// </summary>
    private static void Archive(Redo entry)
    {
        string done = entry.File + ".done";
        if (!File.Exists(done)) PublishDurably(done, entry.Receipt);
        else if (!File.ReadAllBytes(done).SequenceEqual(entry.Receipt)) throw new InvalidDataException("Conflicting receipt for transfer " + entry.Id);
        File.Delete(entry.File + ".redo");
    }

    /// <summary>
    /// Runs under saveLock in the PrepareSave postfix. Every pinned chest must still match its last
    /// entry exactly, or the server stops. It then captures the journal ids and an anchor snapshot
    /// of each candidate that the save will contain.
    /// </summary>
    private static void CaptureJournalCheckpoint()
    {
        if (!journalSession || !ReferenceEquals(journalSession, ZNet.instance)) return;
        foreach (KeyValuePair<ZDOID, Redo> dirty in dirtyChests)
        {
            ZDO target = ZDOMan.instance.GetZDO(dirty.Key);
            Redo entry = dirty.Value;
            if (target != null && target.GetLong(JournalRevision) == entry.Revision && target.GetString("RuneStorage.ChestCrystalId") == entry.Binding &&
                (target.GetByteArray(ZDOVars.s_items) ?? []).SequenceEqual(entry.After)) continue;
            throw StopJournal("A pinned chest differs from its committed transfer " + entry.Id);
        }
        capturedEntries = journalEntries.Keys.ToArray();
        snapshotAnchors = [];
        foreach (ZDOID id in candidates)
        {
            ZDO target = ZDOMan.instance.GetZDO(id);
            if (target != null && DedicatedSnapshot.IsSupportedChest(target.GetPrefab())) snapshotAnchors[id] = ReadAnchor(target);
        }
    }

    /// <summary>
    /// A successful save promotes the captured ids to persisted and the captured anchors to the new
    /// baseline; either way the capture is discarded.
    /// </summary>
    private static void EndJournalCheckpoint(bool ok)
    {
        if (ok && capturedEntries != null)
        {
            persisted.UnionWith(capturedEntries);
            persistedAnchors = snapshotAnchors;
        }
        capturedEntries = null;
        snapshotAnchors = null;
    }

    /// <summary>
    /// The persisted anchors become the baseline that CanJournal compares against, and candidates
    /// whose ZDO is gone are dropped. The id list is copied under the lock, but archiving and file
    /// work run outside it.
    /// </summary>
    private static void DrainCheckpoint()
    {
        string[] snapshot;
        lock (saveLock)
        {
            if (persistedAnchors != null)
            {
                anchors.Clear();
                duplicateAnchors.Clear();
                HashSet<string> seen = [];
                foreach (KeyValuePair<ZDOID, Anchor> anchor in persistedAnchors)
                {
                    anchors.Add(anchor.Key, anchor.Value);
                    if (!seen.Add(anchor.Value.Binding)) duplicateAnchors.Add(anchor.Value.Binding);
                }
                candidates.RemoveWhere(id => ZDOMan.instance.GetZDO(id) == null);
                persistedAnchors = null;
            }
            if (persisted.Count == 0) return;
            snapshot = persisted.ToArray();
        }
        foreach (string id in snapshot)
        {
            if (journalEntries.TryGetValue(id, out Redo entry))
            {
                Archive(entry);
                journalEntries.Remove(id);
                // A chest is unpinned only if the archived entry is still its latest; a newer
                // commit keeps it pinned until its own checkpoint.
                if (dirtyChests.TryGetValue(entry.Target, out Redo latest) && latest == entry)
                {
                    dirtyChests.Remove(entry.Target);
                    ReturnJournalOwner(entry.Target);
                }
            }
            lock (saveLock) persisted.Remove(id);
        }
    }
    /// <summary>
    /// Journal state: anchors and duplicateAnchors are the persisted baseline, candidates are
    /// chests to snapshot, journalEntries and dirtyChests are unarchived redo entries by id and by
    /// chest, journalOwners hold owners to restore later, and persisted lists ids a save confirmed.
    /// </summary>
    private static readonly Dictionary<ZDOID, Anchor> anchors = [];
    private static readonly HashSet<string> duplicateAnchors = [];
    private static readonly HashSet<ZDOID> candidates = [];
    private static readonly Dictionary<string, Redo> journalEntries = [];
    private static readonly Dictionary<ZDOID, Redo> dirtyChests = [];
    private static readonly Dictionary<ZDOID, Operation> journalOwners = [];
    private static readonly HashSet<string> persisted = [];
    private static Dictionary<ZDOID, Anchor> snapshotAnchors;
    private static string[] capturedEntries;
    private static Dictionary<ZDOID, Anchor> persistedAnchors;
    private static ZNet journalSession;
    private static float checkpointAt;
    private static float firstDirty;
    private static bool journalUnavailable;
    /// <summary>
    /// Thread-static, so the flag is seen only on the thread running SaveWorldThread, and only
    /// EndSave calls on that thread confirm a checkpoint.
    /// </summary>
    [ThreadStatic]
    private static bool writingWorld;

    /// <summary>
    /// Returns ownership for a chest only once it is neither journal-dirty nor queued and a
    /// deferred owner is recorded for it.
    /// </summary>
    private static void ReturnJournalOwner(ZDOID target)
    {
        if (dirtyChests.ContainsKey(target) || Waiting.ContainsKey(target) ||
            !journalOwners.TryGetValue(target, out Operation owner)) return;
        journalOwners.Remove(target);
        RestoreOwner(owner);
    }

    /// <summary>
    /// Forces a world save while keeping the autosave timer, then drains right away, which finishes
    /// the checkpoint at once when the save ran synchronously.
    /// </summary>
    private static void SaveJournalWorld(bool synchronous)
    {
        float timer = AutoSaveTimer(Game.instance);
        try { ZNet.instance.Save(synchronous, false, false); }
        finally { AutoSaveTimer(Game.instance) = timer; }
        DrainCheckpoint();
    }

    /// <summary>
    /// Blocks further batches, sets ZNet's static load-error flag and quits the application; it
    /// returns an exception for the caller to throw.
    /// </summary>
    private static Exception StopJournal(string reason)
    {
        journalUnavailable = true;
        AccessTools.Field(typeof(ZNet), "m_loadError").SetValue(null, true);
        Debug.LogError("Runebound stopped the dedicated world to preserve its transfer journal: " + reason);
        Application.Quit(1);
        return new InvalidDataException(reason);
    }

    /// <summary>
    /// Called every frame from the Update postfix: it drains finished checkpoints and starts an
    /// asynchronous save once checkpointAt has passed and no save thread is alive, retrying every 2
    /// seconds.
    /// </summary>
    private static void ServiceJournal()
    {
        if (journalUnavailable || !journalSession || !ReferenceEquals(journalSession, ZNet.instance)) return;
        DrainCheckpoint();
        if (dirtyChests.Count != 0 && Game.instance && Time.unscaledTime >= checkpointAt &&
            SaveThread(journalSession)?.IsAlive != true)
        {
            checkpointAt = Time.unscaledTime + 2f;
            SaveJournalWorld(false);
        }
    }

    /// <summary>
    /// Native chest code may continue on an unpinned chest. For a pinned one it forces a
    /// synchronous save and allows access only if that save released the pin.
    /// </summary>
    private static bool NativeBarrier(ZDO chest)
    {
        if (chest is null || !JournalHolds(chest.m_uid)) return true;
        SaveJournalWorld(true);
        return !JournalHolds(chest.m_uid);
    }

    /// <summary>
    /// Like WriteRecord, but the rename itself is made durable: a write-through MoveFileEx on
    /// Windows, or a rename followed by fsync of the containing directory elsewhere. Failures throw
    /// IOException.
    /// </summary>
    private static void PublishDurably(string path, byte[] bytes)
    {
        string temporary = path + ".tmp";
        using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        if (Path.DirectorySeparatorChar == '\\')
        {
            if (!MoveFileEx(temporary, path, MoveWriteThrough))
                throw new IOException("Unable to publish the transfer record: " + Marshal.GetLastWin32Error());
            return;
        }
        File.Move(temporary, path);
        int directory = open(Path.GetDirectoryName(path), 0);
        try { if (directory < 0 || fsync(directory) != 0) throw new IOException("Unable to synchronize the transfer directory: " + Marshal.GetLastWin32Error()); }
        finally { if (directory >= 0) close(directory); }
    }

    [HarmonyPatch(typeof(ZNet), "SaveWorldThread")]
    private static class WorldWriter
    {
        private static void Prefix() => writingWorld = true;
        /// <summary>
        /// A Finalizer runs even when the save throws, so the flag never stays set.
        /// </summary>
        private static void Finalizer() => writingWorld = false;
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
    private static class CaptureCheckpoint
    {
        /// <summary>
        /// The markers captured here are exactly the applied operations whose bytes this save
        /// contains.
        /// </summary>
        private static void Postfix()
        {
            lock (saveLock)
            {
                checkpoint = Active.Values.Where(o => o.Applied).Select(o => o.Marker).ToList();
                CaptureJournalCheckpoint();
            }
        }
    }

    [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.EndSave))]
    private static class ConfirmCheckpoint
    {
        private static void Postfix(bool writeOK)
        {
            // Only EndSave calls on the world save thread count; other saves leave the checkpoint
            // untouched.
            if (!writingWorld) return;
            lock (saveLock)
            {
                EndJournalCheckpoint(writeOK);
                if (writeOK) foreach (string marker in checkpoint) Saved.Add(marker);
                checkpoint.Clear();
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "Update")]
    private static class Service
    {
        /// <summary>
        /// Per-frame order: journal service, returning released chests, advancing queues, promoting
        /// saved receipts, then possibly forcing a save. Everything after ServiceJournal runs only
        /// on the server for the session Initialize prepared.
        /// </summary>
        private static void Postfix(ZNet __instance)
        {
            ServiceJournal();
            if (!ReferenceEquals(__instance, session) || !__instance.IsServer()) return;
            for (int index = Released.Count - 1; index >= 0; index--)
            {
                Operation move = Released[index];
                RestoreOwner(move);
                if (Time.unscaledTime > move.Deadline)
                    Released.RemoveAt(index);
            }
            if (Active.Count == 0) return;
            foreach (List<Operation> moves in Waiting.Values.ToArray())
            {
                Operation holder = moves[0];
                ZDO target = ZDOMan.instance.GetZDO(holder.Target);
                // A queue is ready when the server owns the chest and either owned it from the
                // start or holds it under this holder's token; it waits while a save thread is
                // running.
                if (target != null && target.GetOwner() == ZNet.GetUID() && (holder.OriginalOwner == ZNet.GetUID() || target.GetString(LeaseKey) == holder.Token))
                {
                    if (SaveThread(__instance)?.IsAlive == true) continue;
                    Release(moves);
                }
                else if (Time.unscaledTime > holder.Deadline)
                {
                    Debug.LogWarning($"Runebound lease timed out for {holder.Target}. Expected {holder.OriginalOwner}, observed {target?.GetOwner()}, server {ZNet.GetUID()}.");
                    Release(moves, "The chest owner did not yield. Try again.");
                }
                else if (target != null && holder.OriginalOwner != ZNet.GetUID() && target.GetOwner() == holder.OriginalOwner && Time.unscaledTime >= holder.RetryLease)
                {
                    ZNetPeer owner = __instance.GetPeer(holder.OriginalOwner);
                    if (owner is not null && owner.IsReady()) RequestLease(holder, owner);
                }
            }
            // A non-journaled applied operation whose marker a successful save confirmed has its
            // .pending renamed to .done and gets its final answer; on an exception it stays active
            // and is tried again next frame.
            foreach (Operation move in Active.Values.Where(move => move.Applied).ToArray())
            {
                bool saved;
                lock (saveLock) saved = Saved.Contains(move.Marker);
                if (saved)
                {
                    try
                    {
                        File.Move(move.File + ".pending", move.File + ".done");
                        Remember(move.Id, (move.Subject, move.ObjectIdentity));
                        lock (saveLock) Saved.Remove(move.Marker);
                        Finish(move, 1, "Transfer completed.");
                    }
                    catch (Exception ex) { Debug.LogWarning("Runebound receipt: " + ex.Message); }
                }
            }
            // A save is forced only if 2 seconds have passed, some operation is applied, no save
            // thread is running, and, while queues are still busy, 0.75 seconds have passed since
            // firstAppliedAt so queued changes can share it.
            if (Time.unscaledTime < nextSave || !Active.Values.Any(o => o.Applied) ||
                Waiting.Count != 0 && Time.unscaledTime < firstAppliedAt + .75f || SaveThread(__instance)?.IsAlive == true) return;
            nextSave = Time.unscaledTime + 2f;
            float saveTimer = AutoSaveTimer(Game.instance);
            try { __instance.Save(false, false, false); }
            finally { AutoSaveTimer(Game.instance) = saveTimer; }
        }
    }

    /// <summary>
    /// Binding and item bytes of one chest as seen at a checkpoint.
    /// </summary>
    private sealed class Anchor
    {
        internal string Binding;
        internal byte[] Items;
    }

    /// <summary>
    /// One redo record: Receipt holds the .done bytes, Revision orders entries per chest,
    /// BeforeHash and After give the predecessor and result, and Target is filled in when the chest
    /// is found.
    /// </summary>
    private sealed class Redo
    {
        internal string Id, Digest, File;
        internal string Binding;
        internal string Identity;
        internal int Prefab;
        internal Vector3 Position;
        internal long Revision;
        internal ZDOID Target;
        internal byte[] BeforeHash, After, Receipt;
    }

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
    private static class ReplicatedChest
    {
        /// <summary>
        /// Bound supported chests that arrive over the network become checkpoint candidates while
        /// the journal session is current.
        /// </summary>
        private static void Postfix(ZDO __instance)
        {
            if (!journalSession || !ReferenceEquals(journalSession, ZNet.instance) ||
                !DedicatedSnapshot.IsSupportedChest(__instance.GetPrefab()) || __instance.GetString("RuneStorage.ChestCrystalId").Length == 0) return;
            candidates.Add(__instance.m_uid);
        }
    }

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Set), new[] { typeof(int), typeof(string) })]
    private static class LocalBinding
    {
        private static readonly int bindingHash = ("RuneStorage.ChestCrystalId").GetStableHashCode();

        // Setting the binding string locally on a supported chest also makes it a candidate; __0
        // is the key hash argument.
        private static void Postfix(ZDO __instance, int __0)
        {
            if (__0 != bindingHash || !journalSession || !ReferenceEquals(journalSession, ZNet.instance) || !DedicatedSnapshot.IsSupportedChest(__instance.GetPrefab())) return;
            candidates.Add(__instance.m_uid);
        }
    }

    [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
    private static class PinnedNetworkData
    {
        /// <summary>
        /// In ZDOMan.RPC_ZDOData, inserts a check after ReadPackage: if JournalHolds the ZDOID just
        /// stored, it branches to the ldarg.2 that starts the last ZDOID read before it, skipping
        /// the rest of that entry's handling. Patching throws if the expected pattern is not found.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            List<CodeInstruction> code = instructions.ToList();
            int read = code.FindIndex(i => i.operand is MethodInfo m && m.Name == nameof(ZPackage.ReadPackage));
            int target = code.FindLastIndex(read, i => i.Calls(AccessTools.Method(typeof(ZPackage), nameof(ZPackage.ReadZDOID))));
            if (target <= 0 || !code[target + 1].IsStloc() || !code[target - 1].IsLdarg(2))
                throw new InvalidOperationException("Unsupported Valheim ZDO update framing.");
            Label owned = generator.DefineLabel();
            code[target - 1].labels.Add(owned);
            code.InsertRange(read + 1,
            [
                new CodeInstruction(OpCodes.Ldloc, code[target + 1].operand),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MutationServer), nameof(MutationServer.JournalHolds))),
                new CodeInstruction(OpCodes.Brtrue, owned)
            ]);
            return code;
        }
    }

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwner))]
    private static class PinnedJournalOwner
    {
        /// <summary>
        /// While a chest is pinned, ownership may only be set to the server itself.
        /// </summary>
        private static bool Prefix(ZDO __instance, long __0) => !JournalHolds(__instance.m_uid) || __0 == ZNet.GetUID();
    }

    [HarmonyPatch]
    private static class NativeChestFence
    {
        /// <summary>
        /// OnDestroyed, Save, RPC_RequestOpen and RPC_RequestTakeAll on a container run only after
        /// NativeBarrier; the native method is skipped if the chest stays pinned.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods() => new[] { "OnDestroyed", "Save", "RPC_RequestOpen", "RPC_RequestTakeAll" }
            .Select(n => AccessTools.Method(typeof(Container), n));
        private static bool Prefix(Container __instance) => NativeBarrier(__instance.GetComponent<ZNetView>()?.GetZDO());
    }

    [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
    private static class NativeDestroyFence
    {
        /// <summary>
        /// Destroying a pinned ZDO first needs a save that releases the pin; otherwise the destroy
        /// is skipped.
        /// </summary>
        private static bool Prefix(ZDOMan __instance, ZDOID __0) => !JournalHolds(__0) || NativeBarrier(__instance.GetZDO(__0));
    }
}

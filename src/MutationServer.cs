/*
 * Runs every chest transfer, desk tier upgrade and chest arrangement on the server. Clients send
 * framed batches of requests; each one is validated, queued behind the target chest, applied once
 * the server holds that chest's ownership lease, and recorded in a receipt file in a per-world
 * directory. A transfer is answered as completed when a finished world save contains its marker.
 * On a dedicated server a journaled transfer is answered as soon as its durable redo record
 * exists. Save patches capture and confirm the markers each save contains, and the Update patch
 * then finalizes receipts, returns leases and forces further saves. World load reconciles leftover
 * receipts and replays journal records, and the Harmony fences keep native chest access, network
 * updates and ownership changes off any chest the server is holding.
 */
namespace RuneStorage;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// The class itself patches ZNet.OnNewConnection. Its Postfix near the end of the class registers
/// the RPC handlers on each new peer connection, with separate handlers for the server side and the
/// client side.
/// </summary>
[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
static class MutationServer { // Server owns every placement mutation.
  // Kind 5 is a chest arrangement request.
  internal const int SortKind = 5;
  /// <summary>
  /// A ZDO string holding the participant marker of the last arrangement written to a chest.
  /// Recovery finds applied chests by searching for this value.
  /// </summary>
  const string ArrangementKey = "Runebound.LastConsolidation";
  /// <summary>
  /// An arrangement's receipt path is the request id plus this suffix. The other suffixes mark the
  /// state: prepared before any chest is written, committed once a save contains the result. A
  /// committed file holds the digest and the result text.
  /// </summary>
  const string ArrangementSuffix = ".consolidation";
  const string PreparedArrangement = ".prepared";
  const string CommittedArrangement = ".committed";
  /// <summary>
  /// The single in-flight arrangement. HandleArrangement refuses a second one while this is set,
  /// and ReleaseArrangement clears it.
  /// </summary>
  static ArrangementOperation? arrangement;
  // Dedicated chests have server-authority; relay their physical input.
  // Use an explicit exchange instead of RPC methods. Native relay dispatch can
  // call arbitrary RPCs by name and would expose a generic server-authority path.
  const string NativeAccessRequest = "Runebound_PhysicalChest";
  const string NativeAccessReady = "Runebound_PhysicalChestReady";
  /// <summary>
  /// Client-side handshake state. nativeRequest numbers the latest deferred interaction,
  /// nativeReply and nativeOwner hold the server's last ready reply, and invokingNative lets the
  /// replayed Interact or TakeAll pass through the prefixes instead of deferring again.
  /// </summary>
  static int nativeRequest; static int nativeReply; static long nativeOwner; static bool invokingNative;
  [HarmonyPatch(typeof(Container), nameof(Container.Interact))] static class OpenPhysical {
    /// <summary>
    /// Returning false skips the native Interact and reports it as handled, because WaitForPhysical
    /// performs the real Interact after the server replies. Hold interactions are never deferred.
    /// </summary>
    static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result) {
      if (hold || !DeferPhysical(__instance, character, false, alt)) return true;
      __result = true; return false;
    }
  }
  [HarmonyPatch(typeof(Container), nameof(Container.TakeAll))] static class TakePhysical {
    /// <summary>
    /// Same deferral as OpenPhysical, but WaitForPhysical replays TakeAll instead of Interact.
    /// </summary>
    static bool Prefix(Container __instance, Humanoid character, ref bool __result) {
      if (!DeferPhysical(__instance, character, true, false)) return true;
      __result = true; return false;
    }
  }
  /// <summary>
  /// The server sends Lease to the chest's current owner to ask it to hand the chest over, and the
  /// owner answers with YieldResult. LeaseKey stores the lease token on the ZDO while the server
  /// holds ownership under that lease.
  /// </summary>
  internal const string Request = "Runebound_Mutate", Reply = "Runebound_Mutated";
  const string Lease = "Runebound_Yield", YieldResult = "Runebound_Yielded", LeaseKey = "Runebound.Lease";
  /// <summary>
  /// IdentityKey is a per-chest GUID written on the first mutation, so receipts are tied to an
  /// object and not only to a position. ReceiptKey holds the newline-separated markers of applied
  /// transfers on that chest, and recovery searches it.
  /// </summary>
  const string IdentityKey = "Runebound.StorageObject", ReceiptKey = "Runebound.LastMutation";
  /// <summary>
  /// Size limits for one item, the requests in one batch, and the whole batch. Request framing
  /// allows 160 bytes beyond MaxItemBytes for the header fields.
  /// </summary>
  internal const int MaxItemBytes = 65536, MaxBatch = 32, MaxBatchBytes = 524288;
  /// <summary>
  /// The ZNet that the receipt state was initialized for. Initialize resets every queue when
  /// ZNet.instance differs from it.
  /// </summary>
  static ZNet? session;
  /// <summary>
  /// Active holds accepted transfers by id until they are finished. Completed caches the (subject,
  /// identity) of finished ids for Included. Waiting keeps, per target chest, the operations queued
  /// behind the lease; the first operation in each list carries the token and the deadline.
  /// </summary>
  static readonly Dictionary<string, Operation> Active = [];
  static readonly Dictionary<string, (string Subject, string Identity)> Completed = [];
  static readonly Dictionary<ZDOID, List<Operation>> Waiting = [];
  /// <summary>
  /// Saved holds the markers confirmed by a successful world save. It is guarded by saveLock
  /// because EndSave can run on the save thread.
  /// </summary>
  static readonly HashSet<string> Saved = [];
  /// <summary>
  /// The live save thread is checked so that nothing is applied or forced while a save is writing.
  /// The autosave timer is restored around forced saves. Reload calls Container.Load so an open
  /// container re-reads the changed ZDO bytes.
  /// </summary>
  static readonly AccessTools.FieldRef<ZNet, Thread?> SaveThread = AccessTools.FieldRefAccess<ZNet, Thread?>("m_saveThread");
  static readonly AccessTools.FieldRef<Game, float> AutoSaveTimer = AccessTools.FieldRefAccess<Game, float>("m_saveTimer");
  static readonly Func<Container, bool> Reload = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
  /// <summary>
  /// The markers captured at PrepareSave, which are the operations that this save will contain.
  /// </summary>
  static List<string> checkpoint = [];
  static readonly object saveLock = new();
  /// <summary>
  /// Lease holders whose chest has not yet been handed back. The Update loop retries RestoreOwner
  /// on each of them until its deadline.
  /// </summary>
  static readonly List<Operation> Released = [];
  /// <summary>
  /// The ZNet and the save number at LoadWorld. RolledBack uses them to treat records from that
  /// save as lost with the world.
  /// </summary>
  static ZNet? loadedWorld;
  static long loadedSave;
  static string? directory, serverId;

  /// <summary>
  /// nextSave throttles forced saves to one every 2 seconds. firstAppliedAt is when the oldest
  /// currently applied transfer was written; it gives queued transfers 0.75 seconds to join the
  /// same save.
  /// </summary>
  static float nextSave;
  static float firstAppliedAt;
  [HarmonyPatch(typeof(ZNet), nameof(ZNet.LoadWorld))] static class LoadedCheckpoint {
    /// <summary>
    /// After a successful server load this records the save number, replays the journal (on
    /// dedicated servers only) and then reconciles prepared arrangements. Any failure stops the
    /// journal and turns the load into a failure.
    /// </summary>
    static void Postfix(ZNet __instance, ref bool __result) {
      if (!__result || !__instance.IsServer()) return;
      loadedWorld = __instance; loadedSave = SaveSystem.GetSaveNumber();
      try { if (__instance.IsDedicated()) LoadJournal(__instance); RecoverArrangements(__instance); }
      catch (Exception error) { StopJournal("Cannot recover Runebound storage: " + error); __result = false; }
    }
  }
  internal static string LedgerId {
    // On the server this returns the ledger GUID, initializing the receipt store if needed. On a
    // client it caches the server's GUID per RPC connection, resets the cache when the connection
    // object changes, and re-queries at most every 2 seconds until a valid reply arrives. It
    // returns "" while the GUID is unknown.
    get { var net = ZNet.instance; if (!net) return ""; if (net.IsServer()) { if (net.GetWorld() == null) return ""; Initialize(); return serverId!; } var rpc = net.GetServerRPC(); if (!ReferenceEquals(rpc, ledgerConnection)) { ledgerConnection = rpc; remoteId = ""; nextIdentityQuery = 0; } if (rpc != null && string.IsNullOrEmpty(remoteId) && Time.unscaledTime >= nextIdentityQuery) { nextIdentityQuery = Time.unscaledTime + 2f; rpc.Invoke(IdentityRequest); } return remoteId ?? ""; }
  }
  const string IdentityRequest = "Runebound_ReceiptStore", IdentityReply = "Runebound_ReceiptStoreID";
  static ZRpc? ledgerConnection;
  static string? remoteId;
  static float nextIdentityQuery;
  [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestOpen))] static class OpeningChest {
    /// <summary>
    /// Reloads before the native open request, so the container's in-memory inventory matches ZDO
    /// bytes written here.
    /// </summary>
    static void Prefix(Container __instance) => ReloadMutatedChest(__instance);
  }
  [HarmonyPatch(typeof(Container), nameof(Container.RPC_OpenResponse))] static class ReceivingChest {
    /// <summary>
    /// The same reload happens on the response side, for the client that receives the open
    /// response.
    /// </summary>
    static void Prefix(Container __instance) => ReloadMutatedChest(__instance);
  }
  [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))] static class CaptureCheckpoint {
    /// <summary>
    /// Prefix throws and stops the world if a pinned arrangement chest no longer holds its planned
    /// bytes. Postfix records, under saveLock, every applied marker that this save will write, then
    /// snapshots the journal checkpoint.
    /// </summary>
    static void Prefix() => VerifyArrangementCheckpoint();
    static void Postfix() { lock (saveLock) { checkpoint = Active.Values.Where(o => o.Applied).Select(o => o.Marker).ToList(); if (ReferenceEquals(session, ZNet.instance) && arrangement?.Request.Applied == true) checkpoint.Add(arrangement.Request.Marker); CaptureJournalCheckpoint(); } }
  }
  [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.EndSave))] static class ConfirmCheckpoint {
    /// <summary>
    /// This acts only on the thread that runs SaveWorldThread. On success the captured markers
    /// become Saved. On failure they are discarded, so those operations wait for a later save.
    /// </summary>
    static void Postfix(bool writeOK) { if (!writingWorld) return; lock (saveLock) { EndJournalCheckpoint(writeOK); if (writeOK) foreach (var id in checkpoint) Saved.Add(id); checkpoint.Clear(); } }
  }
  [HarmonyPatch(typeof(ZDO), nameof(ZDO.Set), new[] { typeof(int), typeof(string) })] static class LocalBinding {
    static readonly int bindingHash = RuneEndpoint.ConnectionKey.GetStableHashCode();
    // Binding a supported chest during the journal session makes it a candidate, so the next
    // checkpoint snapshot records its anchor.
    static void Postfix(ZDO __instance, int __0) { if (__0 == bindingHash && journalSession && ReferenceEquals(journalSession, ZNet.instance) && DedicatedSnapshot.IsSupportedChest(__instance.GetPrefab())) candidates.Add(__instance.m_uid); }
  }
  [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorldThread))] static class WorldWriter {
    /// <summary>
    /// writingWorld is thread-static, so it is true only on the thread that is writing the world.
    /// The Finalizer clears it even when the save throws.
    /// </summary>
    static void Prefix() { writingWorld = true; }
    static void Finalizer() { writingWorld = false; }
  }
  [ThreadStatic] static bool writingWorld;
  [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))] static class Service {
    static void Postfix(ZNet __instance) {
      // The journal is drained on every update, before the session check.
      ServiceJournal();
      if (!ReferenceEquals(__instance, session) || !__instance.IsServer()) return;
      // The loop runs in reverse so RemoveAt keeps the remaining indices valid. Ownership return
      // is retried each frame because the original owner may not be ready yet. An entry is dropped
      // once its deadline passes.
      for (var index = Released.Count - 1; index >= 0; index--) { var move = Released[index]; RestoreOwner(move); if (Time.unscaledTime > move.Deadline) Released.RemoveAt(index); }
      ServiceArrangement();
      if (Active.Count == 0) return;
      // The queues are copied to an array because Release removes entries from Waiting. Only the
      // head of each queue holds the lease token.
      foreach (var queue in Waiting.Values.ToArray()) {
        var move = queue[0]; var zdo = ZDOMan.instance.GetZDO(move.Target);
        // The lease counts as acquired when the server owns the chest and either originally owned
        // it or the stored token matches. The whole queue is then applied, but never while a save
        // thread is running.
        if (zdo != null && zdo.GetOwner() == ZNet.GetUID() && (move.OriginalOwner == ZNet.GetUID() || zdo.GetString(LeaseKey) == move.Token)) { if (SaveThread(__instance)?.IsAlive == true) continue; Release(queue); }
        else if (Time.unscaledTime > move.Deadline) { Debug.LogWarning($"Runebound lease timed out for {move.Target}. Expected {move.OriginalOwner}, observed {zdo?.GetOwner()}, server {ZNet.GetUID()}."); Release(queue, "The chest owner did not yield. Try again."); }
        else if (zdo != null && move.OriginalOwner != ZNet.GetUID() && zdo.GetOwner() == move.OriginalOwner && Time.unscaledTime >= move.RetryLease && __instance.GetPeer(move.OriginalOwner) is { } ownerPeer && ownerPeer.IsReady()) RequestLease(move, ownerPeer);
      }
      // Applied transfers whose marker a finished save confirmed get .pending renamed to .done and
      // are answered as completed. If the rename throws, the operation stays active and is retried
      // next frame.
      foreach (var move in Active.Values.Where(move => move.Applied).ToArray()) {
        bool saved; lock (saveLock) saved = Saved.Contains(move.Marker); if (!saved) continue;
        try { File.Move(move.File + ".pending", move.File + ".done"); Remember(move.Id, (move.Subject, move.ObjectIdentity)); lock (saveLock) Saved.Remove(move.Marker); Finish(move, 1, "Transfer completed."); } catch (Exception error) { Debug.LogWarning("Runebound receipt: " + error.Message); }
      }
      // Forcing a save needs at least one applied transfer and no running save thread, and it
      // waits for the 2-second throttle. While other chests are still waiting it also waits 0.75
      // seconds after the first apply: a first apply at 10.0 with another queue pending allows a
      // save no earlier than 10.75.
      if (Time.unscaledTime < nextSave || !Active.Values.Any(o => o.Applied) || Waiting.Count != 0 && Time.unscaledTime < firstAppliedAt + 0.75f || SaveThread(__instance)?.IsAlive == true) return;
      nextSave = Time.unscaledTime + 2;
      // The autosave timer is restored afterwards, so forced saves do not shift the regular
      // autosave schedule.
      var old = AutoSaveTimer(Game.instance); try { __instance.Save(false, false, false); } finally { AutoSaveTimer(Game.instance) = old; }
    }
  }

  /// <summary>
  /// Receipts live under the legacy save path in a folder named by the world UID, so separate
  /// worlds never share ids.
  /// </summary>
  static string ReceiptDirectory(ZNet net) =>
    Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy), "RuneboundStorage",
      net.GetWorldUID().ToString(CultureInfo.InvariantCulture));

  /// <summary>
  /// An arrangement reserves a chest only in the session it was created in, and only for the chests
  /// it actually changes.
  /// </summary>
  static bool ArrangementReserves(ZDOID id) => session && ReferenceEquals(session, ZNet.instance)
    && (arrangement?.Chests.ContainsKey(id) ?? false);
  /// <summary>
  /// True while the server must keep a chest's bytes: the journal holds the chest, or an
  /// arrangement has already taken ownership of it under its lease. The network-data transpiler and
  /// the SetOwner prefix both use this to pin the chest.
  /// </summary>
  internal static bool HoldsInventory(ZDOID id) => JournalHolds(id)
    || ArrangementReserves(id) && OwnsArrangementChest(arrangement!.Chests[id].Lease);
  static bool OwnsArrangementChest(Operation lease) {
    // This uses the same ownership test as the transfer queue: the server owns the chest, and
    // either always owned it or owns it under this lease's token.
    var zdo = ZDOMan.instance.GetZDO(lease.Target); var server = ZNet.GetUID();
    return zdo != null && zdo.GetOwner() == server && (lease.OriginalOwner == server || zdo.GetString(LeaseKey) == lease.Token);
  }
  /// <summary>
  /// Chests holds only the chests the plan changes, keyed by id. Inputs holds every chest read at
  /// planning time, so CanApplyArrangement can detect any change before writing. Deadline bounds
  /// lease acquisition, and NextSave throttles forced saves after the apply.
  /// </summary>
  sealed class ArrangementOperation {
    internal Operation Request = null!;
    internal Dictionary<ZDOID, ArrangementChest> Chests = null!;
    internal ArrangementChest[] Inputs = Array.Empty<ArrangementChest>();
    internal Vector3 DeskPosition;
    internal string Result = "";
    internal float Deadline, NextSave;
  }
  /// <summary>
  /// Before is the raw item bytes, or null when the chest had none. After is the planned bytes.
  /// PreviousMarker is captured just before the write so a failed apply can restore it.
  /// </summary>
  sealed class ArrangementChest {
    internal Operation Lease = null!;
    internal Vector3 Position;
    internal int Width, Height;
    internal string Binding = "", Marker = "", PreviousMarker = "";
    internal byte[]? Before;
    internal byte[] After = Array.Empty<byte>();
  }
  // A chest inventory arrangement is exclusive: another arrangement or a transfer
  // touching one of its chests waits until the committed save is reconciled.
  static void HandleArrangement(Operation request) {
    // The suffix keeps arrangement receipts apart from transfer receipts. Request id abc gets
    // files like abc.consolidation.prepared.
    request.File += ArrangementSuffix;
    // A resend of the in-flight id with the same digest only reattaches the responder. A different
    // digest under the same id is a conflict.
    if (arrangement?.Request.Id == request.Id) { if (arrangement.Request.Digest == request.Digest) arrangement.Request.Respond = request.Respond; else Answer(request, 2, "Chest arrangement request identity conflict."); return; }
    var receipt = request.File + CommittedArrangement;
    if (File.Exists(receipt)) {
      var data = new ZPackage(File.ReadAllBytes(receipt));
      if (data.ReadString() == request.Digest) Answer(request, 1, data.ReadString());
      else Answer(request, 2, "Chest arrangement request identity conflict.");
      return;
    }
    // A refused arrangement is answered from its refusal receipt.
    if (File.Exists(request.File + ".refused")) { ResolveReceipt(request); return; }
    // An arrangement must target the desk itself and carry zero tier and amount, -1 coordinates
    // and no item bytes.
    if (request.Desk == ZDOID.None || request.Target != request.Desk || request.Tier != 0 || request.Amount != 0
      || request.X != -1 || request.Y != -1 || request.Item.Length != 0) { Answer(request, 0, "Invalid chest arrangement request."); return; }
    if (arrangement != null) { Answer(request, 2, "Another chest arrangement is in progress."); return; }
    if (!DedicatedSnapshot.TryRead(request.Sender, request.Desk, out _, out var chests, default, default, false)) { Answer(request, 0, "This Runekeeper is unavailable."); return; }
    var deskPosition = ZDOMan.instance.GetZDO(request.Desk).GetPosition();
    // Each chest's bytes are loaded into a throwaway inventory of the chest's size. A fresh lease
    // records the current owner and a new token.
    var inventories = new Dictionary<Inventory, ArrangementChest>();
    foreach (var chest in chests) {
      var zdo = ZDOMan.instance.GetZDO(chest.Id);
      var before = zdo.GetByteArray(ZDOVars.s_items);
      var inventory = new Inventory("", null, chest.Width, chest.Height);
      if (before?.Length > 0) inventory.Load(new ZPackage(before));
      inventories.Add(inventory, new ArrangementChest { Before = before, Position = zdo.GetPosition(), Width = chest.Width, Height = chest.Height,
        Binding = zdo.GetString(RuneEndpoint.ConnectionKey), Lease = new Operation { Target = chest.Id, OriginalOwner = zdo.GetOwner(), Token = Guid.NewGuid().ToString("N") } });
    }
    var plan = ChestArrangementPlan.Create(deskPosition, inventories.Select(entry => (entry.Value.Lease.Target, entry.Value.Position, entry.Key)));
    // Every non-empty chest must re-serialize to exactly its stored bytes. Otherwise writing the
    // planned bytes could drop data that Inventory cannot represent.
    if (inventories.Any(entry => entry.Value.Before?.Length > 0 && !Serialize(entry.Key).SequenceEqual(entry.Value.Before!))) { Answer(request, 0, "A chest contains inventory data that cannot be preserved."); return; }
    if (plan.ChangedInventories.Length == 0) {
      // A plan that changes nothing is committed immediately, with no lease or save, so a resend
      // gets the same answer.
      var nochange = new ZPackage(); nochange.Write(request.Digest); nochange.Write(plan.Result); PublishDurably(receipt, nochange.GetArray()); Answer(request, 1, plan.Result); return;
    }
    var changes = plan.ChangedInventories.ToDictionary(inventory => inventories[inventory].Lease.Target, inventory => inventories[inventory]);
    // If any changed chest has a transfer queued, active or still held by the journal, the request
    // is answered with state 2 so the client can retry later.
    if (changes.Keys.Any(id => Waiting.ContainsKey(id) || JournalHolds(id)) || Active.Values.Any(op => changes.ContainsKey(op.Target))) { Answer(request, 2, "Waiting for the current chest transfers to save."); return; }
    plan.Apply();
    var participant = 0;
    // The plan is applied to the throwaway inventories only. Each changed chest gets its After
    // bytes and a marker such as id:digest:0, id:digest:1 in plan order.
    foreach (var inventory in plan.ChangedInventories) { var chest = inventories[inventory]; chest.After = Serialize(inventory); chest.Marker = ParticipantMarker(request.Marker, participant++); }
    // No reply is sent yet. ServiceArrangement acquires the leases, applies the change and
    // answers.
    arrangement = new ArrangementOperation { Request = request, Chests = changes, DeskPosition = deskPosition,
      Deadline = Time.unscaledTime + 6f, Inputs = inventories.Values.ToArray(), Result = plan.Result };
  }
  static void ArrangementLeaseReply(ZDOID id, string token, long owner, ZPackage packet) {
    // Replies are ignored once the arrangement is applied. A refusal whose token and owner match
    // cancels the whole arrangement.
    if (!ArrangementReserves(id) || arrangement!.Request.Applied) return;
    var lease = arrangement.Chests[id].Lease;
    if (lease.Token == token && lease.OriginalOwner == owner && !packet.ReadBool()) CancelArrangement("A chest is busy. The chest arrangement was cancelled.");
  }
  static void ServiceArrangement() {
    // The arrangement is not advanced while the journal is stopped.
    var operation = arrangement; if (operation == null || journalUnavailable) return;
    var request = operation.Request;
    // After the apply, the arrangement is answered only when a finished save has confirmed its
    // marker. Until then it forces a journal save every 2 seconds.
    if (request.Applied) {
      bool saved; lock (saveLock) saved = Saved.Contains(request.Marker);
      if (saved) {
        try { CommitArrangementReceipt(request.File); lock (saveLock) Saved.Remove(request.Marker); ReleaseArrangement(); Answer(request, 1, operation.Result); }
        catch (Exception error) { Debug.LogWarning("Runebound chest arrangement receipt: " + error.Message); }
      } else if (Time.unscaledTime >= operation.NextSave) {
        if (SaveThread(ZNet.instance)?.IsAlive != true) { operation.NextSave = Time.unscaledTime + 2; SaveJournalWorld(false); }
      }
      return;
    }
    // Before the apply, every changed chest must be owned under its lease. Missing leases are
    // re-requested from owners who still hold the chest, until the 6-second deadline cancels.
    if (!operation.Chests.Values.All(chest => OwnsArrangementChest(chest.Lease))) {
      if (Time.unscaledTime >= operation.Deadline) { CancelArrangement("A chest owner did not yield. The chest arrangement was cancelled."); return; }
      foreach (var chest in operation.Chests.Values) {
        var lease = chest.Lease; var zdo = ZDOMan.instance.GetZDO(lease.Target); var server = ZNet.GetUID();
        if (zdo != null && zdo.GetOwner() == lease.OriginalOwner && lease.OriginalOwner != server && Time.unscaledTime >= lease.RetryLease
          && ZNet.instance.GetPeer(lease.OriginalOwner) is { } peer && peer.IsReady()) RequestLease(lease, peer);
      }
      return;
    }
    // The apply waits for any running save, then re-validates everything from scratch, because the
    // world may have changed while the leases were gathered.
    var save = SaveThread(ZNet.instance); if (save?.IsAlive == true) return;
    if (!CanApplyArrangement(operation)) { CancelArrangement("Chest contents or access changed. The chest arrangement was cancelled."); return; }
    ApplyArrangement(operation);
  }
  static bool CanApplyArrangement(ArrangementOperation operation) {
    var request = operation.Request;
    // A remote requester must still be the same connection with the same character. The host path
    // requires the local player to be that character.
    if (request.Peer != null && (ZNet.instance.GetPeer(request.Sender) != request.Peer
      || ZDOMan.instance.GetZDO(request.Peer.m_characterID)?.GetLong(ZDOVars.s_playerID) != request.Character)) return false;
    if (request.Peer == null && !ZNet.instance.IsDedicated()
      && (!Player.m_localPlayer || Player.m_localPlayer.GetPlayerID() != request.Character)) return false;
    if (!DedicatedSnapshot.TryRead(request.Sender, request.Desk, out _, out var currentChests, default, default, false)) return false;
    var available = currentChests.ToDictionary(chest => chest.Id);
    // The desk must be in the same place and list the same number of chests. Each input chest must
    // keep its size, persistence, binding, position and exact bytes. A chest with no bytes counts
    // as empty on both sides.
    if (available.Count != operation.Inputs.Length || ZDOMan.instance.GetZDO(request.Desk).GetPosition() != operation.DeskPosition) return false;
    return operation.Inputs.All(chest => {
      if (!available.TryGetValue(chest.Lease.Target, out var current) || current.Width != chest.Width || current.Height != chest.Height) return false;
      var zdo = ZDOMan.instance.GetZDO(chest.Lease.Target);
      return zdo.Persistent && zdo.GetString(RuneEndpoint.ConnectionKey) == chest.Binding && zdo.GetPosition() == chest.Position
        && (zdo.GetByteArray(ZDOVars.s_items) ?? Array.Empty<byte>()).SequenceEqual(chest.Before ?? Array.Empty<byte>());
    });
  }
  static void ApplyArrangement(ArrangementOperation operation) {
    // The prepared receipt is published before any chest changes. It holds the digest, the result,
    // the current save number, and the position and marker of each changed chest, which is all
    // recovery needs to decide the outcome.
    var request = operation.Request; var receipt = new ZPackage(); receipt.Write(request.Digest); receipt.Write(operation.Result);
    receipt.Write((long)SaveSystem.GetSaveNumber()); receipt.Write(operation.Chests.Count);
    foreach (var chest in operation.Chests.Values) { receipt.Write(chest.Position); receipt.Write(chest.Marker); chest.PreviousMarker = ZDOMan.instance.GetZDO(chest.Lease.Target).GetString(ArrangementKey); }
    try { PublishDurably(request.File + PreparedArrangement, receipt.GetArray()); }
    catch (Exception error) { Debug.LogWarning("Runebound chest arrangement preparation: " + error.Message); CancelArrangement("The server could not prepare the chest save."); return; }
    try {
      // If any write throws, every changed chest gets back its Before bytes, or loses the item
      // array when it had none, and its previous marker. A failure during that restore stops the
      // world.
      foreach (var chest in operation.Chests.Values) { var zdo = ZDOMan.instance.GetZDO(chest.Lease.Target); zdo.Set(ZDOVars.s_items, chest.After); zdo.Set(ArrangementKey, chest.Marker); }
    } catch (Exception error) {
      try {
        foreach (var chest in operation.Chests.Values) {
          var zdo = ZDOMan.instance.GetZDO(chest.Lease.Target);
          if (chest.Before == null) zdo.RemoveByteArray(ZDOVars.s_items); else zdo.Set(ZDOVars.s_items, chest.Before);
          zdo.Set(ArrangementKey, chest.PreviousMarker);
        }
      } catch (Exception rollback) { throw StopJournal("Cannot restore a failed chest arrangement: " + rollback); }
      Debug.LogWarning("Runebound chest arrangement application: " + error.Message); CancelArrangement("The server could not apply the arrangement."); return;
    }
    // Applied is set only after every chest was written. Open containers are reloaded and the ZDOs
    // are pushed to peers at once.
    request.Applied = true;
    foreach (var chest in operation.Chests.Values) {
      var zdo = ZDOMan.instance.GetZDO(chest.Lease.Target); var view = ZNetScene.instance.FindInstance(zdo);
      if (view && view.TryGetComponent(out Container container)) Reload(container); ZDOMan.instance.ForceSendZDO(chest.Lease.Target);
    }
  }
  static void VerifyArrangementCheckpoint() {
    // Runs before each save captures the world. If any changed chest is not persistent and
    // server-owned with its marker and planned bytes, the save would record a partial arrangement,
    // so this stops the world.
    if (!ReferenceEquals(session, ZNet.instance) || arrangement?.Request.Applied != true) return;
    foreach (var chest in arrangement.Chests.Values) {
      var zdo = ZDOMan.instance.GetZDO(chest.Lease.Target);
      if (zdo?.Persistent == true && zdo.GetOwner() == ZNet.GetUID() && zdo.GetString(ArrangementKey) == chest.Marker
        && (zdo.GetByteArray(ZDOVars.s_items) ?? Array.Empty<byte>()).SequenceEqual(chest.After)) continue;
      throw StopJournal("A pinned chest differs from chest arrangement " + arrangement.Request.Id);
    }
  }
  static void CancelArrangement(string reason) {
    // When a prepared receipt exists, the refusal is made durable before the prepared file is
    // deleted. A crash in between therefore leaves a refusal next to a prepared file, which
    // recovery handles without changing the answer.
    var request = arrangement!.Request;
    if (File.Exists(request.File + PreparedArrangement)) {
      try { WriteArrangementRefusal(request.File, request.Digest, reason); File.Delete(request.File + PreparedArrangement); }
      catch (Exception error) { throw StopJournal("Cannot cancel a prepared chest arrangement: " + error); }
    }
    ReleaseArrangement(); Answer(request, 0, reason);
  }
  static void ReleaseArrangement() {
    // The arrangement is cleared first, so HoldsInventory stops pinning its chests before
    // ownership is returned. Unapplied leases that were actually requested are retried for 30
    // seconds in case the owner hands the chest over late.
    var operation = arrangement!; arrangement = null;
    foreach (var chest in operation.Chests.Values) {
      var lease = chest.Lease;
      if (!operation.Request.Applied && lease.RetryLease > 0) { lease.Deadline = Time.unscaledTime + 30f; Released.Add(lease); }
      RestoreOwner(lease);
    }
  }
  static string ParticipantMarker(string request, int participant) => request + ":" +
    participant.ToString(CultureInfo.InvariantCulture);
  static void CommitArrangementReceipt(string file) {
    // The committed file is written, or an existing one must match byte for byte, before the
    // prepared file is deleted. A crash in between leaves both files, and recovery repeats the
    // commit.
    var prepared = file + PreparedArrangement; var committed = file + CommittedArrangement;
    var bytes = File.ReadAllBytes(prepared);
    if (!File.Exists(committed)) PublishDurably(committed, bytes);
    else { if (!File.ReadAllBytes(committed).SequenceEqual(bytes)) throw new InvalidDataException("Conflicting chest arrangement receipt " + Path.GetFileName(file)); SyncReceiptDirectory(committed); }
    File.Delete(prepared);
  }
  static void WriteArrangementRefusal(string file, string digest, string reason) {
    // Records the digest and the reason, the same layout that ResolveReceipt reads from a .refused
    // file.
    var refusal = new ZPackage(); refusal.Write(digest); refusal.Write(reason); PublishDurably(file + ".refused", refusal.GetArray());
  }
  static void RecoverArrangements(ZNet net) {
    // Each leftover prepared file is resolved against the loaded world. A chest counts as applied
    // when an object in the zone of its recorded position carries its marker.
    var directory = ReceiptDirectory(net); if (!Directory.Exists(directory)) return;
    foreach (var prepared in Directory.GetFiles(directory, "*" + ArrangementSuffix + ".prepared")) {
      // Removing the extension turns abc.consolidation.prepared into abc.consolidation.
      var file = Path.ChangeExtension(prepared, null);
      if (File.Exists(file + CommittedArrangement)) { CommitArrangementReceipt(file); continue; }
      var package = new ZPackage(File.ReadAllBytes(prepared)); var digest = package.ReadString(); package.ReadString();
      var saveNumber = package.ReadLong(); var count = package.ReadInt(); var applied = 0;
      List<ZDO> sector = [];
      for (var i = 0; i < count; i++) {
        var position = package.ReadVector3(); var marker = package.ReadString(); sector.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), new(0, 0, true), sector);
        if (sector.Any(obj => obj.GetString(ArrangementKey) == marker)) applied++;
      }
      // All chests marked means the save held the arrangement, so it is committed. No chest marked
      // and a save number that was not advanced means it was rolled back, so it is refused. Any
      // partial match throws and fails the world load.
      if (count > 0 && applied == count) CommitArrangementReceipt(file);
      else if (count > 0 && applied == 0 && RolledBack(saveNumber)) {
        if (!File.Exists(file + ".refused")) WriteArrangementRefusal(file, digest, "The interrupted chest arrangement was rolled back with the world."); else SyncReceiptDirectory(file);
        File.Delete(prepared);
      } else throw new InvalidDataException("Cannot reconcile chest arrangement " + Path.GetFileName(file));
    }
  }
  // The client writes the same bytes the server would persist. Keep these wrappers
  // explicit so a future ItemDrop or Inventory layout change cannot silently
  // separate the local optimistic view from the durable authority.
  internal static byte[] Encode(ItemDrop.ItemData item) {
    // The item is cloned and set to one unit at grid position 0,0 and unequipped, inside a 1x1
    // inventory. The bytes then identify the item regardless of its stack size, slot or equipped
    // state, which ChangeInventory relies on.
    var inventory = new Inventory("", null, 1, 1);
    var copy = item.Clone(); copy.m_stack = 1; copy.m_gridPos = new(0, 0); copy.m_equipped = false;
    inventory.GetAllItems().Add(copy); return Serialize(inventory);
  }
  static byte[] Serialize(Inventory inventory) { var package = new ZPackage(); inventory.Save(package); return package.GetArray(); }
  static void RegisterNativeAccess(ZNet net, ZNetPeer peer) {
    // The server handler accepts only 16-byte packets, an int token followed by a ZDOID, from the
    // registered, ready peer, at most once per 0.1 seconds.
    if (net.IsServer()) {
      var next = 0f;
      peer.m_rpc.Register<ZPackage>(NativeAccessRequest, (rpc, p) => {
        if (p.Size() != 16 || !peer.IsReady() || !ReferenceEquals(rpc, peer.m_rpc) || !ReferenceEquals(net.GetPeer(peer.m_uid), peer) || Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.1f;
        var token = p.ReadInt(); var id = p.ReadZDOID(); var chest = ZDOMan.instance.GetZDO(id); var player = ZDOMan.instance.GetZDO(peer.m_characterID);
        // The player must own their character, stand within 8 units of a bound, supported chest,
        // and the chest must not be queued or arranged.
        if (chest == null || player == null || player.GetOwner() != peer.m_uid || Vector3.Distance(player.GetPosition(), chest.GetPosition()) > 8
          || !DedicatedSnapshot.IsSupportedChest(chest.GetPrefab()) || chest.GetString(RuneEndpoint.ConnectionKey).Length == 0) return;
        if (Waiting.ContainsKey(id) || ArrangementReserves(id)) return;
        // NativeBarrier can force a synchronous save to release a journal-held chest. When it
        // cannot release the chest, no reply is sent and the client times out.
        if (!NativeBarrier(chest)) return;
        // The chest ZDO is pushed to the peer before the reply, so the client can confirm that its
        // copy shows the owner named in the reply.
        var reply = new ZPackage(); reply.Write(token); reply.Write(chest.GetOwner()); ZDOMan.instance.ForceSendZDO(peer.m_uid, id);
        rpc.Invoke(NativeAccessReady, reply);
      });
    }
    else if (peer.m_server) peer.m_rpc.Register<ZPackage>(NativeAccessReady, (rpc, p) => {
      // The client accepts 12-byte replies, an int token followed by a long owner, only from the
      // current server connection.
      if (!ReferenceEquals(rpc, net.GetServerRPC()) || p.Size() != 12) return;
      nativeReply = p.ReadInt(); nativeOwner = p.ReadLong();
    });
  }
  static bool DeferPhysical(Container chest, Humanoid actor, bool takeAll, bool alt) {
    // Deferral applies only on clients, only for the local player, and only for chests carrying a
    // crystal binding. The replayed native call sets invokingNative and passes through.
    var net = ZNet.instance; if (invokingNative || !net || net.IsServer() || !ReferenceEquals(actor, Player.m_localPlayer)) return false;
    var view = chest.GetComponent<ZNetView>();
    if (!view || !view.IsValid() || view.GetZDO().GetString(RuneEndpoint.ConnectionKey).Length == 0) return false;
    chest.StartCoroutine(WaitForPhysical(chest, Player.m_localPlayer, view, net.GetServerRPC(), ++nativeRequest, takeAll, alt));
    return true;
  }
  static System.Collections.IEnumerator WaitForPhysical(Container chest, Player player, ZNetView view, ZRpc rpc, int request, bool takeAll, bool alt) {
    // A newer deferred request increments nativeRequest, which ends this coroutine at its next
    // loop check.
    var packet = new ZPackage(); packet.Write(request); packet.Write(view.GetZDO().m_uid);
    var deadline = Time.unscaledTime + 8; var next = 0f;
    while (chest && view && view.IsValid() && player && ReferenceEquals(player, Player.m_localPlayer) && !player.IsDead() && !player.IsTeleporting()
      && ZNet.instance && rpc != null && ReferenceEquals(rpc, ZNet.instance.GetServerRPC()) && request == nativeRequest
      && Vector3.Distance(player.transform.position, chest.transform.position) <= 6) {
      // The native action runs only when the reply answers this request and the local ZDO already
      // shows the owner the server reported.
      if (nativeReply == request && view.GetZDO().GetOwner() == nativeOwner) {
        try { invokingNative = true; if (takeAll) chest.TakeAll(player); else chest.Interact(player, false, alt); }
        finally { invokingNative = false; }
        yield break;
      }
      // The request is resent every 0.25 seconds. After 8 seconds the player is told to try again.
      // Moving more than 6 units away, dying or teleporting ends the wait silently.
      if (Time.unscaledTime >= deadline) { player.Message(MessageHud.MessageType.Center, "Waiting for the chest to finish saving. Try again."); yield break; }
      if (Time.unscaledTime >= next) { rpc.Invoke(NativeAccessRequest, packet); next = Time.unscaledTime + 0.25f; }
      yield return null;
    }
  }

  static void Postfix(ZNet __instance, ZNetPeer peer) {
    RegisterNativeAccess(__instance, peer);
    if (__instance.IsServer()) {
      // Expose only a random server identity; never directories or marker sets.
      peer.m_rpc.Register(IdentityRequest, rpc => {
        if (!ReferenceEquals(rpc, peer.m_rpc) || !peer.IsReady() || !ReferenceEquals(__instance.GetPeer(peer.m_uid), peer)) return;
        Initialize(); rpc.Invoke(IdentityReply, serverId);
      });
      // Each authenticated peer spends a small, refilling request budget. A
      // hostile or buggy client cannot queue an unbounded amount of work.
      var replenished = Time.unscaledTime; float credits = 8;
      peer.m_rpc.Register<ZPackage>(Request, (rpc, p) => {
        // Requests count only from the peer's own registered RPC while that peer is ready and
        // still mapped to its uid.
        if (!peer.IsReady() || !ReferenceEquals(rpc, peer.m_rpc) || !ReferenceEquals(__instance.GetPeer(peer.m_uid), peer)) return;
        var now = Time.unscaledTime; credits = Math.Min(8, credits + 10 * (now - replenished)); replenished = now;
        if (credits < 1) return; credits--;
        HandleBatch(peer.m_uid, peer, p, answer => rpc.Invoke(Reply, answer));
      });
      peer.m_rpc.Register<ZPackage>(YieldResult, (rpc, p) => {
        // A truncated packet throws an IOException, which is ignored.
        if (p.Size() > 100 || !peer.IsReady() || !ReferenceEquals(rpc, peer.m_rpc) || !ReferenceEquals(__instance.GetPeer(peer.m_uid), peer)) return;
        try {
          var id = p.ReadZDOID(); var token = p.ReadString();
          // The reply first goes to the transfer queue whose head names this peer and this token.
          // A false handed flag refuses every request in that queue. Any other reply goes to the
          // arrangement check.
          if (Waiting.TryGetValue(id, out var waiters) && waiters[0].OriginalOwner == peer.m_uid && waiters[0].Token == token) {
            if (!p.ReadBool()) Release(waiters, "The chest or Runekeeper is busy. Try again.");
          } else ArrangementLeaseReply(id, token, peer.m_uid, p);
        } catch (IOException) { }
      });
    } else if (peer.m_server) {
      peer.m_rpc.Register<string>(IdentityReply, (rpc, value) => {
        // The id is accepted only from the connection that was queried and only in 32-digit GUID
        // form.
        if (ReferenceEquals(rpc, __instance.GetServerRPC()) && ReferenceEquals(rpc, ledgerConnection) && Guid.TryParseExact(value, "N", out _)) remoteId = value;
      });
      peer.m_rpc.Register<ZPackage>(Lease, (rpc, p) => {
        // The client that owns the chest decides whether to hand it over to the server.
        if (!ReferenceEquals(rpc, __instance.GetServerRPC()) || p.Size() > 100) return;
        var id = p.ReadZDOID(); var token = p.ReadString();
        var zdo = ZDOMan.instance.GetZDO(id); var view = zdo == null ? null : ZNetScene.instance.FindInstance(zdo);
        var net = view ? view.GetComponent<ZNetView>() : null; var chest = view ? view.GetComponent<Container>() : null;
        if (!net || !net.IsValid() || !net.IsOwner()) return;
        // An endpoint chest is handed over only if it is public, closed and its in-use flag is
        // zero. A lectern is always handed over. When handed, the token is stored and ownership
        // moves to the server before the answer is sent.
        var handed = view!.GetComponent<RuneEndpoint>() && chest && chest!.m_privacy == Container.PrivacySetting.Public && !chest.IsInUse() && zdo!.GetInt(ZDOVars.s_inUse) == 0 || view.GetComponent<RuneLectern>();
        if (handed) { zdo!.Set(LeaseKey, token); zdo.SetOwner(peer.m_uid); ZDOMan.instance.ForceSendZDO(peer.m_uid, id); }
        var answer = new ZPackage(); answer.Write(id); answer.Write(token); answer.Write(handed); rpc.Invoke(YieldResult, answer);
      });
    }
  }
  // Private co-op hosting is authoritative only when client and server are the
  // same authenticated process. Remote dedicated peers keep the RPC boundary.
  internal static void Local(ZPackage input, Action<ZPackage> reply) {
    // Only a listen-server host runs requests in-process. The input bytes are wrapped in a new
    // package so reading starts at the beginning.
    if (ZNet.instance && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated()) HandleBatch(ZNet.GetUID(), null, new ZPackage(input.GetArray()), reply);
  }
  static void HandleBatch(long sender, ZNetPeer? peer, ZPackage packet, Action<ZPackage> respond) {
    // A batch is an int count from 1 to MaxBatch, followed by that many length-prefixed requests.
    // Any framing error, bad or repeated id, or trailing byte drops the whole batch silently
    // before any request runs.
    if (journalUnavailable || packet.Size() < 4 || packet.Size() > MaxBatchBytes) return;
    var count = packet.ReadInt(); if (count < 1 || count > MaxBatch) return;
    List<ZPackage> requests = new(count); HashSet<string> ids = new();
    for (var index = 0; index < count; index++) {
      if (packet.Size() - packet.GetPos() < 4) return;
      var length = packet.ReadInt(); if (length <= 0 || length > MaxItemBytes + 160 || length > packet.Size() - packet.GetPos()) return;
      var nested = new ZPackage(packet.ReadByteArray(length));
      try { var id = nested.ReadString(); if (!Guid.TryParseExact(id, "N", out _) || !ids.Add(id)) return; }
      catch (IOException) { return; } catch (FormatException) { return; }
      nested.SetPos(0); requests.Add(nested);
    }
    if (packet.Size() != packet.GetPos()) return;
    // Each answer is rewrapped as a batch of one: count 1, then id, state and message.
    foreach (var nested in requests) Handle(sender, peer, nested, answer => {
      var wrapped = new ZPackage(); wrapped.Write(1); wrapped.Write(answer.ReadString()); wrapped.Write(answer.ReadInt()); wrapped.Write(answer.ReadString()); respond(new ZPackage(wrapped.GetArray()));
    });
  }
  /// <summary>
  /// The requester is either the host or the peer's socket host name, combined with the character
  /// id. Digests, quotas and Included all key on this value.
  /// </summary>
  static string Subject(ZNetPeer? peer, long characterId) => (peer == null ? "host" : peer.m_socket.GetHostName()) + "/" + characterId.ToString(CultureInfo.InvariantCulture) + "/";
  // kind 3 promotes the Runekeeper tier; 1/2 put/take a stack.
  static void Handle(long sender, ZNetPeer? peer, ZPackage p, Action<ZPackage> respond) {
    // The id must be a GUID in its canonical lowercase 32-digit form, so the same request cannot
    // arrive under two spellings.
    if (p.Size() > MaxItemBytes + 160) return;
    Operation? op = null;
    try {
    Initialize();
    var id = p.ReadString(); if (!Guid.TryParseExact(id, "N", out var parsed) || parsed.ToString("N") != id) return;
    op = new Operation { Id = id, Sender = sender, Peer = peer, Respond = respond,
      Desk = p.ReadZDOID(), Target = p.ReadZDOID(), Kind = p.ReadInt(),
      Tier = p.ReadInt(), X = p.ReadInt(), Y = p.ReadInt(), Amount = p.ReadInt() };
    var itemLength = p.ReadInt();
    // The item bytes must fill the rest of the packet exactly.
    if (itemLength < 0 || itemLength > MaxItemBytes || itemLength != p.Size() - p.GetPos()) { Answer(op, 0, "Invalid item data."); return; }
    op.Item = p.ReadByteArray(itemLength);
    var character = peer == null ? Player.m_localPlayer.GetPlayerID() : ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID) ?? 0;
    // A character id of 0 means the player ZDO is not loaded yet, so the request is answered with
    // state 2 for a retry.
    if (character == 0) { Answer(op, 2, "Waiting for the player to load."); return; }
    op.Character = character; op.Subject = Subject(peer, character);
    // The digest is the SHA-256 of the subject text followed by the whole request packet. A resent
    // id therefore matches only when both the sender and the content are the same.
    using (var sha = SHA256.Create()) { var name = Encoding.UTF8.GetBytes(op.Subject); sha.TransformBlock(name, 0, name.Length, name, 0); var body = p.GetArray(); sha.TransformFinalBlock(body, 0, body.Length); op.Digest = Convert.ToBase64String(sha.Hash); }
    op.File = Path.Combine(directory!, id); op.Marker = id + ":" + op.Digest;
    if (op.Kind == SortKind) { HandleArrangement(op); return; }
    // A resend of an active id with the same marker only reattaches the responder. A different
    // marker is reported as a conflict.
    if (Active.TryGetValue(id, out var existing)) { if (existing.Marker != op.Marker) Answer(op, 2, "Transfer identity conflict."); else existing.Respond = respond; return; }
    if (ResolveReceipt(op)) return;
    // At most 256 active transfers in total and 64 per subject. Beyond that the client is told to
    // retry.
    if (Active.Count >= 256 || Active.Values.Count(x => x.Subject == op.Subject) >= 64) { Answer(op, 2, "Waiting for the current transfers."); return; }
    if (ArrangementReserves(op.Target)) { Answer(op, 2, "The chest is being arranged."); return; }
    if (!Authorized(op, default, out _, out _)) { Answer(op, 0, "The selected chest or Runekeeper is unavailable."); return; }
    Active.Add(id, op);
    // A later request joins the queue behind the current lease. Only the first request on a chest
    // records the owner and a fresh token, with a 6-second deadline.
    if (Waiting.TryGetValue(op.Target, out var waiters)) waiters.Add(op);
    else {
      waiters = new List<Operation> { op }; Waiting.Add(op.Target, waiters);
      var zdo = ZDOMan.instance.GetZDO(op.Target); op.OriginalOwner = zdo.GetOwner(); op.Token = Guid.NewGuid().ToString("N"); op.Deadline = Time.unscaledTime + 6; // Claim ZDO ownership before inventory bytes are read.
      // When the server already owns the chest there is nothing to request, and the Update loop
      // applies the queue.
      if (op.OriginalOwner == ZNet.GetUID()) return;
      var owner = ZNet.instance.GetPeer(op.OriginalOwner); if (owner == null || !owner.IsReady()) { Release(waiters, "The chest owner has left."); return; }
      RequestLease(op, owner);
    }
    } catch (Exception error) {
      Debug.LogWarning("Runebound transfer request: " + error.Message);
      // Any exception after parsing is answered with state 2 so the client retries instead of
      // assuming success.
      if (op != null) Answer(op, 2, "The transfer could not be verified.");
    }
  }

  /// <summary>
  /// The next retry is allowed 0.25 seconds later. The packet carries the chest id and this lease's
  /// token.
  /// </summary>
  static void RequestLease(Operation holder, ZNetPeer owner) { holder.RetryLease = Time.unscaledTime + 0.25f; var p = new ZPackage(); p.Write(holder.Target); p.Write(holder.Token); owner.m_rpc.Invoke(Lease, p); }
  // Only the server knows the authenticated sender, so re-validate the identity
  // and ownership/reachability invariants on every exclusive owner.
  static bool Authorized(Operation op, ZDOID lease, out int tier, out DedicatedChest? chest) {
    // These checks repeat at queue time and again at apply time. The peer and its character must
    // be unchanged, and the desk snapshot must still list the target.
    chest = null; tier = 0;
    if (op.Target == ZDOID.None) return false;
    if (op.Peer != null && (ZNet.instance.GetPeer(op.Sender) != op.Peer || ZDOMan.instance.GetZDO(op.Peer.m_characterID)?.GetLong(ZDOVars.s_playerID) != op.Character)) return false;
    if (!DedicatedSnapshot.TryRead(op.Sender, op.Desk, out tier, out var all, op.Target, lease, false)) return false;
    // Kind 3 needs no item, targets the desk itself, and must name the desk's current tier, which
    // must be below 4. Kinds 1 and 2 need the target chest in the snapshot and a positive amount.
    if (op.Kind == 3) return op.Item.Length == 0 && op.Target == op.Desk && tier == op.Tier && tier < RuneLectern.MaxTier;
    chest = all.FirstOrDefault(c => c.Id == op.Target);
    return (op.Kind == 1 || op.Kind == 2) && chest != null && op.Amount > 0;
  }
  static void Apply(Operation op) {
    // Reads, donor full checks, and writes all occur in this one frame.
    var zdo = ZDOMan.instance.GetZDO(op.Target);
    // Access is re-checked in the same frame that reads and writes the chest. A refusal here is
    // final for the request.
    if (zdo == null || zdo.GetOwner() != ZNet.GetUID() || !Authorized(op, op.Target, out var tier, out var chest)) { Finish(op, 0, "Access or storage changed. Try again."); return; }
    byte[]? newBytes = null;
    if (op.Kind != 3) {
      var inventory = new Inventory("", null, chest!.Width, chest.Height);
      var before = zdo.GetByteArray(ZDOVars.s_items);
      if (before != null) inventory.Load(new ZPackage(before));
      if (!ChangeInventory(op, inventory)) { Finish(op, 0, "The stack changed or the chest has insufficient space."); return; }
      newBytes = Serialize(inventory);
    }
    // The chest identity is created on the first mutation and kept afterwards, so later receipts
    // name the same object.
    var identity = zdo.GetString(IdentityKey);
    if (identity.Length == 0) identity = Guid.NewGuid().ToString("N");
    op.ObjectIdentity = identity;
    var pending = new ZPackage();
    // The pending record holds the digest, position, save number, subject and identity. Recovery
    // and Included read these fields back in this order.
    pending.Write(op.Digest); pending.Write(zdo.GetPosition()); pending.Write((long)SaveSystem.GetSaveNumber()); pending.Write(op.Subject); pending.Write(identity);
    // Tier upgrades are never journaled. A transfer is journaled only when CanJournal accepts the
    // chest; otherwise it waits for a world save through the .pending record.
    var journaled = newBytes is { } && CanJournal(zdo);
    if (journaled) CommitJournal(op, zdo, newBytes!, pending); else WriteRecord(op.File + ".pending", pending.GetArray());
    // Prepared is set before any ZDO write. From here a failure is handled as if the change may
    // already be in the world.
    op.Prepared = true;
    if (op.Kind == 3) zdo.Set(RuneLectern.TierKey, tier + 1);
    else zdo.Set(ZDOVars.s_items, newBytes);
    if (journaled) zdo.Set(JournalRevision, journalEntries[op.Id].Revision);
    zdo.Set(IdentityKey, identity);
    // ReceiptKey lists every applied transfer on this chest plus this one, so a save captures all
    // markers that recovery will need.
    zdo.Set(ReceiptKey, string.Join("\n", Active.Values.Where(other => other.Target == op.Target && other.Applied).Select(other => other.Marker).Concat([op.Marker])));
    if (!Active.Values.Any(other => other.Applied)) firstAppliedAt = Time.unscaledTime;
    op.Applied = true;
    var view = ZNetScene.instance.FindInstance(zdo);
    if (view && view.TryGetComponent(out Container container)) Reload(container);
    ZDOMan.instance.ForceSendZDO(op.Target);
    // A journaled transfer is complete once its redo record is durable, so it is answered without
    // waiting for a save.
    if (journaled) { Remember(op.Id, (op.Subject, identity)); Finish(op, 1, "Transfer completed."); }
  }
  static bool ChangeInventory(Operation op, Inventory inventory) {
    // Item bytes shorter than 8, or whose leading int32 and following uint16 differ from these
    // values, are rejected before any parsing.
    if (op.Item.Length < 8 || BitConverter.ToInt32(op.Item, 0) != 110 || BitConverter.ToUInt16(op.Item, 4) != 1) return false;
    if (op.Kind == 2) {
      // A take needs an item at X,Y with at least the requested amount whose canonical encoding
      // equals the request. The removal happens only in the throwaway copy.
      var item = inventory.GetItemAt(op.X, op.Y);
      if (item == null || item.m_stack < op.Amount || !Encode(item).SequenceEqual(op.Item)) return false;
      inventory.RemoveItem(item, op.Amount); return true;
    }
    var incoming = new Inventory("", null, 1, 1);
    incoming.Load(new ZPackage(op.Item));
    var moving = incoming.GetAllItems().SingleOrDefault();
    // A put accepts only a canonically encoded single item and an amount no larger than its max
    // stack size.
    if (moving == null || op.Amount > moving.m_shared.m_maxStackSize || !Encode(moving).SequenceEqual(op.Item)) return false;
    moving.m_stack = op.Amount;
    // All units must fit. If 5 are sent and only 3 fit, Move returns 3 and the request fails, and
    // because the copy is discarded the chest bytes stay unchanged.
    return StorageTransfer.Move(incoming, moving, new[] { inventory }, op.Amount) == op.Amount;
  }
  static void RestoreOwner(Operation op) {
    // Nothing is returned while the journal or an arrangement still holds the chest. The lease is
    // cleared only when the server owns the chest under this exact token.
    if (HoldsInventory(op.Target)) return;
    var zdo = ZDOMan.instance.GetZDO(op.Target);
    if (zdo == null || zdo.GetOwner() != ZNet.GetUID() || zdo.GetString(LeaseKey) != op.Token) return;
    zdo.RemoveString(LeaseKey.GetStableHashCode());
    // Ownership goes back to the original owner only while that owner is connected and ready.
    if (ZNet.instance.GetPeer(op.OriginalOwner) is { } owner && owner.IsReady()) { zdo.SetOwner(op.OriginalOwner); ZDOMan.instance.ForceSendZDO(op.OriginalOwner, op.Target); }
    // Otherwise keep ownership local rather than reassigning it to a peer that has left.
  }
  // A rejected transfer still writes a receipt. The client must never fall back
  // to its own local world instance merely because the server omitted a reply.
  static void Answer(Operation op, int state, string message) {
    // Only the first refusal reason is recorded, so later answers for the same id repeat it. A
    // refusal before the request has its receipt file, such as bad item data, records nothing.
    if (state == 0 && op.File != "" && !File.Exists(op.File + ".refused")) {
      var refusal = new ZPackage(); refusal.Write(op.Digest); refusal.Write(message);
      WriteRecord(op.File + ".refused", refusal.GetArray());
    }
    var result = new ZPackage(); result.Write(op.Id); result.Write(state); result.Write(message);
    op.Respond(new ZPackage(result.GetArray()));
  }

  static void Finish(Operation op, int state, string message) {
    // The request is removed from Active before the answer, so a resend after this point goes
    // through ResolveReceipt.
    Active.Remove(op.Id); Answer(op, state, message);
  }

  static void Release(List<Operation> moves, string? error = null) {
    // The queue is removed first, so a request arriving during the apply starts a new queue with
    // its own lease.
    var move = moves[0]; Waiting.Remove(move.Target);
    try {
      foreach (var item in moves) {
        try {
          if (error == null) Apply(item); else Finish(item, 0, error);
        } catch (Exception failure) {
          Debug.LogWarning("Runebound transfer: " + failure.Message);
          // A failure after a journal record was written stops the world, because the durable
          // record and the chest may now disagree.
          if (item.Prepared && journalEntries.ContainsKey(item.Id) || File.Exists(item.File + ".redo")) throw StopJournal("Could not complete transfer " + item.Id + ": " + failure.Message);
          // Requests that never prepared a record are refused. Prepared, unjournaled requests stay
          // active and are settled by the save path.
          if (!item.Prepared) Finish(item, 0, "The transfer was rejected.");
        }
      }
    } finally {
      // After a refusal the lease return is retried for 30 seconds. If the journal still holds the
      // chest, ReturnJournalOwner gives it back later, once the journal entry is archived.
      if (error != null && move.OriginalOwner != ZNet.GetUID()) { move.Deadline = Time.unscaledTime + 30; Released.Add(move); }
      if (JournalHolds(move.Target) && move.OriginalOwner != ZNet.GetUID()) journalOwners[move.Target] = move;
      ReturnJournalOwner(move.Target); RestoreOwner(move);
    }
  }
  static void WriteRecord(string path, byte[] bytes) {
    // The data is flushed to disk before the rename, so a record is never seen half-written.
    var temporary = path + ".tmp";
    using (var file = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { file.Write(bytes, 0, bytes.Length); file.Flush(true); }
    File.Move(temporary, path);
  }
  /// <summary>
  /// Matches whole lines of ReceiptKey only, so one marker cannot match inside another.
  /// </summary>
  static bool ContainsMarker(ZDO chest, string marker) => chest.GetString(ReceiptKey).Split(['\n']).Contains(marker);

  // A durable completion with a changed object is deliberately omitted so its
  // Pending row stops blocking a valid successor transfer.
  internal static string[] Included(long sender, ZDO? chest, IEnumerable<string>? requested) {
    // Returns the first 64 requested ids that the server attributes to this sender's subject and
    // to the chest's current identity. It returns none when the character or the chest identity is
    // unknown.
    if (chest == null || requested == null || !requested.Any()) return Array.Empty<string>();
    Initialize(); var peer = sender == ZNet.GetUID() ? null : ZNet.instance.GetPeer(sender); var character = peer == null ? sender == ZNet.GetUID() && Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0 : ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID) ?? 0;
    if (character == 0) return Array.Empty<string>(); var subject = Subject(peer, character); var identity = chest.GetString(IdentityKey); if (identity.Length == 0) return Array.Empty<string>();
    var kept = new List<string>();
    foreach (var id in requested.Take(BrowseTransport.MaxTracked)) {
      if (!Guid.TryParseExact(id, "N", out _)) continue;
      if (Active.TryGetValue(id, out var op)) { if (op.Applied && op.Subject == subject && op.ObjectIdentity == identity) kept.Add(id); continue; }
      if (!Completed.TryGetValue(id, out var owner)) {
        // If there is no .done receipt, a .redo record is checked instead. A record that ends
        // after its save number carries no owner and is skipped.
        var done = Path.Combine(directory!, id + ".done"); if (!File.Exists(done)) done = Path.ChangeExtension(done, ".redo"); if (!File.Exists(done)) continue;
        var p = new ZPackage(File.ReadAllBytes(done)); p.ReadString(); p.ReadVector3(); p.ReadLong(); if (p.GetPos() == p.Size()) continue; owner = (p.ReadString(), p.ReadString()); Remember(id, owner);
      }
      if (owner.Subject == subject && owner.Identity == identity) kept.Add(id);
    }
    return kept.ToArray();
  }
  /// <summary>
  /// The cache is cleared completely at 1024 entries. Evicted ids are read back from disk when
  /// asked for again.
  /// </summary>
  static void Remember(string id, (string Subject, string Identity) owner) { if (Completed.Count >= 1024) Completed.Clear(); Completed[id] = owner; }
  static bool ResolveReceipt(Operation op) {
    // Checked in this order: refusal, journal entry, completion, pending record. A digest that
    // does not match any record is reported as a conflict and never as success.
    if (File.Exists(op.File + ".refused")) {
      var refusal = new ZPackage(File.ReadAllBytes(op.File + ".refused"));
      if (refusal.ReadString() != op.Digest) Answer(op, 2, "The transfer receipt does not match this request.");
      else Answer(op, 0, refusal.ReadString());
      return true;
    }
    if (journalEntries.TryGetValue(op.Id, out var journal)) { Answer(op, journal.Digest == op.Digest ? 1 : 2, journal.Digest == op.Digest ? "Transfer completed." : "Transfer identity conflict."); return true; }
    var done = File.Exists(op.File + ".done"); if (!done && !File.Exists(op.File + ".pending")) return false;
    var package = new ZPackage(File.ReadAllBytes(op.File + (done ? ".done" : ".pending")));
    if (package.ReadString() != op.Digest) { Answer(op, 2, "The transfer receipt does not match this request."); return true; }
    if (done) { Answer(op, 1, "Transfer completed."); return true; }
    var position = package.ReadVector3(); var saveNumber = package.ReadLong();
    List<ZDO> sector = [];
    // A pending transfer is complete if any object in its zone carries the marker. It is refused
    // as rolled back if the save number never advanced. Otherwise it is left for reconciliation.
    ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), new(0, 0, true), sector);
    if (sector.Any(z => ContainsMarker(z, op.Marker))) { File.Move(op.File + ".pending", op.File + ".done"); Answer(op, 1, "Transfer completed."); }
    else if (RolledBack(saveNumber)) { Answer(op, 0, "The interrupted transfer was rolled back with the world."); File.Delete(op.File + ".pending"); }
    else Answer(op, 2, "The transfer needs reconciliation with the server world save.");
    return true;
  }
  /// <summary>
  /// A record counts as lost with the world when its save number equals the current save number, or
  /// the number captured when this world was loaded.
  /// </summary>
  static bool RolledBack(long previousSave) => previousSave == SaveSystem.GetSaveNumber()
    || ReferenceEquals(loadedWorld, ZNet.instance) && previousSave == loadedSave;
  // Reinitialize whenever the server session changes.
  static void Initialize() {
    // The store is rebuilt whenever ZNet.instance changes. A missing ledger file is created once
    // with a random GUID, which LedgerId then exposes.
    if (ReferenceEquals(session, ZNet.instance) && directory != null && serverId != null) return;
    session = ZNet.instance; serverId = null;
    directory = ReceiptDirectory(session);
    Directory.CreateDirectory(directory);
    var ledger = Path.Combine(directory, "ledger");
    if (!File.Exists(ledger)) WriteRecord(ledger, Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N")));
    var id = File.ReadAllText(ledger);
    if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid Runebound receipt store identity.");
    // Leftover .pending records are settled the same way ResolveReceipt does. Records that cannot
    // be settled are left in place for a later request.
    foreach (var pending in Directory.GetFiles(directory, "*.pending")) {
      var package = new ZPackage(File.ReadAllBytes(pending));
      var hash = package.ReadString();
      var position = package.ReadVector3();
      var saveNumber = package.ReadLong();
      var identity = Path.GetFileNameWithoutExtension(pending);
      List<ZDO> sector = [];
      ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), new(0, 0, true), sector);
      if (sector.Any(z => ContainsMarker(z, identity + ":" + hash))) {
        File.Move(pending, Path.Combine(directory, identity + ".done"));
      } else if (RolledBack(saveNumber)) {
        var refused = Path.Combine(directory, identity + ".refused");
        if (!File.Exists(refused)) { var refusal = new ZPackage(); refusal.Write(hash); refusal.Write("The interrupted transfer was rolled back with the world."); WriteRecord(refused, refusal.GetArray()); }
        File.Delete(pending);
      }
    }
    // serverId is set only after the scan, so an exception leaves it null and the next call runs
    // the scan again. All in-memory queues from the previous session are then dropped.
    serverId = id;
    Completed.Clear(); Waiting.Clear(); Released.Clear(); Active.Clear(); arrangement = null;
    lock (saveLock) { checkpoint.Clear(); Saved.Clear(); }
    nextSave = 0;
  }
  /// <summary>
  /// A container in use is never reloaded, so an open inventory is not replaced under the player.
  /// </summary>
  static void ReloadMutatedChest(Container chest) { var view = chest.GetComponent<ZNetView>(); if (view && view.IsValid() && !chest.IsInUse()
    && (view.GetZDO().GetString(ReceiptKey).Length > 0 || view.GetZDO().GetString(ArrangementKey).Length > 0)) Reload(chest); }

  static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> AllObjects = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
  /// <summary>
  /// An anchor is the binding and the item bytes last known to be on disk. anchors is the baseline
  /// per chest, duplicateAnchors lists bindings found on more than one chest, and candidates are
  /// the chests the next checkpoint snapshots.
  /// </summary>
  sealed class Anchor { internal string Binding = ""; internal byte[] Items = Array.Empty<byte>(); }
  static readonly Dictionary<ZDOID, Anchor> anchors = []; static readonly HashSet<string> duplicateAnchors = [];
  static readonly HashSet<ZDOID> candidates = [];
  /// <summary>
  /// A per-chest counter raised by one for each journaled transfer. Replay applies a record only
  /// onto the exact preceding revision.
  /// </summary>
  const string JournalRevision = "Runebound.JournalRevision";
  sealed class Redo {
    internal string Id = "", Digest = "", File = "";
    internal string Binding = "", Identity = "";
    internal int Prefab;
    internal Vector3 Position;
    internal long Revision;
    internal ZDOID Target;
    internal byte[] BeforeHash = Array.Empty<byte>();
    internal byte[] After = Array.Empty<byte>();
    internal byte[] Receipt = Array.Empty<byte>();
  }
  // The journal records the complete server-verified replacement state. Its
  // conditional binding and pre-image make prepare, commit and startup replay
  // idempotent, even when a client resend or save races with those phases.
  static readonly Dictionary<string, Redo> journalEntries = [];
  /// <summary>
  /// dirtyChests maps each chest to its newest unarchived journal entry. journalOwners remembers
  /// lease holders whose chest is returned only after that entry is archived. persisted collects
  /// ids confirmed saved, to be drained on the main thread.
  /// </summary>
  static readonly Dictionary<ZDOID, Redo> dirtyChests = [];
  static readonly Dictionary<ZDOID, Operation> journalOwners = [];
  static readonly HashSet<string> persisted = [];
  static ZNet? journalSession;
  static bool journalUnavailable;
  /// <summary>
  /// Checkpoint fields, guarded by saveLock. They are captured at PrepareSave and promoted to
  /// persistedAnchors only after a successful EndSave.
  /// </summary>
  static string[]? capturedEntries;
  static Dictionary<ZDOID, Anchor>? snapshotAnchors;
  static Dictionary<ZDOID, Anchor>? persistedAnchors;

  static Anchor ReadAnchor(ZDO target) => new() {
    Binding = target.GetString(RuneEndpoint.ConnectionKey), Items = target.GetByteArray(ZDOVars.s_items) ?? Array.Empty<byte>()
  };
  static bool CanJournal(ZDO target) {
    // Only a dedicated journal session journals. The binding must be a unique GUID equal to the
    // baseline's. The chest must hold either the last journaled bytes or the saved baseline, so a
    // native change since the last save sends the transfer to the .pending path instead.
    if (!journalSession || !ReferenceEquals(journalSession, ZNet.instance) || !journalSession!.IsDedicated()) return false;
    candidates.Add(target.m_uid);
    var current = ReadAnchor(target);
    if (!Guid.TryParseExact(current.Binding, "N", out _) || duplicateAnchors.Contains(current.Binding)
      || !anchors.TryGetValue(target.m_uid, out var baseline) || baseline.Binding != current.Binding) return false;
    var expectedBytes = dirtyChests.TryGetValue(target.m_uid, out var dirty) ? dirty.After : baseline.Items;
    return current.Items.SequenceEqual(expectedBytes);
  }
  static byte[] HashBytes(byte[] data) { using var sha = SHA256.Create(); return sha.ComputeHash(data); }
  static void CommitJournal(Operation op, ZDO target, byte[] after, ZPackage record) {
    // The revision is the chest's current revision plus one, and the pre-image is stored as a
    // SHA-256 hash of the current bytes.
    var entry = new Redo { Id = op.Id, Digest = op.Digest, File = op.File, Binding = target.GetString(RuneEndpoint.ConnectionKey),
      Identity = op.ObjectIdentity, Prefab = target.GetPrefab(), Target = target.m_uid, Revision = target.GetLong(JournalRevision) + 1,
      After = after, Receipt = record.GetArray(), BeforeHash = HashBytes(target.GetByteArray(ZDOVars.s_items) ?? Array.Empty<byte>()) };
    // The record is the pending fields, then binding, prefab, revision, pre-image hash and new
    // bytes, followed by a SHA-256 of everything before it. It is published durably before the
    // caller writes the chest.
    record.Write(entry.Binding); record.Write(entry.Prefab); record.Write(entry.Revision); record.Write(entry.BeforeHash); record.Write(entry.After);
    var core = record.GetArray(); record.Write(HashBytes(core)); PublishDurably(entry.File + ".redo", record.GetArray());
    op.Prepared = true; journalEntries.Add(op.Id, entry); dirtyChests[entry.Target] = entry;
  }
  static Redo ReadRedo(string file) {
    var whole = File.ReadAllBytes(file); var prefix = new ZPackage(whole); var entry = new Redo {
      Id = Path.GetFileNameWithoutExtension(file), File = Path.ChangeExtension(file, null), Digest = prefix.ReadString() };
    // Receipt keeps the bytes up to the identity, which form the same record as a .pending file.
    // Archive publishes those bytes as .done.
    entry.Position = prefix.ReadVector3(); prefix.ReadLong(); prefix.ReadString(); entry.Identity = prefix.ReadString(); entry.Receipt = whole.Take(prefix.GetPos()).ToArray();
    entry.Binding = prefix.ReadString(); entry.Prefab = prefix.ReadInt(); entry.Revision = prefix.ReadLong(); entry.BeforeHash = prefix.ReadByteArray(); entry.After = prefix.ReadByteArray();
    // A record is rejected if its trailing hash does not match, if bytes follow the hash, if the
    // binding is not a GUID, if the revision is below 1, or if the pre-image hash is not 32 bytes
    // long.
    var hashed = prefix.GetPos(); if (!HashBytes(whole.Take(hashed).ToArray()).SequenceEqual(prefix.ReadByteArray()) || prefix.GetPos() != whole.Length || !Guid.TryParseExact(entry.Binding, "N", out _) || entry.Revision < 1 || entry.BeforeHash.Length != SHA256.HashSizeInBytes) throw new InvalidDataException("Invalid Runebound transfer journal record " + file);
    return entry;
  }
  static void LoadJournal(ZNet net) {
    // Every journal structure is reset for the newly loaded world before any record is read.
    journalSession = net; journalUnavailable = false; journalEntries.Clear(); anchors.Clear(); candidates.Clear(); dirtyChests.Clear(); journalOwners.Clear(); lock (saveLock) { capturedEntries = null; snapshotAnchors = null; persistedAnchors = null; persisted.Clear(); } duplicateAnchors.Clear();
    Dictionary<string, List<ZDO>> matching = [];
    // Bound chests are indexed by binding, and any binding seen twice is marked as duplicate.
    // Their current bytes become the baseline anchors.
    foreach (var zdo in AllObjects(ZDOMan.instance).Values) if (DedicatedSnapshot.IsSupportedChest(zdo.GetPrefab())) { var binding = zdo.GetString(RuneEndpoint.ConnectionKey); if (binding.Length == 0) continue; if (!matching.TryGetValue(binding, out var list)) matching.Add(binding, list = []); else duplicateAnchors.Add(binding); list.Add(zdo); anchors[zdo.m_uid] = ReadAnchor(zdo); candidates.Add(zdo.m_uid); }
    var dir = ReceiptDirectory(net);
    if (!Directory.Exists(dir)) return;
    // Records replay in revision order. A shared binding is resolved by prefab and by a position
    // within 0.1 units, so a record never lands on a look-alike chest.
    foreach (var entry in Directory.GetFiles(dir, "*.redo").Select(ReadRedo).OrderBy(r => r.Revision)) {
      var target = matching.TryGetValue(entry.Binding, out var found) ? found.SingleOrDefault(c => c.GetPrefab() == entry.Prefab && (found.Count == 1 || Vector3.SqrMagnitude(c.GetPosition() - entry.Position) < 0.01f)) : null;
      if (target == null) throw new InvalidDataException("Cannot locate the anchored chest for transfer " + entry.Id);
      entry.Target = target.m_uid; var revision = target.GetLong(JournalRevision);
      // A chest already at or past the record's revision means the save contains it, so the record
      // is simply archived.
      if (revision >= entry.Revision) { Archive(entry); continue; }
      // Otherwise the chest must sit exactly one revision earlier, with bytes matching the
      // pre-image hash. For example, a chest at revision 3 with records 4 and 5 applies 4, and 5
      // is then checked against the bytes 4 wrote.
      if (revision != entry.Revision - 1 || !HashBytes(ReadAnchor(target).Items).SequenceEqual(entry.BeforeHash)) throw new InvalidDataException("Chest differs from its journal predecessor for transfer " + entry.Id);
      // The replayed record stays dirty and server-owned until a save confirms it.
      target.Set(ZDOVars.s_items, entry.After); target.Set(JournalRevision, entry.Revision); target.Set(IdentityKey, entry.Identity); target.Set(ReceiptKey, entry.Id + ":" + entry.Digest); target.SetOwner(ZNet.GetUID()); journalEntries.Add(entry.Id, entry); dirtyChests[entry.Target] = entry;
    }
    if (dirtyChests.Count != 0) Debug.Log("Runebound replayed " + journalEntries.Count + " durable transfer(s) before peers connected.");
  }
  static void Archive(Redo entry) {
    // The .done receipt is written, or an existing one must match, before the .redo file is
    // deleted, so repeating Archive after a crash gives the same result.
    var done = entry.File + ".done";
    if (!File.Exists(done)) PublishDurably(done, entry.Receipt);
    else if (!File.ReadAllBytes(done).SequenceEqual(entry.Receipt)) throw new InvalidDataException("Conflicting receipt for transfer " + entry.Id);
    File.Delete(entry.File + ".redo");
  }

  // PrepareSave captures an immutable checkpoint. EndSave archives only that set:
  // a later in-memory transfer still needs its journal after a write failure.
  static void CaptureJournalCheckpoint() {
    // Runs under saveLock during PrepareSave. A dirty chest that lacks its journaled revision,
    // binding or bytes would put an unrecorded state on disk, so this stops the world.
    if (!journalSession || !ReferenceEquals(journalSession, ZNet.instance)) return;
    foreach (var pair in dirtyChests) {
      var target = ZDOMan.instance.GetZDO(pair.Key); var entry = pair.Value;
      if (target != null && target.GetLong(JournalRevision) == entry.Revision && target.GetString(RuneEndpoint.ConnectionKey) == entry.Binding
        && (target.GetByteArray(ZDOVars.s_items) ?? Array.Empty<byte>()).SequenceEqual(entry.After)) continue;
      throw StopJournal("A pinned chest differs from its committed transfer " + entry.Id);
    }
    // The journal ids and candidate anchors captured here describe exactly what this save writes.
    capturedEntries = journalEntries.Keys.ToArray(); snapshotAnchors = [];
    foreach (var id in candidates) { var zdo = ZDOMan.instance.GetZDO(id); if (zdo != null && DedicatedSnapshot.IsSupportedChest(zdo.GetPrefab())) snapshotAnchors[id] = ReadAnchor(zdo); }
  }
  static void EndJournalCheckpoint(bool ok) {
    // Only a successful write promotes the captured set. After a failure, records for later
    // transfers stay in the journal.
    if (ok && capturedEntries != null) {
      persisted.UnionWith(capturedEntries); persistedAnchors = snapshotAnchors;
    }
    capturedEntries = null; snapshotAnchors = null;
  }
  static void DrainCheckpoint() {
    // The lock is held only to copy shared state. Archiving and file work run outside it on the
    // main thread.
    string[] persistedNow;
    lock (saveLock) {
      // The confirmed anchors replace the baseline, duplicates are recomputed, and destroyed
      // chests leave the candidate set.
      if (persistedAnchors != null) { anchors.Clear(); duplicateAnchors.Clear(); HashSet<string> seen = new(); foreach (var pair in persistedAnchors) { anchors.Add(pair.Key, pair.Value); if (!seen.Add(pair.Value.Binding)) duplicateAnchors.Add(pair.Value.Binding); } candidates.RemoveWhere(id => ZDOMan.instance.GetZDO(id) == null); persistedAnchors = null; }
      if (persisted.Count == 0) return; persistedNow = persisted.ToArray();
    }
    foreach (var id in persistedNow) {
      // A chest stays dirty if a newer entry replaced the archived one. Ownership is returned only
      // when the newest entry for the chest is archived.
      if (journalEntries.TryGetValue(id, out var entry)) { Archive(entry); journalEntries.Remove(id); if (dirtyChests.TryGetValue(entry.Target, out var dirty) && ReferenceEquals(dirty, entry)) { dirtyChests.Remove(entry.Target); ReturnJournalOwner(entry.Target); } }
      lock (saveLock) persisted.Remove(id);
    }
  }
  static void ReturnJournalOwner(ZDOID target) {
    // Ownership is returned only once the chest has no dirty entry and no waiting queue.
    if (dirtyChests.ContainsKey(target) || Waiting.ContainsKey(target) || !journalOwners.TryGetValue(target, out var holder)) return;
    journalOwners.Remove(target); RestoreOwner(holder);
  }
  /// <summary>
  /// Used synchronously by NativeBarrier and asynchronously by ServiceArrangement. It keeps the
  /// autosave schedule and drains whatever the save has already confirmed.
  /// </summary>
  static void SaveJournalWorld(bool synchronous) {
    var old = AutoSaveTimer(Game.instance);
    try { ZNet.instance.Save(synchronous, false, false); } finally { AutoSaveTimer(Game.instance) = old; }
    DrainCheckpoint();
  }
  /// <summary>
  /// Marks the journal unavailable so new batches and arrangements are ignored, sets ZNet's static
  /// load-error field, logs and requests quit. The returned exception lets callers throw it at the
  /// point of failure.
  /// </summary>
  static Exception StopJournal(string reason) { journalUnavailable = true; AccessTools.Field(typeof(ZNet), "m_loadError").SetValue(null, true); Debug.LogError("Runebound stopped the world to preserve its storage transactions: " + reason); Application.Quit(1); return new InvalidDataException(reason); }
  /// <summary>
  /// Does nothing once the journal is stopped or the session has changed.
  /// </summary>
  static void ServiceJournal() { if (journalUnavailable || !journalSession || !ReferenceEquals(journalSession, ZNet.instance)) return; DrainCheckpoint(); }
  static bool NativeBarrier(ZDO? chest) {
    // Returning true lets the native action proceed. An arranged chest is always blocked. A
    // journal-held chest is released only if a synchronous save confirms its entry.
    if (chest == null) return true;
    if (ArrangementReserves(chest.m_uid)) return false;
    if (!JournalHolds(chest.m_uid)) return true;
    SaveJournalWorld(true);
    return !JournalHolds(chest.m_uid);
  }
  /// <summary>
  /// A chest is held while it has an unarchived journal entry, or while a journal owner is recorded
  /// and transfers are still queued on it.
  /// </summary>
  internal static bool JournalHolds(ZDOID id) => journalSession && ReferenceEquals(journalSession, ZNet.instance)
    && (dirtyChests.ContainsKey(id) || journalOwners.ContainsKey(id) && Waiting.ContainsKey(id));

  static void PublishDurably(string path, byte[] bytes) {
    // The temporary file is flushed first. On Windows the rename uses MoveFileEx with
    // MoveWriteThrough and no replace flag, so an existing target makes the publish throw.
    // Elsewhere the rename is followed by a directory fsync.
    var temporary = path + ".tmp";
    using (var file = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) {
      file.Write(bytes, 0, bytes.Length); file.Flush(true);
    }
    if (Path.DirectorySeparatorChar == '\\') {
      if (!MoveFileEx(temporary, path, MoveWriteThrough)) throw new IOException("Unable to publish the transfer record: " + Marshal.GetLastWin32Error());
    } else { File.Move(temporary, path); SyncReceiptDirectory(path); }
  }
  // On Unix, fsync the directory so the rename itself is durable.
  static void SyncReceiptDirectory(string path) {
    // This is a no-op on Windows. Elsewhere the directory is opened read-only and fsynced, and the
    // handle is always closed, even when fsync fails.
    if (Path.DirectorySeparatorChar == '\\') return;
    const int ReadOnly = 0;
    var directory = open(Path.GetDirectoryName(path)!, ReadOnly);
    try {
      if (directory < 0 || fsync(directory) != 0) throw new IOException("Unable to synchronize the transfer directory: " + Marshal.GetLastWin32Error());
    } finally { if (directory >= 0) close(directory); }
  }
  const uint MoveWriteThrough = 8;
  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  static extern bool MoveFileEx(string existing, string name, uint flags);
  [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
  [DllImport("libc", SetLastError = true)] static extern int fsync(int fd);
  [DllImport("libc", SetLastError = true)] static extern int close(int fd);

  sealed class Operation {
    /// <summary>
    /// Prepared means a receipt record was written. Applied means the chest ZDO carries the change.
    /// Token, OriginalOwner, Deadline and RetryLease are set only on the head of a queue or on an
    /// arrangement lease.
    /// </summary>
    internal string Id = "", Digest = "", Marker = "", File = "", Token = "", Subject = "", ObjectIdentity = "";
    internal long Sender, OriginalOwner, Character;
    internal ZNetPeer? Peer;
    internal ZDOID Desk, Target;
    internal int Kind, Tier, X, Y, Amount;
    internal byte[] Item = Array.Empty<byte>();
    internal Action<ZPackage> Respond = _ => { };
    internal float Deadline, RetryLease;
    internal bool Prepared, Applied;
  }
  // Native pickup/interact GUIs read world state directly, so a stale Prefix is not
  // enough. If a journal becomes due during those GUI frames, make it durable now.
  [HarmonyPatch] static class NativeChestFence {
    /// <summary>
    /// Each of these Container methods is skipped while NativeBarrier refuses the chest.
    /// </summary>
    static IEnumerable<System.Reflection.MethodBase> TargetMethods() => new[] { nameof(Container.OnDestroyed), nameof(Container.Save), nameof(Container.RPC_RequestOpen), nameof(Container.RPC_RequestTakeAll) }
      .Select(n => AccessTools.Method(typeof(Container), n));
    static bool Prefix(Container __instance) => NativeBarrier(__instance.GetComponent<ZNetView>()?.GetZDO());
  }

  [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO))] static class NativeDestroyFence {
    /// <summary>
    /// Destroying a chest is blocked while an arrangement reserves it, and while the journal holds
    /// it unless a synchronous save releases it.
    /// </summary>
    static bool Prefix(ZDOMan __instance, ZDOID __0) => !ArrangementReserves(__0) && (!JournalHolds(__0) || NativeBarrier(__instance.GetZDO(__0)));
  }

  [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))] static class ReplicatedChest {
    /// <summary>
    /// Chests that arrive through network data become candidates, so the next checkpoint records
    /// their anchors.
    /// </summary>
    static void Postfix(ZDO __instance) { if (journalSession && ReferenceEquals(journalSession, ZNet.instance) && DedicatedSnapshot.IsSupportedChest(__instance.GetPrefab()) && __instance.GetString(RuneEndpoint.ConnectionKey).Length != 0) candidates.Add(__instance.m_uid); }
  }

  // Incoming ZDO data never overwrites a chest whose inventory the server holds.
  [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")] static class PinnedNetworkData {
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator) {
      // The patch finds the ReadPackage call and the last ReadZDOID before it. It throws unless
      // that ZDOID is stored to a local and argument 2 is loaded just before the read.
      var code = instructions.ToList(); var call = code.FindIndex(i => i.operand is System.Reflection.MethodInfo method && method.Name == "ReadPackage"); var id = code.FindLastIndex(call, i => i.Calls(AccessTools.Method(typeof(ZPackage), nameof(ZPackage.ReadZDOID))));
      if (id <= 0 || !code[id + 1].IsStloc() || !code[id - 1].IsLdarg(2)) throw new InvalidOperationException("Unsupported Valheim ZDO update framing.");
      // The label goes on the load of argument 2 that starts the ZDOID read. ReadPackage has
      // already consumed that object's bytes, so branching there skips applying the update to a
      // held chest.
      var skip = generator.DefineLabel(); code[id - 1].labels.Add(skip);
      // The insertion comes after ReadPackage, which leaves the earlier ZDOID index and its label
      // valid.
      code.InsertRange(call + 1, new[] { new CodeInstruction(OpCodes.Ldloc, code[id + 1].operand), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MutationServer), nameof(HoldsInventory))), new CodeInstruction(OpCodes.Brtrue, skip) }); return code;
    }
  }
  [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwner))] static class PinnedJournalOwner {
    /// <summary>
    /// While a chest is held, ownership can change only to the server itself.
    /// </summary>
    static bool Prefix(ZDO __instance, long __0) => !HoldsInventory(__instance.m_uid) || __0 == ZNet.GetUID();
  }
}

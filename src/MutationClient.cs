/*
 * Queues storage transfers (deposits, withdrawals, sorts and upgrades) as intents kept in the
 * local player's custom data, sends them to the server in batches, and applies the server's
 * answers to the backpack. Deposit, Withdraw, Collect, SortChests and Upgrade all go through
 * Begin, which removes payment items from the backpack at once and stores the intent. Tick
 * verifies a character save before each send, then posts the requests by RPC, or to
 * MutationServer.Local on a host. Receive puts answers into a shared map that Settle consumes: it
 * delivers withdrawn items or returns denied payments, then saves again. Every entry point runs
 * Sync first, and granted intents stay in a confirmed list so views and available counts stay
 * right until a storage snapshot shows them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RuneStorage
{
    internal static class MutationClient
    {
        /// <summary>
        /// Limit caps the pending queue and the entries Receive accepts in one answer;
        /// MaxBatchBytes caps one send, counting a 4-byte count plus 4 bytes and the request bytes
        /// for each intent.
        /// </summary>
        private const int Limit = 32, MaxBatchBytes = 512 * 1024;
        /// <summary>
        /// Marks a record that holds a counted batch of intents; a record without it is read as one
        /// intent and flagged Legacy.
        /// </summary>
        private const string BatchPrefix = "B1:";
        /// <summary>
        /// pending holds intents not yet answered or still delivering; confirmed holds granted,
        /// fully delivered intents that the current browse snapshot does not yet include.
        /// </summary>
        private static readonly List<Intent> pending = new List<Intent>(), confirmed = new List<Intent>();
        /// <summary>
        /// Answers keyed by intent id, where result 0 is denied and 1 is granted; Receive fills it
        /// and Tick clears it after Settle.
        /// </summary>
        private static readonly Dictionary<string, (int Result, string Message)> replies = new Dictionary<string, (int, string)>();
        /// <summary>
        /// Reads the profile's serialized player data so SaveCharacter can compare the active
        /// profile with one reloaded from disk.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerProfile, byte[]> CharacterData = AccessTools.FieldRefAccess<PlayerProfile, byte[]>("m_playerData");
        /// <summary>
        /// Called after Settle rewrites the backpack's item list directly during a rollback.
        /// </summary>
        private static readonly Action<Inventory, bool, bool> InventoryChanged = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed"));
        /// <summary>
        /// x = -1 means no chosen slot; every slot check tests destination.x &gt;= 0.
        /// </summary>
        private static readonly Vector2i AnySlot = new Vector2i(-1, -1);
        /// <summary>
        /// The browse session that confirmed and confirmedBeforeRead belong to; Sync clears both
        /// when the session changes.
        /// </summary>
        private static BrowseSession displaySession;
        private static readonly HashSet<string> confirmedBeforeRead = new HashSet<string>();
        /// <summary>
        /// The player, key and record Sync last loaded or Store last wrote; savedRecord is the
        /// record last known to be on disk.
        /// </summary>
        private static Player trackedPlayer;
        private static string profileKey, cachedRecord, savedRecord;
        /// <summary>
        /// sendAt throttles sends; collectAt is the next time Tick retries deliveries that are
        /// still waiting for backpack space.
        /// </summary>
        private static float sendAt, collectAt;
        private static bool saving, saved;
        /// <summary>
        /// Limits the logging of result 2 answers to one warning every 15 seconds.
        /// </summary>
        private static float nextWarning;
        /// <summary>
        /// Incremented on every change to the queues, so readers can compare it to tell whether
        /// anything moved.
        /// </summary>
        internal static int Revision { get; private set; }

        /// <summary>
        /// True only while SaveCharacter's own save call is running.
        /// </summary>
        internal static bool SavingCharacter => saving;

        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save))]
        private static class ObserveSave
        {
            /// <summary>
            /// Records the save result only during SaveCharacter and only for the active profile,
            /// so other saves don't set saved.
            /// </summary>
            private static void Postfix(PlayerProfile __instance, bool __result)
            {
                if (saving && __instance == Game.instance.GetPlayerProfile()) { saved = __result; }
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class Replies
        {
            /// <summary>
            /// Registers the reply handler on clients only, and only on the connection to the
            /// server peer.
            /// </summary>
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (__instance.IsServer() || !peer.m_server) { return; }
                peer.m_rpc.Register<ZPackage>("Runebound_Mutated", (rpc, response) =>
                {
                    // Accepts answers only from the current server RPC and only up to 32 KB;
                    // larger packages are dropped unread.
                    if (rpc == __instance.GetServerRPC() && response.Size() <= 32 * 1024) { Receive(response); }
                });
            }
        }
        /// <summary>
        /// One queued request. Request is the exact byte payload sent to the server, and the Id,
        /// Desk, Target, Kind, Source, Quantity and Item fields are parsed from it.
        /// </summary>
        private sealed class Intent
        {
            internal byte[] Request;
            internal int Kind, Quantity;
            internal bool DeliverRemaining, Granted, Legacy;
            internal float RetryAt;
            internal Vector2i Source;
            internal ItemDrop.ItemData Preview;
            internal string Id;
            internal byte[] Item;
            internal Vector2i Destination;
            internal ZDOID Desk, Target;
            internal List<(byte[] Item, int Quantity)> Payment = new List<(byte[], int)>();
            /// <summary>
            /// Persists only the request, destination, flags and payment; Load rebuilds the rest
            /// from Request. RetryAt is not saved, so a reloaded intent starts at 0 and is sent
            /// again on the next Tick.
            /// </summary>
            internal string Save()
            {
                var package = new ZPackage();
                package.Write(Request); package.Write(Destination.x); package.Write(Destination.y); package.Write(DeliverRemaining);
                package.Write(Payment.Count);
                foreach (var (item, quantity) in Payment) { package.Write(item); package.Write(quantity); }
                package.Write(Granted); package.Write(Legacy);
                return package.GetBase64();
            }
            internal static Intent Load(string value)
            {
                var pack = new ZPackage(value);
                var intent = new Intent { Request = pack.ReadByteArray(), Destination = new Vector2i(pack.ReadInt(), pack.ReadInt()) };
                intent.DeliverRemaining = pack.ReadBool();
                var payment = pack.ReadInt();
                for (var i = 0; i < payment; i++) { intent.Payment.Add((pack.ReadByteArray(), pack.ReadInt())); }
                // Granted and Legacy are read only when bytes remain, so a shorter record still
                // loads with both false.
                if (pack.GetPos() < pack.Size()) { intent.Granted = pack.ReadBool(); }
                if (pack.GetPos() < pack.Size()) { intent.Legacy = pack.ReadBool(); }
                var package = new ZPackage(intent.Request);
                intent.Id = package.ReadString(); intent.Desk = package.ReadZDOID(); intent.Target = package.ReadZDOID();
                // Follows Begin's layout: id, desk, target, kind, tier (skipped), source x and y,
                // quantity, item bytes.
                intent.Kind = package.ReadInt(); package.ReadInt(); intent.Source = new Vector2i(package.ReadInt(), package.ReadInt());
                intent.Quantity = package.ReadInt(); intent.Item = package.ReadByteArray();
                // Sorts and upgrades carry no item bytes and keep a null Preview; PendingFor skips
                // them for that reason.
                if (intent.Item.Length != 0) { intent.Preview = Decode(intent.Item); }
                return intent;
            }
        }

        private static void Tell(string text) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text); }

        /// <summary>
        /// Succeeds only when the save reports success and a profile reloaded from the same file
        /// has byte-identical player data. Any exception gives false, and the finally block always
        /// clears saving.
        /// </summary>
        private static bool SaveCharacter()
        {
            saved = false; saving = true;
            try
            {
                Game.instance.SavePlayerProfile(false, false);
                if (!saved) { return false; }
                var active = Game.instance.GetPlayerProfile();
                var loaded = new PlayerProfile(active.GetFilename(), active.m_fileSource);
                return loaded.Load() &&
                       CharacterData(active).SequenceEqual(CharacterData(loaded));
            }
            catch (Exception error)
            {
                UnityEngine.Debug.LogWarning("Runebound Storage character save failed: " + error.Message);
                return false;
            }
            finally { saving = false; }
        }

        /// <summary>
        /// Scoped per world and per server ledger, so a queue from another world or ledger is never
        /// loaded here.
        /// </summary>
        private static string Key =>
            $"Runebound.Pending.{ZNet.instance.GetWorldUID()}.{MutationServer.LedgerId}";
        private static Inventory Pack => Player.m_localPlayer.GetInventory();

        /// <summary>
        /// Returns false until a player, ZNet and a ledger id exist. If the player, key and stored
        /// record all match what was last loaded, it returns at once; otherwise it discards replies
        /// and confirmed state and rebuilds pending from the record. Example: "B1:" followed by a
        /// package with count 2 loads two intents, while an unprefixed record loads one intent
        /// marked Legacy.
        /// </summary>
        private static bool Sync()
        {
            var player = Player.m_localPlayer;
            if (!player || !ZNet.instance || string.IsNullOrEmpty(MutationServer.LedgerId)) { return false; }
            var browse = LecternPlugin.Instance.Browse;
            // A new browse session invalidates the confirmed list, because those entries were
            // matched against the old session's snapshot.
            if (displaySession != browse)
            {
                confirmed.Clear(); confirmedBeforeRead.Clear(); displaySession = browse; SortStatus = null; Revision++;
            }
            var key = Key;
            player.m_customData.TryGetValue(key, out var record);
            // Record comparison is by string, so any outside change to the stored text forces a
            // reload.
            if (trackedPlayer == player && profileKey == key && record == cachedRecord) { return true; }
            trackedPlayer = player; profileKey = key; cachedRecord = record; savedRecord = null; pending.Clear(); replies.Clear();
            confirmed.Clear(); confirmedBeforeRead.Clear();
            sendAt = collectAt = 0;
            if (record != null)
            {
                if (record.StartsWith(BatchPrefix, StringComparison.Ordinal))
                {
                    var batch = new ZPackage(record.Substring(BatchPrefix.Length));
                    var count = batch.ReadInt();
                    for (var i = 0; i < count; i++) { pending.Add(Intent.Load(batch.ReadString())); }
                }
                else { var legacy = Intent.Load(record); legacy.Legacy = true; pending.Add(legacy); }
            }
            Revision++; return true;
        }
        internal static bool Busy => Sync() && pending.Count > 0;

        /// <summary>
        /// An empty queue removes the key rather than storing an empty batch.
        /// </summary>
        private static void Store()
        {
            if (pending.Count == 0) { trackedPlayer.m_customData.Remove(profileKey); cachedRecord = null; }
            else
            {
                var batch = new ZPackage();
                batch.Write(pending.Count);
                foreach (var intent in pending) { batch.Write(intent.Save()); }
                cachedRecord = BatchPrefix + batch.GetBase64();
                trackedPlayer.m_customData[profileKey] = cachedRecord;
            }
            Revision++;
        }

        /// <summary>
        /// Loads the bytes into a 1x1 inventory and returns the item at 0,0, or null if none
        /// loaded.
        /// </summary>
        private static ItemDrop.ItemData Decode(byte[] bytes)
        {
            var inv = new Inventory("Runekeeper item", null, 1, 1);
            inv.Load(new ZPackage(bytes)); return inv.GetItemAt(0, 0);
        }

        /// <summary>
        /// Yields the chest and id of every pending or confirmed intent on this desk except
        /// upgrades (kind 3).
        /// </summary>
        internal static IEnumerable<(ZDOID Chest, string Id)> SnapshotOperations(ZDOID desk)
        {
            if (!Sync()) { yield break; }
            foreach (var intent in pending.Concat(confirmed))
            {
                if (intent.Desk == desk && intent.Kind != 3) { yield return (intent.Target, intent.Id); }
            }
        }

        /// <summary>
        /// Clears the set before anything else, so ids from an earlier read never carry over, even
        /// when Sync fails or the session differs.
        /// </summary>
        internal static void SnapshotStarted(BrowseSession browse)
        {
            confirmedBeforeRead.Clear();
            if (!Sync() || displaySession != browse) { return; }
            foreach (var intent in confirmed) { confirmedBeforeRead.Add(intent.Id); }
        }

        /// <summary>
        /// Drops confirmed intents for this desk and chest, or for every chest when target is
        /// ZDOID.None. An intent goes if it was confirmed before the read began, if the snapshot
        /// lists its id, or if its chest is no longer among the loaded inventories.
        /// </summary>
        internal static void SnapshotReceived(BrowseSession browse, ZDOID target)
        {
            if (!Sync()) { return; }
            confirmed.RemoveAll(i => i.Desk == browse.DeskId &&
                (target == ZDOID.None || i.Target == target) &&
                (confirmedBeforeRead.Contains(i.Id) || browse.IncludesOperation(i.Target, i.Id) ||
                !browse.Inventories.Any(inv => browse.TrySource(inv, out var source) && source == i.Target)));
            Revision++;
        }

        /// <summary>
        /// Builds display rows for this desk's transfers, skipping upgrades and itemless intents. A
        /// row appears when it changes storage, has items still coming to the backpack, or is an
        /// unanswered transfer on a loaded chest.
        /// </summary>
        internal static IReadOnlyList<PendingMoveView> PendingFor(BrowseSession browse)
        {
            var views = new List<PendingMoveView>();
            if (browse == null || !Sync()) { return views; }
            var loaded = new HashSet<ZDOID>();
            foreach (var inv in browse.Inventories) { if (browse.TrySource(inv, out var target)) { loaded.Add(target); } }
            foreach (var intent in pending.Concat(confirmed))
            {
                if (intent.Desk != browse.DeskId || intent.Preview == null || intent.Kind == 3) { continue; }
                var granted = confirmed.Contains(intent);
                int storageDelta = 0;
                // Storage changes only for non-legacy intents that are unanswered or granted, not
                // yet in the snapshot, and on a loaded chest: +Quantity for deposits, -Quantity
                // for withdrawals.
                if (!intent.Legacy && (!intent.DeliverRemaining || intent.Granted) &&
                    !browse.IncludesOperation(intent.Target, intent.Id) && loaded.Contains(intent.Target))
                { storageDelta = intent.Quantity * (intent.Kind == 2 ? -1 : 1); }
                // Incoming counts only withdrawals not yet confirmed. While delivering, it is what
                // remains in Payment: a 20-item withdrawal with 15 left undelivered shows 15.
                var incoming = granted || intent.Kind != 2 ? 0 : intent.DeliverRemaining
                    ? intent.Payment.Sum(x => x.Quantity) : intent.Quantity;
                if (storageDelta != 0 || incoming != 0 || (!granted && !intent.DeliverRemaining && loaded.Contains(intent.Target)))
                { views.Add(new PendingMoveView { Item = intent.Preview, Target = intent.Target, Destination = intent.Destination, Source = intent.Source, Incoming = incoming, StorageDelta = storageDelta }); }
            }
            return views;
        }

        /// <summary>
        /// Returns this stack's count minus pending or confirmed withdrawals reserved from the same
        /// slot and prefab, and minus deposits the snapshot already counts but that are still
        /// pending.
        /// </summary>
        internal static int Available(BrowseSession browse, ZDOID chest, ItemDrop.ItemData item)
        {
            if (!Sync()) { return 0; }
            var reserved = pending.Concat(confirmed).Where(i => i.Target == chest && i.Kind == 2 && i.Source == item.m_gridPos &&
                i.Preview?.m_dropPrefab == item.m_dropPrefab && (!i.DeliverRemaining || i.Granted) &&
                !browse.IncludesOperation(chest, i.Id)).Sum(i => i.Quantity);
            // Deposits the snapshot already includes are in the stack counts, so they must not be
            // offered for withdrawal.
            var placed = pending.Where(i => i.Target == chest && i.Kind == 1 && !i.DeliverRemaining &&
                i.Preview?.m_dropPrefab == item.m_dropPrefab && browse.IncludesOperation(chest, i.Id) &&
                (item.m_shared.m_maxStackSize == 1 || StorageTransfer.Matches(i.Preview, item))).Sum(i => i.Quantity);
            if (placed > 0)
            {
                var inventory = browse.Inventories.FirstOrDefault(inv => inv.ContainsItem(item));
                if (inventory != null)
                {
                    // Matching stacks before this item in the chest's list absorb placed units
                    // first. Example: 30 placed and an earlier matching stack of 20 leave 10, so a
                    // 50-stack with 5 reserved yields 50 - 5 - 10 = 35.
                    foreach (var stack in inventory.GetAllItems())
                    {
                        if (stack == item) { break; }
                        if (stack.m_dropPrefab == item.m_dropPrefab && (item.m_shared.m_maxStackSize == 1 ||
                            StorageTransfer.Matches(stack, item))) { placed = Math.Max(0, placed - stack.m_stack); }
                    }
                }
            }
            return Math.Max(0, item.m_stack - reserved - placed);
        }

        private static bool StartAllowed()
        {
            if (!Sync()) { Tell("Waiting for the server transaction ledger."); return false; }
            // Refuses when the pending queue is full or pending plus confirmed reaches the
            // transport's tracking limit.
            if (pending.Count >= Limit || pending.Count + confirmed.Count >= BrowseTransport.MaxTracked)
            { Tell("Finishing the current batch of transfers."); return false; }
            return true;
        }

        /// <summary>
        /// Returns how many of item still fit in the chest after replaying queued deposits that the
        /// snapshot doesn't include: free slots times max stack, plus room left in matching stacks.
        /// </summary>
        private static int ChestSpace(BrowseSession browse, ZDOID chest, Inventory inventory, ItemDrop.ItemData item)
        {
            var queued = pending.Concat(confirmed).Where(i => i.Target == chest && i.Kind == 1 &&
                (!i.DeliverRemaining || i.Granted) && !browse.IncludesOperation(chest, i.Id)).ToArray();
            var stacks = inventory.GetAllItems();
            long slots = inventory.GetWidth() * inventory.GetHeight();
            if (queued.Length > 0)
            {
                // Clones the stacks so the replay never changes the real chest items.
                stacks = stacks.Select(stack => stack.Clone()).ToList();
                foreach (var intent in queued)
                {
                    // All unsaved deposits consume capacity in submission order.
                    var quantity = intent.Quantity;
                    foreach (var stack in stacks.Where(stack => StorageTransfer.Matches(stack, intent.Preview)))
                    {
                        var add = Math.Min(quantity, stack.GetSpaceLeftInStack());
                        stack.m_stack += add;
                        quantity -= add;
                        if (quantity == 0) { break; }
                    }
                    // A remainder with no free slot is dropped from the replay. Example: 4 slots,
                    // 2 used, max 20, a matching stack of 15 and a queued 10 fill to 20 and add a
                    // 5, so 1 free slot gives 20 + 15 = 35.
                    if (quantity > 0 && stacks.Count < slots)
                    {
                        var stack = intent.Preview.Clone();
                        stack.m_stack = quantity;
                        stacks.Add(stack);
                    }
                }
            }
            return (int)(((slots - stacks.Count) * item.m_shared.m_maxStackSize) +
                stacks.Where(i => StorageTransfer.Matches(i, item)).Sum(i => i.GetSpaceLeftInStack()));
        }

        /// <summary>
        /// Splits the deposit across chests, trying first those that already hold a matching stack
        /// with room; each chest gets its own intent sized by ChestSpace. Returns true if any part
        /// was queued.
        /// </summary>
        internal static bool Deposit(RuneLectern desk, BrowseSession browse, ItemDrop.ItemData item, int quantity)
        {
            if (!StartAllowed() || !Pack.ContainsItem(item) || quantity <= 0 || quantity > item.m_stack) { return false; }
            if (item.m_equipped) { Tell("Unequip this item before depositing it."); return false; }
            var remaining = quantity;
            foreach (var inventory in browse.Inventories.OrderByDescending(inv => inv.GetAllItems()
                .Any(i => StorageTransfer.Matches(i, item) && i.GetSpaceLeftInStack() > 0)))
            {
                if (!browse.TrySource(inventory, out var target)) { continue; }
                var amount = Math.Min(remaining, ChestSpace(browse, target, inventory, item));
                if (amount <= 0) { continue; }
                // A refused Begin (queue full or item too large) ends the split; parts already
                // queued stay queued.
                if (!Begin(desk, target, 1, browse.Tier, AnySlot, amount, item, AnySlot, new List<(ItemDrop.ItemData, int)> { (item, amount) })) { break; }
                remaining -= amount; if (remaining == 0) { break; }
            }
            if (remaining == quantity) { Tell("No connected storage space available."); }
            return remaining != quantity;
        }

        /// <summary>
        /// Queues withdrawals from one chest stack into backpack slots and reports how many units
        /// were queued in moved.
        /// </summary>
        private static bool WithdrawFrom(RuneLectern desk, BrowseSession browse, ZDOID chest, ItemDrop.ItemData item,
            int requested, Vector2i destination, out int moved)
        {
            moved = 0;
            var remaining = Math.Min(requested, Available(browse, chest, item));
            // With a chosen destination only that slot is tried; otherwise every slot row by row,
            // occupied slots first, since false sorts before true.
            foreach (var position in destination.x >= 0 ? new[] { destination } : Enumerable.Range(0, Pack.GetHeight())
                .SelectMany(y => Enumerable.Range(0, Pack.GetWidth()).Select(x => new { x, y }))
                .Select(a => new { a, pos = new Vector2i(a.x, a.y) })
                .OrderBy(a => Pack.GetItemAt(a.pos.x, a.pos.y) == null)
                .Select(a => a.pos))
            {
                if (remaining <= 0) { break; }
                var existing = Pack.GetItemAt(position.x, position.y);
                if (existing != null && !StorageTransfer.Matches(existing, item)) { continue; }
                var space = item.m_shared.m_maxStackSize - (existing?.m_stack ?? 0);
                // Combine only with withdrawals that were reserved for this exact slot.
                foreach (var intent in pending.Where(i => i.Kind == 2 && i.Destination == position))
                { if (!StorageTransfer.Matches(intent.Preview, item)) { space = 0; break; } space -= intent.Quantity; }
                var amount = Math.Min(remaining, space);
                if (amount <= 0) { continue; }
                if (!Begin(desk, chest, 2, browse.Tier, item.m_gridPos, amount, item, position, new List<(ItemDrop.ItemData, int)>())) { break; }
                remaining -= amount; moved += amount;
            }
            return moved > 0;
        }

        internal static bool Withdraw(RuneLectern desk, ZDOID chest, ItemDrop.ItemData item, int quantity, Vector2i destination)
        {
            var browse = LecternPlugin.Instance.Browse;
            if (!StartAllowed() || browse == null) { return false; }
            if (WithdrawFrom(desk, browse, chest, item, quantity, destination, out _)) { return true; }
            Tell("No available items or backpack space."); return false;
        }

        /// <summary>
        /// Withdraws from every stack of the representative's prefab that passes the filter, across
        /// all loaded chests, taking the representative stack first, until quantity is reached or
        /// the queue is full.
        /// </summary>
        internal static void Collect(RuneLectern desk, BrowseSession browse, ItemDrop.ItemData representative,
            int quantity, Func<ItemDrop.ItemData, bool> filter)
        {
            if (!StartAllowed()) { return; }
            var remaining = quantity;
            foreach (var (inventory, item) in browse.Inventories.SelectMany(inv => inv.GetAllItems().Select(i => (inv, i))).Where(v =>
                (v.i.m_dropPrefab == representative.m_dropPrefab && filter(v.i)))
                .OrderByDescending(v => ReferenceEquals(v.i, representative)))
            {
                if (!browse.TrySource(inventory, out var target)) { continue; }
                WithdrawFrom(desk, browse, target, item, remaining, AnySlot, out var moved);
                remaining -= moved; if (remaining == 0) { break; }
                if (pending.Count >= Limit) { break; }
            }
            if (quantity == remaining) { Tell("No available items or backpack space."); }
        }

        /// <summary>The text of the sort in flight or of its answer; null when there is none.</summary>
        internal static string SortStatus { get; private set; }

        internal static void SortChests(RuneLectern desk)
        {
            // A sort targets the lectern itself with no item, amount or slot.
            if (StartAllowed() && Begin(desk, desk.ObjectId, MutationServer.SortKind, 0, AnySlot, 0, null, AnySlot,
                new List<(ItemDrop.ItemData Item, int Quantity)>())) { SortStatus = "Sorting chests..."; }
        }

        internal static void Upgrade(RuneLectern desk, BrowseSession browse)
        {
            // Upgrades need an empty queue and a tier from 1 to 3. UpgradeCosts is indexed by tier
            // minus one.
            if (!StartAllowed() || pending.Count != 0 || browse.Tier < 1 || browse.Tier >= RuneLectern.MaxTier) { return; }
            var payment = new List<(ItemDrop.ItemData Item, int Quantity)>();
            // Takes from unequipped backpack stacks matching each required prefab name until the
            // amount is met; a shortfall returns before Begin, so nothing is removed.
            foreach (var requirement in RuneLectern.UpgradeCosts[browse.Tier - 1])
            {
                var remaining = requirement.Amount;
                foreach (var item in Pack.GetAllItems().Where(i => !i.m_equipped && i.m_dropPrefab && Utils.GetPrefabName(i.m_dropPrefab) == requirement.Prefab))
                {
                    var amount = Math.Min(remaining, item.m_stack);
                    payment.Add((item, amount));
                    remaining -= amount;
                    if (remaining == 0) { break; }
                }
                if (remaining > 0) { Tell("Missing upgrade materials."); return; }
            }
            // Begin removes the payment from the backpack at once; if the server denies the
            // upgrade, Settle delivers the same payment back.
            Begin(desk, desk.ObjectId, 3, browse.Tier, AnySlot, 0, null, AnySlot, payment);
        }

        private static bool Begin(RuneLectern desk, ZDOID target, int kind, int tier, Vector2i source,
            int quantity, ItemDrop.ItemData item, Vector2i destination, List<(ItemDrop.ItemData Item, int Quantity)> payment)
        {
            // Checks the limits again because Deposit and Collect call Begin repeatedly within a
            // single StartAllowed check.
            if (pending.Count >= Limit || pending.Count + confirmed.Count >= BrowseTransport.MaxTracked) { return false; }
            var bytes = item == null ? Array.Empty<byte>() : MutationServer.Encode(item);
            if (bytes.Length > MutationServer.MaxItemBytes) { Tell("This item's saved data is too large to transfer."); return false; }
            // A new GUID in "N" form gives each intent a unique id for matching answers and
            // snapshot operations.
            var id = Guid.NewGuid().ToString("N");
            var package = new ZPackage();
            package.Write(id); package.Write(desk.ObjectId); package.Write(target); package.Write(kind);
            package.Write(tier); package.Write(source.x); package.Write(source.y); package.Write(quantity); package.Write(bytes);
            var request = package.GetArray();
            var intent = new Intent
            {
                Request = request, Desk = desk.ObjectId, Target = target, Id = id, Kind = kind,
                Quantity = quantity, Destination = destination, Source = source, Item = bytes,
                Preview = item?.Clone()
            };
            // Each payment entry is encoded before RemoveItem runs, so the stored copy keeps the
            // item's data as it was.
            foreach (var (entry, stored) in payment)
            { intent.Payment.Add((MutationServer.Encode(entry), stored)); }
            foreach (var (entry, stored) in payment) { Pack.RemoveItem(entry, stored); }
            pending.Add(intent);
            // Store puts the intent into custom data in the same step that removes the payment, so
            // the record and the backpack stay in step.
            Store();
            return true;
        }

        /// <summary>
        /// Runs only with a living, non-teleporting local player, a loaded game and network, and a
        /// non-empty queue; it skips on a host whose server is not open.
        /// </summary>
        internal static void Tick()
        {
            if (!Game.instance || !ZNet.instance || !ZNetScene.instance || !Player.m_localPlayer ||
                Player.m_localPlayer.IsDead() || Player.m_localPlayer.IsTeleporting() ||
                (!ZNet.IsOpenServer() && ZNet.instance.IsServer()) || !Sync() || pending.Count == 0) { return; }
            var now = Time.unscaledTime;
            // Settles when answers have arrived, and every 2 seconds while any delivery is still
            // waiting.
            if (replies.Count > 0 || (now >= collectAt && pending.Any(i => i.DeliverRemaining)))
            { collectAt = now + 2f; Settle(replies); replies.Clear(); }
            if (now < sendAt || !pending.Any(i => !i.DeliverRemaining && now >= i.RetryAt)) { return; }
            // Starts at 4 for the count. Each request adds 4 bytes plus its length, so two
            // 100-byte requests make 212. The loop stops at the first request that would not fit,
            // keeping queue order.
            var batch = new List<Intent>(); var size = 4;
            foreach (var intent in pending)
            {
                if (intent.DeliverRemaining || now < intent.RetryAt) { continue; }
                var added = 4 + intent.Request.Length;
                if (size + added > MaxBatchBytes) { break; }
                size += added; batch.Add(intent);
            }
            // If the record changed since the last verified save, the character must save first so
            // the removed payments and queued intents are on disk before the server acts; on
            // failure it retries in 2 seconds.
            if (savedRecord != cachedRecord && !SaveCharacter()) { sendAt = now + 2f; Tell("Waiting for a successful character save."); return; }
            savedRecord = cachedRecord;
            var package = new ZPackage(); package.Write(batch.Count);
            // Unanswered requests go out again after 3 seconds. A non-zero RetryAt also marks the
            // intent as sent, which Receive requires.
            foreach (var intent in batch) { package.Write(intent.Request); intent.RetryAt = now + 3f; }
            sendAt = now + 0.1f;
            if (ZNet.instance.IsServer()) { MutationServer.Local(package, Receive); }
            else { ZNet.instance.GetServerRPC()?.Invoke("Runebound_Mutate", package); }
        }

        /// <summary>
        /// Builds a one-row inventory with one slot per payment entry. It returns null if any entry
        /// fails to decode or its quantity is outside 1 to max stack, and Settle then leaves that
        /// intent untouched.
        /// </summary>
        private static Inventory DeliveryInventory(IEnumerable<(byte[] Item, int Quantity)> entries)
        {
            var values = entries.ToArray();
            var delivery = new Inventory("Runekeeper delivery", null, Math.Max(1, values.Length), 1);
            foreach (var entry in values)
            {
                var holder = new Inventory("Runekeeper item", null, 1, 1);
                holder.Load(new ZPackage(entry.Item));
                var item = holder.GetItemAt(0, 0);
                if (item == null || entry.Quantity <= 0 || entry.Quantity > item.m_shared.m_maxStackSize) { return null; }
                item.m_stack = entry.Quantity;
                item.m_gridPos = new Vector2i(delivery.GetAllItems().Count, 0);
                delivery.GetAllItems().Add(item);
            }
            return delivery;
        }

        private static bool Deliver(Inventory source, Inventory target, Vector2i destination)
        {
            // Keep each original result together and in its drag-selected slot.
            foreach (var item in source.GetAllItems().ToArray())
            {
                // The whole stack goes to the chosen slot if that slot is inside the backpack and
                // is empty or holds a matching stack with room for all of it; otherwise
                // StorageTransfer.Move places it.
                if (destination.x >= 0 && destination.x < target.GetWidth() && destination.y >= 0 && destination.y < target.GetHeight() &&
                    (target.GetItemAt(destination.x, destination.y) == null || (StorageTransfer.Matches(target.GetItemAt(destination.x, destination.y), item) &&
                    target.GetItemAt(destination.x, destination.y).GetSpaceLeftInStack() >= item.m_stack)))
                { target.MoveItemToThis(source, item, item.m_stack, destination.x, destination.y); continue; }
                StorageTransfer.Move(source, item, new[] { target }, item.m_stack);
            }
            // True only when every item left the delivery inventory.
            return source.GetAllItems().Count == 0;
        }

        private static void Receive(ZPackage response)
        {
            if (!Player.m_localPlayer || Player.m_localPlayer.IsDead() || Player.m_localPlayer.IsTeleporting() || !Sync()) { return; }
            var count = response.ReadInt();
            // Drops the whole answer if its count is not between 1 and Limit.
            if (count <= 0 || count > Limit) { return; }
            for (var i = 0; i < count; i++)
            {
                var id = response.ReadString(); var result = response.ReadInt(); var message = response.ReadString();
                // Only intents that were sent and are not already delivering take an answer, so a
                // repeated answer after settling is ignored.
                if (!pending.Any(p => p.Id == id && p.RetryAt > 0 && !p.DeliverRemaining)) { continue; }
                if (result == 0 || result == 1) { replies[id] = (result, message); }
                else if (result == 2 && Time.unscaledTime >= nextWarning)
                {
                    nextWarning = Time.unscaledTime + 15f;
                    UnityEngine.Debug.LogWarning($"Runebound Storage transaction {id}: {message}");
                }
            }
        }

        /// <summary>
        /// Applies answers and retries waiting deliveries. A denied intent keeps its payment, which
        /// goes back to the backpack. A granted withdrawal's payment becomes the withdrawn item,
        /// and other granted kinds deliver nothing. An intent leaves pending once nothing remains
        /// to deliver.
        /// </summary>
        private static void Settle(Dictionary<string, (int Result, string Message)> results)
        {
            var changed = false; List<Intent> settled = new List<Intent>(); var errors = new HashSet<string>();
            var previousRecord = cachedRecord;
            // Stores item references with their stack counts so a failed save can restore the
            // backpack exactly.
            var packSnapshot = Pack.GetAllItems().Select(i => (Item: i, i.m_stack)).ToArray();
                foreach (var intent in pending.ToArray())
                {
                    if (!intent.DeliverRemaining)
                    {
                        if (!results.TryGetValue(intent.Id, out var reply)) { continue; }
                        intent.Granted = reply.Result == 1; settled.Add(intent);
                        if (intent.Kind == MutationServer.SortKind) { SortStatus = reply.Message.Length > 0 ? reply.Message : null; }
                        if (!intent.Granted && reply.Message.Length > 0) { errors.Add(reply.Message); }
                        intent.DeliverRemaining = true;
                        if (intent.Granted)
                        {
                            intent.Payment.Clear();
                            if (intent.Kind == 2) { intent.Payment.Add((intent.Item, intent.Quantity)); }
                        }
                        changed = true;
                    }
                    if (intent.Payment.Count > 0)
                    {
                        var delivery = DeliveryInventory(intent.Payment);
                        if (delivery == null) { continue; }
                        var expected = intent.Payment.Sum(x => x.Quantity);
                        // Keep pending results until the backpack can hold them.
                        if (!Deliver(delivery, Pack, intent.Destination))
                        {
                            var remaining = delivery.GetAllItems().Select(i => (MutationServer.Encode(i), i.m_stack)).ToList();
                            // If nothing moved (for example 20 expected and 20 remaining), the
                            // intent stays as it was; a partial move such as 8 remaining replaces
                            // the payment with those 8.
                            if (remaining.Sum(x => x.Item2) >= expected) { continue; }
                            intent.Payment = remaining; changed = true; continue;
                        }
                    }
                    pending.Remove(intent); changed = true;
                }
                // Nothing changed, so no save is needed.
                if (!changed) { return; }
            Store();
            if (!SaveCharacter())
            {
                // On a failed save, restores the backpack and the previous record, then clears
                // trackedPlayer so Sync reloads pending from that record and drops the in-memory
                // changes.
                var live = Pack.GetAllItems(); live.Clear();
                foreach (var item in packSnapshot) { item.Item.m_stack = item.m_stack; live.Add(item.Item); }
                InventoryChanged(Pack, true, false);
                trackedPlayer.m_customData[profileKey] = previousRecord; trackedPlayer = null; Sync();
                sendAt = Time.unscaledTime + 2f; Tell("Waiting for a successful character save."); return;
            }
            savedRecord = cachedRecord;
            var browse = LecternPlugin.Instance.Browse;
            // After a verified save, granted intents on the current desk that finished delivering
            // and that the snapshot lacks become confirmed; legacy intents and upgrades never do.
            foreach (var intent in settled.Where(i => i.Desk == browse?.DeskId && i.Granted && !i.Legacy && i.Kind != 3 &&
                !pending.Contains(i) && !browse.IncludesOperation(i.Target, i.Id))) { confirmed.Add(intent); }
            // Each affected chest on the current desk is reported once to the browse session.
            foreach (var target in settled.Where(i => i.Desk == browse?.DeskId).Select(i => i.Target).Distinct())
            { browse.TransferConfirmed(browse.DeskId, target); }
            foreach (var error in errors) { Tell(error); }
            if (pending.Any(i => i.DeliverRemaining)) { Tell("Free backpack space to collect your Runekeeper delivery."); }
        }

    }
}

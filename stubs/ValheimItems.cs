// Stand-in for Valheim's items and building pieces: ItemDrop.ItemData with its shared data,
// Inventory with the game's stacking and grid rules and its byte format, ObjectDB, pieces, piece
// tables, WearNTear, Container and the ward (PrivateArea).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface IPlaced { void OnPlaced(); }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>
    /// Each drop is also recorded in the static Dropped list, which the game's ItemDrop does not
    /// keep.
    /// </summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = item.m_dropPrefab ? Instantiate(item.m_dropPrefab, position, rotation) : new GameObject("item");
        go.transform.position = position;
        var drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        Dropped.Add(drop);
        return drop;
    }
    /// <summary>Every item dropped to the ground in this session.</summary>
    public static readonly List<ItemDrop> Dropped = new List<ItemDrop>();

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs,
            Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish,
            TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_food, m_foodStamina, m_foodEitr, m_foodRegen;
            public Sprite[] m_icons = { new Sprite() };
            public PieceTable m_buildPieces;
            public SharedData Clone() => (SharedData)MemberwiseClone();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public float m_durability = 100f;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
        public Sprite GetIcon() => m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Torch;
        public bool IsEquipable() => IsWeapon() || m_shared.m_itemType is ItemType.Shield or ItemType.Helmet or ItemType.Chest
            or ItemType.Legs or ItemType.Shoulder or ItemType.Utility or ItemType.Tool or ItemType.Ammo or ItemType.Trinket;
        /// <summary>
        /// The quality is not taken into account here, while the game adds extra durability for
        /// each quality level above one.
        /// </summary>
        public float GetMaxDurability() => m_shared.m_maxDurability;
        public float GetDurabilityPercentage() => GetMaxDurability() <= 0f ? 1f : Mathf.Clamp01(m_durability / GetMaxDurability());
        public int GetSpaceLeftInStack() => m_shared.m_maxStackSize - m_stack;
        /// <summary>
        /// stackOverride is ignored and the text is a short plain string: the description, then
        /// lines for quality above 1 and the crafter name. The game builds a fuller localized
        /// tooltip with stats.
        /// </summary>
        public string GetTooltip(int stackOverride = -1) =>
            m_shared.m_description + (m_quality > 1 ? "\nQuality: " + m_quality : "") + (m_crafterName.Length > 0 ? "\nCrafted by: " + m_crafterName : "");
    }
}

/// <summary>A grid of item stacks. Items stack onto stacks of the same name, quality and world level.</summary>
public class Inventory
{
    private const int Version = 110;
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public int CountItems(string name, int quality = -1) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    private static bool Stacks(ItemDrop.ItemData into, ItemDrop.ItemData item) =>
        into.m_shared.m_name == item.m_shared.m_name && into.m_worldLevel == item.m_worldLevel &&
        (into.m_shared.m_maxQuality <= 1 || into.m_quality == item.m_quality);

    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        var room = GetEmptySlots() * item.m_shared.m_maxStackSize;
        if (item.m_shared.m_maxStackSize > 1)
            room += m_inventory.Where(i => Stacks(i, item)).Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));
        return room >= stack;
    }

    /// <summary>Adds the whole stack, topping up matching stacks first, or nothing.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        var left = item.m_stack;
        if (item.m_shared.m_maxStackSize > 1)
            foreach (var stack in m_inventory.Where(i => Stacks(i, item)).ToList())
            {
                var moved = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
                if (moved <= 0) continue;
                stack.m_stack += moved; left -= moved;
                if (left == 0) break;
            }
        while (left > 0)
        {
            var copy = item.Clone();
            copy.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            copy.m_gridPos = FindEmptySlot();
            copy.m_equipped = false;
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>Puts up to amount of item in slot x,y; the source's stack is reduced by what went in.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0) return false;
        var at = GetItemAt(x, y);
        bool all;
        if (at != null)
        {
            if (at == item || !Stacks(at, item)) return false;
            var moved = Math.Min(at.m_shared.m_maxStackSize - at.m_stack, amount);
            if (moved <= 0) return false;
            at.m_stack += moved; item.m_stack -= moved;
            all = moved == amount;
        }
        else
        {
            var copy = item.Clone();
            copy.m_stack = amount; copy.m_gridPos = new Vector2i(x, y); copy.m_equipped = false;
            m_inventory.Add(copy);
            item.m_stack -= amount;
            all = true;
        }
        Changed();
        return all;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            if (amount <= 0) break;
            var taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken; amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    /// <summary>Moves amount of item from another inventory to slot x,y, swapping when the slot holds something else.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!fromInventory.ContainsItem(item) || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Math.Min(amount, item.m_stack);
        var at = GetItemAt(x, y);
        if (at != null && !Stacks(at, item) && amount == item.m_stack)
        {
            var from = item.m_gridPos;
            fromInventory.m_inventory.Remove(item); m_inventory.Remove(at);
            at.m_gridPos = from; item.m_gridPos = new Vector2i(x, y);
            fromInventory.m_inventory.Add(at); m_inventory.Add(item);
            fromInventory.Changed(); Changed();
            return true;
        }
        var before = item.m_stack;
        AddItem(item, amount, x, y);
        if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        if (item.m_stack != before) fromInventory.Changed();
        return item.m_stack != before;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.GetAllItems().ToList())
            if (AddItem(item)) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
    }

    /// <summary>Raises m_onChanged, which the container's owner also saves from, when asked to save or notify.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Changed(bool save = true, bool notify = true)
    {
        if (save || notify) m_onChanged?.Invoke();
    }

    /// <summary>Version, count, then each item by prefab name; custom data in key order so equal items give equal bytes.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack); pkg.Write(item.m_durability); pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped); pkg.Write(item.m_quality); pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID); pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData.OrderBy(p => p.Key, StringComparer.Ordinal)) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
            pkg.Write(item.m_worldLevel); pkg.Write(item.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg)
    {
        var version = pkg.ReadInt();
        // Any version other than the one Save writes throws here, while the game's loader also
        // reads older inventory versions.
        if (version != Version) throw new InvalidOperationException("Unknown inventory version " + version);
        m_inventory.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            var prefabName = pkg.ReadString();
            var stack = pkg.ReadInt(); var durability = pkg.ReadSingle(); var pos = pkg.ReadVector2i();
            var equipped = pkg.ReadBool(); var quality = pkg.ReadInt(); var variant = pkg.ReadInt();
            var crafterID = pkg.ReadLong(); var crafterName = pkg.ReadString();
            var custom = new Dictionary<string, string>();
            for (int entries = pkg.ReadInt(); entries > 0; entries--) custom[pkg.ReadString()] = pkg.ReadString();
            var worldLevel = pkg.ReadInt(); var pickedUp = pkg.ReadBool();
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (!prefab) continue;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = stack; item.m_durability = durability; item.m_gridPos = pos;
            item.m_equipped = equipped; item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID;
            item.m_crafterName = crafterName; item.m_customData = custom; item.m_worldLevel = worldLevel; item.m_pickedUp = pickedUp;
            m_inventory.Add(item);
        }
        Changed(false);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public void AddItem(GameObject prefab) { m_items.Add(prefab); if (prefab.TryGetComponent(out ItemDrop drop)) drop.m_itemData.m_dropPrefab = prefab; }
    public GameObject GetItemPrefab(string name) => m_items.LastOrDefault(p => p && p.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.LastOrDefault(p => p && p.name.GetStableHashCode() == hash);
}

public class Localization
{
    public static readonly Localization instance = new Localization();
    /// <summary>
    /// Only strips leading '$' characters rather than looking the token up in a translation table,
    /// so "$msg_inuse" becomes "msg_inuse"; null gives "".
    /// </summary>
    public string Localize(string text) => text == null ? "" : text.TrimStart('$');
}

public class CraftingStation : MonoBehaviour { public string m_name = ""; }

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, All = 100 }
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public CraftingStation m_craftingStation;

    public void SetCreator(long uid)
    {
        var view = GetComponent<ZNetView>();
        if (view && view.IsOwner()) view.GetZDO().Set(ZDOVars.s_creator, uid);
    }
    public long GetCreator()
    {
        var view = GetComponent<ZNetView>();
        return view && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    private readonly HashSet<Piece> m_enabledPieces = new HashSet<Piece>();
    private readonly HashSet<Piece> m_availablePieces = new HashSet<Piece>();
    private readonly List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>> { new List<Piece>() };

    /// <summary>Lists the pieces the player knows and has the station for.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_enabledPieces.Clear(); m_availablePieces.Clear();
        foreach (var list in m_availablePiecesByCategory) list.Clear();
        foreach (var piece in m_pieces.Select(p => p.GetComponent<Piece>()).Where(p => p))
        {
            m_enabledPieces.Add(piece);
            if (!noPlacementCost && !knownRecipies.Contains(piece.m_name)) continue;
            m_availablePieces.Add(piece);
            m_availablePiecesByCategory[0].Add(piece);
        }
    }
    public List<Piece> GetAvailablePieces() => m_availablePiecesByCategory[0];
    public bool IsAvailable(Piece piece) => m_availablePieces.Contains(piece);
}

public class HitData { }

public class WearNTear : MonoBehaviour
{
    public bool m_supports = true;
    public Action m_onDestroyed;
    public bool Highlighted { get; private set; }

    public void Highlight() => Highlighted = true;
    public bool Remove(bool blockDrop = false) { Destroy(null, blockDrop); return true; }

    /// <summary>Breaks the piece: its handlers run, the resources drop unless blocked, and the object goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        var view = GetComponent<ZNetView>();
        if (view && !view.IsOwner()) return;
        m_onDestroyed?.Invoke();
        if (!blockDrop && TryGetComponent(out Piece piece))
            foreach (var resource in piece.m_resources.Where(r => r.m_recover && r.m_resItem))
                ItemDrop.DropItem(resource.m_resItem.m_itemData, resource.m_amount, transform.position, Quaternion.identity);
        if (view) view.Destroy(); else UnityEngine.Object.Destroy(gameObject);
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse, m_loading;
    private uint m_lastRevision = uint.MaxValue;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (TryGetComponent(out WearNTear wear)) wear.m_onDestroyed += OnDestroyed;
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenResponse);
        m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
        Load();
    }

    private void Update() { if (m_nview && m_nview.IsValid()) Load(); }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        if (!CheckAccess(player.GetPlayerID())) { character.Message(MessageHud.MessageType.Center, "$msg_cantopen"); return true; }
        m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        return true;
    }

    public bool TakeAll(Humanoid character)
    {
        if (m_inUse || !(character is Player player)) return false;
        m_nview.InvokeRPC("RequestTakeAll", player.GetPlayerID());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID)
    {
        var granted = !m_inUse && CheckAccess(playerID);
        if (granted) m_nview.ClaimOwnership();
        m_nview.InvokeRPC(uid, "OpenRespons", granted);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (granted) InventoryGui.instance.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        if (m_inUse || !CheckAccess(playerID) || !Player.m_localPlayer) return;
        m_nview.ClaimOwnership();
        Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
    }

    private bool CheckAccess(long playerID) =>
        m_privacy == PrivacySetting.Public || GetComponent<Piece>()?.GetCreator() == playerID;

    private void OnContainerChanged() { if (!m_loading && m_nview && m_nview.IsOwner()) Save(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        var package = new ZPackage();
        m_inventory.Save(package);
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, package.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    /// <summary>Reads the inventory again when the ZDO changed since the last read or write.</summary>
    private bool Load()
    {
        var zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        var bytes = zdo.GetByteArray(ZDOVars.s_items);
        m_loading = true;
        try
        {
            if (bytes == null) m_inventory.RemoveAll();
            else m_inventory.Load(new ZPackage(bytes));
        }
        finally { m_loading = false; }
        return true;
    }

    /// <summary>The chest breaks: its items drop to the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        foreach (var item in m_inventory.GetAllItems()) ItemDrop.DropItem(item, item.m_stack, transform.position, Quaternion.identity);
        m_inventory.GetAllItems().Clear();
    }
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview && m_nview.GetZDO() != null) m_allAreas.Add(this); }
    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview.GetZDO().GetBool(ZDOVars.s_enabled);
    public void SetEnabled(bool enabled) => m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);
    public bool IsPermitted(long playerID)
    {
        var zdo = m_nview.GetZDO();
        if (zdo.GetLong(ZDOVars.s_creator) == playerID) return true;
        for (int i = 0, count = zdo.GetInt(ZDOVars.s_permitted); i < count; i++)
            if (zdo.GetLong("pu_id" + i) == playerID) return true;
        return false;
    }
    public void AddPermitted(long playerID)
    {
        var zdo = m_nview.GetZDO();
        var count = zdo.GetInt(ZDOVars.s_permitted);
        zdo.Set("pu_id" + count, playerID);
        zdo.Set(ZDOVars.s_permitted, count + 1);
    }

    /// <summary>False when an enabled ward covering the point does not permit the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        var player = Player.m_localPlayer;
        if (!player) return true;
        return !m_allAreas.Any(area => area && area.IsEnabled() && !area.IsPermitted(player.GetPlayerID()) &&
            Utils.DistanceXZ(area.transform.position, point) < area.m_radius + radius);
    }
}

public class Location : MonoBehaviour
{
    public static readonly List<(Vector3 Center, float Radius)> NoBuildAreas = new List<(Vector3, float)>();
    public static bool IsInsideNoBuildLocation(Vector3 point) => NoBuildAreas.Any(a => Utils.DistanceXZ(a.Center, point) < a.Radius);
}

public class Heightmap : MonoBehaviour { }

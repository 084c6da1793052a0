// Stand-in for Valheim's player, profile and game types (assembly_valheim): only the members the
// mod calls, with the placement, requirement and profile save/load work they do in the game.
// Aiming is not simulated: the host sets the point and normal the player looks at.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public bool m_dead, m_teleporting;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer) MessageHud.instance?.ShowMessage(type, msg);
    }
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensiveSupport, MissingStation }
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_noPlacementCost;
    /// <summary>Where the player's crosshair rests; the host sets it in place of a camera ray.</summary>
    public Vector3 m_lookPoint, m_lookNormal = Vector3.up;
    private bool m_autoRun;
    private long m_playerID;
    private ZNetView m_nview;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id)
    {
        m_playerID = id;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_playerID, id);
    }
    public bool InPlaceMode() => m_placementGhost != null;

    private void AddKnownPiece(Piece piece) => m_knownRecipes.Add(piece.m_name);
    private void UpdateKnownRecipesList() { }
    public void UpdateAvailablePiecesList()
    {
        foreach (var table in ObjectDB.instance.m_items.Select(i => i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces).Where(t => t))
            table.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.IsKnown) return m_knownRecipes.Contains(piece.m_name);
        return m_noPlacementCost || piece.m_resources.All(r =>
            m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    }

    /// <summary>Shows a ghost of the piece, as choosing it from the Hammer does.</summary>
    public void SetupPlacementGhost(Piece piece)
    {
        if (m_placementGhost) Destroy(m_placementGhost);
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = piece ? Instantiate(piece.gameObject) : null; }
        finally { ZNetView.m_forceDisableInit = false; }
        if (m_placementGhost) m_placementGhost.name = piece.gameObject.name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        // This stub always returns true and uses the host-set look point and normal, leaving
        // heightmap and water surface null; in the game the method casts a ray from the camera and
        // returns false when nothing buildable is hit.
        point = m_lookPoint; normal = m_lookNormal; heightmap = null; waterSurface = null;
        var hit = LookHit();
        piece = hit ? hit.GetComponentInParent<Piece>() : null;
        return true;
    }

    /// <summary>The solid collider at the aimed point nearest its centre, the ghost left out.</summary>
    public Collider LookHit()
    {
        var look = m_lookPoint;
        return FindObjectsOfType<Collider>().Where(c => c.enabled && !c.isTrigger &&
                (!m_placementGhost || !c.transform.IsChildOf(m_placementGhost.transform)) &&
                (c.ClosestPoint(look) - look).sqrMagnitude < 0.0001f)
            .OrderBy(c => (c.bounds.center - look).sqrMagnitude).FirstOrDefault();
    }

    /// <summary>Moves the ghost to the aimed point and judges whether the piece may stand there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!m_placementGhost) return;
        if (!PieceRayTest(out var point, out var normal, out var piece, out _, out _, false))
        {
            m_placementStatus = PlacementStatus.Invalid;
            SetPlacementGhostValid(false);
            return;
        }
        m_placementGhost.transform.position = point;
        m_placementStatus = PlacementStatus.Valid;
        if (Location.IsInsideNoBuildLocation(m_placementGhost.transform.position)) m_placementStatus = PlacementStatus.NoBuildZone;
        else if (!PrivateArea.CheckAccess(m_placementGhost.transform.position)) m_placementStatus = PlacementStatus.PrivateZone;
        var wnt = piece ? piece.GetComponent<WearNTear>() : null;
        if (wnt && !wnt.m_supports && m_placementStatus == PlacementStatus.Valid) m_placementStatus = PlacementStatus.Invalid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    /// <summary>
    /// Does nothing in this stub; in the game it highlights the ghost to show whether the current
    /// placement is valid.
    /// </summary>
    private void SetPlacementGhostValid(bool valid) { }

    /// <summary>Places the ghost's piece where the ghost stands and pays its cost.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (!m_placementGhost || m_placementStatus != PlacementStatus.Valid) { Message(MessageHud.MessageType.Center, "$msg_invalidplacement"); return false; }
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return false; }
        if (!PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true)) return false;
        if (!m_noPlacementCost)
            foreach (var requirement in piece.m_resources)
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        var placed = Instantiate(piece.gameObject, pos, rot);
        placed.GetComponent<Piece>().SetCreator(GetPlayerID());
        foreach (var listener in placed.GetComponentsInChildren<MonoBehaviour>().OfType<IPlaced>()) listener.OnPlaced();
        return true;
    }

    /// <summary>The character data a profile keeps: inventory and custom data.</summary>
    internal void Save(ZPackage pkg)
    {
        m_inventory.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }
    internal void Load(ZPackage pkg)
    {
        m_inventory.Load(pkg);
        m_customData.Clear();
        for (int i = 0, count = pkg.ReadInt(); i < count; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
    }

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
}

public class PlayerController : MonoBehaviour
{
    private Player m_character;
    private void Awake() { m_character = GetComponent<Player>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput(bool look) => m_character && !m_character.IsDead();
}

/// <summary>A character file on disk: the player's id and the saved character data.</summary>
public class PlayerProfile
{
    public FileHelpers.FileSource m_fileSource;
    private readonly string m_filename;
    private long m_playerID;
    private byte[] m_playerData = Array.Empty<byte>();

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
    {
        m_filename = filename ?? "character"; m_fileSource = fileSource;
        m_playerID = Utils.NewUID();
    }
    public string GetFilename() => m_filename;
    public long GetPlayerID() => m_playerID;
    private string Path => System.IO.Path.Combine(Utils.GetSaveDataPath(m_fileSource), "characters", m_filename + ".fch");

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage(); player.Save(pkg); m_playerData = pkg.GetArray();
    }
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID);
        if (m_playerData.Length > 0) player.Load(new ZPackage(m_playerData));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Save()
    {
        try
        {
            var pkg = new ZPackage();
            pkg.Write(m_playerID); pkg.Write(m_playerData);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            File.WriteAllBytes(Path, pkg.GetArray());
            return true;
        }
        catch (IOException) { return false; }
    }
    public bool Load()
    {
        if (!File.Exists(Path)) return false;
        var pkg = new ZPackage(File.ReadAllBytes(Path));
        m_playerID = pkg.ReadLong(); m_playerData = pkg.ReadByteArray();
        return true;
    }
}

/// <summary>The running game: the active profile, the local player and the autosave timer.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    private PlayerProfile m_playerProfile = new PlayerProfile();
    private float m_saveTimer;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void SetPlayerProfile(PlayerProfile profile) => m_playerProfile = profile;

    /// <summary>Spawns the local player from the "Player" prefab and loads the profile into it.</summary>
    public Player SpawnPlayer(Vector3 position)
    {
        var player = Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        m_playerProfile.LoadPlayerData(player);
        return player;
    }

    public void SavePlayerProfile(bool setLogoutPoint, bool destroy)
    {
        if (Player.m_localPlayer) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        // Both arguments are ignored here; in the game, setLogoutPoint also records where the
        // player logged out in the profile.
        m_playerProfile.Save();
    }
}

using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using RuneStorage;
using UnityEngine;

/// <summary>Starts the stand-in game and loads the plugin as BepInEx and Jotunn do.</summary>
internal static class Host
{
    internal static LecternPlugin Load(bool server = true, bool open = false, string world = null, bool dedicated = false)
    {
        GameHost.Create(server, dedicated, open, world ?? "Test" + System.Guid.NewGuid().ToString("N"));
        // Each test is a fresh game process for the mod, so earlier patches are removed first.
        new Harmony("taldetra.valheim.runelectern").UnpatchAll("taldetra.valheim.runelectern");
        // The Epic Loot stand-in loads first: the plugin declares no dependency on it, and the rarity
        // bridge looks the add-on up once, when its type first initialises.
        Chainloader.Load<EpicLoot.EpicLoot>();
        var plugin = Chainloader.Load<LecternPlugin>();
        PrefabManager.RaiseVanillaPrefabsAvailable();
        return plugin;
    }

    /// <summary>A world where Eikthyr is defeated, with the local player standing at the origin.</summary>
    internal static Player Enter(bool server = true, bool open = false, string world = null, bool dedicated = false)
    {
        Load(server, open, world, dedicated);
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        return GameHost.Enter(Vector3.zero);
    }

    /// <summary>A world with a Runekeeper built beside the player, who pays no building costs.</summary>
    internal static RuneLectern Lectern(bool open = false, string world = null)
    {
        Enter(server: true, open: open, world: world).m_noPlacementCost = true;
        return Build("RuneStorage_Lectern", new Vector3(2, 0, 0)).GetComponent<RuneLectern>();
    }

    /// <summary>Builds a piece as a player does with the Hammer: aim, ghost, place. Null when refused.</summary>
    internal static GameObject Build(string prefab, Vector3 aim, Vector3? normal = null)
    {
        var player = Player.m_localPlayer;
        var before = Object.FindObjectsOfType<Piece>();
        var placed = player.TryPlacePiece(Ghost(prefab, aim, normal));
        player.SetupPlacementGhost(null);
        FrameLoop.Step();
        return placed ? System.Array.Find(Object.FindObjectsOfType<Piece>(), p => System.Array.IndexOf(before, p) < 0)?.gameObject : null;
    }

    /// <summary>Chooses a piece from the Hammer and aims its ghost at a point.</summary>
    internal static Piece Ghost(string prefab, Vector3 aim, Vector3? normal = null)
    {
        var player = Player.m_localPlayer;
        var piece = ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();
        player.m_lookPoint = aim;
        player.m_lookNormal = normal ?? Vector3.up;
        player.SetupPlacementGhost(piece);
        player.UpdatePlacementGhost(false);
        return piece;
    }

    /// <summary>A tier-1 crystal built on the front face of a chest.</summary>
    internal static GameObject Crystal(GameObject chest, int tier = 1) =>
        Build("RuneStorage_Crystal" + tier, chest.transform.position + new Vector3(0, .4f, .4f), Vector3.forward);

    /// <summary>A remote client joined to this server, its character standing at a point.</summary>
    internal static (ZRpc Client, ZDO Character, ZRpc ServerEnd) Peer(Vector3 at, long uid = 777)
    {
        var (serverEnd, client) = ZRpc.Pair();
        var character = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
        character.SetOwner(uid);
        character.Set(ZDOVars.s_playerID, 4242L);
        ZNet.instance.Connect(serverEnd, false, uid).m_characterID = character.m_uid;
        return (client, character, serverEnd);
    }

    /// <summary>Sends one deposit request from a remote client, in a batch of one as MutationClient frames it; itemLength, when given, is declared in place of the item's true length.</summary>
    internal static void Deposit(ZRpc client, ZDOID desk, ZDOID chest, int amount, byte[] item, int? itemLength = null)
    {
        var request = new ZPackage();
        request.Write(System.Guid.NewGuid().ToString("N"));
        request.Write(desk);
        request.Write(chest);
        foreach (var value in new[] { 1, 1, -1, -1, amount }) request.Write(value);
        request.Write(itemLength ?? item.Length);
        foreach (var part in item) request.Write(part);
        var batch = new ZPackage();
        batch.Write(1);
        batch.Write(request.GetArray());
        client.Invoke(MutationServer.Request, batch);
    }

    internal static ItemDrop.ItemData Item(string prefab, int stack)
    {
        var item = ZNetScene.instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        return item;
    }
}

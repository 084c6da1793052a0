// Stand-in for the game's own start (the main scene Valheim loads): the session, the scene
// singletons, the HUD and inventory screen, a small vanilla prefab set and the local player.
// The example and the tests call it where Valheim would run; it holds none of the mod's work.
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public static class GameHost
{
    private static Transform prefabs;

    /// <summary>Builds the scene and the vanilla prefabs, as the game does before mods add theirs.</summary>
    public static void Create(bool server = true, bool dedicated = false, bool open = false, string world = "RuneWorld")
    {
        FrameLoop.Reset();
        Directory.CreateDirectory(Utils.SaveDataPath);
        new GameObject("ZNet").AddComponent<ZNet>().Setup(server, dedicated, open, new World(world, Utils.NewUID()));
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<Game>();
        var gui = new GameObject("GUI", typeof(RectTransform));
        gui.AddComponent<Canvas>();
        ((RectTransform)gui.transform).sizeDelta = new Vector2(1920, 1080);
        foreach (var part in new[] { typeof(Hud), typeof(MessageHud), typeof(Minimap), typeof(InventoryGui) })
        {
            var child = new GameObject(part.Name, typeof(RectTransform));
            child.transform.SetParent(gui.transform, false);
            ((RectTransform)child.transform).sizeDelta = new Vector2(1920, 1080);
            child.AddComponent(part);
        }
        var root = new GameObject("VanillaPrefabs");
        root.SetActive(false);
        prefabs = root.transform;
        foreach (var (name, stack) in new[] { ("Wood", 50), ("Stone", 50), ("Resin", 50), ("LinenThread", 50), ("Bronze", 30),
            ("Iron", 30), ("BlackMetal", 30), ("Grausten", 50), ("ShardBonemass_TW", 10), ("ShardYagluth_TW", 10), ("ShardQueen_TW", 10) })
            Item(name, stack);
        var hammer = Item("Hammer", 1);
        hammer.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
        var table = Prefab("_HammerPieceTable", false).AddComponent<PieceTable>();
        hammer.m_itemData.m_shared.m_buildPieces = table;
        foreach (var (name, title, width, height) in new[] { ("piece_chest_wood", "Chest", 5, 2), ("piece_chest", "Reinforced chest", 6, 4),
            ("piece_chest_blackmetal", "Black metal chest", 8, 4), ("piece_chest_grausten", "Grausten chest", 7, 3) })
        {
            var chest = Piece(name, title, table);
            chest.GetComponent<WearNTear>().m_supports = false;
            var container = chest.AddComponent<Container>();
            container.m_name = title; container.m_width = width; container.m_height = height;
        }
        Piece("guard_stone", "Ward", table).AddComponent<PrivateArea>();
        Piece("piece_workbench", "Workbench", table).AddComponent<CraftingStation>().m_name = "$piece_workbench";
        // The cartography table here is only a mesh renderer, without the map table behaviour the
        // game's own piece carries.
        Piece("piece_table", "Cartography table", table).AddComponent<MeshRenderer>();
        var player = Prefab("Player", true);
        player.AddComponent<Player>();
        player.AddComponent<PlayerController>();
    }

    /// <summary>Loads the saved world, spawns its objects and the local player, as entering a world does.</summary>
    public static Player Enter(Vector3 position)
    {
        ZNet.instance.LoadWorld();
        ZNetScene.instance.CreateObjects();
        var player = Game.instance.SpawnPlayer(position);
        FrameLoop.Step();
        return player;
    }

    private static GameObject Prefab(string name, bool networked)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(prefabs, false);
        if (networked) prefab.AddComponent<ZNetView>();
        ZNetScene.instance.AddPrefab(prefab);
        return prefab;
    }

    private static ItemDrop Item(string name, int maxStack)
    {
        var prefab = Prefab(name, false);
        var drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        prefab.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Item"));
        ObjectDB.instance.AddItem(prefab);
        return drop;
    }

    private static GameObject Piece(string name, string title, PieceTable table)
    {
        var prefab = Prefab(name, true);
        prefab.GetComponent<ZNetView>().m_persistent = true;
        prefab.AddComponent<Piece>().m_name = title;
        prefab.AddComponent<WearNTear>();
        var collider = prefab.AddComponent<BoxCollider>();
        collider.center = new Vector3(0, .4f, 0);
        collider.size = new Vector3(1.2f, .8f, .8f);
        table.m_pieces.Add(prefab);
        return prefab;
    }
}

using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using RuneStorage;
using UnityEngine;

/// <summary>Starts the stand-in game and loads the plugin as BepInEx and Jotunn do.</summary>
internal static class Host
{
    internal static LecternPlugin Load(bool server = true, bool open = false)
    {
        GameHost.Create(server, false, open);
        // Each test is a fresh game process for the mod, so earlier patches are removed first.
        new Harmony("taldetra.valheim.runelectern").UnpatchAll("taldetra.valheim.runelectern");
        var plugin = Chainloader.Load<LecternPlugin>();
        PrefabManager.RaiseVanillaPrefabsAvailable();
        return plugin;
    }

    /// <summary>A world where Eikthyr is defeated, with the local player standing at the origin.</summary>
    internal static Player Enter(bool server = true, bool open = false)
    {
        Load(server, open);
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        return GameHost.Enter(Vector3.zero);
    }

    internal static GameObject Place(string prefab, Vector3 position) =>
        Place(Player.m_localPlayer, prefab, position);

    /// <summary>Places a piece through the game's placement, returning the new object.</summary>
    internal static GameObject Place(Player player, string prefab, Vector3 position)
    {
        var piece = ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();
        var before = Object.FindObjectsOfType<Piece>();
        player.PlacePiece(piece, position, Quaternion.identity, true);
        FrameLoop.Step();
        return System.Array.Find(Object.FindObjectsOfType<Piece>(), p => System.Array.IndexOf(before, p) < 0 && p.gameObject.name.StartsWith(prefab))?.gameObject;
    }
}

/*
 * Keeps registered build pieces hidden and unbuildable until the world key is set, and binds an
 * optional rarity API through reflection. EikthyrBuildGate strips the pieces from the hammer
 * lists, fails their requirement check and blocks placement with a message while locked. Refresh
 * teaches the pieces and rebuilds the lists when the local player or the key state changes.
 * EpicLootRarity looks up the other plugin's API type once in its static constructor, and every
 * delegate stays null when that plugin isn't loaded.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RuneStorage {
  internal static class EikthyrBuildGate {
    /// <summary>
    /// A set, so registering the same piece twice has no effect.
    /// </summary>
    private static readonly HashSet<Piece> Pieces = new HashSet<Piece>();
    private static readonly Action<Player, Piece> TeachPiece =
        AccessTools.MethodDelegate<Action<Player, Piece>>(
            AccessTools.Method(typeof(Player), "AddKnownPiece"));
    private static readonly Action<Player> RefreshRecipes =
        AccessTools.MethodDelegate<Action<Player>>(
            AccessTools.Method(typeof(Player), "UpdateKnownRecipesList"));
    private static readonly Action<Player> RefreshHammer =
        AccessTools.MethodDelegate<Action<Player>>(
            AccessTools.Method(typeof(Player), nameof(Player.UpdateAvailablePiecesList)));
    internal const string WorldKey = "defeated_eikthyr";
    /// <summary>
    /// State from the last completed Refresh, so the work runs only when the player or the key
    /// changes.
    /// </summary>
    private static Player lastPlayer;
    private static bool lastUnlocked;

    private static bool Unlocked {
      get { return ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(WorldKey); }
    }
    internal static void Register(Piece piece) { Pieces.Add(piece); }
    internal static void Refresh() {
      var player = Player.m_localPlayer;
      bool unlocked = Unlocked;
      // When a player exists but the HUD isn't ready or nothing is registered, the cache is not
      // updated, so the next call tries again.
      if (player && (!Hud.instance || !Hud.instance.m_buildUi || !MessageHud.instance ||
          Pieces.Count == 0)) { return; }
      if (player == lastPlayer && unlocked == lastUnlocked) { return; }
      lastPlayer = player;
      lastUnlocked = unlocked;
      if (!player) { return; }
      // Pieces are taught only when unlocked, and nothing here removes them; while locked, the
      // patches below hide and block them.
      if (unlocked) {
        foreach (var piece in Pieces) { TeachPiece(player, piece); }
        RefreshRecipes(player);
      }
      RefreshHammer(player);
    }

    [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
    private static class FilterHammer {
      private static void Postfix(HashSet<Piece> ___m_enabledPieces,
          HashSet<Piece> ___m_availablePieces, List<List<Piece>> ___m_availablePiecesByCategory) {
        // The Overlaps test skips the work when none of the gated pieces are enabled.
        if (Unlocked || !___m_enabledPieces.Overlaps(Pieces)) { return; }
        ___m_enabledPieces.ExceptWith(Pieces);
        ___m_availablePieces.ExceptWith(Pieces);
        foreach (var category in ___m_availablePiecesByCategory) {
          category.RemoveAll(Pieces.Contains);
        }
      }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
    private static class CheckRequirements {
      private static bool Prefix(Piece piece, ref bool __result) {
        // While locked, gated pieces report unmet requirements and the original check is skipped.
        if (!Pieces.Contains(piece) || Unlocked) { return true; }
        __result = false; return false;
      }
    }

    [HarmonyPatch]
    private static class Placement {
      /// <summary>
      /// The same prefix blocks both placement entry points.
      /// </summary>
      private static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
        yield return AccessTools.Method(typeof(Player), nameof(Player.TryPlacePiece));
        yield return AccessTools.Method(typeof(Player), nameof(Player.PlacePiece));
      }
      private static bool Prefix(Player __instance, Piece piece) {
        if (!Pieces.Contains(piece) || Unlocked) { return true; }
        __instance.Message(MessageHud.MessageType.Center,
            "Defeat Eikthyr in this world to build Runebound Storage pieces.");
        return false;
      }
    }
  }

  internal static class EpicLootRarity {
    private delegate bool RarityLookup(ItemDrop.ItemData item, out int rarity);
    private static readonly Type EpicApi;
    private static readonly RarityLookup Lookup;
    internal static readonly Func<int> RarityCount;
    internal static readonly Func<int, string> RarityName;
    internal static readonly Func<ItemDrop.ItemData, bool> IsCraftingMaterial;
    internal static readonly Action<GameObject, GameObject, ItemDrop.ItemData, bool> ApplyBackground;
    static EpicLootRarity() {
      // With throwOnError true, a loaded plugin that lacks the API type makes this static
      // constructor throw instead of leaving the delegates null.
      EpicApi = Chainloader.PluginInfos.TryGetValue("exampleauthor.mods.epicloot", out var info) ?
          info.Instance.GetType().Assembly.GetType("EpicLoot.API", true) : null;
      Lookup = Bind<RarityLookup>("TryGetRarity");
      RarityCount = Bind<Func<int>>("GetRarityCount");
      RarityName = Bind<Func<int, string>>("GetRarityDisplayNameByIndex");
      IsCraftingMaterial = Bind<Func<ItemDrop.ItemData, bool>>("IsCraftingMaterial");
      ApplyBackground = Bind<Action<GameObject, GameObject, ItemDrop.ItemData, bool>>("ApplyBackground");
    }
    private static T Bind<T>(string name) where T : Delegate {
      // Returns null when the API type was not found.
      return EpicApi == null ? null : AccessTools.MethodDelegate<T>(
          AccessTools.Method(EpicApi, name));
    }
    internal static bool SameRarity(ItemDrop.ItemData a, ItemDrop.ItemData b) {
      // True only when both items report a rarity and the two indexes are equal.
      return Lookup(a, out int first) && Lookup(b, out int second) && first == second;
    }
    internal static bool HasRarity(ItemDrop.ItemData item, int rarity) {
      // True only when the item reports a rarity equal to the given index.
      return Lookup(item, out int actual) && actual == rarity;
    }
  }
}

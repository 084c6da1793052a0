/*
 * Registers a buildable lectern piece and its related items once vanilla prefabs exist, then runs
 * one storage window at a time for the local player. On a client or an open server, Open checks
 * only local reach and attaches a BrowseSession. Otherwise it requires the lectern's full CanUse
 * check and passes a null session. Each frame LateUpdate keeps the window only while that same
 * check holds, and throttles the glow and build-gate refresh to every 0.25 seconds. Nested Harmony
 * patches route inventory drags, backpack clicks, GUI hiding, key presses and movement through the
 * open window.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace RuneStorage
{
  [BepInPlugin("taldetra.valheim.runelectern", "Runebound Storage", "0.16.0")]
  [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
  [BepInDependency(Jotunn.Main.ModGuid)]
  [BepInDependency("Therzie.Wizardry", BepInDependency.DependencyFlags.HardDependency)]
  public sealed class LecternPlugin : BaseUnityPlugin
  {
    /// <summary>
    /// Set in Awake and read by the static patch classes, which dereference it without a null
    /// check.
    /// </summary>
    internal static LecternPlugin Instance;
    /// <summary>
    /// The active, Browse and window fields are set together in Open and cleared together in Close
    /// and in the Hide postfix; a null Browse means the window works through the lectern directly.
    /// </summary>
    private RuneLectern active;
    internal BrowseSession Browse { get; private set; }
    private LecternWindow window;
    /// <summary>
    /// Starts at 0, so the first LateUpdate refreshes at once.
    /// </summary>
    private float nextGlowUpdate;

    private void Awake()
    {
      Instance = this;
      // Deferred because Register looks up vanilla prefabs such as the chests it extends.
      PrefabManager.OnVanillaPrefabsAvailable += Register;
      // Applies every [HarmonyPatch] class in the assembly, including the nested ones below.
      new Harmony("taldetra.valheim.runelectern").PatchAll();
    }

    private void Register()
    {
      var config = new PieceConfig
      {
        Name = "Runekeeper", Description = "Search and move items in connected storage chests.",
        PieceTable = "Hammer", CraftingStation = CraftingStations.Workbench,
      };
      config.AddRequirement("Wood", 10, true);
      config.AddRequirement("Stone", 4, true);
      config.AddRequirement("Resin", 2, true);

      var piece = new CustomPiece("RuneStorage_Lectern", "piece_table", config);
      // The model and lectern component are added before the icon is rendered, so the icon shows
      // the installed model.
      ConsoleModel.Install(piece.PiecePrefab);
      RuneEndpoint.InstallChests();
      piece.PiecePrefab.AddComponent<RuneLectern>();

      piece.Piece.m_icon = RenderManager.Instance.Render(piece.PiecePrefab);
      EikthyrBuildGate.Register(piece.Piece);
      PieceManager.Instance.AddPiece(piece);
      RuneBinding.Register();
      LegacyPipeRefund.Register();
      WirelessPieces.Register();
      // Unsubscribing means a later raise of the event does not register the piece and items
      // again.
      PrefabManager.OnVanillaPrefabsAvailable -= Register;
    }

    internal void Open(RuneLectern lectern, Humanoid user)
    {
      if (user != Player.m_localPlayer) return;

      // True when this process is a client or an open server, and false when ZNet is missing or
      // the process is a server that is not open; that false case is the only one in which
      // CanUse's server-host check can pass.
      var localHost = ZNet.instance && (!ZNet.instance.IsServer() || ZNet.IsOpenServer());
      if (!(localHost ? lectern.CanBrowseLocally() : lectern.CanUse()))
      {
        user.Message(MessageHud.MessageType.Center, "Move closer to an accessible Runekeeper.");
        return;
      }

      // Disposes any window that is already open, so only one exists.
      Close();
      active = lectern;
      Browse = localHost ? new BrowseSession(lectern.ObjectId) : null;
      window = new LecternWindow(lectern, Close, Browse);
    }

    private void Close()
    {
      // The fields are cleared before Dispose and Hide, so the Hide postfix or a re-entrant Close
      // finds no window and returns.
      var previous = window;
      window = null;
      active = null;
      Browse = null;
      if (previous == null) return;
      previous.Dispose();
      if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
    }

    private void LateUpdate()
    {
      if (Time.unscaledTime >= nextGlowUpdate)
      {
        // Unscaled time keeps the refresh running while game time is paused or scaled.
        nextGlowUpdate = Time.unscaledTime + 0.25f;
        EikthyrBuildGate.Refresh();
        if (Player.m_localPlayer) RuneNetwork.UpdateGlow();
      }
      MutationClient.Tick();
      ChestMarker.Tick();
      if (window == null) return;
      // Repeats the check Open used, with a non-null Browse marking the local mode. Escape closes
      // the window unless a split is in progress.
      var keepOpen = active && (Browse != null ? active.CanBrowseLocally() : active.CanUse()) &&
                     (!Input.GetKeyDown(KeyCode.Escape) || window.Splitting);
      if (!keepOpen) Close();
      else
      {
        Browse?.Tick();
        window.Tick();
      }
    }

    private void OnDisable()
    {
      Close();
    }

    // Vanilla assumes containers. Stop it before its container UI can disable lectern pages.
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    private static class KeepLecternDrag
    {
      /// <summary>
      /// Vanilla runs unless a lectern is active, no vanilla container is open, and an item is
      /// dragged from a non-player inventory that still holds it. That inventory must also be a
      /// window snapshot, or a chest the lectern can use and access, since &amp;&amp; binds before
      /// ||. Only then is the container panel hidden and UpdateContainer skipped.
      /// </summary>
      private static bool Prefix(InventoryGui __instance, Player player, Container ___m_currentContainer,
        Inventory ___m_dragInventory, ItemDrop.ItemData ___m_dragItem)
      {
        var lectern = Instance.active;
        if (!lectern || ___m_currentContainer || ___m_dragItem == null || ___m_dragInventory == null ||
            ___m_dragInventory == player.GetInventory() || !___m_dragInventory.ContainsItem(___m_dragItem) ||
            !LecternWindow.IsSnapshotDrag(___m_dragInventory) &&
            (!lectern.CanUse() || !lectern.CanAccessInventory(___m_dragInventory))) return true;
        __instance.m_container.gameObject.SetActive(false);
        return false;
      }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    private static class SelectBackpack
    {
      private static bool Prefix(InventoryGui __instance, InventoryGrid grid,
        ItemDrop.ItemData item, Vector2i __2, InventoryGrid.Modifier mod)
      {
        // Only player-grid clicks while a window is open go to the window, whose result decides
        // whether vanilla handling still runs; __2 is the click's grid position, bound by
        // parameter index.
        if (Instance.window == null || grid != __instance.m_playerGrid) return true;
        return Instance.window.BackpackClick(item, mod, __2);
      }
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    private static class InventoryClosed
    {
      private static void Postfix()
      {
        var plugin = Instance;
        if (plugin.window == null) return;
        plugin.window.Dispose();
        plugin.window = null;
        plugin.active = null;
        plugin.Browse = null;
      }
    }

    [HarmonyPatch(typeof(InputField), "KeyPressed")]
    private static class SearchSuggestionKeys
    {
      private static bool Prefix(InputField __instance, Event __0)
      {
        // With no window, null != true yields true, so vanilla handles the key.
        return Instance.window?.HandleSuggestionKey(__instance, __0) != true;
      }
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    private static class SearchMovement
    {
      private static readonly AccessTools.FieldRef<Player, bool> AutoRun =
        AccessTools.FieldRefAccess<Player, bool>("m_autoRun");

      private static void Postfix(bool look, Player ___m_character, ref bool __result)
      {
        // While the window is editing text, auto-run is cleared and the move input reports false,
        // so typing does not walk the player; the look pass is left untouched.
        if (look || Instance.window?.Editing != true || ___m_character != Player.m_localPlayer) return;
        AutoRun(___m_character) = false;
        __result = false;
      }
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    private static class Typing
    {
      private static bool Prefix()
      {
        // InventoryGui.Update is skipped entirely while the window is editing.
        return Instance.window == null || !Instance.window.Editing;
      }
    }
  }
}

/*
 * RuneLectern is the interactable piece. It registers itself in Placed, keeps its tier in its ZDO,
 * upgrades by consuming items, and lists the linked chests this client may use. Full use requires
 * owning the lectern's ZDO on a server host that is not open, plus ward access. RuneConnector is a
 * crystal that stores a chest's id in its own ZDO, recolours itself by link status, and is removed
 * when its chest is destroyed. RuneRelay extends range and bumps RuneNetwork.RelayRevision when it
 * joins or leaves the set, which makes lecterns rebuild their coverage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RuneStorage
{
  public sealed class RuneLectern : MonoBehaviour, Hoverable, Interactable
  {
    private ZNetView View;
    /// <summary>
    /// Holds lecterns whose view was valid at Start; each removes itself on destroy.
    /// </summary>
    internal static readonly HashSet<RuneLectern> Placed = new HashSet<RuneLectern>();
    /// <summary>
    /// An open-instance delegate to Container's CheckAccess(long), built once by reflection and
    /// called with a container and a player id.
    /// </summary>
    private static readonly Func<Container, long, bool> CheckAccess =
      AccessTools.MethodDelegate<Func<Container, long, bool>>(
        AccessTools.Method(typeof(Container), "CheckAccess"));

    /// <summary>
    /// Assumes a valid view, since GetZDO is dereferenced directly.
    /// </summary>
    internal ZDOID ObjectId => View.GetZDO().m_uid;

    /// <summary>
    /// Checks only life, teleport state and a 5-unit distance; it does not require ward access or
    /// ownership the way CanUse does.
    /// </summary>
    internal bool CanBrowseLocally()
    {
      var local = Player.m_localPlayer;
      return View && View.IsValid() && local && !local.IsDead() && !local.IsTeleporting() &&
             Vector3.Distance(local.transform.position, transform.position) <= 5f;
    }

    internal bool SignalAvailable => this && View && View.IsValid() && Player.m_localPlayer &&
                                     RuneNetwork.WardAllows(transform.position);
    /// <summary>
    /// Beyond SignalAvailable's checks, this needs ownership of the lectern's ZDO, a server that is
    /// not open, and ward access.
    /// </summary>
    internal bool NetworkAvailable => this && View && View.IsValid() && View.IsOwner() && Player.m_localPlayer &&
                                      ZNet.instance && ZNet.instance.IsServer() && !ZNet.IsOpenServer() &&
                                      PrivateArea.CheckAccess(transform.position, 0f, false, false);
    public float GetHoverOffset() => 0f;
    public string GetHoverName() => "Runekeeper";

    public string GetHoverText() =>
      Localization.instance.Localize("Runekeeper\n[<color=yellow><b>$KEY_Use</b></color>] Open storage");

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
      // Opens only on a press, not a hold, and reports the press as handled.
      if (!hold) LecternPlugin.Instance.Open(this, user);
      return !hold;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    internal bool CanUse(float distance = 5f)
    {
      var player = Player.m_localPlayer;
      // NetworkAvailable is evaluated first and ensures a local player exists before player is
      // dereferenced.
      return NetworkAvailable && !player.IsDead() && !player.IsTeleporting() &&
             Vector3.Distance(player.transform.position, transform.position) <= distance;
    }

    internal const int MaxTier = 4;
    internal const string TierKey = "RuneLectern.Tier";
    internal static readonly (string Prefab, int Amount)[][] UpgradeCosts =
    {
      new[] { ("Iron", 4), ("ShardBonemass_TW", 2) },
      new[] { ("BlackMetal", 4), ("ShardYagluth_TW", 2) },
      new[] { ("Grausten", 8), ("ShardQueen_TW", 2) },
    };
    /// <summary>
    /// A missing key reads as 1, and the clamp keeps stored values within 1 to 4, so Tier - 1
    /// always indexes the four labels.
    /// </summary>
    internal int Tier => Mathf.Clamp(View.GetZDO().GetInt(TierKey, 1), 1, MaxTier);
    private static string ItemName(string prefab) =>
      ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

    /// <summary>
    /// The label names what the next upgrade unlocks; tier 4 shows "Fully upgraded".
    /// </summary>
    internal string UpgradeLabel => UpgradeLabels[Tier - 1];
    /// <summary>
    /// UpgradeCosts row Tier - 1 is the cost of moving from Tier to Tier + 1. There are MaxTier - 1
    /// rows, so MaxTier has no cost and never indexes the array. For example, tier 2 costs 4
    /// BlackMetal and 2 ShardYagluth_TW.
    /// </summary>
    internal string UpgradeCost => Tier == MaxTier ? "" : string.Join(" + ", UpgradeCosts[Tier - 1]
      .Select(item => $"{item.Amount} {Localization.instance.Localize(ItemName(item.Prefab))}"));
    /// <summary>
    /// Returns false at MaxTier before any row is indexed. Items are counted by their shared item
    /// name.
    /// </summary>
    internal bool CanAfford => Tier < MaxTier && UpgradeCosts[Tier - 1].All(item =>
      Player.m_localPlayer.GetInventory().CountItems(ItemName(item.Prefab)) >= item.Amount);

    internal bool Upgrade()
    {
      // Both checks run again here, and the tier is read once, so the value written is one above
      // the tier that was paid for.
      if (!CanUse() || !CanAfford) return false;
      var tier = Tier;
      foreach (var item in UpgradeCosts[tier - 1])
        Player.m_localPlayer.GetInventory().RemoveItem(ItemName(item.Prefab), item.Amount);
      View.GetZDO().Set(TierKey, tier + 1);
      // Updates the lights at once instead of waiting for the one-second repeat.
      UpdateLights();
      return true;
    }

    private void Awake() => View = GetComponent<ZNetView>();
    /// <summary>
    /// refreshCoverageAt starts at 0, so the first call always builds coverage.
    /// </summary>
    private int relayRevision = -1;
    private RuneCoverage coverage;
    private float refreshCoverageAt;
    internal RuneCoverage GetCoverage()
    {
      // Also rebuilt every 0.25 seconds, because a relay's ward reachability can change without
      // any revision bump.
      if (relayRevision != RuneNetwork.RelayRevision || Time.unscaledTime >= refreshCoverageAt)
      {
        coverage = new RuneCoverage(this);
        relayRevision = RuneNetwork.RelayRevision;
        refreshCoverageAt = Time.unscaledTime + 0.25f;
      }

      return coverage;
    }

    private static readonly string[] UpgradeLabels =
      { "Unlock Iron", "Unlock Black Metal", "Unlock Grausten", "Fully upgraded" };
    private Transform indicators;
    /// <summary>
    /// Starts at 0, which never equals a tier, so the first UpdateLights applies one.
    /// </summary>
    private int shownTier;

    private void Start()
    {
      if (!View || !View.IsValid()) return;
      Placed.Add(this);
      // If no "Console model" child exists, UpdateLights returns early and the lights never
      // change.
      indicators = transform.Find("Console model");

      // Live ZDO changes are picked up without per-frame work.
      InvokeRepeating(nameof(UpdateLights), 0f, 1f);
    }

    private void OnDestroy()
    {
      Placed.Remove(this);
    }

    private void UpdateLights()
    {
      if (!indicators || !View || !View.IsValid() || shownTier == Tier) return;
      shownTier = Tier;
      ConsoleModel.ShowTier(indicators, shownTier);
    }

    /// <summary>
    /// A chest qualifies when it can be linked, meaning it is public, allowed by the ward and owned
    /// by this client, is not in use, and grants the local player access.
    /// </summary>
    private static bool Accessible(RuneEndpoint chest) =>
      chest.CanLink && !chest.Chest.IsInUse() && CheckAccess(chest.Chest, Player.m_localPlayer.GetPlayerID());

    internal bool CanAccessInventory(Inventory inventory) => NetworkAvailable &&
      RuneNetwork.Chests(this).Any(chest => Accessible(chest) && chest.Chest.GetInventory() == inventory);

    /// <summary>Arranges the linked chests this client may use and returns the plan's result.</summary>
    internal string SortChests()
    {
      // The plan receives each usable chest's ZDO id, position and inventory, plus the lectern's
      // position.
      var plan = ChestArrangementPlan.Create(transform.position, UsableChests()
        .Select(chest => (chest.View.GetZDO().m_uid, chest.transform.position, chest.Chest.GetInventory())));
      plan.Apply();
      return plan.Result;
    }

    private IEnumerable<RuneEndpoint> UsableChests() => NetworkAvailable
      ? RuneNetwork.Chests(this).Where(Accessible)
      : Enumerable.Empty<RuneEndpoint>();

    /// <summary>
    /// A fresh array each call, listing only chests usable right now.
    /// </summary>
    internal Inventory[] Inventories() => UsableChests().Select(chest => chest.Chest.GetInventory()).ToArray();

  }

  public sealed class RuneConnector : MonoBehaviour, Hoverable
  {
    /// <summary>
    /// Set by Configure on the prefab and serialized so placed copies keep it.
    /// </summary>
    [SerializeField] private int tier;
    [SerializeField] private MeshRenderer indicator;
    private ZNetView view;
    internal int Tier => tier;
    internal RuneLinkState Status { get; private set; }
    internal bool Loaded => this && view && view.IsValid();
    /// <summary>
    /// Only the ZDO owner counts as live, so only that client can bind.
    /// </summary>
    internal bool Live => Loaded && view.IsOwner();
    /// <summary>
    /// The chest id is stored in the connector's own ZDO under the same key the chest uses.
    /// </summary>
    internal string ChestId => Loaded ? view.GetZDO().GetString(RuneEndpoint.ConnectionKey, "") : "";
    /// <summary>
    /// Null when the chest is not loaded or the connector has no id.
    /// </summary>
    internal RuneEndpoint Mount => RuneEndpoint.Find(ChestId);
    private void Awake() => view = GetComponent<ZNetView>();
    private void Start()
    {
      if (Loaded) RuneNetwork.Connectors.Add(this);
    }

    private void OnDestroy() => RuneNetwork.Connectors.Remove(this);

    internal void Configure(int crystalTier, MeshRenderer renderer)
    {
      tier = crystalTier;
      indicator = renderer;
      indicator.sharedMaterials = ArcaneMaterials.Finish(tier, false);
    }

    internal void Bind(RuneEndpoint chest)
    {
      // Binding requires the connector's owner, a mountable chest, matching tiers and a chest
      // without a crystal. EnsureConnectionId also throws unless the chest already has an id or
      // this client owns it.
      if (!Live || !chest.CanMount || chest.RequiredTier != tier || HasMount(chest))
        throw new InvalidOperationException("Cannot mount this rune crystal to the selected chest.");

      view.GetZDO().Set(RuneEndpoint.ConnectionKey, chest.EnsureConnectionId());
      RuneNetwork.Connectors.Add(this);
    }

    internal static bool HasMount(RuneEndpoint chest)
    {
      var id = chest.ConnectionId;
      // A chest without an id can never count as mounted.
      return id.Length > 0 && RuneNetwork.Connectors.Any(connector => connector.ChestId == id);
    }

    internal void SetStatus(RuneLinkState status)
    {
      // Materials are reassigned only when the status changes.
      if (Status == status) return;
      Status = status;
      indicator.sharedMaterials = ArcaneMaterials.Finish(tier, status == RuneLinkState.Connected);
    }

    public float GetHoverOffset() => 0f;
    [HarmonyPatch(typeof(WearNTear), "Destroy")]
    private static class RemoveChestCrystal
    {
      /// <summary>
      /// The chest id is read before Destroy runs, and only the chest's owner records one.
      /// </summary>
      private static void Prefix(WearNTear __instance, out string __state)
      {
        __state = "";
        if (__instance.TryGetComponent(out RuneEndpoint chest) && chest.View && chest.View.IsValid() &&
            chest.View.IsOwner()) __state = chest.ConnectionId;
      }

      private static void Postfix(bool blockDrop, string __state)
      {
        if (__state.Length == 0) return;
        var mounts = RuneNetwork.Connectors.Where(
          connector => connector.ChestId == __state).ToArray();
        foreach (var mount in mounts)
          mount.GetComponent<WearNTear>().Remove(blockDrop);
      }
    }
    public string GetHoverName() => RuneNetwork.CrystalName(tier);
    public string GetHoverText() => $"{GetHoverName()}\n{RuneNetwork.Describe(Status, tier)}";
  }

  /// <summary>Optional pickets that add range without unlocking storage themselves.</summary>
  public sealed class RuneRelay : MonoBehaviour, Hoverable
  {
    [SerializeField] private MeshRenderer indicator;
    private ZNetView view;
    /// <summary>
    /// Starts out of range, matching the unlit finish that Configure applies.
    /// </summary>
    internal RuneLinkState Status { get; private set; } = RuneLinkState.OutOfRange;
    internal bool Live => this && view && view.IsValid();
    internal bool Reachable => Live && RuneNetwork.WardAllows(transform.position);
    private void Awake() => view = GetComponent<ZNetView>();

    private void Start()
    {
      // The revision is bumped only when the set actually changes, so repeated adds or removes do
      // not force coverage rebuilds.
      if (view && view.IsValid() && RuneNetwork.Relays.Add(this)) ++RuneNetwork.RelayRevision;
    }

    private void OnDestroy()
    {
      if (RuneNetwork.Relays.Remove(this)) ++RuneNetwork.RelayRevision;
    }

    internal void Configure(MeshRenderer renderer)
    {
      indicator = renderer;
      indicator.sharedMaterials = ArcaneMaterials.RelayFinish(false);
    }

    internal void SetStatus(RuneLinkState status)
    {
      if (Status == status) return;
      Status = status;
      indicator.sharedMaterials = ArcaneMaterials.RelayFinish(status == RuneLinkState.Connected);
    }

    public float GetHoverOffset() => 0f;
    public string GetHoverName() => "Runebound Relay";
    public string GetHoverText() => $"{GetHoverName()}\n{RuneNetwork.Describe(Status, 0)}";
  }
}

using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RuneStorage
{
  internal enum RuneLinkState
  {
    OutOfRange,
    Connected,
    /// <summary>In range only of Runekeepers below the crystal's tier.</summary>
    TierLocked,
    /// <summary>The crystal no longer sits on a chest of its tier.</summary>
    Unmounted
  }

  /// <summary>The client's view of placed crystals and relays and the Runekeepers they reach.</summary>
  internal static class RuneNetwork
  {
    private const float RangeSquared = 144f;
    private static readonly string[] ChestNames = { "Wood", "Iron-bound", "Black metal", "Grausten" };
    internal static readonly HashSet<RuneConnector> Connectors = new HashSet<RuneConnector>();
    internal static readonly HashSet<RuneRelay> Relays = new HashSet<RuneRelay>();
    internal static int RelayRevision;

    internal static bool WardAllows(Vector3 position) => PrivateArea.CheckAccess(position, 0f, false, false);

    /// <summary>Tier 1 to 4 follow the order of RuneEndpoint.InstallChests.</summary>
    internal static string ChestName(int tier) => ChestNames[tier - 1];

    internal static string CrystalName(int tier) => ChestName(tier) + " runestone";

    /// <summary>
    /// The client twin of DedicatedSnapshot.TryRead: a chest counts when a crystal of its own tier,
    /// at most the lectern's tier, is mounted on it and lies within the lectern's coverage.
    /// </summary>
    internal static List<RuneEndpoint> Chests(RuneLectern lectern)
    {
      var coverage = lectern.GetCoverage();
      var tier = lectern.Tier;
      var chests = new List<RuneEndpoint>();
      foreach (var crystal in Connectors)
      {
        if (!crystal.Loaded || crystal.Tier > tier || !coverage.InRange(crystal.transform.position)) continue;
        var chest = crystal.Mount;
        if (MountedOn(crystal, chest) && !chests.Contains(chest)) chests.Add(chest);
      }
      return chests;
    }

    /// <summary>
    /// A crystal sits just outside one face of its chest, so it stays within two units of the
    /// chest's origin across and up.
    /// </summary>
    internal static bool Mounted(Vector3 crystal, Vector3 chest) =>
      Utils.DistanceXZ(crystal, chest) <= 2f && Mathf.Abs(crystal.y - chest.y) <= 2f;

    private static bool MountedOn(RuneConnector crystal, RuneEndpoint chest) =>
      chest && chest.RequiredTier == crystal.Tier && Mounted(crystal.transform.position, chest.transform.position);

    private static List<RuneCoverage> Coverages() =>
      RuneLectern.Placed.Where(lectern => lectern.SignalAvailable).Select(lectern => lectern.GetCoverage()).ToList();

    private static RuneLinkState Reach(int tier, Vector3 position, List<RuneCoverage> coverages)
    {
      var reached = coverages.Where(coverage => coverage.InRange(position)).ToList();
      if (reached.Count == 0) return RuneLinkState.OutOfRange;
      return reached.Any(coverage => coverage.Lectern.Tier >= tier) ? RuneLinkState.Connected : RuneLinkState.TierLocked;
    }

    /// <summary>Tier 0 is a relay, which has no tier of its own.</summary>
    internal static string Describe(RuneLinkState state, int tier)
    {
      switch (state)
      {
        case RuneLinkState.Connected: return tier == 0 ? "Carrying a Runekeeper signal" : "Linked to a Runekeeper";
        case RuneLinkState.TierLocked: return $"Needs a Runekeeper of tier {tier}";
        case RuneLinkState.Unmounted: return "Not mounted on a matching chest";
        default: return "No Runekeeper signal within 12 m";
      }
    }

    internal static string DescribeCrystal(int tier, Vector3 position) => Describe(Reach(tier, position, Coverages()), tier);

    internal static string DescribeRelay(Vector3 position, out Vector3? source)
    {
      source = null;
      var distanceSquared = RangeSquared;
      foreach (var coverage in Coverages()) coverage.FindSignal(position, ref source, ref distanceSquared);
      return source.HasValue ? $"Signal {Mathf.Sqrt(distanceSquared):0.0} m away" : Describe(RuneLinkState.OutOfRange, 0);
    }

    internal static void UpdateGlow()
    {
      var coverages = Coverages();
      foreach (var relay in Relays)
        relay.SetStatus(coverages.Any(coverage => coverage.Relays.Contains(relay)) ? RuneLinkState.Connected : RuneLinkState.OutOfRange);
      foreach (var crystal in Connectors.Where(crystal => crystal.Loaded))
        crystal.SetStatus(MountedOn(crystal, crystal.Mount)
          ? Reach(crystal.Tier, crystal.transform.position, coverages) : RuneLinkState.Unmounted);
    }
  }

  /// <summary>The crystal and relay pieces of the Hammer.</summary>
  internal static class WirelessPieces
  {
    internal static void Register()
    {
      var lamps = StorageModel.Load("RuneStorage.Console").Where(part => part.path.StartsWith("Lamp"))
        .ToDictionary(part => int.Parse(part.path.Substring(4)), part => part.mesh);
      for (var tier = 1; tier <= RuneLectern.MaxTier; tier++)
      {
        var prefab = Create("RuneStorage_Crystal" + tier, lamps[tier], out var renderer);
        prefab.AddComponent<RuneConnector>().Configure(tier, renderer);
        prefab.AddComponent<CrystalMountOnPlaced>();
        Add(prefab, RuneNetwork.CrystalName(tier), "Links a " + RuneNetwork.ChestName(tier).ToLowerInvariant() +
          " chest to a Runekeeper in range.", ("Resin", 2), ("Stone", 1));
      }
      var relay = Create("RuneStorage_Relay", lamps[RuneLectern.MaxTier], out var relayRenderer);
      relay.AddComponent<RuneRelay>().Configure(relayRenderer);
      relay.AddComponent<RelayPlacementLine>();
      Add(relay, "Runebound Relay", "Carries a Runekeeper signal 12 m further.", ("Wood", 4), ("Resin", 2));
    }

    private static GameObject Create(string name, Mesh mesh, out MeshRenderer renderer)
    {
      var prefab = PrefabManager.Instance.CreateEmptyPrefab(name, true);
      prefab.GetComponent<ZNetView>().m_persistent = true;
      prefab.AddComponent<WearNTear>();
      // The lamp sits off the console's origin; centred, it stands where the piece is placed.
      var centre = mesh.bounds.center;
      mesh.vertices = mesh.vertices.Select(vertex => vertex - centre).ToArray();
      mesh.RecalculateBounds();
      prefab.AddComponent<BoxCollider>().size = mesh.bounds.size;
      prefab.AddComponent<MeshFilter>().sharedMesh = mesh;
      renderer = prefab.AddComponent<MeshRenderer>();
      return prefab;
    }

    private static void Add(GameObject prefab, string name, string description, params (string Item, int Amount)[] costs)
    {
      var config = new PieceConfig
      {
        Name = name, Description = description,
        PieceTable = "Hammer", CraftingStation = CraftingStations.Workbench,
      };
      foreach (var (item, amount) in costs) config.AddRequirement(item, amount, true);
      var piece = new CustomPiece(prefab, false, config);
      piece.Piece.m_icon = RenderManager.Instance.Render(prefab);
      EikthyrBuildGate.Register(piece.Piece);
      PieceManager.Instance.AddPiece(piece);
    }
  }
}

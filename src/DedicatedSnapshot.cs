/*
 * Answers a peer's request for the chests a rune lectern can reach, reading only server-side ZDO
 * data; separately, ConsoleModel swaps a prefab's visuals for per-tier console meshes. TryRead
 * checks that the sender's living player stands near the lectern, gathers objects in the zones
 * around them, and collects enabled wards that don't permit that player. Every object then passes
 * through Eligible: it must be owned, be in an active area, be live or journaled, and lie outside
 * blocking wards. Relays chain outward from the lectern in 12-unit steps, crystals near any chain
 * point are kept, and chests with a same-tier crystal mounted on them become DedicatedChest
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RuneStorage {
  internal static class ConsoleModel {
    internal static void Install(GameObject prefab) {
      // The new mesh objects take the layer of the first collider found; the existing mesh
      // renderers are disabled, and colliders are left as they are.
      var visualLayer = prefab.GetComponentInChildren<Collider>(true).gameObject.layer;
      foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true)) {
        renderer.enabled = false;
      }
      var model = new GameObject("Console model");
      model.transform.SetParent(prefab.transform, false);
      foreach (var (path, mesh) in StorageModel.Load("RuneStorage.Console")) {
        var mounted = new GameObject(path) { layer = visualLayer };
        mounted.transform.SetParent(model.transform, false);
        mounted.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = mounted.AddComponent<MeshRenderer>();
        // The tier is read from the characters after the first four, so mesh names take the form
        // Body3 or Lamp3.
        int tier = int.Parse(path.Substring(4));
        bool body = path.StartsWith("Body");
        // Bodies always get the finished material; lamps start lit only at tier 1.
        renderer.sharedMaterials = ArcaneMaterials.Finish(tier, body || tier == 1);
        if (body) {
          // The body's collider grows with tier. At tier 2: height 0.47 + 0.174 = 0.644, centre y
          // 1.145 + 0.322 = 1.467, width 2 × (0.102 + 0.036) = 0.276, depth 0.276 × 0.78 ≈ 0.215.
          float height = .47f + tier * .087f;
          float plinthWidth = 2 * (.102f + tier * .018f);
          var collider = mounted.AddComponent<BoxCollider>();
          collider.center = new Vector3(0, 1.145f + height / 2, -.12f);
          collider.size = new Vector3(plinthWidth, height, plinthWidth * .78f);
          // Only the tier 1 body starts active; ShowTier switches between them later.
          mounted.SetActive(tier == 1);
        }
      }
    }

    /// <summary>
    /// Looks up direct children named Body1… and Lamp1… up to MaxTier. Exactly one body stays
    /// active, and every lamp up to the given tier is lit.
    /// </summary>
    internal static void ShowTier(Transform root, int tier) {
      for (int selected = 1; selected <= RuneLectern.MaxTier; ++selected) {
        root.Find("Body" + selected).gameObject.SetActive(selected == tier);
        root.Find("Lamp" + selected).GetComponent<MeshRenderer>().sharedMaterials =
            ArcaneMaterials.Finish(selected, selected <= tier);
      }
    }
  }

  internal sealed class DedicatedChest {
    internal ZDOID Id;
    internal Vector3 Position;
    internal int Tier;
    internal int Width;
    internal int Height;
    /// <summary>
    /// Base64 of the chest's item bytes, or empty when the chest has none or items were not
    /// requested.
    /// </summary>
    internal string Items;
  }

  internal static class DedicatedSnapshot {
    private static readonly int DeskHash = "RuneStorage_Lectern".GetStableHashCode();
    private static readonly int PlayerHash = "Player".GetStableHashCode();
    private static readonly int RelayHash = "RuneStorage_Relay".GetStableHashCode();
    /// <summary>
    /// Maps each supported chest prefab hash to the crystal tier it needs, 1 to 4.
    /// </summary>
    private static readonly Dictionary<int, int> ChestTiers = new Dictionary<int, int> {
      { "piece_chest_wood".GetStableHashCode(), 1 },
      { "piece_chest".GetStableHashCode(), 2 },
      { "piece_chest_blackmetal".GetStableHashCode(), 3 },
      { "piece_chest_grausten".GetStableHashCode(), 4 },
    };
    private static readonly Dictionary<int, int> CrystalTiers = Enumerable.Range(1, RuneLectern.MaxTier)
        .ToDictionary(tier => ("RuneStorage_Crystal" + tier).GetStableHashCode(), tier => tier);
    /// <summary>
    /// Prefab hash to ward radius, rebuilt only when the ZNetScene instance changes; largestWard
    /// sets how far beyond the near range the zone search goes.
    /// </summary>
    private static readonly Dictionary<int, float> WardRadii = new Dictionary<int, float>();
    private static ZNetScene wardScene;
    private static float largestWard;

    internal static bool IsSupportedChest(int prefab) => ChestTiers.ContainsKey(prefab);

    private static bool WardPermits(ZDO ward, long characterId) {
      // A ward permits its creator and every id stored under pu_id0 up to pu_id(count-1).
      if (ward.GetLong(ZDOVars.s_creator, 0L) == characterId) { return true; }
      int count = ward.GetInt(ZDOVars.s_permitted, 0);
      for (int i = 0; i < count; ++i) {
        if (ward.GetLong("pu_id" + i, 0L) == characterId) { return true; }
      }
      return false;
    }

    private static void CacheWardPrefabs(ZNetScene scene) {
      if (wardScene == scene) { return; }
      WardRadii.Clear();
      largestWard = 0;
      foreach (string name in scene.GetPrefabNames()) {
        var prefab = scene.GetPrefab(name);
        if (prefab && prefab.TryGetComponent(out PrivateArea area)) {
          WardRadii[name.GetStableHashCode()] = area.m_radius;
          largestWard = Mathf.Max(largestWard, area.m_radius);
        }
      }
      wardScene = scene;
    }

    /// <summary>
    /// Returns false when the request is refused outright: not the server, invalid sender, or a
    /// lectern that is missing, farther than 5 units or ineligible. Returns true with no chests
    /// when the target is the lectern itself or the target chest is invalid or unconnected. The
    /// leased id counts as present without a live instance.
    /// </summary>
    internal static bool TryRead(long sender, ZDOID deskId, out int tier,
        out List<DedicatedChest> chests, ZDOID targetId = default,
        ZDOID leased = default, bool includeItems = true) {
      tier = 0;
      chests = new List<DedicatedChest>();
      var net = ZNet.instance;
      var scene = ZNetScene.instance;
      var manager = ZDOMan.instance;
      if (!net || !net.IsServer() || !scene || manager == null || !ZoneSystem.instance) {
        return false;
      }
      ZDO character;
      // On a listen server the host's own request uses the local player's ZDO; every other sender
      // goes through its peer's character.
      if (sender == ZNet.GetUID() && !net.IsDedicated() && Player.m_localPlayer) {
        character = Player.m_localPlayer.GetComponent<ZNetView>()?.GetZDO();
      } else {
        var peer = net.GetPeer(sender);
        if (peer == null || !peer.IsReady()) { return false; }
        character = manager.GetZDO(peer.m_characterID);
      }
      // The character must be a living Player object owned by the sender.
      if (character == null || character.GetPrefab() != PlayerHash ||
          character.GetOwner() != sender || character.GetBool(ZDOVars.s_dead, false)) {
        return false;
      }
      long characterId = character.GetLong(ZDOVars.s_playerID, 0L);
      if (characterId == 0L) { return false; }
      ZDO deskZdo = manager.GetZDO(deskId);
      if (deskZdo == null || deskZdo.GetPrefab() != DeskHash ||
          !(Vector3.Distance(character.GetPosition(), deskZdo.GetPosition()) <= 5f)) { return false; }
      CacheWardPrefabs(scene);
      var center = ZoneSystem.GetZone(character.GetPosition());
      var distance = net.GetSyncedSimulationDistance();
      int nearRadius = distance.NearSimulationDistance;
      // The zone radius is enlarged so wards centred outside the near area are still found. With a
      // largest ward of 32 and zone size 64, the search adds 1 + ceil(0.5) = 2 zones.
      int searchRadius = 1 + Mathf.CeilToInt(largestWard /
          ZoneSystem.instance.m_zoneSize);
      var loaded = new List<ZDO>();
      manager.FindSectorObjects(center,
          new SimulationDistance(nearRadius + searchRadius, 0, true), loaded, null);
      var blocked = new List<(Vector3 position, float radius)>();
      foreach (var obj in loaded) {
        if (WardRadii.TryGetValue(obj.GetPrefab(), out float radius) &&
            obj.GetBool(ZDOVars.s_enabled, false) &&
            !WardPermits(obj, characterId)) {
          blocked.Add((obj.GetPosition(), radius));
        }
      }
      // Server-owned objects must have a live instance, be the leased id, or be held by the
      // mutation journal. Peer-owned objects must be within that ready peer's active area. Any
      // blocking ward whose XZ radius strictly contains the object excludes it.
      bool Eligible(ZDO obj) {
        if (!obj.HasOwner() || !ZNetScene.InActiveArea(obj.GetPosition(), center)) { return false; }
        long owner = obj.GetOwner();
        if (owner == ZNet.GetUID()) {
          if (!scene.HaveInstance(obj) && obj.m_uid != leased && !MutationServer.JournalHolds(obj.m_uid)) {
            return false;
          }
        } else {
          var peer = net.GetPeer(owner);
          if (peer == null || !peer.IsReady() ||
              !ZNetScene.InActiveArea(obj.GetPosition(), peer.GetRefPos())) { return false; }
        }
        foreach (var ward in blocked) {
          if (Utils.DistanceXZ(obj.GetPosition(), ward.position) < ward.radius) { return false; }
        }
        return true;
      }
      if (!Eligible(deskZdo)) { return false; }
      // A missing tier reads as 1, and the value is clamped to 1..MaxTier.
      tier = Mathf.Clamp(deskZdo.GetInt(RuneLectern.TierKey, 1), 1, RuneLectern.MaxTier);
      if (targetId == deskId) { return true; }
      // With a target chest, only that chest and the crystals sharing its connection key are
      // considered.
      var focusChest = targetId == ZDOID.None ? null : manager.GetZDO(targetId);
      if (targetId != ZDOID.None && (focusChest == null ||
          !ChestTiers.ContainsKey(focusChest.GetPrefab()) || !Eligible(focusChest))) {
        return true;
      }
      var focus = focusChest?.GetString(RuneEndpoint.ConnectionKey, "");
      if (focusChest != null && string.IsNullOrEmpty(focus)) { return true; }
      var relays = new List<Vector3>();
      var mounted = new List<ZDO>();
      var focused = new List<ZDO>();
      if (focusChest != null) { focused.Add(focusChest); }
      foreach (var obj in loaded) {
        int prefab = obj.GetPrefab();
        if (prefab == RelayHash && Eligible(obj)) { relays.Add(obj.GetPosition()); continue; }
        // Crystals above the lectern's tier are ignored.
        if (CrystalTiers.TryGetValue(prefab, out int crystalTier) && crystalTier <= tier &&
            (focusChest == null || obj.GetString(RuneEndpoint.ConnectionKey, "") == focus) &&
            Eligible(obj)) { mounted.Add(obj); continue; }
        if (focusChest == null && ChestTiers.ContainsKey(prefab) && Eligible(obj)) {
          focused.Add(obj);
        }
      }
      var sources = new List<Vector3> { deskZdo.GetPosition() };
      // A breadth-first chain in which each relay is added once and removed from the pool. With
      // relays 10 and 20 units from the lectern on a line, the first joins from the lectern; the
      // second is 20 away from it and joins only when the first relay is scanned (10 apart).
      for (int source = 0; source < sources.Count; ++source) {
        for (int index = relays.Count - 1; index >= 0; --index) {
          if ((relays[index] - sources[source]).sqrMagnitude <= 144f) {
            sources.Add(relays[index]);
            relays.RemoveAt(index);
          }
        }
      }
      // Keeps crystals within 12 units of the lectern or any chained relay, grouped by connection
      // key.
      var crystals = mounted.Where(obj =>
          sources.Any(source => (source - obj.GetPosition()).sqrMagnitude <= 144f)).ToLookup(
          obj => obj.GetString(RuneEndpoint.ConnectionKey, ""));
      foreach (var chest in focused) {
        int chestTier = ChestTiers[chest.GetPrefab()];
        var crystalId = chest.GetString(RuneEndpoint.ConnectionKey, "");
        // A chest is kept only if its key is set, it isn't flagged in use, and a reached crystal
        // of exactly the chest's tier with that key is mounted on it.
        if (crystalId.Length == 0 || chest.GetInt(ZDOVars.s_inUse, 0) != 0 ||
            !crystals[crystalId].Any(crystal => CrystalTiers[crystal.GetPrefab()] == chestTier &&
                RuneNetwork.Mounted(crystal.GetPosition(), chest.GetPosition()))) { continue; }
        var current = scene.FindInstance(chest);
        // Without a live instance, the size and privacy come from the prefab's Container, and the
        // in-use check is skipped.
        var container = current ? current.GetComponent<Container>() :
            scene.GetPrefab(chest.GetPrefab()).GetComponent<Container>();
        if (!container || container.m_privacy != Container.PrivacySetting.Public ||
            (current && container.IsInUse())) { continue; }
        byte[] data = includeItems ? chest.GetByteArray(ZDOVars.s_items, null) : null;
        chests.Add(new DedicatedChest {
          Id = chest.m_uid, Position = chest.GetPosition(), Tier = chestTier,
          Width = container.m_width, Height = container.m_height,
          Items = data == null ? "" : Convert.ToBase64String(data)
        });
      }
      return true;
    }
  }
}

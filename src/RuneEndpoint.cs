/*
 * Attached to four vanilla chest prefabs, this gives each chest a connection id stored in its ZDO
 * and works out where a crystal mounts on its side. Only the ZDO owner creates an id. A non-owner
 * calls PrepareMount, which asks the owner by RPC at most once a second to create the id and push
 * it. Loaded chests are indexed by id in a static dictionary. Chests without an id wait in a set
 * until Find sees that their synced id has arrived. RequiredTier, 1 to 4 in prefab order, must
 * equal a crystal's tier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RuneStorage
{
  /// <summary>Lets chest prefabs become valid physical mounts for a crystal.</summary>
  internal sealed class RuneEndpoint : MonoBehaviour
  {
    internal const string ConnectionKey = "RuneStorage.ChestCrystalId";
    private const string PrepareMountRpc = "Runebound_PrepareMount";
    /// <summary>
    /// The chest's collider bounds in prefab-local space. They are serialized so that instances of
    /// the modified prefab keep the value set at install.
    /// </summary>
    [SerializeField] private Bounds body;
    [SerializeField] private int requiredTier;
    private float nextPrepare;
    private string registeredId;
    /// <summary>
    /// Maps each id to one endpoint; registering again under the same id replaces the earlier
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, RuneEndpoint> LoadedChests = new Dictionary<string, RuneEndpoint>();
    private static readonly HashSet<RuneEndpoint> AwaitingId = new HashSet<RuneEndpoint>();
    /// <summary>
    /// Only the four side faces; a crystal never mounts on the top or bottom.
    /// </summary>
    private static readonly Vector3[] FaceDirections = { Vector3.left, Vector3.right, Vector3.back, Vector3.forward };
    internal int RequiredTier => requiredTier;
    internal string ConnectionId => View && View.IsValid() ? View.GetZDO().GetString(ConnectionKey, "") : "";

    internal Container Chest { get; private set; }
    internal ZNetView View { get; private set; }
    internal bool CanLink => CanMount && View.IsOwner();
    internal bool CanMount => Chest && View && View.IsValid() && Player.m_localPlayer &&
                              Chest.m_privacy == Container.PrivacySetting.Public && RuneNetwork.WardAllows(transform.position);

    private void Awake()
    {
      Chest = GetComponent<Container>();
      View = GetComponent<ZNetView>();
    }

    private void Start()
    {
      var id = ConnectionId;
      if (!View || !View.IsValid()) return;
      View.Register(PrepareMountRpc, PrepareMountOnOwner);
      // Chests that already have an id are indexed at once, and the rest wait until Find matches
      // them.
      if (id.Length > 0) Register(id);
      else AwaitingId.Add(this);
    }

    private void OnDestroy()
    {
      AwaitingId.Remove(this);
      // The entry is removed only if it still points at this chest, so destroying a stale
      // duplicate does not unregister a newer one with the same id.
      if (registeredId != null && LoadedChests.TryGetValue(registeredId, out var current) && current == this)
        LoadedChests.Remove(registeredId);
    }

    internal static RuneEndpoint Find(string id)
    {
      if (string.IsNullOrEmpty(id)) return null;
      // The !chest test also catches a destroyed Unity object left in the dictionary.
      if (!LoadedChests.TryGetValue(id, out var chest) || !chest)
      {
        // A linear scan picks up chests whose id arrived through ZDO sync after Start.
        chest = AwaitingId.FirstOrDefault(part => part.ConnectionId == id);
        if (chest) chest.Register(id);
      }

      return chest;
    }

    internal bool PrepareMount()
    {
      // Ready when an id exists or this client owns the chest and can create one. Otherwise it
      // sends a rate-limited request and returns false, so the caller must retry.
      if (ConnectionId.Length > 0 || View.IsOwner()) return true;
      if (Time.unscaledTime >= nextPrepare)
      {
        nextPrepare = Time.unscaledTime + 1f;
        View.InvokeRPC(PrepareMountRpc);
      }

      return false;
    }

    private void PrepareMountOnOwner(long sender)
    {
      // The owner repeats the public check, ignores requests for chests that already have an id,
      // and ignores its own view if it is invalid.
      if (!View.IsValid() || !View.IsOwner() || Chest.m_privacy != Container.PrivacySetting.Public ||
          ConnectionId.Length > 0) return;
      EnsureConnectionId();
      // Pushes the updated ZDO to peers without waiting for normal sync.
      ZDOMan.instance.ForceSendZDO(View.GetZDO().m_uid);
    }

    internal string EnsureConnectionId()
    {
      var id = ConnectionId;
      if (id.Length == 0)
      {
        if (!View.IsOwner()) throw new InvalidOperationException("The chest owner must prepare the mount.");
        // The "N" format gives 32 hex digits without hyphens.
        id = Guid.NewGuid().ToString("N");
        View.GetZDO().Set(ConnectionKey, id);
      }

      // Also indexes a chest whose id already existed.
      Register(id);
      return id;
    }

    private void Register(string id)
    {
      AwaitingId.Remove(this);
      registeredId = id;
      LoadedChests[id] = this;
    }

    internal void GetMount(Vector3 hit, Vector3 normal, out Vector3 position, out Quaternion rotation)
    {
      // Scores each side face as 4 × dot(hit normal, world face direction) minus the distance from
      // the hit to the face centre. For a hit 0.3 units from the front face with a matching
      // normal, that is 4 − 0.3 = 3.7. A perpendicular side 0.5 units away scores 0 − 0.5 = −0.5.
      // Facing therefore outweighs small distance differences.
      var face = Vector3.forward;
      var localFace = body.center;
      var bestScore = float.NegativeInfinity;
      foreach (var direction in FaceDirections)
      {
        var candidate = body.center + Vector3.Scale(body.extents, direction);
        var score = 4f * Vector3.Dot(normal, transform.TransformDirection(direction)) -
                    Vector3.Distance(hit, transform.TransformPoint(candidate));
        // On a tie, the earlier direction in FaceDirections is kept.
        if (score <= bestScore) continue;
        bestScore = score;
        face = direction;
        localFace = candidate;
      }

      // The point is moved 0.015 units outward along the face, just off the surface.
      position = transform.TransformPoint(localFace + face * 0.015f);
      rotation = Quaternion.LookRotation(transform.TransformDirection(face), transform.up);
    }

    internal static void InstallChests()
    {
      // The array order sets the tiers: index i becomes tier i + 1, so the first prefab is tier 1
      // and the last is tier 4.
      string[] prefabs = { "piece_chest_wood", "piece_chest", "piece_chest_blackmetal", "piece_chest_grausten" };
      for (var i = 0; i < prefabs.Length; i++)
      {
        // The registered prefab is modified in place, so every chest later built from it carries
        // the endpoint.
        var clone = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabs[i]);
        var endpoint = clone.AddComponent<RuneEndpoint>();
        endpoint.requiredTier = i + 1;
        endpoint.body = LocalBounds(clone);
      }
    }

    private static Bounds LocalBounds(GameObject prefab)
    {
      // Only non-trigger box and mesh colliders count. Each corner goes from collider space to
      // world space to prefab space, so child transforms are included.
      var localBounds = new Bounds();
      var empty = true;
      foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
      {
        if (collider.isTrigger) continue;
        Bounds local;
        if (collider is BoxCollider box) local = new Bounds(box.center, box.size);
        else if (collider is MeshCollider mesh && mesh.sharedMesh) local = mesh.sharedMesh.bounds;
        else continue;

        for (var i = 0; i < 8; i++)
        {
          // Bits 0, 1 and 2 of i choose the sign on x, y and z, covering all 8 corners.
          var corner = new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
          var world = collider.transform.TransformPoint(local.center + Vector3.Scale(corner, local.extents));
          var point = prefab.transform.InverseTransformPoint(world);
          if (empty)
          {
            // The first point seeds the bounds; growing the default Bounds would wrongly include
            // the origin.
            localBounds = new Bounds(point, Vector3.zero);
            empty = false;
          }
          else localBounds.Encapsulate(point);
        }
      }

      if (empty) throw new InvalidOperationException("No chest collider on " + prefab.name);
      return localBounds;
    }
  }
}

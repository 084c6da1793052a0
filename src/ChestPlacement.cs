/*
 * Lets a rune crystal piece be placed only onto a matching chest endpoint, and binds the crystal
 * to that chest once it is placed. The ray-test postfix picks the endpoint under the cursor and
 * computes a snapped mount pose, keeping both in static fields. The transpiled ghost update moves
 * the preview ghost onto that pose and counts the endpoint's object as support. Its postfix marks
 * crystal ghosts with no mount as invalid and sets the hover text. The PlacePiece prefix checks
 * the same conditions again and publishes committingMount for the length of that call, so the
 * placed crystal's OnPlaced hook can bind to it.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace RuneStorage {
  internal static class ChestPlacement {
    /// <summary>
    /// Endpoint picked by the most recent ray test, cleared at the start of every test, so a failed
    /// aim never leaves the previous frame's mount behind.
    /// </summary>
    private static RuneEndpoint mount;
    /// <summary>
    /// Set only between the PlacePiece prefix and its finalizer, so BindPlacedCrystal binds only
    /// crystals created by that placement.
    /// </summary>
    private static RuneEndpoint committingMount;
    private static GameObject previewGhost;
    private static Vector3 mountPosition;
    private static Quaternion mountRotation;
    private static string previewText;
    private static readonly Action<Player, bool> SetGhostValid =
        AccessTools.MethodDelegate<Action<Player, bool>>(
            AccessTools.Method(typeof(Player), "SetPlacementGhostValid"));

    /// <summary>
    /// Replaces the ghost update's read of WearNTear.m_supports: the chosen endpoint's own object
    /// counts as support even when its flag is false, so a crystal can rest on a chest.
    /// </summary>
    private static bool Supports(WearNTear surface) {
      return surface.m_supports || (mount && mount.gameObject == surface.gameObject);
    }

    /// <summary>
    /// Moves only the ghost instance the ray test saw, so a stored pose is never applied to a ghost
    /// that was swapped since.
    /// </summary>
    private static void ApplyMount(GameObject ghost) {
      if (mount && ghost == previewGhost) {
        ghost.transform.SetPositionAndRotation(mountPosition, mountRotation);
      }
    }

    /// <summary>
    /// Outside a PlacePiece call committingMount is null, so a crystal placed any other way stays
    /// unbound.
    /// </summary>
    internal static void BindPlacedCrystal(RuneConnector crystal) {
      if (committingMount) {
        crystal.Bind(committingMount);
      }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.PieceRayTest))]
    private static class ReadHammerHit {
      private static void Postfix(bool __result, Piece piece, Vector3 point,
          Vector3 normal, GameObject ___m_placementGhost) {
        mount = null;
        previewGhost = ___m_placementGhost;
        previewText = null;
        // Ghosts without a RuneConnector get no mount and no text here; relay ghosts get their
        // text in the ghost-update postfix.
        if (!previewGhost || !previewGhost.TryGetComponent(out RuneConnector crystal)) { return; }
        if (!__result || !piece || !piece.TryGetComponent(out RuneEndpoint endpoint)) {
          previewText = "Aim at a matching chest"; return;
        }
        // The crystal's tier must equal the endpoint's RequiredTier exactly; a higher tier is
        // rejected too.
        if (crystal.Tier != endpoint.RequiredTier) {
          previewText = "Use the " + RuneNetwork.CrystalName(endpoint.RequiredTier); return;
        }
        if (!endpoint.CanMount) { previewText = "Chest access denied"; return; }
        // While PrepareMount reports false the waiting message shows, and the check runs again on
        // the next ray test.
        if (!endpoint.PrepareMount()) { previewText = "Preparing chest mount..."; return; }
        if (RuneConnector.HasMount(endpoint)) {
          previewText = "This chest already has a runestone"; return;
        }
        mount = endpoint;
        endpoint.GetMount(point, normal, out mountPosition, out mountRotation);
      }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    private static class MountCrystalGhost {
      private static IEnumerable<CodeInstruction> Transpiler(
          IEnumerable<CodeInstruction> instructions) {
        var code = new List<CodeInstruction>(instructions);
        var support = AccessTools.Field(typeof(WearNTear), nameof(WearNTear.m_supports));
        var field = AccessTools.Field(typeof(Player), "m_placementGhost");
        var zoneCheck = AccessTools.Method(typeof(Location), "IsInsideNoBuildLocation");
        int zone = code.FindIndex(instruction => instruction.Calls(zoneCheck));
        // The argument load must start four instructions before the IsInsideNoBuildLocation call,
        // with the m_placementGhost field read one instruction after it; otherwise the patch is
        // aborted instead of injecting at a wrong offset.
        if (zone < 4 || !code[zone - 3].LoadsField(field)) {
          throw new InvalidOperationException("Valheim placement zone check has changed.");
        }
        int start = zone - 4;
        // Inserts ldarg.0, ldfld m_placementGhost and a call to ApplyMount. The labels move to the
        // new first instruction, so branches that jumped to the zone check now run ApplyMount
        // first and the check sees the mounted position.
        code.InsertRange(start, new[] {
          new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[start]),
          new CodeInstruction(OpCodes.Ldfld, field),
          CodeInstruction.Call(typeof(ChestPlacement), nameof(ApplyMount))
        });
        int check = code.FindIndex(instruction => instruction.LoadsField(support));
        if (check < 0) { throw new InvalidOperationException("Valheim placement support check has changed."); }
        // A static call taking a WearNTear and returning bool leaves the stack just as the field
        // load did; only the first m_supports load is replaced.
        code[check].opcode = OpCodes.Call;
        code[check].operand = AccessTools.Method(typeof(ChestPlacement), nameof(Supports));
        return code;
      }

      private static void Postfix(Player __instance, GameObject ___m_placementGhost,
          ref Player.PlacementStatus ___m_placementStatus) {
        // If the ghost changed since the ray test, the stored text no longer applies.
        if (!___m_placementGhost || previewGhost != ___m_placementGhost) { previewText = null; return; }
        if (___m_placementGhost.TryGetComponent(out RuneConnector previewCrystal)) {
          // A crystal ghost with no mount is forced invalid, both in the status field and in the
          // ghost's look.
          if (!mount && ___m_placementStatus == Player.PlacementStatus.Valid) {
            ___m_placementStatus = Player.PlacementStatus.Invalid;
            SetGhostValid(__instance, false);
          }
          if (mount && ___m_placementStatus == Player.PlacementStatus.Valid) {
            previewText = RuneNetwork.DescribeCrystal(previewCrystal.Tier, mountPosition);
          }
        } else if (previewGhost.TryGetComponent(out RuneRelay _)) {
          Vector3? source = null;
          if (___m_placementStatus == Player.PlacementStatus.Valid) {
            // source stays null unless the ghost is valid, and a null source hides the line.
            previewText = RuneNetwork.DescribeRelay(previewGhost.transform.position, out source);
          }
          previewGhost.GetComponent<RelayPlacementLine>().Show(source);
        }
      }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    private static class CommitChestMount {
      /// <summary>
      /// __state keeps the outer committingMount, and the finalizer puts it back even if PlacePiece
      /// throws, so a nested or failed call leaves the earlier value.
      /// </summary>
      private static bool Prefix(Piece piece, Vector3 pos, out RuneEndpoint __state) {
        __state = committingMount;
        committingMount = null;
        if (!piece.TryGetComponent(out RuneConnector _)) { return true; }
        // Checks again at commit time: the placement must land within 0.01 units of the mount pose
        // (squared 0.0001). Returning false skips the original placement.
        if (!mount || !mount.CanMount || !mount.PrepareMount() ||
            (pos - mountPosition).sqrMagnitude >= 0.0001f ||
            RuneConnector.HasMount(mount)) {
          return false;
        }
        committingMount = mount;
        return true;
      }
      private static void Finalizer(RuneEndpoint __state) {
        committingMount = __state;
      }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
    private static class ShowConnectionStatus {
      private static void Postfix(Player player, TMPro.TextMeshProUGUI ___m_hoverName) {
        // The hover name is overridden only in place mode and only when there is a message.
        if (player && player.InPlaceMode() && previewGhost && !string.IsNullOrEmpty(previewText)) {
          ___m_hoverName.text = previewText;
        }
      }
    }
  }

  internal sealed class CrystalMountOnPlaced : MonoBehaviour, IPlaced {
    public void OnPlaced() { ChestPlacement.BindPlacedCrystal(GetComponent<RuneConnector>()); }
  }

  internal sealed class RelayPlacementLine : MonoBehaviour {
    private LineRenderer line;
    private Material material;

    /// <summary>
    /// A null source hides any existing line. The LineRenderer and its material are created lazily
    /// the first time a source is given.
    /// </summary>
    internal void Show(Vector3? source) {
      if (!source.HasValue) {
        if (line) { line.enabled = false; }
        return;
      }
      if (!line) {
        line = gameObject.AddComponent<LineRenderer>();
        material = new Material(Shader.Find("Sprites/Default"));
        line.sharedMaterial = material;
        line.startColor = new Color(1, .65f, .22f, .85f);
        line.endColor = new Color(1, .85f, .42f, .65f);
        line.widthMultiplier = .035f;
        line.positionCount = 2;
      }
      line.enabled = true;
      // Both ends are raised 0.65 units so the line does not lie on the ground.
      line.SetPosition(0, transform.position + Vector3.up * .65f);
      line.SetPosition(1, source.Value + Vector3.up * .65f);
    }

    /// <summary>
    /// The material was created by this component, so it is destroyed here with it.
    /// </summary>
    private void OnDestroy() { if (material) { Destroy(material); } }
  }
}

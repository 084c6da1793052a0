/*
 * Turns old pipe pieces that are still saved in the world into item refunds, using empty
 * persistent prefabs that each carry a material count. Once per second, the instance checks
 * whether this client owns it and the local player is within 12 units. If so, it drops that many
 * Wood and that many Runebound Cord items, then destroys the object.
 */
namespace RuneStorage;

using System.Collections;
using UnityEngine;

internal sealed class PendingMoveView
{
    internal ItemDrop.ItemData Item;
    internal int StorageDelta;
    internal int Incoming;
    internal Vector2i Destination;
    internal Vector2i Source;
    internal ZDOID Target;
}

internal sealed class LegacyPipeRefund : MonoBehaviour
{
    /// <summary>
    /// Refund sets these ZDO flags after a drop and skips any material whose flag is already set,
    /// so a piece that reloads before it's gone doesn't pay twice.
    /// </summary>
    private const string WoodRefunded = "RuneStorage.LegacyWoodRefunded";
    private const string BindingRefunded = "RuneStorage.LegacyBindingRefunded";
    [SerializeField]
    private int materials;

    internal static void Register()
    {
        // The second argument is how many of each material are dropped: 2 for Tee, Cross and
        // Manifold, 1 for the rest.
        Add("Conduit", 1);
        Add("HalfStraight", 1);
        Add("Riser", 1);
        Add("Elbow", 1);
        Add("UpElbow", 1);
        Add("DownElbow", 1);
        Add("Tee", 2);
        Add("Cross", 2);
        Add("Manifold", 2);
    }

    private static void Add(string name, int amount)
    {
        var prefabs = Jotunn.Managers.PrefabManager.Instance;
        var prefab = prefabs.CreateEmptyPrefab("RuneStorage_" + name, true);
        // Persistent, so saved instances keep loading and can still be refunded.
        prefab.GetComponent<ZNetView>().m_persistent = true;
        prefab.AddComponent<LegacyPipeRefund>().materials = amount;
        prefabs.AddPrefab(prefab);
    }

    private IEnumerator Start()
    {
        var view = GetComponent<ZNetView>();
        if (!view || !view.IsValid())
            yield break;

        var wait = new WaitForSeconds(1f);
        while (view.IsValid())
        {
            var player = Player.m_localPlayer;
            if (view.IsOwner() && player && !player.IsTeleporting()
                && (player.transform.position - transform.position).sqrMagnitude <= 12f * 12f
                && ObjectDB.instance)
            {
                var wood = ObjectDB.instance.GetItemPrefab("Wood");
                var binding = ObjectDB.instance.GetItemPrefab(RuneBinding.Prefab);
                if (wood && binding)
                {
                    var zdo = view.GetZDO();
                    var position = transform.position + Vector3.up * 0.15f;
                    Refund(zdo, wood, WoodRefunded, position - Vector3.right * 0.12f);
                    Refund(zdo, binding, BindingRefunded, position + Vector3.right * 0.12f);
                    Jotunn.Logger.LogInfo($"Refunded {materials} wood and {materials} Runebound Cord for {Utils.GetPrefabName(gameObject)} at {transform.position}.");
                    // Destroying the object ends the polling.
                    view.Destroy();
                    yield break;
                }
            }

            yield return wait;
        }
    }

    private void Refund(ZDO zdo, GameObject prefab, string receipt, Vector3 position)
    {
        if (zdo.GetBool(receipt, false))
            return;

        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        ItemDrop.DropItem(item, materials, position, Quaternion.identity);
        zdo.Set(receipt, true);
    }
}

/*
 * Registers a cord item cloned from the vanilla LinenThread prefab with a stack size of 100; the
 * plugin calls Register once during piece registration.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RuneStorage
{
  internal static class RuneBinding
  {
    internal const string Prefab = "RuneStorage_Binding";

    internal static void Register()
    {
      var config = new ItemConfig
      {
        Name = "Runebound Cord",
        Description = "Resin-bound cord recovered from old Runebound Storage pipes.",
      };

      var item = new CustomItem(Prefab, "LinenThread", config);
      item.ItemDrop.m_itemData.m_shared.m_maxStackSize = 100;
      ItemManager.Instance.AddItem(item);
    }
  }
}

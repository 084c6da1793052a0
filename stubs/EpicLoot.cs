// Stand-in for the Epic Loot add-on, another mod that no registry serves: a plug-in registered under
// its id with only the EpicLoot.API members the Runebound bridge calls. A magic item keeps its
// rarity index at the start of its MagicItemComponent custom data entry ("2" or "2;...").
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot
{
    [BepInPlugin("exampleauthor.mods.epicloot", "Epic Loot", "0.0.0")]
    public sealed class EpicLoot : BaseUnityPlugin { }

    public static class API
    {
        public const string MagicItemKey = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";
        private static readonly string[] Rarities = { "Magic", "Rare", "Epic", "Legendary", "Mythic" };

        public static int GetRarityCount() => Rarities.Length;
        public static string GetRarityDisplayNameByIndex(int index) => Rarities[index];

        public static bool TryGetRarity(ItemDrop.ItemData item, out int rarity)
        {
            rarity = -1;
            return item != null && item.m_customData.TryGetValue(MagicItemKey, out var data) &&
                int.TryParse(data.Split(';')[0], out rarity) && rarity >= 0 && rarity < Rarities.Length;
        }

        /// <summary>Enchanting materials: material items that carry a rarity.</summary>
        public static bool IsCraftingMaterial(ItemDrop.ItemData item) =>
            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material && TryGetRarity(item, out _);

        /// <summary>Shows the rarity behind an item's grid element, or hides it.</summary>
        public static void ApplyBackground(GameObject element, GameObject equipped, ItemDrop.ItemData item, bool isEquipped)
        {
            var background = element.transform.Find("magicItem")?.GetComponent<Image>();
            if (!background)
            {
                background = new GameObject("magicItem", typeof(RectTransform)).AddComponent<Image>();
                background.transform.SetParent(element.transform, false);
            }
            background.enabled = TryGetRarity(item, out var rarity);
            background.color = Color.Lerp(Color.white, Color.black, rarity / (float)Rarities.Length);
        }
    }
}

// Stand-in for Jotunn, the modding library the mod registers its pieces, items and prefabs
// through: configs, entities, managers and GUI factories, working on the stand-in game's
// ZNetScene, ObjectDB and piece tables.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
    public static class Logger
    {
        /// <summary>
        /// Unlike Jotunn, which writes through a BepInEx log source, this stub keeps every message
        /// in Lines and prints it to standard error.
        /// </summary>
        public static readonly List<string> Lines = new List<string>();
        public static void LogInfo(object data) { Lines.Add(data?.ToString()); Console.Error.WriteLine("[Info] " + data); }
        public static void LogWarning(object data) { Lines.Add(data?.ToString()); Console.Error.WriteLine("[Warning] " + data); }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { EnforceModOnClients = level; EnforceSameVersion = strictness; }
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string None = "";
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
    }

    public sealed class RequirementConfig
    {
        public string Item;
        public int Amount;
        public bool Recover;
    }

    public sealed class PieceConfig
    {
        public string Name, Description, PieceTable, CraftingStation;
        public List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();
        public void AddRequirement(string item, int amount, bool recover) =>
            Requirements.Add(new RequirementConfig { Item = item, Amount = amount, Recover = recover });
    }

    public sealed class ItemConfig
    {
        public string Name, Description;
    }
}

namespace Jotunn.Entities
{
    using Jotunn.Configs;
    using Jotunn.Managers;

    public sealed class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }
        /// <summary>Clones the base prefab into a new prefab named <paramref name="name"/> and applies the config.</summary>
        public CustomPiece(string name, string basePrefab, PieceConfig config)
            : this(PrefabManager.Instance.CreateClonedPrefab(name, basePrefab), false, config) { }
        /// <summary>Makes a piece of a prefab the mod built itself.</summary>
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab;
            Piece = PiecePrefab.GetComponent<Piece>() ?? PiecePrefab.AddComponent<Piece>();
            Config = config;
            Piece.m_name = config.Name;
            Piece.m_description = config.Description;
            Piece.m_craftingStation = string.IsNullOrEmpty(config.CraftingStation) ? null
                : ZNetScene.instance.GetPrefab(config.CraftingStation)?.GetComponent<CraftingStation>();
            Piece.m_resources = config.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>()
                    ?? throw new InvalidOperationException("Unknown requirement " + r.Item),
                m_amount = r.Amount, m_recover = r.Recover,
            }).ToArray();
        }
    }

    public sealed class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomItem(string name, string basePrefab, ItemConfig config)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData = ItemDrop.m_itemData.Clone();
            ItemDrop.m_itemData.m_shared = ItemDrop.m_itemData.m_shared.Clone();
            ItemDrop.m_itemData.m_shared.m_name = config.Name;
            ItemDrop.m_itemData.m_shared.m_description = config.Description;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private static GameObject container;

        /// <summary>Inactive root that keeps prefabs out of the running scene.</summary>
        internal static Transform Container
        {
            get
            {
                if (!container) { container = new GameObject("Prefabs"); container.SetActive(false); }
                return container.transform;
            }
        }

        /// <summary>Raised by the host once ZNetScene and ObjectDB hold the vanilla prefabs.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name) =>
            (ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null) ?? (ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null);

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var source = GetPrefab(baseName) ?? throw new InvalidOperationException("No prefab " + baseName);
            var clone = UnityEngine.Object.Instantiate(source, Container);
            clone.name = name;
            return clone;
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Container, false);
            if (addZNetView) prefab.AddComponent<ZNetView>();
            return prefab;
        }

        public void AddPrefab(GameObject prefab) => ZNetScene.instance.AddPrefab(prefab);
    }

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        /// <summary>
        /// Jotunn holds added pieces until the game loads its prefabs and piece tables. This stub
        /// adds the prefab and the table entry at once, and returns false when no item named by
        /// PieceTable carries build pieces.
        /// </summary>
        public bool AddPiece(CustomPiece piece)
        {
            ZNetScene.instance.AddPrefab(piece.PiecePrefab);
            var table = ObjectDB.instance.GetItemPrefab(piece.Config.PieceTable)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (table == null) return false;
            table.m_pieces.Add(piece.PiecePrefab);
            return true;
        }
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public bool AddItem(CustomItem item)
        {
            ObjectDB.instance.AddItem(item.ItemPrefab);
            ZNetScene.instance.AddPrefab(item.ItemPrefab);
            return true;
        }
    }

    public sealed class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        /// <summary>Nothing is rendered: a blank icon stands for the picture.</summary>
        public Sprite Render(GameObject target) => Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
    }

    /// <summary>Builds plain UI controls under a parent.</summary>
    public sealed class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        private static GameObject Control(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }

        /// <summary>
        /// The draggable argument is ignored here; Jotunn adds a drag handler to the panel when it
        /// is true.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            var panel = Control("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            panel.AddComponent<Image>();
            return panel;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var button = Control(text, parent, anchorMin, anchorMax, position, width, height);
            button.AddComponent<Image>();
            button.AddComponent<Button>();
            var label = Control("Text", button.transform, Vector2.zero, Vector2.one, Vector2.zero, width, height);
            label.AddComponent<Text>().text = text;
            return button;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            var go = Control("InputField", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            var field = go.AddComponent<InputField>();
            field.contentType = contentType;
            var placeholder = Control("Placeholder", go.transform, Vector2.zero, Vector2.one, Vector2.zero, width, height).AddComponent<Text>();
            placeholder.text = placeholderText;
            placeholder.fontSize = fontSize;
            field.placeholder = placeholder;
            field.textComponent = Control("Text", go.transform, Vector2.zero, Vector2.one, Vector2.zero, width, height).AddComponent<Text>();
            return go;
        }

        /// <summary>
        /// fontSize is ignored here; Jotunn applies it to the dropdown's text.
        /// </summary>
        public GameObject CreateDropDown(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, int fontSize, float width, float height)
        {
            var go = Control("Dropdown", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            go.AddComponent<Dropdown>();
            return go;
        }
    }
}

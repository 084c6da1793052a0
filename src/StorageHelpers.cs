using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RuneStorage
{
  /// <summary>Reads the mod's embedded meshes: "o Name" starts a mesh, "v x y z" adds a vertex and
  /// "f a b c" a triangle of 1-based vertex numbers counted across the whole file.</summary>
  internal static class StorageModel
  {
    internal static List<(string path, Mesh mesh)> Load(string resource)
    {
      var meshes = new List<(string path, Mesh mesh)>();
      var all = new List<Vector3>();
      string name = null;
      var first = 0;
      var triangles = new List<int>();
      void Finish()
      {
        if (name == null) return;
        var mesh = new Mesh { name = name, vertices = all.Skip(first).ToArray() };
        mesh.SetTriangles(triangles.ToArray(), 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        meshes.Add((name, mesh));
      }

      using var stream = typeof(StorageModel).Assembly.GetManifestResourceStream(resource)
        ?? throw new InvalidOperationException("Missing resource " + resource);
      using var reader = new StreamReader(stream);
      for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
      {
        var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) continue;
        float Number(int index) => float.Parse(parts[index], CultureInfo.InvariantCulture);
        switch (parts[0])
        {
          case "o":
            Finish();
            name = parts[1]; first = all.Count; triangles.Clear();
            break;
          case "v":
            all.Add(new Vector3(Number(1), Number(2), Number(3)));
            break;
          case "f":
            for (var i = 1; i <= 3; i++) triangles.Add(int.Parse(parts[i], CultureInfo.InvariantCulture) - 1 - first);
            break;
        }
      }
      Finish();
      return meshes;
    }
  }

  internal static class StorageTransfer
  {
    /// <summary>The same item: name, quality, variant and world level.</summary>
    internal static bool SameItem(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
      a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_variant == b.m_variant &&
      a.m_worldLevel == b.m_worldLevel;

    /// <summary>The same item carrying the same value, or none, under one custom data key.</summary>
    internal static bool SameItem(ItemDrop.ItemData a, ItemDrop.ItemData b, string customDataKey)
    {
      a.m_customData.TryGetValue(customDataKey, out var first);
      b.m_customData.TryGetValue(customDataKey, out var second);
      return SameItem(a, b) && first == second;
    }

    /// <summary>Two stacks that may merge: stackable, the same item and the same custom data.</summary>
    internal static bool Matches(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
      a.m_shared.m_maxStackSize > 1 && SameItem(a, b) && a.m_customData.Count == b.m_customData.Count &&
      a.m_customData.All(entry => b.m_customData.TryGetValue(entry.Key, out var value) && value == entry.Value);

    /// <summary>
    /// Moves up to amount of item into the targets, topping up matching stacks before taking empty
    /// slots, and returns how much moved. An equipped item does not move.
    /// </summary>
    internal static int Move(Inventory from, ItemDrop.ItemData item, IEnumerable<Inventory> targets, int amount)
    {
      if (item.m_equipped || !from.ContainsItem(item)) return 0;
      var wanted = Math.Min(amount, item.m_stack);
      var left = wanted;
      var inventories = targets.Where(target => target != null && target != from).ToList();
      void Put(Inventory target, Vector2i slot, int count)
      {
        var portion = item.Clone();
        portion.m_stack = count;
        target.AddItem(portion, count, slot.x, slot.y);
        left -= count;
      }

      foreach (var target in inventories)
        foreach (var stack in target.GetAllItems().Where(stack => Matches(stack, item)).ToList())
          if (left > 0 && stack.GetSpaceLeftInStack() > 0) Put(target, stack.m_gridPos, Math.Min(left, stack.GetSpaceLeftInStack()));
      foreach (var target in inventories)
        while (left > 0 && target.HaveEmptySlot()) Put(target, target.FindEmptySlot(), Math.Min(left, item.m_shared.m_maxStackSize));
      var moved = wanted - left;
      if (moved > 0) from.RemoveItem(item, moved);
      return moved;
    }
  }

  internal static class StorageSearch
  {
    /// <summary>
    /// Lower sorts first: 0 an exact name, 1 a name that starts with the query, 2 a later word that
    /// starts with it, 3 the query anywhere; -1 no match. An empty query matches every name.
    /// </summary>
    internal static int Score(string query, string name)
    {
      if (query.Length == 0) return 0;
      if (string.Equals(name, query, StringComparison.OrdinalIgnoreCase)) return 0;
      if (name.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return 1;
      if (name.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) return -1;
      var words = name.Split(' ', '-');
      return words.Any(word => word.StartsWith(query, StringComparison.OrdinalIgnoreCase)) ? 2 : 3;
    }
  }
}

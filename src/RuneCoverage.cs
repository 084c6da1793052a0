/*
 * Finds which relays carry a lectern's signal by flood-filling from the lectern through relays
 * within 12 units of each other, using a snapshot taken at construction. FindSignal and InRange
 * then test points against the lectern and the relays still live.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RuneStorage
{
  /// <summary>A stateless view of lectern power and its finite distributed relays.</summary>
  internal sealed class RuneCoverage
  {
    internal readonly RuneLectern Lectern;
    internal readonly List<RuneRelay> Relays = new List<RuneRelay>();

    internal RuneCoverage(RuneLectern lectern)
    {
      Lectern = lectern;
      // Only relays reachable under ward rules when the object is built take part.
      var pending = RuneNetwork.Relays.Where(relay => relay.Reachable).ToList();
      // 144 is 12 squared, which lets the check compare squared distances without a square root.
      const float RangeSquared = 144f;
      void Add(Vector3 position)
      {
        // The loop runs backward, so RemoveAt does not skip the next entry.
        for (var i = pending.Count - 1; i >= 0; i--)
        {
          if ((pending[i].transform.position - position).sqrMagnitude > RangeSquared) continue;
          Relays.Add(pending[i]);
          pending.RemoveAt(i);
        }
      }

      Add(lectern.transform.position);
      // Count is re-read as Relays grows, which chains relays together: relay A 10 units from the
      // lectern and relay B 10 units from A but 20 from the lectern are both added.
      for (var index = 0; index < Relays.Count; index++) Add(Relays[index].transform.position);
    }

    internal void FindSignal(Vector3 position, ref Vector3? nearest, ref float distanceSquared)
    {
      // Keeps the caller's current best and replaces it only when a point is no farther away, so
      // calls can be chained across several coverages; an equal distance also replaces it.
      var source = nearest;
      var max = distanceSquared;
      void UseSource(Vector3 point)
      {
        var distance = (point - position).sqrMagnitude;
        if (distance > max) return;
        max = distance;
        source = point;
      }

      UseSource(Lectern.transform.position);

      foreach (var relay in Relays)
        if (relay.Live) UseSource(relay.transform.position);

      nearest = source;
      distanceSquared = max;
    }

    internal bool InRange(Vector3 position)
    {
      const float RangeSquared = 144f;
      // Uses the same 12-unit radius, but includes only relays that are still live.
      if ((Lectern.transform.position - position).sqrMagnitude <= RangeSquared) return true;
      foreach (var relay in Relays)
        if (relay.Live && (relay.transform.position - position).sqrMagnitude <= RangeSquared) return true;

      return false;
    }
  }
}

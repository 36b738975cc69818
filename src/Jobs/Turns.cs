using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Jobs;

/// <summary>
/// Who was served and when, remembered per world and shared by every villager. Choosing among many things to do then turns
/// through them instead of going back to the same one.
///
/// "Recent" here is Unity's Time.time. It is not a time of day and has nothing to do with the villagers' calendar. What is
/// remembered is dropped when the world is reset, through Core.WorldScoped, rather than by a timer here.
/// </summary>
internal static class Turns
{
    /// <summary>
    /// How long after being served a thing still counts as just served. The same span applies to staying at a thing and to a
    /// villager's own last work.
    /// </summary>
    internal const float StaySeconds = 90f;
    // Enough for a busy world, and small: it only stops the maps growing without bound within one world.
    private const int MostRemembered = 1024;

    /// <summary>When and where a thing was last served.</summary>
    private struct Visit
    {
        internal float At;
        internal Vector3 Where;
    }

    /// <summary>
    /// The last visit to each thing by anyone, keyed on the thing's own key. Many villagers comparing the same list read and
    /// write the same entries, and nothing is kept per villager.
    /// </summary>
    private static readonly Dictionary<ZDOID, Visit> ServedAt = new();

    /// <summary>
    /// The option each scope used last. The next time, it turns to another one if another one is usable.
    /// </summary>
    private static readonly Dictionary<ZDOID, string> LastOption = new();

    /// <summary>
    /// Where and when each villager last served something, kept apart from ServedAt so that an area the villager has just
    /// worked in can be marked to stay.
    /// </summary>
    private static readonly Dictionary<ZDOID, Visit> WorkedBy = new();

    #region Reused while ordering

    // Filled and read inside one call to Order or OrderAreas and nowhere else, so they are reused rather than allocated on every call.
    private static readonly List<float> OrderServed = new();
    private static readonly List<float> OrderDistance = new();
    private static readonly List<int> OrderNeed = new();

    #endregion

    /// <summary>
    /// Registered on first use of Turns. Until then nothing is remembered, so a reset before that
    /// has nothing to clear.
    /// </summary>
    static Turns()
    {
        WorldScoped.OnReset(Clear);
    }

    internal static void Served(ZDOID target, ZDOID by = default)
    {
        // Without a by, only ServedAt is written.
        if (target.IsNone()) return;
        ZDO zdo = Records.Zdo(target);
        // Gone already, so there is nothing to remember.
        if (zdo == null) return;
        Served(target, zdo.GetPosition(), by);
    }

    /// <summary>
    /// Takes a position rather than looking the thing up again, for callers that already hold it.
    /// </summary>
    internal static void Served(ZDOID target, Vector3 where, ZDOID by)
    {
        if (target.IsNone()) return;
        // At the cap, the stale entries are dropped first, and then the older half if that is not enough.
        if (ServedAt.Count >= MostRemembered) Prune();
        Visit visit = new(){ At = Time.time, Where = where };
        ServedAt[target] = visit;
        if (by.IsNone()) return;
        // The worker's own last work. At the cap, that map is simply cleared.
        if (WorkedBy.Count >= MostRemembered) WorkedBy.Clear();
        // The same visit goes into both maps, so the two times agree.
        WorkedBy[by] = visit;
    }

    /// <summary>When the thing was last served by anyone, or zero when it has not been served since the world was reset.</summary>
    internal static float LastServed(ZDOID target)
    {
        Visit visit;
        return ServedAt.TryGetValue(target, out visit) ? visit.At : 0f;
    }

    /// <summary>
    /// Orders a list without regard to how much is still to be done at each entry.
    /// </summary>
    internal static void Order<T>(List<T> list, Func<T, ZDOID> idOf, bool stay = false) => Order(list, idOf, null, stay);

    /// <summary>
    /// Hands TurnOrderRules the need, the last time served and the place in the list of each entry, and puts the list in the
    /// order that comes back.
    /// </summary>
    /// <param name="secondsLeft">
    /// How much is still to be done at a thing, in seconds of work, banded by TurnOrderRules.NeedBand. Null when need plays no part.
    /// </param>
    /// <param name="stay">
    /// When set, a thing served less than <see cref="StaySeconds"/> ago is marked with -1 in place of its time.
    /// </param>
    internal static void Order<T>(List<T> list, Func<T, ZDOID> idOf, Func<T, double> secondsLeft, bool stay = false)
    {
        if (list == null || list.Count < 2) return;
        float now = Time.time;
        OrderServed.Clear();
        OrderDistance.Clear();
        OrderNeed.Clear();
        for (int i = 0; i < list.Count; i++)
        {
            float at = LastServed(idOf(list[i]));
            // A thing never served reads zero and is not marked, whatever stay says. With
            // StaySeconds at 90, served at 100 and asked at 150 gives -1, and asked at 200 gives
            // 100.
            OrderServed.Add(stay && at > 0f && now - at <= StaySeconds ? -1f : at);
            OrderDistance.Add(i);
            OrderNeed.Add(secondsLeft == null ? 0 : TurnOrderRules.NeedBand(secondsLeft(list[i])));
        }
        int[] perm = TurnOrderRules.Order(OrderNeed, OrderServed, OrderDistance);
        // Built in a new list first, because the permutation indexes the list as it was.
        List<T> reordered = new(list.Count);
        foreach (int permIdx in perm) reordered.Add(list[permIdx]);
        list.Clear();
        list.AddRange(reordered);
    }

    /// <summary>
    /// Orders the areas from the first index on by the last time anyone served something inside each one, the same way Order
    /// handles any other list. The areas before the first index are left where they are. An area holding this villager's own
    /// work from less than <see cref="StaySeconds"/> ago is marked to stay.
    /// </summary>
    internal static void OrderAreas(List<WorkArea> areas, int first, ZDOID villager)
    {
        // With nothing remembered, every area would read zero, and the list is left as it is.
        if (areas == null || areas.Count - first < 2 || ServedAt.Count == 0) return;
        float now = Time.time;
        // Where this villager has just worked is marked with -1, like a stay in Order.
        bool stay;
        Visit last;
        stay = WorkedBy.TryGetValue(villager, out last) && now - last.At <= StaySeconds;
        OrderServed.Clear();
        OrderDistance.Clear();
        for (int i = first; i < areas.Count; i++)
        {
            float at = 0f;
            // Every remembered visit is checked against every area, so the cost is areas times
            // entries, at most 1024 of them each.
            foreach (Visit visit in ServedAt.Values)
            {
                // The latest service inside the area, found by looking at every remembered one.
                if (visit.At > at && areas[i].Contains(visit.Where)) at = visit.At;
            }
            // last is read only when stay is set, which means TryGetValue found it.
            OrderServed.Add(stay && areas[i].Contains(last.Where) ? -1f : at);
            OrderDistance.Add(i);
        }
        int[] perm = TurnOrderRules.Order(OrderServed, OrderDistance);
        List<WorkArea> reordered = new(perm.Length);
        // The permutation counts positions in the lists handed over, which begin at first, so
        // first is added back.
        foreach (int permIdx in perm) reordered.Add(areas[first + permIdx]);
        for (int j = 0; j < reordered.Count; j++) areas[first + j] = reordered[j];
    }

    /// <summary>
    /// Only reads. The choice is not recorded until Used is called, so without that call the turn
    /// never moves on. Returns null when TurnOrderRules.Next gives a negative index.
    /// </summary>
    internal static string Next(ZDOID scope, IList<string> options, Func<string, bool> usable)
    {
        // Null when the scope has not used anything yet.
        string last;
        LastOption.TryGetValue(scope, out last);
        int index = TurnOrderRules.Next(options, last, usable);
        return index < 0 ? null : options[index];
    }

    /// <summary>
    /// Records the option a scope used, so that Next turns past it the next time.
    /// </summary>
    internal static void Used(ZDOID scope, string option)
    {
        // A missing scope or an empty option is not recorded.
        if (scope.IsNone() || string.IsNullOrEmpty(option)) return;
        // At the cap, everything is forgotten rather than only part of it.
        if (LastOption.Count >= MostRemembered) LastOption.Clear();
        LastOption[scope] = option;
    }

    /// <summary>
    /// Drops what was served more than fifteen minutes ago. If the map is still full after that, it also drops the older half
    /// of what is left.
    /// </summary>
    private static void Prune()
    {
        // Nine hundred seconds of Time.time. Early in a session the cutoff is negative and nothing
        // counts as stale, so only the halving can make room.
        float cutoff = Time.time - 900f;
        // Collected before removing rather than removing while enumerating.
        List<KeyValuePair<ZDOID, Visit>> stale = new(ServedAt);
        foreach (KeyValuePair<ZDOID, Visit> pair in stale)
        {
            if (pair.Value.At < cutoff) ServedAt.Remove(pair.Key);
        }

        if (ServedAt.Count < MostRemembered) return;
        stale = new(ServedAt);
        stale.Sort((a, b) => a.Value.At.CompareTo(b.Value.At));
        // With 1024 fresh entries, the 512 served longest ago are dropped.
        for (int i = 0; i < stale.Count / 2; i++) ServedAt.Remove(stale[i].Key);
    }

    private static void Clear()
    {
        ServedAt.Clear();
        LastOption.Clear();
        WorkedBy.Clear();
    }
}

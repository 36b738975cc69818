using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// Room in chests that carriers have claimed for what they're bringing, per chest and kind of item,
    /// so two of them don't head for the same last space.
    /// </summary>
    internal static class Bookings
    {
        private const int MostRemembered = 1024;

        private static readonly Dictionary<(ZDOID, string), List<Booking>> Held = new Dictionary<(ZDOID, string), List<Booking>>();

        static Bookings() => WorldScoped.OnReset(Held.Clear);

        /// <summary>What an item is, as far as sharing a stack goes - its name, quality and world level.</summary>
        internal static string KindOf(ItemDrop.ItemData item) =>
            item == null ? string.Empty : Carrying.NameOf(item) + "|" + item.m_quality + "|" + item.m_worldLevel;

        /// <summary>Books room for this many, replacing whatever this carrier had booked there before.</summary>
        internal static void Hold(Villager by, ZDOID chest, string kind, int count)
        {
            if (by == null || chest.IsNone() || string.IsNullOrEmpty(kind) || count <= 0) return;
            // Passing the key cap drops every booking at once; carriers simply re-book on their
            // next renewal.
            if (Held.Count >= MostRemembered) Held.Clear();
            (ZDOID, string) key = (chest, kind);
            if (!Held.TryGetValue(key, out List<Booking> booked)) Held[key] = booked = new List<Booking>();
            float now = Time.time;
            for (int i = booked.Count - 1; i >= 0; i--)
            {
                // The carrier's own old booking and any expired ones are swept out here, so every
                // carrier holds at most one entry per key.
                if (ReferenceEquals(booked[i].By, by) || !BookingRules.Live(now, booked[i].At)) booked.RemoveAt(i);
            }
            booked.Add(new Booking { By = by, Count = count, At = now });
        }

        /// <summary>How much of this kind everyone but <paramref name="asker"/> still has booked at the chest.</summary>
        internal static int ByOthers(ZDOID chest, string kind, Villager asker)
        {
            if (chest.IsNone() || string.IsNullOrEmpty(kind)) return 0;
            if (!Held.TryGetValue((chest, kind), out List<Booking> booked)) return 0;
            float now = Time.time;
            int total = 0;
            foreach (Booking booking in booked)
            {
                // Expired entries are skipped but left in place; they're only removed the next
                // time someone holds on that key.
                if (ReferenceEquals(booking.By, asker) || !BookingRules.Live(now, booking.At)) continue;
                total += booking.Count;
            }
            return total;
        }

        private struct Booking
        {
            internal Villager By;
            internal int Count;
            internal float At;
        }
    }
}

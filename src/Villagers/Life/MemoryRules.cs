using System;
using System.Collections.Generic;

namespace Jalnolor.Villagers.Life
{
    /// <summary>
    /// Memories have weights and they FADE -- a feast is lovely for a while,
    /// then just a memory of a feast. Kept separate from LifeTalk so tests can
    /// age a memory past its half-life and prove the weight moves, and so
    /// /kolony wear can say how strongly a villager still feels something.
    /// </summary>
    internal static class MemoryRules
    {
        internal const int MostKept = 8;

        /// Losing a friend hurts most; small things fade within a day
        /// or two. Positive memories pull mood up.
        internal static int Weight(MemoryKind kind)
        {
            switch (kind)
            {
                case MemoryKind.Feast: return 12;
                case MemoryKind.FriendFell: return -20;
                case MemoryKind.NeighbourFell: return -6;
                case MemoryKind.RaidFoughtOff: return 6;
                case MemoryKind.Newcomer: return 3;
                case MemoryKind.Proud: return 6;
                case MemoryKind.CameHome: return 5;
                case MemoryKind.SleptRough: return -4;
                case MemoryKind.Partnered: return 15;
                case MemoryKind.Bickered: return -4;
                case MemoryKind.Welcomed: return 6;
                case MemoryKind.Remembrance: return 4;
                default: return 0;
            }
        }

        /// Days for a memory to lose half its pull.
        internal static float HalfLifeDays(MemoryKind kind)
        {
            switch (kind)
            {
                case MemoryKind.FriendFell: return 2f;
                case MemoryKind.Partnered: return 3f;
                case MemoryKind.Feast: return 1.5f;
                default: return 1f;
            }
        }

        /// What such a memory is ABOUT, said naturally ('lost a friend,
        /// someone', 'bickered with someone', 'became someone's partner').
        internal static string Words(MemoryKind kind, string about)
        {
            string who = string.IsNullOrEmpty(about) ? "someone" : about;
            switch (kind)
            {
                case MemoryKind.Feast: return "enjoyed a feast";
                case MemoryKind.FriendFell: return "lost a friend, " + who;
                case MemoryKind.NeighbourFell: return "saw " + who + " fall";
                case MemoryKind.RaidFoughtOff: return "the Kolony fought off an attack";
                case MemoryKind.Newcomer: return who + " joined the Kolony";
                case MemoryKind.Proud: return "got better at " + who;
                case MemoryKind.CameHome: return "came home from an expedition";
                case MemoryKind.SleptRough: return "slept on the ground";
                case MemoryKind.Partnered: return "became " + who + "'s partner";
                case MemoryKind.Bickered: return "bickered with " + who;
                case MemoryKind.Welcomed: return "was welcomed to the Kolony";
                case MemoryKind.Remembrance: return "remembered " + who + " at the hearth";
                default: return kind.ToString();
            }
        }

        /// How much this memory still pulls on mood RIGHT NOW, after fading
        /// (and scaled by the caller's scale).
        internal static float Now(MemoryKind kind, double at, double now,
            float dayLength, float scale = 1f)
        {
            // Time before the memory counts as zero, and a day length below 1 is treated as 1 to
            // avoid dividing by zero.
            double days = Math.Max(0.0, now - at) / Math.Max(1f, dayLength);
            // E.g. a Feast 1.5 days old pulls 12 * 0.5 = 6.
            return (float)(Weight(kind) * scale * Math.Pow(0.5, days / HalfLifeDays(kind)));
        }

        /// Keep the eight that still matter: faded ones go, and never more
        /// than eight are carried.
        /// When there are too many, the most-felt are kept.
        internal static void Add(List<Memory> memories, Memory memory, double now, float dayLength)
        {
            memories.Add(memory);
            // Faded memories under one point go first, including the new one if it weighs under 1.
            memories.RemoveAll(m => Math.Abs(Now(m.Kind, m.At, now, dayLength)) < 1f);
            if (memories.Count <= MostKept) return;
            // Sorted by felt strength descending, so the cut keeps the eight strongest and drops
            // the rest.
            memories.Sort((a, b) => Math.Abs(Now(b.Kind, b.At, now, dayLength))
                .CompareTo(Math.Abs(Now(a.Kind, a.At, now, dayLength))));
            memories.RemoveRange(MostKept, memories.Count - MostKept);
        }
    }
}

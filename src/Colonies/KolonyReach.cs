using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// How far a base reaches: the circle around its hearth, and beyond it the flags it has
    /// registered and the Kolony's work areas in service. Standing at the hearth is only the first
    /// of these - that is the Settlement's own AtHearth.
    /// </summary>
    internal static class KolonyReach
    {
        /// <summary>
        /// Each base's flag and work-area circles, made again when either list moves on, and at
        /// least every few seconds, since a flag's radius is kept on the flag and not in the list.
        /// </summary>
        private sealed class Entry
        {
            internal int Structures;
            internal int Areas;
            internal float At;
            internal readonly List<Circle> Circles = new List<Circle>();
        }

        private const float KeepSeconds = 2f;

        private static readonly Dictionary<ZDOID, Entry> Memo = new Dictionary<ZDOID, Entry>();

        static KolonyReach()
        {
            WorldScoped.OnReset(Memo.Clear);
        }

        internal static bool Covers(Settlement colony, Vector3 point)
        {
            if (!colony.IsValid) return false;
            if (colony.AtHearth(point)) return true;
            foreach (Circle area in AreasOf(colony.State, colony.Id))
            {
                if (area.Contains(point)) return true;
            }
            return false;
        }

        /// <summary>
        /// Adds the circles a hearth claims beyond its own radius: its flags, and its Kolony's work
        /// areas. Adds to what the list holds and clears nothing.
        /// </summary>
        internal static void CollectFlagAreas(ZDO hearth, List<Circle> into)
        {
            if (hearth == null) return;
            into.AddRange(AreasOf(new ColonyState(hearth), hearth.m_uid));
        }

        /// <summary>Whether any player Kolony this machine knows reaches the point.</summary>
        internal static bool AnyCovers(Vector3 point)
        {
            List<ZDO> hearths = new List<ZDO>();
            Kolony.Hearths(hearths);
            foreach (ZDO hearth in hearths)
            {
                if (Covers(new Settlement(new ColonyState(hearth), hearth.m_uid, hearth.GetPosition()), point)) return true;
            }
            return false;
        }

        private static List<Circle> AreasOf(ColonyState state, ZDOID id)
        {
            int structures = state.StructuresRevision;
            int areas = state.WorkAreasRevision;
            if (!id.IsNone() && Memo.TryGetValue(id, out Entry kept) && kept.Structures == structures
                && kept.Areas == areas && Time.time - kept.At < KeepSeconds)
            {
                return kept.Circles;
            }

            Entry entry = new Entry { Structures = structures, Areas = areas, At = Time.time };
            foreach (StructureRecord record in state.GetStructures())
            {
                // A paused flag claims nothing, as a paused work area does not.
                if ((record.Capabilities & StructureCapability.WorkArea) == 0
                    || (record.Settings != null && !record.Settings.InService)) continue;
                // A flag whose record is not here cannot say where it stands.
                ZDO flag = Records.Zdo(record.Id);
                if (flag != null) entry.Circles.Add(new Circle(flag.GetPosition(), WorkFlag.RadiusOf(flag)));
            }
            WorkAreas.Circles(state, entry.Circles);
            if (id.IsNone()) return entry.Circles;
            // Crude bound: past 128 bases the memo is emptied and filled again as asked.
            if (Memo.Count > 128) Memo.Clear();
            Memo[id] = entry;
            return entry.Circles;
        }
    }
}

using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers
{
    // What a villager reads of where they stand, asked the way Valheim asks it.
    //
    // The rest bonus needs two things: a roof (Cover's answer) and furniture inside
    // ten metres (Piece.GetAllComfortPiecesInRadius).

    /// <summary>
    /// Where a villager stands, in the words Valheim would use about them.
    /// </summary>
    internal static class Comfort
    {
        /// <summary>The cover a point needs to count as sheltered.</summary>
        private const float ShelteredAbove = 0.8f;

        /// <summary>
        /// A reading stays good for this long, so the raycasts are not repeated for a
        /// number that has not changed.
        /// </summary>
        private const float FreshnessSeconds = 5f;

        /// <summary>A villager who moved less than this has not changed address.</summary>
        private const float MovedMeters = 2f;

        /// <summary>How many furniture pieces are named in a reading — past this it is "and more".</summary>
        private const int NamedAtMost = 5;

        /// <summary>
        /// Keyed by villager ZDOID, with one entry each. It is handed to WorldScoped.OnReset so a
        /// new world starts empty.
        /// </summary>
        private static readonly Dictionary<ZDOID, Taken> Readings = new Dictionary<ZDOID, Taken>();
        /// <summary>
        /// A shared scratch list, cleared after each search so no Piece references linger between
        /// readings.
        /// </summary>
        private static readonly List<Piece> Nearby = new List<Piece>();

        static Comfort() => WorldScoped.OnReset(Readings.Clear);

        /// <summary>A villager's reading, remembered for a short while.</summary>
        internal static Reading For(ZDOID villager, Vector3 point)
        {
            // Reused only while under five seconds old and under two metres away. DistanceXZ
            // ignores height, so climbing in place keeps the old reading.
            if (Readings.TryGetValue(villager, out Taken remembered)
                && Time.time - remembered.At < FreshnessSeconds && Utils.DistanceXZ(remembered.Where, point) < MovedMeters)
            {
                return remembered.Reading;
            }

            Reading fresh = At(point);
            // A fresh reading overwrites the villager's entry, timed and placed at this call.
            Readings[villager] = new Taken { At = Time.time, Where = point, Reading = fresh };
            return fresh;
        }

        /// <summary>A reading at a point, for callers that have no ZDO to remember it on.</summary>
        internal static Reading At(Vector3 point)
        {
            bool sheltered = Sheltered(point);
            // The level comes from the game's own rested calculation, fed the same shelter answer
            // that Why uses.
            int level = SE_Rested.CalculateComfortLevel(sheltered, point);
            return new Reading { Level = level, Sheltered = sheltered, Why = Why(sheltered, point) };
        }

        /// <summary>
        /// The roof test: enough cover, and a roof overhead.
        /// </summary>
        internal static bool Sheltered(Vector3 point)
        {
            Cover.GetCoverForPoint(point, out float cover, out bool underRoof, 0.5f);
            // Non-short-circuit &: both parts must hold. Cover of exactly 0.8 counts, but any
            // cover without a roof reads unsheltered.
            return cover >= ShelteredAbove & underRoof;
        }

        /// <summary>
        /// What is in reach, named by comfort group rather than by piece, within the
        /// game's ten-metre comfort radius.
        /// </summary>
        private static string Why(bool sheltered, Vector3 point)
        {
            // Unsheltered returns before any furniture search is run.
            if (!sheltered) return "no roof overhead, so furniture counts for nothing";

            Nearby.Clear();
            Piece.GetAllComfortPiecesInRadius(point, 10f, Nearby);
            List<string> rooms = new List<string>();
            foreach (Piece piece in Nearby)
            {
                // Pieces that give no comfort are skipped.
                if (piece == null || piece.GetComfort() <= 0) continue;
                // Pieces in one comfort group share a name and are listed once. Ungrouped pieces
                // go by their localized name.
                string room = piece.m_comfortGroup == Piece.ComfortGroup.None
                    ? Localization.instance.Localize(piece.m_name) : piece.m_comfortGroup.ToString().ToLowerInvariant();
                // Keeps first-seen order and drops repeats.
                if (!rooms.Contains(room)) rooms.Add(room);
            }
            Nearby.Clear();

            if (rooms.Count == 0) return "sheltered, but nothing comfortable nearby";
            var being = new System.Text.StringBuilder("sheltered, with ");
            // For example, seven names give the first five, then ", and more".
            for (int index = 0; index < rooms.Count && index < NamedAtMost; index++)
            {
                if (index > 0) being.Append(", ");
                being.Append(rooms[index]);
            }
            if (rooms.Count > NamedAtMost) being.Append(", and more");
            return being.ToString();
        }

        /// <summary>One of these is kept per villager.</summary>
        private sealed class Taken
        {
            internal float At;
            internal Vector3 Where;
            internal Reading Reading;
        }

        /// <summary>Where a villager stands, in the vocabulary Valheim reasons with.</summary>
        internal struct Reading
        {
            /// <summary>The comfort level, as SE_Rested counts it.</summary>
            internal int Level;

            /// <summary>Whether there is a roof overhead.</summary>
            internal bool Sheltered;

            /// <summary>Why it reads well or badly.</summary>
            internal string Why;
        }
    }
}

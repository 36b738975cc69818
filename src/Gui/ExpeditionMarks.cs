using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Party;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>
    /// What outfits bring back, on the maps their bearer owns — 4.156.
    ///
    /// <para>There are two things a party brings back, and they are not the same kind: a
    /// find is somewhere, so it is pinned there; what a party <i>saw</i> of the world is
    /// not somewhere but an area, so it is drawn across the map overlay as its road and
    /// the zone it covered.</para>
    ///
    /// <para>The drawn list is rebuilt on every refresh: a marking kept between refreshes
    /// would be a copy that kept its colour after the thing it copied learned a new one.</para>
    /// </summary>
    internal static class ExpeditionMarks
    {
        internal static void Register()
        {
            MapOverlay.Add(Draw);
            // All four sets are per world, so a new world starts with no pins remembered and
            // nothing known.
            WorldScoped.OnReset(() => { Out.Clear(); Marked.Clear(); Known.Clear(); Seen_.Clear(); });
        }

        /// <summary>Start of a refresh: the records seen in the last refresh become the
        /// known ones, and what is drawn starts empty and refills. The pins already placed
        /// stay, and so does the memory of which finds were marked.</summary>
        internal static void Begin()
        {
            // What was known before this resolution is what it is judged against;
            // what was marked again is now known.
            Known.Clear();
            // Known becomes exactly the ids seen in the previous refresh, so a record missing from
            // one refresh loses its known status.
            foreach (string key in Seen_) Known.Add(key);
            Seen_.Clear();
            Out.Clear();
        }

        /// <summary>One record, as the map draws it. While a party is away its line is
        /// the outward leg from its start; afterwards it is the path it took.</summary>
        internal static void Seen(ExpeditionRecord record, Color tint)
        {
            if (record == null || Minimap.instance == null) return;
            Out.Add(new Shown { Record = record, Tint = tint,
                                Line = record.Phase == ExpeditionPhase.Outbound ? record.Outward(record.Start) : record.Path });
            // Recorded for the next Begin, not this one, so Known still holds only the previous
            // refresh.
            Seen_.Add(record.Id);

            // Computed for every record, but only used here once the party is no longer away.
            Circle seen = Expeditions.ZoneOf(record, out _);
            // Once a party is no longer away, the fog over what it saw is cleared.
            if (record.Phase != ExpeditionPhase.Outbound)
                Fog.Clear(seen.Centre, Mathf.Max(seen.Radius, Minimap.instance.m_exploreRadius));

            // A find on a record already known — what a return adds to a departure —
            // is news only the first time it is seen.
            bool news = Known.Contains(record.Id);
            // A record's first appearance sets news to false, so its initial finds are pinned
            // silently; only finds first seen on later refreshes produce a message.
            foreach (ExpeditionFind found in record.Found) Mark(record, found, news);
        }

        private static void Mark(ExpeditionRecord record, ExpeditionFind find, bool news)
        {
            string name = ExpeditionViews.FindLabel(find.Label);
            // Finds with no readable label are neither pinned nor remembered, so they are tried
            // again next refresh.
            if (string.IsNullOrEmpty(name)) return;
            // The same fact reads back the same way: once per place per fact.
            if (!Marked.Add(find.Label + "@" + Mathf.RoundToInt(find.At.x) + "," + Mathf.RoundToInt(find.At.z))) return;

            // No pin twice over where one is already there, ours or a signpost's.
            foreach (Minimap.PinData existing in Minimap.instance.m_pins)
                if (existing.m_save && existing.m_name == name && Utils.DistanceXZ(existing.m_pos, find.At) <= 40f) return;

            Minimap.instance.AddPin(find.At, Minimap.PinType.Icon3, name, true, false);
            if (news && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, record.Name + " found: " + name);
        }

        private static void Draw(MapOverlay map)
        {
            // As colony zones are: pick mode draws nothing but the address it gathers.
            if (MapPick.Active) return;
            foreach (Shown shown in Out)
            {
                ExpeditionRecord record = shown.Record;
                Color tint = shown.Tint;
                // The road — so a departed party's place can be found by finding its
                // line, whatever the wind did after.
                map.Path(shown.Line, new Color(tint.r, tint.g, tint.b, 0.45f), 3f);
                // Recomputed at draw time rather than stored in Shown, so the zone follows the
                // record's current state.
                Circle zone = Expeditions.ZoneOf(record, out _);
                map.Circle(zone.Centre, zone.Radius, tint, true, 2f);
            }
        }

        private struct Shown { internal ExpeditionRecord Record; internal Color Tint; internal List<Vector3> Line; }

        private static readonly List<Shown> Out = new List<Shown>();
        private static readonly HashSet<string> Marked = new HashSet<string>();
        private static readonly HashSet<string> Known = new HashSet<string>();
        private static readonly HashSet<string> Seen_ = new HashSet<string>();
    }
}

using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Net;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// A Kolony is one or more player hearths. The first is its capital and holds what is
    /// Kolony-wide; every other is a base that names the capital on its own record. A hearth
    /// that names no capital is a capital itself, and its id is the Kolony's id.
    /// </summary>
    internal static class Kolony
    {
        private const string PlayerHearth = "Jalnolor_ColonyHearth";
        private static readonly int PlayerHearthHash = PlayerHearth.GetStableHashCode();

        private static readonly int SortedKey = KolonyKeys.Sorted.GetStableHashCode();

        /// <summary>
        /// The capital's id as last written, tried first; the token is what finds the capital
        /// again once the ids have changed.
        /// </summary>
        private static readonly int CapitalKey = KolonyKeys.Capital.GetStableHashCode();
        private static readonly int CapitalTokenKey = KolonyKeys.CapitalToken.GetStableHashCode();

        /// <summary>
        /// How far in front of its hearth a base's people make their home.
        /// </summary>
        private const float BesideMeters = 3f;

        internal static bool IsPlayerHearth(ZDO zdo)
            => zdo != null && zdo.IsValid() && zdo.GetPrefab() == PlayerHearthHash;

        /// <summary>Whether the sorter has already made this hearth a capital, a base or a Kolony of nobody's.</summary>
        internal static bool Sorted(ZDO hearth) => hearth != null && hearth.GetBool(SortedKey);

        internal static void MarkSorted(ZDO hearth) => hearth?.Set(SortedKey, true);

        /// <summary>Whether the hearth is a base under some capital, found or not.</summary>
        internal static bool HasCapital(ZDO hearth)
            => hearth != null && hearth.GetString(CapitalTokenKey, string.Empty).Length > 0;

        /// <summary>
        /// The record holding the Kolony-wide values: the hearth itself for a capital, its capital
        /// for a base, and null for a base whose capital is not loaded here.
        /// </summary>
        internal static ZDO CapitalOf(ZDO hearth)
        {
            if (hearth == null) return null;
            if (!HasCapital(hearth)) return hearth;
            string token = hearth.GetString(CapitalTokenKey, string.Empty);
            ZDO capital = Records.Zdo(PersistentZdoReference.Resolve(token, hearth.GetZDOID(CapitalKey)));
            // Resolve hands back the written id when the token is found nowhere; a record there
            // that carries another name is not the capital.
            return capital != null && PersistentZdoReference.Get(capital) == token ? capital : null;
        }

        /// <summary>The Kolony's id: the capital's id, or the one last written where the capital is not loaded.</summary>
        internal static ZDOID IdOf(ZDO hearth)
        {
            if (hearth == null) return ZDOID.None;
            if (!HasCapital(hearth)) return hearth.m_uid;
            ZDO capital = CapitalOf(hearth);
            return capital != null ? capital.m_uid : hearth.GetZDOID(CapitalKey);
        }

        /// <summary>
        /// The Kolony of a hearth known only by its id: read off its record where it is loaded,
        /// off what the server mirrored otherwise, and the hearth's own id when neither knows it.
        /// </summary>
        internal static ZDOID IdOf(ZDOID hearth)
        {
            if (hearth.IsNone()) return ZDOID.None;
            ZDO record = Records.Zdo(hearth);
            if (record != null) return IdOf(record);
            ColonyGlimpse seen = ColonyMirror.Colony(hearth);
            return seen != null ? seen.KolonyUid : hearth;
        }

        /// <summary>Whether two hearths belong to one Kolony. None is of no Kolony.</summary>
        internal static bool Same(ZDOID a, ZDOID b)
            => !a.IsNone() && !b.IsNone() && IdOf(a) == IdOf(b);

        /// <summary>
        /// Whether a villager or structure lives at a base of the same Kolony as the given hearth.
        /// </summary>
        internal static bool Holds(ZDOID hearth, ZDO member)
            => member != null && Same(ColonyMembership.GetColony(member), hearth);

        /// <summary>Every player hearth the registry knows, sorted or not. The list is cleared first.</summary>
        internal static void Hearths(List<ZDO> into)
        {
            into.Clear();
            foreach (ZDO zdo in ColonyRegistry.ValidColonies())
            {
                if (IsPlayerHearth(zdo)) into.Add(zdo);
            }
        }

        /// <summary>
        /// Every sorted hearth of the Kolony, the capital among them. A hearth that is no player's,
        /// an NPC village's, is the one base of its own. The list is cleared first.
        /// </summary>
        internal static void Bases(ZDOID kolony, List<ZDO> into)
        {
            into.Clear();
            if (kolony.IsNone()) return;
            foreach (ZDO zdo in ColonyRegistry.ValidColonies())
            {
                bool ours = IsPlayerHearth(zdo) ? Sorted(zdo) && IdOf(zdo) == kolony : zdo.m_uid == kolony;
                if (ours) into.Add(zdo);
            }
        }

        /// <summary>
        /// The Kolony's base nearest to a point, measured flat, leaving out one hearth; null when it
        /// has no other.
        /// </summary>
        internal static ZDO NearestBase(ZDOID kolony, Vector3 near, ZDOID except = default)
        {
            List<ZDO> bases = new List<ZDO>();
            Bases(kolony, bases);
            ZDO best = null;
            float nearest = float.MaxValue;
            foreach (ZDO zdo in bases)
            {
                if (zdo.m_uid == except) continue;
                float away = Utils.DistanceXZ(zdo.GetPosition(), near);
                // Ties keep the first, so the same ground always gives the same base.
                if (away < nearest) { nearest = away; best = zdo; }
            }
            return best;
        }

        /// <summary>Where the hearth's people live: a few steps in front of it, the way it faces.</summary>
        internal static Vector3 Beside(ZDO hearth)
            => hearth == null ? Vector3.zero : hearth.GetPosition() + hearth.GetRotation() * Vector3.forward * BesideMeters;

        /// <summary>
        /// One loaded Colony for each Kolony: its capital where that is loaded, otherwise the first
        /// of its bases that is. A colony of no Kolony answers for itself.
        /// </summary>
        internal static IEnumerable<Colony> EachOnce()
        {
            List<Colony> chosen = new List<Colony>();
            Dictionary<ZDOID, int> at = new Dictionary<ZDOID, int>();
            foreach (Colony colony in Colony.Live())
            {
                ZDOID id = colony.State.KolonyId;
                if (id.IsNone()) id = colony.Id;
                if (!at.TryGetValue(id, out int index))
                {
                    at[id] = chosen.Count;
                    chosen.Add(colony);
                }
                else if (colony.Id == id) chosen[index] = colony;
            }
            return chosen;
        }

        /// <summary>Makes a hearth a base of the capital.</summary>
        internal static void Attach(ZDO hearth, ZDO capital)
        {
            if (hearth == null || capital == null || hearth == capital) return;
            string token = PersistentZdoReference.Ensure(capital);
            if (string.IsNullOrEmpty(token)) return;
            hearth.Set(CapitalKey, capital.m_uid);
            hearth.Set(CapitalTokenKey, token);
        }

        /// <summary>
        /// Makes a base the Kolony's capital. What the old capital held Kolony-wide moves onto it,
        /// when the old capital is still there to read; the other bases then name it as theirs.
        /// </summary>
        internal static void Promote(ZDO lost, ZDO target, List<ZDO> lineage)
        {
            if (target == null || !Ownership.Edit(target)) return;
            if (lost != null && lost != target)
            {
                foreach (string key in KolonyKeys.WideStrings)
                {
                    int hash = key.GetStableHashCode();
                    target.Set(hash, lost.GetString(hash, string.Empty));
                }
                foreach (string key in KolonyKeys.WideInts)
                {
                    int hash = key.GetStableHashCode();
                    target.Set(hash, lost.GetInt(hash, 0));
                }
                // The history kept in a record of its own follows the capital too.
                ChronicleStore.Repoint(lost, target);
            }

            target.Set(CapitalKey, ZDOID.None);
            target.Set(CapitalTokenKey, string.Empty);

            if (lineage == null) return;
            foreach (ZDO other in lineage)
            {
                // A base this machine may not write is left naming the old capital.
                if (other == null || other == target || other == lost || !Ownership.Edit(other)) continue;
                Attach(other, target);
            }
        }
    }
}

/*
 * Keeps each Kolony's member list as base64 ZPackage text on its ColonyState and answers who
 * belongs where. The list is decoded on every read and re-encoded on every change. A readable flag
 * tells an empty list from a damaged one, and Add, Remove and Rename leave a damaged list
 * untouched. IsMember caches player sets per Kolony id and rebuilds them when MembersRevision
 * changes. When ColonyMirror is in use and the record cannot be read, IsMember answers from mirror
 * glimpses instead. The cache is cleared on world reset.
 */
using System;
using System.Collections.Generic;
using Jalnolor.Core;

namespace Jalnolor.Colonies
{
    internal sealed class KolonyMember
    {
        internal long Player;
        internal string Name = string.Empty;
    }

    internal static class Membership
    {
        /// <summary>
        /// Version written as the first int of the encoded list; Decode rejects anything outside 1
        /// to Format.
        /// </summary>
        const int Format = 1;
        internal const int MostMembers = 64;

        internal static List<KolonyMember> Of(ColonyState kolony, out bool readable)
        {
            return Decode(kolony.IsValid ? kolony.MembersText : string.Empty, out readable);
        }

        /// <summary>
        /// Layout: a format int, a count int, then count pairs of a player long and a name string.
        /// Empty text is a readable empty list. A bad format or count, or a read that throws, gives
        /// an empty list with readable false. Entries with player 0 are dropped.
        /// </summary>
        internal static List<KolonyMember> Decode(string encoded, out bool readable)
        {
            var list = new List<KolonyMember>();
            readable = true;
            if (string.IsNullOrEmpty(encoded)) return list;
            readable = false;
            try
            {
                ZPackage pkg = new ZPackage(encoded);
                int format = pkg.ReadInt();
                if (format < 1 || format > Format) return list;
                int count = pkg.ReadInt();
                if (count < 0 || count > MostMembers) return list;
                for (int i = 0; i < count; i++)
                {
                    KolonyMember member = new KolonyMember { Player = pkg.ReadLong(), Name = pkg.ReadString() };
                    if (member.Player != 0) list.Add(member);
                }
            }
            catch (Exception e)
            {
                Log.Warning("[kolony] unreadable members list: " + e.Message);
                list.Clear();
                return list;
            }
            readable = true;
            return list;
        }

        internal static List<KolonyMember> Of(ColonyState kolony) { return Of(kolony, out _); }

        static string Encode(List<KolonyMember> members)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(members.Count);
            foreach (KolonyMember member in members)
            {
                pkg.Write(member.Player);
                pkg.Write(member.Name ?? string.Empty);
            }
            return pkg.GetBase64();
        }

        sealed class Roll
        {
            internal int Revision;
            internal readonly HashSet<long> Players = new HashSet<long>();
        }

        /// <summary>
        /// Player sets per Kolony id, each tagged with the MembersRevision it was built from.
        /// </summary>
        static readonly Dictionary<ZDOID, Roll> Known = new Dictionary<ZDOID, Roll>();

        static Membership()
        {
            WorldScoped.OnReset(Known.Clear);
        }

        internal static bool IsMember(ColonyState kolony, long player)
        {
            if (player == 0 || !kolony.IsValid) return false;

            ZDOID id = kolony.KolonyId;

            // When mirroring and the record cannot be read locally, membership comes from the
            // glimpse with the same id. An id with no glimpse counts as not a member.
            if (Net.ColonyMirror.InUse && !kolony.KolonyReadable)
            {
                foreach (Net.KolonyGlimpse glimpse in Net.ColonyMirror.World)
                {
                    if (glimpse.Id == id) return glimpse.Has(player);
                }
                return false;
            }
            int revision = kolony.MembersRevision;
            Roll roll;
            // The set is rebuilt when the id is None, uncached, or cached at another revision.
            // Sets for None ids are decoded on each call and never stored.
            if (!(!id.IsNone() && Known.TryGetValue(id, out roll) && roll.Revision == revision))
            {
                roll = new Roll { Revision = revision };
                foreach (KolonyMember member in Of(kolony)) roll.Players.Add(member.Player);
                if (!id.IsNone())
                {
                    // Past 128 entries the whole cache is cleared, which bounds its size; later
                    // lookups rebuild from the records.
                    if (Known.Count > 128) Known.Clear();
                    Known[id] = roll;
                }
            }
            return roll.Players.Contains(player);
        }

        /// <summary>
        /// Linear scan over the capitals; returns the first one whose list holds the player, or
        /// null.
        /// </summary>
        internal static ZDO KolonyOf(long player)
        {
            if (player == 0) return null;
            foreach (ZDO record in Capitals())
            {
                if (IsMember(new ColonyState(record), player)) return record;
            }
            return null;
        }

        internal static ZDOID LocalKolony(long player)
        {
            if (player == 0) return ZDOID.None;
            // Without the mirror the local records are searched; with it, the first glimpse
            // listing the player wins.
            if (!Net.ColonyMirror.InUse)
            {
                ZDO record = KolonyOf(player);
                return record != null ? record.m_uid : ZDOID.None;
            }
            foreach (Net.KolonyGlimpse glimpse in Net.ColonyMirror.World)
            {
                if (glimpse.Has(player)) return glimpse.Id;
            }
            return ZDOID.None;
        }

        internal static IEnumerable<ZDO> Capitals()
        {
            List<ZDO> hearths = new List<ZDO>();
            Kolony.Hearths(hearths);
            foreach (ZDO record in hearths)
            {
                if (IsCapital(record)) yield return record;
            }
        }

        /// <summary>
        /// A record counts as a capital only if it is a player hearth, Kolony.Sorted accepts it,
        /// and Kolony.HasCapital is false for it.
        /// </summary>
        static bool IsCapital(ZDO record)
        {
            return Kolony.IsPlayerHearth(record) && Kolony.Sorted(record) && !Kolony.HasCapital(record);
        }

        internal static bool Add(ColonyState kolony, long player, string name)
        {
            if (!kolony.IsValid || player == 0) return false;
            List<KolonyMember> members = Of(kolony, out bool readable);
            // Refusing an unreadable list stops the encode below from replacing damaged data with
            // a list of one member.
            if (!readable) return false;
            if (!MembershipRules.MayJoin(KolonyOf(player) != null, members.Count, MostMembers)) return false;
            members.Add(new KolonyMember { Player = player, Name = name ?? string.Empty });
            kolony.SetMembersText(Encode(members));
            return true;
        }

        internal static bool Remove(ColonyState kolony, long player)
        {
            List<KolonyMember> members = Of(kolony, out bool readable);
            // Returns false both when the list cannot be read and when the player was not on it;
            // nothing is written in either case.
            if (!readable || members.RemoveAll(m => m.Player == player) == 0) return false;
            kolony.SetMembersText(Encode(members));
            return true;
        }

        internal static void RefreshNames()
        {
            foreach (ZDO record in Capitals())
            {
                ColonyState kolony = new ColonyState(record);
                foreach (KolonyMember member in Of(kolony))
                {
                    // PlayerName is empty for players who cannot be located, and Rename ignores
                    // empty names. Stored names therefore survive while members are away.
                    Rename(kolony, member.Player, MembershipActs.PlayerName(member.Player));
                }
            }
        }

        internal static void Rename(ColonyState kolony, long player, string name)
        {
            if (name == null || name.Length == 0) return;
            List<KolonyMember> members = Of(kolony, out bool readable);
            KolonyMember member = readable ? members.Find(m => m.Player == player) : null;
            // Skipping a missing member or an unchanged name avoids re-encoding and rewriting the
            // list.
            if (member == null || member.Name == name) return;
            member.Name = name;
            kolony.SetMembersText(Encode(members));
        }
    }
}

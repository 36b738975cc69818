/*
 * Carries out invitations, answers, removals and claims of Kolony membership, and reports each
 * outcome to the players involved through ColonyCommands. Open invitations are kept in memory, one
 * per invited player, and cleared on world reset. Invite records an invitation and Answer consumes
 * it, using MembershipRules.Stands to tell whether it has lapsed. The list changes themselves go
 * through Membership.Add and Membership.Remove. Each completed join, leave or removal is logged
 * and written to ChronicleLog.
 */
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Net;
using UnityEngine;

namespace Jalnolor.Colonies
{
    internal static class MembershipActs
    {
        sealed class Invitation
        {
            internal ZDOID Kolony;
            internal long From;
            internal float At;
        }

        /// <summary>
        /// Open invitations keyed by the invited player's id; a newer invitation to the same player
        /// replaces the older one.
        /// </summary>
        static readonly Dictionary<long, Invitation> Asked = new Dictionary<long, Invitation>();

        internal const string InvitePrefix = "invite:";

        static MembershipActs()
        {
            WorldScoped.OnReset(Asked.Clear);
        }

        internal static void Invite(ColonyState kolony, long from, ZDOID character)
        {
            long player = PlayerOfCharacter(character);
            string name = PlayerName(player);
            List<KolonyMember> members = Membership.Of(kolony, out bool readable);
            // The inviter counts as a member only if the list is readable. A player of 0 means no
            // player id was found for the character, and it is passed as not present.
            InviteVerdict verdict = MembershipRules.Invite(
                readable && Membership.IsMember(kolony, from), player != 0, player == from,
                Membership.KolonyOf(player) != null, members.Count, Membership.MostMembers);
            switch (verdict)
            {
                case InviteVerdict.NotAMember:
                    ColonyCommands.TellPlayer(from, "Only a member of a Kolony can invite somebody to it.");
                    return;
                case InviteVerdict.Yourself:
                    ColonyCommands.TellPlayer(from, "You are already a member.");
                    return;
                case InviteVerdict.NotHere:
                    ColonyCommands.TellPlayer(from, "They are not in the world to be asked.");
                    return;
                case InviteVerdict.InAKolony:
                    ColonyCommands.TellPlayer(from, name + " already belongs to a Kolony, and would have to leave it first.");
                    return;
                case InviteVerdict.Full:
                    ColonyCommands.TellPlayer(from, kolony.Name + " has as many members as a Kolony may.");
                    return;
            }
            ZDOID who = kolony.KolonyId;
            // A standing invitation from another Kolony blocks this one until it lapses. Inviting
            // again to the same Kolony replaces the entry and restarts its time.
            if (Asked.TryGetValue(player, out Invitation standing)
                && standing.Kolony != who && MembershipRules.Stands(standing.At, Time.time))
            {
                ColonyCommands.TellPlayer(from, name + " has another invitation to answer first.");
                return;
            }
            Asked[player] = new Invitation { Kolony = who, From = from, At = Time.time };
            string inviter = PlayerName(from);
            ColonyCommands.SendInvitation(player, who, kolony.Name, inviter);
            ColonyCommands.TellPlayer(from, name + " has been asked to join " + kolony.Name + ".");
            Log.Info("[kolony] " + inviter + " invited " + name + " to '" + kolony.Name + "'");
        }

        internal static void Answer(long player, ZDOID kolony, bool accept)
        {
            // A missing, mismatched or lapsed invitation is dropped and the player is told to ask
            // again. A valid one is also removed before acting, so each invitation is answered at
            // most once.
            if (!Asked.TryGetValue(player, out Invitation asked) || asked.Kolony != kolony
                || !MembershipRules.Stands(asked.At, Time.time))
            {
                Asked.Remove(player);
                ColonyCommands.TellPlayer(player, "That invitation has lapsed. Ask them to invite you again.");
                return;
            }
            Asked.Remove(player);

            ZDO record = Records.Zdo(kolony);
            ColonyState state = new ColonyState(record);
            string name = PlayerName(player);
            // The Kolony record must still exist as a player hearth before either answer is acted
            // on.
            if (record == null || !Kolony.IsPlayerHearth(record))
            {
                ColonyCommands.TellPlayer(player, "That Kolony is no more.");
                return;
            }
            if (!accept)
            {
                ColonyCommands.TellPlayer(asked.From, name + " declined to join " + state.Name + ".");
                return;
            }
            // The inviter's membership is checked again at answer time, not only when inviting.
            if (!Membership.IsMember(state, asked.From))
            {
                ColonyCommands.TellPlayer(player, "Whoever invited you is no longer a member. Ask a member to invite you again.");
                return;
            }
            // Add can still refuse here: the list may be full or unreadable, or the player may now
            // be in another Kolony.
            if (!Membership.Add(state, player, name))
            {
                ColonyCommands.TellPlayer(player, "You could not be added to " + state.Name + ".");
                return;
            }
            Log.Info("[kolony] " + name + " joined '" + state.Name + "'");
            ChronicleLog.Event(kolony, name + " joined the Kolony");
            ColonyCommands.TellMembers(state, name + " joined " + state.Name + ".");
        }

        internal static void Remove(ColonyState kolony, long actor, long target)
        {
            // MayRemove gets both memberships. Actor and target may be the same player, and that
            // case is reported as leaving below.
            if (!MembershipRules.MayRemove(Membership.IsMember(kolony, actor), Membership.IsMember(kolony, target)))
            {
                ColonyCommands.TellPlayer(actor, "That is not a member of your Kolony.");
                return;
            }
            // Both names are taken before the removal, while the member's stored name is still in
            // the list for MemberName to fall back on.
            string who = MemberName(kolony, target);
            string kolonyName = kolony.Name;
            if (!Membership.Remove(kolony, target))
            {
                ColonyCommands.TellPlayer(actor, "The members list could not be changed just now.");
                return;
            }
            // The Kolony's villagers and the removed player are handed to BandDeployment.SendHome.
            Party.BandDeployment.SendHome(kolony.GetMembers(ColonyMemberKind.Villager), target);
            if (actor == target)
            {
                Log.Info("[kolony] " + who + " left '" + kolonyName + "'");
                ChronicleLog.Event(kolony.KolonyId, who + " left the Kolony");
                ColonyCommands.TellPlayer(target, "You left " + kolonyName + ".");
                ColonyCommands.TellMembers(kolony, who + " left " + kolonyName + ".");
            }
            else
            {
                Log.Info("[kolony] " + PlayerName(actor) + " removed " + who + " from '" + kolonyName + "'");
                ChronicleLog.Event(kolony.KolonyId, who + " was removed from the Kolony");
                ColonyCommands.TellPlayer(target, "You are no longer a member of " + kolonyName + ".");
                ColonyCommands.TellMembers(kolony, who + " is no longer a member of " + kolonyName + ".");
            }
        }

        /// <summary>
        /// Checks run in order: a valid player Kolony, not already a member, a known player, no
        /// other Kolony, then Add. said carries the message for the caller whichever way it ends.
        /// </summary>
        internal static bool Claim(ColonyState kolony, long player, out string said)
        {
            if (!kolony.IsValid)
            {
                said = "That is not a player's Kolony.";
                return false;
            }
            if (Membership.IsMember(kolony, player))
            {
                said = "You are a member of " + kolony.Name + " already.";
                return false;
            }
            if (player == 0)
            {
                said = "The server does not know who you are playing yet - try again in a moment.";
                return false;
            }
            if (Membership.KolonyOf(player) != null)
            {
                said = "You already belong to a Kolony - leave it first (Home, Members).";
                return false;
            }
            string name = PlayerName(player);
            if (!Membership.Add(kolony, player, name))
            {
                said = kolony.Name + "'s members list is full, or could not be read.";
                return false;
            }
            said = "You are a member of " + kolony.Name + " now.";
            Log.Info("[kolony] '" + kolony.Name + "' claimed by " + name);
            ChronicleLog.Event(kolony.KolonyId, name + " joined the Kolony as an admin");
            ColonyCommands.TellMembers(kolony, name + " joined " + kolony.Name + " as an admin.");
            return true;
        }

        static string MemberName(ColonyState kolony, long player)
        {
            KolonyMember member = Membership.Of(kolony).Find(m => m.Player == player);
            string live = PlayerName(player);
            // Prefers the live name, then the stored name, then a generic label. For example, an
            // absent player stored as Ana shows as Ana.
            return live.Length > 0 ? live : member != null && member.Name.Length > 0 ? member.Name : "A member";
        }

        internal static string PlayerName(long player)
        {
            // Empty when the party membership cannot locate the player.
            return Party.PartyMembership.TryLocate(player, out Party.PartyAnchor anchor) ? anchor.Name ?? string.Empty : string.Empty;
        }

        static long PlayerOfCharacter(ZDOID character)
        {
            ZDO zdo = Records.Zdo(character);
            // Reads the player id from the character's record; 0 when the record is missing or
            // holds no id.
            return zdo == null ? 0L : zdo.GetLong(ZDOVars.s_playerID, 0L);
        }
    }
}

/*
 * Pure checks for joining, inviting and removing kolony members, each deciding only from the
 * values the caller passes in.
 */
namespace Jalnolor.Colonies
{
    // The policy of a kolony's membership.
    internal static class MembershipRules
    {
        // How long an offer stands.
        internal const float InviteSeconds = 300f;

        internal static bool MayJoin(bool inAKolony, int members, int most) =>
            !inAKolony && members < most;

        /// <summary>
        /// Checks run in this order and the first failure wins, so a non-member inviting themself
        /// gets NotAMember rather than Yourself.
        /// </summary>
        internal static InviteVerdict Invite(
            bool inviterIsMember, bool targetHere, bool targetIsSelf,
            bool targetInAKolony, int members, int most)
        {
            if (!inviterIsMember)  return InviteVerdict.NotAMember;
            if (targetIsSelf)      return InviteVerdict.Yourself;
            if (!targetHere)       return InviteVerdict.NotHere;
            if (targetInAKolony)   return InviteVerdict.InAKolony;
            // A most of zero or less makes every otherwise valid invite Full, for example members
            // 0 and most 0.
            if (members >= most)   return InviteVerdict.Full;
            return InviteVerdict.Ok;
        }

        /// <summary>
        /// Inclusive at the edge: an offer made at 10 still stands at 310 but not at 310.5.
        /// </summary>
        internal static bool Stands(float madeAt, float now) =>
            now - madeAt <= InviteSeconds;

        internal static bool MayRemove(bool actorIsMember, bool targetIsMember) =>
            actorIsMember && targetIsMember;
    }
}

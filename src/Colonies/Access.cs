using Jalnolor.Core;
using Jalnolor.Net;

namespace Jalnolor.Colonies
{
    // Who may manage a colony, and who may have something done to its villagers: both come
    // down to being a member of that colony.
    internal static class Access
    {
        // The local player's id, or 0 while there is none.
        internal static long Me => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

        /// <summary>
        /// Every Can check below comes down to this membership test for the local player.
        /// </summary>
        internal static bool Mine(ColonyState state) => state.IsValid && Membership.IsMember(state, Me);

        internal static bool CanManage(ColonyState state) => state.IsValid && Mine(state);

        internal static bool CanRecruit(ColonyState state) => state.IsValid && Mine(state);
        internal static bool CanTransfer(ColonyState state) => state.IsValid && Mine(state);

        internal static bool CanOpenDetail(ColonyState state) => state.IsValid && Mine(state);

        // Whether a player is a member of that colony.
        internal static bool Allows(ColonyState state, long player) => state.IsValid && Membership.IsMember(state, player);

        internal static bool AllowsRecruit(ColonyState state, long player) => state.IsValid && Membership.IsMember(state, player);

        // Whether a specific player may have something done to this villager.
        internal static bool Allows(ZDO villager, long player)
        {
            // A villager whose colony record is not loaded here is refused to everyone.
            return TryHearth(villager, out var hearth) && Allows(hearth, player);
        }

        internal static bool AllowsTransfer(ZDO villager, long player)
        {
            return TryHearth(villager, out var hearth) && Membership.IsMember(hearth, player);
        }

        // The colony record the villager points to, as loaded in this world; false while
        // there is none.
        private static bool TryHearth(ZDO villager, out ColonyState state)
        {
            var hearth = Records.Zdo(ColonyMembership.GetColony(villager));
            // The state is built even from a null record. Callers read it only after a true
            // return.
            state = new ColonyState(hearth);
            return hearth != null;
        }

        // Whether the local player may change a piece of work belonging to a hearth. A piece
        // with no hearth is anyone's.
        internal static bool CanChangePieceOf(ZDOID hearth)
        {
            if (hearth.IsNone()) return true;
            // Judged by the record where it is loaded, or by what was last heard of it otherwise.
            var record = Records.Zdo(hearth);
            // The loaded record comes first. The mirror answers only when the record is not here.
            if (record != null) return CanManage(new ColonyState(record));
            var shown = ColonyMirror.Colony(hearth);
            if (shown != null) return CanManage(shown.State);
            // The mirror takes a moment after the answer: the local colony answers meanwhile.
            var mine = Membership.LocalKolony(Me);
            // When the local player has no colony, the answer is no.
            return !mine.IsNone() && Kolony.IdOf(hearth) == mine;
        }
    }
}

/*
 * Works out where a villager is from whom it follows and where a whole party is from its members.
 * Both answers come as PartyWhere, which maps to a Tone for colouring. Out treats every state
 * except Home as away.
 */
using System.Collections.Generic;
using Jalnolor.Ui;

namespace Jalnolor.Gui.Rules
{
    internal static class PartyStates
    {
        /// <summary>
        /// Being on its own wins over whom the villager follows, and 0 means it follows nobody. A
        /// zero local id never matches, so it reads as WithSomeone.
        /// </summary>
        internal static PartyWhere Of(long follows, long me, bool onItsOwn)
        {
            if (onItsOwn)
                return PartyWhere.OnItsOwn;
            if (follows == 0L)
                return PartyWhere.Home;
            return me != 0L && follows == me ? PartyWhere.WithYou : PartyWhere.WithSomeone;
        }

        /// <summary>
        /// WithYou wins at once and returns early. After it comes OnItsOwn, which replaces any
        /// earlier state, then the first other non-Home state seen. Home stays only if nothing else
        /// appears. Example: [Home, WithSomeone, OnItsOwn] gives OnItsOwn, and [WithSomeone, Home]
        /// gives WithSomeone. A null or empty input gives Home.
        /// </summary>
        internal static PartyWhere Of(IEnumerable<PartyWhere> members)
        {
            PartyWhere result = PartyWhere.Home;
            if (members == null)
                return result;
            foreach (PartyWhere member in members)
            {
                if (member == PartyWhere.WithYou)
                    return member;
                if (member == PartyWhere.OnItsOwn || result == PartyWhere.Home)
                    result = member;
            }
            return result;
        }

        internal static bool Out(PartyWhere where) => where != PartyWhere.Home;

        /// <summary>
        /// Only Home and WithYou get their own tone. Every other state shares Accent.
        /// </summary>
        internal static Tone ToneOf(PartyWhere where)
        {
            switch (where)
            {
                case PartyWhere.Home:
                    return Tone.Muted;
                case PartyWhere.WithYou:
                    return Tone.Good;
                default:
                    return Tone.Accent;
            }
        }
    }
}

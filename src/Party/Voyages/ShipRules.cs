namespace Jalnolor.Party.Voyages
{
    // What a ship's command is, and what the places that produce, apply and re-send one do about it -
    // pure rules, no world.
    internal static class ShipRules
    {
        // The format of the package, not of the voyage: a build that reads another build's ships
        // differently fails here, aloud, rather than sideways.
        internal const int Format = 1;
        // How long a holder that has not taken the word is given before it is sent again.
        internal const double ResendSeconds = 2.0;

        // A command applies only in a known format and with a newer revision than the ship carries.
        internal static ShipApply Accept(int format, int incoming, int carried)
            => format != Format ? ShipApply.UnknownFormat
                : incoming > carried ? ShipApply.Apply : ShipApply.Stale;

        // The course has its own number; an unchanged one is not applied again.
        internal static bool NewCourse(int incoming, int carried) => incoming != carried;

        // Sent again while the ship carries less than is wanted and the last send is old enough.
        internal static bool Resend(int desired, int carried, double sinceSent)
            => carried < desired && sinceSent >= ResendSeconds;

        /// <summary>
        /// One past the greater of the book's number and the ship's, so a ship that carries a
        /// higher number after a restart still takes it; book 3, carried 5 gives 6.
        /// </summary>
        internal static int Next(int book, int carried) => (book > carried ? book : carried) + 1;
        internal static bool InStep(int bookCourse, int carriedCourse) => bookCourse == carriedCourse;

        // The holder keeps the ship unless someone else is aboard and none of its own; the server takes
        // her when her holder is gone and she is on a voyage or crewed.
        internal static ShipHand Hand(bool holding, bool server, bool mineAboard, bool anyAboard, bool holderLive, bool voyage)
        {
            // A holder gives the ship up only when others are aboard and none of its own are.
            if (holding) return !mineAboard && anyAboard ? ShipHand.ToRider : ShipHand.Keep;
            if (server && !holderLive && (voyage || anyAboard)) return ShipHand.ToServer;
            return ShipHand.Keep;
        }
    }
}

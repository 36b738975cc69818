namespace Jalnolor.Jobs
{
    /// <summary>The arithmetic behind chest bookings.</summary>
    internal static class BookingRules
    {
        /// <summary>How long a booking holds without being renewed.</summary>
        internal const float BookingSeconds = 2f;

        /// <summary>The room left once what others have booked is taken off - never below none; unlimited stays unlimited.</summary>
        internal static int RoomLeft(int room, int bookedByOthers)
        {
            // int.MaxValue marks unlimited room; taking bookings off it would make it look finite.
            if (room == int.MaxValue) return room;
            // Negative bookings are treated as none. Room 10 with 4 booked leaves 6; with 12
            // booked it leaves 0.
            int left = room - (bookedByOthers > 0 ? bookedByOthers : 0);
            return left > 0 ? left : 0;
        }

        /// <summary>
        /// Inclusive, so a booking renewed exactly two seconds ago still counts.
        /// </summary>
        internal static bool Live(float now, float renewedAt) => now - renewedAt <= BookingSeconds;
    }
}

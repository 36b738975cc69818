/*
 * Predicates and constants for doors on a villager's route. Passable is the shared rule used by
 * both mesh omission and the door pass. CrossesDoorway tests a movement step against a door's
 * plane. The other predicates time when to consult, wait at, refuse and close doors.
 */
namespace Jalnolor.Villagers.Navigation;

/// <summary>The villager's way through a door, without Unity: which doors qualify, which way a door swings away, when to wait at one and when to close it behind.</summary>
internal static class DoorRules
{
        internal const float ConsultAfterSeconds = 1.5f;
        internal const float ProbeMeters = 2.5f;
        internal const float LookAheadSeconds = 0.3f;
        internal const float RetryCooldownSeconds = 8f;
        internal const float DoorwayClearMeters = 2f;
        internal const float RouteLookMeters = 3f;
        internal const float WaitMeters = 1.3f;
        internal const float MaxWaitSeconds = 2f;
        internal const float RefuseAfterSeconds = 6f;
        internal const float RefuseSeconds = 60f;
        internal const float DoorwaySlack = 0.3f;
        internal const float HalfWidthFallback = 0.6f;

        /// <summary>
        /// Keyed doors and interior doors never qualify.
        /// </summary>
        internal static bool Passable(bool keyed, bool interior) => !keyed && !interior;

        internal static bool OmitFromMesh(bool enabled, bool closed, bool keyed, bool interior, bool refused) =>
                enabled && closed && Passable(keyed, interior) && !refused;

        /// <summary>Whether the step from a to b crosses the doorway's plane within its half-width of the centre.</summary>
        internal static bool CrossesDoorway(float ax, float az, float bx, float bz,
                                            float cx, float cz, float nx, float nz, float halfWidth)
        {
                // These are the signed distances of a and b from the plane through c with normal
                // n. They are true lengths only when n is unit length.
                float da = (ax - cx) * nx + (az - cz) * nz;
                float db = (bx - cx) * nx + (bz - cz) * nz;
                // The same sign means both points lie on one side. Equal values mean the step runs
                // parallel to the plane. A step that ends exactly on the plane counts as a
                // crossing.
                if (da * db > 0f || da == db) return false;

                // t is the fraction of the step where it meets the plane. For example, da = 1 and
                // db = -3 give t = 0.25.
                float t = da / (da - db);
                float px = ax + (bx - ax) * t - cx;
                float pz = az + (bz - az) * t - cz;
                // This is the offset along the doorway, measured along (-nz, nx) from the centre,
                // with 0.3 m of slack added to the half-width.
                return System.Math.Abs(px * (-nz) + pz * nx) <= halfWidth + DoorwaySlack;
        }

        /// <summary>
        /// The villager waits only within 1.3 m, for less than 2 s in total, and only while the
        /// door is shut or opened less than 0.6 s ago.
        /// </summary>
        internal static bool WaitsAtDoor(float distance, bool open, float sinceOpened, float waited) =>
                distance <= WaitMeters && waited < MaxWaitSeconds && (!open || sinceOpened < SwingSeconds);

        internal const float SwingSeconds = 0.6f;

        internal static bool Refuses(bool stillClosed, float stalledSeconds) =>
                stillClosed && stalledSeconds >= RefuseAfterSeconds;

        internal static bool Consults(bool enabled, float stalledSeconds) =>
                enabled && stalledSeconds >= ConsultAfterSeconds;

        internal static bool Qualifies(bool closed, bool keyed, float sinceTried) =>
                closed && !keyed && sinceTried >= RetryCooldownSeconds;

        internal static bool SwingsAway(float dotForwardToUser) => dotForwardToUser < 0f;

        /// <summary>
        /// A delay of zero or less turns closing behind off altogether.
        /// </summary>
        internal static bool ClosesBehind(bool openedByUs, float sinceOpened, float delaySeconds, bool stillOpen,
                                          bool doorwayClear, bool sealedOpen) =>
                openedByUs && delaySeconds > 0f && sinceOpened >= delaySeconds && stillOpen && doorwayClear && !sealedOpen;
}

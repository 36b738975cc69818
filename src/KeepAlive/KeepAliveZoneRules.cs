using System;
using Jalnolor.Core;

namespace Jalnolor.KeepAlive
{
    // The decisions of the keep, as pure functions, so they can be tested without Unity. The keep
    // file holds the code that runs inside the game.
    //
    // The keep is a CIRCLE, which cannot reach farther in one direction than another.
    internal static class KeepAliveZoneRules
    {
        // The size of one zone, in metres.
        internal const float ZoneSize = 64f;

        // Why a villager is sent to keep its world: it belongs to the same colony, a player is
        // near, or it is watched. Any one of them is enough.
        internal static bool SendsVillager(bool sameKolony, bool near, bool watched)
        {
            // The non-short-circuit | evaluates all three. For plain bools the result is the same
            // as ||.
            return sameKolony | near | watched;
        }

        // The reach of a circle is its radius plus one zone.
        internal static float Reach(float radius)
        {
            // A radius of 100 gives a reach of 164 m.
            return radius + ZoneSize;
        }

        // A zone is "held" when it is touched by the circle of the given reach.
        internal static bool Holds(float dx, float dz, float reach)
        {
            return CircleRules.TouchesZone(dx, dz, reach);
        }

        // How many zones that reach holds. This is the bound on the work the keep puts on a tick.
        internal static int ZonesHeld(float radius)
        {
            float reach = Reach(radius);
            // The scanned square is one zone wider than the reach. For radius 100, the reach is
            // 164 and ceil(164 / 64) is 3, so ring is 4 and 9 × 9 = 81 offsets are tested.
            int ring = (int)Math.Ceiling(reach / ZoneSize) + 1;
            int held = 0;

            for (int dx = -ring; dx <= ring; dx++)
            {
                for (int dz = -ring; dz <= ring; dz++)
                {
                    // Offsets are whole zones converted to metres from the centre zone.
                    if (Holds(dx * ZoneSize, dz * ZoneSize, reach))
                    {
                        held++;
                    }
                }
            }

            return held;
        }

        // True when the server is running, the keep is switched on, it is not set to run when
        // empty, and no player has stepped in for the grace period.
        internal static bool IdleEmptyWorld(bool isServer, bool keepAliveOn,
            int players, float secondsSinceLastPlayer, float grace, bool runsWhenEmpty = false)
        {
            // players <= 0 treats a negative count as empty. Because the test is >=, a grace of 0
            // counts as idle as soon as no player is present.
            return isServer && keepAliveOn && !runsWhenEmpty
                && players <= 0 && secondsSinceLastPlayer >= grace;
        }

        // Whether villager instances stay registered (physics, nav, behaviours) or are released
        // for memory relief.
        internal static bool VillagersStayLoaded(bool alwaysLoaded, bool anyVillager, bool idleEmptyWorld)
        {
            return alwaysLoaded && anyVillager && !idleEmptyWorld;
        }

        // Ground truth for a FINISHED thing. When the ground is loaded the answer is certain.
        // When it isn't, the record's flag is honoured if the ground is held or not owned here,
        // or if the party is with it.
        internal static bool VillagerBuiltHere(bool built, bool groundLoaded, bool groundHeld,
            bool ownedHere, bool withParty)
        {
            // Loaded ground returns true even when built is false.
            if (groundLoaded)
            {
                return true;
            }

            if (!built)
            {
                return false;
            }

            // On unloaded ground a set flag stands if the ground is held, or is not owned here, or
            // the party is with it.
            return (groundHeld || !ownedHere) || withParty;
        }

    }
}

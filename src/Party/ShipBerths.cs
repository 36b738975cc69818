using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Party
{
    /// <summary>
    /// Where a berth actually is: on this vessel's own deck, read from the boat rather than from a
    /// hull table that is wrong for anything the player did not build. Geometry only; SailRules
    /// says what to do with the counts.
    /// </summary>
    internal static class ShipBerths
    {
        /// <summary>Seat indices the crew uses. Passengers take the vessel's own chairs, 0..n-1.</summary>
        internal const int HelmPlace = -2;

        private static readonly Dictionary<Ship, Chair[]> Seats = new Dictionary<Ship, Chair[]>();

        static ShipBerths()
        {
            // Cached arrays hold references to Chair objects of one world and are dropped with it.
            WorldScoped.OnReset(Seats.Clear);
        }

        /// <summary>
        /// The boat's own seats in a fixed order, cached, since a crew asks every tick.
        /// The helm chair is left out - it is both a berth and its own steering seat, and a man
        /// holding it sits twice otherwise.
        /// </summary>
        internal static Chair[] Of(Ship ship)
        {
            if (ship == null)
            {
                return System.Array.Empty<Chair>();
            }

            if (Seats.TryGetValue(ship, out Chair[] cached))
            {
                return cached;
            }

            // Destroyed boats compare equal to null in Unity and are swept once the cache passes
            // 32 entries; live boats are never evicted.
            if (Seats.Count > 32)
            {
                var gone = new List<Ship>();
                foreach (Ship k in Seats.Keys)
                {
                    if (k == null)
                    {
                        gone.Add(k);
                    }
                }
                foreach (Ship g in gone)
                {
                    Seats.Remove(g);
                }
            }

            Transform helm = ship.m_shipControlls != null ? ship.m_shipControlls.m_attachPoint : null;
            var found = new List<Chair>();
            // Inactive chairs are skipped; the order found here is what seat indices refer to, so
            // indices stay stable while the cache holds.
            foreach (Chair chair in ship.GetComponentsInChildren<Chair>(false))
            {
                if (chair == null || chair.m_attachPoint == null)
                {
                    continue;
                }

                // 0.36 is 0.6 squared: a chair within 0.6 m of the helm attach point is taken to
                // be the helm itself.
                if (helm != null && (chair.m_attachPoint.position - helm.position).sqrMagnitude < 0.36f)
                {
                    continue;
                }

                found.Add(chair);
            }

            return Seats[ship] = found.ToArray();
        }

        internal static Transform AttachOf(Ship ship, int place)
        {
            if (ship == null)
            {
                return null;
            }

            if (place == HelmPlace)
            {
                return ship.m_shipControlls != null ? ship.m_shipControlls.m_attachPoint : null;
            }

            Chair chair = Seat(ship, place);
            return chair != null ? chair.m_attachPoint : null;
        }

        internal static string PoseOf(Ship ship, int place)
        {
            if (ship == null)
            {
                return null;
            }

            if (place == HelmPlace)
            {
                return ship.m_shipControlls != null ? ship.m_shipControlls.m_attachAnimation : null;
            }

            Chair chair = Seat(ship, place);
            return chair != null ? chair.m_attachAnimation : null;
        }

        /// <summary>
        /// The helm counts as taken if vanilla already has a user, or a crewman claims it - there is
        /// exactly one wheel, so one sailor is enough.
        /// </summary>
        internal static bool HelmTaken(Ship ship, ZDOID shipId, Villager asker)
        {
            if (ship == null || ship.m_shipControlls == null)
            {
                // A boat with no controls has no helm to give, so it counts as taken.
                return true;
            }

            if (ship.m_shipControlls.HaveValidUser())
            {
                return true;
            }

            foreach (Villager v in Villager.Instances)
            {
                if (v == null || v == asker)
                {
                    continue;
                }

                VillagerState state = v.State;
                if (state.IsValid && state.AboardShip == shipId && state.ShipChair == HelmPlace)
                {
                    return true;
                }
            }

            return false;
        }

        internal static Chair Seat(Ship ship, int index)
        {
            Chair[] seats = Of(ship);
            // An index out of range, including HelmPlace and -1, gives no chair.
            return index >= 0 && index < seats.Length ? seats[index] : null;
        }

        internal static int Free(Ship ship, ZDOID shipId, Villager asker)
        {
            Chair[] seats = Of(ship);
            for (int i = 0; i < seats.Length; i++)
            {
                if (!Taken(seats[i], i, shipId, asker))
                {
                    return i;
                }
            }

            // -1 means every seat is taken; it is also the ShipChair value for standing.
            return -1;
        }

        /// <summary>
        /// A seat is taken if the engine's own use-state says so - which covers the player and
        /// anything that sat down before the crew existed - or another villager records it.
        /// </summary>
        internal static bool Taken(Chair seat, int index, ZDOID shipId, Villager asker)
        {
            if (seat == null)
            {
                return true;
            }

            if (seat.IsInUse())
            {
                return true;
            }

            foreach (Villager v in Villager.Instances)
            {
                if (v == null || v == asker)
                {
                    continue;
                }

                VillagerState state = v.State;
                if (state.IsValid && state.AboardShip == shipId && state.ShipChair == index)
                {
                    return true;
                }
            }

            return false;
        }

        internal static int Standing(ZDOID shipId, Villager asker)
        {
            int n = 0;
            foreach (Villager v in Villager.Instances)
            {
                if (v == null || v == asker)
                {
                    continue;
                }

                VillagerState state = v.State;
                // ShipChair -1 marks a villager standing on deck.
                if (state.IsValid && state.AboardShip == shipId && state.ShipChair == -1)
                {
                    n++;
                }
            }

            return n;
        }

        /// <summary>
        /// The deck as the engine counts it, from the half extents of the float collider, rather
        /// than another hardcoded footprint that is wrong for the next hull.
        /// </summary>
        internal static int StandingRoom(Ship ship)
        {
            if (ship == null || ship.m_floatCollider == null)
            {
                return 0;
            }

            // The collider size is full extents; half is what SailRules.StandingRoom takes.
            Vector3 half = ship.m_floatCollider.size * 0.5f;
            return SailRules.StandingRoom(half.x, half.z);
        }

        internal static Berth For(Ship ship, ZDOID shipId, Villager asker, out int seat)
        {
            seat = Free(ship, shipId, asker);
            // The standing count includes other villagers and free players, but never the asker.
            return SailRules.Choose(seat >= 0, Standing(shipId, asker) + PlayersStanding(ship), StandingRoom(ship));
        }

        /// <summary>
        /// Players on the deck who are not attached to a seat or the helm take standing room too.
        /// </summary>
        private static int PlayersStanding(Ship ship)
        {
            int n = 0;
            foreach (Player p in ship.m_players)
            {
                if (p != null && !p.IsAttached())
                {
                    n++;
                }
            }
            return n;
        }
    }
}

using Jalnolor.Core;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Villagers
{
    /// <summary>
    /// A villager's energy, and the rest that brings it back: lying in a bed at night, or sitting
    /// by the party's own fire while out. Energy is kept on the record and charged by the
    /// villager's own think, so it only changes while the villager is simulated.
    /// </summary>
    internal static class Resting
    {
        /// <summary>The pose a villager lies in on a bed.</summary>
        private const string BedPose = "attach_bed";

        /// <summary>Within this far of the fire a villager sits down by it.</summary>
        private const float BesideMeters = 3f;

        /// <summary>A charge is written no more often than this, so the record is not dirtied every think.</summary>
        private const float ChargeSeconds = 5f;

        /// <summary>The most time one charge counts, so a villager back from being unloaded is not charged for the whole absence.</summary>
        private const float MostChargeSeconds = 60f;

        /// <summary>Energy now, out of 100; a villager never charged is full.</summary>
        internal static float Now(VillagerState state)
            => state.IsValid ? state.Record.GetFloat(VillagerState.EnergyKey, Energy.Full) : Energy.Full;

        /// <summary>
        /// Charges the time since the last charge: resting brings energy back at the comfort where
        /// they rest, being awake spends it, but not for a party that does not tire.
        /// </summary>
        internal static void Charge(Villager villager, VillagerState state)
        {
            ZDO zdo = state.Record;
            if (villager == null || zdo == null) return;
            double now = WorldClock.Now;
            long at = zdo.GetLong(VillagerState.EnergyAtKey, 0L);
            // The first charge only starts the clock.
            if (at == 0L)
            {
                zdo.Set(VillagerState.EnergyAtKey, Ticks(now));
                return;
            }

            double since = now - at / (double)System.TimeSpan.TicksPerSecond;
            if (since < ChargeSeconds) return;
            float seconds = Mathf.Min((float)since, MostChargeSeconds);
            float energy = Now(state);
            if (state.Resting)
            {
                int comfort = ModConfig.ComfortMatters.Value ? Comfort.For(villager.Id, villager.transform.position).Level : 1;
                energy = Energy.Recovered(energy, seconds, RestRules.RecoverRate(comfort));
            }
            else if (!state.InAParty || state.PartyFacts.Tires)
            {
                energy = Energy.Spend(energy, seconds * RestRules.SpendRate);
            }

            zdo.Set(VillagerState.EnergyKey, energy);
            zdo.Set(VillagerState.EnergyAtKey, Ticks(now));
        }

        /// <summary>Gets up from whatever rest they were at; nothing happens when they were not resting.</summary>
        internal static void Rouse(Villager villager, VillagerState state, VillagerAnimation animation)
        {
            if (villager == null || !state.Resting) return;
            state.Record.Set(VillagerState.RestingKey, false);
            animation?.GroundSit(false);
            animation?.Attached(BedPose, false);
        }

        /// <summary>
        /// Walks to <paramref name="spot"/> and sits down beside it to rest. Says what they are
        /// doing.
        /// </summary>
        internal static string RestBeside(Villager villager, VillagerState state, VillagerWalk walk,
            VillagerAnimation animation, Transform spot, float deltaTime)
        {
            if (villager == null || spot == null) return string.Empty;
            Vector3 at = spot.position;
            if (Utils.DistanceXZ(villager.transform.position, at) > BesideMeters)
            {
                // A villager still on the way is up and walking, not resting.
                Rouse(villager, state, animation);
                walk?.MoveTowards(at, BesideMeters - 0.5f, false, deltaTime);
                return "walking to the camp fire";
            }

            walk?.Stop();
            villager.FaceTowards(at, deltaTime);
            animation?.GroundSit(true);
            if (!state.Resting) state.Record.Set(VillagerState.RestingKey, true);
            villager.StandingStillOnPurpose();
            return $"resting by the fire ({Now(state):0}/100)";
        }

        /// <summary>
        /// Walks to the bed and lies down in it; without one, lies down where they stand. Says
        /// what they are doing.
        /// </summary>
        internal static string Sleep(Villager villager, VillagerState state, VillagerWalk walk,
            VillagerAnimation animation, GameObject bed, float deltaTime)
        {
            if (villager == null) return string.Empty;
            if (bed != null)
            {
                Bed place = bed.GetComponentInChildren<Bed>();
                Transform point = place != null && place.m_spawnPoint != null ? place.m_spawnPoint : bed.transform;
                if (Utils.DistanceXZ(villager.transform.position, point.position) > 1f)
                {
                    Rouse(villager, state, animation);
                    walk?.MoveTowards(point.position, 0.5f, false, deltaTime);
                    return "going to bed";
                }

                walk?.Stop();
                // Put on the bed itself, as a seat puts a sitter on its point; small drift is left alone.
                if (Vector3.Distance(villager.transform.position, point.position) > 0.05f) villager.transform.position = point.position;
                villager.transform.rotation = point.rotation;
                animation?.Attached(BedPose, true);
            }
            else
            {
                walk?.Stop();
                animation?.GroundSit(true);
            }

            if (!state.Resting) state.Record.Set(VillagerState.RestingKey, true);
            villager.StandingStillOnPurpose();
            return "asleep";
        }

        private static long Ticks(double seconds) => (long)(seconds * System.TimeSpan.TicksPerSecond);
    }
}

using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Colonies.Stations;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// The chef's job at a station over a fire - carry fuel to the fire, light it,
    /// feed it - and put the fire out again once the station is no longer wanted.
    /// </summary>
    internal static class StationFire
    {
        /// <summary>Prefab of the fuel a chef is about to put on, and when he chose it.</summary>
        private static readonly Dictionary<ZDOID, (string, float)> Feeding =
            new Dictionary<ZDOID, (string, float)>();
        /// <summary>
        /// A commitment older than this is dropped the next time Fuels asks, so after two minutes a
        /// chef who never reached the fire no longer holds that fuel as spoken for.
        /// </summary>
        private const float FeedingSeconds = 120f;

        /// <summary>How close a chef stands to a fire he is about to light or feed.</summary>
        private const float AtTheFire = 5f;

        /// <summary>Fire pits a chef switched on, and the station they were lit for - so a
        /// station no longer wanted puts its fire back out, and one it never lit stays lit.</summary>
        private static readonly Dictionary<ZDOID, ZDOID> LitForUs = new Dictionary<ZDOID, ZDOID>();

        /// <summary>When the station stopped reading as lit over a fire that has fuel, per stove.</summary>
        private static readonly Dictionary<ZDOID, float> DarkSince = new Dictionary<ZDOID, float>();

        /// <summary>How long an unlit station is waited on before it is reported as not lit
        /// by the fire under it.</summary>
        private const float ProofSeconds = 20f;

        static StationFire()
        {
            // All three maps are keyed by world ids, so they are emptied when the world resets
            // rather than carried into the next one.
            WorldScoped.OnReset(delegate
            {
                LitForUs.Clear();
                DarkSince.Clear();
                Feeding.Clear();
            });
        }

        /// <summary>True when this actor has lately committed the fuel it is holding to
        /// a fire.</summary>
        internal static bool Fuels(Villager villager, string prefab)
        {
            if (villager == null || villager.Id.IsNone()) return false;
            if (!Feeding.TryGetValue(villager.Id, out var entry)) return false;
            // Stale entries are removed only here, lazily, or overwritten by the next commitment.
            if (Time.time - entry.Item2 > FeedingSeconds)
            {
                Feeding.Remove(villager.Id);
                return false;
            }
            // Only the same prefab counts: holding some other fuel reads as not committed.
            return entry.Item1 == prefab;
        }

        /// <summary>
        /// Run the fire under a station to its need: carried, lit, or fed - and, when the
        /// station is no longer wanted, put out again. Returns null when the rest of
        /// the job should proceed.
        /// </summary>
        internal static JobResult? Tend(JobContext context, ZDOID stove, string name,
            FireNeed station, bool wanted, JobTrip.TripMemory trip, Skill skill, out string activity, out string dark)
        {
            activity = string.Empty;
            dark = null;

            Fireplace fire = Cookfire.FireUnder(station, context.Colony);

            // A burning fire that does not light the station: prefer the one the station
            // can be fuelled from.
            if (fire != null && fire.IsBurning() && Cookfire.NeedsFire(station) && !Cookfire.Lit(station))
            {
                // FireToFuel may find none, and then the burning fire is kept.
                Fireplace home = Cookfire.FireToFuel(station, context.Colony);
                if (home != null) fire = home;
            }

            // A fire he cannot reach: he is told so rather than waiting on it.
            if (fire != null && Unreachable.Refuses(context.Villager, Records.IdOf(fire)))
            {
                // Null lets the rest of the job go on, with the reason in dark for the caller.
                dark = name + "'s fire cannot be reached";
                return null;
            }

            if (!wanted)
            {
                // The fire under a station nobody works is put out again - if it was lit
                // for that station.
                Restore(fire, stove);
                return null;
            }
            if (!Cookfire.NeedsFire(station)) return null;
            if (Cookfire.Lit(station))
            {
                // Lit again clears the timer, so a later dark spell waits its full twenty seconds
                // afresh.
                DarkSince.Remove(stove);
                return null;
            }

            if (fire == null)
            {
                // No fire under the station, so there is nothing he can do.
                return JobOutcomes.Skipped(context.State, "no fire under " + name, out activity);
            }

            if (Cookfire.SwitchedOff(fire))
            {
                // Unlit - his job to light it: walk to the fire, switch it on.
                JobResult? there = WalkTo(context, trip, fire, "off to light " + name, out activity);
                if (there != null) return there;

                // Recorded against the station asking, so Restore can put it out again.
                ZDOID firePit = Records.IdOf(fire);
                // Only the first station to light a pit is recorded, so only that station can put
                // it out; a pit already lit by anyone else is never recorded.
                if (!firePit.IsNone() && !LitForUs.ContainsKey(firePit)) LitForUs[firePit] = stove;
                Cookfire.Switch(fire, true);

                activity = "lighting " + name;
                // Running rather than null: the next tick finds the fire switched on and goes on
                // to the fuel checks.
                return JobResult.Running;
            }

            if (fire.IsBurning() || Cookfire.Fuel(fire) > 0f)
            {
                // Burning, or fuelled and about to take: there is nothing to feed, yet the
                // station does not read as lit - say so, and note since when.
                if (!DarkSince.ContainsKey(stove)) DarkSince[stove] = Time.time;
                dark = name + " is not lit: " + Cookfire.WhyUnlit(station, fire);
                return null;
            }
            else
            {
                // The station stayed dark over a fuelled fire for long enough: feeding it
                // would not help.
                if (Proven(context, stove))
                {
                    Chatter.Say(Chatter.Key("cold station", stove), name +
                        " is not lit by the fire under it: " + Cookfire.WhyUnlit(station, fire) +
                        ". Move the fire under it, or the station over it.");
                    dark = name + " is not lit by the fire under it - feeding it would not help";
                    return null;
                }

                string fuel = Cookfire.Burns(fire);
                if (fuel.Length == 0)
                {
                    // The chef cannot feed this fire.
                    return JobOutcomes.Skipped(context.State, "the fire under " + name + " cannot be fed", out activity);
                }

                // Noted before the fetch, so Fuels reads the fuel he carries as committed.
                if (!context.Villager.Id.IsNone()) Feeding[context.Villager.Id] = (fuel, Time.time);

                if (Spending.Held(context.Bag.GetInventory(), fuel) <= 0)
                {
                    // He fetches up to one full load of the fire, at least one piece: a fire
                    // holding 10 fuel asks for up to 10.
                    JobResult? onTheWay = Errand.Fetch(context.Villager, context.Colony, context.Bag,
                        context.Walk, context.State, context.DeltaTime,
                        delegate (Inventory inside) { return StructureInventory.Find(inside, fuel); },
                        ItemCatalogue.Label(fuel), out activity, Mathf.Max(1, Mathf.CeilToInt(fire.m_maxFuel)),
                        true);
                    if (onTheWay != null) return onTheWay;
                    // Fetch has nothing under way and he still holds none of the fuel, so this
                    // station is skipped.
                    return JobOutcomes.Skipped(context.State,
                        "no " + ItemCatalogue.Label(fuel) + " for the fire under " + name, out activity);
                }

                // Carried, so he walks to the fire before feeding it.
                JobResult? there = WalkTo(context, trip, fire, "off to feed the fire at " + name, out activity);
                if (there != null) return there;

                return Feed(context, fire, fuel, name, skill, out activity);
            }
        }

        /// <summary>True when a station has stayed dark for at least <see cref="ProofSeconds"/>.</summary>
        private static bool Proven(JobContext context, ZDOID stove)
        {
            if (!DarkSince.TryGetValue(stove, out float since)) return false;
            return Time.time - since >= ProofSeconds;
        }

        /// <summary>Put one piece of fuel on a fire the chef has walked to.</summary>
        private static JobResult Feed(JobContext context, Fireplace fire, string fuel, string name,
            Skill skill, out string activity)
        {
            Inventory inventory = context.Bag.GetInventory();
            context.Villager.FaceTowards(fire.transform.position, context.DeltaTime);

            // The fire is fed only where its owner allows it; otherwise he waits.
            ZNetView fireView = Records.View((Component)fire);
            // The fuel level before this piece goes on is what both the ownership check and the
            // later Sent are given.
            float was = Cookfire.Fuel(fire);
            bool askSent = false;
            if (fireView == null || !Ownership.MayAct(fireView, was, out askSent, true))
            {
                activity = "waiting for the fire at " + name;
                return JobResult.Running;
            }

            // One piece at a time.
            if (!Spending.Spend(inventory, fuel, 1, out string lost))
                return JobOutcomes.Skipped(context.State,
                    "could not put " + ItemCatalogue.Label(fuel) + " on the fire - " + lost, out activity);

            // Reached only after the piece has left his bag, so the log, skill and saved bag
            // follow a real spend.
            ChronicleLog.Note(context.Villager, ChronicleSection.Used, fuel, 1);
            VillagerSkills.Gain(context.Villager, skill, 0.5);
            ZNetView view = Records.View(context.Villager);
            // The bag is saved at once so the spent piece stays spent.
            if (view != null) VillagerInventory.Persist(context.Bag, view);

            // Fuel is added only after a successful spend, never for a piece he still holds.
            Cookfire.AddFuel(fire);
            // Only when MayAct sent an ask for this fire.
            if (askSent) Ownership.Sent(fireView, was);

            activity = "feeding the fire at " + name;
            // Once this piece is on, the fire has fuel and the next tick takes the fuelled branch,
            // so each empty fire gets one piece.
            return JobResult.Running;
        }

        /// <summary>
        /// Walk within reach of a fire pit. Returns null once he is there.
        /// </summary>
        private static JobResult? WalkTo(JobContext context, JobTrip.TripMemory trip,
            Fireplace fire, string doing, out string activity)
        {
            activity = string.Empty;
            Vector3 at = fire.transform.position;
            float reach = Approach.ReachOf(fire.gameObject, AtTheFire);
            // Already within reach: null tells the caller to go on.
            if (JobTrip.Within(context, trip, at, reach, fire.gameObject)) return null;

            return JobTrip.Approach(context, trip, at, reach, doing, Records.IdOf(fire),
                delegate (out string why) { return JobOutcomes.Skipped(context.State, "cannot get to the fire", out why); },
                out activity, fire.gameObject);
        }

        /// <summary>
        /// Put a fire pit back out, if it was lit for this station.
        /// </summary>
        private static void Restore(Fireplace fire, ZDOID stove)
        {
            ZDOID firePit = Records.IdOf(fire);
            if (firePit.IsNone()) return;
            // A pit lit for another station, or never lit by a chef, is left as it is.
            if (!LitForUs.TryGetValue(firePit, out ZDOID theirs) || theirs != stove) return;

            // The record goes before the switch, so a later lighting records the pit afresh.
            LitForUs.Remove(firePit);
            Cookfire.Switch(fire, false);
        }
    }
}

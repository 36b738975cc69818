using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Colonies.Stations;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jalnolor.Party
{
    /// <summary>
    /// A party member with the CampKeeper duty.
    ///
    /// Once the leader stands still, the member pitches a camp fire beside them from what the
    /// bag holds, then keeps that fire and a cooking station next to it supplied.
    /// </summary>
    internal static class CampKeeping
    {
        /// <summary>
        /// How often, at most, a member re-scans for a station beside the fire.
        /// </summary>
        private const float StationScanSeconds = 2f;

        /// <summary>
        /// How close a station has to be to the fire to count as the camp's.
        /// </summary>
        private const float CampReach = 8f;

        /// <summary>
        /// How far the leader may move and still count as standing still. A fire pitched next
        /// to someone who walks on would be left behind.
        /// </summary>
        private const float SettleTolerance = 1.5f;
        /// <summary>The camp state a member keeps between ticks.</summary>
        internal sealed class CampMemory
        {
            /// <summary>
            /// A struct copy; changes made through a ref to it only stick once written back into
            /// this field.
            /// </summary>
            internal CampKeeping.Memory Mind;
        }

        internal static bool Tick(Villager villager, VillagerState state, Container bag, VillagerWalk walk,
                                  VillagerAnimation animation, float deltaTime, out string doing)
        {
            // Set before any return, since the out parameter must always be assigned.
            doing = string.Empty;
            if (villager == null || bag == null || !state.IsValid) return false;
            // Only members in a party who hold the CampKeeper duty keep a camp; everyone else
            // reports no work done.
            if (!state.InAParty || !PartyRoles.Has(state.PartyRoles, PartyRole.CampKeeper)) return false;

            Player leader = PartyMembership.Find(state.PartyOwner);
            if (leader == null) return false;

            // Memory is a struct, so it is worked on as a local and stored back at the end of the
            // tick.
            var memory = villager.Memory.Of<CampMemory>();
            Memory mind = memory.Mind;

            bool used;
            GameObject fire = Standing(state, leader);
            if (fire == null)
            {
                used = Pitching(villager, state, bag, walk, leader, ref mind, deltaTime, out doing);
            }
            else
            {
                // A pitch in progress and a finished camp are not the same campaign.
                mind.Site = null;
                used = Keeping(villager, state, bag, walk, animation, fire, ref mind, deltaTime, out doing);
            }

            // Without this write-back, every change to the leader's position, site and scan timer
            // from this tick would be lost.
            memory.Mind = mind;
            return used;
        }

        // ---------------------------------------------------------------------
        // THE CAMP
        // ---------------------------------------------------------------------

        /// <summary>
        /// The member's fire, if it still stands close to its leader; else null (and the member
        /// forgets it).
        ///
        /// "Close to its leader", not "near this member" - the camp stays where it was pitched,
        /// not where the member has wandered to.
        /// </summary>
        private static GameObject Standing(VillagerState state, Player leader)
        {
            ZDOID claimed = state.CampFire;
            if (claimed.IsNone()) return null;

            GameObject fire = ZNetScene.instance?.FindInstance(claimed);
            // A fire the leader has moved beyond PartyRadius from no longer counts as the camp, so
            // a new one gets pitched near them.
            if (fire == null || Utils.DistanceXZ(fire.transform.position, leader.transform.position) > WorkArea.PartyRadius(state))
            {
                state.SetCampFire(ZDOID.None);
                return null;
            }
            return fire;
        }

        /// <summary>
        /// Wait until the leader has stood still a while, then go to a site beside them and
        /// pitch the fire there.
        ///
        /// While the bag is short of materials, says what is missing, so it is clear why the
        /// camp has not gone up.
        /// </summary>
        private static bool Pitching(Villager villager, VillagerState state, Container bag,
                                     VillagerWalk walk, Player leader, ref Memory mind,
                                     float deltaTime, out string doing)
        {
            doing = string.Empty;
            Vector3 now = leader.transform.position;
            // Any move past SettleTolerance restarts the settle clock, so the fire goes where the
            // leader stops and not where they passed.
            if (Utils.DistanceXZ(now, mind.LeaderWas) > SettleTolerance)
            {
                // The leader is still moving - the camp is laid where they stop.
                mind.LeaderWas = now;
                mind.StillSince = Time.time;
                mind.Site = null;
                return false;
            }

            Inventory bagWas = bag.GetInventory();
            List<CampRules.Shortage> missing = CampRules.Shortfall(CampPlacement.Costs(),
                                                                   CampPlacement.Holdings(bagWas));
            bool ready = missing.Count == 0;
            float settled = Time.time - mind.StillSince;

            // The wait falls back to 20 seconds when the setting is not bound.
            if (!(ready && settled >= (ModConfig.CampSettleSeconds != null ? ModConfig.CampSettleSeconds.Value : 20f)))
            {
                if (!ready)
                {
                    // Said while the member is not ready to pitch; the per-villager key lets the
                    // message be forgotten once the bag has enough.
                    Chatter.Say($"[camp] {villager.Id}", $"{villager.DisplayName()} needs {Owed(missing)} to pitch a camp fire");
                }
                return false;
            }
            Chatter.Forget($"[camp] {villager.Id}");

            if (!mind.Site.HasValue)
            {
                mind.Site = PartyMembership.TryLocate(state, out PartyAnchor anchor) ? CampPlacement.TrySite(anchor, state) : null;
                // With no usable site near the leader this pass, the member does nothing and tries
                // again next tick.
                if (!mind.Site.HasValue) return false;

                // The first leg of a trip - without this the member would keep the way they were
                // already headed.
                walk.NewLeg();
            }

            // Arrival is anything other than PathFailed or Moving; only then does the fire go up.
            switch (walk.MoveTowards(mind.Site.Value, 5f, run: false, deltaTime))
            {
                case MoveResult.PathFailed:
                    // Drop the spot and try another on the next pass.
                    mind.Site = null;
                    doing = "couldn't reach the camp site";
                    return true;
                case MoveResult.Moving:
                    doing = "going to pitch camp";
                    return true;
            }

            ZDOID fire = CampPlacement.Pitch(mind.Site.Value, bag);
            // Cleared whatever Pitch returns, so a failed pitch picks a fresh site next time.
            mind.Site = null;
            if (fire.IsNone()) return false;

            state.SetCampFire(fire);
            state.MarkWorked();
            doing = "pitched the camp fire";
            return true;
        }

        /// <summary>
        /// With a camp standing: work the fire itself, else a cooking station beside it.
        /// </summary>
        private static bool Keeping(Villager villager, VillagerState state, Container bag, VillagerWalk walk,
                                    VillagerAnimation animation, GameObject fire, ref Memory mind, float deltaTime, out string doing)
        {
            doing = string.Empty;

            // The fire itself first.
            if (StationProbe.TryFind(fire, out StationProtocol onSite)
                && Act(villager, state, bag, walk, animation, fire, onSite, deltaTime, "the camp fire", out doing))
            {
                return true;
            }

            // Then a cooking station beside the fire.
            GameObject beside = Beside(fire, ref mind);
            if (beside != null
                && StationProbe.TryFind(beside, out StationProtocol cooking)
                && Act(villager, state, bag, walk, animation, beside, cooking, deltaTime, "the camp", out doing))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Goes to the station and does what it needs, or reports why it could not.
        ///
        /// Output comes off the station first when it holds any. Otherwise the first thing in the
        /// bag the station would take is given - as an input where it takes it as one, else as
        /// its other kind of feed.
        /// </summary>
        private static bool Act(Villager villager, VillagerState state, Container bag, VillagerWalk walk,
                                VillagerAnimation animation, GameObject where, StationProtocol protocol,
                                float deltaTime, string called, out string doing)
        {
            doing = string.Empty;

            // A station holding output is only emptied that trip; nothing is given to it the same
            // trip.
            bool hasOutput = protocol.HasOutput();
            ItemDrop.ItemData thrown = null;
            bool asInput = false;
            if (!hasOutput)
            {
                Inventory bagNow = bag.GetInventory();
                foreach (ItemDrop.ItemData loose in bagNow.GetAllItems())
                {
                    string item = Carrying.NameOf(loose);
                    if (item.Length == 0) continue;

                    // Input is tried before the other kind of feed, so an item either would take
                    // goes in as input.
                    if (protocol.WouldTake(item, asFuel: false) == FeedResult.Fed)
                    {
                        thrown = loose;
                        asInput = true;
                        break;
                    }
                    if (protocol.WouldTake(item, asFuel: true) == FeedResult.Fed)
                    {
                        thrown = loose;
                        break;
                    }
                }
                // The member only walks over when the bag holds something the station would take.
                if (thrown == null) return false; // nothing of its own to offer
            }

            switch (walk.MoveTowards(where.transform.position, 5f,
                                     run: false, deltaTime))
            {
                case MoveResult.PathFailed:
                    doing = "couldn't reach " + called;
                    return true;
                case MoveResult.Moving:
                    doing = "going to " + called;
                    return true;
            }

            animation.Reach();

            if (hasOutput)
            {
                if (protocol.TakeOutput())
                {
                    state.MarkWorked();
                    doing = "taking food off the fire";
                    return true;
                }
                return false;
            }

            switch (protocol.Give(bag.GetInventory(), thrown, !asInput))
            {
                case FeedResult.Fed:
                    state.MarkWorked();
                    doing = asInput ? "feeding the camp fire" : "cooking at the camp";
                    return true;
                case FeedResult.Waiting:
                    doing = "waiting at " + called;
                    return true;
                default:
                    return false;
            }
        }

        private static GameObject Beside(GameObject fire, ref Memory mind)
        {
            // Physics scans run at most every StationScanSeconds; in between, the remembered
            // station id is reused.
            if (Time.time >= mind.NextStationScan)
            {
                mind.NextStationScan = Time.time + StationScanSeconds;
                mind.Station = Scan(fire);
            }
            // Found again by id on each call, so a station that has been destroyed just comes back
            // null.
            return mind.Station.IsNone() ? null : ZNetScene.instance?.FindInstance(mind.Station);
        }

        /// <summary>
        /// The first cooking station found within reach of the fire, other than the fire itself.
        /// </summary>
        private static ZDOID Scan(GameObject fire)
        {
            Collider[] hits = Physics.OverlapSphere(fire.transform.position, CampReach);
            foreach (Collider hit in hits)
            {
                if (hit == null) continue;
                var view = hit.GetComponentInParent<ZNetView>();
                // The fire's own view is skipped so the fire never counts as its own cooking
                // station.
                if (view == null || !view.IsValid() || ReferenceEquals(view.gameObject, fire)) continue;
                if (!StationProbe.TryFind(view.gameObject, out StationProtocol protocol)) continue;
                // Only the first cooking station hit is taken; the order follows what
                // OverlapSphere returns.
                if (protocol.Kind == StationKind.Cooking) return view.GetZDO().m_uid;
            }
            return ZDOID.None;
        }

        private static string Owed(List<CampRules.Shortage> missing)
        {
            var parts = new List<string>(missing.Count);
            foreach (CampRules.Shortage shortage in missing)
            {
                // Gives entries such as "3 Wood", joined with commas.
                parts.Add($"{shortage.Missing} {shortage.Item}");
            }
            return string.Join(", ", parts);
        }

        internal struct Memory
        {
            internal Vector3 LeaderWas;
            internal float StillSince;
            internal Vector3? Site;
            internal float NextStationScan;
            internal ZDOID Station;
        }
    }
}

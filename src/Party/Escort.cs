/*
 * Runs party members' following each tick and returns whether it took charge of the villager. Tick
 * drops out for members not in a party, on a suspended supply run or aboard a ship, then lets
 * Rejoining handle timed travel across long distances or doors. Otherwise it works out leash,
 * comfort and reach (with indoor variants), picks the leader or a formation spot, and lets
 * Following.Decide keep the ref closing flag across ticks. While closing it walks or runs, and it
 * moves a villager beside the leader when it is stuck indoors or far outside. Per-villager timers
 * and caches live in EscortMemory, and Pace scales run speed from the villager prefab.
 */
using System;
using UnityEngine;

namespace Jalnolor.Party
{
    internal static class Escort
    {
        /// <summary>
        /// Running starts beyond comfort plus 8 m and, once running, stops only within comfort plus
        /// 3 m; indoors always uses 3. With comfort 4 it starts past 12 m and stops at 7 m.
        /// </summary>
        private const float RunBeyondComfortMeters = 8f;
        private const float KeepRunningBeyondComfortMeters = 3f;
        /// <summary>
        /// Upper bound on comfort while heading for a formation spot, so members stand close to
        /// their slot.
        /// </summary>
        private const float SpotComfort = 1.2f;
        /// <summary>
        /// A gleaner goes back to its slot only within this many seconds after its last dry lap.
        /// </summary>
        private const float HomeAfterDrySeconds = 15f;
        private const float FloorLookSeconds = 1f;
        private const float CatchUpPace = 1.2f;

        /// <summary>
        /// Read once from the villager prefab; -1 until that read succeeds.
        /// </summary>
        private static float _baseRunSpeed = -1f;

        /// <summary>
        /// Returns false, with spot left at the leader, for Loose formation, an empty formation or
        /// a gathering party that is not travelling. The right vector is (z,0,-x) of the heading,
        /// so a leader at the origin heading +z with side 2 and back 3 wants (2,0,-3) before
        /// TryStand adjusts it.
        /// </summary>
        internal static bool Spot(Villagers.VillagerState state, PartyAnchor leader, out Vector3 spot)
        {
            spot = leader.Position;
            Formation formation = state.Formation;
            if (formation == Formation.Loose || state.FormationCount <= 0)
            {
                return false;
            }

            if (leader.Facts.GathersInZone && !leader.Travelling)
            {
                return false;
            }

            FormationRules.Offset(formation, state.FormationSlot, state.FormationCount, FormationRules.Gap(state.Closeness), out float side, out float back);
            Vector3 ahead = leader.Travel;
            ahead.y = 0f;
            if (ahead.sqrMagnitude < 0.0001f)
            {
                ahead = Vector3.forward;
            }

            ahead.Normalize();
            Vector3 right = new Vector3(ahead.z, 0f, -ahead.x);
            Vector3 wanted = leader.Position + right * side - ahead * back;
            return PartyMembership.TryStand(leader, wanted, out spot);
        }

        /// <summary>
        /// True means this tick handled the villager and set doing. Closing is carried by the
        /// caller between ticks so that Following.Decide can apply hysteresis.
        /// </summary>
        internal static bool Tick(Villagers.Villager villager, Villagers.VillagerState state, Villagers.Navigation.VillagerWalk walk, ref bool closing, float deltaTime, out string doing)
        {
            doing = string.Empty;
            if (villager == null || !state.IsValid || !state.InAParty)
            {
                closing = false;
                return false;
            }

            if (SupplyRun.IsSuspended(state))
            {
                closing = false;
                return false;
            }

            if (Sailing.IsAboard(state))
            {
                closing = false;
                return false;
            }

            if (!PartyMembership.TryLocate(state, out PartyAnchor leader))
            {
                // Without a leader position the villager halts, and catch-up timers restart once
                // the leader is found again.
                ForgetWaits(villager);
                closing = false;
                walk.Stop();
                doing = "waiting for someone";
                return true;
            }

            Vector3 here = villager.transform.position;
            float distance = Utils.DistanceXZ(leader.Position, here);
            if (Rejoining(villager, state, walk, leader, distance, out doing))
            {
                return true;
            }

            EscortMemory memory = villager.Memory.Of<EscortMemory>();
            // Gathering parties never count as indoors.
            bool indoors = !leader.Facts.GathersInZone && IndoorsNow(memory, leader.Position);
            float leash = IndoorRules.LeashOf(indoors, LeashOf(state, leader));
            float comfort = IndoorRules.ComfortOf(indoors, ComfortOf(state, leader));
            Vector3 target = leader.Position;
            // Indoors the formation is skipped and the leader's own position stays the target.
            bool inFormation = !indoors && Spot(state, leader, out target);
            if (inFormation)
            {
                comfort = Mathf.Min(comfort, SpotComfort);
            }

            // In formation the distance is measured to the slot, not to the leader.
            float gap = inFormation ? Utils.DistanceXZ(target, here) : distance;
            float reach = IndoorRules.Distance(indoors, gap, leader.Position.y - here.y, leash);
            bool gleaning = !indoors && !leader.Facts.GathersInZone && PartyRoles.Has(state.PartyRoles, PartyRole.Gleaner);
            // Kept so the recall below acts only on the tick closing starts.
            bool wasClosing = closing;
            closing = Following.Decide(reach, leash, comfort, closing, villager.BusyWithWork, gleaning) == Keeping.Closing;

            ZDOID targetId = state.Target;
            // On recall the current target is refused for 180 s and cleared, and the log names its
            // prefab when it can be looked up.
            if (ExpeditionRules.DropsTargetOnRecall(leader.Facts.GathersInZone, closing && !wasClosing, villager.BusyWithWork, !targetId.IsNone()))
            {
                Jobs.Unreachable.Refuse(villager, targetId, 180f);
                state.ClearTarget();
                ZDO zdo = ZDOMan.instance?.GetZDO(targetId);
                GameObject prefab = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                string what = prefab != null ? prefab.name : "its target";
                Core.Log.Info(string.Format("[party] {0} called back {1:0} m from {2}'s centre (leash {3:0} m) - ", state.Name, reach, leader.Name, leash) + string.Format("leaves {0} for {1:0} s", what, 180f));
            }

            // Not closing yet still off its slot: the villager walks there. A gleaner does so only
            // when DryLapAt is set and under 15 s old.
            if (!closing && inFormation && FormationRules.Returns(reach, villager.BusyWithWork)
                && (!gleaning || (villager.DryLapAt > 0f && Time.time - villager.DryLapAt < HomeAfterDrySeconds)))
            {
                walk.MoveTowards(target, SpotComfort, false, deltaTime, 0f, 0f);
                doing = "taking its place";
                return true;
            }

            if (!closing)
            {
                // Resets the indoor progress record, and false hands the villager back to other
                // behaviour.
                memory.Best = float.MaxValue;
                return false;
            }

            if (indoors)
            {
                // Best records only gains of more than 0.5 m, and GainedAt marks the last real
                // gain. From 10 m, 9.7 is not recorded but 9.4 is, which restarts the stall time
                // that Stranded checks.
                if (memory.Best == float.MaxValue || reach < memory.Best - 0.5f)
                {
                    memory.Best = reach;
                    memory.GainedAt = Time.time;
                }

                if (IndoorRules.Stranded(reach, comfort, Time.time - memory.GainedAt) && PartyMembership.TryBeside(leader, out Vector3 beside))
                {
                    ForgetWaits(villager);
                    memory.Best = float.MaxValue;
                    walk.Forget();
                    villager.Displace(beside);
                    Core.Log.Info(string.Format("[party] {0} lost {1} indoors at {2:0.#} m - put beside", state.Name, leader.Name, reach));
                    doing = "catching up with " + leader.Name;
                    return true;
                }
            }
            else if (reach > StrandedLine(leader))
            {
                if (memory.FarSince < 0f)
                {
                    memory.FarSince = Time.time;
                }

                if (RescueRules.CatchUp(reach, Time.time - memory.FarSince, StrandedLine(leader)) && MayArrive(memory, leader))
                {
                    ForgetWaits(villager);
                    walk.Forget();
                    villager.Displace(PartyMembership.Beside(leader));
                    PartyMembership.SayToLeader(state, villager.DisplayName() + " caught up.");
                    doing = "catching up with " + leader.Name;
                    return true;
                }
            }
            else
            {
                // Back inside the line, the far and arrival timers restart from scratch next time.
                ForgetWaits(villager);
            }

            memory.Running = reach > comfort + (memory.Running || indoors ? KeepRunningBeyondComfortMeters : RunBeyondComfortMeters);
            // Catch-up speed only while running and beyond the leash; otherwise the base run speed
            // is put back.
            Pace(villager, memory.Running && reach > leash);
            walk.MoveTowards(target, comfort, memory.Running, deltaTime, IndoorRules.Refresh(indoors, 0f), indoors ? comfort + 1f : 0f);
            // The status text is rebuilt only when the leader's name changes, not on every tick.
            if (!string.Equals(memory.FollowingName, leader.Name, StringComparison.Ordinal))
            {
                memory.FollowingName = leader.Name;
                memory.Following = "following " + leader.Name;
            }

            doing = memory.Following;
            return true;
        }

        /// <summary>
        /// 48 m, or the gathering circle's radius when smaller, e.g. radius 30 gives 30.
        /// </summary>
        private static float StrandedLine(PartyAnchor party) => party.Facts.GathersInZone ? Mathf.Min(48f, party.Circle.Radius) : 48f;

        /// <summary>
        /// Recomputed at most once per second; until then the cached answer is returned.
        /// </summary>
        private static bool IndoorsNow(EscortMemory memory, Vector3 leader)
        {
            if (Time.time < memory.IndoorsLookAt)
            {
                return memory.Indoors;
            }

            memory.IndoorsLookAt = Time.time + 1f;
            memory.Indoors = IndoorRules.Indoors(leader.y > 3000f, Villagers.Navigation.Journey.Covered(leader));
            return memory.Indoors;
        }

        /// <summary>
        /// Non-negative number from the villager id's hash, passed to TryThroughDoor.
        /// </summary>
        private static int Turn(Villagers.Villager villager) => villager != null ? villager.Id.GetHashCode() & int.MaxValue : 0;

        internal static bool AcrossDoor(Vector3 one, Vector3 other) => RejoinRules.AcrossDoor(one.y > 3000f, other.y > 3000f);

        private static void ForgetWaits(Villagers.Villager villager)
        {
            EscortMemory memory = villager.Memory.Of<EscortMemory>();
            memory.FarSince = -1f;
            memory.DueSince = -1f;
        }

        /// <summary>
        /// Ready when there is no zone system, or the leader's zone is loaded and a door spot or
        /// floor exists. Otherwise DueSince starts and RescueRules decides whether the wait has run
        /// long enough to arrive anyway. Both outcomes clear DueSince.
        /// </summary>
        private static bool MayArrive(EscortMemory memory, PartyAnchor leader, bool door = false, Villagers.Villager villager = null)
        {
            bool ready = ZoneSystem.instance == null
                || (ZoneSystem.instance.IsZoneLoaded(leader.Position)
                    && (door ? PartyMembership.TryThroughDoor(leader, Turn(villager), out _) : FloorThere(memory, leader)));
            if (ready)
            {
                memory.DueSince = -1f;
                return true;
            }

            if (memory.DueSince < 0f)
            {
                memory.DueSince = Time.time;
            }

            if (!RescueRules.MayArrive(false, Time.time - memory.DueSince))
            {
                return false;
            }

            memory.DueSince = -1f;
            return true;
        }

        /// <summary>
        /// Non-gathering parties check for a spot beside the leader on every call. Gathering
        /// parties also need built ground in the circle, and that result is cached for
        /// FloorLookSeconds.
        /// </summary>
        private static bool FloorThere(EscortMemory memory, PartyAnchor leader)
        {
            if (!leader.Facts.GathersInZone)
            {
                return PartyMembership.TryBeside(leader, out _);
            }

            if (Time.time < memory.FloorLookAt)
            {
                return memory.FloorFound;
            }

            memory.FloorLookAt = Time.time + FloorLookSeconds;
            memory.FloorFound = Villagers.Navigation.Journey.GroundBuilt(leader.Circle, Villagers.Navigation.VillagerNav.Agent) && PartyMembership.TryBeside(leader, out _);
            return memory.FloorFound;
        }

        /// <summary>
        /// Returns false when no timed travel is needed. A trip that is no longer needed is
        /// cancelled with SetArrives(0). A new trip sets Arrives from RejoinRules, and a zero
        /// estimate becomes 0.01 s so the arrival still lies after now.
        /// </summary>
        private static bool Rejoining(Villagers.Villager villager, Villagers.VillagerState state, Villagers.Navigation.VillagerWalk walk, PartyAnchor leader, float distance, out string doing)
        {
            doing = string.Empty;
            double now = Core.WorldClock.Now;
            bool leaderInside = leader.Position.y > 3000f;
            bool selfInside = villager.transform.position.y > 3000f;
            bool door = RejoinRules.AcrossDoor(leaderInside, selfInside);
            bool travel = RejoinRules.Mode(distance, leaderInside, selfInside, ModConfig.PartyWalkMeters.Value) == RejoinRules.Rejoin.Offer;
            if (state.OnTheWay && !travel)
            {
                state.SetArrives(0d);
                ForgetWaits(villager);
            }

            if (!state.OnTheWay)
            {
                if (!travel)
                {
                    return false;
                }

                float seconds = RejoinRules.ArrivalSeconds(distance, ModConfig.PartyTravelMaxSeconds.Value, door);
                state.SetArrives(now + (seconds > 0f ? seconds : 0.01f));
                ForgetWaits(villager);
                villager.Memory.Of<EscortMemory>().SetOutAt = Time.time;
                Core.Log.Info(door
                    ? "[party] " + state.Name + " follows " + leader.Name + " through the door"
                    : string.Format("[party] {0} is {1:0} m from {2} - there in {3:0} s", state.Name, distance, leader.Name, seconds));
            }

            EscortMemory memory = villager.Memory.Of<EscortMemory>();
            // When the clock is due and the spot is ready, a door crossing puts the villager at
            // the through-door point even without a floor there. Any other crossing puts it beside
            // the leader.
            if (now >= state.Arrives && MayArrive(memory, leader, door, villager))
            {
                state.SetArrives(0d);
                walk.Forget();
                if (door)
                {
                    bool floored = PartyMembership.TryThroughDoor(leader, Turn(villager), out Vector3 through);
                    villager.Displace(through);
                    Core.Log.Info("[party] " + state.Name + " is through the door after " + leader.Name + ", "
                        + string.Format("{0:0.#} s behind", Time.time - memory.SetOutAt)
                        + (floored ? string.Empty : " - no floor built there yet, put where its player stands"));
                }
                else
                {
                    villager.Displace(PartyMembership.Beside(leader));
                }

                ForgetWaits(villager);
                doing = "with " + leader.Name;
                return true;
            }

            // While waiting it stands still. The countdown text changes only when the rounded-up
            // seconds change, e.g. 4.2 s left shows 5.
            walk.Stop();
            int left = Mathf.CeilToInt((float)(state.Arrives - now));
            if (left != memory.SaidSeconds)
            {
                memory.SaidSeconds = left;
                memory.Said = left > 0 ? string.Format("on the way to {0} ({1} s)", leader.Name, left) : "catching up with " + leader.Name;
            }

            doing = memory.Said;
            return true;
        }

        /// <summary>
        /// If the prefab or its Character cannot be found, the speed is left as it is and the read
        /// is tried again on the next call.
        /// </summary>
        internal static void Pace(Villagers.Villager villager, bool catchingUp)
        {
            Character body = villager != null ? villager.Body : null;
            if (body == null)
            {
                return;
            }

            if (_baseRunSpeed < 0f)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Jalnolor_Villager") : null;
                Character template = prefab != null ? prefab.GetComponent<Character>() : null;
                if (template == null)
                {
                    return;
                }

                _baseRunSpeed = template.m_runSpeed;
            }

            body.m_runSpeed = catchingUp ? _baseRunSpeed * CatchUpPace : _baseRunSpeed;
        }

        /// <summary>
        /// True only for a party member whose leader can be located and stands away from the
        /// colony's hearth.
        /// </summary>
        internal static bool LeftBehind(Villagers.Villager villager, Villagers.VillagerState state, Colonies.Colony colony)
        {
            if (villager == null || colony == null || !state.InAParty)
            {
                return false;
            }

            if (!PartyMembership.TryLocate(state, out PartyAnchor leader))
            {
                return false;
            }

            return !colony.AtHearth(leader.Position);
        }

        private static float LeashOf(Villagers.VillagerState state, PartyAnchor party) => party.Facts.GathersInZone ? ExpeditionRules.Leash(party.Circle.Radius) : BandSpacing.Of(state).Leash;

        /// <summary>
        /// Outside gathering, comfort is capped at the leash so a member never idles farther out
        /// than it may stray.
        /// </summary>
        private static float ComfortOf(Villagers.VillagerState state, PartyAnchor party)
        {
            if (party.Facts.GathersInZone)
            {
                return ExpeditionRules.Comfort(party.Circle.Radius);
            }

            Spacing spacing = BandSpacing.Of(state);
            return spacing.Comfort < spacing.Leash ? spacing.Comfort : spacing.Leash;
        }

        /// <summary>
        /// Per-villager state that Escort keeps between ticks. Timers at -1 mean not started, and
        /// Best at float.MaxValue means no indoor progress yet.
        /// </summary>
        internal sealed class EscortMemory
        {
            internal bool Running;
            internal float SetOutAt;
            internal string FollowingName;
            internal bool Indoors;
            internal bool FloorFound;
            internal float FarSince = -1f;
            internal float DueSince = -1f;
            internal int SaidSeconds = -1;
            internal string Said = string.Empty;
            internal string Following = string.Empty;
            internal float IndoorsLookAt = -1f;
            internal float FloorLookAt = -1f;
            internal float Best = float.MaxValue;
            internal float GainedAt = -1f;
        }
    }
}

/*
 * Runs villager combat each frame. Tick picks the ground being held: a party's post, the ship the
 * villager is aboard, or the colony when settlement defence is on. It keeps or finds a foe through
 * StillEligible, Choose and Judge, and drops that foe after a standoff or an overlong fight. It
 * then arms the villager and either steers and swings it with Drive or hands it to its own
 * MonsterAI through Release. Handed-over villagers sit in the static Released set, which Driver
 * checks twice a second, calling TakeBack once their fight ends. Per-villager state lives in
 * FightMemory; its Mind field is a struct, so callers read it, change the copy, and assign it
 * back.
 */
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;
using VSkill = Jalnolor.Villagers.Skill;

namespace Jalnolor.Party
{
    /// <summary>
    /// Stance-driven combat: picks a foe for each villager, chooses its weapon, steers it
    /// into reach and swings, or hands it over to its own AI while a fight is on.
    /// </summary>
    internal static class Fighting
    {
        /// <summary>
        /// Least gap between two full foe scans, used by both Tick and Driver.Rescan; a due scan
        /// still needs a share of the frame budget before it runs.
        /// </summary>
        private const float ScanSeconds = 0.5f;

        /// <summary>
        /// Watch radius around the ship's position for a villager aboard who is not in a party.
        /// </summary>
        private const float ShipWatchMeters = 12f;

        /// <summary>
        /// Watch radius around the villager's own position for a party member who is ashore while
        /// the leader owns a ship.
        /// </summary>
        private const float AshoreWatchMeters = 12f;

        /// <summary>
        /// Delay handed to Armoury.Rearm after a weapon errand that did not report itself busy, so
        /// the next errand waits this long.
        /// </summary>
        private const float ArmourySeconds = 15f;

        /// <summary>
        /// Villagers currently handed to their own MonsterAI. Release adds to it, Driver.TakeBack
        /// removes from it, Clear empties it, and HandsOff reads it.
        /// </summary>
        private static readonly HashSet<Villager> Released = new HashSet<Villager>();

        /// <summary>
        /// Seconds without any drop in the target's health before the chase counts as a standoff,
        /// provided the target is not the one hitting the villager.
        /// </summary>
        private const float ChaseSeconds = 20f;

        /// <summary>
        /// How long a given-up foe stays in FightMemory.Abandoned. Remember sets each entry to
        /// expire at Time.time plus this value.
        /// </summary>
        private const float ForgetChaseSeconds = 90f;

        /// <summary>
        /// A foe that is hitting back is only given up after this many seconds with no drop in its
        /// health. Example: one hitting back for 45 s is kept, and after 61 s it is dropped.
        /// </summary>
        private const float HopelessSeconds = 60f;

        /// <summary>
        /// Limit on one whole fight, counted from FightSince; landed blows do not extend it.
        /// </summary>
        private const float MostFightSeconds = 180f;

        /// <summary>
        /// Delay before the first "still fighting" diagnostic line after a foe is taken on.
        /// </summary>
        private const float SayFromSeconds = 60f;

        /// <summary>
        /// Gap between later "still fighting" lines once the first one has been written.
        /// </summary>
        private const float SayEverySeconds = 30f;

        /// <summary>
        /// Cap on the Abandoned list. When it is full, Remember drops the oldest entry at index 0
        /// before adding a new one.
        /// </summary>
        private const int MostAbandoned = 8;

        /// <summary>
        /// Distance passed to FormationRules.BackSpot when the back rank's spot, or a
        /// front-ranker's step-back spot, is worked out.
        /// </summary>
        private const float BackBehindMeters = 4f;

        private const float AttackedStandMeters = 2f;

        /// <summary>
        /// Registers Clear with WorldScoped.OnReset, so the Released set does not carry villagers
        /// from one world into the next.
        /// </summary>
        static Fighting() { WorldScoped.OnReset(Clear); }

        /// <summary>
        /// Caches the localized target name and its "fighting &lt;name&gt;" line. Both are rebuilt
        /// only when the target changes by reference, so a long fight calls Localize once rather
        /// than every frame.
        /// </summary>
        private static FightMemory Words(Villager villager, Character target)
        {
            FightMemory m = Mem(villager);
            if (ReferenceEquals(m.Named, target)) return m;
            m.Named = target;
            m.Name = Localization.instance.Localize(target.m_name);
            m.FightingLine = "fighting " + m.Name;
            return m;
        }

        /// <summary>
        /// Every piece of fight state comes from the villager's Memory store, fetched by type, so
        /// all callers share one FightMemory for each villager.
        /// </summary>
        private static FightMemory Mem(Villager villager) => villager.Memory.Of<FightMemory>();

        // True while this villager holds arms toward a fight.
        internal static bool IsArmed(Villager villager) => villager != null && Mem(villager).Mind.Armed;

        /// <summary>
        /// Marks prey as the villager's hunted creature. StillEligible keeps a hunted foe without
        /// asking Judge unless the stance is Passive. Drive uses hunting reach for it, and Tick
        /// holds no formation line against it.
        /// </summary>
        internal static void Hunt(Villager villager, Character prey)
        {
            if (villager == null || prey == null) return;
            // Memory is a struct, so this is a copy; the assignment at the end of the method is
            // what stores the change.
            Memory m = Mem(villager).Mind;
            // Candidate and LastCandidateAt are only seeded for new prey, so hunting the same
            // creature again leaves the fight clocks alone.
            if (!ReferenceEquals(m.Hunted, prey))
            {
                m.Hunted = prey;
                m.Candidate = prey;
                m.LastCandidateAt = Time.time;
            }
            Mem(villager).Mind = m;
        }

        /// <summary>
        /// Builds one diagnostic line about a target: its position, its XZ distance and height
        /// relative to the villager, its height above ground and water, both health values, and
        /// whether it is the villager's attacker. Without a body, the distance reads -1 and the
        /// height 0; without ground data the ground field is NaN.
        /// </summary>
        private static string FightSays(VillagerState state, Villager villager, Character target, string what)
        {
            Character body = villager.Body;
            Vector3 at = target.transform.position;
            float ground = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float g) ? g : float.NaN;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.NaN;
            ZDO zdo = target.GetComponent<ZNetView>()?.GetZDO();
            // Fills `who` with the ZDO's owner description for the log; the boolean result is not
            // used here.
            Ownership.Running(zdo, out string who);
            return $"[fight-diag] {state.Name} {what}: {target.m_name} ({who}) at ({at.x:0.0}, {at.y:0.0}, {at.z:0.0}), "
                + $"{(body != null ? Utils.DistanceXZ(body.transform.position, at) : -1f):0.0} m off, "
                + $"{(body != null ? at.y - body.transform.position.y : 0f):+0.0;-0.0} m up, ground {at.y - ground:+0.0;-0.0} m, "
                + $"water {at.y - water:+0.0;-0.0} m, health {target.GetHealth():0}/{target.GetMaxHealth():0}, "
                + $"it {(ReferenceEquals(CombatWitness.WhoAttacked(body), target) ? "hitting back" : "not hitting")}, "
                + $"{(target.InWater() ? "in water" : "on land")}, villager health {(body != null ? body.GetHealth() : 0f):0}";
        }

        // `quarry` is the thing being fought, which is not necessarily the villager's Hunted.
        internal static void GiveUpOn(Villager villager, Character quarry)
        {
            // Gives up on the quarry for ForgetChaseSeconds. Choose and StillEligible then skip it
            // through GaveUpOn until the entry expires or it strikes the villager.
            if (villager == null || quarry == null) return;
            Remember(Mem(villager), quarry);
        }

        /// <summary>
        /// Returns true while the candidate is in the unexpired Abandoned list. The same pass
        /// prunes entries that are destroyed or past their deadline.
        /// </summary>
        internal static bool GaveUpOn(Villager villager, Character candidate, Character body = null)
        {
            if (candidate == null || villager == null) return false;
            FightMemory mem = Mem(villager);
            int slot = -1;
            // Walks backwards so RemoveAt does not shift entries still to be visited. A slot that
            // was already found above a removed index moves down by one. Example: [expired A,
            // candidate B, C]: B is found at 1, A is removed at 0, and the slot becomes 0.
            for (int i = mem.Abandoned.Count - 1; i >= 0; i--)
            {
                Quarry q = mem.Abandoned[i];
                // q.What == null also catches Characters that Unity has destroyed, because
                // UnityEngine.Object overrides equality.
                if (q.What == null || Time.time >= q.Until)
                {
                    mem.Abandoned.RemoveAt(i);
                    if (slot > i) slot--;
                    continue;
                }
                if (ReferenceEquals(q.What, candidate)) slot = i;
            }
            if (slot < 0) return false;
            // Being hurt by it is the new information; everything else is the old mistake.
            if (body != null && ReferenceEquals(CombatWitness.WhoAttacked(body), candidate))
            {
                // The entry is erased rather than skipped once, so the foe can stay engaged on
                // later frames even after it stops hitting.
                mem.Abandoned.RemoveAt(slot);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds or refreshes a give-up entry that expires ForgetChaseSeconds from now. A quarry
        /// already in the list gets a new deadline rather than a second entry.
        /// </summary>
        private static void Remember(FightMemory memory, Character quarry)
        {
            float until = Time.time + ForgetChaseSeconds;
            for (int i = 0; i < memory.Abandoned.Count; i++)
            {
                if (!ReferenceEquals(memory.Abandoned[i].What, quarry)) continue;
                memory.Abandoned[i] = new Quarry { What = quarry, Until = until };
                return;
            }
            // Example: with 8 entries held, a new quarry evicts index 0 and is added at the end,
            // so the count stays at 8.
            if (memory.Abandoned.Count >= MostAbandoned) memory.Abandoned.RemoveAt(0);
            memory.Abandoned.Add(new Quarry { What = quarry, Until = until });
        }

        /// <summary>
        /// The Count test skips the hash lookup in the usual case where nobody has been released.
        /// </summary>
        internal static bool HandsOff(Villager villager) => Released.Count > 0 && villager != null && Released.Contains(villager);

        // While a fight is on, keep it aggravated and steer it; once there are no foes left,
        // hand it back to its tamed state so it stops attacking. Returns true when the fight
        // is using the villager this frame, and says what it is doing.
        internal static bool Tick(Villager villager, Colony colony, VillagerState state, Container bag, VillagerWalk walk, VillagerAnimation animation, float deltaTime, out string doing)
        {
            // Every early return leaves `doing` empty and returns false, so other behaviour runs
            // that frame.
            doing = string.Empty;
            if (villager == null || bag == null || !state.IsValid) return false;
            Character was = Mem(villager).Mind.Hunted;
            if (was != null && !was.IsDead())
            {
                // Reports the villager's position and its hunted creature's position to
                // KeepAlive.FarGround for as long as that creature is alive.
                KeepAlive.FarGround.Hunting(Records.ZdoOf(villager), villager.transform.position, was.transform.position);
            }
            // The branches below set leader, anchor, radius and `on`. `on` is true only for a
            // party whose leader body was found. Withdraw and Release both depend on it, so
            // neither one runs outside a party.
            Player leader;
            Vector3 anchor;
            float radius;
            bool on;
            if (state.InAParty)
            {
                PartyAnchor location;
                // A party member whose post cannot be located takes no part in fighting this
                // frame.
                if (!PartyMembership.TryLocate(state, out location)) return false;
                // A door between the villager and its post ends the engagement.
                if (Escort.AcrossDoor(location.Position, villager.transform.position)) return false;
                leader = location.Body;
                anchor = location.Position;
                radius = location.Circle.Radius;
                // Between voyages the party defends the ground the villager stands on.
                if (!Sailing.IsAboard(state) && PartyMembership.LeaderShip(state) != null)
                {
                    anchor = villager.transform.position;
                    radius = AshoreWatchMeters;
                }
                on = location.Body != null;
            }
            else
            {
                ZDO ship;
                if (Sailing.IsAboard(state) && (ship = Records.Zdo(state.AboardShip)) != null)
                {
                    leader = null;
                    anchor = ship.GetPosition();
                    radius = ShipWatchMeters;
                    on = false;
                }
                else
                {
                    // A villager outside any party and not aboard only defends when the
                    // SettlementDefence setting is on and a colony was given.
                    if (!ModConfig.SettlementDefence.Value || colony == null) return false;
                    leader = null;
                    anchor = colony.transform.position;
                    radius = colony.EffectiveRadius;
                    on = false;
                }
            }

            // Measured at most once a second.
            if (Time.time >= Mem(villager).RangedAt)
            {
                // The ranged check runs at most once a second. RangedAt starts at -10, so the
                // first Tick measures at once.
                Mem(villager).RangedAt = Time.time + 1f;
                // RangedReach stays 0 without a ranged weapon in the bag. It widens the radius
                // here, the react and seek distances in Judge, and the reach of thrown weapons in
                // Drive.
                Mem(villager).RangedReach = GearView.Weapon(villager, bag, WeaponKind.Ranged) != null
                    ? ModConfig.RangedReactDistance.Value
                    : 0f;
            }
            radius = TargetRules.Widened(radius, Mem(villager).RangedReach);

            // Copy of the fight state. It has to be written back through Mem before any return
            // that should keep its changes.
            Memory mind = Mem(villager).Mind;
            Stance stance = state.Stance;
            bool aboard = Sailing.IsAboard(state);

            // The villager at the helm does not fight.
            if (aboard && Sailing.AtTheHelm(villager)) return false;
            // Another crew's ship.
            if (aboard && !Sailing.BelongsAboard(state)) return false;

            // A Passive villager picks no target. With a leader present and ashore, it can only
            // back away from a fight that involves it.
            if (stance == Stance.Passive)
            {
                Mem(villager).Mind = mind;
                return on && !aboard && Withdraw(villager, leader, walk, deltaTime, ref doing);
            }

            Character current = mind.Candidate;

            // A foe hurting the wounded leader displaces the current candidate. It still has to be
            // a living foe and pass a full Judge, with engaged set to false.
            Character hurting = LeaderThreat(leader);
            if (hurting != null && !ReferenceEquals(hurting, current)
                && villager.Body != null && Foes.Living(villager.Body, hurting)
                    && Judge(hurting, villager.Body, villager, leader, anchor, radius, state, stance, colony, false) == TargetCall.Engage)
            {
                current = hurting;
            }

            // When the kept foe no longer qualifies, it is cleared. A new one is chosen only if
            // the scan is due and the frame budget grants it; otherwise the villager has no foe
            // this frame. Example: a scan at t=10 blocks the next until 10.5.
            if (!StillEligible(current, villager, leader, anchor, radius, state, stance, colony))
            {
                current = null;
                if (Time.time >= mind.NextScan
                    && FrameBudget.Take(Budget.Scan, ScanOverdue(villager, mind.NextScan)))
                {
                    current = Choose(villager, leader, anchor, radius, state, stance, colony);
                    mind.NextScan = Time.time + ScanSeconds;
                }
            }

            if (current != null)
            {
                float roundNow = Time.time;
                // A new foe restarts every clock: ChasingSince and ChasingHealth for landed blows,
                // FightSince for the whole fight, and NextSaid for the first progress line.
                if (!ReferenceEquals(current, mind.Chasing))
                {
                    Core.Log.Info($"[fight] {state.Name} takes on {current.m_name} "
                                  + $"{Utils.DistanceXZ(villager.transform.position, current.transform.position):0} m off: "
                                  + $"{Why(villager, current, leader, colony)} ({state.Stance}{(Mem(villager).RangedReach > 0f ? ", can shoot" : string.Empty)}{(aboard ? ", aboard" : string.Empty)})");
                    mind.Chasing = current;
                    mind.ChasingSince = roundNow;
                    mind.ChasingHealth = current.GetHealth();
                    mind.FightSince = roundNow;
                    mind.NextSaid = roundNow + SayFromSeconds;
                }
                else if (current.GetHealth() < mind.ChasingHealth - 0.01f)
                {
                    mind.ChasingHealth = current.GetHealth();
                    mind.ChasingSince = roundNow;
                }
                if (roundNow >= mind.NextSaid)
                {
                    mind.NextSaid = roundNow + SayEverySeconds;
                    Core.Log.Info(FightSays(state, villager, current,
                        string.Format("still fighting after {0:0} s, last blow {1:0} s ago",
                            roundNow - mind.FightSince, roundNow - mind.ChasingSince)));
                }
                // Blows that keep landing are the alternative to giving up; a foe hitting
                // back is only let go once the chase has gone on hopelessly long.
                bool standoff = roundNow - mind.ChasingSince > ChaseSeconds
                    && (!ReferenceEquals(CombatWitness.WhoAttacked(villager.Body), current)
                        || roundNow - mind.ChasingSince > HopelessSeconds);
                bool worn = roundNow - mind.FightSince > MostFightSeconds;
                if (standoff || worn)
                {
                    Core.Log.Info(FightSays(state, villager, current,
                        worn
                            ? string.Format("gives up after {0:0} s of fighting it", roundNow - mind.FightSince)
                            : string.Format("gives up after {0:0} s with no blow landed", roundNow - mind.ChasingSince)));
                    // The foe goes into Abandoned, so neither the next scan nor StillEligible
                    // picks it straight back up.
                    Remember(Mem(villager), current);
                    Chatter.Say($"gave up chasing {villager.Id}", state.Name + " gives up on " + Localization.instance.Localize(current.m_name) + " and goes back to work.");
                    current = null;
                    mind.Chasing = null;
                }
            }
            // LastCandidateAt is refreshed on every frame that has a foe; FightRules.CombatOver
            // measures the quiet time from it.
            if (current != null)
            {
                mind.Candidate = current;
                mind.LastCandidateAt = Time.time;
            }
            else
            {
                mind.Candidate = null;
            }

            if (current == null)
            {
                mind.Hunted = null;
                // "No foe" is not one frame of evidence.
                if (mind.Armed && FightRules.CombatOver(Time.time, mind.LastCandidateAt))
                {
                    CombatArms.Standown(villager);
                    mind.Armed = false;
                }
                // Stored before the errand, so the cleared Hunted and Candidate survive whatever
                // the errand does.
                Mem(villager).Mind = mind;

                // With nobody coming and no weapon in the bag, the villager belongs at the
                // colony's weapon room before whatever station holds him below.
                bool combatDue = !mind.Armed
                    && !aboard
                    && colony != null
                    && Mem(villager).Armoury.Due
                    && colony.AtHearth(villager.transform.position)
                    && !Escort.LeftBehind(villager, state, colony)
                    && GearView.Weapon(villager, bag, false) == null;
                // A busy weapon errand claims the villager with the errand's own line. Otherwise
                // the Armoury cadence is pushed back ArmourySeconds, so the errand is not tried
                // again every frame.
                if (combatDue)
                {
                    JobResult? weapon = WeaponErrand.Run(villager, colony, walk, state, deltaTime, out string weaponLine, false);
                    if (ErrandRules.Busy(weapon))
                    {
                        doing = weaponLine;
                        return true;
                    }
                    Mem(villager).Armoury.Rearm(ArmourySeconds);
                }
                // No foe and no errand: returning false lets the villager's other work run.
                return false;
            }

            // A hunted foe, a villager aboard, no party, or a Loose formation all fight without a
            // formation line.
            bool hunting = mind.Hunted != null
                           && ReferenceEquals(current, mind.Hunted);
            Fighting.Line line = hunting || aboard || !state.InAParty || state.Formation == Formation.Loose
                ? Fighting.Line.None
                : new Fighting.Line(state.FormationLine, anchor);

            // Every round picks a weapon fresh.
            bool hasMelee = GearView.Weapon(villager, bag, WeaponKind.Melee) != null;
            bool hasRanged = GearView.Weapon(villager, bag, WeaponKind.Ranged) != null;
            WeaponKind already = VillagerWeapon.KindOf(Weapon(villager));
            // True only for the back rank of a formation line; it is passed to the weapon choice.
            bool grabbing = line.On && line.Which == FormationLine.Back;
            FightMemory mindState = Mem(villager);
            // The choice uses the 3D distance, which weapon kinds the bag holds, the kind now in
            // hand, back rank, whether this foe is the attacker, being aboard, and the seconds
            // since the last swap. SwappedAt starts at -100, so the first call sees a long gap.
            WeaponKind answer = Jalnolor.Party.WeaponChoiceRules.Choose(
                Vector3.Distance(villager.transform.position, current.transform.position),
                hasMelee, hasRanged, already,
                grabbing,
                ReferenceEquals(CombatWitness.WhoAttacked(villager.Body), current),
                aboard,
                Time.time - mindState.SwappedAt);
            bool armed = CombatArms.Ensure(villager, answer);
            // Only a change between two concrete kinds counts as a swap; Any on either side does
            // not, and so does not restart SwappedAt.
            bool swapped = already != WeaponKind.Any && answer != WeaponKind.Any && answer != already;
            if (swapped) mindState.SwappedAt = Time.time;

            // Armed is set even when Ensure failed, so the no-foe branch will later call
            // CombatArms.Standown.
            mind.Armed = true;

            Mem(villager).Mind = mind;

            // Without the weapon the fight is driven by hand.
            if (!armed)
            {
                Drive(villager, current, walk, deltaTime, aboard, hunting, out doing, line);
                return true;
            }
            // Release needs all of these: ashore, a leader present, no formation line, the Vanilla
            // combat style setting, not holding both melee and ranged weapons, and a weapon
            // WeaponFacts accepts for the AI. Tick still reports the fight as using the villager.
            if (!aboard && on && !line.On && Style() == CombatStyle.Vanilla
                && !(hasMelee && hasRanged) && WeaponFacts.AiReady(Weapon(villager)))
            {
                Release(villager, leader, current);
                doing = Words(villager, current).FightingLine;
                return true;
            }

            Drive(villager, current, walk, deltaTime, aboard, hunting, out doing, line);
            // Puts the swap in front of the movement text, for example "takes up the <weapon> -
            // closing on <name>".
            if (swapped)
            {
                ItemDrop.ItemData weapon = Weapon(villager);
                string name = weapon?.m_shared == null || Localization.instance == null
                    ? "a weapon"
                    : Localization.instance.Localize(weapon.m_shared.m_name);
                doing = (answer == WeaponKind.Ranged ? "takes up the " : "draws the ") + name.ToLowerInvariant() + " - " + doing;
            }
            return true;
        }

        /// <summary>
        /// Empties the released set; it runs on WorldScoped reset.
        /// </summary>
        internal static void Clear()
        {
            Released.Clear();
        }

        /// <summary>
        /// Tells the frame budget that this scan is overdue, either by FrameBudgetRules' measure of
        /// how late it is or because the villager is being struck.
        /// </summary>
        private static bool ScanOverdue(Villager villager, float due)
        {
            // A villager being struck asks for a scan every frame.
            return FrameBudgetRules.Overdue(Time.time - due, 0f)
                   || (villager != null && villager.Body != null && CombatWitness.WhoAttacked(villager.Body) != null);
        }

        // Whoever is hurting the leader, once the leader is wounded.
        private static Character LeaderThreat(Player leader)
        {
            // Returns null when there is no living leader, when the leader is not wounded by
            // TargetRules' measure, or when the attacker is missing or dead.
            if (leader == null || leader.IsDead()) return null;
            if (!TargetRules.LeaderWounded(leader.GetHealth(), leader.GetMaxHealth())) return null;
            Character who = CombatWitness.WhoAttacked(leader);
            return who != null && !who.IsDead() ? who : null;
        }

        // Why this candidate is being taken on, so the log can say which one it is.
        private static string Why(Villager villager, Character foe, Player leader, Colony colony)
        {
            // The first match wins. A foe that struck both the villager and the leader is logged
            // as "it attacked me".
            Character mine = villager.Body;
            if (mine != null && ReferenceEquals(CombatWitness.WhoAttacked(mine), foe)) return "it attacked me";
            if (leader != null && ReferenceEquals(CombatWitness.WhoAttacked(leader), foe))
                return TargetRules.LeaderWounded(leader.GetHealth(), leader.GetMaxHealth())
                    ? "it is hurting my wounded player"
                    : "it attacked my player";
            if (leader != null && ReferenceEquals(CombatWitness.Hit(leader), foe)) return "my player attacked it";
            if (colony != null && ColonyAlarm.Accuses(colony.Id, foe)) return "it attacked the Kolony";
            if (ReferenceEquals(foe, Mem(villager).Mind.Hunted))
                return "hunting it";
            return "it came close";
        }

        // Closest living foe within reach of the villager or of the place being defended.
        private static Character Choose(Villager villager, Player leader, Vector3 anchor, float radius,
            VillagerState state, Stance stance, Colony colony)
        {
            // Without a body there is nothing to test Foes.Living or Judge against, so nobody is
            // chosen.
            Character mine = villager.Body;
            if (mine == null) return null;

            Character chosen = null;
            float best = float.MaxValue;
            Vector3 own = villager.transform.position;
            float reach = TargetRules.Reach(radius, state.InAParty);
            // Squared, so the range test below needs no square root.
            reach *= reach;

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                Vector3 at = c.transform.position;
                float ox = at.x - own.x;
                float oz = at.z - own.z;
                float ax = at.x - anchor.x;
                float az = at.z - anchor.z;
                // Skipped only when the creature is out of reach of both the villager and the
                // anchor, measured on XZ.
                if (ox * ox + oz * oz > reach && ax * ax + az * az > reach) continue;
                // Ranked by 3D distance: from the anchor in a held formation, otherwise from the
                // villager. Cheap tests come before the ownership check and Judge, and on a tie
                // the earlier creature stays chosen.
                float distance = state.InAParty && state.Formation != Formation.Loose
                    ? Vector3.Distance(anchor, at)
                    : Vector3.Distance(own, at);
                if (distance >= best) continue;
                if (!Foes.Living(mine, c)) continue;
                if (GaveUpOn(villager, c, mine)) continue;
                ZDO zdo = c.GetComponent<ZNetView>()?.GetZDO();
                string who;
                // A creature whose ZDO is not run here is left out. The log key uses the villager
                // id and the creature's name, and Chatter.Due paces it.
                if (!Ownership.Running(zdo, out who))
                {
                    // Nothing runs a creature owned elsewhere, so there is nothing to fight.
                    string key = "[fight-diag] dead " + villager.Id.ToString() + " " + c.m_name;
                    if (Chatter.Due(key))
                    {
                        Chatter.Say(key, string.Format("[fight-diag] {0} leaves {1} at ({2:0}, {3:0}) alone: owned by {4}, so nothing runs it",
                            state.Name, c.m_name, at.x, at.z, who));
                    }
                    continue;
                }
                // engaged is false here, so Judge applies the rules for taking on a new foe.
                if (Judge(c, mine, villager, leader, anchor, radius, state, stance, colony, false) != TargetCall.Engage) continue;
                chosen = c;
                best = distance;
            }
            return chosen;
        }

        // Cheap confirmation that a candidate is still a valid one this frame.
        private static bool StillEligible(Character candidate, Villager villager, Player leader,
            Vector3 anchor, float radius, VillagerState state, Stance stance, Colony colony)
        {
            // Unlike Choose, this skips the ownership check. Judge is called with engaged set to
            // true, so it applies the rules for a foe already being fought.
            Character mine = villager.Body;
            if (!Foes.Living(mine, candidate)) return false;
            if (GaveUpOn(villager, candidate, mine)) return false;
            // A hunted creature stays eligible without passing Judge, as long as it is a living
            // foe and has not been given up.
            if (ReferenceEquals(candidate, Mem(villager).Mind.Hunted) && stance != Stance.Passive) return true;
            return mine != null && Judge(candidate, mine, villager, leader, anchor, radius, state, stance, colony, true) == TargetCall.Engage;
        }

        private static TargetCall Judge(Character candidate, Character body, Villager villager, Player leader,
            Vector3 anchor, float radius, VillagerState state, Stance stance, Colony colony, bool engaged)
        {
            // A door between the foe and the villager rules the foe out, whatever else holds.
            if (Escort.AcrossDoor(candidate.transform.position, villager.transform.position)) return TargetCall.Ignore;
            // Measured from both the villager and the place being held.
            float distanceV = Utils.DistanceXZ(candidate.transform.position, villager.transform.position);
            float distanceC = Utils.DistanceXZ(candidate.transform.position, anchor);
            // Out of reach from both points means Ignore, except under a Passive stance, where the
            // reach test is skipped.
            if (stance != Stance.Passive && Mathf.Min(distanceV, distanceC) > TargetRules.Reach(radius, state.InAParty)) return TargetCall.Ignore;

            bool isEnemy = BaseAI.IsEnemy(body, candidate);
            // A tamed creature counts as friendly unless SeaWar rates it an enemy of the body.
            bool isFriendly = candidate.IsTamed() && !SeaWar.Enemies(body, candidate);
            Character leaderBody = leader != null ? leader.GetComponent<Character>() : null;
            // Who is being defended for this call: the expedition leader right now, or
            // failing that the local player close to the place being held.
            Character guarded = leaderBody;
            // The local player only counts as guarded when a colony is given and that player is
            // within radius of the anchor.
            if (guarded == null && colony != null && Player.m_localPlayer != null
                && Utils.DistanceXZ(Player.m_localPlayer.transform.position, anchor) <= radius)
            {
                guarded = Player.m_localPlayer;
            }
            // Indoors, a foe that has struck neither the villager nor the guarded character is
            // ignored when it is on another floor, or when a wall lies on the line from the
            // villager's eye to its centre.
            bool acrossWalls = Floors.Indoors(villager.transform.position.y)
                && !ReferenceEquals(CombatWitness.WhoAttacked(body), candidate)
                && (guarded == null || !ReferenceEquals(CombatWitness.WhoAttacked(guarded), candidate))
                && (!Floors.Same(villager.transform.position.y, candidate.transform.position.y)
                    || Physics.Linecast(body.GetEyePoint(), candidate.GetCenterPoint(),
                        GroundMasks.WallIndoors, QueryTriggerInteraction.Ignore));

            if (acrossWalls)
            {
                return TargetCall.Ignore;
            }

            // The react and seek distances are both widened by ranged reach and compared with the
            // ring distance that TargetRules derives from the two XZ distances.
            float reactDistance = TargetRules.Widened(ModConfig.DefensiveReactDistance.Value, Mem(villager).RangedReach);
            float ring = TargetRules.RingDistance(distanceV, distanceC, state.InAParty);
            // Also counts as an attack on the guarded when the party defends every member and
            // PartyDefence accuses the candidate within this expedition.
            bool attackedGuarded = (guarded != null && ReferenceEquals(CombatWitness.WhoAttacked(guarded), candidate))
                || (state.InAParty && state.PartyFacts.DefendsEveryMember && PartyDefence.Accuses(state.Expedition, candidate));
            return TargetRules.Judge(
                stance,
                isEnemy,
                isFriendly,
                distanceV,
                distanceC,
                radius,
                ReferenceEquals(CombatWitness.WhoAttacked(body), candidate),
                attackedGuarded,
                leaderBody != null && ReferenceEquals(CombatWitness.Hit(leaderBody), candidate),
                ring <= reactDistance,
                colony != null && ColonyAlarm.Accuses(colony.Id, candidate),
                engaged,
                ring <= TargetRules.Widened(ModConfig.AggressiveSeekDistance.Value, Mem(villager).RangedReach),
                Foes.Runs(candidate),
                state.InAParty && Hunting(candidate),
                state.InAParty);
        }

        /// <summary>
        /// True when the candidate's own AI currently has a target. Judge passes it only for party
        /// members.
        /// </summary>
        private static bool Hunting(Character candidate)
        {
            BaseAI ai = candidate.GetBaseAI();
            return ai != null && ai.HaveTarget();
        }

        // Back off towards the leader while being fought over.
        private static bool Withdraw(Villager villager, Player leader, VillagerWalk walk, float deltaTime, ref string doing)
        {
            Character mine = villager.Body;
            // Backs off only while something is attacking the villager; the caller makes sure a
            // leader exists.
            if (mine == null || CombatWitness.WhoAttacked(mine) == null) return false;
            float comfort = BandSpacing.Of(villager.State).Comfort;
            // Already within comfort spacing of the leader, the villager stays put and the method
            // returns false.
            if (Utils.DistanceXZ(villager.transform.position, leader.transform.position) <= comfort) return false;
            walk.MoveTowards(leader.transform.position, comfort, true, deltaTime);
            doing = "keeping out of it";
            return true;
        }

        // Hands the villager over to its own AI, pointed at the intruder.
        private static void Release(Villager villager, Player leader, Character target)
        {
            // HashSet.Add returns false for a villager already released, so this AI setup runs
            // once for each hand-over.
            if (!Released.Add(villager)) return;
            MonsterAI ai;
            if (villager.TryGetComponent(out ai))
            {
                ai.SetFollowTarget(leader.gameObject);
                // Fleeing at low health is turned off, and the alert range is raised to at least
                // 40 but never lowered.
                ai.m_fleeIfLowHealth = 0f;
                ai.m_canBeAlerted = true;
                if (ai.m_alertRange < 40f) ai.m_alertRange = 40f;
                if (target != null)
                {
                    ai.m_targetCreature = target;
                    ai.SetAlerted(true);
                }
            }
        }

        // Close in until the blow lands, then swing.
        // `range` is what this weapon can do, not a villager constant.
        private static void Drive(Villager villager, Character target, VillagerWalk walk, float deltaTime,
            bool aboard, bool hunting, out string doing, Fighting.Line line = default)
        {
            Fighting.FightMemory words = Words(villager, target);
            string name = words.Name;
            doing = words.FightingLine;

            Humanoid humanoid;
            if (!villager.TryGetComponent(out humanoid)) return;
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (weapon?.m_shared == null) return;

            // When hunting, reach comes from HuntReach and the villager's share of the hunting
            // skill. A thrown weapon in a fight reaches at least the measured ranged reach.
            float range = hunting
                ? WeaponFacts.HuntReach(weapon, VillagerSkills.Share(villager, VSkill.Hunting))
                : WeaponFacts.Reach(weapon);
            if (!hunting && WeaponFacts.Throws(weapon.m_shared)) range = Mathf.Max(range, Mem(villager).RangedReach);
            float distance = Vector3.Distance(villager.transform.position, target.transform.position);
            if (distance > range)
            {
                if (aboard)
                {
                    // Closing would mean walking off the boards.
                    walk.Stop();
                    Face(villager, target);
                    doing = "watching " + name;
                }
                else
                {
                    // A formation member first makes for its line spot. Placed returning false
                    // means the villager is on its mark, so it falls back to closing directly.
                    if (line.On && Placed(villager, target, line, range, walk, deltaTime, name, out doing)) return;
                    walk.MoveTowards(target.transform.position, range * 0.8f, distance > range * 3f, deltaTime);
                    doing = "closing on " + name;
                }
            }
            else
            {
                // A front rank steps back to its line instead of standing in a swing.
                if (line.On && FormationRules.StepsBack(line.Which, distance)
                    && StepBack(villager, target, line, range, walk, deltaTime, name, out doing)) return;
                Vector3 toTarget;
                // Bows and crossbows first plan the shot. Anything short of Shoot keeps them from
                // swinging this frame.
                if (Bow(weapon))
                {
                    if (aboard) Sailing.StandToShoot(villager);
                    bool defending = ReferenceEquals(CombatWitness.WhoAttacked(villager.Body), target);
                    // A hunted creature that is not hitting back can be given up for want of a
                    // clear shot; a creature that is hitting back is never given up this way.
                    bool hunted = hunting && !defending;
                    ShotPlan shot = PlanShot(villager, humanoid, weapon, words, target, range, distance, hunted);
                    if (shot != ShotPlan.Shoot)
                    {
                        if (aboard)
                        {
                            // Closing would walk off the boards.
                            walk.Stop();
                            Face(villager, target);
                            doing = "watching " + name;
                            return;
                        }
                        if (shot == ShotPlan.GiveUp && hunted)
                        {
                            GiveUpForLine(villager, words, target);
                            doing = "no clear shot at " + name;
                            return;
                        }
                        // A foe that cannot be given up, or one that is hitting back, draws the
                        // villager in to 2 m. Otherwise the villager walks in to the standing
                        // distance for its range.
                        bool patient = shot == ShotPlan.GiveUp || defending;
                        // Closing limits the log to once per target; PlanShot resets it when the
                        // target changes or the line clears.
                        if (!words.Closing)
                        {
                            words.Closing = true;
                            Archery.MovedForLine(villager.Body);
                            Core.Log.Info($"[shot-diag] {villager.State.Name} moves for a clear shot at {name}: "
                                + $"{distance:0} m off, line stopped by {words.LineStoppedBy ?? "cover at the release"}, "
                                + $"walking in to {(patient ? 2f : ShotRules.Stand(range)):0} m"
                                + (defending ? " (it is hitting back)" : patient ? " (a fight is not given up)" : string.Empty));
                        }
                        walk.MoveTowards(target.transform.position,
                            patient ? 2f : ShotRules.Stand(range), false, deltaTime);
                        doing = "moving for a clear shot at " + name;
                        return;
                    }
                }
                walk.Stop();
                toTarget = Face(villager, target);
                // A zero direction means the target sits directly above or below, so no arc test
                // is possible.
                if (toTarget == Vector3.zero) return;
                // Only swing once the target is inside the weapon's arc.
                if (Vector3.Angle(villager.transform.forward, toTarget) > WeaponFacts.Arc(weapon)) return;
                // The cadence is divided by the fighting skill factor. Example: a 1.2 s cadence
                // with a factor of 1.5 allows a swing every 0.8 s.
                if (!humanoid.InAttack() && FightRules.SwingReady(Time.time, weapon.m_lastAttackTime,
                        WeaponFacts.Cadence(weapon) / VillagerSkills.Factor(villager, VSkill.Fighting)))
                {
                    Archery.Aim(villager.Body, target);
                    humanoid.StartAttack(target, false);
                }
            }
        }

        // Moves to the villager's spot in the formation line against the target. Returns
        // false on the mark so the fight strikes from there.
        private static bool Placed(Villager villager, Character target, Fighting.Line line, float range, VillagerWalk walk, float deltaTime, string name, out string doing)
        {
            doing = string.Empty;
            Vector3 targetAt = target.transform.position;
            float x, z;
            // The back rank always returns true here. Placed is only called when the target is out
            // of range, so the back rank keeps to its spot until the target comes in.
            if (line.Which == FormationLine.Back)
            {
                FormationRules.BackSpot(line.Leader.x, line.Leader.z, targetAt.x, targetAt.z,
                    range, BackBehindMeters, out x, out z);
                doing = "taking aim at " + name;
            }
            else
            {
                float length = Utils.DistanceXZ(line.Leader, targetAt);
                // On the mark is where the fight strikes; only a target still closing is
                // met first.
                if (length <= range) return false;
                // Example: range 2 and a target 10 m from the line's point give a fraction of 1 -
                // 1.6/10 = 0.84 for the intercept.
                FormationRules.Intercept(line.Leader.x, line.Leader.z, targetAt.x, targetAt.z,
                    1f - range * 0.8f / length, out x, out z);
                doing = "heading off " + name;
            }
            // Keeps the villager's own height, so only the XZ spot is new. The villager runs when
            // the spot is more than 6 m off.
            Vector3 goal = new Vector3(x, villager.transform.position.y, z);
            walk.MoveTowards(goal, 0.8f, Utils.DistanceXZ(villager.transform.position, goal) > 6f, deltaTime);
            return true;
        }

        // The front of the line, once the target is inside its own weapon's reach.
        private static bool StepBack(Villager villager, Character target, Fighting.Line line, float range, VillagerWalk walk, float deltaTime, string name, out string doing)
        {
            doing = string.Empty;
            Vector3 targetAt = target.transform.position;
            float x, z;
            FormationRules.BackSpot(line.Leader.x, line.Leader.z, targetAt.x, targetAt.z,
                range, BackBehindMeters, out x, out z);
            Vector3 behind = new Vector3(x, villager.transform.position.y, z);
            // Only back where that gains ground.
            if (Utils.DistanceXZ(behind, targetAt) <= Utils.DistanceXZ(villager.transform.position, targetAt) + 1f) return false;
            walk.MoveTowards(behind, 0.8f, true, deltaTime);
            doing = "stepping back from " + name;
            return true;
        }

        private static bool Bow(ItemDrop.ItemData weapon)
        {
            // The skill type is what marks a weapon as a bow or a crossbow.
            Skills.SkillType skill = weapon.m_shared.m_skillType;
            return skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows;
        }

        // Whether a planned shot is taken where it stands, waits until a line opens,
        // or is given up. The line is checked at most once a quarter of a second;
        // between checks the last answer stands.
        private static ShotPlan PlanShot(
            Villager villager, Humanoid humanoid, ItemDrop.ItemData weapon, Fighting.FightMemory mem,
            Character target, float range, float distance, bool mayGiveUp)
        {
            // Missing pieces return GiveUp. The caller only abandons a creature for that when it
            // was hunted and is not hitting back.
            if (target == null || humanoid == null || weapon?.m_shared == null) return ShotPlan.GiveUp;
            Transform at = target.transform;
            if (at == null) return ShotPlan.GiveUp;

            // Line state belongs to one target. A new target clears the block timer and Closing.
            if (!ReferenceEquals(mem.LineTo, target))
            {
                mem.LineTo = target;
                // Backdate it: a fresh target has to be a real check.
                mem.LineCheckedAt = -1000f;
                mem.BlockedSince = -1f;
                mem.Closing = false;
            }
            if (Time.time - mem.LineCheckedAt >= 0.25f)
            {
                mem.LineCheckedAt = Time.time;
                // Measured out at the release point, not at the eye.
                Vector3 eye = Archery.LaunchPoint(humanoid, weapon, at.position);
                Vector3 stoppedAt;
                // Between checks, the LineClear and LineStoppedBy from the last check are reused.
                mem.LineClear = Archery.ClearShot(eye, target, out stoppedAt, out mem.LineStoppedBy);
            }
            if (mem.LineClear)
            {
                mem.BlockedSince = -1f;
                mem.Closing = false;
            }
            else if (mem.BlockedSince < 0f)
            {
                mem.BlockedSince = Time.time;
            }
            // Time the line has stayed blocked, or 0 while it is clear. Example: blocked since t=4
            // and now t=5.5 gives 1.5.
            float blockedFor = mem.BlockedSince < 0f ? 0f : Time.time - mem.BlockedSince;

            // The count of arrows in a row into cover is only passed when giving up is allowed;
            // otherwise it is 0.
            return ShotRules.Plan(mem.LineClear, distance, ShotRules.Stand(range), blockedFor,
                mayGiveUp ? Archery.BlockedInARow(villager.Body, target) : 0);
        }

        // Leaves the fight clean: the target remembered as given up, the line and the
        // streak reset, and the chase and candidate dropped.
        private static void GiveUpForLine(Villager villager, Fighting.FightMemory mem, Character target)
        {
            // The block time is worked out before Remember and the resets, so the log shows how
            // long the line was closed.
            float blocked = mem.BlockedSince < 0f ? 0f : Time.time - mem.BlockedSince;
            Core.Log.Info($"[shot-diag] {villager.State.Name} gives up on {mem.Name}: no line for {blocked:0.0} s, "
                + $"{Archery.BlockedInARow(villager.Body, target)} arrow(s) in a row into cover, "
                + $"{Vector3.Distance(villager.transform.position, target.transform.position):0} m off, "
                + $"last stopped by {mem.LineStoppedBy ?? "nothing (arrows at the release)"}");
            Remember(mem, target);
            mem.LineTo = null;
            mem.Closing = false;
            Archery.ClearStreak(villager.Body);
            Memory record = mem.Mind;
            // Chasing and Candidate are cleared only when they point at this target; Mind is
            // copied, changed and stored back.
            if (ReferenceEquals(record.Chasing, target)) record.Chasing = null;
            if (ReferenceEquals(record.Candidate, target)) record.Candidate = null;
            mem.Mind = record;
            Chatter.Say($"no clear shot {villager.Id}", villager.State.Name
                + " gives up on " + mem.Name + ": no clear shot.");
        }

        private static ItemDrop.ItemData Weapon(Villager villager)
        {
            Humanoid humanoid;
            // Returns the weapon in hand, or null when there is no villager or no Humanoid.
            return villager != null && villager.TryGetComponent(out humanoid) ? humanoid.GetCurrentWeapon() : null;
        }

        // Returns the flat direction towards the target, zero when there is none, so
        // the caller can test the arc.
        private static Vector3 Face(Villager villager, Character target)
        {
            // Flattened to XZ, so both the facing and the arc test ignore height differences.
            Vector3 to = target.transform.position - villager.transform.position;
            to.y = 0f;
            if (to == Vector3.zero) return Vector3.zero;

            Character mine = villager.Body;
            if (mine != null)
            {
                // The goal is the target's centre, seen from the eye.
                Vector3 aimAt = target.GetCenterPoint() - mine.GetEyePoint();
                // Looks from the eye to the target's centre, falling back to the flat direction
                // when the two points are within 0.1 m.
                mine.SetLookDir(aimAt.sqrMagnitude > 0.01f ? aimAt.normalized : to);
                // DeckHold.Face returns how far the body turned. A turn of more than 30 degrees is
                // logged, keyed by villager id.
                float off = DeckHold.Face(mine, to);
                if (off > 30f) Chatter.Say(Chatter.Key(
                        "deck-fight", villager.Id),
                    $"[deck-fight] {villager.DisplayName()} on deck turned {off:0} deg to face {target.m_name}");
            }
            return to;
        }

        private static CombatStyle Style()
        {
            // Read on every call, so a changed setting takes effect on the next Release check.
            return ModConfig.CombatStyle.Value;
        }

        /// <summary>
        /// Per-villager fight state, fetched through Mem. The initial times are set well in the
        /// past, so the first swap, ranged check and line check are not held back.
        /// </summary>
        internal sealed class FightMemory
        {
            /// <summary>
            /// Stored by value; read it, change the copy and assign it back.
            /// </summary>
            internal Memory Mind;

            /// <summary>
            /// Cadence that paces weapon-room errands; Tick asks Due and calls Rearm.
            /// </summary>
            internal Cadence Armoury;

            /// <summary>
            /// Ranged reaction distance, or 0 without a ranged weapon; refreshed at most once a
            /// second.
            /// </summary>
            internal float RangedReach;
            /// <summary>
            /// Named, Name and FightingLine make up the cache kept by Words, valid for the Named
            /// target only.
            /// </summary>
            internal Character Named;
            internal string Name;
            internal string FightingLine;

            /// <summary>
            /// Target that LineClear, LineStoppedBy, BlockedSince and Closing belong to.
            /// </summary>
            internal Character LineTo;

            internal bool LineClear;
            internal string LineStoppedBy;

            // True once the villager has committed to walking in for a shot.
            internal bool Closing;
            /// <summary>
            /// Given-up foes with their expiry times, capped at MostAbandoned entries and pruned by
            /// GaveUpOn.
            /// </summary>
            internal readonly List<Quarry> Abandoned = new List<Quarry>();

            internal float SwappedAt = -100f;
            internal float RangedAt = -10f;
            internal float LineCheckedAt = -1000f;
            /// <summary>
            /// -1 means the line to LineTo is not blocked.
            /// </summary>
            internal float BlockedSince = -1f;
        }

        // The line a formation holds, and the ground it holds it against.
        private readonly struct Line
        {
            internal Line(FormationLine which, Vector3 leader)
            {
                On = true;
                Which = which;
                Leader = leader;
            }

            internal static Fighting.Line None
            {
                get => default(Fighting.Line);
            }

            internal bool On { get; }
            internal FormationLine Which { get; }
            internal Vector3 Leader { get; }
        }

        // Watches the villagers handed over to their own AI and takes them back once
        // their fight is over.
        internal sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// Shared across frames and cleared at the start of each watch, so no new list is
            /// allocated.
            /// </summary>
            private static readonly List<Villager> Ending = new List<Villager>();

            private const float WatchSeconds = 0.5f;

            /// <summary>
            /// Next time the released villagers are checked. A released set that is empty skips the
            /// check without moving this time.
            /// </summary>
            private float _nextWatch;

            /// <summary>
            /// Update only runs once this component is on a live object, so nothing is ever taken
            /// back until Register has been called.
            /// </summary>
            internal static void Register(GameObject host) => host.AddComponent<Driver>();

            private void Update()
            {
                if (Released.Count == 0 || Time.time < _nextWatch) return;
                _nextWatch = Time.time + WatchSeconds;
                Ending.Clear();
                foreach (Villager villager in Released)
                {
                    // A villager that went away while still released.
                    if (villager == null)
                    {
                        Ending.Add(villager);
                        continue;
                    }
                    VillagerState state = villager.State;
                    Player leader;
                    PartyAnchor location;
                    leader = state.IsValid && PartyMembership.TryLocate(state, out location) ? location.Body : null;
                    Fighting.Memory mind = Fighting.Mem(villager).Mind;
                    // Taken back when the villager has left its party, lost its leader, turned
                    // Passive, or has a door between it and the leader. Also taken back when its
                    // foe no longer qualifies, a rescan finds none, and CombatOver says the quiet
                    // time is up.
                    bool gone = !(state.IsValid && state.InAParty && leader != null
                                  && state.Stance != Stance.Passive
                                  && !Escort.AcrossDoor(leader.transform.position, villager.transform.position))
                                || (!Fighting.StillEligible(mind.Candidate, villager, leader,
                                        leader != null ? leader.transform.position : villager.transform.position,
                                        WorkArea.PartyRadius(state), state, state.Stance, null)
                                    && Rescan(villager, leader, state, ref mind) == null
                                    && FightRules.CombatOver(Time.time, mind.LastCandidateAt));
                    // Rescan may have moved NextScan, Candidate and LastCandidateAt on the copy,
                    // so it is stored back.
                    Fighting.Mem(villager).Mind = mind;
                    if (gone)
                    {
                        Ending.Add(villager);
                        continue;
                    }
                    // Points the creature's own AI back at the candidate when it has lost its target.
                    MonsterAI monster;
                    if (villager.TryGetComponent(out monster))
                    {
                        Character cast = monster.GetTargetCreature();
                        if (cast == null && mind.Candidate != null && !mind.Candidate.IsDead())
                        {
                            cast = mind.Candidate;
                            monster.m_targetCreature = cast;
                            monster.SetAlerted(true);
                        }
                        // Reports the creature the AI is after, or "looking for the fight" when it
                        // has no target.
                        villager.ReportFromOutside(cast != null
                            ? Fighting.Words(villager, cast).FightingLine
                            : "looking for the fight");
                    }
                }
                // TakeBack edits the watched set, so it runs outside the enumeration above.
                foreach (Villager villager in Ending) TakeBack(villager);
            }

            /// <summary>
            /// Returns the current candidate when no scan is due or the budget refuses. Otherwise
            /// it chooses around the leader's position, or the villager's own when no leader was
            /// found, with no colony.
            /// </summary>
            private static Character Rescan(Villager fighter, Player leader, VillagerState state, ref Fighting.Memory mind)
            {
                if (Time.time < mind.NextScan
                    || !FrameBudget.Take(Budget.Scan, Fighting.ScanOverdue(fighter, mind.NextScan)))
                    return mind.Candidate;
                mind.NextScan = Time.time + ScanSeconds;
                mind.Candidate = Choose(fighter, leader, leader != null
                        ? leader.transform.position
                        : fighter.transform.position, WorkArea.PartyRadius(state), state,
                    state.Stance, null);
                // Only a find refreshes LastCandidateAt, so an empty scan lets the quiet time keep
                // running.
                if (mind.Candidate != null) mind.LastCandidateAt = Time.time;
                return mind.Candidate;
            }

            private static void TakeBack(Villager fighter)
            {
                // Removed first, so a villager destroyed while released still leaves the set.
                Released.Remove(fighter);
                if (fighter == null) return;
                // Put back the way taming makes them: follow nothing, around nobody.
                MonsterAI monster;
                if (fighter.TryGetComponent(out monster))
                {
                    monster.SetFollowTarget(null);
                    monster.MakeTame();
                    monster.m_canBeAlerted = false;
                }
                // Arms are put away and Armed and Candidate cleared, so the next Tick starts
                // without a foe.
                CombatArms.Standown(fighter);
                Fighting.Memory mind = Fighting.Mem(fighter).Mind;
                mind.Armed = false;
                mind.Candidate = null;
                Fighting.Mem(fighter).Mind = mind;
            }
        }

        /// <summary>
        /// Value type held in FightMemory.Mind. Edits made to a copy are lost unless that copy is
        /// assigned back.
        /// </summary>
        internal struct Memory
        {
            internal float NextScan;
            internal Character Candidate;
            /// <summary>
            /// Time a foe was last held; FightRules.CombatOver measures the quiet time from here.
            /// </summary>
            internal float LastCandidateAt;
            /// <summary>
            /// Set while the villager holds arms for a fight; cleared on stand-down or TakeBack.
            /// </summary>
            internal bool Armed;
            /// <summary>
            /// The foe the chase clocks refer to. A different candidate restarts them.
            /// </summary>
            internal Character Chasing;
            /// <summary>
            /// Reset each time the chased foe's health drops; standoffs are measured from it.
            /// </summary>
            internal float ChasingSince;
            internal float ChasingHealth;

            // Not the same clock as ChasingSince, which every landed blow resets.
            internal float FightSince;
            /// <summary>
            /// Time of the next "still fighting" log line.
            /// </summary>
            internal float NextSaid;
            /// <summary>
            /// Creature set through Hunt; Tick clears it on any frame without a foe.
            /// </summary>
            internal Character Hunted;
        }

        /// <summary>
        /// One given-up foe and the Time.time at which it may be fought again.
        /// </summary>
        internal struct Quarry
        {
            internal Character What;
            internal float Until;
        }
    }
}

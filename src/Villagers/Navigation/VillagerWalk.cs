/*
 * Moves one villager toward a target each time a caller asks. Each call first decides whether a
 * Journey carries the body, whether the body is put back on the navmesh, or whether it walks on
 * foot along a Route. On foot, progress is measured along the route, and when progress stops the
 * walk climbs StallRules rungs. Door passes, ladder links, waiting for creatures and walking
 * straight at the standing point sit on top of that. Every on-foot step goes through Head, which
 * slides along walls, smooths turns and asks the step guard before it hands the direction to the
 * game AI. A static map keyed by AI instance id lets other code find a villager's walk or re-plan
 * walks whose routes cross an area; the map is cleared on world reset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Villagers.Navigation
{
    /// <summary>
    /// One villager's walk to a place.
    ///
    /// While a journey is under way the head is not the target but the journey's waypoint, and
    /// progress is the distance measured along the route to where this villager stands
    /// (<see cref="Route.Left"/>), not to a fixed point on it. When progress stops, the stall
    /// rungs (<see cref="StallRules"/>) escalate from a re-plan to giving up.
    /// </summary>
    internal sealed class VillagerWalk
    {
        /// <summary>
        /// How much closer, in metres, the villager must get to its target before that counts as
        /// progress.
        /// </summary>
        private const float ProgressStep = 3f;                // metres toward its target that make a walk real

        /// <summary>
        /// How long a villager may sit still or cover no ground before the router is put to work.
        /// </summary>
        private const float RescueAfterSeconds = 20f;        // before long-range carry

        private const float LegChange = 5f;

        /// <summary>
        /// A request farther than this many metres from the last one is a new errand, and gets a
        /// fresh attempt rather than the remains of the last one's.
        /// </summary>
        private const float NewErrandDistance = 20f;          // metres

        /// <summary>
        /// After this many rescues during one errand the walk stops putting the body back on the
        /// navmesh.
        /// </summary>
        private const int RescuesBeforeGliding = 2;

        /// <summary>The smallest angle the game lets the villager turn through while still walking.</summary>
        private const float TurnWhileWalkingDegrees = 60f;

        /// <summary>
        /// The game AI this walk drives. The constructor registers the walk under the AI's instance
        /// id.
        /// </summary>
        private readonly MonsterAI _ai;
        /// <summary>
        /// Journey carries the body when the walk is not on foot, MovementRescue handles doors,
        /// hops and rescue bookkeeping, and Route holds the navmesh plan that on-foot progress is
        /// measured along. All three are built on the same AI.
        /// </summary>
        private readonly Journey _journey;
        private readonly MovementRescue _rescue;
        private readonly Route _route;

        /// <summary>
        /// When _hasTarget is false, the next Walk treats its aim as new and resets the stall
        /// state, and StalledFor reads zero. _closest is the best straight-line distance
        /// NoteProgress has seen during a carry. _lastProgress is when progress was last counted,
        /// by either the carry or the on-foot check.
        /// </summary>
        private bool _hasTarget;
        private float _closest;
        private float _lastProgress;
        /// <summary>
        /// Trip clock: seconds spent without getting ProgressStep closer to the trip's target, and
        /// the closest distance reached so far. KeepTripClock keeps it for every call, apart from
        /// the on-foot stall, so route re-plans do not reset it.
        /// </summary>
        private float _tripStalled;
        private float _tripClosest;
        /// <summary>
        /// _reckoning is true while a journey carries the body. _reckonUntil is when the current
        /// carry burst runs out; TravelFacts receives it as whether the burst is spent. _rescues
        /// counts navmesh put-backs and _bursts counts carry bursts for this errand; on-foot
        /// progress and a new errand zero both.
        /// </summary>
        private bool _reckoning;
        private float _reckonUntil;
        private int _rescues;
        private int _bursts;
        /// <summary>
        /// Earliest times the next stall complaint and the next carry-decision log line may be
        /// written. They keep the log from filling every frame.
        /// </summary>
        private float _nextComplaint;
        private float _nextWhy;

        /// <summary>
        /// Body clocks kept by ObserveBody. A move shorter than BodyMoveEpsilon in 3D does not
        /// restart the motionless clock. _placeAt follows a 1.5 m circle and _paceAt an 8 m one.
        /// Times below zero mean "not yet observed", so the matching durations read zero. _askedAt
        /// starts far in the past, so AskedToMoveRecently begins false.
        /// </summary>
        private const float BodyMoveEpsilon = 0.35f;
        private Vector3 _bodyAt;
        private Vector3 _placeAt;
        private Vector3 _paceAt;
        private float _askingSince;
        private float _bodyMovedAt = -1f;
        private float _placeSince = -1f;
        private float _paceSince = -1f;
        private float _askedAt = -999f;
        private float _lastArrivedAt = -1000f;

        /// <summary>
        /// On-foot stall state: the current rung, the mark where progress was last counted, and the
        /// best route distance left. _bestLeft starts at MaxValue, so the first measured distance
        /// is always smaller.
        /// </summary>
        private StallRules.Rung _rung;
        private Vector3 _mark;
        private float _bestLeft = float.MaxValue;
        /// <summary>
        /// The sidestep spot and the time the sidestep runs until; -1 means no sidestep. _sideWay
        /// is the legacy sidestep's alternating side. _spotAt, _spotWay and _spotTime record where,
        /// which way and when the last sidestep happened, so UnstickRules can judge a repeat at one
        /// spot. _spotAt starts at MaxValue x, so the first distance measured from it is huge.
        /// </summary>
        private Vector3 _side;
        private float _sideUntil = -1f;
        private int _sideWay = 1;
        private int _spotWay;
        private Vector3 _spotAt = new Vector3(float.MaxValue, 0f, 0f);
        private float _spotTime = -100f;

        /// <summary>
        /// The creature found ahead by CreatureAhead and its signed sideways offset, which is
        /// positive to the right of the heading. Also whether that creature moves faster than 0.3
        /// m/s. The lookup runs at most every 0.3 s.
        /// </summary>
        private Character _creature;
        private float _creatureLateral;
        private bool _creatureMoving;
        private float _nextCreatureLook;

        /// <summary>
        /// Smooth-turn state for Head: the direction last handed out, the direction that was
        /// wanted, and when. A _turnAt below zero makes the next step take the wanted direction
        /// outright.
        /// </summary>
        private Vector3 _turned;
        private Vector3 _desired;
        private float _turnAt = -1f;

        /// <summary>
        /// Both start with MaxValue x and z, so the first distance measured against either is huge.
        /// The first Walk call is therefore always a new errand.
        /// </summary>
        private Vector3 _tripTarget = new Vector3(float.MaxValue, 0f, float.MaxValue);
        private Vector3 _errand = new Vector3(float.MaxValue, 0f, float.MaxValue);

        internal VillagerWalk(MonsterAI ai)
        {
            _ai = ai;
            // A second walk built for the same AI replaces the first in the map.
            if (ai != null) ByAi[ai.GetInstanceID()] = this;
            _journey = new Journey(ai);
            _rescue = new MovementRescue(ai);
            _route = new Route(ai);
            // Mathf.Max keeps any larger angle already set on the AI, so this only ever raises it
            // to 60 degrees.
            if (ai != null) ai.m_moveMinAngle = Mathf.Max(ai.m_moveMinAngle, TurnWhileWalkingDegrees);
            // The walk plans on the villagers' own agent, whose navmesh leaves doorways open.
            if (ai != null) ai.m_pathAgentType = VillagerNav.Agent;
        }

        internal MovementRescue RescueForTest => _rescue;

        internal Vector3 Waypoint => _journey.Waypoint;

        internal bool Travelling => _journey.Travelling;

        internal bool Reckoning => _reckoning;

        /// <summary>True while this villager is being carried by the journey and still asks to move.</summary>
        internal bool Carrying => _reckoning && AskedToMoveRecently;

        /// <summary>Ends a carry: puts the body back on the ground and starts afresh.</summary>
        internal bool Land()
        {
            // Resume's answer is what Land returns. The journey, rescue memory, plan and stall
            // state are then dropped. NewLeg makes the next trip clock update soft, and NoteMoved
            // restarts the body clocks at the landing spot.
            _reckoning = false;
            bool placed = _ai != null && _journey.Resume(_ai.m_character);
            _journey.Forget();
            _rescue.Forget();
            Forget();
            NewLeg();
            NoteMoved();
            return placed;
        }

        /// <summary>
        /// Cache for Indoors: when the last cover probe ran, where the body stood then, and its
        /// answer. A _coveredAt of -1 forces the first probe.
        /// </summary>
        private float _coveredAt = -1f;
        private Vector3 _coveredFrom;
        private bool _covered;

        private bool Indoors(Vector3 target)
        {
            var at = _ai.transform.position;
            // Any position above 3000 on y, of either the body or the target, counts as covered
            // without probing.
            if (at.y > 3000f || target.y > 3000f) return true;
            // Journey.Covered runs again only when ProbeRules.Reprobe decides from the cached
            // probe's age and the squared distance moved since. Between probes the cached answer
            // stands.
            if (ProbeRules.Reprobe(_coveredAt, Time.time, (at - _coveredFrom).sqrMagnitude))
            {
                _covered = Journey.Covered(at);
                _coveredAt = Time.time;
                _coveredFrom = at;
            }
            return _covered;
        }

        /// <summary>
        /// Same caching as Indoors, for whether the body can stand where it is and whether land is
        /// near.
        /// </summary>
        private float _standAt = -1f;
        private Vector3 _standFrom;
        private bool _canStand;
        private bool _standNear;

        private bool CanStand(out bool near)
        {
            var at = _ai.transform.position;
            if (ProbeRules.Reprobe(_standAt, Time.time, (at - _standFrom).sqrMagnitude))
            {
                // The near answer is cached along with the result, so callers between probes get
                // the same pair.
                _canStand = _journey.CanStand(_ai.m_character, out _standNear);
                _standAt = Time.time;
                _standFrom = at;
            }
            near = _standNear;
            return _canStand;
        }

        /// <summary>
        /// Zero while the walk has no target. For example, progress last counted at 12.0 s with the
        /// time now 30.5 s gives 18.5 s.
        /// </summary>
        internal float StalledFor => _hasTarget ? Mathf.Max(0f, Time.time - _lastProgress) : 0f;

        /// <summary>
        /// Time since the body last moved more than BodyMoveEpsilon. It reads zero until
        /// ObserveBody or NoteMoved has run once.
        /// </summary>
        internal float MotionlessFor => _bodyMovedAt < 0f ? 0f : Mathf.Max(0f, Time.time - _bodyMovedAt);

        internal float SettledFor => Mathf.Max(StalledFor, MotionlessFor);

        internal float InPlaceFor => _placeSince < 0f ? 0f : Mathf.Max(0f, Time.time - _placeSince);

        /// <summary>
        /// How many hops the body has made at the place it now stands.
        /// </summary>
        internal int HopsHere { get; private set; }

        /// <summary>
        /// The smaller of the time in place and the time the villager has been asked to move.
        /// Standing 40 s in place but asked for only 6 s gives 6. Arrive restarts _askingSince, so
        /// the count starts over after each arrival.
        /// </summary>
        internal float InPlaceWhileAsked => AskedToMoveRecently ? Mathf.Min(InPlaceFor, Time.time - _askingSince) : 0f;

        internal bool ArrivedWithin(float seconds) => Time.time - _lastArrivedAt <= seconds;
        /// <summary>
        /// An ask counts as recent for one second after the last Walk call. Stop pushes _askedAt
        /// back so this turns false at once.
        /// </summary>
        internal bool AskedToMoveRecently => Time.time - _askedAt < 1f;

        internal Vector3 LastAsked { get; private set; }

        /// <summary>
        /// Zero when the walk has no target; otherwise the goal the route was last aimed at.
        /// </summary>
        internal Vector3 Heading => _hasTarget ? _route.Goal : Vector3.zero;

        internal void ObserveBody()
        {
            if (_ai == null) return;
            var at = _ai.transform.position;
            // The first observation always seeds the position. After that, only a 3D move of more
            // than 0.35 m restarts the motionless clock.
            if (_bodyMovedAt < 0f || Vector3.Distance(at, _bodyAt) > BodyMoveEpsilon) {
                _bodyAt = at;
                _bodyMovedAt = Time.time;
            }
            // Track how far it has strayed from where it stood, and forget that only once it has
            // really covered ground.
            if (_placeSince < 0f || Utils.DistanceXZ(at, _placeAt) > 1.5f) NewPlace(at);
            // And how long it has paced within a wider circle.
            if (_paceSince < 0f || Utils.DistanceXZ(at, _paceAt) > 8f) {
                // Leaving the 8 m circle starts a new pacing count. Moving back and forth inside
                // it keeps adding to PacingWhileAsked.
                _paceAt = at;
                _paceSince = Time.time;
            }
        }

        /// <summary>
        /// Like InPlaceWhileAsked, but for the wider 8 m circle. It is zero while no move has been
        /// asked for in the last second.
        /// </summary>
        internal float PacingWhileAsked => AskedToMoveRecently && _paceSince >= 0f
            ? Mathf.Min(Time.time - _paceSince, Time.time - _askingSince)
            : 0f;

        internal void NoteMoved()
        {
            // Restarts all three body clocks at the current position, for cases such as a landing
            // or a snap back onto the navmesh. With no AI it keeps the last recorded position.
            _bodyAt = _ai != null ? _ai.transform.position : _bodyAt;
            _bodyMovedAt = Time.time;
            NewPlace(_bodyAt);
            _paceAt = _bodyAt;
            _paceSince = Time.time;
        }
        private void NewPlace(Vector3 at)
        {
            // HopsHere belongs to one place, so moving 1.5 m away gives the StepUp rung a fresh
            // hop count.
            _placeAt = at;
            _placeSince = Time.time;
            HopsHere = 0;
        }

        internal float TripStalledFor => _tripStalled;

        /// <summary>
        /// The next KeepTripClock call passes the soft flag to SameTrip. If the trip continues, it
        /// rebases the trip target and closest distance without zeroing the stalled time.
        /// </summary>
        internal void NewLeg() => _softLeg = true;

        private Character Body => _ai != null ? _ai.m_character : null;
        private bool Aboard
        {
            get
            {
                var body = Body;
                // The body counts as aboard if it stands on a ship, is attached to one, or is held
                // by the party's deck hold.
                return body != null && (body.GetStandingOnShip() != null || body.IsAttachedToShip() || Party.DeckHold.Holds(body));
            }
        }
        private bool InCombat => _ai != null
            && (_ai.IsAlerted() || _ai.m_targetCreature != null || Party.CombatWitness.WhoAttacked(Body) != null);
        internal void ResetTrip()
        {
            // Puts the trip clock back to its starting state, including clearing a pending soft
            // leg.
            _tripTarget = new Vector3(float.MaxValue, 0f, float.MaxValue);
            _tripStalled = 0f;
            _tripClosest = float.MaxValue;
            _softLeg = false;
        }
        private void KeepTripClock(Vector3 target, float distance, float step)
        {
            // A target that SameTrip judges to be a different trip restarts the clock at the
            // current distance and consumes any soft leg.
            if (!TripClockRules.SameTrip(Utils.DistanceXZ(_tripTarget, target), _softLeg))
            {
                _tripTarget = target;
                _tripClosest = distance;
                _tripStalled = 0f;
                _softLeg = false;
                return;
            }
            // On a soft leg the target and closest distance move to the new ones, but the stalled
            // time carries on.
            if (_softLeg) { _softLeg = false; _tripTarget = target; _tripClosest = distance; }
            // An explicit step from the caller is used when given, otherwise the frame's delta
            // time.
            _tripStalled += step > 0f ? step : Time.deltaTime;
            // Only getting more than ProgressStep closer resets the clock. With a closest distance
            // of 50 m, reaching 47.5 m keeps counting, while reaching 46.9 m resets it and records
            // 46.9 as the new closest.
            if (distance >= _tripClosest - ProgressStep) return;
            _tripClosest = distance;
            _tripStalled = 0f;
        }

        /// <summary>
        /// Urgent if the villager is in combat, aboard a ship or travelling. UrgentWhy reports the
        /// first of those that holds, in that order.
        /// </summary>
        internal bool Urgent => InCombat || Aboard || Travelling;

        /// <summary>What makes <see cref="Urgent"/> true, for the diary of why a walk ended.</summary>
        internal int UrgentWhy => InCombat ? 1 : Aboard ? 2 : Travelling ? 3 : 0;

        // ---- Coasting ----
        //
        // A step that comes back Moving is remembered, and Coast re-drives it while the order
        // that asked for it is still fresh. Anything else clears it.
        private Vector3 _coastTarget;
        /// <summary>
        /// The parameters of the last MoveTowards call and when it was made. Coast repeats them
        /// while _coastable holds. _inMove marks a Walk in progress.
        /// </summary>
        private float _coastStop;
        private float _coastRefresh;
        private float _coastReach;
        private bool _coastRun;
        private bool _coastable;
        private float _coastAskedAt = -10f;
        private bool _inMove;

        /// <summary>
        /// Below this horizontal speed a body counts as stopped.
        /// </summary>
        private const float StoppedSpeed = 0.5f;                 // speed below which a body counts as stopped

        internal void Coast(float deltaTime)
        {
            // Coast never updates _coastAskedAt, so it stops one second after the last real
            // MoveTowards order. Any result other than Moving also stops it.
            if (!_coastable || Time.time - _coastAskedAt > 1f) return;
            var result = Move(_coastTarget, _coastStop, _coastRun, deltaTime, _coastRefresh, _coastReach);
            if (result != MoveResult.Moving) _coastable = false;
        }

        /// <summary>
        /// The body was halted by something other than this walk: stop coasting.
        /// </summary>
        internal void Halted()
        {
            // Halts that arrive while Move is running are ignored. Stopping the body during the
            // walk's own step therefore does not end coasting.
            if (!_inMove) _coastable = false;
        }

        /// <summary>
        /// Walks towards <paramref name="target"/> and says whether it is still moving, has
        /// arrived, or has failed.
        /// </summary>
        internal MoveResult MoveTowards(Vector3 target, float stopDistance, bool run = false, float deltaTime = 0f, float refresh = 0f, float reach = 0f)
        {
            // The request is stored after the step, so Coast replays exactly this order. Coasting
            // is allowed only if the step came back Moving.
            var result = Move(target, stopDistance, run, deltaTime, refresh, reach);
            _coastTarget = target; _coastStop = stopDistance; _coastRun = run;
            _coastRefresh = refresh; _coastReach = reach; _coastAskedAt = Time.time;
            _coastable = result == MoveResult.Moving;
            return result;
        }
        private MoveResult Move(Vector3 target, float stopDistance, bool run, float deltaTime, float refresh, float reach)
        {
            // The finally clears _inMove even if Walk throws, so Halted does not stay deaf
            // afterwards.
            _inMove = true;
            try { return Walk(target, stopDistance, run, deltaTime, refresh, reach); }
            finally { _inMove = false; }
        }
        private MoveResult Walk(Vector3 target, float stopDistance, bool run, float deltaTime, float refresh, float reach)
        {
            // 0,0,0 is the middle of the world, where no real errand starts.
            if (NowhereRules.IsNowhere(target.x, target.z))
            {
                // The warning includes the stack trace of whoever sent the villager, and the step
                // fails at once without touching any state.
                global::Jalnolor.Core.Chatter.Warn("[nowhere] " + Who,
                    $"[nowhere] a villager was sent to the world's origin {target:F0} from {(_ai != null ? _ai.transform.position.ToString("F0") : "?")} - refused\n{System.Environment.StackTrace}");
                return MoveResult.PathFailed;
            }
            // The trip clock ticks on every accepted call, whether the body is carried or walking.
            KeepTripClock(target, Utils.DistanceXZ(target, _ai.transform.position), deltaTime);
            // _askingSince restarts only when the previous ask is more than a second old, so a
            // steady stream of asks keeps one start time.
            if (!AskedToMoveRecently) _askingSince = Time.time;
            _askedAt = Time.time;
            LastAsked = target;
            _rescue.Sweep();
            // A target far from the last one is a new errand and gets a fresh attempt.
            if (Utils.DistanceXZ(_errand, target) > NewErrandDistance)
            {
                // A new errand resets the rescue and burst counts and the journey. If the body is
                // being carried, it is put back down and the plan is dropped.
                _errand = target;
                _rescues = 0;
                _bursts = 0;
                _journey.Forget();
                if (_reckoning)
                {
                    _reckoning = false;
                    _journey.Resume(_ai.m_character);
                    Forget();
                }
            }

            // The journey gets the target before Travelling is read, so the checks below see the
            // journey's view for this target.
            _journey.Prepare(target, stopDistance);
            // Pooled forces a carry for a journey that has gone more than 20 s without progress or
            // motion, has not arrived in the last 20 s, and is still beyond the stop distance. For
            // example: stalled 25 s, last arrival 40 s ago, 30 m left with a 2 m stop distance
            // gives true.
            bool pooled = _journey.Travelling && (StalledFor > RescueAfterSeconds || MotionlessFor > RescueAfterSeconds) && !ArrivedWithin(RescueAfterSeconds) && Utils.DistanceXZ(target, _ai.transform.position) > stopDistance;
            bool travel = _journey.Travelling || pooled;
            // The floor is only asked for while a walk is actually travelling.
            bool nearLand = false;
            // When not travelling, the floor probe is skipped and ground counts as standable.
            bool ground = !travel || CanStand(out nearLand);
            // Every fact Locomotor.Decide needs is gathered here. The indoor probe also runs only
            // while travelling.
            var facts = new TravelFacts(
                _reckoning, travel, Time.time >= _reckonUntil, _journey.Observed(_ai.transform.position),
                pooled, _rescues < RescuesBeforeGliding, ground, _journey.WaterAhead(_ai.transform.position),
                nearLand, _journey.HasRoute,
                travel && Indoors(target));
            var route = Locomotor.Decide(facts);
            // Only carry starts and carry steps are logged, and at most every 3 s.
            if ((route == Locomotion.CoverGround || route == Locomotion.BeginRescue) && Time.time > _nextWhy)
            {
                _nextWhy = Time.time + 3f;
                global::Jalnolor.Core.Log.Info($"[carry] {route}: travelling={facts.Travelling} "
                       + $"hasRoute={facts.HasRoute} stalled={facts.Stalled} "
                       + $"water={facts.WaterAhead} observed={facts.Observed} "
                       + $"canStand={facts.CanStand} nearLand={facts.NearLand} "
                       + $"burstSpent={facts.BurstSpent} rescuing={facts.Rescuing} "
                       + $"stalledFor={StalledFor:0.#}s");
            }
            // Any decision not handled here falls through to walking on foot below.
            switch (route)
            {
                case Locomotion.CoverGround:
                    // Once a burst is spent, the carry window is extended by the current burst
                    // count's length without counting a new burst.
                    if (facts.BurstSpent) _reckonUntil = Time.time + Rescue.BurstSeconds(_bursts);
                    VillagerMovement.Stop(_ai);
                    // The straight-line distance feeds NoteProgress, which here only moves
                    // _lastProgress and _closest; the rescue counts are left alone.
                    if (_journey.Travelling) NoteProgress(Utils.DistanceXZ(target, _ai.transform.position), false);
                    // The journey moves the body and reports arrival. The game AI's own movement
                    // is stopped first so the two do not fight.
                    return _journey.Advance(_ai.m_character, target, deltaTime > 0f ? deltaTime : Time.deltaTime) ? MoveResult.Arrived : MoveResult.Moving;
                case Locomotion.BackOnFoot:
                    // The carry ends, the body is set back on its feet, and this call still
                    // reports Moving; walking starts next call.
                    _reckoning = false;
                    _journey.Resume(_ai.m_character);
                    Forget();
                    return MoveResult.Moving;
                case Locomotion.PutBackOnNavmesh:
                    // Each put-back counts toward RescuesBeforeGliding. After two, the facts
                    // report that no more put-backs are allowed for this errand.
                    _rescues++;
                    _journey.Resume(_ai.m_character);
                    Forget();
                    return MoveResult.Moving;
                case Locomotion.BeginRescue:
                    BeginReckoning();
                    return MoveResult.Moving;
            }

            var here = _ai.transform.position;
            var left = Utils.DistanceXZ(target, here);
            // How close counts as "near the goal" for the settling arrivals below; 10 m unless the
            // caller gives a reach.
            float within = reach > 0f ? reach : 10f;
            bool travelling = _journey.Travelling;
            var goal = travelling ? _journey.Waypoint : target;
            // While travelling, the route aims at the journey's waypoint and refreshes every 5 s
            // unless the caller sets a refresh.
            var aimed = _route.Aim(goal, refresh > 0f ? refresh : travelling ? 5f : 0f);
            if (aimed == Route.Aimed.New || !_hasTarget)
            {
                // A new aim, or the first one since Forget, starts the stall from scratch: no
                // rung, fresh best distance and mark, and no sidestep, turn smoothing, direct mode
                // or door pass.
                _hasTarget = true;
                _lastProgress = Time.time;
                _rung = StallRules.Rung.None;
                _bestLeft = _route.Left(here);
                _mark = here;
                _sideUntil = -1f;
                _turnAt = -1f;
                _direct = false;
                _pass = DoorPassRules.Stage.None;
                _passes = 0;
            }
            else if (aimed == Route.Aimed.Moved)
            {
                // Same target, but the route was swapped for a better one: carry the best
                // distance forward so the memory of how close we were is not lost.
                _bestLeft = Mathf.Min(_bestLeft, _route.Left(here));
            }

            // Arrival is checked after aiming, on the straight horizontal distance to the target
            // itself, not to the waypoint.
            if (left <= stopDistance) return Arrive();
            _route.RetryPending();
            // A plan still being worked on is not a wall: nothing has walked yet.
            if (_route.Pending && _route.Corners == 0)
            {
                // The stall clock is held at now, so the rungs cannot start while only a pending
                // plan exists.
                _lastProgress = Time.time;
                VillagerMovement.Stop(_ai);
                return MoveResult.Moving;
            }
            // The route is given the stall time only while the body is stopped. A body still
            // moving never looks stuck to it.
            _route.Advance(here, BodyStopped ? StalledFor : 0f);
            // Measured along the route to this villager's own feet, so sitting against a navmesh
            // edge does not count as progress.
            var remaining = _route.Left(here);
            // Progressed weighs the best distance left, the distance left now and how far the body
            // moved from the mark. Progress clears the rung and the rescue and burst counts.
            if (RouteRules.Progressed(_bestLeft, remaining, Utils.DistanceXZ(here, _mark)))
            {
                _bestLeft = Mathf.Min(_bestLeft, remaining);
                _mark = here;
                _lastProgress = Time.time;
                _rung = StallRules.Rung.None;
                _rescues = 0;
                _bursts = 0;
            }
            // An active door pass owns the step before stall handling, so its own stages decide
            // what the body does.
            var passed = PassDoor(here);
            if (passed.HasValue) return passed.Value;
            // After enough time without progress the walk escalates, one rung at a time.
            var next = StallRules.Next(_rung, StalledFor);
            if (next != StallRules.Rung.None)
            {
                _rung = next;
                // A rung that returns null lets the step go on as usual in the same call.
                var climbed = Climb(next, here, travelling, run);
                if (climbed.HasValue) return climbed.Value;
            }
            // The creature check runs only with step-around enabled, the body stopped and stalled
            // for at least half a second, and at most every 0.3 s. It looks along the last
            // heading, or the body's facing when no heading is stored.
            if (ModConfig.VillagersStepAround.Value && BodyStopped && StalledFor >= 0.5f && Time.time >= _nextCreatureLook)
            {
                _nextCreatureLook = Time.time + 0.3f;
                _creature = CreatureAhead(here, _lastHeaded.sqrMagnitude > 0.01f ? _lastHeaded : _ai.transform.forward);
            }
            else if (!BodyStopped)
            {
                // Any motion clears the remembered creature, so it is looked for afresh at the
                // next stop.
                _creature = null;
            }
            // While UnstickRules says to wait, for example for a creature that is moving, the body
            // stands still instead of pushing.
            if (_creature != null && UnstickRules.WaitsFor(StalledFor, _creatureMoving))
            {
                VillagerMovement.Stop(_ai);
                return MoveResult.Moving;
            }
            if (Time.time < _sideUntil)
            {
                // The body heads for the sidestep spot until it is within 0.7 m. Reaching it, or
                // the window running out, ends the sidestep and re-plans from the new spot.
                if (Utils.DistanceXZ(here, _side) > 0.7f)
                {
                    Head(_side - here, run, _side);
                    return MoveResult.Moving;
                }
                _sideUntil = -1f;
                _route.Replan();
            }
            // Leaving the current stretch re-plans, but not in direct mode and not within half a
            // second of the last plan.
            if (!_direct && RouteRules.OffRoute(_route.FromStretch(here)) && _route.SincePlanned > 0.5f)
            {
                _route.Replan();
                _route.Advance(here, 0f);
            }
            // A link handled here takes the whole step.
            var linked = AlongLink(here);
            if (linked.HasValue) return linked.Value;
            if (_route.Ended || _route.Corners == 0)
            {
                // A route that ran out is re-planned only if it was partial or empty, and at most
                // once a second.
                if ((!_route.Whole || _route.Corners == 0) && _route.SincePlanned > 1f)
                {
                    _route.Replan();
                    _route.Advance(here, 0f);
                }
                // Still no way to the spot: a door route is tried before giving up on this step.
                if ((_route.Ended || _route.Corners == 0) && (!_route.Whole || _route.Corners == 0)
                    && StartPass(here, travelling))
                    return MoveResult.Moving;
                if (_route.Ended || _route.Corners == 0)
                {
                    VillagerMovement.Stop(_ai);
                    // A travelling walk never arrives here. The journey decides when it has
                    // reached its stop.
                    if (travelling) return MoveResult.Moving;
                    // A whole route with no via point and within reach counts as arrived;
                    // otherwise, being within reach and motionless for 3 s does.
                    if (_route.Whole && !_route.HasVia && left <= within) return Arrive();
                    if (left <= within && MotionlessFor >= 3f) return Arrive();
                    return MoveResult.Moving;
                }
            }

            // A villager that has stood still near its goal for a while is there.
            if (!travelling && left <= within && StalledFor >= 3f && MotionlessFor >= 3f)
            {
                VillagerMovement.Stop(_ai);
                return Arrive();
            }
            // Direct mode steers straight at the standing point; otherwise the route chooses the
            // next steering point.
            var steer = Direct(here, travelling) ? _route.Standing : _route.Steer(here);
            _rescue.DoorAhead(steer);
            // DoorWait runs after DoorAhead has seen this step's steering point. A door being
            // waited out keeps the body still.
            if (DoorWait(here)) return MoveResult.Moving;
            // Travelling walks always run. The step guard is bounded by the route's standing
            // point, or by the target when there is no route.
            Head(steer - here, run | travelling, _route.Has ? _route.Standing : target);
            if (StalledFor > 5f && Time.time > _nextComplaint)
            {
                // The stall report repeats every 5 s while travelling and every 10 s otherwise,
                // once the stall passes 5 s.
                _nextComplaint = Time.time + (travelling ? 5f : 10f);
                global::Jalnolor.Core.Log.Info($"[leg] {Utils.DistanceXZ(here, _route.Standing):0}m to the next stretch, stalled {StalledFor:0}s, "
                    + $"corners {_route.Next}/{_route.Corners}, whole {_route.Whole}, replans {_route.Replans}, route {_journey.HasRoute}, "
                    + "mode " + (_direct ? "direct" : "corners") + (_directWhy != null ? " (" + _directWhy + ")" : string.Empty)
                    + (_pass != DoorPassRules.Stage.None ? $", door {_pass}" : string.Empty)
                    + (_route.HasVia ? $", via ({_route.PlanTo.x:0.0}, {_route.PlanTo.z:0.0})" : string.Empty)
                    + Between(here, _route.Corner, Journey.Body.Of(_ai.m_character)) + Motion(here, steer));
            }
            return MoveResult.Moving;
        }

        private bool BodyStopped
        {
            get
            {
                var body = Body;
                // A missing body counts as stopped, so the stall-based steps can still act.
                if (body == null) return true;
                var v = body.GetVelocity(); v.y = 0f;
                return v.magnitude < StoppedSpeed;
            }
        }

        private float _movedAt = -10f;

        /// <summary>True for a moment after the walk handed the body a step.</summary>
        internal bool MovedJustNow => Time.time - _movedAt < 0.1f;

        /// <summary>
        /// Scratch buffer for DirectClear's floor heights. Its 16 slots cap a direct check at 16
        /// samples.
        /// </summary>
        private static readonly float[] DirectHeights = new float[16];
        /// <summary>
        /// Every walk by AI instance id. The world reset hook in the static constructor clears it,
        /// so walks from an old world are dropped.
        /// </summary>
        private static readonly Dictionary<int, VillagerWalk> ByAi = new Dictionary<int, VillagerWalk>();
        /// <summary>
        /// Reused list that CreatureAhead fills with overlap results, so lookups do not allocate a
        /// new list each time.
        /// </summary>
        private static readonly List<Collider> AheadCreatures = new List<Collider>();

        static VillagerWalk()
        {
            global::Jalnolor.Core.WorldScoped.OnReset(new System.Action(ByAi.Clear));
        }

        internal static VillagerWalk Of(BaseAI ai)
        {
            // Null for a null AI or one with no registered walk.
            return ai != null && ByAi.TryGetValue(ai.GetInstanceID(), out var walk) ? walk : null;
        }

        /// <summary>The block of the walk's state the per-frame diagnosis lines share.</summary>
        private string Motion(Vector3 here, Vector3 steer)
        {
            // Diagnostics only: returns an empty string when there is no body.
            var body = _ai != null ? _ai.m_character : null;
            if (body == null) return string.Empty;
            // Only mentions the steering target when it is not where the body is.
            var aim = steer - here;
            aim.y = 0f;
            // Reuses Between's text for the steering point and relabels its position part.
            string steering = aim.sqrMagnitude > 0.0001f
                ? Between(here, steer, Journey.Body.Of(body)).Replace("; at", "; steering: at")
                : "; steering: on the spot";
            var velocity = body.GetVelocity();
            velocity.y = 0f;
            var shape = Journey.Body.Of(body);
            // A capsule slightly narrower than the body, raised 0.15 m off the ground, lists up to
            // four distinct owners it overlaps. The body's own colliders are skipped.
            var near = shape.Radius * 0.9f;
            var inside = new List<string>();
            foreach (var collider in Physics.OverlapCapsule(here + Vector3.up * (near + 0.15f), here + Vector3.up * Mathf.Max(near + 0.2f, shape.Height - near), near, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (collider == null || collider.transform.IsChildOf(body.transform)) continue;
                var owner = collider.attachedRigidbody != null ? collider.attachedRigidbody.name : collider.transform.root.name;
                if (!inside.Contains(owner)) inside.Add(owner);
                if (inside.Count >= 4) break;
            }
            var rb = body.GetComponent<Rigidbody>();
            return steering + $"; headed ({_lastHeaded.x:0.00}, {_lastHeaded.z:0.00}), speed {velocity.magnitude:0.00} m/s, "
                + (body.IsOnGround() ? "on ground" : "NOT on ground") + ", "
                + (Time.time < _sideUntil ? $"sidestepping to ({_side.x:0.0}, {_side.z:0.0})" : "no sidestep")
                + ", inside: " + (inside.Count == 0 ? "nothing" : string.Join(", ", inside.ToArray())) + ", "
                + $"physics {(rb == null ? "none" : rb.isKinematic ? "OFF (kinematic)" : "on")}, move speed {body.m_speed:0.0}/{body.m_walkSpeed:0.0}, "
                + "game lets it move: " + (body.CanMove() ? "yes"
                    : body.IsStaggering() ? "no (staggered)"
                    : body.GetNextOrCurrentAnimHash() == Character.s_animatorTagSitting ? "no (sitting pose)" : "no (frozen pose)") + ", "
                + $"move dir now ({body.m_moveDir.x:0.00}, {body.m_moveDir.z:0.00}), {SpeedMods(body)}, {StopWitness.Of(_ai)}, "
                + $"turn {(_desired.sqrMagnitude > 0.01f && _lastHeaded.sqrMagnitude > 0.01f ? Vector3.Angle(_desired, _lastHeaded) : 0f):0} deg behind, "
                + "gait " + (_slowed ? "walk (corner)" : "as asked") + ", guard " + _guard.Said + Physical(body, here);
        }

        /// <summary>The body's physical state next to the step the walk handed it.</summary>
        private string Physical(Character body, Vector3 here)
        {
            // A 0.6 m ray at ankle height along the last heading shows what the foot would meet
            // first.
            var body2 = body.m_body;
            var nview = body.m_nview;
            // Along the last heading, so it points ahead whether or not it is steering.
            var headed = _lastHeaded.sqrMagnitude > 0.01f ? _lastHeaded.normalized : body.transform.forward;
            var ray = Physics.Raycast(here + Vector3.up * 0.05f, headed, out var hit, 0.6f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                ? $"{NameOf(hit.collider)} at {hit.distance:0.00} m"
                : "clear";
            var contact = body.m_lastGroundCollider;
            var ground = Vector3.Angle(body.m_lastGroundNormal, Vector3.up);
            return $"; game vel ({body.m_currentVel.x:0.00}, {body.m_currentVel.z:0.00}), body vel {(body2 != null ? body2.linearVelocity.magnitude : -1f):0.00}, "
                + $"constraints {(body2 != null ? body2.constraints.ToString() : "-")}, "
                + $"owner {(nview != null && nview.IsValid() ? nview.IsOwner() ? "here" : "ELSEWHERE" : "no view")}, "
                + $"ground {(contact != null ? contact.attachedRigidbody != null ? contact.attachedRigidbody.name : contact.name : "none")}"
                + $" at {ground:0} deg, ankle: {ray}, "
                + $"touching: {Touching(body, here, headed, contact)}, "
                + $"attached {(body.IsAttached() ? "YES" : "no")}, body {(body2 != null && body2.IsSleeping() ? "asleep" : "awake")}, "
                + Seated(body);
        }

        /// <summary>"on no seat" or "seat held 8.0 s ago".</summary>
        private static string Seated(Character body)
        {
            // Reads the villager's seat memory; a body with no Villager component reports that
            // instead.
            var villager = body != null ? body.GetComponent<Villager>() : null;
            if (villager == null) return "no villager";
            var seat = villager.Memory.Of<global::Jalnolor.Villagers.Sitting.SeatMemory>();
            return seat.Seat.IsNone() ? "on no seat" : $"seat held {Time.time - seat.HeldAt:0.0} s ago";
        }

        /// <summary>Everything the body overlaps, and where, so a walk that goes nowhere is
        /// readable from the log.</summary>
        private static string Touching(Character body, Vector3 here, Vector3 ahead, Collider ground)
        {
            var shape = Journey.Body.Of(body);
            // A little over the capsule's own radius.
            var endcaps = shape.Radius * 1.05f;
            var found = new List<string>();
            foreach (var collider in Physics.OverlapCapsule(here + Vector3.up * endcaps, here + Vector3.up * Mathf.Max(endcaps + 0.1f, shape.Height - endcaps), endcaps, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (collider == null || collider == ground || collider.transform.IsChildOf(body.transform)) continue;
                var center = here + Vector3.up * (shape.Height * 0.5f);
                var convex = collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider
                    || (collider is MeshCollider m && m.convex);
                // Collider.ClosestPoint works only on convex shapes, so a non-convex mesh is
                // measured by its bounds instead.
                var point = convex ? collider.ClosestPoint(center) : collider.bounds.ClosestPoint(center);
                var away = point - here;
                var rise = away.y;
                away.y = 0f;
                // Directions within about 60 degrees of the heading (dot above 0.5) are ahead,
                // those opposite are behind, and the rest are beside.
                var side = away.sqrMagnitude < 0.0001f ? "inside"
                    : Vector3.Dot(away.normalized, ahead) > 0.5f ? "ahead"
                    : Vector3.Dot(away.normalized, ahead) < -0.5f ? "behind" : "beside";
                var owner = collider.attachedRigidbody != null ? collider.attachedRigidbody.name : collider.transform.root.name;
                found.Add($"{owner} {side} at {rise:0.0} m");
                if (found.Count >= 4) break;
            }
            // The body's own parts, and how many things each of them is stuck in.
            var capsule = body.GetComponent<CapsuleCollider>();
            // Each enabled solid child collider other than the main capsule reports how many
            // foreign colliders its axis-aligned bounds box overlaps. The list is shared with the
            // loop above, so the total stays at six entries at most.
            foreach (var part in body.GetComponentsInChildren<Collider>())
            {
                if (part == null || part == capsule || part.isTrigger || !part.enabled) continue;
                var overlaps = Physics.OverlapBox(part.bounds.center, part.bounds.extents, Quaternion.identity, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                var blocked = 0;
                foreach (var other in overlaps) if (other != null && !other.transform.IsChildOf(body.transform)) blocked++;
                found.Add($"own part {part.name} ({part.GetType().Name}){(blocked > 0 ? $" in {blocked} thing(s)" : string.Empty)}");
                if (found.Count >= 6) break;
            }
            return found.Count == 0 ? "nothing but the ground" : string.Join(", ", found.ToArray());
        }

        /// <summary>The status effects on the body and the speed factor they add up to.</summary>
        private static string SpeedMods(Character body)
        {
            // The speed factor starts at 1 and the status effects scale it for the current move
            // direction.
            if (body.GetSEMan() == null) return "no effects";
            float speed = 1f;
            body.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, body.m_moveDir);
            var names = new List<string>();
            foreach (var status in body.GetSEMan().GetStatusEffects()) if (status != null) names.Add(status.name);
            return $"effects speed x{speed:0.00} ({(names.Count == 0 ? "none" : string.Join(", ", names.ToArray()))})";
        }

        /// <summary>The navigator's own picture of the walk at that moment.</summary>
        internal string Describe()
        {
            if (_ai == null) return "no body";
            var here = _ai.transform.position;
            var standing = _route.Standing;
            // Gives route progress, stall times and the position. What lies toward the current
            // corner is added only while a route with corners remains.
            return "route " + (_route.Has
                ? $"{_route.Next}/{_route.Corners}, whole {_route.Whole}, replans {_route.Replans}, standing at ({standing.x:0.0}, {standing.y:0.0}, {standing.z:0.0})"
                : "none")
                + $", stalled {StalledFor:0}s, trip no closer {TripStalledFor:0}s"
                + (_route.Has && !_route.Ended ? Between(here, _route.Corner, Journey.Body.Of(_ai.m_character)) : $"; at ({here.x:0.0}, {here.y:0.0}, {here.z:0.0})");
        }

        /// <summary>The collider's piece name, or where it lives.</summary>
        internal static string NameOf(Collider collider)
        {
            if (collider == null) return "nothing";
            // Names are tried in order: terrain, a building piece (marked when it holds a door), a
            // networked object, a rigidbody, and finally the root and collider names.
            if (collider is TerrainCollider || collider.GetComponentInParent<Heightmap>() != null) return "Terrain";
            var piece = collider.GetComponentInParent<Piece>();
            if (piece != null) return Utils.GetPrefabName(piece.gameObject) + (piece.GetComponentInChildren<Door>() != null ? " (door)" : string.Empty);
            var view = collider.GetComponentInParent<ZNetView>();
            if (view != null) return Utils.GetPrefabName(view.gameObject);
            if (collider.attachedRigidbody != null) return collider.attachedRigidbody.name;
            return collider.transform.root != null ? collider.transform.root.name + "/" + collider.name : collider.name;
        }

        /// <summary>
        /// What lies between the body and the corner it is making for, at knee and chest height
        /// and for the whole body.
        /// </summary>
        private static string Between(Vector3 here, Vector3 corner, Journey.Body body)
        {
            var flat = corner - here; flat.y = 0f;
            // Probes reach at most 4 m toward the corner. The route's agent radius is reported as
            // -1 when pathfinding is absent.
            var reach = Mathf.Min(flat.magnitude, 4f);
            var agentRadius = Pathfinding.instance != null ? Pathfinding.instance.GetSettings(VillagerNav.Agent).m_build.agentRadius : -1f;

            return $"; at ({here.x:0.0}, {here.y:0.0}, {here.z:0.0}) making for ({corner.x:0.0}, {corner.y:0.0}, {corner.z:0.0}), "
                + $"{corner.y - here.y:+0.0;-0.0} m, knee: {RayAt(0.4f)}, chest: {RayAt(1.1f)}, body: {BodyCast()} "
                + $"(body r {body.Radius:0.00} vs route r {agentRadius:0.00})";

            string RayAt(float height)
            {
                // No probe is made when the corner is under 0.1 m away, since the direction would
                // mean nothing.
                if (reach < 0.1f) return "-";
                return Physics.Raycast(here + Vector3.up * height, flat.normalized, out var hit, reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    ? $"{NameOf(hit.collider)} at {hit.distance:0.0} m"
                    : "clear";
            }

            string BodyCast()
            {
                if (reach < 0.1f) return "-";
                // The capsule is cast at 95% of the body's radius, lifted 0.05 m, so the floor
                // underfoot does not count as a hit.
                var radius = body.Radius * 0.95f;
                var bottom = here + Vector3.up * (radius + 0.05f);
                var top = here + Vector3.up * Mathf.Max(radius + 0.1f, body.Height - radius);
                return Physics.CapsuleCast(bottom, top, radius, flat.normalized, out var hit, reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    ? $"{NameOf(hit.collider)} at {hit.distance:0.0} m, {hit.point.y - here.y:0.0} m up"
                    : "clear";
            }
        }

        /// <summary>What one stall rung does; null lets the walk carry on with its step.</summary>
        private MoveResult? Climb(StallRules.Rung rung, Vector3 here, bool travelling, bool run)
        {
            var corner = _route.Corner;
            switch (rung)
            {
                case StallRules.Rung.Replan:
                    // On the re-plan rung, a stopped body facing a creature first tries stepping
                    // round it, away from the creature's side. Otherwise the route is re-planned.
                    if (ModConfig.VillagersStepAround.Value && _creature != null && BodyStopped
                        && Sidestep(here, corner, UnstickRules.AwayFrom(_creatureLateral)))
                        return null;
                    _route.Replan();
                    return null;
                case StallRules.Rung.Door:
                    // A door the rescue opens toward the corner takes this step; otherwise the
                    // walk goes on.
                    if (_rescue.DoorToward(corner)) return MoveResult.Moving;
                    return null;
                case StallRules.Rung.StepUp:
                    // Hopping happens only on a stair link that StepsUp accepts, and only for a
                    // rise JumpRules accepts. Each hop counts toward HopsHere for this place.
                    if (!StallRules.StepsUp(_route.OnStairLink(here))) return null;
                    if (JumpRules.HopsToward(corner.y - here.y) && _rescue.HopToward(corner, StalledFor, HopsHere))
                    {
                        HopsHere++;
                        return MoveResult.Moving;
                    }
                    return null;
                case StallRules.Rung.Sidestep:
                    // A door pass or a body that still moves skips the sidestep.
                    if (_pass != DoorPassRules.Stage.None) return null;
                    if (!BodyStopped) return null;
                    Sidestep(here, corner, _creature != null ? UnstickRules.AwayFrom(_creatureLateral) : 0);
                    return null;
                case StallRules.Rung.Snap:
                    // A snap ends any door pass. The body is put back on the navmesh if the
                    // journey does not observe it here or put-backs remain, and the route is
                    // always re-planned.
                    if (_pass != DoorPassRules.Stage.None) EndPass(here, "stuck on the way");
                    if (!_journey.Observed(here) || _rescues < RescuesBeforeGliding)
                    {
                        _rescues++;
                        _journey.Resume(_ai.m_character);
                        NoteMoved();
                    }
                    _route.Replan();
                    return MoveResult.Moving;
                case StallRules.Rung.GiveUp:
                    if (_pass != DoorPassRules.Stage.None) EndPass(here, "the walk gave up");
                    // A walk that is only going somewhere for a while is held by its journey,
                    // which hands over the next stop by itself.
                    if (travelling) return null;
                    global::Jalnolor.Core.Chatter.Say($"[path] {Who}", $"[path] {Who} gave up walking to {_route.Goal:F0} from {here:F0}: "
                        + $"{StalledFor:0}s getting nowhere, {_route.Replans} re-plan(s), "
                        + $"corners {_route.Next}/{_route.Corners}, whole route {_route.Whole}");
                    VillagerMovement.Stop(_ai);
                    return MoveResult.PathFailed;
                default:
                    return null;
            }
        }

        /// <summary>Steps round the obstacle in the way; a nonzero <paramref name="forced"/> side comes first.</summary>
        private bool Sidestep(Vector3 here, Vector3 corner, int forced = 0)
        {
            // With step-around disabled, the legacy sidestep runs, and the answer is whether a
            // sidestep window is open afterwards.
            if (!ModConfig.VillagersStepAround.Value)
            {
                SidestepLegacy(here, corner);
                return Time.time < _sideUntil;
            }
            if (Pathfinding.instance == null || Body == null) return false;
            var toward = corner - here;
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.01f) toward = _ai.transform.forward;
            toward.y = 0f;
            toward.Normalize();
            // Turned a quarter clockwise about up, so with the body facing +z this points +x, to
            // its right.
            var right = new Vector3(toward.z, 0f, -toward.x);
            var shape = Journey.Body.Of(Body);
            var chest = here + Vector3.up * 0.8f;
            var probe = shape.Radius + 0.9f;
            // A side is open when a ray at chest height, 0.9 m past the body's radius, hits
            // nothing solid.
            bool rightOpen = !Physics.Raycast(chest, right, probe, GroundMasks.Body, QueryTriggerInteraction.Ignore);
            bool leftOpen = !Physics.Raycast(chest, -right, probe, GroundMasks.Body, QueryTriggerInteraction.Ignore);
            bool sameSpot = UnstickRules.SameSpot(Utils.DistanceXZ(here, _spotAt), Time.time - _spotTime);
            int preferred = forced != 0 ? forced : UnstickRules.Preferred(sameSpot, _spotWay);
            // A side of zero means neither side will do, and the body steps back instead.
            int side = UnstickRules.Side(rightOpen, leftOpen, preferred);
            if (side == 0) return StepBack(here, toward, shape, "both sides blocked");
            for (int attempt = 0; attempt < 2; attempt++)
            {
                int way = attempt == 0 ? side : -side;
                // The second try takes the other side, and only if that side's ray was clear.
                if (attempt == 1 && !(way > 0 ? rightOpen : leftOpen)) break;
                var dir = (right * way + toward * 0.3f).normalized;
                // The candidate lies 2.5 m sideways with a slight forward lean, snapped to the
                // navmesh within 1.5 m. It must be at least 1 m away, fit the body, be reachable
                // in a clear line and have a path.
                if (!Standing.Sample(here + dir * 2.5f, 1.5f, _ai.m_pathAgentType, out var spot)) continue;
                if (Utils.DistanceXZ(spot, here) < 1f || !Journey.BodyFits(spot, shape) || !Journey.ClearLine(here, spot, shape, out _)
                    || !Pathfinding.instance.HavePath(here, spot, _ai.m_pathAgentType))
                    continue;
                // The sidestep lasts 2.5 s. The spot and side are recorded, so a repeat at the
                // same place can choose differently.
                _side = spot;
                _sideUntil = Time.time + 2.5f;
                _spotAt = here;
                _spotWay = way;
                _spotTime = Time.time;
                global::Jalnolor.Core.Log.Info($"[walk] stepping aside {(way > 0 ? "right" : "left")} at ({here.x:0},{here.z:0}) after {StalledFor:0}s getting nowhere"
                    + (forced != 0 ? " (round a " + Utils.GetPrefabName(_creature != null ? _creature.gameObject : _ai.gameObject) + ")" : string.Empty));
                return true;
            }
            return StepBack(here, toward, shape, "no open side it fits");
        }

        /// <summary>Steps back from the obstacle when neither side is open.</summary>
        private bool StepBack(Vector3 here, Vector3 toward, Journey.Body body, string why)
        {
            // Steps back 1.5 m, against the direction to the corner, snapped within 1 m, for 1.5
            // s. It records the spot and time but not the side.
            if (!Standing.Sample(here - toward * 1.5f, 1f, _ai.m_pathAgentType, out var spot)) return false;
            if (!Journey.BodyFits(spot, body) || !Journey.ClearLine(here, spot, body, out _)) return false;
            _side = spot;
            _sideUntil = Time.time + 1.5f;
            _spotAt = here;
            _spotTime = Time.time;
            global::Jalnolor.Core.Log.Info($"[walk] stepping back at ({here.x:0},{here.z:0}) after {StalledFor:0}s getting nowhere: {why}");
            return true;
        }

        /// <summary>The nearest creature (not a player, not a villager) standing in the way ahead.</summary>
        private Character CreatureAhead(Vector3 here, Vector3 dir)
        {
            var self = Body;
            if (self == null) return null;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return null;
            dir.Normalize();
            var radius = Journey.Body.Of(self).Radius;
            var right = new Vector3(dir.z, 0f, -dir.x);
            Character nearest = null;
            var best = float.MaxValue;
            // The probe is a 0.6 m radius ball just past the body's front at about waist height.
            // It only looks at creature layers.
            MovementRescue.Overlap(here + dir * (radius + 0.6f) + Vector3.up * 0.9f, 0.6f, GroundMasks.Creatures, QueryTriggerInteraction.Ignore, AheadCreatures);
            foreach (var collider in AheadCreatures)
            {
                var other = collider != null ? collider.GetComponentInParent<Character>() : null;
                // Players, dead creatures, the body itself and villagers are ignored.
                if (other == null || other == self || other is Player || other.IsDead() || other.GetComponent<Villager>() != null) continue;
                var distance = Utils.DistanceXZ(other.transform.position, here);
                if (distance >= best) continue;
                best = distance;
                nearest = other;
            }
            if (nearest == null) return null;
            var moving = nearest.GetVelocity();
            moving.y = 0f;
            _creatureMoving = moving.magnitude > 0.3f;
            // Positive when the creature stands to the right of the heading. Sidestep passes it to
            // UnstickRules.AwayFrom.
            _creatureLateral = Vector3.Dot(nearest.transform.position - here, right);
            if (global::Jalnolor.Core.Chatter.Due("[walk-creature] " + Who))
                global::Jalnolor.Core.Chatter.Say("[walk-creature] " + Who, $"[walk] {Utils.GetPrefabName(nearest.gameObject)} in {Who}'s way at ({here.x:0},{here.z:0}); {(_creatureMoving ? "waiting" : "stepping round")}");
            return nearest;
        }

        // Straight at the standing point rather than along the route's corners, while the
        // ground between is clear.
        private bool _direct;
        /// <summary>
        /// Why direct mode was last refused or dropped, and when it was last checked or dropped.
        /// _slowed records that smooth steering forced a walk for a corner.
        /// </summary>
        private string _directWhy;
        private float _directAt = -10f;
        private float _directDroppedAt = -100f;
        private bool _slowed;

        private bool Direct(Vector3 here, bool travelling)
        {
            var body = Body;
            // No body or no route clears direct mode.
            if (body == null || !_route.Has) return _direct = false;
            var spot = _route.Standing;
            // DirectRules takes the setting, the distance and rise to the spot, travelling,
            // aboard, swimming, whether a sidestep, door pass or via point is active, the stall
            // time and the time since the last drop.
            var eligible = DirectRules.Eligible(ModConfig.VillagersWalkStraight.Value, Utils.DistanceXZ(here, spot), spot.y - here.y,
                travelling, Aboard, body.IsSwimming(),
                Time.time < _sideUntil || _pass != DoorPassRules.Stage.None || _route.HasVia,
                StalledFor, Time.time - _directDroppedAt);
            if (!eligible)
            {
                if (_direct) DropDirect(here, DirectRules.Drops(StalledFor) ? "stalled" : "out of range");
                return false;
            }
            // Once direct, the clear-line check is repeated only every 0.6 s.
            if (_direct && Time.time - _directAt < 0.6f) return true;
            _directAt = Time.time;
            var clear = DirectClear(here, spot, Journey.Body.Of(body), out var why);
            if (clear && !_direct)
            {
                _directWhy = null;
                if (global::Jalnolor.Core.Chatter.Due("[direct] " + Who))
                    global::Jalnolor.Core.Chatter.Say("[direct] " + Who, $"[direct] {Who} straight at ({spot.x:0.0}, {spot.z:0.0}), {Utils.DistanceXZ(here, spot):0.0} m");
            }
            if (!clear)
            {
                _directWhy = why;
                // Losing clearance while direct drops the mode with the reason; a refusal while
                // not direct only records the reason.
                if (_direct) DropDirect(here, why);
            }
            _direct = clear;
            return clear;
        }

        private void DropDirect(Vector3 here, string why)
        {
            _direct = false;
            _directDroppedAt = Time.time;
            _directWhy = why;
            // Dropping direct mode re-plans only if the body has strayed off the route's stretch.
            if (RouteRules.OffRoute(_route.FromStretch(here))) _route.Replan();
        }

        /// <summary>Whether the body can walk straight to <paramref name="to"/>: room there, a clear
        /// line, a floor all the way with no lava, deep water, step or drop.</summary>
        private bool DirectClear(Vector3 here, Vector3 to, Journey.Body body, out string why)
        {
            if (!Journey.BodyFits(to, body))
            {
                why = "no room at the spot";
                return false;
            }
            if (!Journey.ClearLine(here, to, body, out var hit))
            {
                why = "blocked by " + NameOf(hit.collider);
                return false;
            }
            var length = Utils.DistanceXZ(here, to);
            var goalWet = Hazards.GoalWet(to);
            var ashlands = Hazards.AshlandsNear(here);
            var count = 0;
            // The floor is sampled every 0.5 m along the line, with at most 16 samples. A 5.2 m
            // line samples 0.5 to 5.0 m (10 heights); a 10 m line stops at 8.0 m when the buffer
            // is full.
            for (var along = 0.5f; along < length && count < DirectHeights.Length; along += 0.5f)
            {
                var point = Vector3.Lerp(here, to, along / length);
                // The floor is looked for from 0.4 m above the straight line between the two
                // points.
                if (!Journey.FloorFrom(point, point.y + 0.4f, out var floor))
                {
                    why = $"no floor {along:0.0} m on";
                    return false;
                }
                var onFloor = new Vector3(point.x, floor, point.z);
                // Lava is checked only near the Ashlands, and only where the floor has no support
                // over it.
                if (ashlands && Hazards.LavaAt(onFloor) && !Hazards.Supported(onFloor))
                {
                    why = $"lava {along:0.0} m on";
                    return false;
                }
                // Water deeper than the swim depth less 0.4 m blocks the line, unless the goal
                // itself is wet.
                if (!goalWet && Hazards.WaterDepth(point, floor) > Mathf.Max(0f, Journey.SwimDepth(Body) - 0.4f))
                {
                    why = $"water {along:0.0} m on";
                    return false;
                }
                DirectHeights[count++] = floor;
            }
            // The sampled heights must run on from the body's own height without a step or drop,
            // as DirectRules judges it.
            if (!DirectRules.Continuous(here.y, DirectHeights, count))
            {
                why = "a step or drop on the way";
                return false;
            }
            why = null;
            return true;
        }

        /// <summary>The old sidestep: alternate sides, first spot with a path wins.</summary>
        private void SidestepLegacy(Vector3 here, Vector3 corner)
        {
            if (Pathfinding.instance == null) return;
            var toward = corner - here;
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.01f) toward = _ai.transform.forward;
            toward.Normalize();
            var right = new Vector3(toward.z, 0f, -toward.x);
            for (var attempt = 0; attempt < 2; attempt++)
            {
                var dir = (right * _sideWay + toward * 0.3f).normalized;
                // The side flips on every try and is kept between calls, so successive calls
                // alternate sides.
                _sideWay = -_sideWay;
                if (!Standing.Sample(here + dir * 2.5f, 1.5f, _ai.m_pathAgentType, out var spot)) continue;
                if (Utils.DistanceXZ(spot, here) < 1f || !Pathfinding.instance.HavePath(here, spot, _ai.m_pathAgentType)) continue;
                _side = spot;
                _sideUntil = Time.time + 2.5f;
                global::Jalnolor.Core.Log.Info($"[walk] stepping aside at ({here.x:0},{here.z:0}) after {StalledFor:0}s getting nowhere");
                return;
            }
        }

        /// <summary>
        /// The heading of the last non-zero step the walk handed the movement code.
        /// </summary>
        private Vector3 _lastHeaded = Vector3.zero;

        private readonly StepGuard _guard = new StepGuard();

        /// <summary>
        /// Hands the body one step along <paramref name="way"/>: slides along a wall it is stuck
        /// against, turns smoothly, and lets the step guard refuse or turn the step.
        /// </summary>
        private void Head(Vector3 way, bool run, Vector3 bound)
        {
            way.y = 0f;
            if (way.sqrMagnitude < 0.0001f)
            {
                VillagerMovement.Stop(_ai);
                return;
            }
            way.Normalize();
            var slid = false;
            // Wall sliding is tried only once the body has stood still for half a second.
            if (StalledFor >= 0.5f && BodyStopped && _ai.m_character != null)
            {
                var shape = Journey.Body.Of(_ai.m_character);
                var at = _ai.transform.position;
                var radius = shape.Radius * 0.95f;
                if (Physics.CapsuleCast(at + Vector3.up * (radius + 0.1f), at + Vector3.up * Mathf.Max(radius + 0.2f, shape.Height - radius), radius, way, out var hit, 0.6f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                {
                    var normal = hit.normal;
                    normal.y = 0f;
                    // Only a hit at least 0.6 m above the feet with a horizontal normal counts as
                    // a wall. Lower hits are left to stepping, and the wanted direction is turned
                    // along the wall.
                    if (hit.point.y - at.y >= 0.6f && normal.sqrMagnitude > 0.01f)
                    {
                        normal.Normalize();
                        RouteRules.Slide(way.x, way.z, normal.x, normal.z, out var slideX, out var slideZ);
                        way = new Vector3(slideX, 0f, slideZ);
                        slid = true;
                    }
                }
            }
            _desired = way;
            var body = Body;
            if (ModConfig.VillagersSmoothTurns.Value && body != null)
            {
                var velocity = body.GetVelocity();
                velocity.y = 0f;
                var toCorner = _route.Has && !_route.Ended && !_direct ? Utils.DistanceXZ(_ai.transform.position, _route.Corner) : float.MaxValue;
                // SteerRules decides from the run request, the distance to the next corner
                // (infinite in direct mode or with no corner), the angle between velocity and the
                // wanted direction, and the speed whether to walk instead.
                _slowed = SteerRules.Walks(run, toCorner, velocity.sqrMagnitude > 0.01f ? Vector3.Angle(velocity, way) : 0f, velocity.magnitude);
                if (_slowed) run = false;
                var now = Time.time;
                // The turn restarts at the wanted direction after a slide, on the first step, when
                // SteerRules says to reset, or when the stored turn has decayed.
                if (slid || _turnAt < 0f || SteerRules.Resets(now - _turnAt, InCombat, body.IsSwimming()) || _turned.sqrMagnitude < 0.5f)
                {
                    _turned = way;
                }
                else
                {
                    // Otherwise the heading turns toward the wanted direction by at most the
                    // speed-based rate times the time since the last step.
                    SteerRules.Toward(_turned.x, _turned.z, way.x, way.z, SteerRules.MaxRate(velocity.magnitude) * (now - _turnAt), out var turnX, out var turnZ);
                    _turned = new Vector3(turnX, 0f, turnZ);
                }
                _turnAt = now;
                way = _turned;
            }
            if (ModConfig.VillagersStepGuard.Value && body != null)
            {
                var verdict = _guard.Check(body, _ai.transform.position, way, bound, _journey.Travelling, Aboard, _rescue.JumpedWithin(1f));
                if (verdict.Why != 0 && global::Jalnolor.Core.Chatter.Due("[guard] " + Who))
                {
                    var at = _ai.transform.position;
                    global::Jalnolor.Core.Chatter.Say("[guard] " + Who, $"[guard] {Who} refused a step at ({at.x:0.0}, {at.y:0.0}, {at.z:0.0}): {_guard.Said}");
                }
                // A refused step stops the body and clears the last heading, so diagnostics and
                // creature checks fall back to the body's facing.
                if (verdict.Stop)
                {
                    VillagerMovement.Stop(_ai);
                    _lastHeaded = Vector3.zero;
                    return;
                }
                if (verdict.Turned)
                {
                    // A turned step also becomes the smoothing direction, so the next step turns
                    // on from where the guard pointed.
                    way = verdict.Way;
                    _turned = way;
                }
            }
            _lastHeaded = way;
            // Marks the step for MovedJustNow, which stays true for 0.1 s.
            _movedAt = Time.time;
            _ai.MoveTowards(way, run);
        }

        internal void ArrivedBeside() => Arrive();

        private MoveResult Arrive()
        {
            // Restarting _askingSince makes the "while asked" timers count from the arrival.
            VillagerMovement.Stop(_ai);
            _lastArrivedAt = Time.time;
            _askingSince = Time.time;
            return MoveResult.Arrived;
        }

        private void NoteProgress(float distance, bool climbDown)
        {
            // Only getting more than ProgressStep closer counts: from 20 m, reaching 17.5 m does
            // nothing, while 16.9 m counts. With climbDown set, progress also zeroes the rescue
            // and burst counts.
            if (distance >= _closest - ProgressStep) return;
            _closest = distance;
            _lastProgress = Time.time;
            if (!climbDown) return;
            _rescues = 0;
            _bursts = 0;
        }

        private void BeginReckoning()
        {
            _reckoning = true;
            // Bursts are counted first, so the first carry gets the window for one burst, the
            // second the window for two, and so on.
            _bursts++;
            _reckonUntil = Time.time + Rescue.BurstSeconds(_bursts);
        }

        /// <summary>Stops a walk that ended for some other reason.</summary>
        internal void Stop()
        {
            // Clears coasting, stops the body, drops the plan, ends the recent ask so Carrying
            // turns false, and makes the next trip clock update soft.
            _coastable = false;
            VillagerMovement.Stop(_ai);
            Forget();
            _askedAt = -999f;
            NewLeg();
        }

        /// <summary>Drops the whole walk: the journey, the rescues and the plan.</summary>
        internal void Abandon()
        {
            // Unlike Stop, this leaves the body's movement and the ask time alone, and it also
            // forgets the journey and the rescue.
            _journey.Forget();
            _rescue.Forget();
            Forget();
        }

        /// <summary>Drops the plan and the stall state without touching the counts.</summary>
        internal void Forget()
        {
            // The rescue and burst counts, the errand, the trip clock and the body clocks all
            // survive. The next Walk re-aims from scratch because _hasTarget is cleared.
            _coastable = false;
            _hasTarget = false;
            _closest = float.MaxValue;
            _route.Clear();
            _rung = StallRules.Rung.None;
            _sideUntil = -1f;
            _turnAt = -1f;
            _direct = false;
            _creature = null;
            _pass = DoorPassRules.Stage.None;
            _passes = 0;
            _waitDoor = null;
        }

        private string Who
        {
            get
            {
                if (_ai == null) return "?";
                var villager = _ai.GetComponent<Villager>();
                // The villager's display name when there is one, otherwise the AI object's name.
                return villager != null ? villager.DisplayName() : _ai.name;
            }
        }
        /// <summary>
        /// The last door refused, so it is reported only once. The door being waited at, and when
        /// the body came within 1.3 m of it; -1 means it has not come that close.
        /// </summary>
        private DoorIndex.Entry _refusedDoor;
        private DoorIndex.Entry _waitDoor;
        private float _doorWaitSince = -1f;

        /// <summary>True while a door on the route is being waited out instead of walked at.</summary>
        private bool DoorWait(Vector3 lastFoot)
        {
            _rescue.DoorOnRoute(_route, lastFoot);
            var door = _rescue.RouteDoor;
            // A missing or invalid door ends any wait.
            if (door == null || door.Door == null || door.View == null || !door.View.IsValid())
            {
                _waitDoor = null;
                return false;
            }
            if (door != _waitDoor)
            {
                // A different door restarts the wait timer.
                _waitDoor = door;
                _doorWaitSince = -1f;
            }
            var distance = _rescue.RouteDoorMeters;
            if (distance <= 1.3f && _doorWaitSince < 0f)
                _doorWaitSince = Time.time;
            var waited = _doorWaitSince < 0f ? 0f : Time.time - _doorWaitSince;
            // The door's networked state counts as open whenever it is nonzero.
            var open = door.View.GetZDO().GetInt(ZDOVars.s_state) != 0;
            // DoorRules weighs the distance, whether the door is open, the time since the rescue
            // opened it and the time waited.
            if (DoorRules.WaitsAtDoor(distance, open, _rescue.SinceOpened(door.View), waited))
            {
                VillagerMovement.Stop(_ai);
                return true;
            }
            // Past both waits and still shut: said once per door.
            if (DoorRules.Refuses(!open, StalledFor) && door != _refusedDoor)
            {
                _refusedDoor = door;
                // The refusal goes to the shared door index, so other routes can treat the doorway
                // as closed.
                DoorIndex.Refuse(door.Door, TurnWhileWalkingDegrees);
                var spot = Doorway.Centre(door.Door);
                global::Jalnolor.Core.Log.Info($"[door] {Who} could not get the {door.Kind} at ({spot.x:0.0}, {spot.z:0.0}) "
                    + $"open in {StalledFor:0} s - a wall in the villagers' navmesh for {TurnWhileWalkingDegrees:0} s");
            }
            return false;
        }

        /// <summary>
        /// Ground was covered, or the spot being made for changed: the stall starts over.
        /// </summary>
        private void RestartStall(Vector3 at)
        {
            // Restarts the on-foot stall at the current spot without re-aiming the route.
            _lastProgress = Time.time;
            _rung = StallRules.Rung.None;
            _bestLeft = _route.Left(at);
            _mark = at;
        }

        /// <summary>
        /// _stuckOn is the last link suspended for stalling, so each link is suspended once. The
        /// remaining fields hold the door pass: its stage, the chosen door with its near and far
        /// spots, when the stage began, passes completed, and the times of the last failed search
        /// and the last abort.
        /// </summary>
        private NavLinks.Link _stuckOn;
        private DoorPassRules.Stage _pass;
        private DoorPass.Choice _passing;
        private float _passStageAt;
        private int _passes;
        private float _passNoneAt = -99f;
        private float _passAbortAt = -99f;

        /// <summary>
        /// Sets the route through a door when the route itself ends short of the spot.
        /// </summary>
        private bool StartPass(Vector3 here, bool travelling)
        {
            // No door pass while one is already running, while travelling, aboard, in combat or
            // without a route, or when either door setting is off.
            if (_pass != DoorPassRules.Stage.None || travelling || Aboard || InCombat || !_route.Has) return false;
            if (!ModConfig.VillagersDoorRoutes.Value || !ModConfig.VillagersOpenDoors.Value) return false;
            // MayLook spaces the searches by the time since the last failed search and the last
            // abort, and limits them by the passes already made.
            if (!DoorPassRules.MayLook(Time.time - _passNoneAt, Time.time - _passAbortAt, _passes)) return false;
            var destination = _route.Standing;
            if (!DoorPass.Find(_ai, here, destination, out var pass, out var why))
            {
                _passNoneAt = Time.time;
                global::Jalnolor.Core.Chatter.Say($"[door-route] {Who}", $"[door-route] {Who}: no way to ({destination.x:0.0}, {destination.y:0.0}, {destination.z:0.0}) "
                    + $"and no door to go through: {why}");
                return false;
            }
            _passing = pass;
            _pass = DoorPassRules.Stage.ToNear;
            _passStageAt = Time.time;
            // The route is bent through the door's near side, and the stall starts over for that
            // leg.
            _route.Via(pass.Near);
            RestartStall(here);
            var spot = Doorway.Centre(pass.Door.Door);
            global::Jalnolor.Core.Log.Info($"[door-route] {Who} going through the {pass.Door.Kind} at ({spot.x:0.0}, {spot.y:0.0}, {spot.z:0.0}) "
                + $"to reach ({destination.x:0.0}, {destination.y:0.0}, {destination.z:0.0}): "
                + $"near side {Utils.DistanceXZ(here, pass.Near):0.0} m away");
            return true;
        }

        /// <summary>Abandons the door route and goes back to the plain route.</summary>
        private void EndPass(Vector3 here, string why)
        {
            // Does nothing when there is no pass and no via point. Records the abort time, which
            // StartPass's MayLook uses to space the next search.
            if (_pass == DoorPassRules.Stage.None && !_route.HasVia) return;
            var was = _pass;
            _pass = DoorPassRules.Stage.None;
            _passAbortAt = Time.time;
            _route.ClearVia();
            RestartStall(here);
            global::Jalnolor.Core.Log.Info($"[door-route] {Who} gave up going through the "
                + $"{_passing.Door?.Kind ?? "door"} ({was}): {why}");
        }

        /// <summary>Runs one step of the door route: walk to it, open it, walk through.</summary>
        private MoveResult? PassDoor(Vector3 here)
        {
            if (_pass == DoorPassRules.Stage.None) return null;
            var entry = _passing.Door;
            // If the via point was cleared elsewhere, the pass is dropped quietly.
            if (!_route.HasVia)
            {
                _pass = DoorPassRules.Stage.None;
                return null;
            }
            if (entry == null || entry.Door == null || entry.View == null || !entry.View.IsValid())
            {
                EndPass(here, "the door is gone");
                return null;
            }

            var open = entry.View.GetZDO().GetInt(ZDOVars.s_state) != 0;
            var near = Utils.DistanceXZ(here, _passing.Near);
            var far = Utils.DistanceXZ(here, _passing.Far);
            // DoorPassRules moves the stages on from ToNear to Opening to Through and back to
            // None. It uses the time in the stage, the stall time, the distances to both sides and
            // the door state, and reports a failure instead of a move.
            var stage = DoorPassRules.Next(_pass, Time.time - _passStageAt, StalledFor, near, far, open, out var failed);
            if (stage != _pass)
            {
                var last = _pass;
                if (failed)
                {
                    // The reason names the stage that failed.
                    EndPass(here, last == DoorPassRules.Stage.ToNear ? "could not reach its near side"
                        : last == DoorPassRules.Stage.Opening ? "it stayed shut"
                        : "could not get through");
                    return null;
                }
                _pass = stage;
                _passStageAt = Time.time;
                if (stage == DoorPassRules.Stage.None)
                {
                    // Through: the counter stops the same villager being routed back through the
                    // same door forever.
                    _passes++;
                    _route.ClearVia();
                    RestartStall(here);
                    var spot = Doorway.Centre(entry.Door);
                    global::Jalnolor.Core.Log.Info($"[door-route] {Who} through the {entry.Kind} "
                        + $"at ({spot.x:0.0}, {spot.y:0.0}, {spot.z:0.0})");
                    return null;
                }
                if (stage == DoorPassRules.Stage.Opening)
                {
                    VillagerMovement.Stop(_ai);
                    // The body stops while the door is opened if it is shut, and the route's via
                    // point moves to the far side.
                    if (!open) _rescue.Open(entry.Door, entry.View, here, "to go through it");
                    _route.Via(_passing.Far);
                    RestartStall(here);
                    return MoveResult.Moving;
                }
                // Any other stage change also restarts the stall.
                RestartStall(here);
            }

            switch (_pass)
            {
                case DoorPassRules.Stage.ToNear:
                    // Once the route has run out within 3 m of the near side, the body walks
                    // straight at it.
                    if ((_route.Ended || _route.Corners == 0) && near <= 3f)
                    {
                        Head(_passing.Near - here, false, _passing.Near);
                        return MoveResult.Moving;
                    }
                    return null;
                case DoorPassRules.Stage.Opening:
                    VillagerMovement.Stop(_ai);
                    return MoveResult.Moving;
                case DoorPassRules.Stage.Through:
                    Head(_passing.Far - here, false, _passing.Far);
                    return MoveResult.Moving;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Handles a navmesh link on the route ahead: suspends one the villager is stuck on, and
        /// climbs a ladder once the villager stands at its foot.
        /// </summary>
        private MoveResult? AlongLink(Vector3 here)
        {
            var link = _route.LinkAhead(out var up, out var stuck);
            if (link == null) return null;
            // A link the body has been stuck on for 8 s is suspended once and the route
            // re-planned.
            if (stuck && StalledFor >= 8f && link != _stuckOn)
            {
                _stuckOn = link;
                NavLinks.Suspend(link, $"{Who} stalled on it {StalledFor:0} s");
                _route.Replan();
                return MoveResult.Moving;
            }
            if (link.Kind != LinkKind.Ladder) return null;
            var villager = _ai.GetComponent<Villager>();
            if (villager == null) return null;
            // Going up climbs from the low end to the high end, and going down the other way.
            var from = up ? link.LowAt : link.HighAt;
            var to = up ? link.HighAt : link.LowAt;
            // Going up with a ladder object, the foot counts as reached within the ladder's use
            // distance in 3D. Otherwise the body must be within 0.8 m across and 1 m in height of
            // the starting end.
            var atFoot = up && link.LadderRef != null
                ? Vector3.Distance(_ai.transform.position, link.LadderRef.transform.position) < link.LadderRef.m_useDistance
                : Utils.DistanceXZ(here, from) <= 0.8f && Mathf.Abs(here.y - from.y) <= 1f;
            if (!atFoot) return null;
            if (!Journey.BodyFits(to, Journey.Body.Of(_ai.m_character)))
            {
                // The route is re-planned every time; the link is suspended on its second failure.
                if (++link.ClimbFails >= 2) NavLinks.Suspend(link, "no room at its other end");
                _route.Replan();
                return MoveResult.Moving;
            }
            // Faces the ladder's own target rotation when climbing up; otherwise faces flat along
            // the climb.
            var facing = up && link.LadderRef != null && link.LadderRef.m_targetPos != null
                ? link.LadderRef.m_targetPos.rotation
                : Quaternion.LookRotation(Flat(to - from));
            villager.ClimbTo(to, facing);
            NavDiag.Climbed++;
            if (global::Jalnolor.Core.Chatter.Due("[nav-climb] " + Who))
                global::Jalnolor.Core.Chatter.Say("[nav-climb] " + Who, $"[nav] {Who} climbed {(up ? "up" : "down")} {link.Prefab} at ({from.x:0.0}, {from.y:0.0}, {from.z:0.0})");
            return MoveResult.Moving;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A near-vertical climb has no flat direction, so world forward is used.
            return v.sqrMagnitude < 1e-06f ? Vector3.forward : v.normalized;
        }

        /// <summary>Re-plans every walk whose route crosses <paramref name="area"/>; says how many.</summary>
        internal static int ReplanCrossing(Bounds area)
        {
            var count = 0;
            foreach (var walk in ByAi.Values)
            {
                if (walk == null || walk._ai == null || !walk._route.Has) continue;
                // Routes planned within the last half second are left alone, so a burst of changes
                // does not re-plan them over and over.
                if (walk._route.SincePlanned <= 0.5f) continue;
                if (!walk._route.Crosses(walk._ai.transform.position, area)) continue;
                walk._route.Replan();
                count++;
            }
            return count;
        }

        internal bool AlongRoute(float meters, out Vector3 point)
        {
            // The body's position, or zero with no AI, is what the caller gets whenever this
            // returns false.
            point = _ai != null ? _ai.transform.position : Vector3.zero;
            return _ai != null && _route.Along(_ai.transform.position, meters, out point);
        }

        internal Vector3 StandingAt => _route.Standing;

        /// <summary>
        /// Set by NewLeg and cleared by ResetTrip or KeepTripClock. See KeepTripClock for how it
        /// softens the trip comparison.
        /// </summary>
        private bool _softLeg;
    }
}

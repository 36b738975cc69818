/*
 * Sails an owned ship along her helm-order points when no player holds her wheel, and keeps one
 * Memory per ship, keyed by ZDOID, between ticks. Step is the per-tick driver: it gets the Memory
 * through Remember and then does one of three things. On a dedicated server it ghosts her
 * kinematically; while a slide is on it kedges her; otherwise it steers the physics body by
 * setting its velocity and yaw spin, using look-ahead detours, shape sweeps, back-offs and a
 * turn-in at the berth. Settle runs beside Step: it gives back held bodies, hands her to a rider's
 * game, logs hull damage and copies the helm's sail and rudder onto the ship. Hold rests her while
 * her voyage is charting or boarding. Progress, state, the slide target and the solids she has
 * seen are written to her ZDO, so a new owner can carry on mid-slide and others can read them with
 * TakeReported.
 */
using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Party.Voyages;

/// <summary>
/// Sails a ship along her helm orders when nobody is at her wheel: she follows the order's
/// points, looks ahead on the chart for shallows and solids, sweeps her own shape ahead of
/// her, goes round what blocks her, backs off or slides free when stuck, and turns in to
/// her berth at the end. A player at the wheel takes her over; the helm lets go.
/// </summary>
internal static class Helm
{
    /// <summary>
    /// Per-ship state that lives only in this process; Remember builds it from the ZDO the first
    /// time, so a new owner starts from what was written there.
    /// </summary>
    private sealed class Memory
    {
        /// <summary>
        /// The order being sailed; Remember replaces it whenever the revision on her ZDO changes.
        /// </summary>
        internal HelmOrder Order;
        /// <summary>
        /// Starts at -1 so the first read in Remember does not count as a change and does not reset
        /// Index.
        /// </summary>
        internal int Revision = -1;
        /// <summary>
        /// Index of the next point to reach; once it equals Points.Count she has arrived.
        /// </summary>
        internal int Index;
        /// <summary>
        /// Forward speed last commanded, eased toward the wanted speed by HelmRules.Accelerate;
        /// negative while backing astern.
        /// </summary>
        internal float Commanded;
        /// <summary>
        /// Time.time until which she backs astern; BackOff sets it 4 s ahead.
        /// </summary>
        internal float BackingUntil;
        /// <summary>
        /// Position at the start of the current 3 s stuck-check window in Step.
        /// </summary>
        internal Vector3 CheckFrom;
        internal float CheckAt;
        /// <summary>
        /// Back-offs with place and time; BackOffsNear drops those older than two minutes, and many
        /// near one spot make Step give up or slide her out.
        /// </summary>
        internal readonly List<(Vector3 at, float time)> BackOffs = new();
        /// <summary>
        /// Read once from Boats.HullOf when the Memory is made; its Draft is raised to the measured
        /// Draft wherever it is used for chart checks.
        /// </summary>
        internal Hull Hull;
        /// <summary>
        /// The order's points as x,z pairs, rebuilt by Flat only when FlatOf is no longer the same
        /// object as Order.
        /// </summary>
        internal List<(float x, float z)> Flat;
        internal HelmOrder FlatOf;
        /// <summary>
        /// Set by LookAhead when something blocks her course and no detour was found; Step then
        /// caps her speed by her distance to BlockedAt.
        /// </summary>
        internal bool BlockedAhead;
        internal Vector3 BlockedAt;
        /// <summary>
        /// LookAhead runs at most every 2 s, and not while a detour is being sailed.
        /// </summary>
        internal float NextLook;
        /// <summary>
        /// -1 until MeasureDraft has seen a collider below the water; capped at 2 m.
        /// </summary>
        internal float Draft = -1f;
        internal int DraftSteps;
        /// <summary>
        /// Next Time.time at which progress is written to her ZDO, so notes go out about once a
        /// second.
        /// </summary>
        internal float NextNote;
        /// <summary>
        /// Detour points still to sail, the first being the current aim; when the list empties,
        /// Index jumps to Rejoin (-1 means none).
        /// </summary>
        internal readonly List<Vector3> Detour = new();
        internal int Rejoin = -1;
        /// <summary>
        /// Last solid point seen by LookAhead or Sweep; Step writes it as BlockedAtKey when she
        /// gives up.
        /// </summary>
        internal Vector3 LastSolid;
        internal bool HaveSolid;
        /// <summary>
        /// Solids seen since the last report, kept to 16 entries; ReportSolids moves them to her
        /// ZDO and empties the list.
        /// </summary>
        internal readonly List<Vector3> Solids = new();
        /// <summary>
        /// Time.time of the last Remember call; Prune drops entries unseen for two minutes.
        /// </summary>
        internal float Seen;
        /// <summary>
        /// Last hull health fraction; -1 before the first reading, so that reading is logged as
        /// taken in hand instead of as a hit.
        /// </summary>
        internal float Health = -1f;
        /// <summary>
        /// True while the server moves her kinematically; Float keeps her body held while this is
        /// set and she is sailing.
        /// </summary>
        internal bool Ghosting;
        /// <summary>
        /// Sail and rudder the helm wants shown; Settle copies them onto the ship.
        /// </summary>
        internal int LookSail;
        internal float LookRudder;
        /// <summary>
        /// Progress watch: the point index being approached, the best remaining distance to it, and
        /// when that last improved by more than 2 m.
        /// </summary>
        internal int ProgressIndex = -1;
        internal float ProgressBest = float.MaxValue;
        internal float ProgressAt;
        /// <summary>
        /// NaN until Ghost first measures it with FloatHeightOf.
        /// </summary>
        internal float FloatHeight = float.NaN;
        /// <summary>
        /// Slide state: target, fixed height held during the slide, and its start on Time.time,
        /// which limits it to 120 s.
        /// </summary>
        internal bool Kedging;
        internal Vector3 KedgeTo;
        internal float KedgeY;
        internal float KedgeSince;
        /// <summary>
        /// -1 until the berth turn-in begins, then the time it began; the turn gives up 10 s later.
        /// </summary>
        internal float TurningIn = -1f;
        /// <summary>
        /// True once the slide target has been written to her ZDO; StartKedge clears it so the next
        /// Step publishes the new slide.
        /// </summary>
        internal bool KedgeNoted = true;
    }

    /// <summary>
    /// Memories of ships this process steers; cleared on world reset and pruned past 64 entries.
    /// </summary>
    private static readonly Dictionary<ZDOID, Memory> Memories = new();
    /// <summary>
    /// Shared buffer for Sweep's box cast; hits past the sixteenth are not reported by the
    /// non-allocating call.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[16];
    private static int _mask;
    /// <summary>
    /// Where a ship's own tick has seen something solid in her way, written to her ZDO as
    /// a packed list of points (see <see cref="ReportSolids"/> and <see cref="TakeReported"/>).
    /// </summary>
    internal static readonly int ReportedKey = "jalnolor.helm.hazards".GetStableHashCode();
    /// <summary>
    /// Where she was when the helm gave up and asked for a new chart.
    /// </summary>
    internal static readonly int BlockedAtKey = "jalnolor.helm.blockedat".GetStableHashCode();
    /// <summary>
    /// Where a helm is sliding her out to (see <see cref="Kedge"/>); zero when she is not sliding.
    /// </summary>
    private static readonly int KedgeToKey = "jalnolor.helm.kedgeto".GetStableHashCode();
    /// <summary>
    /// When she began the slide, on the <see cref="WorldClock"/>, so whoever takes her over
    /// knows how long she has been at it.
    /// </summary>
    private static readonly int KedgeSinceKey = "jalnolor.helm.kedgesince".GetStableHashCode();

    /// <summary>When each ship was last printed as idle, so the log isn't stormed.</summary>
    private static readonly Dictionary<ZDOID, float> LastIdleDiag = new();
    /// <summary>
    /// Shared buffer for IntoSolid's overlap test; at most eight colliders are looked at.
    /// </summary>
    private static readonly Collider[] Touching = new Collider[8];
    /// <summary>The rigidbodies the helm holds kinematic right now.</summary>
    private static readonly HashSet<Rigidbody> HeldStill = new();
    /// <summary>
    /// Layer mask for every cast, built on first use and cached in _mask.
    /// </summary>
    private static int Mask => _mask != 0 ? _mask : (_mask = LayerMask.GetMask(
        "Default",
        "static_solid",
        "Default_small",
        "piece",
        "terrain",
        "vehicle"));

    /// <summary>
    /// Registers a reset so the static caches do not carry ships or bodies from one world into the
    /// next.
    /// </summary>
    static Helm()
    {
        WorldScoped.OnReset(() => { Memories.Clear(); LastIdleDiag.Clear(); HeldStill.Clear(); });
    }

    /// <summary>
    /// What a ship's tick does besides sailing: gives back a held body when the helm no longer
    /// needs it, hands the ship to a player aboard, notes hull damage, and shows the helm's
    /// sail and rudder on the ship when nobody is at the wheel.
    /// </summary>
    internal static void Settle(Ship ship)
    {
        // Nothing to do for a missing ship or one without a valid network view.
        if (ship == null || !ship.TryGetComponent<ZNetView>(out var view) || !view.IsValid()) return;
        // Float runs before the ownership check, so a process that lost her still gives back a
        // body it was holding kinematic.
        Float(ship, view);
        if (!view.IsOwner()) return;
        PersistentZdoReference.Ensure(view.GetZDO());
        // GiveToPlayerAboard may pass her ZDO to another game, so ownership is checked again
        // before the helm touches her.
        GiveToPlayerAboard(ship, view.GetZDO());
        if (!view.IsOwner()) return;
        // With no voyage she only gets the idle diagnostics, which log her if she is drifting.
        if (!Voyages.On(view.GetZDO()))
        {
            DiagnoseIdle(ship, view.GetZDO());
            return;
        }
        var body = ship.GetComponent<Rigidbody>();
        // Hull damage is logged even while a player holds the wheel.
        if (body != null) NoteHull(ship, view.GetZDO(), body, Remember(view.GetZDO()));
        // A player at the wheel keeps the game's own sail and rudder values.
        if (ship.m_shipControlls is { } veto && veto.HaveValidUser()) return;
        // Only a ship with a Memory and a Sailing state shows the helm's look; any other state
        // shows a stopped sail and a centred rudder.
        var sailing = Memories.TryGetValue(view.GetZDO().m_uid, out var asHelm)
                   && HelmOrders.StateOf(view.GetZDO()) == HelmState.Sailing;
        // Zero throttle when she has no order to act on.
        ship.m_speed = sailing ? (Ship.Speed)asHelm.LookSail : Ship.Speed.Stop;
        // LookRudder comes from the yaw the helm asked for, so the rudder on screen follows the
        // helm's turns.
        ship.m_rudderValue = sailing ? asHelm.LookRudder : 0f;
    }

    /// <summary>
    /// Whether her tick should sail her on the chart rather than take the engine's own word:
    /// she has a voyage, and nobody is at her wheel.
    /// </summary>
    internal static bool Drives(Ship ship)
    {
        // Only the owner may drive her, and only while nobody is at the wheel and her ZDO has a
        // voyage.
        var view = ship != null ? ship.m_nview : null;
        if (view == null || !view.IsValid() || !view.IsOwner()) return false;
        if (ship.m_shipControlls is { } controlls && controlls.HaveValidUser()) return false;
        return Voyages.On(view.GetZDO());
    }

    /// <summary>
    /// Turns a speed and a yaw rate into the sail setting and rudder shown on the ship.
    /// </summary>
    private static void Look(Memory mem, float speed, float yaw)
    {
        // Falls back to a cruise of 6 when there is no order or its cruise is not positive.
        var cruise = mem.Order is { Cruise: > 0f } order ? order.Cruise : 6f;
        mem.LookSail = HelmLook.Sail(speed, cruise);
        // Passes whether she is moving astern, so the rudder can be shown for backing.
        mem.LookRudder = HelmLook.Rudder(yaw, 0.35f, speed < 0);
    }

    /// <summary>
    /// Hands the ship to the game of another player aboard when <see cref="ShipRules.Hand"/>
    /// says so.
    /// </summary>
    private static void GiveToPlayerAboard(Ship ship, ZDO zdo)
    {
        // Finds the first player aboard whose ZDO is owned by another session; players with no
        // owner or owned here are skipped.
        var me = Player.m_localPlayer;
        var aboard = me != null && ship.IsPlayerInBoat(me);
        var rider = 0L;
        foreach (var p in ship.m_players)
        {
            var pv = p != null ? p.GetComponent<ZNetView>() : null;
            var owner = pv != null && pv.IsValid() ? pv.GetZDO().GetOwner() : 0L;
            if (owner == 0 || owner == ZDOMan.GetSessionID()) continue;
            rider = owner;
            break;
        }
        // ShipRules.Hand gets the fixed flags together with server, aboard, rider and voyage facts
        // and decides who should hold her.
        var isServer = ZNet.instance != null && ZNet.instance.IsServer();
        var hand = ShipRules.Hand(
            true,
            isServer,
            aboard,
            rider != 0,
            true,
            Voyages.On(zdo));
        // Acts only when the answer is to hand her to a rider and a rider was found.
        if (hand != ShipHand.ToRider || rider == 0) return;
        Ownership.HandShip(zdo, rider);
        Log.Info($"[sail-diag] {zdo.m_uid.ID} handed to the game of the player aboard " +
                 $"({rider}){(Voyages.On(zdo) ? ", her voyage with her" : "")}");
    }

    /// <summary>
    /// Sails her on a dedicated server, where nobody simulates her physics: the body is held
    /// kinematic and moved point to point at her float height.
    /// </summary>
    private static void Ghost(Ship ship, Rigidbody body, Memory mem, ZDO zdo, HelmState state)
    {
        // Ghost moves her by fixedDeltaTime steps because it is called from the fixed tick through
        // Step.
        var dt = Time.fixedDeltaTime;
        var water = WorldChart.Water;
        // The float height is measured once per Memory, on the first ghost tick, and kept while
        // ghosting.
        if (float.IsNaN(mem.FloatHeight)) mem.FloatHeight = FloatHeightOf(ship);
        if (!mem.Ghosting)
        {
            mem.Ghosting = true;
            Log.Info($"[sail-diag] {zdo.m_uid.ID} sailed on the chart by the server - nobody aboard to sail her with; " +
                     $"float height {mem.FloatHeight:0.00} (she lies {body.position.y - WorldChart.Water:0.00} from the water line now)");
        }
        // Held kinematic with collisions off, so nothing pushes her; Float or Step gives the body
        // back once she stops ghosting or sailing.
        HoldStill(body, true);
        body.detectCollisions = false;
        float speed = 0f;
        var rotation = body.rotation;
        // She only moves while Sailing with points left; otherwise speed stays 0 and she is held
        // at the water line.
        if (state == HelmState.Sailing && mem.Index < mem.Order.Points.Count)
        {
            // Only the horizontal offset counts, so her height never decides whether a point is
            // reached.
            var to = mem.Order.Points[mem.Index] - body.position; to.y = 0;
            var last = mem.Index == mem.Order.Points.Count - 1;
            // The last point must be reached within 2 m and the others within 8 m; reaching one
            // only advances Index, and she moves again from the next tick.
            if (to.magnitude < (last ? 2f : 8f))
            {
                mem.Index++;
                // Reaching a berth snaps her to the berth heading at once.
                if (last && mem.Order.Berth)
                    rotation = Quaternion.Euler(0f, mem.Order.BerthHeading, 0f);
            }
            else
            {
                // Careful legs cap her at 1.2, others at cruise; on the last leg she also slows
                // with distance, at least 0.5. Example: 10 m out gives 2.5, so a careful leg sails
                // at 1.2; 1 m out gives 0.5.
                speed = Mathf.Min(mem.Index <= mem.Order.CarefulUntil
                                  || (mem.Order.CarefulFrom >= 0 && mem.Index >= mem.Order.CarefulFrom)
                                      ? 1.2f : mem.Order.Cruise,
                                  // The last point is the berth's: coming in glides to a halt.
                                  last
                                      ? Mathf.Max(0.5f, to.magnitude / 4f)
                                      : float.MaxValue);
                // Her heading turns toward the point by a fixed number of degrees per second,
                // scaled by dt.
                rotation = Quaternion.RotateTowards(body.rotation,
                    Quaternion.LookRotation(to.normalized, Vector3.up), 20.053522f * dt);
            }
        }
        // Running out of points turns a Sailing state into Arrived.
        if (mem.Index >= mem.Order.Points.Count && state == HelmState.Sailing) state = HelmState.Arrived;
        mem.Commanded = speed;
        // Moves along her own flat heading, not straight at the point, so she sails the curve her
        // turning rate allows.
        var heading = (rotation * Vector3.forward); heading.y = 0;
        var at = body.position + heading.normalized * speed * dt;
        // Pinned at water plus float height, so she never bobs or sinks while ghosted.
        at.y = water + mem.FloatHeight;
        // If the new place overlaps something solid she stays put; on her last point that counts
        // as arriving, so she does not press on it forever.
        if (speed > 0f && IntoSolid(ship, at, rotation))
        {
            at = body.position; speed = 0f;
            if (mem.Index == mem.Order.Points.Count - 1) mem.Index = mem.Order.Points.Count;
        }
        // Yaw rate in radians per second for the rudder look. Example: 0.4 degrees in a 0.02 s
        // tick is 20 degrees per second, about 0.35 rad/s.
        var yawDeg = Mathf.DeltaAngle(body.rotation.eulerAngles.y, rotation.eulerAngles.y);
        var yawRate = dt > 0 ? yawDeg * Mathf.Deg2Rad / dt : 0f;
        Look(mem, speed, yawRate);
        body.MovePosition(at);
        // Only the yaw is kept, so any pitch or roll she had is dropped.
        body.MoveRotation(Quaternion.Euler(0f, rotation.eulerAngles.y, 0f));
        // Notes progress once a second, and at once when the state changes, so Arrived reaches her
        // ZDO without waiting.
        if (Time.time >= mem.NextNote || state != HelmOrders.StateOf(zdo))
        {
            mem.NextNote = Time.time + 1f;
            HelmOrders.Note(zdo, mem.Index, speed, state);
        }
    }

    /// <summary>
    /// Whether her float collider, placed at <paramref name="at"/>, overlaps anything solid
    /// that is not ground, her own pieces or a character.
    /// </summary>
    private static bool IntoSolid(Ship ship, Vector3 at, Quaternion facing)
    {
        // Without a float collider there is no shape to test, so nothing counts as solid.
        if (ship.m_floatCollider == null) return false;
        // Half extents in world scale, as OverlapBox takes them.
        var box = Vector3.Scale(ship.m_floatCollider.size,
            ship.m_floatCollider.transform.lossyScale) * 0.5f;
        // The collider's local centre is turned by her facing so the box sits where her hull would
        // be.
        var center = at + facing * ship.m_floatCollider.center;
        // The box is turned by yaw only, so her heel does not tilt the test.
        var n = Physics.OverlapBoxNonAlloc(center, box, Touching,
            Quaternion.Euler(0f, facing.eulerAngles.y, 0f),
            Mask, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < n; i++)
        {
            var hit = Touching[i];
            // Her own pieces, characters and ground never count; ground is left to the chart.
            if (hit == null || hit.GetComponentInParent<Ship>() == ship
                || hit.GetComponentInParent<Character>() != null) continue;
            if (IsGround(hit)) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// How far above the water her origin rides: from her lowest collider, less her draft
    /// (0.6 where nothing is measured yet).
    /// </summary>
    private static float FloatHeightOf(Ship ship)
    {
        // Her height above her lowest enabled solid collider, less her draft. Example: origin at
        // 30.0, lowest collider at 28.8, draft 0.6 gives 0.6 above the water.
        var mine = ship.transform.position.y;
        var lowest = float.MaxValue;
        foreach (var c in ship.GetComponentsInChildren<Collider>())
        {
            if (c == null || c.isTrigger || !c.enabled) continue;
            lowest = Mathf.Min(lowest, c.bounds.min.y);
        }
        // The draft comes from her ZDO when MeasureDraft has stored one.
        var draft = ship.TryGetComponent<ZNetView>(out var v) && v.IsValid()
            ? v.GetZDO().GetFloat(Boats.DraftKey, 0f) : 0f;
        if (draft <= 0f) draft = 0.6f;
        // With no solid collider at all she rides with her origin on the water.
        return lowest < float.MaxValue ? mine - lowest - draft : 0f;
    }

    /// <summary>
    /// Whether the water along <paramref name="heading"/> is deep enough for her keel, from
    /// one to three half-lengths ahead.
    /// </summary>
    private static bool KeelWaterAhead(Vector3 at, Vector3 heading, float halfLength,
        Memory mem, float water)
    {
        // The hull's draft is raised to the measured draft so the depth checks use the deeper of
        // the two.
        var hull = mem.Hull;
        hull.Draft = Mathf.Max(hull.Draft, mem.Draft);
        var forward = new Vector3(heading.x, 0f, heading.z).normalized;
        // Probes every 2 m from one half-length to three. Example: half-length 5 gives probes at
        // 5, 7, 9, 11, 13 and 15 m.
        for (var d = halfLength; d <= halfLength * 3f; d += 2f)
        {
            if (!LocalChart.Deep(at + forward * d, hull, water)) return false;
        }
        return true;
    }

    /// <summary>
    /// Logs every loss of hull health with where she was and how she was doing at the time.
    /// </summary>
    private static void NoteHull(Ship ship, ZDO zdo, Rigidbody body, Memory mem)
    {
        // Ships without WearNTear have no health to watch.
        if (!ship.TryGetComponent<WearNTear>(out var wear)) return;
        var health = wear.GetHealthPercentage();
        // A drop of more than 0.001 is logged as a hit with her speed, heel, depth, kinematic
        // state and whether the server or a guest holds her.
        if (mem.Health >= 0f && health < mem.Health - 0.001f)
        {
            var at = body.position;
            global::Jalnolor.Debug.EventShots.Take("hull-hit");
            Log.Info($"[sail-diag] {zdo.m_uid.ID} hull {mem.Health:P0} -> {health:P0} at ({at.x:0},{at.y:0.0},{at.z:0}) " +
                     $"speed {body.linearVelocity.magnitude:0.0} heel {Vector3.Angle(ship.transform.up, Vector3.up):0} up {ship.transform.up.y:0.00} " +
                     $"water {WorldChart.Water - at.y:0.0} kinematic {body.isKinematic} holder {(ZNet.instance != null && ZNet.instance.IsServer() ? "server" : "guest")}");
        }
        else if (mem.Health < 0f)
        {
            var at = body.position;
            Log.Info($"[sail-diag] {zdo.m_uid.ID} taken in hand at hull {health:P0}, {at.y - WorldChart.Water:0.00} from the water line, speed {body.linearVelocity.magnitude:0.0}");
        }
        mem.Health = health;
    }

    /// <summary>
    /// Gives her body back to the game unless her owner's helm is still sliding or ghosting
    /// her on a sailing order.
    /// </summary>
    private static void Float(Ship ship, ZNetView view)
    {
        // Quick exit for the common case where the helm holds no bodies at all.
        if (HeldStill.Count == 0) return;
        var body = ship.GetComponent<Rigidbody>();
        if (body == null || !HeldStill.Contains(body)) return;

        // The body stays held only while this process owns her and its helm is sliding or ghosting
        // her on a Sailing order; anything else releases it.
        var held = view.IsOwner()
                   && Memories.TryGetValue(view.GetZDO().m_uid, out var mem)
                   && (mem.Kedging || mem.Ghosting)
                   && HelmOrders.StateOf(view.GetZDO()) == HelmState.Sailing;
        if (held) return;
        // Released bodies get collisions back too, since Ghost turned them off.
        body.isKinematic = false;
        body.detectCollisions = true;
        HeldStill.Remove(body);
    }

    /// <summary>
    /// Takes a ship's body out of the engine's hands (kinematic), or gives it back.
    /// Reversed in <see cref="Float"/> once the helm no longer needs her held.
    /// </summary>
    private static void HoldStill(Rigidbody body, bool still)
    {
        // Turning collisions back on only when releasing leaves Ghost's own choice to turn them
        // off.
        body.isKinematic = still;
        if (!still) body.detectCollisions = true;
        if (still) HeldStill.Add(body); else HeldStill.Remove(body);
        // Bodies destroyed while held show as null and are swept out once the set grows past 64.
        if (HeldStill.Count > 64) HeldStill.RemoveWhere(b => b == null);
    }

    /// <summary>
    /// Logs a ship with no voyage that is moving anyway, at most once every ten seconds each.
    /// </summary>
    private static void DiagnoseIdle(Ship ship, ZDO zdo)
    {
        var body = ship.GetComponent<Rigidbody>();
        // Only ships moving at 0.5 m/s or more are worth logging.
        if (body == null || body.linearVelocity.magnitude < 0.5f) return;
        if (LastIdleDiag.TryGetValue(zdo.m_uid, out var last) && Time.time - last < 10f) return;
        // The rate-limit table is emptied outright past 256 ships instead of pruned one by one.
        if (LastIdleDiag.Count > 256) LastIdleDiag.Clear();
        LastIdleDiag[zdo.m_uid] = Time.time;
        var aboard = ship.m_shipControlls is { } c ? c.GetUser() : 0L;
        Log.Info($"[sail-diag] idle ship {zdo.m_uid.ID} moving {body.linearVelocity.magnitude:0.0} m/s at ({body.position.x:0},{body.position.z:0}): " +
                 $"sail {ship.m_speed} rudder {ship.m_rudderValue:0.00} tiller user {aboard} (valid {ship.m_shipControlls != null && ship.m_shipControlls.HaveValidUser()}) " +
                 $"players {ship.m_players.Count} helm orders {HelmOrders.StateOf(zdo)} kinematic {body.isKinematic}");
    }

    /// <summary>
    /// A ship whose voyage is charting or boarding rests: her horizontal velocity and yaw
    /// spin are cleared, her vertical motion is left to the water.
    /// </summary>
    internal static void Hold(Ship ship)
    {
        // Owned ships only; a ship in any other voyage phase is left alone.
        if (ship == null || !ship.TryGetComponent<ZNetView>(out var view) || !view.IsValid() || !view.IsOwner()) return;
        var phase = Voyages.QuickPhase(view.GetZDO());
        if (phase != VoyagePhase.Charting && phase != VoyagePhase.Boarding) return;
        if (ship.m_shipControlls is { } controlls && controlls.HaveValidUser()) return;
        var body = ship.GetComponent<Rigidbody>();
        if (body == null || body.isKinematic) return;
        // Horizontal velocity is cleared but the vertical is kept, so she still rides the water.
        body.linearVelocity = new Vector3(0f, body.linearVelocity.y, 0f);
        var spin = body.angularVelocity;
        // Only the yaw spin is cleared; roll and pitch are left to the water.
        body.angularVelocity = new Vector3(spin.x, 0f, spin.z);
    }

    /// <summary>One tick of sailing on the chart.</summary>
    internal static void Step(Ship ship)
    {
        if (ship == null || !ship.TryGetComponent<ZNetView>(out var view) || !view.IsValid() || !view.IsOwner()) return;
        var zdo = view.GetZDO();
        var state = HelmOrders.StateOf(zdo);
        var aboard = ship.m_shipControlls is { } controlls && controlls.HaveValidUser();
        // Not sailing, or a hand on her wheel: a slide in progress stops here.
        if ((state != HelmState.Sailing || aboard) && Memories.TryGetValue(zdo.m_uid, out var yielded) && yielded.Kedging)
        {
            yielded.Kedging = false;
            var kedged = ship.GetComponent<Rigidbody>();
            if (kedged != null) HoldStill(kedged, false);
            zdo.Set(KedgeToKey, Vector3.zero);
        }
        // Idle orders need nothing, not even a Memory.
        if (state == HelmState.Idle) return;
        // Orders left behind by a finished voyage are wiped from her ZDO and from memory.
        if (!Voyages.On(zdo))
        {
            HelmOrders.Carry(zdo, null);
            Memories.Remove(zdo.m_uid);
            Log.Info($"[sail-diag] {zdo.m_uid.ID} helm orders with no voyage - cleared");
            return;
        }
        var body = ship.GetComponent<Rigidbody>();
        if (body == null) return;
        var mem = Remember(zdo);
        // Nothing to sail without points.
        if (mem.Order == null || mem.Order.Points.Count == 0) return;
        // A player at the wheel: the helm records Yielded once, stops commanding and shows a
        // stopped look.
        if (ship.m_shipControlls is { } wheel && wheel.HaveValidUser())
        {
            if (state != HelmState.Yielded) HelmOrders.Note(zdo, mem.Index, 0f, HelmState.Yielded);
            mem.Commanded = 0f;
            Look(mem, 0f, 0f);
            return;
        }
        // Once the wheel is free a yielded order is sailed again.
        if (state == HelmState.Yielded) state = HelmState.Sailing;
        // A dedicated server does not simulate her physics here, so she is ghosted instead of
        // steered.
        if (ZNet.instance != null && ZNet.instance.IsDedicated())
        {
            Ghost(ship, body, mem, zdo, state);
            return;
        }
        // After ghosting, the body is given back before physics steering starts again.
        if (mem.Ghosting)
        {
            mem.Ghosting = false;
            HoldStill(body, false);
        }
        // The first tick of a slide publishes its target and its start on WorldClock, for Remember
        // on whoever takes her over.
        if (mem.Kedging && !mem.KedgeNoted)
        {
            mem.KedgeNoted = true;
            zdo.Set(KedgeToKey, mem.KedgeTo);
            zdo.Set(KedgeSinceKey, (float)WorldClock.Now);
        }
        // While the slide runs Kedge returns true and nothing else is done; the tick it ends she
        // falls through to normal steering.
        if (mem.Kedging && state == HelmState.Sailing && Kedge(ship, body, mem, zdo)) return;

        var dt = Time.fixedDeltaTime;
        var hullTransform = ship.transform;
        var velocity = body.linearVelocity;
        var forward = hullTransform.forward;
        forward.y = 0f;
        // With her bow pointing almost straight up or down there is no heading to steer by, so the
        // tick is skipped.
        if (forward.sqrMagnitude < 0.01f) return;
        forward.Normalize();
        var water = WorldChart.Water;
        // The draft is measured over her first 150 steered ticks, before the sweeps and chart
        // checks below use it.
        MeasureDraft(ship, mem, water);
        // Half her length from the float collider, or 5 when she has none.
        var halfLength = ship.m_floatCollider != null ? ship.m_floatCollider.size.z * 0.5f : 5f;
        var heel = Vector3.Angle(hullTransform.up, Vector3.up);
        var wantSpeed = 0f;
        var wantYaw = 0f;
        var tight = false;
        // Berthing starts once she is on the berth point of a berthing order and within its radius
        // plus 20 m.
        var berthing = state == HelmState.Sailing && mem.Order.Berth && mem.Index == mem.Order.Points.Count - 1
                       && Utils.DistanceXZ(body.position, mem.Order.Points[mem.Index]) <= mem.Order.BerthRadius + 20f;
        if (berthing)
        {
            var berth = mem.Order.Points[mem.Index];
            var toBerth = berth - body.position;
            toBerth.y = 0f;
            var distance = toBerth.magnitude;
            tight = true;
            // Approach phase while more than 3 m out and not yet turning in; once turning starts
            // she keeps turning.
            if (distance > 3f && mem.TurningIn < 0f)
            {
                var off = Vector3.SignedAngle(forward, toBerth / Mathf.Max(0.01f, distance), Vector3.up);
                wantYaw = HelmRules.Yaw(off, mem.Commanded);
                // Speed eases with distance between 0.3 and 1.2. Example: 4 m out gives 1.0; 10 m
                // out gives 1.2.
                wantSpeed = Mathf.Min(1.2f, Mathf.Max(0.3f, distance / 4f));
                // The sweep ignores pieces, so the berth's own dock is not a block; shallow water
                // under her bow ends the approach there. Sweep runs first and sets shallowBerth
                // before it is read.
                if (Sweep(ship, mem, body.position, forward, HelmRules.SweepReach(mem.Commanded, halfLength * 2f), water, out var shallowBerth, true) & shallowBerth)
                    mem.Index = mem.Order.Points.Count;
            }
            else
            {
                // Turn-in: she stops and swings to the berth heading, and is done within 10
                // degrees or after 10 s of turning.
                if (mem.TurningIn < 0f) mem.TurningIn = Time.time;
                var turn = MooringRules.Turn(hullTransform.eulerAngles.y, mem.Order.BerthHeading);
                wantSpeed = 0f;
                wantYaw = HelmRules.Yaw(turn, 0.5f);
                if (Mathf.Abs(turn) <= 10f || Time.time - mem.TurningIn > 10f) mem.Index = mem.Order.Points.Count;
            }
        }
        else if (state == HelmState.Sailing && mem.Index < mem.Order.Points.Count)
        {
            // Charts the legs ahead every 2 s, but not while sailing a detour that is already
            // planned.
            if (Time.time >= mem.NextLook && mem.Detour.Count == 0)
            {
                mem.NextLook = Time.time + 2f;
                LookAhead(ship, mem, body, water);
            }
            var detouring = mem.Detour.Count > 0;
            // Aims at the first detour point when there is one, otherwise at the next order point.
            var to = (detouring ? mem.Detour[0] : mem.Order.Points[mem.Index]) - body.position;
            to.y = 0f;
            var distance = to.magnitude;
            // Only the order's final point counts as last; a detour point never does.
            var last = !detouring && mem.Index == mem.Order.Points.Count - 1;
            var reached = distance < 8f;
            var limit = mem.Order.Cruise;
            // On ordinary legs she chases a moving point on the path a speed-dependent reach
            // ahead, and the next point counts as reached once it is passed.
            if (!detouring && !last)
            {
                var flat = Flat(mem);
                var (aimX, aimZ, passed) = HelmRules.Pursue(flat, mem.Index, body.position.x, body.position.z,
                    HelmRules.Reach(mem.Commanded, mem.Hull.Length));
                reached = passed;
                to = new Vector3(aimX - body.position.x, 0f, aimZ - body.position.z);
                // The turn at the next point sets a corner speed; legs into the careful part at
                // the end cap it at 1.2.
                var corner = HelmRules.CornerSpeed(HelmRules.TurnAt(flat, mem.Index));
                if (mem.Order.CarefulFrom >= 0 && mem.Index + 1 >= mem.Order.CarefulFrom) corner = Mathf.Min(corner, 1.2f);
                // Braking lowers the allowed speed as the corner comes nearer.
                limit = HelmRules.Braking(corner, distance);
                // If the aim falls on top of her, she aims at the point itself.
                if (to.sqrMagnitude < 0.01f) to = mem.Order.Points[mem.Index] - body.position;
                to.y = 0f;
            }
            if (reached)
            {
                // An order point just moves Index on; a detour point is dropped from the detour.
                if (!detouring) mem.Index++;
                else
                {
                    mem.Detour.RemoveAt(0);
                    if (mem.Detour.Count == 0)
                    {
                        // Rejoining takes the larger index, so ending a detour never sends her
                        // back along the order.
                        mem.Index = Mathf.Max(mem.Index, mem.Rejoin);
                        Log.Info($"[sail-diag] {zdo.m_uid.ID} round it - back on her course at point {mem.Index}");
                    }
                }
            }
            else
            {
                var aim = to.normalized;
                var off = Vector3.SignedAngle(forward, aim, Vector3.up);
                var (cellX, cellZ) = WorldChart.CellOf(body.position);
                // Near land means the chart's land clearance in her cell is less than her required
                // clearance plus 1 m.
                var nearLand = WorldChart.LandClearance(cellX, cellZ) < HullRules.Required(mem.Hull) + 1f;
                // Detours, land nearby, departure legs and the legs from CarefulFrom on are all
                // sailed carefully.
                var careful = detouring || nearLand || mem.Index <= mem.Order.CarefulUntil
                              || (mem.Order.CarefulFrom >= 0 && mem.Index >= mem.Order.CarefulFrom);
                if (mem.BlockedAhead)
                {
                    // A block ahead with no way round slows her by her distance to it.
                    limit = Mathf.Min(limit, LocalPlanRules.AheadSpeed(Utils.DistanceXZ(body.position, mem.BlockedAt), mem.Hull.Length * 0.5f));
                }
                wantSpeed = Mathf.Min(Mathf.Min(mem.Order.Cruise, limit), HelmRules.Wanted(off, careful, last, distance, mem.Order.Cruise));
                // Near land, on a detour, or on a lane leg with tight set she is held to 1 m/s.
                if (nearLand || detouring || (mem.Order.LaneLeg(mem.Index) & tight)) wantSpeed = Mathf.Min(wantSpeed, 1f);
                wantYaw = HelmRules.Yaw(off, mem.Commanded);
                // Sweep reach grows with forward speed; moving astern counts as zero speed.
                var reach = HelmRules.SweepReach(Mathf.Max(0f, Vector3.Dot(velocity, forward)), halfLength * 2f);
                var leaving = mem.Index <= mem.Order.CarefulUntil;
                // Sweeps along her bow and then toward her aim; if the bow sweep hits, shallow is
                // the bow sweep's result.
                var hit = Sweep(ship, mem, body.position, forward, reach, water, out var shallow, false)
                          || Sweep(ship, mem, body.position, aim, reach, water, out shallow, false);
                if (hit) tight = true;
                // HelmRules.Moored may treat a hit near the last point as arrival.
                if (HelmRules.Moored(hit, last, distance))
                {
                    mem.Index = mem.Order.Points.Count;
                }
                else if (hit && (!HelmRules.Blocks(true, shallow, leaving)
                                 || shallow && (mem.Order.LaneLeg(mem.Index) || KeelWaterAhead(body.position, aim, halfLength, mem, water))))
                {
                    wantSpeed = Mathf.Min(wantSpeed, shallow ? 1f : 1.2f);
                }
                else if (hit)
                {
                    // A real block: she slows and tries the fan directions around her aim in
                    // order, steering for the first one whose sweep is clear.
                    wantSpeed = Mathf.Min(wantSpeed, 1.2f);
                    var found = false;
                    for (var i = 0; i < HelmRules.FanCount; i++)
                    {
                        var fan = Quaternion.Euler(0f, HelmRules.FanAngle(i), 0f) * aim;
                        if (Sweep(ship, mem, body.position, fan, reach, water, out _, false)) continue;
                        var fanOff = Vector3.SignedAngle(forward, fan, Vector3.up);
                        wantYaw = HelmRules.Yaw(fanOff, mem.Commanded);
                        wantSpeed = Mathf.Min(wantSpeed, HelmRules.FanSpeed(fanOff));
                        found = true;
                        break;
                    }
                    // With every fan direction blocked she backs off or slides.
                    if (!found) TryBackOff(ship, mem, body, forward, halfLength, water);
                }
            }
        }
        // Running out of points turns Sailing into Arrived.
        if (mem.Index >= mem.Order.Points.Count && state == HelmState.Sailing) state = HelmState.Arrived;
        // Every 3 s she is judged stuck if she made too little way for her commanded speed, or if
        // her centre of mass sits 1.5 m or more above the water.
        if (Time.time - mem.CheckAt >= 3f)
        {
            var aground = body.worldCenterOfMass.y > water + 1.5f;
            var moved = Utils.DistanceXZ(body.position, mem.CheckFrom);
            var stuck = (HelmRules.Stuck(mem.Commanded, moved, Time.time - mem.CheckAt) | aground) && state == HelmState.Sailing;
            var departing = mem.Index <= mem.Order.CarefulUntil;
            // A stuck or aground ship is slid to safe water when StartKedge allows it, otherwise
            // backed off.
            if (stuck && StartKedge(ship, mem, body, departing, false, aground && state == HelmState.Sailing, false))
            {
                Log.Info($"[voyage] {(aground ? "aground" : "stuck leaving")} near ({body.position.x:0},{body.position.z:0}) - sliding her to safe water");
            }
            else if (stuck)
            {
                TryBackOff(ship, mem, body, forward, halfLength, water);
            }
            // Each check opens a fresh window from where she is now.
            mem.CheckFrom = body.position;
            mem.CheckAt = Time.time;
        }
        if (state == HelmState.Sailing && !mem.Kedging)
        {
            var left = mem.Index < mem.Order.Points.Count ? Utils.DistanceXZ(body.position, mem.Order.Points[mem.Index]) : 0f;
            // Progress means a new point index or at least 2 m nearer the current point; either
            // resets the watch.
            if (mem.Index != mem.ProgressIndex || left < mem.ProgressBest - 2f)
            {
                mem.ProgressIndex = mem.Index;
                mem.ProgressBest = left;
                mem.ProgressAt = Time.time;
            }
            else if (HelmRules.Glides(Time.time - mem.ProgressAt) && StartKedge(ship, mem, body, false, true, false, false))
            {
                mem.ProgressAt = Time.time;
                Log.Info($"[voyage] no nearer for 12 s near ({body.position.x:0},{body.position.z:0}) - gliding her through");
            }
        }
        // Too many back-offs near one spot first try a slide out to open water.
        if (state == HelmState.Sailing && HelmRules.GiveUp(BackOffsNear(mem, body.position)) && StartKedge(ship, mem, body, false, true, false, false))
        {
            mem.BackOffs.Clear();
            Log.Info($"[voyage] a helm stuck near ({body.position.x:0},{body.position.z:0}) - sliding her out to open water");
        }
        else if (state == HelmState.Sailing && HelmRules.GiveUp(BackOffsNear(mem, body.position)))
        {
            // If no slide is allowed she gives up as Blocked and records where: the last solid
            // seen, or two half-lengths ahead of her bow.
            state = HelmState.Blocked;
            zdo.Set(BlockedAtKey, mem.HaveSolid ? mem.LastSolid : body.position + forward * halfLength * 2f);
            mem.BackOffs.Clear();
            Log.Info($"[voyage] a helm gave up near ({body.position.x:0},{body.position.z:0}) - asking for a new chart");
        }
        // Backing overrides everything else while BackingUntil lasts: straight astern at 1.2.
        if (Time.time < mem.BackingUntil && state == HelmState.Sailing)
        {
            wantSpeed = -1.2f;
            wantYaw = 0f;
            tight = true;
        }
        // Any state other than Sailing wants her stopped and straight.
        if (state != HelmState.Sailing)
        {
            wantSpeed = 0f;
            wantYaw = 0f;
        }
        // In tight spots the yaw and then the speed are limited for her length, the speed after
        // the yaw because it depends on it.
        if (tight)
        {
            wantYaw = HelmRules.SafeYaw(wantYaw, halfLength);
            wantSpeed = HelmRules.SafeSpeed(wantSpeed, wantYaw, halfLength);
        }
        mem.Commanded = HelmRules.Accelerate(mem.Commanded, wantSpeed, dt);
        // Once stopped outside Sailing, small leftovers are cut to zero so she comes to rest.
        if (state != HelmState.Sailing && Mathf.Abs(mem.Commanded) < 0.05f) mem.Commanded = 0f;
        var along = Vector3.Dot(velocity, forward);
        var sideways = velocity - forward * along;
        sideways.y = 0f;
        // Forward speed is set outright, sideways drift is halved every tick, and vertical motion
        // is left to the water.
        body.linearVelocity = forward * mem.Commanded + sideways * 0.5f + Vector3.up * velocity.y;
        var spin = body.angularVelocity;
        // Roll and pitch spin are scaled down by heel, and the yaw spin is set to the wanted turn.
        var rollKept = HelmRules.RollKept(heel);
        spin.x *= rollKept;
        spin.z *= rollKept;
        spin.y = wantYaw;
        body.angularVelocity = spin;
        Look(mem, mem.Commanded, wantYaw);
        // Once a second she notes progress and reports solids; between those notes a state change
        // is written at once.
        if (Time.time >= mem.NextNote)
        {
            mem.NextNote = Time.time + 1f;
            HelmOrders.Note(zdo, mem.Index, mem.Commanded, state);
            ReportSolids(zdo, mem);
        }
        else if (state != HelmOrders.StateOf(zdo))
        {
            HelmOrders.Note(zdo, mem.Index, mem.Commanded, state);
        }
    }

    /// <summary>
    /// Reads the chart along her coming legs (up to 150 m) and, where something blocks them,
    /// plans a detour to open water near a later point, or marks the block ahead.
    /// </summary>
    private static void LookAhead(Ship ship, Memory mem, Rigidbody body, float water)
    {
        // No chart reading during a slide; the slide has its own target.
        if (mem.Kedging) return;
        var hull = mem.Hull;
        hull.Draft = Mathf.Max(hull.Draft, mem.Draft);
        var points = mem.Order.Points;
        // The berth point and everything from CarefulFrom on are left out, since those parts are
        // sailed slowly and swept.
        var lastChecked = points.Count - 1;
        if (mem.Order.Berth) lastChecked--;
        if (mem.Order.CarefulFrom >= 0) lastChecked = Mathf.Min(lastChecked, mem.Order.CarefulFrom - 1);
        var from = body.position;
        var looked = 0f;
        // The block flag is cleared each look and set again only if a block is still there.
        mem.BlockedAhead = false;
        // Walks her legs from where she is until 150 m of course has been looked at.
        for (var i = mem.Index; i <= lastChecked && looked < 150f; i++)
        {
            // Lane legs are not checked against the chart.
            if (mem.Order.LaneLeg(i))
            {
                looked += Utils.DistanceXZ(from, points[i]);
                from = points[i];
                continue;
            }
            if (!LocalChart.Blocked(ship, from, points[i], hull, water, out var at, out var solid))
            {
                looked += Utils.DistanceXZ(from, points[i]);
                from = points[i];
                continue;
            }
            // Solids found here are kept for reporting, up to 16 at a time.
            if (solid && mem.Solids.Count < 16)
            {
                mem.Solids.Add(at);
                mem.LastSolid = at;
                mem.HaveSolid = true;
            }
            // Tries rejoin points from the blocked leg on, within 130 m of her, with open water
            // near them and a clear leg onward; at most four get a detour attempted.
            var tried = 0;
            for (var rejoin = i; rejoin <= lastChecked && tried < 4; rejoin++)
            {
                if (Utils.DistanceXZ(body.position, points[rejoin]) > 130f) break;
                if (!LocalChart.OpenNear(ship, points[rejoin], hull, water, out var open)) continue;
                if (rejoin < lastChecked && LocalChart.Blocked(ship, open, points[rejoin + 1], hull, water, out _, out _)) continue;
                tried++;
                if (!LocalChart.Detour(ship, body.position, open, hull, water, out var detour)) continue;
                mem.Detour.Clear();
                // The detour's first point is skipped, as it starts from her own position.
                for (var p = 1; p < detour.Count; p++) mem.Detour.Add(detour[p]);
                mem.Rejoin = rejoin;
                Log.Info($"[sail-diag] {(solid ? "something solid" : "shallows")} at ({at.x:0},{at.z:0}) on her course - going round, {mem.Detour.Count} points, back on at point {rejoin}");
                return;
            }
            // No way round: she marks the block so Step slows for it and leaves the rest to the
            // sweep.
            mem.BlockedAhead = true;
            mem.BlockedAt = at;
            global::Jalnolor.Debug.EventShots.Take(solid ? "solid-ahead" : "shallows-ahead");
            var depth = LocalChart.Ground(at, out var ground) ? $"{water - ground:0.00} m of water" : "ground not loaded";
            var cell = WorldChart.CellOf(at);
            Log.Info($"[sail-diag] {(solid ? "something solid" : "shallows")} at ({at.x:0},{at.z:0}) on her course ({depth}, chart {WorldChart.Depth(cell.Item1, cell.Item2):0.0} m), " +
                     $"and no way round in reach ({tried} tried) - slowing for it, left to the sweep");
            return;
        }
    }

    /// <summary>
    /// Backs her off, or slides her free when the water astern is blocked too.
    /// </summary>
    private static void TryBackOff(Ship ship, Memory mem, Rigidbody body, Vector3 forward, float halfLength, float water)
    {
        // No new back-off while one is still running.
        if (Time.time < mem.BackingUntil) return;
        // If her stern is blocked within two half-lengths and a slide is allowed, she slides
        // instead of backing.
        if (Sweep(ship, mem, body.position, -forward, halfLength * 2f, water, out var shallow, false)
            && StartKedge(ship, mem, body, false, false, false, true))
        {
            Log.Info($"[voyage] boxed in near ({body.position.x:0},{body.position.z:0}) - {(shallow ? "shallows" : "something solid")} astern too; sliding her to safe water");
        }
        else BackOff(mem, body.position);
    }

    /// <summary>
    /// Picks safe water to slide her to - further along her course, toward her next point,
    /// or the nearest safe cell - and starts the slide when <see cref="HelmRules.Kedges"/>
    /// allows it.
    /// </summary>
    private static bool StartKedge(Ship ship, Memory mem, Rigidbody body, bool departing, bool givingUp, bool beached, bool sternBlocked)
    {
        // Hull draft is raised to the measured draft for the safe-water checks.
        var hull = mem.Hull;
        hull.Draft = Mathf.Max(mem.Draft, hull.Draft);
        var water = WorldChart.Water;
        // Slides shorter than this are not worth starting. Example: a 20 m hull needs at least 12
        // m.
        var least = Mathf.Max(6f, hull.Length * 0.6f);

        // Safe water: a cell the sea chart does not rule out, far enough from her, deep at the
        // centre and at half her beam to each side, free of solids, and reachable on a clear line
        // from a start up to 3 m out.
        bool SafeWater(int x, int z)
        {
            if (SeaChart.Cost(WorldChart.Depth(x, z), WorldChart.Shallowest(x, z), WorldChart.LandClearance(x, z),
                    WorldChart.ObstacleEdge(x, z), hull) < 0f) return false;
            var centre = WorldChart.CentreOf(x, z);
            if (Utils.DistanceXZ(centre, body.position) < least) return false;
            var acrossX = new Vector3(hull.HalfBeam, 0f, 0f);
            var acrossZ = new Vector3(0f, 0f, hull.HalfBeam);
            if (!(LocalChart.Deep(centre, hull, water)
                  && LocalChart.DeepSide(centre + acrossX, water) && LocalChart.DeepSide(centre - acrossX, water)
                  && LocalChart.DeepSide(centre + acrossZ, water) && LocalChart.DeepSide(centre - acrossZ, water))
                || LocalChart.Solid(ship, centre, centre - body.position, hull, water) != null) return false;
            var way = centre - body.position;
            way.y = 0f;
            return !LocalChart.Blocked(ship, body.position + way.normalized * Mathf.Min(3f, way.magnitude * 0.5f),
                centre, hull, water, out _, out _);
        }

        var to = body.position;
        var found = false;
        var flat = Flat(mem);
        while (mem.Index < flat.Count - 1 && HelmRules.Pursue(flat, mem.Index, body.position.x, body.position.z, 1f).Item3) mem.Index++;
        // A candidate glide point 25 m ahead along her course.
        var ahead = HelmRules.Pursue(flat, Mathf.Min(mem.Index, flat.Count - 1), body.position.x, body.position.z, 25f);
        var glideTo = new Vector3(ahead.Item1, body.position.y, ahead.Item2);
        var fromHere = 0f;
        var fromThere = 0f;
        // Sums the course still to sail from her position and from the glide point, to see how
        // much the glide saves.
        for (var i = mem.Index; i < flat.Count; i++)
        {
            (float x, float z) previous = i == mem.Index ? (body.position.x, body.position.z) : flat[i - 1];
            fromHere += Mathf.Sqrt((flat[i].x - previous.x) * (flat[i].x - previous.x) + (flat[i].z - previous.z) * (flat[i].z - previous.z));
            (float x, float z) previousAhead = i == mem.Index ? (ahead.Item1, ahead.Item2) : flat[i - 1];
            fromThere += Mathf.Sqrt((flat[i].x - previousAhead.x) * (flat[i].x - previousAhead.x) + (flat[i].z - previousAhead.z) * (flat[i].z - previousAhead.z));
        }
        // The glide is taken only if it moves her at least the least distance and saves at least
        // half of it. Example: least 12 needs a 12 m move and 6 m less course.
        if (Utils.DistanceXZ(glideTo, body.position) >= least && fromThere < fromHere - least * 0.5f)
        {
            to = glideTo;
            found = true;
            global::Jalnolor.Debug.EventShots.Take("glide");
            Log.Info($"[sail-diag] gliding along her course from ({body.position.x:0},{body.position.z:0}) to ({to.x:0},{to.z:0}), {Utils.DistanceXZ(to, body.position):0} m");
        }
        // Aims at least at the end of the departure legs, clamped to the last point. Example:
        // Index 1, CarefulUntil 3, ten points gives point 3; Index 5 gives point 5.
        var aimIndex = Mathf.Min(Mathf.Max(mem.Index, Mathf.Min(mem.Order.CarefulUntil, mem.Order.Points.Count - 1)), mem.Order.Points.Count - 1);
        var toward = mem.Order.Points[aimIndex] - body.position;
        toward.y = 0f;
        if (!found && toward.magnitude >= 1f)
        {
            // Tries a spot up to 40 m toward that point, accepted only if its cell is safe water.
            to = body.position + toward.normalized * Mathf.Min(toward.magnitude, 40f);
            var (towardX, towardZ) = WorldChart.CellOf(to);
            found = SafeWater(towardX, towardZ);
        }
        if (!found)
        {
            var (hereX, hereZ) = WorldChart.CellOf(body.position);
            // Failing that, the nearest safe cell that SeaChart.Nearest finds within a search of
            // 20.
            if (SeaChart.Nearest(hereX, hereZ, SafeWater, 20, out var nearX, out var nearZ))
            {
                to = WorldChart.CentreOf(nearX, nearZ);
                found = true;
            }
        }
        // HelmRules.Kedges has the last word, even when a target was found.
        if (!HelmRules.Kedges(departing, true, givingUp, found, beached, sternBlocked)) return false;
        mem.Kedging = true;
        // The target keeps her current height; the slide never changes it.
        mem.KedgeTo = new Vector3(to.x, body.position.y, to.z);
        mem.KedgeY = body.position.y;
        mem.KedgeSince = Time.time;
        mem.Commanded = 0f;
        mem.KedgeNoted = false;
        Log.Info($"[sail-diag] sliding from ({body.position.x:0},{body.position.z:0}) to ({to.x:0},{to.z:0}), {Utils.DistanceXZ(body.position, to):0} m");
        return true;
    }

    /// <summary>
    /// Slides her, held kinematic, toward <see cref="Memory.KedgeTo"/>; gives her body back
    /// once she is there or after two minutes. True while she is still sliding.
    /// </summary>
    private static bool Kedge(Ship ship, Rigidbody body, Memory mem, ZDO zdo)
    {
        // The sail and rudder are shown stopped during a slide.
        Look(mem, 0f, 0f);
        var to = mem.KedgeTo - body.position;
        to.y = 0f;
        var distance = to.magnitude;
        // Ends within 1.5 m of the target, or after 120 s wherever she is.
        if (distance < 1.5f || Time.time - mem.KedgeSince > 120f)
        {
            HoldStill(body, false);
            zdo.Set(KedgeToKey, Vector3.zero);
            body.linearVelocity = Vector3.zero;
            mem.Kedging = false;
            var flat = Flat(mem);
            while (mem.Index < flat.Count - 1 && HelmRules.Pursue(flat, mem.Index, body.position.x, body.position.z, 1f).Item3) mem.Index++;
            // Back-offs and the stuck window are reset so she is not judged stuck the moment she
            // sails on.
            mem.BackOffs.Clear();
            mem.CheckFrom = body.position;
            mem.CheckAt = Time.time;
            Log.Info($"[voyage] slid out to ({body.position.x:0},{body.position.z:0}) - sailing on");
            return false;
        }
        // Held kinematic again each tick, in case something released her.
        HoldStill(body, true);
        var dt = Time.fixedDeltaTime;
        var heading = to / distance;
        // Slides at 1.2 m/s. Example: a 0.02 s tick moves her 0.024 m.
        var at = body.position + heading * Mathf.Min(distance, 1.2f * dt);
        at.y = mem.KedgeY;
        body.MovePosition(at);
        // Turns toward the target at 15 degrees per second.
        body.MoveRotation(Quaternion.RotateTowards(body.rotation, Quaternion.LookRotation(heading, Vector3.up), 15f * dt));
        if (Time.time >= mem.NextNote)
        {
            mem.NextNote = Time.time + 1f;
            // Her book shows her sailing at 1.2 while she slides.
            HelmOrders.Note(zdo, mem.Index, 1.2f, HelmState.Sailing);
        }
        return true;
    }

    /// <summary>Her order's points as x,z pairs, cached per order.</summary>
    private static List<(float x, float z)> Flat(Memory mem)
    {
        // Reused for as long as the order object is the same one.
        if (mem.Flat != null && ReferenceEquals(mem.FlatOf, mem.Order)) return mem.Flat;
        mem.Flat = new List<(float x, float z)>(mem.Order.Points.Count);
        foreach (var point in mem.Order.Points) mem.Flat.Add((point.x, point.z));
        mem.FlatOf = mem.Order;
        return mem.Flat;
    }

    /// <summary>
    /// The helm's memory of a ship, made from her book the first time (a slide in progress
    /// included) and brought up to date with her current orders.
    /// </summary>
    private static Memory Remember(ZDO zdo)
    {
        if (!Memories.TryGetValue(zdo.m_uid, out var mem))
        {
            // Stale entries are pruned once more than 64 ships are remembered.
            if (Memories.Count > 64) Prune();
            mem = new Memory
            {
                Index = HelmOrders.IndexOf(zdo),
                Commanded = HelmOrders.SpeedOf(zdo),
                CheckAt = Time.time,
                Hull = Boats.HullOf(zdo)
            };
            Memories[zdo.m_uid] = mem;
            // A zero vector means no slide is written.
            var kedgeTo = zdo.GetVec3(KedgeToKey, Vector3.zero);
            if (kedgeTo != Vector3.zero)
            {
                // Elapsed slide time on WorldClock; a missing start reads as now, giving 0.
                var since = (float)(WorldClock.Now - zdo.GetFloat(KedgeSinceKey, (float)WorldClock.Now));
                mem.Kedging = true;
                mem.KedgeTo = kedgeTo;
                mem.KedgeY = zdo.GetPosition().y;
                // The start is rebuilt on local Time.time, so the 120 s limit counts from the real
                // start. Example: 30 s already slid leaves 90 s.
                mem.KedgeSince = Time.time - Mathf.Max(0f, since);
                Log.Info($"[sail-diag] {zdo.m_uid.ID} taken over mid-slide - sliding on to ({kedgeTo.x:0},{kedgeTo.z:0})");
            }
        }
        // After more than 2 s unseen, on the same revision, she catches up to the index on her
        // book if it is ahead, dropping any detour.
        if (Time.time - mem.Seen > 2f && HelmOrders.RevisionOf(zdo) == mem.Revision)
        {
            var index = HelmOrders.IndexOf(zdo);
            if (index > mem.Index)
            {
                mem.Index = index;
                mem.Detour.Clear();
                mem.Rejoin = -1;
            }
        }
        mem.Seen = Time.time;
        var revision = HelmOrders.RevisionOf(zdo);
        // A new revision reloads the order; only a change after the first read resets index,
        // detour, slide, turn-in and back-offs.
        if (revision != mem.Revision)
        {
            var changed = mem.Revision >= 0;
            mem.Revision = revision;
            mem.Order = HelmOrders.Read(zdo);
            // Raiders get their progress watch reset on every new order.
            if (Raiders.Is(zdo))
            {
                mem.ProgressBest = float.MaxValue;
                mem.ProgressAt = Time.time;
            }
            if (changed)
            {
                mem.Detour.Clear();
                mem.Kedging = false;
                mem.Index = 0;
                mem.TurningIn = -1f;
                mem.BackOffs.Clear();
                mem.BackingUntil = 0f;
            }
        }
        return mem;
    }

    private static void Prune()
    {
        var stale = new List<ZDOID>();
        foreach (var pair in Memories)
        {
            // Entries unseen for two minutes are dropped.
            if (Time.time - pair.Value.Seen > 120f) stale.Add(pair.Key);
        }
        foreach (var id in stale) Memories.Remove(id);
    }

    /// <summary>
    /// Measures how deep her lowest collider sits for her first 150 ticks, and writes the
    /// result to her book once.
    /// </summary>
    private static void MeasureDraft(Ship ship, Memory mem, float water)
    {
        // Measuring stops after 150 ticks.
        if (mem.DraftSteps > 150) return;
        mem.DraftSteps++;
        var lowest = float.MaxValue;
        foreach (var c in ship.GetComponentsInChildren<Collider>())
        {
            if (c == null || c.isTrigger || !c.enabled) continue;
            lowest = Mathf.Min(lowest, c.bounds.min.y);
        }
        // Draft is the water line less her lowest collider, capped at 2 and never lowered.
        // Example: water 30, lowest 29.1 gives 0.9.
        if (lowest < float.MaxValue) mem.Draft = Mathf.Max(mem.Draft, Mathf.Min(2f, water - lowest));
        // Written to her book only on the 150th tick, only if a draft was found and this process
        // owns her.
        if (mem.DraftSteps == 150 && mem.Draft > 0f && ship.TryGetComponent<ZNetView>(out var view) && view.IsOwner())
        {
            view.GetZDO().Set(Boats.DraftKey, mem.Draft);
        }
    }

    private static void BackOff(Memory mem, Vector3 at)
    {
        // Backing lasts 4 s, and a new back-off cannot start until it ends.
        if (Time.time < mem.BackingUntil) return;
        mem.BackingUntil = Time.time + 4f;
        // Each back-off is recorded for BackOffsNear's give-up count.
        mem.BackOffs.Add((at, Time.time));
        Log.Info($"[sail-diag] helm backs off at ({at.x:0},{at.z:0}), point {mem.Index}/{mem.Order?.Points.Count ?? 0}, " +
                 $"{BackOffsNear(mem, at)} near here{(mem.HaveSolid ? $", solid last seen at ({mem.LastSolid.x:0},{mem.LastSolid.z:0})" : "")}");
    }

    /// <summary>How many times in the last two minutes she backed off within 30 m of here.</summary>
    private static int BackOffsNear(Memory mem, Vector3 at)
    {
        // Old back-offs are dropped here, so the count covers the last two minutes.
        mem.BackOffs.RemoveAll(b => Time.time - b.time > 120f);
        var near = 0;
        foreach (var backOff in mem.BackOffs)
        {
            if (Utils.DistanceXZ(backOff.at, at) < 30f) near++;
        }
        return near;
    }

    /// <summary>
    /// Sweeps her shape along <paramref name="heading"/>: true for anything solid in the way,
    /// or ground too shallow for her keel (then <paramref name="shallow"/> is set).
    /// </summary>
    private static bool Sweep(Ship ship, Memory mem, Vector3 from, Vector3 heading, float reach, float water, out bool shallow, bool berthing = false)
    {
        // shallow is cleared first, so it is only true when ground was the reason.
        shallow = false;
        var half = ship.m_floatCollider != null ? ship.m_floatCollider.size * 0.5f : new Vector3(2f, 0.5f, 5f);
        // Keel line from the measured draft, or from 0.6 when none is measured.
        var keel = SeaDepth.KeelLine(mem.Draft > 0f ? mem.Draft : 0.6f);
        var above = 1.5f;
        var centre = new Vector3(from.x, water + (above - keel) * 0.5f, from.z);
        // Her beam wide, half a metre deep along the heading, cast her reach plus half her length.
        var n = Physics.BoxCastNonAlloc(centre, new Vector3(half.x, (above + keel) * 0.5f, 0.5f), heading, Hits,
            Quaternion.LookRotation(heading), reach + half.z, Mask, QueryTriggerInteraction.Ignore);
        var solid = false;
        var ground = false;
        for (var i = 0; i < n; i++)
        {
            var hit = Hits[i].collider;
            if (hit == null || hit.GetComponentInParent<Ship>() == ship) continue;
            // Characters on rigidbodies never block her.
            if (hit.attachedRigidbody != null && hit.attachedRigidbody.GetComponent<Character>() != null) continue;
            // A hit already overlapping at the start reports a zero point, so the collider's
            // centre stands in.
            var point = Hits[i].point == Vector3.zero ? hit.bounds.center : Hits[i].point;
            if (IsGround(hit))
            {
                var off = point - from;
                off.y = 0f;
                // Sideways distance of the hit from her course line; under her middle quarter-beam
                // the keel line counts, further out the side-floating rule.
                var aside = Vector3.Cross(heading.normalized, off).magnitude;
                var depth = water - point.y;
                if (aside <= half.x * 0.5f ? depth < keel : !LocalPlanRules.SideFloats(depth)) ground = true;
            }
            else
            {
                // While berthing, pieces such as a dock do not block her.
                if (berthing && hit.GetComponentInParent<Piece>() != null) continue;
                solid = true;
                // Other ships block her but are not recorded as solids.
                if (hit.GetComponentInParent<Ship>() != null) continue;
                mem.LastSolid = point;
                mem.HaveSolid = true;
                if (mem.Solids.Count < 16) mem.Solids.Add(point);
            }
        }
        // A solid ends the sweep with shallow left false.
        if (solid) return true;
        // Two down probes, just past her bow and at full reach, catch ground the box missed.
        foreach (var distance in new[] { half.z + 2f, half.z + reach })
        {
            var probe = new Vector3(from.x, water + 5f, from.z) + heading * distance;
            if (!Physics.Raycast(probe, Vector3.down, out var down, 12f, Mask, QueryTriggerInteraction.Ignore)) continue;
            if (down.collider.GetComponentInParent<Ship>() == ship) continue;
            // Ground above her keel line under either probe counts as shallow.
            if (down.point.y > water - keel) ground = true;
        }
        shallow = ground;
        return ground;
    }

    private static bool IsGround(Collider hit) =>
        hit is TerrainCollider || hit.GetComponentInParent<Heightmap>() != null;

    /// <summary>
    /// Adds the solids she has seen to the list on her book (at most 32, none within 4 m of another).
    /// </summary>
    private static void ReportSolids(ZDO zdo, Memory mem)
    {
        if (mem.Solids.Count == 0) return;
        // A missing array reads as empty.
        var stored = new ZPackage(zdo.GetByteArray(ReportedKey, null) ?? new byte[0]);
        var points = new List<Vector3>();
        if (stored.Size() > 0)
        {
            var count = stored.ReadInt();
            // At most 32 stored points are read back.
            for (var i = 0; i < count && points.Count < 32; i++) points.Add(stored.ReadVector3());
        }
        foreach (var point in mem.Solids)
        {
            if (points.Count >= 32) break;
            // A new point is added only if none already stored lies within 4 m (16 squared).
            if (!points.Exists(seen => (seen - point).sqrMagnitude < 16f)) points.Add(point);
        }
        // The local list is emptied even when points were skipped for the cap.
        mem.Solids.Clear();
        var package = new ZPackage();
        package.Write(points.Count);
        foreach (var reported in points) package.Write(reported);
        zdo.Set(ReportedKey, package.GetArray());
    }

    /// <summary>
    /// The solids reported on a ship's book; cleared there when this side owns her.
    /// </summary>
    internal static List<Vector3> TakeReported(ZDO zdo)
    {
        var points = new List<Vector3>();
        var bytes = zdo?.GetByteArray(ReportedKey, null);
        if (bytes == null || bytes.Length == 0) return points;
        var package = new ZPackage(bytes);
        var count = package.ReadInt();
        for (var i = 0; i < count; i++) points.Add(package.ReadVector3());
        // Only the owner empties the list on her book; other readers leave it.
        if (zdo.IsOwner()) zdo.Set(ReportedKey, new byte[0]);
        return points;
    }
}

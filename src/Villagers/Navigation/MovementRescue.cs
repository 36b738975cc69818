using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Party;
using UnityEngine;

namespace Jalnolor.Villagers.Navigation
{
    /// <summary>
    /// What a villager does with its own feet when the way ahead is shut or
    /// steps up out of reach: it opens doors in its way, closes them behind it,
    /// and hops lips or steps off ledges toward its target.
    /// </summary>
    internal sealed class MovementRescue
    {
        private readonly MonsterAI _ai;
        private float _lastJump;
        private float _nextLook;
        private readonly Dictionary<ZNetView, float> _opened = new Dictionary<ZNetView, float>();
        private readonly Dictionary<ZNetView, float> _tried = new Dictionary<ZNetView, float>();
        private readonly List<ZNetView> _closing = new List<ZNetView>();
        /// <summary>
        /// Shared by every instance: the door probe fills it and reads it right away.
        /// </summary>
        private static readonly List<Collider> Hits = new List<Collider>();

        /// <summary>It jumped within the last <paramref name="seconds"/>: carrying
        /// it across the gap beside its way now could undo the very step; the
        /// position is not asked.</summary>
        internal bool JumpedWithin(float seconds) => Time.time - _lastJump < seconds;

        // Simulate reads this around whatever it did itself; it has to be
        // yesterday's news by the next one, since Sweep also runs between
        // those calls and does not count any of them.
        internal bool JustHopped { get; private set; }

        internal MovementRescue(MonsterAI ai) => _ai = ai;

        private const float PathGoalSlack = 2f; // how far past the end a goal still heads for the end

        internal bool Tick(Vector3 target, float stalledSeconds, int hopsHere = 0, Vector3? pathGoal = null)
        {
            // Cleared on every call, so JustHopped only ever speaks for this tick.
            JustHopped = false;
            // Doors are closed behind first, even when the character is gone and nothing else
            // runs.
            CloseBehind();
            Character character = _ai.m_character;
            if (character == null)
            {
                return false;
            }

            Vector3 from = _ai.transform.position;
            Vector3 heading = Heading(from, target, pathGoal ?? target);
            // A door is tried before a jump, and opening one takes up the whole tick.
            if (ModConfig.VillagersOpenDoors.Value
                && DoorRules.Consults(true, stalledSeconds)
                && TryDoor(from, heading))
            {
                return true;
            }

            return ModConfig.VillagersJump.Value && TryJump(character, from, heading, target, stalledSeconds, hopsHere);
        }

        internal void Sweep() => CloseBehind();

        /// <summary>
        /// Looks for a door toward <paramref name="toward"/>, at most once every
        /// 0.3 s.
        /// </summary>
        internal bool DoorAhead(Vector3 toward)
        {
            // The throttle is set before the look, so a miss also waits 0.3 s.
            if (Time.time < _nextLook) return false;
            _nextLook = Time.time + 0.3f;
            return DoorToward(toward);
        }

        /// <summary>
        /// A door in this body's way, aimed at the target with no heading of its
        /// own.
        /// </summary>
        internal bool DoorToward(Vector3 toward)
        {
            if (!ModConfig.VillagersOpenDoors.Value || _ai == null)
            {
                return false;
            }

            Vector3 from = _ai.transform.position;
            Vector3 heading = toward - from;
            heading.y = 0f;
            return TryDoor(from, heading.sqrMagnitude > 0.01f ? heading.normalized : _ai.transform.forward);
        }

        /// <summary>
        /// Hops at a lip the body has met, aimed at <paramref name="toward"/> with no
        /// heading of its own.
        /// </summary>
        internal bool HopToward(Vector3 toward, float stalledSeconds, int hopsHere)
        {
            JustHopped = false;
            if (!ModConfig.VillagersJump.Value || _ai == null || _ai.m_character == null)
            {
                return false;
            }

            Vector3 from = _ai.transform.position;
            Vector3 heading = toward - from;
            heading.y = 0f;
            return TryJump(_ai.m_character, from, heading.sqrMagnitude > 0.01f ? heading.normalized : _ai.transform.forward, toward, stalledSeconds, hopsHere);
        }

        // Where to head next. When the monster's own path ends near the goal,
        // that is the first point on it more than half a metre away; otherwise
        // the target itself.
        private Vector3 Heading(Vector3 from, Vector3 target, Vector3 pathGoal)
        {
            Vector3 toward = target;
            List<Vector3> path = _ai.m_path;
            // The path guides only when its last point is within 2 m of the goal; a path heading
            // elsewhere is ignored.
            bool coversTheGoal = path != null && path.Count > 0
                && Utils.DistanceXZ(path[path.Count - 1], pathGoal) <= PathGoalSlack;
            if (coversTheGoal)
            {
                foreach (Vector3 point in path)
                {
                    // Points within 0.5 m are passed over, since the villager is already on them.
                    if (Utils.DistanceXZ(point, from) <= 0.5f)
                    {
                        continue;
                    }

                    toward = point;
                    break;
                }
            }

            Vector3 heh = toward - from;
            heh.y = 0f;
            return heh.sqrMagnitude > 0.01f ? heh.normalized : _ai.transform.forward;
        }

        /// <summary>
        /// Spheres 0.8 m and 2.5 m ahead, each 0.6 m across, 0.8 m up: the near one finds a door at
        /// the chest, the far one a doorway coming up.
        /// </summary>
        private static readonly float[] ProbeAt = { 0.8f, 2.5f };

        private bool TryDoor(Vector3 from, Vector3 heading)
        {
            Hits.Clear();
            foreach (float ahead in ProbeAt)
            {
                // Hits is never cleared by Overlap, so both probes gather into one list.
                Overlap(from + Vector3.up * 0.8f + heading * ahead, 0.6f, -1, QueryTriggerInteraction.UseGlobal, Hits);
            }

            foreach (Collider hit in Hits)
            {
                Door door = hit.GetComponentInParent<Door>();
                if (door == null || !door.TryGetComponent(out ZNetView view) || !view.IsValid())
                {
                    continue;
                }

                // A door state of 0 is read as closed.
                bool closed = view.GetZDO().GetInt(ZDOVars.s_state, 0) == 0;
                bool locked = door.m_keyItem != null;
                float asked = _tried.TryGetValue(view, out float t) ? Time.time - t : float.MaxValue;
                if (DoorRules.Qualifies(closed, locked, asked))
                {
                    Open(door, view, from, "in its way");
                    return true;
                }

                // A locked door is warned about, not opened, with one warning kept per door id.
                if (closed && locked)
                {
                    Vector3 at = door.transform.position;
                    Chatter.Warn($"[door] refused {view.GetZDO().m_uid}",
                        $"[door] a closed {door.name} at ({at.x:0}, {at.z:0}) is in a villager's way and was not opened: it needs a key");
                }
            }

            return false;
        }

        internal void Open(Door door, ZNetView view, Vector3 from, string why)
        {
            if (door == null || view == null || !view.IsValid()) return;
            // Recorded before the RPC, so the retry wait in Qualifies runs from this attempt.
            _tried[view] = Time.time;
            Vector3 fromDoor = (from - Doorway.Centre(door)).normalized;
            // The swing direction is picked from which side of the door the villager stands on.
            bool away = DoorRules.SwingsAway(Vector3.Dot(door.transform.forward, fromDoor));
            view.InvokeRPC("UseDoor", away);
            _opened[view] = Time.time;
            Log.Info("[door] villager opened " + door.name + " " + why);
        }

        internal float SinceOpened(ZNetView view)
            => view != null && _opened.TryGetValue(view, out float at) ? Time.time - at : float.MaxValue;

        // The nearest door the route ahead crosses, and how far along the route
        // it lies.
        internal DoorIndex.Entry RouteDoor { get; private set; }
        internal float RouteDoorMeters { get; private set; }
        private static readonly List<DoorIndex.Entry> RouteDoors = new List<DoorIndex.Entry>();
        private static readonly List<Vector3> AheadPoints = new List<Vector3>();
        private float _nextRouteLook;

        internal void DoorOnRoute(Route route, Vector3 here)
        {
            // The throttle and the reset below run even with doors off, so a stale RouteDoor never
            // lingers.
            if (Time.time < _nextRouteLook) return;
            _nextRouteLook = Time.time + 0.3f;
            RouteDoor = null;
            RouteDoorMeters = float.MaxValue;
            if (!ModConfig.VillagersOpenDoors.Value || route == null
                || !route.Ahead(here, 3f, AheadPoints)) return;
            DoorIndex.Near(here, 5f, RouteDoors);
            foreach (DoorIndex.Entry entry in RouteDoors)
            {
                Door door = entry.Door;
                // Locked doors and doors that DoorRules does not pass for indoors or out are never
                // route doors.
                if (!DoorRules.Passable(door.m_keyItem != null, Floors.Indoors(door.transform.position.y))) continue;
                Vector3 c = Doorway.Centre(door);
                // Doors more than 2 m above or below the villager are on another floor.
                if (Mathf.Abs(c.y - here.y) > 2f) continue;
                Vector3 across = door.transform.forward;
                across.y = 0f;
                if (across.sqrMagnitude < 0.01f) continue;
                across.Normalize();
                float half = Doorway.HalfWidth(door);
                float walked = 0f;
                for (int i = 0; i + 1 < AheadPoints.Count; i++)
                {
                    Vector3 a = AheadPoints[i], b = AheadPoints[i + 1];
                    if (DoorRules.CrossesDoorway(a.x, a.z, b.x, b.z, c.x, c.z, across.x, across.z, half))
                    {
                        // Distance along the route to the crossing: the length walked so far plus
                        // the straight line from this point to the doorway centre.
                        float got = walked + Utils.DistanceXZ(a, c);
                        if (got < RouteDoorMeters) { RouteDoor = entry; RouteDoorMeters = got; }
                        // Only the first crossing of each door counts.
                        break;
                    }
                    walked += Utils.DistanceXZ(a, b);
                }
            }
            if (RouteDoor == null) return;
            ZNetView v = RouteDoor.View;
            bool closed = v.GetZDO().GetInt(ZDOVars.s_state, 0) == 0;
            bool locked = RouteDoor.Door.m_keyItem != null;
            float asked = _tried.TryGetValue(v, out float t) ? Time.time - t : float.MaxValue;
            if (DoorRules.Qualifies(closed, locked, asked)) Open(RouteDoor.Door, v, here, "on its route");
        }

        private static float LipAhead(Vector3 from, Vector3 heading)
        {
            Vector3 dir = heading;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return 0f;
            dir.Normalize();
            // Just above the feet, to meet a step's face; then down from above
            // it to find its top.
            if (!Physics.Raycast(from + Vector3.up * 0.03f, dir, out RaycastHit wall, 0.7f, -5, QueryTriggerInteraction.Ignore)) return 0f;
            // 15 cm past the face and 0.75 m up, then down 0.95 m, so a step up to 0.75 m or down
            // to 0.2 m is measured; no hit reads as no step.
            Vector3 over = wall.point + dir * 0.15f + Vector3.up * 0.75f;
            return Physics.Raycast(over, Vector3.down, out RaycastHit top, 0.95f, -5, QueryTriggerInteraction.Ignore)
                ? top.point.y - from.y : 0f;
        }

        // Hop when something is in the way; step off when there is no ground where the villager is going
        private bool TryJump(Character character, Vector3 from, Vector3 heading, Vector3 target, float stalledSeconds, int hopsHere)
        {
            float abroad = Time.time - _lastJump;
            float radius = 0.2f;
            // A capsule from 0.2 m to 1.3 m high, 0.2 m in radius, swept 1.2 m, finds
            // knee-to-chest obstacles.
            bool blocked = Physics.CapsuleCast(from + Vector3.up * (0.2f + radius), from + Vector3.up * (1.3f - radius), radius, heading, 1.2f, -5, QueryTriggerInteraction.Ignore);
            float step = LipAhead(from, heading);
            bool lip = JumpRules.IsLip(step);
            blocked |= lip;
            // Head room means nothing at 1.7 m ahead and nothing within 1.1 m straight above.
            bool headroom = !Physics.Raycast(from + Vector3.up * 1.7f, heading, 1.2f, -5, QueryTriggerInteraction.Ignore)
                && !Physics.Raycast(from + Vector3.up * 1.7f, Vector3.up, 1.1f, -5, QueryTriggerInteraction.Ignore);
            if (JumpRules.Hops(true, stalledSeconds, blocked, headroom, abroad, hopsHere))
            {
                character.Jump(true);
                _lastJump = Time.time;
                JustHopped = true;
                // The count assumes this hop is the next one, hopsHere + 1, against a limit of two
                // per spot.
                Log.Info($"[jump] villager hopped {(lip ? $"a {step:0.00} m step at its feet" : "a lip in its way")} at ({from.x:0.0}, {from.y:0.0}, {from.z:0.0}) ({hopsHere + 1} of 2 in this spot)");
                return true;
            }
            // A villager stalled this long that will not hop says why, so the
            // spot can be found.
            if (stalledSeconds >= 2f)
            {
                Chatter.Warn($"[jump] none {Mathf.RoundToInt(from.x)},{Mathf.RoundToInt(from.z)}", $"[jump] no hop at ({from.x:0.0}, {from.y:0.0}, {from.z:0.0}): something low {(blocked ? "in the way" : "not seen")}, "
                    + $"head {(headroom ? "clear" : "blocked")}, {hopsHere} hop(s) here, last jump {abroad:0} s ago");
            }

            float stepOff = from.y - target.y;
            bool known = Journey.Floor(target, out float floor);
            // Where a floor under the target is known, the drop is to that floor and not to the
            // target's own height.
            float drop = known ? from.y - floor : stepOff;
            if (JumpRules.Dismounts(true, stalledSeconds, stepOff, known, drop, abroad))
            {
                Vector3 toward = heading;
                toward.y = 0f;
                if (toward.sqrMagnitude > 0.01f)
                {
                    // Turned toward the heading first, since Jump follows the body's facing.
                    _ai.transform.rotation = Quaternion.LookRotation(toward);
                }

                character.Jump(true);
                _lastJump = Time.time;
                Log.Info($"[jump] villager stepped off a {drop:0.#}m ledge toward its target");
                return true;
            }

            return false;
        }
        /// <summary>
        /// The doors this villager opened are shut once JumpRules allows; doors gone, already
        /// closed or without a Door are dropped from the list.
        /// </summary>
        private void CloseBehind()
        {
            if (_opened.Count == 0) return;
            float wait = ModConfig.DoorCloseBehindSeconds.Value;
            _closing.Clear();
            foreach (KeyValuePair<ZNetView, float> pair in _opened)
            {
                ZNetView v = pair.Key;
                // Removal waits until after the loop, since a dictionary cannot change while it is
                // read.
                if (v == null || !v.IsValid()) { _closing.Add(v); continue; }
                Door door = v.GetComponent<Door>();
                if (door == null) { _closing.Add(v); continue; }
                bool open = v.GetZDO().GetInt(ZDOVars.s_state, 0) != 0;
                bool clear = DoorwayClear(Doorway.Centre(door));
                bool canNot = door.m_canNotBeClosed;
                if (!open) { _closing.Add(v); continue; }
                if (DoorRules.ClosesBehind(true, Time.time - pair.Value, wait, open, clear, canNot))
                {
                    Vector3 fromHere = (Doorway.Centre(door) - _ai.transform.position).normalized;
                    // Judged from the far side, away from the villager, so the door swings back
                    // the way it came.
                    bool in2 = DoorRules.SwingsAway(Vector3.Dot(door.transform.forward, -fromHere));
                    v.InvokeRPC("UseDoor", in2);
                    _closing.Add(v);
                }
            }
            foreach (ZNetView v in _closing) _opened.Remove(v);
        }
        private static bool DoorwayClear(Vector3 doorway)
        {
            Overlap(doorway, 2f, -1, QueryTriggerInteraction.UseGlobal, Near);
            foreach (Collider c in Near)
            {
                // Any character within 2 m, the villager itself included, keeps the doorway open.
                if (c.GetComponentInParent<Character>() != null) return false;
            }
            return IndoorRules.MayClose(NearestComing(doorway));
        }

        // How near the nearest player or party villager is to here. IndoorRules does the holding.
        private static float NearestComing(Vector3 doorway)
        {
            float nearest = float.MaxValue;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                float d = Vector3.Distance(p.transform.position, doorway);
                if (d < nearest) nearest = d;
            }
            foreach (Villager v in Villager.Instances)
            {
                // Only villagers in a party are counted, alongside every player.
                if (v == null || !v.State.IsValid || !v.State.InAParty) continue;
                float d = Vector3.Distance(v.transform.position, doorway);
                if (d < nearest) nearest = d;
            }
            return nearest;
        }

        private static readonly Collider[] Buffer = new Collider[64];
        private static readonly List<Collider> Near = new List<Collider>();

        /// <summary>
        /// Overlap into a caller's own list: the same collider the Physics call
        /// has always taken, and only the allocation is gone. Anything a true
        /// overlap yields beyond the buffer is gathered whole instead of capped.
        /// </summary>
        internal static void Overlap(Vector3 at, float radius, int mask, QueryTriggerInteraction triggers, List<Collider> into)
        {
            // Hits is not cleared here, so TryDoor's two probes add up; every other list starts
            // empty.
            if (into != Hits) into.Clear();
            int n = Physics.OverlapSphereNonAlloc(at, radius, Buffer, mask, triggers);
            // A full buffer may mean more overlaps than it holds, so the allocating call is used
            // to get them all.
            if (n < Buffer.Length)
            {
                for (int i = 0; i < n; i++) into.Add(Buffer[i]);
            }
            else into.AddRange(Physics.OverlapSphere(at, radius, mask, triggers));
        }

        internal void Forget()
        {
            // Clearing the tries lets doors be opened again at once. Opened doors are kept, so
            // they still get closed behind.
            _tried.Clear();
            RouteDoor = null;
        }
    }
}

using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers.Navigation
{
    /// <summary>
    /// A long walk, and the ground it is walked over.
    ///
    /// A target farther than the navigation mesh reaches is a journey: it is walked a leg at a
    /// time, each leg ending at a waypoint on the straight line to the target. Where nobody is
    /// there to see it, a journey may carry the body along its line instead of walking it; the
    /// carry ends by putting the body back on its feet. The statics are the questions every
    /// walk asks of the ground: does a body fit here, is the way clear, where is the floor.
    /// </summary>
    internal sealed class Journey
    {
        /// <summary>A target farther than this is a journey; nearer, it is a plain walk.</summary>
        private const float JourneyMeters = 60f;

        /// <summary>How far ahead of the body a waypoint is set.</summary>
        private const float LegMeters = 40f;

        /// <summary>Within this of its waypoint the body is given the next one.</summary>
        private const float WaypointReachedMeters = 4f;

        /// <summary>A target that moves farther than this is a new journey.</summary>
        private const float NewTargetMeters = 5f;

        /// <summary>How long a judgement of the way to the waypoint stands before it is asked again.</summary>
        private const float ReplanSeconds = 3f;

        /// <summary>A player within this far sees the body, and it is walked, not carried.</summary>
        private const float ObservedMeters = 80f;

        /// <summary>Land within this far of a body in the water is near.</summary>
        private const float NearLandMeters = 12f;

        /// <summary>Water is looked for along the line every this many metres.</summary>
        private const float WaterStepMeters = 4f;

        /// <summary>The speed a carried body covers ground at, when its own run speed is not set.</summary>
        private const float CarrySpeed = 6f;

        /// <summary>How far down a floor is looked for.</summary>
        private const float FloorReachMeters = 12f;

        /// <summary>How far up a roof is looked for.</summary>
        private const float RoofReachMeters = 30f;

        /// <summary>Two points within this of each other's height are on the same floor.</summary>
        private const float SameFloorMeters = 1.2f;

        /// <summary>The room a body needs, as a capsule on its feet.</summary>
        internal readonly struct Body
        {
            internal Body(float radius, float height)
            {
                Radius = radius;
                Height = height;
            }

            internal float Radius { get; }
            internal float Height { get; }

            /// <summary>A villager's own body, as the prefab builds it.</summary>
            internal static Body Standard => new Body(0.4f, VillagerNav.Height);

            /// <summary>The body of this character, from its capsule; the standard one without one.</summary>
            internal static Body Of(Character character)
            {
                CapsuleCollider capsule = character != null ? character.GetComponent<CapsuleCollider>() : null;
                if (capsule == null) return Standard;
                float scale = character.transform.localScale.y;
                return new Body(capsule.radius * scale, capsule.height * scale);
            }
        }

        private readonly MonsterAI _ai;

        private Vector3 _target = new Vector3(float.MaxValue, 0f, float.MaxValue);
        private float _stop;
        private bool _travelling;
        private Vector3 _waypoint;
        private bool _hasRoute;
        private bool _waterAhead;
        private float _judgedAt = -99f;
        private bool _carried;

        internal Journey(MonsterAI ai)
        {
            _ai = ai;
        }

        /// <summary>True while a journey is under way.</summary>
        internal bool Travelling => _travelling;

        /// <summary>Where the leg under way ends; the target itself on the last leg.</summary>
        internal Vector3 Waypoint => _travelling ? _waypoint : _target;

        /// <summary>Whether the navigation mesh has a whole way to the waypoint, as last judged.</summary>
        internal bool HasRoute => _hasRoute;

        /// <summary>
        /// Takes a walk's target: one far off starts a journey, or carries on the one under way;
        /// one near is a plain walk and ends any journey.
        /// </summary>
        internal void Prepare(Vector3 target, float stopDistance)
        {
            _stop = stopDistance;
            Vector3 here = _ai != null ? _ai.transform.position : target;
            if (Utils.DistanceXZ(target, _target) > NewTargetMeters)
            {
                _target = target;
                _judgedAt = -99f;
                _travelling = Utils.DistanceXZ(here, target) > JourneyMeters;
                if (_travelling) NextWaypoint(here);
            }
            else
            {
                _target = target;
            }

            if (!_travelling) return;
            // The last leg is walked to the target itself.
            if (Utils.DistanceXZ(here, _target) <= Mathf.Max(_stop, LegMeters))
            {
                _waypoint = _target;
            }
            else if (Utils.DistanceXZ(here, _waypoint) <= WaypointReachedMeters)
            {
                NextWaypoint(here);
            }
            Judge(here);
        }

        /// <summary>
        /// Drops the journey; the next target is judged afresh. A body still carried is let go
        /// where it is, so nothing leaves it kinematic.
        /// </summary>
        internal void Forget()
        {
            if (_carried && _ai != null && _ai.m_character != null) Hold(_ai.m_character, false);
            _travelling = false;
            _hasRoute = false;
            _waterAhead = false;
            _judgedAt = -99f;
            _target = new Vector3(float.MaxValue, 0f, float.MaxValue);
        }

        /// <summary>Whether a player is near enough to see the body there.</summary>
        internal bool Observed(Vector3 at) => PlayersNear.Within(at, ObservedMeters);

        /// <summary>Water too deep to wade on the line to the waypoint, as last judged from <paramref name="at"/>.</summary>
        internal bool WaterAhead(Vector3 at)
        {
            if (!_travelling) return false;
            Judge(at);
            return _waterAhead;
        }

        /// <summary>
        /// Whether the body could stand where it is: a floor under it, and water no deeper than it
        /// wades. <paramref name="near"/> says whether land is near, for a body in the water.
        /// </summary>
        internal bool CanStand(Character character, out bool near)
        {
            near = false;
            if (character == null) return false;
            Vector3 at = character.transform.position;
            float swim = SwimDepth(character);
            bool floor = Floor(at, out float y);
            bool stands = floor && Hazards.WaterDepth(at, y) <= swim;
            near = stands || LandNear(at, swim);
            return stands;
        }

        /// <summary>
        /// Carries the body one step along the journey, on the floor or over the water; true once
        /// it is within the walk's stop distance of <paramref name="target"/>.
        /// </summary>
        internal bool Advance(Character character, Vector3 target, float deltaTime)
        {
            if (character == null) return false;
            Vector3 here = character.transform.position;
            if (Utils.DistanceXZ(here, target) <= _stop) return true;

            Hold(character, true);
            Vector3 aim = _travelling ? Waypoint : target;
            Vector3 flat = aim - here;
            flat.y = 0f;
            float left = flat.magnitude;
            float speed = character.m_runSpeed > 0f ? character.m_runSpeed : CarrySpeed;
            float stride = Mathf.Min(left, speed * Mathf.Max(0f, deltaTime));
            Vector3 next = left > 0.001f ? here + flat / left * stride : here;
            // On the floor where there is one, at the surface where the water is deeper.
            if (FloorFrom(next, here.y + 2f, out float floor)) next.y = floor;
            float depth = Hazards.WaterDepth(next, next.y);
            if (depth > SwimDepth(character) && ZoneSystem.instance != null) next.y = ZoneSystem.instance.m_waterLevel - SwimDepth(character);

            character.transform.position = next;
            if (character.m_body != null) character.m_body.position = next;
            if (left > 0.001f) character.SetLookDir(flat / left);
            if (_travelling && Utils.DistanceXZ(next, _waypoint) <= WaypointReachedMeters) NextWaypoint(next);
            return Utils.DistanceXZ(next, target) <= _stop;
        }

        /// <summary>
        /// Puts the body back on its feet after a carry, on the nearest ground the navigation mesh
        /// has; false when none was found and it was left on the floor under it.
        /// </summary>
        internal bool Resume(Character character)
        {
            if (character == null) return false;
            Hold(character, false);
            Vector3 at = character.transform.position;
            Pathfinding.AgentType agent = _ai != null ? _ai.m_pathAgentType : VillagerNav.Agent;
            bool placed = Standing.Near(at, 4f, agent, out Vector3 spot) && BodyFits(spot, Body.Of(character));
            if (!placed)
            {
                if (!Floor(at, out float floor)) return false;
                spot = new Vector3(at.x, floor, at.z);
            }

            character.transform.position = spot;
            if (character.m_body != null)
            {
                character.m_body.position = spot;
                character.m_body.linearVelocity = Vector3.zero;
            }
            return placed;
        }

        /// <summary>A carried body is kinematic, so physics does not fight the carry; let go, it is physical again.</summary>
        private void Hold(Character character, bool carried)
        {
            if (_carried == carried) return;
            _carried = carried;
            if (character.m_body == null) return;
            character.m_body.isKinematic = carried;
            character.m_body.useGravity = !carried;
            if (carried) character.m_body.linearVelocity = Vector3.zero;
        }

        private void NextWaypoint(Vector3 here)
        {
            Vector3 flat = _target - here;
            flat.y = 0f;
            float left = flat.magnitude;
            _waypoint = left <= LegMeters ? _target : here + flat / left * LegMeters;
            // The waypoint stands on the floor where the ground is loaded.
            if (left > LegMeters && Floor(_waypoint + Vector3.up * FloorReachMeters * 0.5f, out float floor)) _waypoint.y = floor;
            _judgedAt = -99f;
        }

        /// <summary>Asks again, now and then, whether the way to the waypoint is walkable and dry.</summary>
        private void Judge(Vector3 here)
        {
            if (Time.time - _judgedAt < ReplanSeconds) return;
            _judgedAt = Time.time;
            Pathfinding.AgentType agent = _ai != null ? _ai.m_pathAgentType : VillagerNav.Agent;
            _hasRoute = Pathfinding.instance != null
                && Pathfinding.instance.GetPath(here, Waypoint, null, agent, true, false, false);
            _waterAhead = Wet(here, Waypoint, _ai != null ? SwimDepth(_ai.m_character) : 0f);
        }

        private static bool Wet(Vector3 from, Vector3 to, float swim)
        {
            if (ZoneSystem.instance == null) return false;
            float length = Utils.DistanceXZ(from, to);
            for (float along = WaterStepMeters; along < length; along += WaterStepMeters)
            {
                Vector3 point = Vector3.Lerp(from, to, along / length);
                if (!ZoneSystem.instance.GetGroundHeight(point, out float ground)) continue;
                if (Hazards.WaterDepth(point, ground) > swim) return true;
            }
            return false;
        }

        private static bool LandNear(Vector3 at, float swim)
        {
            if (ZoneSystem.instance == null) return false;
            for (int step = 0; step < 8; step++)
            {
                float heading = step * 45f * Mathf.Deg2Rad;
                Vector3 point = at + new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading)) * NearLandMeters;
                if (ZoneSystem.instance.GetGroundHeight(point, out float ground) && Hazards.WaterDepth(point, ground) <= swim) return true;
            }
            return false;
        }

        // ---- The ground ----

        /// <summary>Whether a body fits standing at <paramref name="spot"/>: nothing solid in its capsule there.</summary>
        internal static bool BodyFits(Vector3 spot, Body body)
        {
            // The capsule starts a little above the feet, so the floor it stands on is not in it.
            Vector3 bottom = spot + Vector3.up * (body.Radius + 0.1f);
            Vector3 top = spot + Vector3.up * Mathf.Max(body.Radius + 0.15f, body.Height - body.Radius);
            return Physics.OverlapCapsule(bottom, top, body.Radius, GroundMasks.Body, QueryTriggerInteraction.Ignore).Length == 0;
        }

        /// <summary>Whether the body could move in a straight line from one to the other; what is in the way when not.</summary>
        internal static bool ClearLine(Vector3 from, Vector3 to, Body body, out RaycastHit hit)
        {
            hit = default;
            Vector3 way = to - from;
            float length = way.magnitude;
            if (length < 0.01f) return true;
            // Cast a little slimmer and a step above the feet, so grazing a wall or a kerb does not block it.
            float radius = body.Radius * 0.9f;
            Vector3 bottom = from + Vector3.up * (radius + 0.35f);
            Vector3 top = from + Vector3.up * Mathf.Max(radius + 0.4f, body.Height - radius);
            return !Physics.CapsuleCast(bottom, top, radius, way / length, out hit, length, GroundMasks.Body, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Whether a roof is over the point.</summary>
        internal static bool Covered(Vector3 point)
            => Physics.Raycast(point + Vector3.up * VillagerNav.Height, Vector3.up, RoofReachMeters, GroundMasks.Wall, QueryTriggerInteraction.Ignore);

        /// <summary>Whether <paramref name="here"/> is at <paramref name="spot"/>: within the reach across, on the same floor.</summary>
        internal static bool At(Vector3 here, Vector3 spot, float within)
            => Utils.DistanceXZ(here, spot) <= within && Mathf.Abs(here.y - spot.y) <= SameFloorMeters;

        /// <summary>How deep the character wades before it swims.</summary>
        internal static float SwimDepth(Character character)
            => character != null ? character.m_swimDepth : 0f;

        /// <summary>The floor under the point, looked for down from the height <paramref name="fromY"/>.</summary>
        internal static bool FloorFrom(Vector3 point, float fromY, out float floor)
        {
            floor = point.y;
            if (!Physics.Raycast(new Vector3(point.x, fromY, point.z), Vector3.down, out RaycastHit hit, FloorReachMeters,
                    GroundMasks.Stand, QueryTriggerInteraction.Ignore)) return false;
            floor = hit.point.y;
            return true;
        }

        /// <summary>The floor under the point, looked for from just above it.</summary>
        internal static bool Floor(Vector3 point, out float floor)
            => FloorFrom(point, point.y + 0.5f, out floor);

        /// <summary>Whether the navigation mesh is built in the circle, so a body put there can walk.</summary>
        internal static bool GroundBuilt(Circle area, Pathfinding.AgentType agent)
            => Standing.Near(area.Centre, area.Radius, agent, out _);

        /// <summary>
        /// A spot in <paramref name="area"/> near <paramref name="wanted"/> where the body stands
        /// on the navigation mesh, fits, and is not under water; false when there is none.
        /// </summary>
        internal static bool SafeSpotIn(Circle area, Vector3 wanted, Pathfinding.AgentType agent, Body body, out Vector3 spot)
        {
            spot = wanted;
            if (Pathfinding.instance == null) return false;
            if (Safe(area, wanted, agent, body, out spot)) return true;
            // Rings out from the wanted spot, eight points each, as far as the area reaches.
            for (float ring = 2f; ring <= area.Radius; ring += 2f)
            {
                for (int step = 0; step < 8; step++)
                {
                    float heading = step * 45f * Mathf.Deg2Rad;
                    Vector3 probe = wanted + new Vector3(Mathf.Cos(heading) * ring, 0f, Mathf.Sin(heading) * ring);
                    if (Safe(area, probe, agent, body, out spot)) return true;
                }
            }
            spot = wanted;
            return false;
        }

        private static bool Safe(Circle area, Vector3 probe, Pathfinding.AgentType agent, Body body, out Vector3 spot)
        {
            if (!Standing.Sample(probe, 2f, agent, out spot)) return false;
            return area.Contains(spot) && !Hazards.GoalWet(spot) && BodyFits(spot, body);
        }
    }
}

using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers.Navigation
{
    /// <summary>The pure limits of the heading. The heading is where the feet are sent;
    /// moving it straight onto a new course lets a villager hold momentum onto walls and
    /// skim them, so the turn it may make in a tick is limited by a rate.</summary>
    internal static class SteerRules
    {
        internal const float LeastRate = 2f * Mathf.PI;   // rad/s: 360 degrees a second at the least, from standing
        // Radius a tick of turn may trace: the rate a walking villager may turn is its own pace over this radius, so a fast gait may turn quicker.
        internal const float TurnRadius = 0.35f;
        internal const float GapSeconds = 0.3f;              // a pause this long means the heading is new, not a turn to bank into
        internal const float CornerMeters = 3.0f;             // Walks only switches the gait within this of a corner
        internal const float MovingSpeed = 0.5f;             // m/s: below this the body is not going anywhere, so there is no heading of its own to be off

        internal static float MaxRate(float speed)
            => System.Math.Max(LeastRate, speed / TurnRadius);

        internal static bool Resets(float sinceLast, bool combat, bool swimming)
            => sinceLast > GapSeconds || combat || swimming;

        /// <summary>The heading after one more tick of its limits: turning at most
        /// maxRadians towards the course, unmoved where it is already within that.</summary>
        internal static void Toward(float cx, float cz, float tx, float tz, float maxRadians, out float x, out float z)
        {
            double current = System.Math.Atan2(cz, cx), target = System.Math.Atan2(tz, tx);
            // The difference is wrapped into (-pi, pi], so the turn always goes the short way
            // round.
            double turn = target - current;
            while (turn > System.Math.PI) turn -= 2.0 * System.Math.PI;
            while (turn <= -System.Math.PI) turn += 2.0 * System.Math.PI;
            if (System.Math.Abs(turn) <= maxRadians)
            {
                // Already within what one tick may turn: the course itself, normalised.
                double len = System.Math.Sqrt(tx * tx + tz * tz);
                // A zero course keeps the current heading, not a zero vector.
                x = len > 1e-6 ? (float)(tx / len) : cx;
                z = len > 1e-6 ? (float)(tz / len) : cz;
            }
            else
            {
                // Turns by exactly the limit towards the course, as a unit vector.
                double next = current + System.Math.Sign(turn) * maxRadians;
                x = (float)System.Math.Cos(next); z = (float)System.Math.Sin(next);
            }
        }

        /// <summary>Walking pace, where a slow gait does not call the run animation one
        /// frame out of three.</summary>
        internal static bool Walks(bool run, float cornerMeters, float velocityOffDegrees, float speed)
            => run && cornerMeters < CornerMeters && speed > MovingSpeed && velocityOffDegrees > OffDegrees;
        internal const float OffDegrees = 60f;
    }

    // The step-level hazard decision. The lethal-depth reading covers the hole at the toe that the
    // probe below the stepped point cannot see.
    internal sealed class StepGuard
    {
        // The verdict is repeated while the question is unchanged.

        public StepGuard() {}
        internal string Said { get; private set; } = "clear";

        internal struct Verdict { internal bool Stop, Turned; internal UnityEngine.Vector3 Way; internal Hazard Why; internal float At, Degrees; }
        private float _lastAt = -10f;
        private Verdict _last;
        private UnityEngine.Vector3 _lastFrom;
        private UnityEngine.Vector3 _lastWay;
        // Whether the goal lies below, which sets the drop limit applied to a step; judged again when the goal moves.
        private UnityEngine.Vector3 _boundFor = new UnityEngine.Vector3(float.NaN, 0, 0);
        private bool _goalBelow;
        private bool _waterAllowed;
        internal Verdict Check(Character body, UnityEngine.Vector3 here, UnityEngine.Vector3 way, UnityEngine.Vector3 bound, bool travelling,
                               bool aboard, bool jumpedJustNow)
        {
            var v = new Verdict { Way = way };
            // Only a body standing on its own ground is guarded: swimming, aboard or
            // just after a jump the probes have no height of the body's own to judge
            // the way by.
            if (body == null || !body.IsOnGround() || body.IsSwimming() || aboard || jumpedJustNow) return v;
            // A question asked again within 0.12 s, 0.3 m and 10 degrees gets the stored answer
            // without probing again.
            if (Time.time - _lastAt < 0.12f && Utils.DistanceXZ(here, _lastFrom) < 0.3f
                && Vector3.Angle(way, _lastWay) < 10f)
                return _last;   // same question, same answer
            // NaN marks a bound not judged yet; after that it is judged again only when the bound
            // moves more than a metre.
            if (float.IsNaN(_boundFor.x) || Utils.DistanceXZ(bound, _boundFor) > 1f)
            {
                _boundFor = bound;
                _goalBelow = StepRules.GoalBelow(bound.y - here.y);
            }
            // Water permission is judged on every probe, not stored with the bound.
            _waterAllowed = travelling || Hazards.GoalWet(bound);
            float rng = Utils.DistanceXZ(here, bound);
            float swim = Journey.SwimDepth(body);
            bool ash = Hazards.AshlandsNear(here);
            v = new Verdict { Way = way };
            Hazard worst = Read(here, way, StepRules.Probes, StepRules.ProbeCount(rng), swim, ash, out float at);
            if (worst != Hazard.None)
            {
                v.Why = worst; v.At = at; v.Stop = true;
                // Tries the fan's angles in order and takes the first one clear of hazards; with
                // none clear, the walker stops.
                foreach (float f in StepRules.Fan)
                {
                    var dir = Quaternion.Euler(0f, f, 0f) * way;
                    if (Read(here, dir, StepRules.AltProbes, StepRules.ProbeCount(rng), swim, ash, out float _) != Hazard.None) continue;
                    v.Stop = false; v.Turned = true; v.Way = dir; v.Degrees = f;
                    break;
                }
            }
            Said = v.Why == Hazard.None ? "clear"
                : v.Turned ? $"{v.Why} {v.At:0.0} m ahead, turned {v.Degrees:0} deg"
                : $"{v.Why} {v.At:0.0} m ahead, stopped";
            // Only a probed answer is stored; a guard skipped for the body's state leaves the
            // cache alone.
            _last = v; _lastAt = Time.time; _lastFrom = here; _lastWay = way;
            return v;
        }

        private Hazard Read(Vector3 here, Vector3 way, float[] distances, int count, float swim, bool ash, out float at)
        {
            at = 0f;
            float drop = StepRules.MaxDrop(_goalBelow);
            // At most count probes, and never more than the list holds.
            for (int i = 0; i < distances.Length && i < count; i++)
            {
                at = distances[i];
                var point = here + way * at;
                // The floor is searched from 0.6 m above the walker's feet, so a step up to that
                // height is found as floor.
                bool hit = Journey.FloorFrom(point, here.y + 0.6f, out float fy);
                // Lava is only looked for near ashlands and where a floor was hit.
                bool lit = ash && hit && Hazards.LavaAt(new Vector3(point.x, fy, point.z));
                bool Supported = lit && Hazards.Supported(new Vector3(point.x, fy, point.z));
                // Water depth is measured only where a floor was hit.
                float wet = hit ? Hazards.WaterDepth(point, fy) : 0f;
                var reason = StepRules.Judge(hit, here.y - fy, drop, lit, Supported, wet, swim, _waterAllowed);
                if (reason != Hazard.None) return reason;
            }
            return Hazard.None;
        }
    }
}

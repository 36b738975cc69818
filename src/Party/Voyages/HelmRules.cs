using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Party.Voyages
{
  /// <summary>
  /// Steering towards a point with sail and rudder.  Pure: no ZDO, no Ship -
  /// just the numbers the helm loop works with.
  /// </summary>
  internal static class HelmRules
  {
    internal const float Cruise = 6f;
    internal const float Careful = 1.2f;
    internal const float Threading = 1f;
    internal const float ContactSpeed = 1.4f;
    internal const float Steerage = 0.4f;
    internal const float MaxYawRate = 0.35f;
    internal const float Accel = 1.5f;
    internal const float ArriveRadius = 8f;

    internal const float MooringRadius = 30f;
    internal const float FanWidth = 60f;
    internal const float FanStep = 15f;
    internal const float BackOffSeconds = 4f;
    internal const float StuckSeconds = 3f;
    internal const int GiveUpAfter = 3;
    internal const float GiveUpRadius = 30f;
    internal const float HeelDamping = 15f;
    internal const float MinWay = 0.2f;
    internal const float KedgeSpeed = 1.2f;
    internal const float GlideMeters = 25f;
    internal const float GlideAfter = 12f;
    internal const float ProgressMeters = 2f;
    internal const float KedgeLeast = 6f;
    internal const float KedgeMost = 80f;

    /// <summary>Speed wanted on the leg toward a point: full cruise unless
    /// close quarters call for care, the angle is too wide to answer, or the
    /// goal is near (no berthing at hull speed).</summary>
    internal static float Wanted(float headingErrorDeg, bool careful, bool lastLeg, float distanceToPoint, float cruise = HelmRules.Cruise)
    {
      // Speed falls off with heading error, down to zero cruise share at 150 degrees, but never
      // under Steerage (0.4); e.g. 75 degrees with cruise 6 gives 3.
      float w = Math.Max(Steerage, cruise * Clamp01(1f - Math.Abs(headingErrorDeg) / 150f));
      if (careful) w = Math.Min(w, Careful);
      // On the last leg she slows to a sixth of the distance left, floored at Careful: 30 m leaves
      // 5 m/s.
      if (lastLeg) w = Math.Min(w, Math.Max(Careful, distanceToPoint / 6f));
      return w;
    }

    /// <summary>
    /// Look-ahead: hull length plus twice the speed, between one and three lengths; a 10 m hull at
    /// 6 m/s aims 22 m ahead.
    /// </summary>
    internal static float Reach(float speed, float hullLength)
      => Math.Max(hullLength, Math.Min(3f * hullLength, hullLength + 2f * Math.Abs(speed)));

    /// <summary>Corner speed by the course's turn (degrees): full way up to
    /// fifteen degrees, slower the tighter the bend.</summary>
    internal static float CornerSpeed(float turnDeg)
    {
      float a = Math.Abs(turnDeg);
      if (a <= 15f) return Cruise;
      float t = Clamp01((a - 15f) / 75f);
      // Falls linearly from 6 at 15 degrees to 1.8 at 90 degrees and beyond.
      return Math.Max(1.8f, Cruise - 4.2f * t);
    }

    /// <summary>Stopping: the highest way that can still be turned into
    /// <paramref name="target"/> over the distance left.</summary>
    internal static float Braking(float target, float distance)
      => (float)Math.Sqrt(target * target + 3f * Math.Max(0f, distance));

    /// <summary>Where on the polyline to aim: the foot of the
    /// perpendicular from (x,z), plus <paramref name="reach"/> metres ahead
    /// along it.  <paramref name="index"/> is the first node not yet behind.
    /// The bool is <c>cross</c>: the boat is past the node, or within eight
    /// metres of it.</summary>
    internal static (float x, float z, bool cross) Pursue(IList<(float x, float z)> points, int index, float x, float z, float reach)
    {
      var n = points[index];
      // On the first node the segment runs from the boat itself, so f comes to 0 and the foot is
      // the boat's own position.
      var p = index > 0 ? points[index - 1] : (x, z);
      float dx = n.x - p.x, dz = n.z - p.z;
      float seg = (float)Math.Sqrt(dx * dx + dz * dz);
      float f = seg > 0.001f ? ((x - p.x) * dx + (z - p.z) * dz) / (seg * seg) : 1f;
      float rest = (float)Math.Sqrt((n.x - x) * (n.x - x) + (n.z - z) * (n.z - z));
      // Crossing is judged before f is clamped to 0..1, so overshooting the node still counts.
      bool cross = f >= 1f || rest < 8f;
      f = Math.Max(0f, Math.Min(1f, f));
      float cx = p.x + dx * f, cz = p.z + dz * f;
      float left = reach;
      for (int i = index; ; i++)
      {
        var q = points[i];
        float ex = q.x - cx, ez = q.z - cz;
        float d = (float)Math.Sqrt(ex * ex + ez * ez);
        // The last point ends the walk, so reach never runs past the end of the course.
        if (d >= left || i == points.Count - 1)
        {
          if (d < 0.001f) return (q.x, q.z, cross);
          float t = Math.Min(1f, left / d);
          return (cx + ex * t, cz + ez * t, cross);
        }
        left -= d;
        cx = q.x; cz = q.z;
      }
    }

    /// <summary>The turn of the course at node <paramref name="index"/>,
    /// degrees, -180..180.</summary>
    internal static float TurnAt(IList<(float x, float z)> points, int index)
    {
      if (index <= 0 || index >= points.Count - 1) return 0f;
      double a = Math.Atan2(points[index].z - points[index - 1].z, points[index].x - points[index - 1].x);
      double b = Math.Atan2(points[index + 1].z - points[index].z, points[index + 1].x - points[index].x);
      // Difference of the two leg bearings, wrapped into -180..180.
      double d = (b - a) * 180.0 / Math.PI;
      while (d > 180.0) d -= 360.0;
      while (d < -180.0) d += 360.0;
      return (float)d;
    }

    /// <summary>Speed change: at most <see cref="Accel"/> per second either
    /// way.</summary>
    internal static float Accelerate(float commanded, float wanted, float dt)
    {
      float step = Accel * dt;
      float change = wanted - commanded;
      if (change > step) change = step;
      if (change < -step) change = -step;
      return commanded + change;
    }

    internal static float Yaw(float headingErrorDeg, float commanded)
    {
      float yaw = Clamp(headingErrorDeg * Mathf.Deg2Rad * 0.8f, -MaxYawRate, MaxYawRate);
      // The turn rate grows with way: from 0.6 at a standstill up to 1.0 at 3 m/s commanded.
      return yaw * (0.6f + Steerage * Clamp01(commanded / 3f));
    }

    internal static float SafeYaw(float yaw, float halfLength)
    {
      // Caps yaw so the sweep of the hull end stays under contact speed; a 5 m half-length allows
      // 0.24 rad/s.
      float limit = (ContactSpeed - MinWay) / Math.Max(1f, halfLength);
      return Clamp(yaw, -limit, limit);
    }

    internal static float SafeSpeed(float speed, float yaw, float halfLength)
    {
      // Turning eats into the speed allowance, never below MinWay, applied both ahead and astern.
      float limit = ContactSpeed - Math.Abs(yaw) * Math.Max(1f, halfLength);
      if (limit < MinWay) limit = MinWay;
      return speed > limit ? limit : (speed < -limit ? -limit : speed);
    }

    internal static float SweepReach(float speed, float length)
    {
      float way = Math.Max(0f, speed);
      // Looks at least 8 m, or the hull length if longer, plus a stopping term that grows with the
      // square of the way.
      return way * way / 3f + Math.Max(8f, length);
    }

    /// <summary>One sounding per bearing in the fan, from the bow outwards,
    /// alternating sides.  Bearing 0 is right ahead.</summary>
    internal static float FanAngle(int index) => index <= 0 ? 0f : ((index + 1) / 2) * FanStep * (index % 2 == 1 ? -1f : 1f);
    /// <summary>
    /// With a 60-degree width in 15-degree steps: 4 bearings each side plus dead ahead, 9 in all.
    /// </summary>
    internal static int FanCount => (int)(FanWidth / FanStep) * 2 + 1;
    internal static float FanSpeed(float turnDeg) => Math.Max(Steerage, Careful * Clamp01(1f - Math.Abs(turnDeg) / 120f));

    internal static bool Stuck(float commanded, float movedMeters, float overSeconds)
      => overSeconds >= StuckSeconds && commanded > Careful * 0.5f && movedMeters < 0.5f;

    /// <summary>Anything in front that would hold her - shoal water does not,
    /// if she is leaving it.</summary>
    internal static bool Blocks(bool blocked, bool shallow, bool departing) => blocked && !(shallow && departing);

    internal static bool Moored(bool blocked, bool lastLeg, float distanceToPoint) => blocked && lastLeg && distanceToPoint < MooringRadius;

    internal static bool GiveUp(int backOffsHere) => backOffsHere >= GiveUpAfter;

    /// <summary>Over <see cref="HeelDamping"/> degrees of heel the sheets
    /// answer at half.</summary>
    internal static float RollKept(float heelDeg) => heelDeg > HeelDamping ? 0.5f : 1f;

    /// <summary>Held first, then filled, then least recency; ties go by
    /// ordinal login.</summary>
    internal static int ChooseHelmsman(IList<(string login, bool held, bool filled, float recency)> party)
    {
      int best = -1;
      for (int i = 0; i < party.Count; i++)
        if (best < 0 || Better(party[i], party[best])) best = i;
      return best;
    }
    private static bool Better((string login, bool held, bool filled, float recency) a, (string login, bool held, bool filled, float recency) b)
    {
      if (a.held != b.held) return a.held;
      if (a.filled != b.filled) return a.filled;
      if (a.recency != b.recency) return a.recency < b.recency;
      // Equal sorting keys fall back to ordinal login order, so every client picks the same
      // helmsman.
      return string.CompareOrdinal(a.login, b.login) < 0;
    }

    private static float Clamp01(float v) => v < 0 ? 0 : (v > 1 ? 1 : v);
    private static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);

    internal static bool Glides(float secondsWithoutProgress) => secondsWithoutProgress >= GlideAfter;
    internal static bool Kedges(bool departing, bool stuck, bool givingUp, bool openWithinReach, bool beached = false, bool sternBlocked = false)
      => openWithinReach && (beached || (stuck && (departing || sternBlocked)) || givingUp);
  }
}

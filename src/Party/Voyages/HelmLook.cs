using System;
using UnityEngine;

namespace Jalnolor.Party.Voyages
{
  /// <summary>
  /// A boat's way read as a throttle step, and her yaw read as a rudder.
  /// </summary>
  internal static class HelmLook
  {
    internal const int Stop = 0;
    internal const int Back = 1;

    internal const int Half = 3;
    internal const int Full = 4;

    internal const float StillSpeed = 0.3f;

    internal const float FullShare = 0.6f;

    /// <summary>
    /// Maps speed onto a step: -0.3 to 0.3 m/s is Stop; with cruise 6, full starts at 3.6 m/s.
    /// </summary>
    internal static int Sail(float speed, float cruise)
    {
      if (speed < -StillSpeed) return Back;
      if (speed < StillSpeed) return Stop;
      return speed >= Math.Max(StillSpeed, cruise * FullShare) ? Full : Half;
    }

    internal static float Rudder(float yaw, float maxYaw, bool astern)
    {
      if (maxYaw <= 0f || float.IsNaN(yaw)) return 0f;
      // Yaw as a share of maxYaw, clamped to -1..1; a zero or negative maxYaw or NaN yaw gives a
      // centred rudder.
      float wanted = Math.Max(-1f, Math.Min(1f, yaw / maxYaw));
      return astern ? -wanted : wanted; // rudder sits aft: backing swaps it
    }
  }
}

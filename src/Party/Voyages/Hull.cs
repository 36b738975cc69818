namespace Jalnolor.Party.Voyages
{
  /// <summary>The hull's measurements for the helm: beam, length and draft.
  /// The karve's own numbers are the fallback for a hull that cannot be
  /// measured.</summary>
  internal struct Hull
  {
    internal float Length, Beam, Draft;
    internal float HalfBeam => Beam * 0.5f;
  }

  internal static class HullRules
  {
    internal const float Margin = 0.5f;
    internal static Hull Karve => new Hull { Length = 10f, Beam = 4f, Draft = 0.6f };
    /// <summary>
    /// An unmeasurable hull falls back to the karve; a measured draft is capped at 3 m, and zero or
    /// less becomes 0.6.
    /// </summary>
    internal static Hull Of(float beam, float length, float measuredDraft)
      => beam <= 0f || length <= 0f ? Karve : new Hull { Beam = beam, Length = length, Draft = measuredDraft > 0f ? (measuredDraft > 3f ? 3f : measuredDraft) : 0.6f };
    /// <summary>
    /// Half beam plus 0.5 m margin; the karve needs 2.5 m.
    /// </summary>
    internal static float Required(Hull hull) => hull.HalfBeam + Margin;
  }
}

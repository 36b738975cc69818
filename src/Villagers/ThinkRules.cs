namespace Jalnolor.Villagers;

/// <summary>
/// When a villager thinks about her day, and for the rest of the time leaving
/// the question open.
/// </summary>
internal static class ThinkRules
{
    /// <summary>
    /// Where in the cycle a stable key's think falls, as a fraction of it.
    /// </summary>
    internal static float Phase(int stable)
    {
        // Multiplies by a fixed odd constant and keeps the low 32 bits, spreading nearby keys
        // across [0, 1). Key 0 gives phase 0.
        return (uint)(stable * 2654435761L) / 4.294967296e9f;
    }

    /// <summary>The think slot this instant is in, for one villager.</summary>
    internal static long Slot(float now, float farSeconds, float phase)
    {
        // Shifts each villager's slot boundaries by its phase. With a 10 s cycle and phase 0.25,
        // the slot changes at now 7.5, 17.5 and so on. A zero or negative cycle puts everyone in
        // slot 0.
        return farSeconds <= 0f ? 0L : (long)System.Math.Floor((now + phase * farSeconds) / farSeconds);
    }

    /// <summary>
    /// Whether thinking is worth doing now.
    /// </summary>
    ///
    /// <remarks>
    /// Near and urgent are worth doing every time. Farther, once per slot.
    /// </remarks>
    internal static bool Due(
        bool near, bool urgent, float farSeconds, long slot, long lastSlot)
    {
        // A zero or negative cycle means always think.
        return near || urgent || farSeconds <= 0f || slot != lastSlot;
    }
}

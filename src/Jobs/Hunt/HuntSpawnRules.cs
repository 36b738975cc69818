using System;

namespace Jalnolor.Jobs.Hunt;

/// <summary>
/// The hunt reads the ground as the game reads a biome: the same fields of the
/// game's own `SpawnSystem` data. The hunt only chooses where it looks; it invents
/// nothing.
///
/// An entry that needs a persistent event, or that lives at sea or only in lava,
/// is refused outright.
/// </summary>
internal static class HuntSpawnRules
{
    /// <summary>
    /// Whether one spawn entry may work this ground, by its own terms alone.
    /// </summary>
    /// <param name="entry">The spawn entry's conditions, in one flat view.</param>
    /// <param name="biomeHere">The game's own biome of the ground: <c>(int)WorldGenerator.GetBiome</c>.</param>
    /// <param name="biomeAreaHere">Its own biome area: <c>(int)WorldGenerator.GetBiomeArea</c>.</param>
    /// <param name="day">Whether the world is in its day: <c>EnvMan.IsDay()</c>.</param>
    /// <param name="altitude">The ground's height above sea level.</param>
    /// <returns>True if the entry allows this ground, time of day, and altitude, with its key satisfied if it needs one.</returns>
    internal static bool Fits(SpawnFacts entry, int biomeHere, int biomeAreaHere, bool day, float altitude)
    {
        // The order is only for speed; every test must pass, so reordering changes nothing.
        if (!entry.Enabled || !entry.IsGame) return false;
        if (entry.AtSea || entry.NeedsEvent) return false;   // refused; see the top comment
        if (entry.LavaOnly) return false;                    // fires, not something a hunter wants
        // Biome fields are bit masks; a ground passes when any of its bits is in the entry's mask.
        if ((entry.Biomes & biomeHere) == 0) return false;
        if ((entry.BiomeAreas & biomeAreaHere) == 0) return false;
        if (day ? !entry.AtDay : !entry.AtNight) return false;
        // Both bounds are inclusive.
        if (altitude < entry.MinAltitude || altitude > entry.MaxAltitude) return false;
        // An entry with no key never needs one; one with a key waits until the server holds it.
        if (entry.NeedsKey && !entry.HasKey) return false;
        return entry.EnvironmentOk;
    }

    /// <summary>
    /// How many to spawn at once: a draw within the entry's group size, clamped
    /// to the headroom left under the cap, so a spawn never overshoots it.
    /// </summary>
    /// <param name="living">How many already stand in the area's own ground.</param>
    /// <param name="cap">The ground's own ceiling, e.g. <c>ModConfig.HuntSpawnCap.Value</c>.</param>
    /// <param name="groupMin">The entry's own minimum: <c>SpawnData.m_groupSizeMin</c>.</param>
    /// <param name="groupMax">The entry's own maximum: <c>SpawnData.m_groupSizeMax</c>.</param>
    /// <param name="roll">A draw in <c>[0, 1)</c>; pass <c>Random.value</c> in-game or a fixed value in a test.</param>
    /// <returns>Zero if the ground is already full; otherwise a count in <c>[max(1, min(min,max)), max]</c>, clamped to the headroom.</returns>
    internal static int GroupSize(int living, int cap, int groupMin, int groupMax, double roll)
    {
        // A negative living count is read as zero, so a bad count cannot grow the headroom past
        // the cap.
        int room = cap - Math.Max(0, living);
        if (room <= 0) return 0;
        // Minimum and maximum may come reversed; order them rather than trust them.
        int lo = Math.Max(1, Math.Min(groupMin, groupMax));
        int hi = Math.Max(lo, Math.Max(groupMin, groupMax));
        // Clamped below 1 so a roll of 1 cannot reach hi + 1; with lo 2, hi 4 and roll 0.5, draw
        // is 2 + (int)(3 × 0.5) = 3.
        double clamped = Math.Min(0.999999, Math.Max(0.0, roll));
        int draw = lo + (int)((hi - lo + 1) * clamped);
        // With cap 10 and 8 living, a draw of 3 becomes 2.
        return Math.Min(draw, room);
    }
}

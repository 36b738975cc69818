using System.Collections.Generic;

namespace Jalnolor.Jobs.Hunt;

/// <summary>
/// Where to come back for what an animal left. A site marks ground (not an
/// animal) because the animal is gone by the time anyone reads it.
/// Kept here, away from Unity and the game's types, because lifetime, order, and
/// what is worth taking are decided here; <see cref="LootSite"/> only stores them.
/// </summary>
internal static class LootSiteRules
{
    /// <summary>
    /// The most sites kept at once.
    /// </summary>
    internal const int MostSites = 4;

    /// <summary>
    /// Records a death, at most <see cref="MostSites"/> of them; when over the
    /// cap, the oldest are dropped.
    /// </summary>
    internal static void Add(List<LootSite> sites, float x, float y, float z, float until,
        List<string>? drops = null)
    {
        // A null list is ignored, not an error.
        if (sites == null) return;
        // Sites go on the end, so index 0 is always the oldest.
        sites.Add(new LootSite { X = x, Y = y, Z = z, Until = until, Drops = drops });
        // Over the cap: the oldest go - arriving at drops the world has
        // already taken back is what this whole limit exists to prevent.
        while (sites.Count > MostSites) sites.RemoveAt(0);
    }

    /// <summary>Forget those whose drops are gone - running out of these is meant to happen.</summary>
    internal static void Prune(List<LootSite> sites, float now)
    {
        if (sites == null) return;
        // A site stays on through the moment `now` equals Until and is dropped only after it.
        sites.RemoveAll(site => now > site.Until);
    }

    /// <summary>Something worth going back to find: an item on the site's drop list.</summary>
    internal static bool Takes(string? item, List<string>? drops) =>
        !string.IsNullOrEmpty(item) && drops != null && drops.Contains(item);

    /// <summary>
    /// Unless under attack, open sites are gone back to first.
    /// </summary>
    internal static bool GatherFirst(bool attacked, int sites) =>
        !attacked && sites > 0;
}

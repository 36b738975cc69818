using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.KeepAlive;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Hunt;

/// <summary>
/// Puts game back on the ground for hunters, and no more than that.
///
/// There is a cap on the wildlife counted in the area, so the count cannot run
/// away, and the spawn uses the game's own <c>SpawnData</c> for that ground, so
/// every animal that appears is one the game could have brought there itself.
/// </summary>
internal static class HuntSpawner
{
    /// Never spawn on top of the hunter.
    private const float ClearOfHunter = 20f;
    /// <summary>
    /// Attempts at a spawn point per top-up; when all of them land on bad ground, nothing spawns
    /// and the interval is still spent.
    /// </summary>
    private const int Tries = 8;

    /// <summary>
    /// Next allowed top-up time, keyed by each ground's centre rounded to whole metres, so two
    /// grounds whose centres round alike share one timer.
    /// </summary>
    private static readonly Dictionary<Vector3Int, float> NextAt = new();

    /// <summary>The spawner entries eligible on the chosen ground, weighted by their chance.</summary>
    private static readonly List<SpawnSystem.SpawnData> Candidates = new();

    /// <summary>
    /// The chance, in percent, for a fresh animal to go one level higher, tried
    /// again for each further level up to the entry's maximum.
    /// </summary>
    private const float LevelUpChance = 10f;

    /// <summary>Players and ships are never spawned on top of.</summary>
    private const float ClearOfPlayers = 40f;

    /// <summary>Reused by <see cref="Living"/>; cleared for every zone it reads.</summary>
    private static readonly List<ZDO> Records = new();
    /// <summary>
    /// Handed to FindObjects with Records and cleared with it for every zone, so one zone's visits
    /// do not hide another's objects.
    /// </summary>
    private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new();

    /// <summary>
    /// Cleared on world reset, so timers from an earlier world never hold back a new one.
    /// </summary>
    static HuntSpawner() =>
        WorldScoped.OnReset(NextAt.Clear);

    /// <summary>
    /// Called while a hunter is hunting. Rate-limited per ground unless forced.
    /// </summary>
    internal static void TopUp(Villager hunter, WorkArea area, List<string>? wanted, bool force = false)
    {
        // Both settings must be on; turning off either one stops every top-up, forced ones
        // included.
        if (hunter == null || !ModConfig.HuntSpawnEnabled.Value
            || !ModConfig.HuntLoadsWildlife.Value) return;
        VillagerState who = hunter.State;

        // A hunter out with a party tops up only where the party breeds game and
        // has settled, not while it is travelling.
        if (who.IsValid && who.InAParty)
        {
            if (!who.PartyFacts.BreedsGame) return;
            // A party whose site cannot be found is treated like one on the move, and no game is
            // spawned.
            if (!Party.PartyMembership.TryLocate(who, out var site) || site.Travelling) return;
        }
        // Spawning is server-only; a client would make objects the server never counts.
        if (ZNet.instance == null || !ZNet.instance.IsServer()
            || ZoneSystem.instance == null || WorldGenerator.instance == null) return;

        Vector3Int hearth = Vector3Int.RoundToInt(area.Centre);

        // One top-up per ground per interval, unless forced.
        if (!force && NextAt.TryGetValue(hearth, out float next) && Time.time < next) return;
        // A crude bound on the map: past 256 grounds every timer resets at once, so each ground
        // may top up again straight away.
        if (NextAt.Count > 256) NextAt.Clear();
        // The timer is set before the spawn runs, so a failed or empty spawn still waits out the
        // whole interval.
        NextAt[hearth] = Time.time + ModConfig.HuntSpawnSeconds.Value;

        // A throw here is only logged, so one bad prefab or entry cannot break the hunter's work
        // loop.
        try { Spawn(hunter, area, wanted, force); }
        catch (System.Exception e) { Chatter.Warn("[hunt] spawn", $"[hunt] a hunting ground could not be topped up: {e.Message}"); }
    }

    private static void Spawn(Villager hunter, WorkArea area, List<string>? wanted, bool forced)
    {
        // Counted before anything else, so a full ground costs no ground search or table scan.
        int living = Living(area);
        int cap = ModConfig.HuntSpawnCap.Value;
        if (living >= cap) return;

        if (!PointFor(hunter.transform.position, area, out var point, out float ground)) return;

        int biome = (int)WorldGenerator.instance.GetBiome(point);
        int biomeArea = (int)WorldGenerator.instance.GetBiomeArea(point);
        bool day = EnvMan.IsDay();
        float sea = ZoneSystem.instance.m_waterLevel;
        // Altitudes in the spawn data are measured from sea level; with sea at 30 and ground at
        // 42, altitude is 12.
        float altitude = ground - sea;
        string? environment = EnvMan.instance != null
            ? EnvMan.instance.GetCurrentEnvironment()?.m_name : null;

        Candidates.Clear();
        float totalWeight = 0f;

        // The ground answers with its own table of animals: the game's own spawn
        // lists, no other data file.
        SpawnSystem manager = ZoneSystem.instance.m_zoneCtrlPrefab != null
            ? ZoneSystem.instance.m_zoneCtrlPrefab.GetComponent<SpawnSystem>() : null;
        // With no SpawnSystem on the zone controller there is no table to draw from, so nothing
        // spawns.
        if (manager == null) return;
        foreach (var list in manager.m_spawnLists)
        {
            if (list == null) continue;
            foreach (var entry in list.m_spawners)
            {
                if (entry?.m_prefab == null) continue;
                SpawnFacts facts = Facts(entry, environment);
                if (!HuntSpawnRules.Fits(facts, biome, biomeArea, day, altitude)) continue;
                // What is wanted narrows the field: an animal does not spawn when
                // nothing it drops is wanted.
                if (wanted != null && wanted.Count > 0 && !Drops(entry.m_prefab, wanted)) continue;

                Candidates.Add(entry);
                // The floor of 1 lets an entry with zero or negative chance still be picked now
                // and then.
                totalWeight += Mathf.Max(1f, entry.m_spawnChance);
            }
        }
        if (Candidates.Count == 0) return;

        // Weighted by spawn chance, each entry counting at least 1.
        float pick = UnityEngine.Random.value * totalWeight;
        // Defaults to the last entry, so float rounding that leaves pick a little above zero still
        // picks something.
        SpawnSystem.SpawnData chosen = Candidates[Candidates.Count - 1];
        foreach (var entry in Candidates)
        {
            pick -= Mathf.Max(1f, entry.m_spawnChance);
            // With weights 3 and 1 and a total of 4, a pick of 2.5 falls to the first entry and
            // 3.5 to the second.
            if (pick > 0f) continue;
            chosen = entry;
            break;
        }

        // GroupSize keeps the count inside the cap's headroom, so living plus n never goes past
        // the cap.
        int n = HuntSpawnRules.GroupSize(living, cap, chosen.m_groupSizeMin, chosen.m_groupSizeMax,
            UnityEngine.Random.value);
        int made = 0;
        for (int i = 0; i < n; i++)
        {
            // The first of the group stands on the checked point; the rest spread within the
            // entry's group radius.
            Vector2 scatter = i == 0 ? Vector2.zero
                : UnityEngine.Random.insideUnitCircle * Mathf.Max(0f, chosen.m_groupRadius);
            Vector3 at = point + new Vector3(scatter.x, 0f, scatter.y);
            // Each scattered spot is checked again, because the scatter can carry it off good
            // ground.
            if (!ZoneSystem.instance.GetSolidHeight(at, out float here, 1000)) continue;
            if (!GoodGround(at, here)) continue;

            at.y = here + Mathf.Max(0f, chosen.m_groundOffset);
            var beast = UnityEngine.Object.Instantiate(chosen.m_prefab, at,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            // Counts only what was made; spots that were skipped shrink the group and are not
            // retried.
            made++;

            // A level drawn within the entry's level band: a 10% chance for each
            // further level above its minimum.
            if (beast.TryGetComponent<Character>(out var c))
            {
                // Levels start at 1 or more even when the entry's minimum is 0.
                int level = Mathf.Max(1, chosen.m_minLevel);
                while (level < chosen.m_maxLevel && UnityEngine.Random.Range(0f, 100f) < LevelUpChance) level++;
                // Level 1 is left as it came from the prefab, so SetLevel is only called for
                // levels above 1.
                if (level > 1) c.SetLevel(level);
            }

            // An animal whose entry does not spawn by day leaves again in daylight.
            if (!chosen.m_spawnAtDay && beast.TryGetComponent<MonsterAI>(out var ai))
                ai.SetDespawnInDay(true);
        }
        // Also reached when every spot failed; in that case nothing is logged.
        if (made > 0)
            Log.Info($"[hunt] {hunter.DisplayName()}'s ground ({area.Name}) gained {made} {chosen.m_prefab.name} ({living} there{(forced ? ", at the start of its turn" : "")})");
    }

    /// <summary>A spawn entry only counts if it drops what the colony wants.</summary>
    private static bool Drops(GameObject? prefab, List<string> wanted)
    {
        if (prefab == null || !prefab.TryGetComponent<CharacterDrop>(out var drop)
            || drop.m_drops == null) return false;
        foreach (CharacterDrop.Drop d in drop.m_drops)
            if (d?.m_prefab != null && wanted.Contains(d.m_prefab.name)) return true;
        return false;
    }

    private static int Living(WorkArea area)
    {
        if (ZDOMan.instance == null) return 0;

        // The area's square is turned into zones, so every zone the circle touches is read;
        // Contains then drops objects outside the circle.
        Vector2s lo = ZoneSystem.GetZone(area.Centre - new Vector3(area.Radius, 0f, area.Radius));
        Vector2s hi = ZoneSystem.GetZone(area.Centre + new Vector3(area.Radius, 0f, area.Radius));
        int living = 0;

        for (int x = lo.x; x <= hi.x; x++)
            for (int y = lo.y; y <= hi.y; y++)
            {
                Records.Clear(); Visited.Clear();
                ZDOMan.instance.FindObjects(new Vector2s(x, y), Records, Visited);
                foreach (ZDO zdo in Records)
                {
                    int prefabHash = zdo.GetPrefab();
                    // Only prefabs LoadAllowlist calls creatures are counted; anything else in the
                    // zone never counts toward the cap.
                    if (!LoadAllowlist.IsCreature(prefabHash)) continue; // not a creature
                    if (LoadAllowlist.IsVillager(prefabHash)) continue;      // a villager is not wildlife
                    if (zdo.GetBool(ZDOVars.s_tamed, false)) continue;       // someone's own
                    if (area.Contains(zdo.GetPosition())) living++;
                }
            }
        return living;
    }

    /// <summary>
    /// What a spawn entry is read from: the game's own fields, taken here.
    /// `requiredEnvironments` against the live environment and `requiredGlobalKey`
    /// against the server's keys.
    /// </summary>
    private static SpawnFacts Facts(SpawnSystem.SpawnData entry, string? environment)
    {
        // The prefab's Character, not a live one; a prefab without one is never game.
        var prefab = entry.m_prefab.GetComponent<Character>();
        // Players, bosses and the player faction are left out, so a top-up never raises a fight
        // the hunt was not meant for.
        bool isGame = prefab != null && prefab is not Player && !prefab.m_boss
            && prefab.m_faction != Character.Faction.Players
            // It must carry an AI of its own.
            && entry.m_prefab.GetComponent<BaseAI>() != null;
        // An entry with no environment list fits every weather; one with a list needs the current
        // environment named in it.
        bool envOk = entry.m_requiredEnvironments == null
            || entry.m_requiredEnvironments.Count == 0
            || (environment != null && entry.m_requiredEnvironments.Contains(environment));

        return new SpawnFacts
        {
            Enabled = entry.m_enabled && !entry.m_devDisabled,
            Biomes = (int)entry.m_biome,
            BiomeAreas = (int)entry.m_biomeArea,
            // In lava and not outside it means lava-only.
            LavaOnly = entry.m_inLava && !entry.m_outsideLava,
            AtDay = entry.m_spawnAtDay,
            AtNight = entry.m_spawnAtNight,
            MinAltitude = entry.m_minAltitude,
            MaxAltitude = entry.m_maxAltitude,
            NeedsKey = !string.IsNullOrEmpty(entry.m_requiredGlobalKey),
            HasKey = !string.IsNullOrEmpty(entry.m_requiredGlobalKey)
                && ZoneSystem.instance.GetGlobalKey(entry.m_requiredGlobalKey),
            NeedsEvent = !string.IsNullOrEmpty(entry.m_requiredPersistentEvent),
            EnvironmentOk = envOk,
            AtSea = entry.m_minOceanDepth > 0f || entry.m_maxOceanDepth > 0f,
            IsGame = isGame,
        };
    }

    /// <summary>Ground a spawn would go on: near, dry, firm, and with no one close.</summary>
    private static bool PointFor(Vector3 hunter, WorkArea area, out Vector3 point, out float ground)
    {
        // On a small ground the hunter's clearance shrinks to half the radius; at radius 30 it is
        // 15, not 20, so points can still be found.
        float clear = Mathf.Min(ClearOfHunter, area.Radius * 0.5f);
        for (int i = 0; i < Tries; i++)
        {
            // Points are drawn at most 90% of the radius out, keeping spawns away from the very
            // edge of the area.
            Vector2 a = UnityEngine.Random.insideUnitCircle * area.Radius * 0.9f;
            point = area.Centre + new Vector3(a.x, 0f, a.y);
            if (Utils.DistanceXZ(point, hunter) < clear) continue;
            if (!ZoneSystem.instance.GetSolidHeight(point, out ground, 1000)) continue;
            if (!GoodGround(point, ground)) continue;

            point.y = ground;
            return true;
        }
        // The out values are zeroed on failure, but callers must check the return value.
        point = Vector3.zero;
        ground = 0f;
        return false;
    }

    /// <summary>
    /// Ground an animal may land on: loaded, dry, free of structures, warded
    /// areas, anyone's hearth ring, and players close by.
    /// </summary>
    private static bool GoodGround(Vector3 point, float ground)
    {
        // Only loaded ground: anything spawned outside FarGround is refused.
        if (!FarGround.Contains(point)) return false;
        // Half a metre above water at least, so an animal is not dropped into shallows.
        if (ground < ZoneSystem.instance.m_waterLevel + 0.5f) return false;   // a swimmer is not a hunt
        var topped = new Vector3(point.x, ground, point.z);
        if (ZoneSystem.instance.IsBlocked(topped)) return false;              // something is built on it
        if (InsideAHearthCircle(topped)) return false;                        // a pack need not walk in
        // A player's warded base counts as off limits, just like a hearth ring.
        if (EffectArea.IsPointInsideArea(topped, EffectArea.Type.PlayerBase) != null) return false;
        return !NearAPlayer(topped);
    }

    private static bool NearAPlayer(Vector3 point)
    {
        foreach (var p in Player.GetAllPlayers())
            if (p != null && Vector3.Distance(p.transform.position, point) < ClearOfPlayers) return true;
        if (ZNet.instance == null) return false;
        // Peers are checked as well as local players, since on a dedicated server GetAllPlayers
        // can miss distant clients.
        foreach (var peer in ZNet.instance.GetPeers())
            if (peer != null && Vector3.Distance(peer.GetRefPos(), point) < ClearOfPlayers) return true;
        return false;
    }

    private static bool InsideAHearthCircle(Vector3 point)
    {
        foreach (var colony in Colony.Instances)
            if (colony != null && colony.AtHearth(point)) return true;
        return false;
    }
}

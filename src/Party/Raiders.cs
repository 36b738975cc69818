namespace Jalnolor.Party;

using System;
using System.Collections.Generic;
using System.Globalization;
using Colonies;
using Core;
using Patches;
using UnityEngine;
using Villagers;
using Voyages;
using Log = Jalnolor.Core.Log;
using UnityObject = UnityEngine.Object;

/// <summary>
/// A party that has come to kill something: a boat and a crew of villager characters, told
/// apart from everyone else by a key on their own records. Spawns them, and sweeps away the
/// ones that are no longer needed.
/// </summary>
internal sealed class Raiders : MonoBehaviour
{
    const float BeatSeconds = 10f;

    /// <summary>
    /// The first sweep is the loading sweep and clears every raider record it finds.
    /// </summary>
    const float SettleSeconds = 10f;      // before the first sweep
    const float ContactSeconds = 30f;

    /// <summary>
    /// Stable hashes, so the keys read back the same after a restart.
    /// </summary>
    static readonly int Key = StringExtensionMethods.GetStableHashCode("jalnolor.raider");
    static readonly int BornKey = StringExtensionMethods.GetStableHashCode("jalnolor.raider.born");
    static readonly int PreyKey = StringExtensionMethods.GetStableHashCode("jalnolor.raider.prey");

    /// <summary>
    /// 0 means no prey was set.
    /// </summary>
    internal static long PreyOf(ZDO ship) => ship?.GetLong(PreyKey, 0L) ?? 0L;

    /// <summary>Raider ships put out this session that are still in the world.</summary>
    internal static readonly HashSet<ZDOID> Hunting = new();

    static readonly int CrewPrefab = StringExtensionMethods.GetStableHashCode("Jalnolor_Villager");

    static internal bool Is(ZDO record) => record?.GetBool(Key, false) ?? false;

    /// <summary>A raider's boat, not one of its crew.</summary>
    static internal bool IsShip(ZDO record) => Is(record) && record.GetPrefab() != CrewPrefab;

    float _next;
    bool _swept;

    static readonly Dictionary<ZDOID, double> EmptySince = new();

    static internal void Mark(ZDO record)
    {
        if (record == null) return;
        record.Set(Key, true);
        record.Set(BornKey, (long)WorldClock.Now); // a load resets Time.time, not the record
    }

    internal static void Register(GameObject host) => host.AddComponent<Raiders>();

    /// <summary>
    /// Put a raider boat and its crew in the world, the crew carrying the given kit, and set
    /// them sailing. Returns the boat's id, or none when a prefab is missing.
    /// </summary>
    internal static ZDOID Spawn(Vector3 at, Quaternion facing, string shipPrefab, int crew,
                                    IList<string> kit, List<ZDOID> made, long prey = 0L)
    {
        var shipObj = ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab(string.IsNullOrEmpty(shipPrefab) ? "Karve" : shipPrefab) : null;
        // An unknown prefab name also falls back to Karve.
        if (shipObj == null && ZNetScene.instance != null) shipObj = ZNetScene.instance.GetPrefab("Karve");
        var crewObj = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Jalnolor_Villager") : null;
        if (shipObj == null || crewObj == null) return ZDOID.None;

        var shipGo = UnityObject.Instantiate(shipObj,
                         new Vector3(at.x, WorldChart.Water, at.z), facing);
        var ship = Core.Records.ZdoOf(shipGo);
        if (ship == null) return ZDOID.None;
        Mark(ship);

        // The player the party is after.
        if (prey != 0L) ship.Set(PreyKey, prey);

        var missing = new List<string>();
        // With 4 aboard the offsets along the bow are -2, -1, 0 and 1 m, 1.5 m up.
        for (int i = 0; i < crew; i++)
        {
            // Stood a metre apart along the boat.
            var go = UnityObject.Instantiate(crewObj,
                         shipGo.transform.position + Vector3.up * 1.5f + shipGo.transform.forward * (i - crew / 2f),
                         facing);
            // A crewman without a valid view is skipped, so fewer than asked may be made.
            if (!go.TryGetComponent<ZNetView>(out var nv) || !nv.IsValid()) continue;

            var r = nv.GetZDO();
            Mark(r);
            var vs = new VillagerState(r);
            vs.SetStance(Stance.Aggressive);
            vs.SetAboard(ship.m_uid);

            // The kit goes into the stored gear.
            var inv = GearStore.Stored(r);
            // A null kit leaves the crew bare.
            foreach (string n in kit ?? new string[0])
            {
                var p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(n) : null;
                if (p == null || !p.TryGetComponent<ItemDrop>(out var drop))
                {
                    // Missing names are taken from the first crewman only, so each is logged once.
                    if (i == 0) missing.Add(n);
                    continue;
                }
                // Each crewman gets his own clone with a stack of one.
                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = p;
                item.m_stack = 1;
                inv.AddItem(item);
            }
            GearStore.Persist(inv, nv);
            made?.Add(r.m_uid);
        }

        // They are sailing from the first second, so the voyage is recorded at once, with
        // the first of the crew at the helm.
        var v = new VoyageRecord
        {
            Kind = VoyageKind.Raid, Phase = VoyagePhase.Sailing, Since = WorldClock.Now,
        };
        // Without a made list the voyage carries no crew and no helmsman.
        if (made != null) v.Crew.AddRange(made);
        v.Helmsman = made != null && made.Count > 0 ? made[0] : ZDOID.None;
        Voyages.Voyages.Carry(ship, Voyages.Voyages.Encode(v), VoyagePhase.Sailing);
        for (int i = 0; made != null && i < made.Count; i++)
            new VillagerState(Core.Records.Zdo(made[i])).SetVoyage(ship.m_uid, i == 0);

        Hunting.Add(ship.m_uid);
        Log.Info($"[raid] a raider {shipObj.name} {ship.m_uid.ID} with {made?.Count ?? crew} aboard " +
                 $"at ({at.x:0}, {at.z:0}), kitted {string.Join(", ", kit ?? new string[0])}" +
                 (missing.Count > 0 ? " - no such item: " + string.Join(", ", missing) : string.Empty));
        return ship.m_uid;
    }

    /// <summary>
    /// The raider ship nearest to a point, as prefab|distance|what each of its crew wears on
    /// the chest|x|z - or "none" when there is none.
    /// </summary>
    internal static string Describe(Vector3 at)
    {
        ZDO best = null;
        // Collect overwrites found, so each prefab's results are read before the next call.
        foreach (string prefab in Voyages.Boats.PrefabNames)
        {
            Collect(prefab);
            foreach (var z in found)
                if (best == null || Utils.DistanceXZ(z.GetPosition(), at) < Utils.DistanceXZ(best.GetPosition(), at)) best = z;
        }
        if (best == null) return "none";

        var crew = new List<string>();
        Collect("Jalnolor_Villager");
        foreach (var z in found)
        {
            if (new VillagerState(z).AboardShip != best.m_uid) continue;
            int helmet = z.GetInt(ZDOVars.s_chestItem);
            var item = helmet != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(helmet) : null;
            // A crewman with nothing on the chest shows as bare.
            crew.Add(item != null ? item.name : "bare");
        }

        var pr = ZNetScene.instance.GetPrefab(best.GetPrefab());
        var p = best.GetPosition();
        // Invariant culture keeps a decimal comma out of the coordinates.
        return (pr != null ? pr.name : "?") + "|" + $"{Utils.DistanceXZ(p, at):0}" + "|" +
               string.Join(";", crew) + "|" +
               p.x.ToString("0.#", CultureInfo.InvariantCulture) + "|" +
               p.z.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// How many raider ships are afloat, and how many of those are within <paramref name="meters"/>
    /// of the point - what the director asks before putting another one out.
    /// </summary>
    internal static int Afloat(Vector3 at, float meters, out int near)
    {
        near = 0;
        int all = 0;
        // Every marked record of a boat prefab counts, whatever its crew.
        foreach (string prefab in Voyages.Boats.PrefabNames)
        {
            Collect(prefab);
            foreach (var z in found)
            {
                all++;
                if (Utils.DistanceXZ(z.GetPosition(), at) <= meters) near++;
            }
        }
        return all;
    }

    float _up = -1f;

    void Update()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
        {
            // Leaving the server role resets everything, so the next session settles and runs a
            // loading sweep again.
            _up = -1f;
            _swept = false;
            EmptySince.Clear();
            Hunting.Clear();
            return;
        }
        if (_up < 0f) _up = Time.time;
        if (Time.time - _up < SettleSeconds || Time.time < _next) return;
        _next = Time.time + BeatSeconds;

        // Only the first sweep of a server session passes loading as true.
        Guarded.Watch("Raiders.Sweep", Sweep, !_swept);
        _swept = true;
    }

    /// <summary>What the last <c>Collect</c> found.</summary>
    static readonly List<ZDO> found = new();

    static void Sweep(bool loading)
    {
        double now = WorldClock.Now;
        var removed = new List<ZDOID>();

        Collect("Jalnolor_Villager");
        // Copied because the next Collect overwrites found.
        var all = new List<ZDO>(found);

        // How many of the crew are alive aboard each ship, counted from their records.
        var live = new Dictionary<ZDOID, int>();
        // A crewman counts toward his ship as long as his record exists.
        foreach (var z in all)
        {
            var ship = new VillagerState(z).AboardShip;
            if (ship.IsNone()) continue;
            live[ship] = live.TryGetValue(ship, out int n) ? n + 1 : 1;
        }

        var scows = new List<ZDO>();
        foreach (string prefab in Voyages.Boats.PrefabNames)
        {
            Collect(prefab);
            scows.AddRange(found);
        }
        foreach (var z in scows)
        {
            int crew = live.TryGetValue(z.m_uid, out int n) ? n : 0;
            // The empty clock starts the first beat a ship is seen empty and stops once anyone is
            // back aboard: empty since 1000 s, at 1070 s EmptyFor is 70 s, past the 60 s limit.
            if (crew > 0) EmptySince.Remove(z.m_uid);
            else if (!EmptySince.ContainsKey(z.m_uid)) EmptySince[z.m_uid] = now;

            var ship = new RaiderFacts
            {
                Ship = true,
                Age = now - z.GetLong(BornKey),
                NearestPlayer = NearestTo(z),
                CrewAlive = crew,
                EmptyFor = crew > 0 ? 0d : now - EmptySince[z.m_uid],
            };
            var why = RaiderRules.Why(ship, loading);
            if (why == null) continue;

            removed.Add(z.m_uid);
            Log.Info($"[raid] clearing raider ship {z.m_uid.ID} at {z.GetPosition():F0}: {why} (age {ship.Age:0}s, nearest player {ship.NearestPlayer:0} m, {crew} alive aboard)" +
                     (why == "nobody near" ? " - players: " + Core.PlayersNear.Describe(z.GetPosition()) : string.Empty));
        }

        // Crew are judged after the ships, so the crew of a ship removed in this same sweep go
        // with it.
        foreach (var z in all)
        {
            var ship = new VillagerState(z).AboardShip;
            // NearestPlayer is 0 for crew, so distance alone never removes a crewman; Ship stays
            // false.
            var facts = new RaiderFacts
            {
                Age = now - z.GetLong(BornKey),
                NearestPlayer = 0f,
                ShipExists = !ship.IsNone() && Core.Records.Zdo(ship) != null && !removed.Contains(ship),
            };
            var why = RaiderRules.Why(facts, loading);
            if (why == null) continue;

            removed.Add(z.m_uid);
            if (!loading)
                Log.Info($"[raid] clearing raider {z.m_uid.ID}: {why} (aboard {ship.ID}, nearest player {facts.NearestPlayer:0} m)");
        }

        int deleted = 0;
        foreach (var id in removed)
        {
            EmptySince.Remove(id);
            // Only records that Ownership.Remove reports as removed are counted.
            if (Core.Ownership.Remove(id)) deleted++;
        }
        if (deleted > 0) Log.Info($"[raid] cleared {deleted} raider record(s){(loading ? " left from before the load" : string.Empty)}");

        // Drops ids whose records went away by other means; the key list is copied because entries
        // are removed while looping.
        Hunting.RemoveWhere(id => Core.Records.Zdo(id) == null);
        foreach (var id in new List<ZDOID>(EmptySince.Keys))
            if (Core.Records.Zdo(id) == null) EmptySince.Remove(id);
    }

    static float NearestTo(ZDO ship)
    {
        // A ship that has been in a fight lately counts as near; otherwise the nearest
        // player, or its prey's deck when that is nearer.
        if (RaidPursuit.SinceContact(ship.m_uid) < ContactSeconds) return 0f;
        float land = Core.PlayersNear.Nearest(ship.GetPosition());
        var prey = PartyMembership.DeckOf(PreyOf(ship));
        // Taking the smaller keeps a ship close to its prey from being cleared while other players
        // are far.
        return prey != null ? UnityEngine.Mathf.Min(land, Utils.DistanceXZ(prey.GetPosition(), ship.GetPosition())) : land;
    }

    static void Collect(string prefab)
    {
        found.Clear();
        var list = new List<ZDO>();
        int t = 0;
        int guard = 0;
        // The call returns true once the whole scan is done; 10000 calls is the cap, so it cannot
        // loop forever.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, list, ref t))
        {
            if (++guard > 10000) break;
        }
        // Only valid records carrying the raider key are kept.
        foreach (var z in list)
            if (z != null && z.IsValid() && Is(z)) found.Add(z);
    }
}

using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Villagers
{
    /// <summary>
    /// Server-side watch that wakes dead villagers whose time has come, one colony at a time, every
    /// few seconds.
    /// </summary>
    internal sealed class RevivalDriver : MonoBehaviour
    {
        // <summary>
        // Seconds between wake scans. Dying is rare and revival is patient, so a watch over every living
        // colony a few times a minute costs nothing.
        // </summary>
        private const float ScanSeconds = 5f;

        // <summary>
        // Scans to spend failing to find a walkable seat before waking one on the hearth's own height. A
        // sink or a cliff can leave no dry foothold on that column, and the person coming back to life
        // matters more than their posture on arrival.
        // </summary>
        private const int ScansBeforeGivingGround = 12;

        /// <summary>
        /// Zero on a fresh component, so the first Update scans at once.
        /// </summary>
        private float _nextScan;

        // Failed scans per dead villager, counted toward giving ground.
        private static readonly Dictionary<ZDOID, int> Stuck = new Dictionary<ZDOID, int>();

        /// <summary>
        /// Scan counts key on world identities, so they are dropped when the world resets rather
        /// than carried into another one.
        /// </summary>
        static RevivalDriver() => WorldScoped.OnReset(Stuck.Clear);

        internal static void Register(GameObject host)
        {
            host.AddComponent<RevivalDriver>();
        }

        private void Update()
        {
            // Throttled by game time: the frame check is cheap, and the scan runs at most once per
            // ScanSeconds.
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + ScanSeconds;

            // Only the server wakes villagers. Clients would otherwise each spawn a copy of the
            // same dead villager.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;

            double now = WorldClock.Now;

            foreach (Colony colony in Colony.Instances)
            {
                if (colony == null) continue;

                Wake(colony, now);
            }
        }

        private static void Wake(Colony colony, double now)
        {
            // The ledger is read once per colony and written back whole after each wake, so every
            // record woken in this pass is saved.
            List<DeathRecord> ledger = DeathLedger.Read(colony);

            foreach (DeathRecord record in ledger)
            {
                // Records already woken stay in the ledger and are skipped here; so are those
                // whose wake time has not come yet.
                if (record.Woken || !LedgerRules.Due(now, record.WakeAt)) continue;

                if (!WakesHere(colony, record)) continue;

                // A bed is the better place to wake up, falling back to the hearth a couple of paces out.
                if (!TryWakeSpot(colony, record, out Vector3 where, out StructureRecord bedHere))
                {
                    // A missing entry reads as zero, so the first failure counts as one. After 12
                    // failures the villager is woken on the fallback spot, about a minute at 5
                    // seconds a scan.
                    Stuck.TryGetValue(record.OldId, out int scans);
                    Stuck[record.OldId] = ++scans;

                    // Below the limit the record waits for the next scan with no other state
                    // touched.
                    if (scans < ScansBeforeGivingGround) continue;

                    where = colony.transform.position + colony.transform.forward * 3f;
                    // A forced wake never reclaims a bed, even if a bed was recorded.
                    bedHere = null;

                    Jalnolor.Core.Log.Info($"[death] {record.Name} found no ground for {scans} scans - " +
                        "waking at the hearth's own height");
                }

                // Cleared before the respawn attempt, so a failed respawn starts the count again
                // from zero.
                Stuck.Remove(record.OldId);

                Villager back = VillagerLifecycle.Respawn(colony, where, record);

                // A failed respawn leaves Woken false, so the record is retried on a later scan.
                if (back == null) continue;

                // Marked and written before any bed or party work, so a failure further down
                // cannot wake the same villager twice.
                record.Woken = true;

                DeathLedger.Write(colony, ledger);

                ChronicleLog.Event(colony.Id, $"{record.Name} is back on their feet");

                if (bedHere != null)
                {
                    // The respawned villager has a new identity, so the bed's sleeper must point
                    // at the new ZDO and not at OldId.
                    ZDO fresh = Records.ZdoOf(back);

                    if (fresh != null)
                    {
                        ZDOID woken = fresh.m_uid;

                        // Reclaim the recorded bed for the villager who came back from it.
                        string token = PersistentZdoReference.Ensure(fresh);

                        ColonyOperations.EditSettings(colony, bedHere.Id, s =>
                        {
                            s.Sleeper = woken;
                            s.SleeperToken = token;
                        });
                    }
                }

                Chatter.Say($"[death] woke {record.OldId}", $"{record.Name} is back on their feet");

                ZDO zdoRevived = Records.ZdoOf(back);

                long rejoined = Party.BandDeployment.RejoinAfterRevival(colony, zdoRevived);

                if (rejoined != 0L)
                {
                    Jalnolor.Core.Log.Info($"[death] {record.Name} rejoins their party with player {rejoined}");

                    Party.PartyMembership.SayToLeader(new VillagerState(zdoRevived), $"{record.Name} is back on their feet and coming to you.");
                }
            }
        }

        private static bool WakesHere(Colony colony, DeathRecord record)
        {
            // An empty home reference means no home base. ZDOID.None then matches no hearth.
            ZDOID homeBase = string.IsNullOrEmpty(record.HomeBase) ? ZDOID.None : PersistentZdoReference.Resolve(record.HomeBase, ZDOID.None);

            // Counts as the home colony only when the home base is a player hearth that belongs to
            // this colony.
            bool homeKolony = Kolony.IsPlayerHearth(Records.Zdo(homeBase)) && Kolony.Same(homeBase, colony.Id);

            return KolonyRules.WakesHere(homeKolony, homeBase == colony.Id, colony.State.KolonyId == colony.Id);
        }

        /// <summary>
        /// Where the body comes back: the bed it died in if that still stands, otherwise a free spot at the
        /// hearth. Returns false when neither exists to stand on, which waits a scan rather than waking
        /// someone into solid ground.
        /// </summary>
        private static bool TryWakeSpot(Colony colony, DeathRecord record, out Vector3 where, out StructureRecord bed)
        {
            where = Vector3.zero;
            // Only the first structure whose sleeper is the dead villager is considered. If its
            // piece is gone, the search stops and falls to the hearth instead of trying other
            // beds.
            bed = null;

            foreach (StructureRecord structure in colony.State.GetStructures())
            {
                if (structure.Settings.Sleeper != record.OldId) continue;

                ZDO place = Records.Zdo(structure.Id);

                if (place == null) break;

                bed = structure;
                where = place.GetPosition() + Vector3.up * 0.2f;

                return true;
            }

            // No bed: stand beside the hearth, once the ground around it is built to walk on.
            if (!Journey.GroundBuilt(new Circle(colony.transform.position, 8f), VillagerNav.Agent)) return false;

            // May still return false when no free spot exists beside the hearth.
            return VillagerLifecycle.StandBeside(colony, out where);
        }
    }
}

using System.Collections.Generic;
using Jalnolor.Core;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// Lets a hearth's registry go of the structures that are no longer in the world. A structure
    /// destroyed while this machine listens is taken off its hearth's list the next frame; one that
    /// went while nobody listened is found by the sweep.
    /// </summary>
    internal static class StructureReaper
    {
        /// <summary>The destroyed records that carried a hearth's stamp, and that hearth.</summary>
        private static readonly List<KeyValuePair<ZDOID, ZDOID>> Destroyed = new List<KeyValuePair<ZDOID, ZDOID>>();

        private static ZDOMan _heard;

        static StructureReaper()
        {
            WorldScoped.OnReset(Clear);
        }

        private static void Clear()
        {
            Destroyed.Clear();
            // Forgetting the manager lets Listen subscribe to the next world's.
            _heard = null;
        }

        /// <summary>Watches the ZDO manager for destroyed records, once per manager.</summary>
        internal static void Listen()
        {
            ZDOMan z = ZDOMan.instance;
            if (z == null || z == _heard) return;
            z.m_onZDODestroyed += OnDestroyed;
            _heard = z;
        }

        private static void OnDestroyed(ZDO zdo)
        {
            // Only the stamp is read here, inside the manager's own callback; the lists are
            // written on the next frame, outside it.
            ZDOID hearth = ColonyMembership.GetColony(zdo);
            if (hearth.IsNone() || Destroyed.Count >= 1024) return;
            Destroyed.Add(new KeyValuePair<ZDOID, ZDOID>(zdo.m_uid, hearth));
        }

        /// <summary>
        /// Takes what was destroyed since the last call off its hearth's list. A villager carries
        /// the same stamp but is in no structure list, so nothing is written for one.
        /// </summary>
        internal static void TakeDestroyed()
        {
            if (Destroyed.Count == 0) return;
            Dictionary<ZDOID, HashSet<ZDOID>> byHearth = new Dictionary<ZDOID, HashSet<ZDOID>>();
            foreach (KeyValuePair<ZDOID, ZDOID> gone in Destroyed)
            {
                if (!byHearth.TryGetValue(gone.Value, out HashSet<ZDOID> ids)) byHearth[gone.Value] = ids = new HashSet<ZDOID>();
                ids.Add(gone.Key);
            }
            Destroyed.Clear();

            foreach (KeyValuePair<ZDOID, HashSet<ZDOID>> hearth in byHearth)
            {
                ZDO record = Records.Zdo(hearth.Key);
                // A hearth that went too lets go of its list on its own.
                if (record == null) continue;
                Drop(new ColonyState(record), record, hearth.Value.Contains, "destroyed");
            }
        }

        /// <summary>
        /// Takes off the hearth's list every structure whose record the world no longer holds.
        /// Meant for the server, where every record of the world is held; a client would take the
        /// ones merely far away for gone.
        /// </summary>
        internal static void Sweep(Colony colony)
        {
            if (colony == null || ZDOMan.instance == null) return;
            ColonyState state = colony.State;
            ZDO record = state.Raw;
            if (record == null) return;
            Drop(state, record, id => Records.Zdo(id) == null, "gone from the world");
        }

        private static void Drop(ColonyState state, ZDO record, System.Predicate<ZDOID> gone, string why)
        {
            List<StructureRecord> structures = state.GetStructures();
            List<StructureRecord> lost = structures.FindAll(r => gone(r.Id));
            // Nothing is written when nothing went, so the revision stays where it was.
            if (lost.Count == 0 || !Ownership.Edit(record)) return;
            structures.RemoveAll(r => gone(r.Id));
            state.SetStructures(structures);
            foreach (StructureRecord one in lost)
            {
                Log.Info($"[structures] {state.Name}: {one.Name} ({one.Prefab}) is {why} - no longer registered");
            }
        }
    }
}

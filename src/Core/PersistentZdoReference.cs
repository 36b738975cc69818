using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Core
{
    // A name for a record that outlives its ZDOID. The id the game hands out may change from one
    // session to the next; the name is kept in the record itself, so it comes back with the world.
    internal static class PersistentZdoReference
    {
        private static readonly int Key = StringExtensionMethods.GetStableHashCode("jalnolor.persistent-id.v1");

        // Where each name was last seen. An entry is checked against the record before it is
        // trusted, so a stale one costs a look-up and nothing more.
        private static readonly Dictionary<string, ZDOID> Seen = new Dictionary<string, ZDOID>();

        // The world the last scan read, and when the next one may run.
        private static ZDOMan _scannedFor;
        private static float _nextScan;

        static PersistentZdoReference()
        {
            WorldScoped.OnReset(Clear);
        }

        private static void Clear()
        {
            Seen.Clear();
            _scannedFor = null;
            _nextScan = 0f;
        }

        // The record's name, or null when it has none yet.
        internal static string Get(ZDO zdo)
        {
            if (zdo == null) return null;
            string reference = zdo.GetString(Key, string.Empty);
            return reference.Length > 0 ? reference : null;
        }

        // The record's name, given a new one when it has none. Null only for no record.
        internal static string Ensure(ZDO zdo)
        {
            if (zdo == null) return null;
            string reference = Get(zdo);
            if (reference != null) return reference;
            reference = Guid.NewGuid().ToString("N");
            Adopt(zdo, reference);
            return reference;
        }

        // Puts a name the record had before (a villager back from the dead) on its new record.
        internal static void Adopt(ZDO zdo, string reference)
        {
            if (zdo == null || string.IsNullOrEmpty(reference)) return;
            zdo.Set(Key, reference);
            Seen[reference] = zdo.m_uid;
        }

        // The live record that carries the name. The hint is the id written beside the name: it
        // is tried first, and given back when the name is empty or found nowhere.
        internal static ZDOID Resolve(string reference, ZDOID hint = default)
        {
            if (string.IsNullOrEmpty(reference) || ZDOMan.instance == null) return hint;
            if (Holds(hint, reference))
            {
                Seen[reference] = hint;
                return hint;
            }
            if (Seen.TryGetValue(reference, out ZDOID id) && Holds(id, reference)) return id;

            Scan();
            return Seen.TryGetValue(reference, out id) && Holds(id, reference) ? id : hint;
        }

        private static bool Holds(ZDOID id, string reference)
        {
            ZDO zdo = Records.Zdo(id);
            return zdo != null && zdo.GetString(Key, string.Empty) == reference;
        }

        // Reads every named record of the world into Seen. Runs at most once a second, so a name
        // asked for every frame and found nowhere does not walk the whole world each time.
        private static void Scan()
        {
            if (_scannedFor == ZDOMan.instance && Time.time < _nextScan) return;
            _scannedFor = ZDOMan.instance;
            _nextScan = Time.time + 1f;

            foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, Key))
            {
                string reference = Get(ZDOMan.instance.GetZDO(id));
                if (reference != null) Seen[reference] = id;
            }
        }
    }
}

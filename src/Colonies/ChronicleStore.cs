/*
 * Keeps each colony's encoded chronicle page either on a separate persistent record with prefab 0,
 * tagged with the command centre's persistent reference, or on the command centre itself under its
 * own key. Find turns a command centre into its record through an index that Index rebuilds from
 * every tagged record. Get and Set both go through Find. When Set finds no record it calls Make,
 * which creates one and moves any page already on the command centre onto it. Repoint and Forget
 * keep the index in step when a record changes owner or is destroyed.
 */
using System;
using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Colonies
{
    // A colony's days, kept in a record of their own that names the
    // colony's command centre, so every copy of the world reads the
    // same page. Before such a record exists, or where none can be
    // made, the page is kept on the command centre itself.
    internal static class ChronicleStore
    {
        /// <summary>
        /// On a record, the value under this key is the owning command centre's persistent
        /// reference; Index and Find treat any record carrying it as a chronicle record.
        /// </summary>
        private const string OfKey = "jalnolor.ledger.chronicle-of";
        private static readonly int OfHash = OfKey.GetStableHashCode();
        /// <summary>
        /// TextHash holds the page on the separate record; HearthHash holds it on the command
        /// centre until Make moves it.
        /// </summary>
        private static readonly int TextHash = "jalnolor.ledger.chronicle".GetStableHashCode();
        private static readonly int HearthHash = "jalnolor.colony.chronicle.v1".GetStableHashCode();

        /// <summary>
        /// Maps a command centre's reference to its record id, beside the set of all record ids;
        /// Index rebuilds both together.
        /// </summary>
        private static readonly Dictionary<string, ZDOID> ByOwner =
            new Dictionary<string, ZDOID>();
        private static readonly HashSet<ZDOID> Ledgers = new HashSet<ZDOID>();
        /// <summary>
        /// Index rebuilds when ZDOMan.instance differs from _indexedFor, or once Time.time reaches
        /// _nextIndex, which it sets 60 seconds ahead.
        /// </summary>
        private static ZDOMan _indexedFor;
        private static float _nextIndex;

        internal static readonly Predicate<ZDO> Ledger = IsLedger;

        static ChronicleStore()
        {
            WorldScoped.OnReset(delegate
            {
                ByOwner.Clear();
                Ledgers.Clear();
                _indexedFor = null;
                _nextIndex = 0f;
            });
        }

        // ---- Read-only enumeration ---------------------------------

        // Whether any chronicle record exists in the loaded world.
        internal static bool Any
        {
            get
            {
                if (ZDOMan.instance == null) return false;
                if (_indexedFor != ZDOMan.instance) Index();
                return Ledgers.Count > 0;
            }
        }

        internal static bool IsLedger(ZDO zdo)
        {
            // Only prefab-0 records qualify, matching how Make creates them.
            if (zdo == null || zdo.GetPrefab() != 0 || ZDOMan.instance == null) return false;
            if (_indexedFor != ZDOMan.instance) Index();
            return Ledgers.Count > 0 && zdo.GetPrefab() == 0 && Ledgers.Contains(zdo.m_uid);
        }

        internal static string Get(ZDO capital)
        {
            if (capital == null) return string.Empty;

            // A command centre with a record reads only the record, and its own key only when none
            // is found; either way a missing page reads as empty.
            ZDO ledger = Find(capital);
            return ledger != null
                ? ledger.GetString(TextHash, string.Empty)
                : capital.GetString(HearthHash, string.Empty);
        }

        internal static void Set(ZDO capital, string text)
        {
            if (capital == null || ZDOMan.instance == null) return;

            ZDO ledger = Find(capital) ?? Make(capital);
            if (ledger == null)
            {
                // No record could be made: the command centre keeps its
                // history on itself rather than losing it.
                if (Ownership.Edit(capital)) capital.Set(HearthHash, text ?? string.Empty);
                return;
            }

            // Comparing first means an unchanged page causes no ownership request and no write;
            // null is stored as empty.
            if (ledger.GetString(TextHash, string.Empty) != (text ?? string.Empty))
            {
                Ownership.Edit(ledger);
                ledger.Set(TextHash, text ?? string.Empty);
            }
        }

        // The colony's command centre changed: its chronicle record now
        // names the new one.
        internal static void Repoint(ZDO from, ZDO to)
        {
            if (from == null || to == null) return;
            ZDO ledger = Find(from);
            if (ledger == null) return;

            // The new command centre is given a reference if it lacks one; without one the record
            // keeps naming the old centre.
            string now = PersistentZdoReference.Ensure(to);
            if (string.IsNullOrEmpty(now)) return;

            Ownership.Edit(ledger);
            ledger.Set(OfHash, now);
            ByOwner.Remove(PersistentZdoReference.Get(from) ?? string.Empty);
            ByOwner[now] = ledger.m_uid;
        }

        internal static void Forget(ZDO capital)
        {
            ZDO ledger = Find(capital);
            if (ledger == null) return;
            // Index entries go before the destroy, so lookups here stop finding the record until
            // the next rebuild even if ownership is refused.
            ByOwner.Remove(PersistentZdoReference.Get(capital) ?? string.Empty);
            Ledgers.Remove(ledger.m_uid);
            if (Ownership.Edit(ledger)) ZDOMan.instance.DestroyZDO(ledger);
        }

        private static ZDO Find(ZDO capital)
        {
            string capitalId = PersistentZdoReference.Get(capital);
            if (string.IsNullOrEmpty(capitalId) || ZDOMan.instance == null) return null;

            // Between rebuilds, a record missing from ByOwner is not found here.
            Index();
            ZDOID id;
            if (ByOwner.TryGetValue(capitalId, out id))
            {
                ZDO existing = ZDOMan.instance.GetZDO(id);
                // Reading the tag back means a destroyed or repointed record is dropped from the
                // cache rather than returned.
                if (existing != null && existing.GetString(OfHash, string.Empty) == capitalId)
                    return existing;
                ByOwner.Remove(capitalId);
            }
            return null;
        }

        private static void Index()
        {
            if (_indexedFor == ZDOMan.instance && Time.time < _nextIndex) return;

            _indexedFor = ZDOMan.instance;
            _nextIndex = Time.time + 60f;
            ByOwner.Clear();
            Ledgers.Clear();
            // If two records name one command centre, ByOwner keeps the one enumerated last while
            // Ledgers holds both.
            foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, OfHash))
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null) continue;
                string owner = zdo.GetString(OfHash, string.Empty);
                if (owner.Length == 0) continue;
                ByOwner[owner] = id;
                Ledgers.Add(id);
            }
        }

        private static ZDO Make(ZDO capital)
        {
            string id = PersistentZdoReference.Ensure(capital);
            if (string.IsNullOrEmpty(id)) return null;

            var at = capital.GetPosition();
            // The record sits 1000 units below the command centre.
            at.y -= 1000f;
            ZDO ledger = ZDOMan.instance.CreateNewZDO(at, 0);
            if (ledger == null) return null;

            ledger.Persistent = true;
            ledger.Set(OfHash, id);

            // Whatever the settlement wrote down before a ledger existed
            // is moved rather than dropped, because the days remembered
            // there may be most of the colony's history.
            string prior = capital.GetString(HearthHash, string.Empty);
            if (prior.Length > 0)
            {
                ledger.Set(TextHash, prior);
                // If ownership is refused, the old copy stays on the command centre, but Get
                // prefers the record.
                if (Ownership.Edit(capital)) capital.Set(HearthHash, string.Empty);
            }

            // Registered at once, so the next Find returns it without waiting for a rebuild.
            ByOwner[id] = ledger.m_uid;
            Ledgers.Add(ledger.m_uid);
            Log.Info(string.Format("[chronicle] {0}'s history now has a record of its own ({1})",
                new ColonyState(capital).Name, ledger.m_uid));
            return ledger;
        }
    }
}

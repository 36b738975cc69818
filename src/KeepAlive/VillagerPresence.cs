/*
 * Keeps a list of valid villager objects, found by an iterative walk over the ZDO manager. The
 * walk advances at most one step per frame and restarts no sooner than two seconds after the
 * previous walk finished. Readers get the last finished result, pruned on each read, while a new
 * walk collects into a separate scratch list.
 */
using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Core;

namespace Jalnolor.KeepAlive
{
    internal static class VillagerPresence
    {
        private const float RescanSeconds = 2f;
        private const string VillagerPrefab = "Jalnolor_Villager";

        private static readonly List<ZDO> Found = new List<ZDO>();
        private static readonly List<ZDO> Scratch = new List<ZDO>();
        private static readonly HashSet<ZDO> Unique = new HashSet<ZDO>();

        /// <summary>
        /// _next is the earliest time a new walk may start; _prefab caches the name's stable hash,
        /// with 0 meaning not yet computed.
        /// </summary>
        private static float _next;
        private static int _prefab;

        // The walk is iterative: it resumes from the cursor each frame,
        // and -1 means no walk is in progress.
        private static int _cursor = -1;
        /// <summary>
        /// The frame count of the last step, so only the first reader in a frame advances the walk.
        /// </summary>
        private static int _steppedFrame = -1;

        internal static IReadOnlyList<ZDO> All
        {
            get { Refresh(); return Found; }
        }

        internal static bool Any
        {
            get { Refresh(); return Found.Count > 0; }
        }

        static VillagerPresence()
        {
            WorldScoped.OnReset(Clear);
        }

        internal static void Clear()
        {
            Found.Clear();
            Scratch.Clear();
            Unique.Clear();
            _next = 0f;
            _prefab = 0;
            _cursor = -1;
            _steppedFrame = -1;
        }

        private static void Refresh()
        {
            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan == null)
            {
                Found.Clear();
                return;
            }

            if (_prefab == 0)
            {
                _prefab = StringExtensionMethods.GetStableHashCode(
                    VillagerPrefab);
            }

            // Cached ZDOs can be destroyed between rescans.
            Prune();

            // Several callers can reach this per frame; the walk steps
            // at most once per frame.
            if (_steppedFrame == Time.frameCount) return;
            _steppedFrame = Time.frameCount;

            if (_cursor < 0)
            {
                // Between walks the old result stays; a walk finished at t=10 lets the next one
                // start at the first read from t=12.
                if (Time.time < _next) return;

                Scratch.Clear();
                _cursor = 0;
            }

            // Scratch gathers across frames, and Found is replaced only once the walk reports it
            // has finished.
            if (!zdoMan.GetAllZDOsWithPrefabIterative(
                VillagerPrefab, Scratch, ref _cursor))
            {
                return; // unfinished; resume next frame
            }

            Found.Clear();
            Unique.Clear();
            foreach (ZDO zdo in Scratch)
            {
                if (zdo == null) continue;
                if (!zdo.IsValid()) continue;
                // Entries are also rechecked against the hashed prefab before they are published.
                if (zdo.GetPrefab() != _prefab) continue;
                // The walk can report the same villager more than once.
                if (Unique.Add(zdo)) Found.Add(zdo);
            }

            Scratch.Clear();
            _cursor = -1;
            _next = Time.time + RescanSeconds;
        }

        private static void Prune()
        {
            for (int i = Found.Count - 1; i >= 0; i--)
            {
                ZDO zdo = Found[i];
                if (zdo == null || !zdo.IsValid()
                    || zdo.GetPrefab() != _prefab)
                {
                    Found.RemoveAt(i);
                }
            }
        }
    }
}

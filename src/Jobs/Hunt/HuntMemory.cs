using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Hunt
{
    internal static partial class HuntJob
    {
        /// <summary>
        /// Per-villager hunt state, fetched from the villager's memory on every tick.
        /// </summary>
        internal sealed class HuntMemory
        {
            // The animal being chased, and since when.
            internal Character What;
            internal float Since;

            /// <summary>
            /// The animal being fought, kept apart from What, which only times the chase. Its last
            /// known position and drop list become the kill site.
            /// </summary>
            internal Character Quarry;
            internal Vector3 QuarryAt;
            internal List<string> QuarryDrops;
            /// <summary>
            /// Kills waiting to be reported, and the time after which they are counted.
            /// </summary>
            internal int Uncounted;
            internal float CountAfter;

            // Scan cache: game is looked for on a cadence, not every tick.
            internal Cadence Scan;
            internal Character Seen;

            // Loot cache: the drops lying in the world are searched on a cadence too.
            internal Cadence LootScan;
            internal ItemDrop Loot;

            // The runners the last scan saw but could not hunt without a ranged weapon.
            internal int Runners;

            // Gear before sport: when a ranged weapon was last fetched.
            internal Cadence Bowyer;

            // Patrol.
            internal int Legs;                       // areas walked since the last animal seen
            internal bool Walking;                   // walking to PatrolTo, from a pause
            internal Vector3 PatrolTo;
            internal float PauseUntil;
            internal float RoamSince;
            internal readonly List<LootSite> Sites = new List<LootSite>();
            /// <summary>
            /// -1 means the patrol has not ticked yet, or its roam was reset.
            /// </summary>
            internal float RoamSeen = -1f;           // when the patrol last ticked

            // The turn that last refreshed this hunter's game.
            internal double BredTurn = -1d;
            internal float LastTick = -1f;
        }
    }
}

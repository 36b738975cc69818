/*
 * Decides whether a marksman shoots, moves closer or gives up on a target. Plan makes the call
 * from the line of sight, the distance, how long and how often the shot has been blocked, and the
 * stand distance Stand gives.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;

namespace Jalnolor.Party
{
    internal static class ShotRules
    {
        internal const float BlockedGiveUpSeconds = 8f;
        internal const float NearGraceSeconds = 2f;
        internal const float MinStandMeters = 6f;
        internal const float CheckSeconds = 0.25f;

        internal const int BlockedReleasesToGiveUp = 3;

        // where a no-clear-line shot brings a marksman, given their reach: a share of it, never
        // closer than six
        internal static float Stand(float range) => Mathf.Max(MinStandMeters, range * 0.4f);

        internal static ShotPlan Plan(bool clearLine, float distance, float stand,
            float blockedSeconds, int blockedReleases)
        {
            // Checks run in order. Enough releases give up even with a clear line, and long
            // blocking gives up at any distance. Beyond the stand distance the marksman closes in,
            // and inside it the marksman gives up after two seconds blocked. Example: stand 6, at
            // 5 m blocked 1 s closes in, and blocked 3 s gives up.
            if (blockedReleases >= BlockedReleasesToGiveUp) return ShotPlan.GiveUp;
            if (clearLine) return ShotPlan.Shoot;
            if (blockedSeconds >= BlockedGiveUpSeconds) return ShotPlan.GiveUp;
            if (distance > stand) return ShotPlan.Close;
            return blockedSeconds >= NearGraceSeconds ? ShotPlan.GiveUp : ShotPlan.Close;
        }
    }
}

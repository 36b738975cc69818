/*
 * Chooses melee or ranged for a villager from target distance, what it carries, front or back
 * line, whether it was hit and whether it is aboard. A short hold stops swapping back and forth.
 */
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
    internal static class WeaponChoiceRules
    {
        internal const float DrawMeleeMeters = 5f;

        internal const float TakeBowMeters = 8f;

        internal const float CaughtMeters = 3f;
        internal const float SwapSeconds = 1.5f;

        internal static WeaponKind Choose(float distance, bool hasMelee, bool hasRanged, WeaponKind inHand,
            bool backLine, bool attacked, bool aboard, float sinceSwap)
        {
            // With one kind that kind is chosen, and with neither the answer is Any. Aboard,
            // ranged is chosen.
            if (!hasMelee && !hasRanged) return WeaponKind.Any;
            if (!hasMelee) return WeaponKind.Ranged;
            if (!hasRanged) return WeaponKind.Melee;
            if (aboard) return WeaponKind.Ranged;
            return ChooseOnSolidGround(distance, inHand, backLine, attacked, sinceSwap);
        }

        private static WeaponKind ChooseOnSolidGround(float distance, WeaponKind inHand, bool backLine,
            bool attacked, float sinceSwap)
        {
            // the back line only draws melee when the target is right on it, or when attacked at melee range
            bool backLandHit = attacked && distance <= DrawMeleeMeters;
            // The front line draws melee within 5 m; the back line within 3 m, or within 5 m when
            // attacked. Otherwise, under 8 m the weapon in hand stays, ranged if none, and at 8 m
            // or more the bow is taken.
            bool caught = backLine ? distance <= CaughtMeters || backLandHit : distance <= DrawMeleeMeters;
            WeaponKind wanted = caught ? WeaponKind.Melee :
                (distance >= TakeBowMeters ? WeaponKind.Ranged : (inHand == WeaponKind.Any ? WeaponKind.Ranged : inHand));
            // A swap less than 1.5 s after the last keeps the weapon in hand. Example: at 4 m on
            // the front line with a bow drawn 1 s ago, melee is wanted but the bow stays.
            if (inHand != WeaponKind.Any && wanted != inHand && sinceSwap < SwapSeconds) return inHand;
            return wanted;
        }
    }
}

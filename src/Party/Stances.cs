/*
 * Turns a Stance into its display name and lists the three names as choices. Any value other than
 * Aggressive or Passive is labelled Defensive.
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
    internal static class Stances
    {
        internal static string Label(Stance stance) =>
            stance == Stance.Aggressive ? "Aggressive" : (stance == Stance.Passive ? "Passive" : "Defensive");

        /// <summary>
        /// Holds the same strings Label returns, so an option and a label match by text.
        /// </summary>
        internal static readonly string[] Options = { "Defensive", "Aggressive", "Passive" };
    }
}

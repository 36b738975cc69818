/*
 * Says whether a villager carries a torch: only at night, when not fighting, with the left hand
 * free and a torch owned.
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
    internal static class TorchRules
    {
        internal static bool Carry(bool night, bool fighting, bool leftHandClaimed, bool torchOwned) =>
            (night && !fighting && !leftHandClaimed) && torchOwned;
    }
}

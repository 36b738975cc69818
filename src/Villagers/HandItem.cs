/*
 * Declares a three-value classification of a held item.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine.UI;
using Jotunn.Configs;
using Jotunn.Utils;

namespace Jalnolor.Villagers
{
    enum HandItem
    {
        /// <summary>
        /// As value zero, Unknown is the default for unset fields.
        /// </summary>
        Unknown,
        Tool,
        Other
    }
}

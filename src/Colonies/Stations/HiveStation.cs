/*
 * Wraps a beehive or a sap collector as a station that is only emptied, never fed. WhatItWants
 * always answers nothing and WouldTake always refuses, so the base Give returns Refused before it
 * reaches the empty Submit. A result is taken either from the ground near the station or by asking
 * the station over the network to extract its contents.
 */
using System;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Build;
using Jalnolor.Core;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Colonies.Stations
{
    // A beehive or sap collector: nothing is ever fed to it, and it counts as
    // having a result once it is at least half full.
    internal sealed class HiveStation : StationProtocol
    {
        private readonly Beehive _hive;
        private readonly SapCollector _sap;

        internal HiveStation(ZNetView view, Beehive hive, SapCollector sap) : base(view) { _hive = hive; _sap = sap; }

        internal override StationKind Kind { get { return StationKind.Hive; } }
        internal int Level { get { return _hive != null ? _hive.GetHoneyLevel() : _sap != null ? _sap.GetLevel() : 0; } }
        internal int Most { get { return _hive != null ? _hive.m_maxHoney : _sap != null ? _sap.m_maxLevel : 0; } }
        internal static string Gives(Beehive hive, SapCollector sap)
        {
            return hive != null && hive.m_honeyItem != null ? hive.m_honeyItem.gameObject.name
                : sap != null && sap.m_spawnItem != null ? sap.m_spawnItem.gameObject.name : string.Empty;
        }


        internal override StationWant WhatItWants(StructureSettings settings, string carrying, Func<string, bool> available = null)
        {
            return StationWant.Nothing;
        }


        internal override bool HasOutput()
        {
            // Precedence groups this as (Most > 0 && at least half full && Level > 0) || a dropped
            // result nearby; with Most 4, Level 2 counts (2*2 >= 4) and Level 1 does not.
            return Most > 0 && Level * 2 >= Most && Level > 0 || Dropped() != null;
        }


        internal override bool TakeOutput()
        {
            ValueTuple<Inventory, VillagerState, Villager> into = Into;
            // Into is cleared before any check, so each target the caller sets serves exactly one
            // take, even a take that fails.
            Into = default(ValueTuple<Inventory, VillagerState, Villager>);
            LastIntoBag = false; LastOutput = string.Empty; LastOutputCount = 0;
            if (View == null || !View.IsValid() || into.Item1 == null) return false;
            if (TakeDropped(into)) return true;
            if (Level <= 0) return false;
            View.InvokeRPC("RPC_Extract", Array.Empty<object>());
            return true;
        }


        internal override FeedResult WouldTake(string prefab, bool asFuel)
        {
            return FeedResult.Refused;
        }


        protected override double Progress(bool asFuel)
        {
            return Level;
        }


        protected override void Submit(string prefab, bool asFuel)
        {
        }
    }
}

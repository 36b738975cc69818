using System;
using Jalnolor.Villagers;

namespace Jalnolor.Colonies.Stations
{
    // A furnace, kiln or anything else built on a Smelter: ore goes into its
    // queue, fuel into its fire, and what it made waits at the station until it
    // is emptied.
    internal sealed class SmelterStation : StationProtocol
    {
        private readonly Smelter _smelter;

        internal SmelterStation(ZNetView view, Smelter smelter) : base(view) { _smelter = smelter; }

        internal override StationKind Kind => StationKind.Smelter;

        /// <summary>
        /// Empty for a smelter that burns nothing.
        /// </summary>
        private string FuelItem => _smelter != null && _smelter.m_fuelItem != null ? _smelter.m_fuelItem.gameObject.name : string.Empty;

        // Whole units of fuel the fire still takes; the game refuses a unit that
        // would go over the most.
        private int FuelRoom => _smelter != null ? Math.Max(0, (int)(_smelter.m_maxFuel - _smelter.GetFuel())) : 0;

        private int OreRoom => _smelter != null ? Math.Max(0, _smelter.m_maxOre - _smelter.GetQueueSize()) : 0;

        internal override StationWant WhatItWants(StructureSettings settings, string carrying, Func<string, bool> available = null)
        {
            if (settings == null || _smelter == null || View == null || !View.IsValid()) return StationWant.Nothing;
            // A station only emptied is never fed.
            if (settings.Work == StationWork.Collect) return StationWant.Nothing;

            // Fuel is brought while there is ore to bake, never to a cold empty furnace.
            string fuel = FuelItem;
            bool fuelled = fuel.Length > 0 && FuelRoom > 0 && _smelter.GetQueueSize() > 0;
            if (!string.IsNullOrEmpty(carrying) && carrying == fuel)
                return fuelled ? new StationWant(fuel, true, FuelRoom) : StationWant.Nothing;

            // Ore waiting on a fire too low for the next bar asks for fuel first; otherwise
            // the ore comes first and the fire is topped up after.
            bool starved = fuelled && _smelter.GetFuel() < _smelter.m_fuelPerProduct;
            if (starved && string.IsNullOrEmpty(carrying) && (available == null || available(fuel)))
                return new StationWant(fuel, true, FuelRoom);

            StationWant ore = StationInputs.Choose(View, settings, carrying, Takes, available, OreRoom);
            if (ore.Any || !string.IsNullOrEmpty(carrying)) return ore;
            return fuelled ? new StationWant(fuel, true, FuelRoom) : StationWant.Nothing;
        }

        // Whether the station takes this ore at all, room or not.
        private bool Takes(string input)
        {
            foreach (Smelter.ItemConversion row in _smelter.m_conversion)
                if (row?.m_from != null && row.m_from.gameObject.name == input) return true;
            return false;
        }

        internal override bool HasOutput()
        {
            return _smelter != null && _smelter.GetProcessedQueueSize() > 0 || Dropped() != null;
        }

        internal override bool TakeOutput()
        {
            ValueTuple<Inventory, VillagerState, Villager> into = Into;
            // Into is cleared before any early return, so a later call never reuses this worker.
            Into = default(ValueTuple<Inventory, VillagerState, Villager>);
            LastIntoBag = false; LastOutput = string.Empty; LastOutputCount = 0;
            if (View == null || !View.IsValid() || _smelter == null || into.Item1 == null) return false;
            // What lies at the station is taken first; the station is emptied only when
            // nothing does, and what it drops is taken on a later call.
            if (TakeDropped(into)) return true;
            if (_smelter.GetProcessedQueueSize() <= 0) return false;
            View.InvokeRPC("RPC_EmptyProcessed", Array.Empty<object>());
            return true;
        }

        internal override FeedResult WouldTake(string prefab, bool asFuel)
        {
            if (_smelter == null || View == null || !View.IsValid()) return FeedResult.Unavailable;
            if (asFuel)
            {
                if (prefab != FuelItem || FuelItem.Length == 0) return FeedResult.Refused;
                return FuelRoom > 0 ? FeedResult.Fed : FeedResult.Full;
            }
            if (!Takes(prefab)) return FeedResult.Refused;
            return OreRoom > 0 ? FeedResult.Fed : FeedResult.Full;
        }

        // Baking goes on while ore is queued and the fire can pay for the next bar.
        internal override bool WorkInProgress()
        {
            if (_smelter == null || _smelter.GetQueueSize() <= 0) return false;
            return _smelter.m_fuelItem == null || _smelter.GetFuel() >= _smelter.m_fuelPerProduct;
        }

        internal override double SecondsLeft()
        {
            return WorkInProgress() ? _smelter.GetQueueSize() * (double)_smelter.m_secPerProduct : 0;
        }

        protected override double Progress(bool asFuel)
        {
            if (_smelter == null) return 0;
            return asFuel ? _smelter.GetFuel() : _smelter.GetQueueSize();
        }

        protected override void Submit(string prefab, bool asFuel)
        {
            if (asFuel) View.InvokeRPC("RPC_AddFuel", Array.Empty<object>());
            else View.InvokeRPC("RPC_AddOre", prefab);
        }
    }
}

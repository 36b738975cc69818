using System;
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Jobs.Yield;
using Jalnolor.Villagers;

namespace Jalnolor.Colonies.Stations
{
    // A cooking station: raw goes onto a free slot, cooks while the fire under it
    // burns (or its own fuel, for an oven), and is taken off once done - before it
    // burns. Raw is only put on over a lit fire; on a cold one it would just sit.
    internal sealed class CookingStationProtocol : StationProtocol
    {
        private readonly CookingStation _station;

        internal CookingStationProtocol(ZNetView view, CookingStation station) : base(view) { _station = station; }

        internal override StationKind Kind => StationKind.Cooking;

        internal CookingStation Station => _station;

        // Done food left on the fire burns.
        internal override bool OutputSpoils => true;

        /// <summary>
        /// Empty for a station that burns nothing of its own.
        /// </summary>
        private string FuelItem => _station != null && _station.m_useFuel && _station.m_fuelItem != null
            ? _station.m_fuelItem.gameObject.name : string.Empty;

        // Whole units of its own fuel it still takes; the game refuses one past the most.
        private int FuelRoom => _station != null ? Math.Max(0, (int)(_station.m_maxFuel - _station.GetFuel())) : 0;

        private bool Lit => _station != null && Cookfire.Lit(_station);

        /// <summary>Whether any slot holds raw that is not done yet - a loaded pot, cooking or not.</summary>
        internal bool Loaded() => Holds(_station, null);

        /// <summary>Whether any slot of the station holds one of these raws, not done yet; with no list, any raw at
        /// all.</summary>
        internal static bool Holds(CookingStation station, List<string> raws)
        {
            if (station == null) return false;
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                station.GetSlot(i, out string held, out _, out CookingStation.Status status, out _);
                if (string.IsNullOrEmpty(held) || status == CookingStation.Status.Done || station.IsItemDone(held)) continue;
                if (raws == null || raws.Contains(held)) return true;
            }
            return false;
        }

        internal override StationWant WhatItWants(StructureSettings settings, string carrying, Func<string, bool> available = null)
        {
            if (settings == null || _station == null || View == null || !View.IsValid()) return StationWant.Nothing;
            if (settings.Work == StationWork.Collect) return StationWant.Nothing;

            // An oven's own fuel is brought while something is on it to cook.
            string fuel = FuelItem;
            bool fuelled = fuel.Length > 0 && FuelRoom > 0 && Loaded();
            if (!string.IsNullOrEmpty(carrying) && carrying == fuel)
                return fuelled ? new StationWant(fuel, true, FuelRoom) : StationWant.Nothing;
            // Raw on a cold oven waits on its fuel first.
            if (fuelled && _station.GetFuel() <= 0f && string.IsNullOrEmpty(carrying) && (available == null || available(fuel)))
                return new StationWant(fuel, true, FuelRoom);

            StationWant raw = Lit ? Raw(settings, carrying, available) : StationWant.Nothing;
            if (raw.Any || !string.IsNullOrEmpty(carrying)) return raw;
            return fuelled ? new StationWant(fuel, true, FuelRoom) : StationWant.Nothing;
        }

        /// <summary>What raw the station would want once its fire is lit: what makes a cold kitchen worth lighting.
        /// </summary>
        internal StationWant WhenLit(StructureSettings settings, Func<string, bool> available)
        {
            if (settings == null || _station == null || View == null || !View.IsValid()) return StationWant.Nothing;
            if (settings.Work == StationWork.Collect) return StationWant.Nothing;
            return Raw(settings, null, available);
        }

        // One raw for the free slots, from the inputs the Kolony set.
        private StationWant Raw(StructureSettings settings, string carrying, Func<string, bool> available)
        {
            return StationInputs.Choose(View, settings, carrying, Takes, available, FreeSlots());
        }

        // Whether the station cooks this raw at all, slots free or not.
        private bool Takes(string input)
        {
            foreach (CookingStation.ItemConversion row in _station.m_conversion)
                if (row?.m_from != null && row.m_from.gameObject.name == input) return true;
            return false;
        }

        private int FreeSlots()
        {
            int free = 0;
            for (int i = 0; i < _station.m_slots.Length; i++)
            {
                _station.GetSlot(i, out string held, out _, out _, out _);
                if (string.IsNullOrEmpty(held)) free++;
            }
            return free;
        }

        internal override bool HasOutput()
        {
            return _station != null && HasDone() || Dropped() != null;
        }

        internal override bool TakeOutput()
        {
            ValueTuple<Inventory, VillagerState, Villager> into = Into;
            // Into is cleared before any early return, so a later call never reuses this worker.
            Into = default(ValueTuple<Inventory, VillagerState, Villager>);
            LastIntoBag = false; LastOutput = string.Empty; LastOutputCount = 0;
            if (View == null || !View.IsValid() || _station == null || into.Item1 == null) return false;
            // Food on the fire goes first, before it burns; what lies beside the station after.
            if (HasDone())
            {
                // The slot is written where the station's record is kept, so a station a
                // player holds is waited on; true keeps the caller from moving on.
                if (!Ownership.MayAct(View, Progress(false), out bool asked) || asked) return true;
                if (IntoBag.TakeDone(_station, View, 1, into.Item1, into.Item2, into.Item3, out string item))
                {
                    LastOutput = item; LastOutputCount = 1; LastIntoBag = true;
                    return true;
                }
                return false;
            }
            return TakeDropped(into);
        }

        private bool HasDone()
        {
            for (int i = 0; i < _station.m_slots.Length; i++)
            {
                _station.GetSlot(i, out string held, out _, out _, out _);
                if (_station.IsItemDone(held)) return true;
            }
            return false;
        }

        internal override FeedResult WouldTake(string prefab, bool asFuel)
        {
            if (_station == null || View == null || !View.IsValid()) return FeedResult.Unavailable;
            if (asFuel)
            {
                if (FuelItem.Length == 0 || prefab != FuelItem) return FeedResult.Refused;
                return FuelRoom > 0 ? FeedResult.Fed : FeedResult.Full;
            }
            if (!Takes(prefab)) return FeedResult.Refused;
            // Raw put on a cold station would only sit there.
            if (!Lit) return FeedResult.Full;
            return FreeSlots() > 0 ? FeedResult.Fed : FeedResult.Full;
        }

        internal override bool WorkInProgress()
        {
            if (!Loaded() || !Lit) return false;
            return !_station.m_useFuel || _station.GetFuel() > 0f;
        }

        // The longest any raw on it still has to cook.
        internal override double SecondsLeft()
        {
            if (!WorkInProgress()) return 0;
            double left = 0;
            for (int i = 0; i < _station.m_slots.Length; i++)
            {
                _station.GetSlot(i, out string held, out float cooked, out CookingStation.Status status, out _);
                if (string.IsNullOrEmpty(held) || status == CookingStation.Status.Done) continue;
                foreach (CookingStation.ItemConversion row in _station.m_conversion)
                {
                    if (row?.m_from == null || row.m_from.gameObject.name != held) continue;
                    left = Math.Max(left, row.m_cookTime - cooked);
                    break;
                }
            }
            return left;
        }

        // A raw put on fills one more slot; fuel raises the fuel.
        protected override double Progress(bool asFuel)
        {
            if (_station == null) return 0;
            if (asFuel) return _station.GetFuel();
            return _station.m_slots.Length - FreeSlots();
        }

        protected override void Submit(string prefab, bool asFuel)
        {
            if (asFuel) View.InvokeRPC("RPC_AddFuel", Array.Empty<object>());
            else View.InvokeRPC("RPC_AddItem", prefab);
        }
    }
}

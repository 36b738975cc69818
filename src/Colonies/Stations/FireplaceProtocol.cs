using System;
using Jalnolor.Jobs.Tend;

namespace Jalnolor.Colonies.Stations
{
    // An open fire: its own fuel is all it takes, and it makes nothing. It is fed
    // only when the Kolony set it to be kept burning on that fuel, and only after
    // dark when it was told so.
    internal sealed class FireplaceProtocol : StationProtocol
    {
        private readonly Fireplace _fire;

        internal FireplaceProtocol(ZNetView view, Fireplace fire) : base(view) { _fire = fire; }

        internal override StationKind Kind => StationKind.Fire;

        /// <summary>
        /// Empty for a fire that burns for ever or cannot be refilled.
        /// </summary>
        private string FuelItem => _fire != null ? Cookfire.Burns(_fire) : string.Empty;

        // Whole units the fire still takes; the game refuses a unit past the most.
        private int Room => _fire != null ? Math.Max(0, (int)(_fire.m_maxFuel - Cookfire.Fuel(_fire))) : 0;

        internal override StationWant WhatItWants(StructureSettings settings, string carrying, Func<string, bool> available = null)
        {
            if (settings == null || _fire == null || View == null || !View.IsValid()) return StationWant.Nothing;
            if (settings.Work == StationWork.Collect) return StationWant.Nothing;
            string fuel = FuelItem;
            // A fire nobody set a fuel for is not kept, and one kept only after dark waits for it.
            if (fuel.Length == 0 || !settings.Fuel.Contains(fuel)) return StationWant.Nothing;
            FireMode mode = settings.FuelAtNight ? FireMode.AfterDark : FireMode.Always;
            if (!TendRules.FiresWanted(mode, EnvMan.IsNight())) return StationWant.Nothing;
            if (!string.IsNullOrEmpty(carrying) && carrying != fuel) return StationWant.Nothing;
            return Room > 0 ? new StationWant(fuel, true, Room) : StationWant.Nothing;
        }

        internal override bool HasOutput() => false;

        internal override bool TakeOutput() => false;

        // The fire's fuel is its only feed, so it is taken whichever way it is offered.
        internal override FeedResult WouldTake(string prefab, bool asFuel)
        {
            if (_fire == null || View == null || !View.IsValid()) return FeedResult.Unavailable;
            string fuel = FuelItem;
            if (fuel.Length == 0 || prefab != fuel) return FeedResult.Refused;
            return Room > 0 ? FeedResult.Fed : FeedResult.Full;
        }

        internal override bool WorkInProgress() => _fire != null && _fire.IsBurning();

        // What is left burns down at the fire's own rate.
        internal override double SecondsLeft()
        {
            if (!WorkInProgress() || _fire.m_infiniteFuel) return 0;
            return Cookfire.Fuel(_fire) * (double)_fire.m_secPerFuel;
        }

        protected override double Progress(bool asFuel) => _fire != null ? Cookfire.Fuel(_fire) : 0;

        protected override void Submit(string prefab, bool asFuel)
        {
            Cookfire.AddFuel(_fire);
        }
    }
}

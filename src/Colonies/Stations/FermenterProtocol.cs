using System;
using Jalnolor.Villagers;

namespace Jalnolor.Colonies.Stations
{
    // A fermenter: one load at a time goes in, and once it has worked through it
    // is tapped, which puts what it made down beside it.
    internal sealed class FermenterProtocol : StationProtocol
    {
        private readonly Fermenter _barrel;

        internal FermenterProtocol(ZNetView view, Fermenter barrel) : base(view) { _barrel = barrel; }

        internal override StationKind Kind => StationKind.Fermenter;

        private Fermenter.Status Status => _barrel != null ? _barrel.GetStatus() : Fermenter.Status.Empty;

        internal override StationWant WhatItWants(StructureSettings settings, string carrying, Func<string, bool> available = null)
        {
            if (settings == null || _barrel == null || View == null || !View.IsValid()) return StationWant.Nothing;
            if (settings.Work == StationWork.Collect) return StationWant.Nothing;
            // It takes one load, and only while it stands empty.
            if (Status != Fermenter.Status.Empty) return StationWant.Nothing;
            return StationInputs.Choose(View, settings, carrying, Takes, available, 1);
        }

        // Whether the fermenter works this item at all, empty or not.
        private bool Takes(string input)
        {
            foreach (Fermenter.ItemConversion row in _barrel.m_conversion)
                if (row?.m_from != null && row.m_from.gameObject.name == input) return true;
            return false;
        }

        internal override bool HasOutput()
        {
            return Status == Fermenter.Status.Ready || Dropped() != null;
        }

        internal override bool TakeOutput()
        {
            ValueTuple<Inventory, VillagerState, Villager> into = Into;
            // Into is cleared before any early return, so a later call never reuses this worker.
            Into = default(ValueTuple<Inventory, VillagerState, Villager>);
            LastIntoBag = false; LastOutput = string.Empty; LastOutputCount = 0;
            if (View == null || !View.IsValid() || _barrel == null || into.Item1 == null) return false;
            // What was tapped earlier is taken first; a ready barrel is tapped only
            // when nothing lies beside it, and what it pours out is taken on a later call.
            if (TakeDropped(into)) return true;
            if (Status != Fermenter.Status.Ready) return false;
            View.InvokeRPC("RPC_Tap", Array.Empty<object>());
            return true;
        }

        internal override FeedResult WouldTake(string prefab, bool asFuel)
        {
            if (_barrel == null || View == null || !View.IsValid()) return FeedResult.Unavailable;
            // A fermenter burns nothing.
            if (asFuel || !Takes(prefab)) return FeedResult.Refused;
            return Status == Fermenter.Status.Empty ? FeedResult.Fed : FeedResult.Full;
        }

        internal override bool WorkInProgress()
        {
            return Status == Fermenter.Status.Fermenting;
        }

        // Empty, working and ready follow one another, so a load going in raises it.
        protected override double Progress(bool asFuel)
        {
            return (int)Status;
        }

        protected override void Submit(string prefab, bool asFuel)
        {
            View.InvokeRPC("RPC_AddItem", prefab);
        }
    }
}

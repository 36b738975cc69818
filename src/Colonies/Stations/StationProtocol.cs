using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers;

namespace Jalnolor.Colonies.Stations
{
    // Every station a settler works at is fed and emptied through one of these.
    // WhatItWants names the item a station wants next and how much of it,
    // TakeOutput takes a result off it, Give feeds it one item.
    internal enum StationKind { Smelter, Cooking, Fermenter, Fire, PlanTotem, Hive }

    internal enum FeedResult
    {
        Fed,        // the station accepted the item and its processing advanced
        Waiting,    // another settler has the station at hand; it will advance
        Full,       // the station has nothing for it to do right now
        Refused,    // the item is not one the station takes
        Swallowed,  // the item went in, but the station's progress did not advance
        Unavailable,// the station or the item was not at hand
    }

    internal readonly struct StationWant
    {
        internal StationWant(string item, bool asFuel, int amount)
        {
            // A null item becomes empty, so Item is never null and Any can read its Length.
            Item = item ?? string.Empty;
            AsFuel = asFuel;
            Amount = amount;
        }
        internal string Item { get; }
        internal bool AsFuel { get; }
        internal int Amount { get; }
        internal bool Any { get { return Amount > 0 && Item.Length > 0; } }
        internal static StationWant Nothing { get { return new StationWant(string.Empty, false, 0); } }
    }

    internal abstract class StationProtocol
    {
        internal ZNetView View { get; }

        protected StationProtocol(ZNetView view) { View = view; }

        internal abstract StationKind Kind { get; }
        /// <summary>
        /// Passed on to Ownership.MayAct with every feed.
        /// </summary>
        internal virtual bool Routed { get { return true; } }

        // What this station wants next, given what the settler is carrying;
        // available tells whether an input is at hand right now.
        internal abstract StationWant WhatItWants(StructureSettings settings, string carrying, System.Func<string, bool> available = null);

        // Whether a result is waiting on the station right now.
        internal abstract bool HasOutput();

        // Takes the station's result for the worker set in Into.
        internal abstract bool TakeOutput();
        internal string LastOutput { get; private protected set; } = string.Empty;
        internal int LastOutputCount { get; private protected set; }

        // Whether a result left waiting on the station would spoil.
        internal virtual bool OutputSpoils { get { return false; } }

        // Whether the station is working on something right now.
        internal virtual bool WorkInProgress() { return false; }

        // Seconds left on the work under way, 0 where there is none.
        internal virtual double SecondsLeft() { return 0; }

        // Whether an earlier feed of this station is still waiting to show.
        internal bool Awaiting()
        {
            // Both fuel and material progress are checked, since an earlier feed may have been
            // either.
            return View != null && View.IsValid() && (Ownership.Awaiting(View, Progress(true)) || Ownership.Awaiting(View, Progress(false)));
        }

        // Feeds one item from the bag, when the station takes it and this peer
        // may act on the station.
        internal FeedResult Give(Inventory bag, ItemDrop.ItemData item, bool asFuel)
        {
            if (View == null || !View.IsValid() || bag == null || item == null) return FeedResult.Unavailable;
            string prefab = Carrying.NameOf(item);
            if (prefab.Length == 0) return FeedResult.Refused;

            // The item's kind is checked before ownership, so a refusal never waits on another
            // peer.
            FeedResult verdict = WouldTake(prefab, asFuel);
            if (verdict != FeedResult.Fed) return verdict;

            // Taken before Submit, so the change can be measured afterwards.
            double before = Progress(asFuel);
            // Waiting returns before anything leaves the bag.
            if (!Ownership.MayAct(View, before, out bool direct, Routed))
                return FeedResult.Waiting;
            // On the direct path Fed is returned at once, and the progress before the feed is
            // recorded with Ownership.Sent.
            if (direct)
            {
                if (!bag.RemoveOneItem(item))
                    return FeedResult.Unavailable;
                Submit(prefab, asFuel);
                Ownership.Sent(View, before);
                return FeedResult.Fed;
            }

            if (!bag.RemoveOneItem(item))
                return FeedResult.Unavailable;
            Submit(prefab, asFuel);
            // Otherwise the verdict rests on whether progress rose. From 2 to 3 gives Fed; an
            // unchanged 2 gives Swallowed, with the item already gone from the bag.
            return Progress(asFuel) > before ? FeedResult.Fed : FeedResult.Swallowed;
        }


        // What the station would do with this item right now, without taking it.
        internal abstract FeedResult WouldTake(string prefab, bool asFuel);

        internal int Extra { get; set; }

        // The bag, state and villager a result taken off the station goes to.
        internal System.ValueTuple<Inventory, VillagerState, Villager> Into { get; set; }
        // Whether the last result taken went into the bag.
        internal bool LastIntoBag { get; private protected set; }

        /// <summary>
        /// Only one search is made per frame; later calls in that frame get the same find,
        /// including null.
        /// </summary>
        private protected ItemDrop Dropped()
        {
            if (UnityEngine.Time.frameCount == _droppedFrame) return _dropped;
            _droppedFrame = UnityEngine.Time.frameCount;
            _dropped = null;
            if (View == null) return null;
            // Only the station's own outputs within DroppedMeters (3 m) of it count.
            _dropped = LooseItems.Nearest(ProcessingOptions.Outputs(Core.PrefabNames.Of(View.gameObject)), View.transform.position, DroppedMeters);
            return _dropped;
        }

        // How far from the station a dropped result still counts as its own.
        private const float DroppedMeters = 3f;

        private protected bool TakeDropped(System.ValueTuple<Inventory, VillagerState, Villager> into)
        {
            ItemDrop drop = Dropped();
            if (drop == null || into.Item1 == null) return false;
            switch (Carrying.TakeFromGround(drop, into.Item1, out string prefab))
            {
                case TakeResult.Took:
                    // Look again next time rather than reuse this frame's find.
                    _droppedFrame = -1;
                    // Cargo is recorded only for a valid state, and the chronicle only when there
                    // is a villager.
                    if (into.Item2.IsValid) into.Item2.AddCargo(prefab);
                    if (into.Item3 != null)
                        ChronicleLog.Note(into.Item3, ChronicleSection.Made, prefab, Carrying.LastMoved);
                    LastOutput = prefab; LastOutputCount = Carrying.LastMoved; LastIntoBag = true;
                    return true;
                // Waiting also returns true, so a caller such as HiveStation does not go on to
                // empty the station.
                case TakeResult.Waiting:
                    return true;
                default:
                    return false;
            }
        }

        private ItemDrop _dropped;
        /// <summary>
        /// Frame counts are never negative, so the first call always searches.
        /// </summary>
        private int _droppedFrame = -1;

        protected abstract double Progress(bool asFuel);
        protected abstract void Submit(string prefab, bool asFuel);
    }
}

using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Net;
using UnityEngine;

namespace Jalnolor.Jobs
{
    // The one answer to "is this much of it already home?" for everything that buys with the Kolony's
    // stock: agriculture's limits and cooking's stops both ask here.
    internal static class KolonyStock
    {
        // Cached so frequent callers do not deserialise the whole list every time. The cache
        // goes the instant the revision does, and for a colony not loaded it lasts a second.
        private sealed class Cached
        {
            internal int Revision;
            internal float At;
            internal List<StockEntry> List;
        }

        private static readonly Dictionary<ZDOID, Cached> Lists = new Dictionary<ZDOID, Cached>();
        /// <summary>
        /// This one list is returned for every invalid settlement. Anything added to it would
        /// appear for all of them.
        /// </summary>
        private static readonly List<StockEntry> None = new List<StockEntry>();

        static KolonyStock()
        {
            WorldScoped.OnReset(Lists.Clear);
        }

        internal static List<StockEntry> ListFor(Settlement colony)
        {
            if (!colony.IsValid) return None;
            if (colony.Live != null) StockCarryOver.Ensure(colony.Live);
            ZDOID id = colony.Id;
            int revision = colony.State.StockRevision;
            Cached cached;
            if (Lists.TryGetValue(id, out cached) && cached.Revision == revision
                && (colony.Live != null || (Time.time - cached.At) < 1f))
            {
                return cached.List;
            }
            List<StockEntry> stock = colony.State.GetStock();
            Lists[id] = new Cached { Revision = revision, At = Time.time, List = stock };
            return stock;
        }

        internal static StockEntry For(Settlement colony, string item)
        {
            if (!string.IsNullOrEmpty(item))
            {
                foreach (StockEntry entry in ListFor(colony))
                    if (entry.Item == item) return entry;
            }
            // A missing or empty item gets a new entry on each call. Changes to it reach no stored
            // list until it is written back.
            return new StockEntry { Item = item };
        }

        internal static bool Any(Settlement colony)
        {
            return ListFor(colony).Count > 0;
        }

        internal static bool Limited(Settlement colony, string item)
        {
            return For(colony, item).Limited;
        }

        // Whether another is wanted. No stop set: the stock means nothing, and more is always wanted.
        internal static bool Wanted(Settlement colony, string item)
        {
            StockEntry stop = For(colony, item);
            // A stop read from the list is the cached entry itself.
            return !stop.Limited || StockRules.Wanted(Stock.Toward(colony, item), stop);
        }

        // Whether the Kolony holds what a stop wants, asked of the stock itself right now.
        // A once stop stays met, and with no stop there is nothing to ask.
        internal static bool StoredEnough(Settlement colony, string item)
        {
            StockEntry stop = For(colony, item);
            // With no stop, this is false, so "nothing asked" is never taken as "enough held".
            if (!stop.Limited) return false;
            // A once stop marked done stays met even after the held amount drops below it.
            if (stop.Once && stop.Done) return true;
            // A stop at 10 with 12 held is met.
            return Stock.Held(colony, item) >= stop.StopAt;
        }

        // Whether a buyer may take this much right now: the floor a stop keeps back. A stop that
        // keeps nothing back lets every buyer behave as it always did.
        internal static bool MayTake(Settlement colony, string item)
        {
            StockEntry stop = For(colony, item);
            // A keep-back of 0 or less lets every buyer take.
            return stop.KeepBack <= 0 || StockRules.MayTake(Stock.Held(colony, item), stop.KeepBack);
        }

        // Whether any stop in force keeps a floor back.
        internal static bool AnyKeptBack(Settlement colony)
        {
            foreach (StockEntry entry in ListFor(colony)) if (entry.KeepBack > 0) return true;
            return false;
        }

        // Write a stop down as met once the Kolony has what it asked for.
        internal static void Settle(Colony colony, string item)
        {
            if (colony == null || string.IsNullOrEmpty(item) || ColonyCommands.MustAsk) return;
            StockEntry stop = For(colony, item);
            if (!StockRules.Settled(Stock.Toward(colony, item), stop)) return;
            ZNetView view = Records.View(colony);
            // Only a peer that may edit the colony's view writes the stop down. Elsewhere it stays
            // not done until one that can edit settles it.
            if (view == null || !Ownership.Edit(view)) return;

            // What was asked for arrived: the limit stays, the need goes.
            stop.Done = true;
            colony.State.SetStockEntry(stop);
            Report.Say(string.Format("The Kolony has the {0} {1} it asked for.", stop.StopAt, ItemCatalogue.Label(item)));
        }
    }
}

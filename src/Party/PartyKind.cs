/*
 * Holds one fixed row of behaviour flags per party kind and looks a row up by kind. PartyKindFacts
 * is an immutable struct filled once by its constructor. PartyKindTable keeps three rows in an
 * array and scans them linearly, falling back to the WithPlayer row for any kind it does not list.
 */
using System.Collections.Generic;

namespace Jalnolor.Party
{
    /// <summary>
    /// The one table for what each kind of party does.
    /// </summary>
    internal readonly struct PartyKindFacts
    {
        internal PartyKindFacts(PartyKind kind, bool tires, bool hungerRuns,
            bool restsAtOwnCamp, bool campIsFree, bool breedsGame,
            bool endsWhenLeaderGone, bool defendsEveryMember, bool unkillable,
            bool supplyRunsHome, bool putsBackWhenStuck, bool gathersInZone)
        {
            Kind = kind;
            Tires = tires;
            HungerRuns = hungerRuns;
            RestsAtOwnCamp = restsAtOwnCamp;
            CampIsFree = campIsFree;
            BreedsGame = breedsGame;
            EndsWhenLeaderGone = endsWhenLeaderGone;
            DefendsEveryMember = defendsEveryMember;
            Unkillable = unkillable;
            SupplyRunsHome = supplyRunsHome;
            PutsBackWhenStuck = putsBackWhenStuck;
            GathersInZone = gathersInZone;
        }

        /// <summary>
        /// The key that PartyKindTable.Of compares against; the other properties are plain flags
        /// set in the table rows.
        /// </summary>
        internal PartyKind Kind { get; }

        internal bool Tires { get; }

        internal bool HungerRuns { get; }

        internal bool RestsAtOwnCamp { get; }

        internal bool CampIsFree { get; }

        internal bool BreedsGame { get; }

        /// <summary>The party breaks up once its player has been gone long enough.</summary>
        internal bool EndsWhenLeaderGone { get; }

        internal bool DefendsEveryMember { get; }

        internal bool Unkillable { get; }

        internal bool SupplyRunsHome { get; }

        internal bool PutsBackWhenStuck { get; }

        internal bool GathersInZone { get; }
    }

    /// <summary>
    /// Callers such as PartyDriver read these rows through VillagerState.PartyFacts to decide
    /// per-kind behaviour.
    /// </summary>
    internal static class PartyKindTable
    {
        /// <summary>
        /// Exposes the same backing array as a read-only list, in row order.
        /// </summary>
        internal static IReadOnlyList<PartyKindFacts> All => Rows;

        /// <summary>
        /// Returns the first row whose Kind matches. A kind not listed gets WithPlayer's facts
        /// rather than an error.
        /// </summary>
        internal static PartyKindFacts Of(PartyKind kind)
        {
            foreach (PartyKindFacts row in Rows) { if (row.Kind == kind) { return row; } }

            // Unknown kinds fall back to the first row.
            return Rows[0];
        }

        /// <summary>
        /// In these three rows, hungerRuns is false and putsBackWhenStuck is true throughout.
        /// WithPlayer differs from the other two on all the remaining flags. Expedition and Route
        /// differ only in breedsGame.
        /// </summary>
        private static readonly PartyKindFacts[] Rows =
        {
            // WithPlayer must stay first: it is the row `Of` falls back to.
            new PartyKindFacts(PartyKind.WithPlayer,
                tires: false, hungerRuns: false, restsAtOwnCamp: false, campIsFree: false,
                breedsGame: false,
                endsWhenLeaderGone: true, defendsEveryMember: false,
                unkillable: false, supplyRunsHome: true,
                putsBackWhenStuck: true, gathersInZone: false),
            new PartyKindFacts(PartyKind.Expedition,
                tires: true, hungerRuns: false, restsAtOwnCamp: true, campIsFree: true,
                breedsGame: true,
                endsWhenLeaderGone: false, defendsEveryMember: true,
                unkillable: true, supplyRunsHome: false,
                putsBackWhenStuck: true, gathersInZone: true),
            new PartyKindFacts(PartyKind.Route,
            tires: true, hungerRuns: false, restsAtOwnCamp: true, campIsFree: true,
            breedsGame: false,
                endsWhenLeaderGone: false, defendsEveryMember: true,
                unkillable: true, supplyRunsHome: false,
                putsBackWhenStuck: true, gathersInZone: true),
        };
    }
}

    /*
     * Holds the fixed key strings for kolony data and sorts them into two groups: one that IsWide
     * checks, split into text keys and integer revision keys, and a separate BaseKeys list. The
     * arrays are built once when the class is initialized. IsWide compares the string values, not
     * the constant names, so editing a literal changes which keys match even if its name stays.
     */
    using System;

    namespace Jalnolor.Colonies
    {
        internal static class KolonyKeys
        {
            internal const string Name = "jalnolor.colony.name";

            internal const string Villagers = "jalnolor.colony.villagers";

            internal const string Jobs = "jalnolor.colony.jobs.v1";
            /// <summary>
            /// Most revision keys sit in WideInts next to their text key in WideStrings, but
            /// StructuresRevision and StockRevision belong to BaseKeys instead.
            /// </summary>
            internal const string JobsRevision = "jalnolor.colony.jobs.revision";

            internal const string Bands = "jalnolor.colony.bands.v1";
            internal const string BandsRevision = "jalnolor.colony.bands.revision";

            internal const string Deaths = "jalnolor.colony.deaths.v1";

            internal const string Chronicle = "jalnolor.colony.chronicle.v1";

            internal const string Members = "jalnolor.kolony.members.v1";
            internal const string MembersRevision = "jalnolor.kolony.members.revision";

            internal const string Expeditions = "jalnolor.colony.expeditions.v1";
            internal const string ExpeditionsRevision = "jalnolor.colony.expeditions.revision";

            internal const string Overflow = "jalnolor.kolony.overflow.v1";
            internal const string OverflowRevision = "jalnolor.kolony.overflow.revision";

            internal const string Moorings = "jalnolor.kolony.moorings.v1";
            internal const string MooringsRevision = "jalnolor.kolony.moorings.revision";

            internal const string Lanes = "jalnolor.kolony.lanes.v1";
            internal const string LanesRevision = "jalnolor.kolony.lanes.revision";

            internal const string WorkAreas = "jalnolor.kolony.workareas.v1";
            internal const string WorkAreasRevision = "jalnolor.kolony.workareas.revision";

            internal const string VoyageBook = "jalnolor.kolony.voyagebook.v1";

            internal const string FarVoyages = "jalnolor.kolony.farvoyages.v1";

            internal const string Structures = "jalnolor.colony.structures.v2";
            internal const string StructuresRevision = "jalnolor.colony.structures.revision";

            internal const string Stock = "jalnolor.colony.stock.v1";
            internal const string StockRevision = "jalnolor.colony.stock.revision";

            internal const string Reserve = "jalnolor.colony.reserve.v1";
            internal const string BaseName = "jalnolor.base.name";
            internal const string Sorted = "jalnolor.kolony.sorted.v1";

            /// <summary>
            /// This value is the leading part of several other keys here, but every lookup compares
            /// whole strings, so a key that merely starts with it is not treated as Capital.
            /// </summary>
            internal const string Capital = "jalnolor.kolony";

            internal const string CapitalToken = "jalnolor.kolony.persistent-id.v1";

            /// <summary>
            /// Fourteen text keys; Name, Villagers, Deaths, Chronicle, VoyageBook and FarVoyages
            /// have no revision partner in WideInts.
            /// </summary>
            internal static readonly string[] WideStrings = new[]
            {
                Name, Villagers, Jobs, Bands, Deaths, Chronicle, Members, Expeditions,
                Overflow, Moorings, VoyageBook, FarVoyages, Lanes, WorkAreas
            };
            /// <summary>
            /// Eight integer revision keys, one each for Jobs, Bands, Members, Expeditions,
            /// Overflow, Moorings, Lanes and WorkAreas.
            /// </summary>
            internal static readonly string[] WideInts = new[]
            {
                JobsRevision, BandsRevision, MembersRevision, ExpeditionsRevision,
                OverflowRevision, MooringsRevision, LanesRevision, WorkAreasRevision
            };
            /// <summary>
            /// Array.IndexOf uses default string equality, an exact case-sensitive match, so a
            /// differently cased key or a null key gives false, as does a key found in neither
            /// array, such as Stock.
            /// </summary>
            internal static bool IsWide(string key) =>
                Array.IndexOf(WideStrings, key) >= 0 || Array.IndexOf(WideInts, key) >= 0;

            /// <summary>
            /// None of these appear in WideStrings or WideInts, so IsWide is false for every one of
            /// them.
            /// </summary>
            internal static readonly string[] BaseKeys = new[]
            {
                Structures, StructuresRevision, Stock, StockRevision, Reserve,
                BaseName, Sorted, Capital, CapitalToken
            };
        }
    }

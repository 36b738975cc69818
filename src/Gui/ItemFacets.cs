using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Debug;
using Jalnolor.Jobs;
using Jalnolor.Party;
using Jalnolor.Resources;
using Jalnolor.Ui;
using Jalnolor.Ui.Kit;
using Jalnolor.Ui.Rules;

namespace Jalnolor.Gui
{
    /// <summary>
    /// The four ways an item picker can be narrowed: by station, kind, way of gathering
    /// and biome, with the tags that put picker entries under each.
    /// </summary>
    internal static class ItemFacets
    {
        internal static readonly PickerFacet Station = new PickerFacet("Station", "Every station");
        internal static readonly PickerFacet Kind = new PickerFacet("Kind", "Every kind");
        internal static readonly PickerFacet How = new PickerFacet("How", "Every way");
        internal static readonly PickerFacet Biome = new PickerFacet("Biome", "Every biome");

        internal static IReadOnlyList<PickerFacet> All
            => new PickerFacet[] { Station, Kind, How, Biome };

        private static string[] _kinds;

        /// <summary>
        /// The key the Kind dropdown's choice is kept under in the view state.
        /// </summary>
        private const string KindKey = "kind";

        // ---- Kinds: how an item is grouped -------------------------------------------------

        /// <summary>The label of the kind an item is grouped under.</summary>
        internal static string KindOf(string item)
        {
            return KindRules.Label(ItemKinds.Of(item));
        }

        private static string[] Kinds()
        {
            if (_kinds != null)
                return _kinds;

            // "Every kind" always comes first, so the dropdown index 0 clears the filter.
            List<string> all = new List<string> { Kind.Every };

            // Every value of ItemKind is a kind a picker can offer. Two values can share a
            // label, so deduplicate: a dropdown never carries the same choice twice.
            foreach (ItemKind kind in System.Enum.GetValues(typeof(ItemKind)))
            {
                string label = KindRules.Label(kind);

                if (!all.Contains(label))
                    all.Add(label);
            }

            // Cached for the life of the process: the ItemKind values and their labels are taken
            // to stay the same, so world resets do not rebuild this list.
            return _kinds = all.ToArray();
        }

        /// <summary>The Kind dropdown — one choice, and "Every kind" to clear it.</summary>
        internal static void KindFilter(Row row, ViewState state, W width)
        {
            string[] kinds = Kinds();
            // A stored choice that is no longer in the list makes IndexOf return -1; clamping to 0
            // shows "Every kind" instead.
            int at = System.Math.Max(0, System.Array.IndexOf(kinds, state.Get(KindKey, Kind.Every)));

            row.Dropdown(
                kinds, at,
                i => { state.Set(KindKey, kinds[i]); state.Page = 0; },
                width, tip: "Only items of one kind",
                key: KindKey);
        }

        /// <summary>
        /// Whether an item passes the Kind filter. One predicate, so the picker list and the
        /// per-item chips cannot disagree about which items are in it.
        /// </summary>
        internal static bool KindShows(ViewState state, string item)
        {
            string chosen = state.Get(KindKey, Kind.Every);
            // Compares labels rather than ItemKind values, so kinds that share a label are one
            // choice and pass together.
            return chosen == Kind.Every || KindOf(item) == chosen;
        }

        // ---- The tags a picker's entries are built with -------------------------------------

        /// <summary>Tagged with its kind.</summary>
        internal static Option TagKind(Option option)
        {
            return option.Tag(Kind.Name, KindOf(option.Id));
        }

        /// <summary>
        /// Tagged with the given station.
        /// </summary>
        internal static Option TagStation(Option option, string station)
        {
            return option.Tag(Station.Name, station);
        }

        /// <summary>Tagged with every station it can be processed at.</summary>
        internal static Option TagProcessed(Option option)
        {
            // The station id is converted to its label so the tag matches what the Station
            // dropdown shows.
            foreach (string station in ProcessingOptions.StationsFor(option.Id))
                option.Tag(Station.Name, ProcessingPick.Label(station));

            return option;
        }

        /// <summary>Tagged with every way it can be gathered, and with the biomes it is found in.</summary>
        internal static Option TagGathered(Option option)
        {
            // Ways is one shared list that OrderPlan.Ways refills, so its contents are only valid
            // until the next call; the same goes for HowWords.
            OrderPlan.Ways(option.Id, Ways);
            foreach (OrderJob way in Ways)
                option.Tag(How.Name, HowWord(way));

            ItemSource source = Sources.Of(option.Id);
            // Items with no known source get no Biome tags, so any filter on a single biome hides
            // them.
            if (source != null) TagBiomes(option, source.Biomes);

            return option;
        }

        /// <summary>
        /// Tagged with every biome it is found in, one value at a time, so filtering by any
        /// single biome finds it.
        /// </summary>
        internal static Option TagBiomes(Option option, Heightmap.Biome biomes)
        {
            // The biome flags are split into single names, so an item found in two biomes is
            // tagged twice, once under each.
            foreach (string biome in NameRules.Biomes(biomes.ToString()))
                option.Tag(Biome.Name, biome);

            return option;
        }

        /// <summary>
        /// Not safe for concurrent or nested use: every caller clears and refills the same list.
        /// </summary>
        private static readonly List<OrderJob> Ways = new List<OrderJob>();

        /// <summary>
        /// Every way an item can be gathered, named and joined with " / ".
        /// </summary>
        internal static string HowWords(string item)
        {
            OrderPlan.Ways(item, Ways);

            List<string> words = new List<string>();
            foreach (OrderJob way in Ways)
                words.Add(HowWord(way));

            // Non-gathering jobs add empty words, which can leave stray separators; an item with
            // no ways at all returns an empty string.
            return string.Join(" / ", words.ToArray());
        }

        /// <summary>The word for one way of gathering; empty for any other job.</summary>
        internal static string HowWord(OrderJob job)
        {
            switch (job)
            {
                case OrderJob.Mine: return "Mine";
                case OrderJob.Chop: return "Chop";
                case OrderJob.Forage: return "Pick";
                case OrderJob.Hunt: return "Hunt";
                default: return string.Empty;
            }
        }
    }
}

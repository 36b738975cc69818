using System;
using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Ui.Kit
{
    /// <summary>One refinement axis in a picker: a switch that changes what the list says, in prose the villager would say back.</summary>
    /// <remarks>Some ask's words are the same whatever else is toggled (a put-away of anything is "store"); others pluralize though ("eat" names a food). <paramref name="Every"/>
    /// fills that second text in when the facet is left untouched - "everything", say - and is ignored while another facet is on, so nobody ever reads "all right now stack in the chests".</remarks>
    internal sealed class PickerFacet
    {
        /// <summary>
        /// The wording this facet switches in.
        /// </summary>
        internal readonly string Name;
        /// <summary>
        /// The text filled in while the facet is left untouched. It is ignored when another facet
        /// is on.
        /// </summary>
        internal readonly string Every;
        internal PickerFacet(string name, string every) { Name = name; Every = every; }
    }

    /// <summary>One tab a picker offers, and how its list is found - named options plus a source tag under each, found in every registry where the source is resolved to prefabs.</summary>
    internal sealed class PickerSource
    {
        internal readonly string Name;
        /// <summary>
        /// Takes the search text and returns that tab's options.
        /// </summary>
        internal readonly Func<string, List<Option>> Search;
        /// <summary>
        /// An optional message for when Search finds nothing. It may stay null.
        /// </summary>
        internal readonly string Empty;

        internal PickerSource(string name, Func<string, List<Option>> search, string empty = null)
        {
            Name = name; Search = search; Empty = empty;
        }
    }

    /// <summary>One thing on the player, by ready-to-use words - the description is what it is called, not its prefab name.</summary>
    internal readonly struct Held
    {
        internal readonly string Prefab;
        internal readonly string Label;
        internal readonly string Detail;
        internal Held(string prefab, string label, string detail) { Prefab = prefab; Label = label; Detail = detail; }
    }

    /// <summary>A kind of thing the player can be carrying, as a picker offers: "Carrying" is the way there always is, and a mod may add a tool or a pack by adding a place of its own.</summary>
    internal sealed class PickerHolding
    {
        internal const string CarryingName = "Carrying";

        internal readonly string Name;
        internal readonly int Order;
        internal readonly Func<List<Held>> Read;
        internal readonly string Empty;

        internal PickerHolding(string name, int order, Func<List<Held>> read, string empty) { Name = name; Order = order; Read = read; Empty = empty; }

        internal static void Add(PickerHolding place)
        {
            // A place with the same Name is replaced, not added twice, so re-adding it updates it.
            Places.RemoveAll(p => p.Name == place.Name);
            Places.Add(place);
            // The list is re-sorted by Order on every add. List.Sort is not stable, so places with
            // equal Order may trade positions.
            Places.Sort((a, b) => a.Order.CompareTo(b.Order));
        }

        internal static IReadOnlyList<PickerHolding> All { get { return Places; } }

        // The one place that reads the bag.
        private static List<Held> Bag()
        {
            List<Held> carried = new List<Held>();
            Player player = Player.m_localPlayer;
            Inventory inventory = player != null ? player.GetInventory() : null;
            // Outside a game, or before the player exists, this gives an empty list rather than
            // null.
            if (inventory == null) return carried;

            Dictionary<string, int> total = new Dictionary<string, int>();
            Dictionary<string, string> label = new Dictionary<string, string>();
            List<string> order = new List<string>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Stacks without a drop prefab or shared data have no name to group by, so they
                // are skipped.
                if (item?.m_dropPrefab == null || item.m_shared == null) continue;
                string prefab = PrefabNames.Of(item.m_dropPrefab);
                // Stacks of the same prefab merge into one entry. Its label comes from the first
                // stack seen, and entries keep the order in which they were first met.
                if (!total.ContainsKey(prefab))
                {
                    total[prefab] = 0;
                    // The raw name is used when localization is not loaded yet.
                    label[prefab] = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
                    order.Add(prefab);
                }
                // Sums the stacks: two stacks of 50 and 30 become one entry reading "x80 in your
                // bag".
                total[prefab] += item.m_stack;
            }
            foreach (string prefab in order) carried.Add(new Held(prefab, label[prefab], string.Format("x{0} in your bag", total[prefab])));
            return carried;
        }

        /// <summary>
        /// Carrying is always present, at Order 100. Places with a lower Order sort ahead of it,
        /// higher ones after.
        /// </summary>
        private static readonly List<PickerHolding> Places = new List<PickerHolding>
        {
            new PickerHolding(CarryingName, 100, Bag, "You carry nothing this takes."),
        };
    }
}

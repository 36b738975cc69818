/*
 * Answers what each building prefab in the loaded world scene burns, takes in, makes and holds, by
 * reading the Smelter, CookingStation, Fermenter, Fireplace, Beehive and SapCollector components
 * on the prefabs that ZNetScene lists. Per-prefab lookups go through Component, and Conversions
 * turns a prefab's tables into input-to-output pairs that ProductOf, Outputs and AllProducts build
 * on. AllDishes and AllProducts scan every prefab into Dish lists, which RawsFor and StationsFor
 * search by product name. Answers are kept in static caches that are written only while a scene is
 * loaded, and Fresh drops three of them when ZNetScene.instance changes.
 */
using System.Collections.Generic;
using Jalnolor.Colonies.Stations;
using UnityEngine;

namespace Jalnolor.Colonies {
    internal static class ProcessingOptions {
        /// <summary>
        /// Outputs' answers per prefab name; cleared by Fresh when the scene instance changes.
        /// </summary>
        private static readonly Dictionary<string, List<string>> OutputsKnown
            = new Dictionary<string, List<string>>();
        /// <summary>
        /// RawsFor's answers per product name; cleared by Fresh.
        /// </summary>
        private static readonly Dictionary<string, List<string>> RawsKnown
            = new Dictionary<string, List<string>>();
        /// <summary>
        /// StationsFor's answers per product name; cleared by Fresh.
        /// </summary>
        private static readonly Dictionary<string, List<string>> StationsKnown
            = new Dictionary<string, List<string>>();
        /// <summary>
        /// MaxInput's answers per prefab name.
        /// </summary>
        private static readonly Dictionary<string, int> Capacity
            = new Dictionary<string, int>();
        /// <summary>
        /// Conversions' input-to-output pairs per prefab name, shared by ProductOf, Outputs and
        /// AllProducts.
        /// </summary>
        private static readonly Dictionary<string, List<KeyValuePair<string, string>>> Known
            = new Dictionary<string, List<KeyValuePair<string, string>>>();
        /// <summary>
        /// Food conversions of every cooking station, built by AllDishes for the scene held in
        /// _dishesOf.
        /// </summary>
        private static readonly List<Dish> Dishes = new List<Dish>();
        /// <summary>
        /// Conversions of smelters, fermenters, non-food cooking stations, beehives and sap
        /// collectors, built by AllProducts for the scene held in _productsOf.
        /// </summary>
        private static readonly List<Dish> Products = new List<Dish>();
        /// <summary>
        /// IsCookingStation's answers per prefab name.
        /// </summary>
        private static readonly Dictionary<string, bool> Kitchens
            = new Dictionary<string, bool>();
        /// <summary>
        /// The scene that RawsKnown, StationsKnown and OutputsKnown were filled under, compared by
        /// reference in Fresh.
        /// </summary>
        private static ZNetScene _listsOf;
        /// <summary>
        /// The scene Dishes was last built from.
        /// </summary>
        private static ZNetScene _dishesOf;

        /// <summary>
        /// The scene Products was last built from.
        /// </summary>
        private static ZNetScene _productsOf;

        /// <summary>The fuel item prefab a furnace or kiln of this building burns - empty when it burns none a register should be asked for.</summary>
        internal static string Fuel(string prefabName) {
            // Checked in the order smelter, kiln, fireplace, so a prefab carrying more than one of
            // these reports the first one found that has a fuel item.
            Smelter smelter = Component<Smelter>(prefabName);
            if (smelter != null && smelter.m_fuelItem != null) {
                return smelter.m_fuelItem.gameObject.name;
            }

            CookingStation kiln = Component<CookingStation>(prefabName);
            // A cooking station only counts when it is set to use fuel.
            if (kiln != null && kiln.m_useFuel && kiln.m_fuelItem != null) {
                return kiln.m_fuelItem.gameObject.name;
            }

            Fireplace hearth = Component<Fireplace>(prefabName);
            // A fireplace with infinite fuel, or one that cannot be refilled, needs no fuel
            // delivered, so it gives empty.
            return hearth != null && !hearth.m_infiniteFuel && hearth.m_canRefill && hearth.m_fuelItem != null
                ? hearth.m_fuelItem.gameObject.name : string.Empty;
        }

        /// <summary>What a building of this prefab cooks or smelts - from game tables only, so every register judges alike.</summary>
        internal static List<string> Inputs(string prefabName) {
            // Not cached, so each call reads the components again; Add skips null rows, empty
            // names and repeats, so an item taken by two tables of one building appears once.
            List<string> inputs = new List<string>();

            Smelter smelter = Component<Smelter>(prefabName);
            if (smelter != null && smelter.m_conversion != null) {
                foreach (Smelter.ItemConversion row in smelter.m_conversion) {
                    Add(inputs, row == null ? null : row.m_from);
                }
            }

            CookingStation kitchen = Component<CookingStation>(prefabName);
            if (kitchen != null && kitchen.m_conversion != null) {
                foreach (CookingStation.ItemConversion row in kitchen.m_conversion) {
                    Add(inputs, row == null ? null : row.m_from);
                }
            }

            Fermenter barrel = Component<Fermenter>(prefabName);
            if (barrel != null && barrel.m_conversion != null) {
                foreach (Fermenter.ItemConversion row in barrel.m_conversion) {
                    Add(inputs, row == null ? null : row.m_from);
                }
            }

            return inputs;
        }

        /// <summary>Everything a building makes, read from its conversion tables.</summary>
        internal static List<string> Outputs(string prefabName) {
            List<string> known;
            // A cached list is returned as the same instance that is stored, so changing it would
            // change later answers.
            if (!string.IsNullOrEmpty(prefabName)
                && OutputsKnown.TryGetValue(prefabName, out known)) {
                return known;
            }

            List<string> names = new List<string>();
            // Hive or sap-collector pairs carry an empty input, but AddName still takes their
            // product, skipping only empty or repeated products.
            foreach (KeyValuePair<string, string> pair in Conversions(prefabName)) {
                AddName(names, pair.Value);
            }
            // Without a scene Conversions finds no components and yields nothing, so that empty
            // answer is not kept; otherwise it would stick after the scene loads.
            if (ZNetScene.instance != null && !string.IsNullOrEmpty(prefabName)) {
                OutputsKnown[prefabName] = names;
            }
            return names;
        }

        /// <summary>A new world scene changes every list below - so the cached answers go.</summary>
        private static void Fresh() {
            // Any new ZNetScene instance counts as a new scene, even one with the same prefabs;
            // only these three caches are cleared here.
            if (ReferenceEquals(_listsOf, ZNetScene.instance)) {
                return;
            }

            _listsOf = ZNetScene.instance;
            RawsKnown.Clear();
            StationsKnown.Clear();
            OutputsKnown.Clear();
        }

        /// <summary>The product one unit of <paramref name="input"/> makes - empty when none of it can be cooked, smelted or fermented.</summary>
        internal static string ProductOf(string prefabName, string input) {
            // Returning early on an empty input also keeps the empty-keyed hive or sap pair from
            // Conversions from ever matching.
            if (string.IsNullOrEmpty(input)) {
                return string.Empty;
            }

            // The first matching pair wins: if a smelter and a fermenter on one prefab both took
            // the same item, the smelter's product is returned.
            foreach (KeyValuePair<string, string> pair in Conversions(prefabName)) {
                if (pair.Key == input) {
                    return pair.Value;
                }
            }

            return string.Empty;
        }

        /// <summary>What a building turns one item into, read from the game's conversion tables.</summary>
        private static List<KeyValuePair<string, string>> Conversions(string prefabName) {
            // An empty name gives a new empty list that is not cached.
            if (string.IsNullOrEmpty(prefabName)) {
                return new List<KeyValuePair<string, string>>();
            }

            List<KeyValuePair<string, string>> known;
            if (Known.TryGetValue(prefabName, out known)) {
                return known;
            }

            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();

            // Rows missing either side are skipped, so every stored pair has both names, apart
            // from the hive pair below.
            Smelter smelter = Component<Smelter>(prefabName);
            if (smelter != null && smelter.m_conversion != null) {
                foreach (Smelter.ItemConversion row in smelter.m_conversion) {
                    if (row != null && row.m_from != null && row.m_to != null) {
                        pairs.Add(new KeyValuePair<string, string>(row.m_from.gameObject.name, row.m_to.gameObject.name));
                    }
                }
            }

            CookingStation kitchen = Component<CookingStation>(prefabName);
            if (kitchen != null && kitchen.m_conversion != null) {
                foreach (CookingStation.ItemConversion row in kitchen.m_conversion) {
                    if (row != null && row.m_from != null && row.m_to != null) {
                        pairs.Add(new KeyValuePair<string, string>(row.m_from.gameObject.name, row.m_to.gameObject.name));
                    }
                }
            }

            Fermenter barrel = Component<Fermenter>(prefabName);
            if (barrel != null && barrel.m_conversion != null) {
                foreach (Fermenter.ItemConversion row in barrel.m_conversion) {
                    if (row != null && row.m_from != null && row.m_to != null) {
                        pairs.Add(new KeyValuePair<string, string>(row.m_from.gameObject.name, row.m_to.gameObject.name));
                    }
                }
            }

            // HiveStation.Gives is handed the Beehive and SapCollector lookups; when it returns a
            // non-empty name, that product is added with an empty input, marking something made
            // without anything put in.
            Beehive hive = Component<Beehive>(prefabName);
            string fruit = HiveStation.Gives(hive, Component<SapCollector>(prefabName));
            if (fruit.Length > 0) {
                pairs.Add(new KeyValuePair<string, string>(string.Empty, fruit));
            }

            // Cached only with a scene loaded, for the same reason as in Outputs.
            if (ZNetScene.instance != null) {
                Known[prefabName] = pairs;
            }

            return pairs;
        }

        /// <summary>
        /// One conversion: Raw goes in and Cooked comes out at the prefab named Station.
        /// AllProducts reuses it for non-food output, where Raw can be empty.
        /// </summary>
        internal struct Dish {
            internal string Raw;
            internal string Cooked;
            internal string Station;
        }

        /// <summary>Every cookable in the world - the game's own conversion tables, read once.</summary>
        internal static List<Dish> AllDishes() {
            // With no scene the list is returned as it stands, neither cleared nor scanned.
            if (ZNetScene.instance == null) {
                return Dishes;
            }

            // Rebuilt when the scene differs from the one it was built for, or when the list is
            // empty, so a scan that found nothing is tried again on the next call.
            if (ReferenceEquals(_dishesOf, ZNetScene.instance) && Dishes.Count > 0) {
                return Dishes;
            }

            Dishes.Clear();
            _dishesOf = ZNetScene.instance;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs) {
                // Passing true lets GetComponentInChildren also find components on inactive
                // children.
                CookingStation station = prefab == null ? null : prefab.GetComponentInChildren<CookingStation>(true);
                if (station == null || station.m_conversion == null) {
                    continue;
                }
                foreach (CookingStation.ItemConversion row in station.m_conversion) {
                    // Only rows whose product is food are kept, so a cooking-station row turning
                    // stone into stone is left out.
                    if (row == null || row.m_from == null || row.m_to == null || !Food(row.m_to)) {
                        continue;
                    }
                    Dishes.Add(new Dish { Raw = row.m_from.gameObject.name, Cooked = row.m_to.gameObject.name, Station = prefab.name });
                }
            }
            return Dishes;
        }

        /// <summary>Convertible and edible both - so a cookable stone or wood does not count.</summary>
        internal static bool IsDish(string item) {
            // Matches on the product side only, so a raw ingredient is not a dish.
            return !string.IsNullOrEmpty(item) && AllDishes().Exists(dish => dish.Cooked == item);
        }

        /// <summary>Everything a villager can make by tending a workstation - the game's own conversion tables, read once.</summary>
        internal static List<Dish> AllProducts() {
            if (ZNetScene.instance == null) {
                return Products;
            }
            // Same rebuild rule as AllDishes: a different scene instance, or an empty list.
            if (ReferenceEquals(_productsOf, ZNetScene.instance) && Products.Count > 0) {
                return Products;
            }

            Products.Clear();
            _productsOf = ZNetScene.instance;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs) {
                if (prefab == null) {
                    continue;
                }
                bool smelts = prefab.GetComponentInChildren<Smelter>(true) != null
                    || prefab.GetComponentInChildren<Fermenter>(true) != null;
                // A CookingStation whose conversions make food is a kitchen and belongs to
                // AllDishes; one with no food output counts here as a workstation.
                bool brews = prefab.GetComponentInChildren<CookingStation>(true) != null
                    && !IsCookingStation(prefab.name);
                bool gathers = prefab.GetComponentInChildren<Beehive>(true) != null
                    || prefab.GetComponentInChildren<SapCollector>(true) != null;
                if (!smelts && !brews && !gathers) {
                    continue;
                }
                // Pairs come from Conversions by prefab name, which looks the prefab up in the
                // scene again and fills the Known cache as it goes.
                foreach (KeyValuePair<string, string> pair in Conversions(prefab.name)) {
                    Products.Add(new Dish { Raw = pair.Key, Cooked = pair.Value, Station = prefab.name });
                }
            }
            return Products;
        }

        /// <summary>A tended workstation can make it.</summary>
        internal static bool IsTended(string item) {
            return !string.IsNullOrEmpty(item) && AllProducts().Exists(made => made.Cooked == item);
        }

        /// <summary>Everything that makes a product - what a work position that produces it deposits.</summary>
        internal static List<string> RawsFor(string product) {
            // Fresh runs first so answers cached under an earlier scene are not returned.
            Fresh();
            List<string> known;
            if (product != null && RawsKnown.TryGetValue(product, out known)) {
                return known;
            }

            List<string> raws = RawsOf(product);
            if (ZNetScene.instance != null && product != null) {
                RawsKnown[product] = raws;
            }
            return raws;
        }

        /// <summary>
        /// Raws from dishes come first, then raws from products, each name only once; a hive or sap
        /// product contributes an empty raw name.
        /// </summary>
        private static List<string> RawsOf(string product) {
            List<string> raws = new List<string>();
            foreach (Dish dish in AllDishes()) {
                if (dish.Cooked == product && !raws.Contains(dish.Raw)) {
                    raws.Add(dish.Raw);
                }
            }
            foreach (Dish dish in AllProducts()) {
                if (dish.Cooked == product && !raws.Contains(dish.Raw)) {
                    raws.Add(dish.Raw);
                }
            }
            return raws;
        }

        /// <summary>The buildings that can make a product - so a job by name carries the flag it needs, even one the villagers do not own yet.</summary>
        internal static List<string> StationsFor(string product) {
            Fresh();
            List<string> known;
            if (product != null && StationsKnown.TryGetValue(product, out known)) {
                return known;
            }

            List<string> stations = StationsOf(product);
            if (ZNetScene.instance != null && product != null) {
                StationsKnown[product] = stations;
            }
            return stations;
        }

        /// <summary>
        /// Uses the same order and de-duplication as RawsOf, but collects station prefab names.
        /// </summary>
        private static List<string> StationsOf(string product) {
            List<string> stations = new List<string>();
            foreach (Dish dish in AllDishes()) {
                if (dish.Cooked == product && !stations.Contains(dish.Station)) {
                    stations.Add(dish.Station);
                }
            }
            foreach (Dish dish in AllProducts()) {
                if (dish.Cooked == product && !stations.Contains(dish.Station)) {
                    stations.Add(dish.Station);
                }
            }
            return stations;
        }

        /// <summary>A fireplace that is not a furnace - so a registered fire keeps its fuel lane instead of joining the ore one.</summary>
        internal static bool IsFire(string prefabName) {
            // Excluding smelters and cooking stations means Fuel can only return the fireplace's
            // fuel here, and an empty fuel (infinite or not refillable) means the fireplace is not
            // a fire to feed.
            return Component<Fireplace>(prefabName) != null
                && Component<Smelter>(prefabName) == null
                && Component<CookingStation>(prefabName) == null
                && Fuel(prefabName).Length > 0;
        }

        /// <summary>Adds a name once, ignoring an empty one.</summary>
        private static void AddName(List<string> names, string name) {
            if (!string.IsNullOrEmpty(name) && !names.Contains(name)) {
                names.Add(name);
            }
        }

        /// <summary>How many items a building's input takes - its ore count, a kitchen's slots, a fermentation barrel one.</summary>
        internal static int MaxInput(string prefabName) {
            if (string.IsNullOrEmpty(prefabName)) {
                return 0;
            }

            int known;
            if (Capacity.TryGetValue(prefabName, out known)) {
                return known;
            }

            int max = ReadMaxInput(prefabName);
            // Cached only with a scene loaded, like the other caches.
            if (ZNetScene.instance != null) {
                Capacity[prefabName] = max;
            }

            return max;
        }

        /// <summary>The input capacity, asked of the game's own fields.</summary>
        private static int ReadMaxInput(string prefabName) {
            // Checked in the order smelter, cooking station, fermenter: a kitchen with three slots
            // gives 3, a fermenter always gives 1, and any other prefab gives 0.
            Smelter smelter = Component<Smelter>(prefabName);
            if (smelter != null) {
                return smelter.m_maxOre;
            }

            CookingStation kitchen = Component<CookingStation>(prefabName);
            if (kitchen != null) {
                return kitchen.m_slots == null ? 0 : kitchen.m_slots.Length;
            }

            return Component<Fermenter>(prefabName) != null ? 1 : 0;
        }

        /// <summary>Adds an input's prefab name to the list, once and non-empty.</summary>
        private static void Add(List<string> inputs, ItemDrop from) {
            // Null input rows arrive here as null and are skipped.
            if (from == null) {
                return;
            }

            string name = from.gameObject.name;
            // Only non-empty names not already listed are added.
            if (name.Length > 0 && !inputs.Contains(name)) {
                inputs.Add(name);
            }
        }

        /// <summary>A food conversion exists - so a crafting station, which never cooks one, does not count.</summary>
        internal static bool IsCookingStation(string prefabName) {
            if (string.IsNullOrEmpty(prefabName)) {
                return false;
            }

            bool known;
            if (Kitchens.TryGetValue(prefabName, out known)) {
                return known;
            }

            CookingStation station = Component<CookingStation>(prefabName);
            bool cooks = false;
            // Keeps looping after a match; the answer is true when any row's product is food. A
            // null row gives a null item, which Food treats as not food.
            if (station != null && station.m_conversion != null) {
                foreach (CookingStation.ItemConversion row in station.m_conversion) {
                    if (Food(row?.m_to)) {
                        cooks = true;
                    }
                }
            }
            if (ZNetScene.instance != null) {
                Kitchens[prefabName] = cooks;
            }

            return cooks;
        }

        /// <summary>An edible item - health, stamina or eitr.</summary>
        private static bool Food(ItemDrop item) {
            // Any positive health, stamina or eitr value makes an item food; missing item data
            // counts as not food.
            ItemDrop.ItemData.SharedData shared = item?.m_itemData?.m_shared;
            return shared != null && (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f);
        }

        /// <summary>A component on a prefab in the loaded ZNetScene.</summary>
        private static T Component<T>(string prefabName) where T : UnityEngine.Component {
            // Returns null without a loaded scene or for an empty name, which is why most answers
            // here are empty or zero before a world loads.
            if (string.IsNullOrEmpty(prefabName) || ZNetScene.instance == null) {
                return null;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            // Searches the prefab and its children, inactive ones included, and returns the first
            // match.
            return prefab == null ? null : prefab.GetComponentInChildren<T>(true);
        }
    }
}

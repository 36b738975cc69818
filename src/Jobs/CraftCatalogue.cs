using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Jobs.Make;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// What the game's recipes let a Kolony make, by item: the recipes that craft an item, the
    /// ones that raise its quality, and at which benches. Read from the game's own recipe list and
    /// kept until that list changes.
    /// </summary>
    internal static class CraftCatalogue
    {
        /// <summary>The recipe list the catalogue was read from, and how long it was then.</summary>
        private static ObjectDB _readFrom;
        private static int _readCount = -1;

        /// <summary>Recipes that make an item from nothing, by the item's prefab name.</summary>
        private static readonly Dictionary<string, List<Recipe>> Crafts = new Dictionary<string, List<Recipe>>();

        /// <summary>Recipes that raise an item's quality, by the item's prefab name.</summary>
        private static readonly Dictionary<string, List<Recipe>> Upgrades = new Dictionary<string, List<Recipe>>();

        /// <summary>One option per item, in the game's recipe order.</summary>
        private static readonly List<CraftOption> Options = new List<CraftOption>();

        /// <summary>What each item's first recipe is, for the bench it is made at.</summary>
        private static readonly Dictionary<string, Recipe> FirstOf = new Dictionary<string, Recipe>();

        private static readonly List<Recipe> None = new List<Recipe>();

        static CraftCatalogue()
        {
            WorldScoped.OnReset(Forget);
        }

        /// <summary>The recipes that make the item at ★1; empty for none.</summary>
        internal static List<Recipe> RecipesFor(string item)
        {
            EnsureRead();
            return item != null && Crafts.TryGetValue(item, out List<Recipe> recipes) ? recipes : None;
        }

        /// <summary>The recipes that raise the item above ★1; empty for none.</summary>
        internal static List<Recipe> UpgradeRecipesFor(string item)
        {
            EnsureRead();
            return item != null && Upgrades.TryGetValue(item, out List<Recipe> recipes) ? recipes : None;
        }

        /// <summary>An item no recipe makes, but one can raise: the first copy has to come from elsewhere.</summary>
        internal static bool UpgradeOnly(string item) => RecipesFor(item).Count == 0 && UpgradeRecipesFor(item).Count > 0;

        /// <summary>The highest quality the item can be raised to; 1 for an item the game does not know.</summary>
        internal static int MaxQuality(string item)
        {
            GameObject prefab = ObjectDB.instance != null && !string.IsNullOrEmpty(item)
                ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop?.m_itemData?.m_shared != null ? Mathf.Max(1, drop.m_itemData.m_shared.m_maxQuality) : 1;
        }

        /// <summary>Everything a recipe makes or raises, one option an item.</summary>
        internal static IEnumerable<CraftOption> Craftable()
        {
            EnsureRead();
            return Options;
        }

        /// <summary>What the bench of this prefab makes, by the game's own list of what each bench shows.</summary>
        internal static List<CraftOption> ForStructure(string prefab)
        {
            List<CraftOption> made = new List<CraftOption>();
            GameObject bench = ZNetScene.instance != null && !string.IsNullOrEmpty(prefab)
                ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (bench == null) return made;
            string station = CraftProbe.NameOfPrefab(bench);
            if (string.IsNullOrEmpty(station)) return made;
            bool basic = CraftProbe.ShowsBasic(bench);
            EnsureRead();
            foreach (CraftOption option in Options)
            {
                if (FirstOf.TryGetValue(option.Item, out Recipe recipe) && MadeAt(recipe, station, basic)) made.Add(option);
            }
            return made;
        }

        /// <summary>
        /// Whether a player here has learnt to make the item. With no player in this game (a
        /// server), every recipe counts as learnt.
        /// </summary>
        internal static bool Known(string item)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return true;
            GameObject prefab = ObjectDB.instance != null && !string.IsNullOrEmpty(item)
                ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop?.m_itemData?.m_shared != null && player.IsRecipeKnown(drop.m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// Whether a bench with this station name shows the recipe: its own station's, or - where
        /// the recipe asks for none - any bench that shows the basic recipes.
        /// </summary>
        internal static bool MadeAt(Recipe recipe, string station, bool showsBasic)
        {
            if (recipe == null) return false;
            if (recipe.m_craftingStation == null) return showsBasic;
            return !string.IsNullOrEmpty(station) && recipe.m_craftingStation.m_name == station;
        }

        /// <summary>The bench a recipe is made at, by the name the game shows for it.</summary>
        internal static string StationLabel(Recipe recipe)
        {
            if (recipe == null || recipe.m_craftingStation == null) return "workbench";
            string name = recipe.m_craftingStation.m_name;
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        /// <summary>How much of one requirement a step to <paramref name="quality"/> spends.</summary>
        internal static int Spends(Piece.Requirement requirement, int quality)
            => requirement == null ? 0 : UpgradeRules.Amount(requirement.m_amount, requirement.m_amountPerLevel, quality);

        /// <summary>Reads the game's recipe list again when it is another list, or has grown.</summary>
        private static void EnsureRead()
        {
            ObjectDB db = ObjectDB.instance;
            int count = db != null && db.m_recipes != null ? db.m_recipes.Count : 0;
            if (ReferenceEquals(db, _readFrom) && count == _readCount) return;
            Forget();
            _readFrom = db;
            _readCount = count;
            if (db == null || db.m_recipes == null) return;

            foreach (Recipe recipe in db.m_recipes)
            {
                if (recipe == null || !recipe.m_enabled || recipe.m_item == null) continue;
                string item = PrefabNames.Of(recipe.m_item.gameObject);
                bool crafts = false;
                bool raises = false;
                foreach (Piece.Requirement requirement in recipe.m_resources ?? new Piece.Requirement[0])
                {
                    if (requirement?.m_resItem == null) continue;
                    crafts |= requirement.m_amount > 0;
                    raises |= requirement.m_amountPerLevel > 0;
                }
                // Above ★1 only where the item itself can carry a higher quality.
                raises &= recipe.m_item.m_itemData?.m_shared != null && recipe.m_item.m_itemData.m_shared.m_maxQuality > 1;
                if (!crafts && !raises) continue;
                if (crafts) Add(Crafts, item, recipe);
                if (raises) Add(Upgrades, item, recipe);
                if (FirstOf.ContainsKey(item)) continue;
                FirstOf[item] = recipe;
                Options.Add(new CraftOption
                {
                    Item = item,
                    Display = ItemCatalogue.Label(item),
                    Amount = Mathf.Max(1, recipe.m_amount),
                    MinLevel = Mathf.Max(1, recipe.m_minStationLevel),
                    Station = StationLabel(recipe),
                });
            }
            // Whether an item is only raised is known once every recipe for it has been read.
            foreach (CraftOption option in Options) option.UpgradeOnly = !Crafts.ContainsKey(option.Item);
        }

        private static void Add(Dictionary<string, List<Recipe>> into, string item, Recipe recipe)
        {
            if (!into.TryGetValue(item, out List<Recipe> recipes)) into[item] = recipes = new List<Recipe>();
            recipes.Add(recipe);
        }

        private static void Forget()
        {
            _readFrom = null;
            _readCount = -1;
            Crafts.Clear();
            Upgrades.Clear();
            Options.Clear();
            FirstOf.Clear();
        }
    }
}

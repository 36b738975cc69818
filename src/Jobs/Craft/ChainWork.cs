using System;
using System.Collections.Generic;

namespace Jalnolor.Jobs.Craft
{
    /// <summary>What one recipe needs, and how many items each craft of it makes.</summary>
    internal sealed class ChainRecipe
    {
        internal readonly List<CraftNeed> Needs = new List<CraftNeed>();
        /// <summary>The items one craft of this recipe makes.</summary>
        internal int Yield = 1;
    }

    /// <summary>
    /// One step of walking a chained craft. It is Ready when nothing is missing and Start for an
    /// ingredient to make first. It is Blocked for one that can neither be taken nor made.
    /// </summary>
    internal readonly struct ChainAnswer
    {
        internal ChainAnswer(ChainStep step, string item, int amount) { Step = step; Item = item ?? string.Empty; Amount = amount; }

        internal ChainStep Step { get; }

        /// <summary>The item the step is about — what to craft on Start, what is missing on Blocked.</summary>
        internal string Item { get; }

        /// <summary>How many of the item are still missing.</summary>
        internal int Amount { get; }
    }

    /// <summary>
    /// Walks a recipe's ingredients down through the recipes that make them, up to a few levels deep.
    /// The first ingredient that is missing and must be made first, or cannot be had, is the answer.
    /// </summary>
    internal static class CraftChain
    {
        internal const int MostDepth = 4;

        /// <summary>The next step for a number of crafts of an order, given what is in stock and what makes what.</summary>
        internal static ChainAnswer Next(ChainRecipe order, int crafts, Func<string, int> have, Func<string, ChainRecipe> recipeOf)
        {
            // Missing inputs report Ready, so nothing is blocked by an incomplete call.
            if (order == null || have == null || recipeOf == null) return new ChainAnswer(ChainStep.Ready, null, 0);
            var walked = new HashSet<string>(StringComparer.Ordinal);
            // At least one craft is always checked, even for zero or negative counts.
            return Ingredients(order, Math.Max(1, crafts), have, recipeOf, 0, walked);
        }

        private static ChainAnswer Ingredients(ChainRecipe recipe, int crafts, Func<string, int> have,
            Func<string, ChainRecipe> recipeOf, int depth, HashSet<string> walked)
        {
            foreach (var need in recipe.Needs)
            {
                var answer = Item(need.Item, need.Amount * crafts, have, recipeOf, depth, walked);
                // Ingredients are checked in recipe order and the first that is not Ready is the
                // answer.
                if (answer.Step != ChainStep.Ready) return answer;
            }
            return new ChainAnswer(ChainStep.Ready, null, 0);
        }

        private static ChainAnswer Item(string item, int needed, Func<string, int> have,
            Func<string, ChainRecipe> recipeOf, int depth, HashSet<string> walked)
        {
            // Negative stock counts as none.
            var missing = needed - Math.Max(0, have(item));
            if (missing <= 0) return new ChainAnswer(ChainStep.Ready, item, 0);
            var recipe = recipeOf(item);
            // An item with no recipe, beyond four levels, or already on the current path is
            // Blocked, which also stops cycles.
            if (recipe == null || depth >= MostDepth || walked.Contains(item))
                return new ChainAnswer(ChainStep.Blocked, item, missing);
            walked.Add(item);
            var yield = Math.Max(1, recipe.Yield);
            // Crafts round up: 7 missing at a yield of 3 needs 3 crafts.
            var crafts = (missing + yield - 1) / yield;
            var inner = Ingredients(recipe, crafts, have, recipeOf, depth + 1, walked);
            // The item leaves the path after its branch, so another branch may still make it.
            walked.Remove(item);
            // A missing sub-ingredient takes priority; only with all inputs at hand is this item
            // the one to start.
            return inner.Step != ChainStep.Ready ? inner : new ChainAnswer(ChainStep.Start, item, missing);
        }
    }
}

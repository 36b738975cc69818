namespace Jalnolor.Villagers
{
    // Which items a villager keeps in their own pack.
    internal static class BagRules
    {
        /// <summary>How many pieces of food a villager keeps.</summary>
        internal const int FoodRation = 10;
        /// <summary>
        /// Party, trip and mending keep everything. Goods are never kept as gear or food. Food
        /// stops once ten were kept before it, so the eleventh is let go.
        /// </summary>
        internal static bool Keeps(bool inParty, bool onTrip, bool mending, bool gear,
            bool food, int foodKeptBefore, bool goods = false)
            => inParty || onTrip || mending || (gear && !goods) || (food && !goods && foodKeptBefore < FoodRation);
    }
}

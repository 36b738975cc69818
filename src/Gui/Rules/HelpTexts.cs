/*
 * Holds the help sentences shown beside settings and rows, plus All, the list of them for code
 * that walks every entry. The texts are const, so C# copies them into each place that reads them
 * when that code is compiled. Any text edit needs those callers rebuilt, not just this class.
 */
namespace Jalnolor.Gui.Rules
{
    internal static class HelpTexts
    {
        /// <summary>
        /// Only declared here; nothing in this class measures the texts against it.
        /// </summary>
        internal const int Budget = 110;

        internal const string Hire = "A villager is a hire: coins up front, then it feeds itself from your registered chests.";
        internal const string Work = "Jobs run in order, forever - the order is the priority. A party works it only while with you.";
        internal const string Stance = "What they do when something hostile appears: Aggressive fights, Defensive fights back, Passive never.";
        internal const string Roles = "What the Kolony uses it for - storage, a work station, a bed, a boat - read from what it is.";
        internal const string Gather = "Items to pick up: they mine, chop, pick or hunt everything listed near you. Nothing listed, they follow.";
        internal const string CraftParts = "When an order needs something no chest has, a villager makes it first - at whichever station can, and its parts in turn - then the order.";
        internal const string Formation = "The shape they walk in: shields and blades in front, bows behind. They still break off to work and fight.";
        /// <summary>
        /// Duties covers both the Carry and Ferry switches in one sentence.
        /// </summary>
        internal const string Duties = "Carry: your overflow goes in their bag (O in this screen). Ferry: a full bag is walked home and filed.";
        internal const string Holds = "Filters by item or whole type. Villagers file matching things here and tidy mismatches away.";
        internal const string NeverHolds = "The opposite filter: this chest refuses these, and anything already inside is carried elsewhere.";
        internal const string Repeat = "How many times this job finishes before the villager moves on to the next one in its list.";
        internal const string WhoRuns = "Hands this job out: chosen villagers drop their old orders and run this instead.";
        internal const string Reach = "The circle work happens in. Structures must stand inside it to be registered and used.";
        internal const string Gear = "Gear lives in its own locker, free of bag space. They wear the best of it and shop your chests.";
        internal const string TakeUnclaimed = "Loose items nobody has claimed - dropped loot and spillover - are hauled in here too.";
        internal const string KeepChest = "Off makes this a keep-chest: villagers put things in but never take them back out.";
        internal const string StationWork = "Supply feeds the station, clear takes finished work off before it spoils, or do both.";
        /// <summary>
        /// This is the only text spread over two sentences, and it is not in All.
        /// </summary>
        internal const string FuelAtNight = "Only at night keeps a hearth dark through the day, which is most of the firewood a settlement burns. A station that works around the clock wants day and night.";
        internal const string StationCarry = "Limits what villagers bring here: only fuel, only material to process, or both.";
        internal const string KeepFull = "How full to keep its input. Higher tops it up sooner and burns through your stock faster.";
        internal const string StockStop = "Every job stops at this many - stored, carried or lying about, not what is in a station.";
        internal const string StockKeep = "Villagers never take the store below this many - for their tools, food, crafts or fires.";
        internal const string Kinds = "Fix which category an item sorts into when the classifier guesses wrong. Saved to the config.";

        /// <summary>
        /// All holds 21 of the 23 texts. CraftParts and FuelAtNight are left out, so anything
        /// looping over All never sees them. The order also differs from the declarations: Duties
        /// comes before Formation.
        /// </summary>
        internal static readonly string[] All =
        {
            Hire, Work, Stance, Roles, Gather, Duties, Formation, Holds, NeverHolds, Repeat, WhoRuns,
            Reach, Gear, TakeUnclaimed, KeepChest, StationWork, StationCarry, KeepFull, StockStop, StockKeep, Kinds
        };
    }
}

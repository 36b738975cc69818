using System.Collections.Generic;
using Jalnolor.Party;

namespace Jalnolor.Villagers
{
    // Every gear decision, with nothing here that needs ZDOs or inventories to function.
    internal static class GearRules
    {
        // Which slot a piece of gear belongs to, most specific fact first — a helmet
        // that happens to carry a bow is a helmet. Anything that answers to no slot
        // belongs to none, which keeps it out of every villager's hands.
        internal static GearCategory Classify(GearItemFacts item)
        {
            if (item.Helmet) return GearCategory.Head;
            if (item.Chest) return GearCategory.Chest;
            if (item.Legs) return GearCategory.Legs;
            if (item.Shoulder) return GearCategory.Cape;
            if (item.Utility) return GearCategory.Belt;
            if (item.Shield) return GearCategory.Shield;
            if (item.Torch) return GearCategory.Torch;
            // Tool facts are checked before the weapon fact, so an item that both chops and counts
            // as a weapon files as a Tool.
            if (item.Chops || item.Picks || item.Builds) return GearCategory.Tool;
            // Throws only matters once the item is a weapon. A throwing item that also chops or
            // builds has already become a Tool.
            if (item.Weapon) return item.Throws ? GearCategory.Ranged : GearCategory.Weapon;
            return GearCategory.None; // trophies, food, and the rest of the world's bulk
        }

        // Worn slots live on the dummy and displace a piece the villager already wears;
        // everything else is a hand-slot and simply joins the load.
        internal static bool Worn(GearCategory category) =>
            category == GearCategory.Head || category == GearCategory.Chest
            || category == GearCategory.Legs || category == GearCategory.Cape
            || category == GearCategory.Belt;

        // Shopping away from home is off, with no opt-in.
        internal static bool MayShopNow(bool atHome) => atHome;

        // Whether a kept piece of this category should be pitched: a worn one only once
        // something else is actually on the body (the dummy refuses otherwise), and any
        // extra only while one-of-each is on. A piece a preset names is never pitched.
        internal static bool Outclassed(GearCategory category, bool beingWorn, bool presetNamed, bool bestOfKind = false)
        {
            // A preset pin outranks both checks below, so a named piece stays even when it isn't
            // worn or loses its kind.
            if (presetNamed) return false;
            // A worn category is decided by wearing alone. bestOfKind is ignored here.
            if (Worn(category)) return !beingWorn;
            // bestOfKind defaults to false. A caller that leaves it out pitches every held extra
            // of a one-of-each category.
            return OneOfEach(category) && !bestOfKind;
        }

        // Whether one-of-each leaves a second piece of this category behind when it's
        // held — never for what's worn, since the dummy wears one of each already.
        internal static bool OneOfEach(GearCategory category) => category != GearCategory.None && !Worn(category);

        // One-of-each, at the level that matters: this piece only goes when some
        // other piece in the same selection is the same kind of gear and stronger,
        // or equally strong and named earlier. Indices may be any separation: the
        // named pick and the sweep's pick of the same item don't sit next to each
        // other in the candidate list.
        internal static bool BestOfType(int index, IReadOnlyList<string> types, IReadOnlyList<float> worths)
        {
            string type = types[index];
            // An empty type never loses, so each untyped piece is kept on its own.
            if (string.IsNullOrEmpty(type)) return true; // untyped gear can't tie
            for (int i = 0; i < types.Count; i++)
            {
                if (i == index || types[i] != type) continue;
                // Equal worth keeps the earlier-named piece — the priority order
                // given, not whatever the loop last wrote.
                if (worths[i] > worths[index] || (worths[i] == worths[index] && i < index)) return false;
            }
            return true;
        }

        // The rule the sweep applies and the strongest-pick reports by: a second kept
        // piece displaces the one already there only when it's strictly stronger.
        internal static bool Better(float challengerWorth, float incumbentWorth) => challengerWorth > incumbentWorth;

        // Index of the highest-worth candidate already sorted into a slot (-1 when none
        // belongs there) — the sweep's per-slot winner.
        internal static int BestOf(GearCategory category, IReadOnlyList<GearCategory> categories, IReadOnlyList<float> worths)
        {
            // Stays -1 for an empty list or when no candidate has this category.
            int best = -1;
            for (int i = 0; i < categories.Count; i++)
            {
                if (categories[i] != category) continue;
                // Better is strict, so a tie keeps the earlier index. With worths 3 and 3, index 0
                // wins.
                if (best >= 0 && !Better(worths[i], worths[best])) continue;
                best = i;
            }
            return best;
        }

        // What a villager may work a hand-slot with: tools always; weapons, shields
        // and bows only while combat is on; worn pieces and torches as she wants them.
        internal static bool Usable(GearCategory category, bool combatOn) =>
            category == GearCategory.Tool || WantsCategory(category, combatOn);

        // What a villager is still short of, as a gear category — the unit both the
        // shopping list's kit badge and the shop's already-equipped skip speak in.
        // Worn pieces are short while the dummy has none; a tool is short only as a
        // tiered job needs one, so no tool category is ever short here.
        internal static bool WantsCategory(GearCategory category, bool combatOn)
        {
            switch (category)
            {
                case GearCategory.Head:
                case GearCategory.Chest:
                case GearCategory.Legs:
                case GearCategory.Cape:
                case GearCategory.Belt:
                case GearCategory.Torch:
                    return true;
                case GearCategory.Weapon:
                case GearCategory.Shield:
                case GearCategory.Ranged:
                    return combatOn;
                default:
                    // Tool and None land here. A tool is never short by category, and None is
                    // never wanted.
                    return false;
            }
        }

        // Whether a villager's own gear belongs in the party sweep: only real gear,
        // nothing on the cargo manifest, and only while the locker has the place.
        internal static bool SweepTakes(GearCategory category, bool inCargoManifest, bool lockerHasRoom) =>
            category != GearCategory.None && !inCargoManifest && lockerHasRoom;
    }
}

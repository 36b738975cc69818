namespace Jalnolor.Colonies
{
    // How an item is grouped, from its facts alone: no world needed. The most telling fact comes
    // first - a piece of armour that is worth coins is armour.
    internal static class KindRules
    {
        // The game's item type numbers the rules look at.
        private const int Consumable = 2;
        private const int OneHanded = 3;
        private const int Bow = 4;
        private const int Shield = 5;
        private const int Helmet = 6;
        private const int Chest = 7;
        private const int AmmoType = 9;
        private const int Legs = 11;
        private const int Hands = 12;
        private const int Trophy = 13;
        private const int TwoHanded = 14;
        private const int Torch = 15;
        private const int Shoulder = 17;
        private const int Utility = 18;
        private const int Tool = 19;
        private const int Atgeir = 20;
        private const int TwoHandedLeft = 22;
        private const int AmmoNonEquipable = 23;
        private const int Trinket = 24;

        internal static ItemKind Of(ItemFacts item)
        {
            switch (item.Type)
            {
                // Something eaten that feeds is food; one that only does something else is a mead.
                case Consumable:
                    return item.Food > 0f || item.Stamina > 0f || item.Eitr > 0f ? ItemKind.Food : ItemKind.Potion;
                case AmmoType:
                case AmmoNonEquipable:
                    return ItemKind.Ammo;
                case OneHanded:
                case Bow:
                case TwoHanded:
                case TwoHandedLeft:
                case Atgeir:
                    return ItemKind.Weapon;
                case Shield:
                    return ItemKind.Shield;
                case Helmet:
                case Chest:
                case Legs:
                case Hands:
                case Shoulder:
                case Utility:
                case Trinket:
                    return ItemKind.Armour;
                case Tool:
                case Torch:
                    return ItemKind.Tool;
                case Trophy:
                    return ItemKind.Trophy;
            }
            // A material that builds, or that names an ammo type, is still a tool or ammo.
            if (item.Buildable) return ItemKind.Tool;
            if (item.Ammo) return ItemKind.Ammo;
            // Metal before ore: a bar is made, an ore is taken in.
            if (item.Product) return ItemKind.Metal;
            if (item.Feedstock) return ItemKind.Ore;
            if (item.Wood) return ItemKind.Wood;
            if (item.Stone) return ItemKind.Stone;
            if (item.Seed) return ItemKind.Seed;
            if (item.Value > 0) return ItemKind.Valuable;
            return ItemKind.Material;
        }

        // The name a player reads for a kind. An unknown value shows its number.
        internal static string Label(ItemKind kind)
        {
            switch (kind)
            {
                case ItemKind.Food: return "Food";
                case ItemKind.Potion: return "Meads";
                case ItemKind.Ammo: return "Ammo";
                case ItemKind.Weapon: return "Weapons";
                case ItemKind.Shield: return "Shields";
                case ItemKind.Armour: return "Armour";
                case ItemKind.Tool: return "Tools";
                case ItemKind.Ore: return "Ore";
                case ItemKind.Metal: return "Metal";
                case ItemKind.Wood: return "Wood";
                case ItemKind.Stone: return "Stone";
                case ItemKind.Seed: return "Seeds";
                case ItemKind.Trophy: return "Trophies";
                case ItemKind.Valuable: return "Valuables";
                case ItemKind.Material: return "Materials";
                default: return ((int)kind).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}

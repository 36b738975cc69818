// The game's own content, as the host adds it before the plug-ins hear that the game's prefabs are
// there: the base pieces the plug-in clones, a wall and a door, a village's floor, fire pit, stations and outfits, a few items
// (raspberries and carrots to eat), a trophy, a chest, a bed and a chair, a tree, a rock, a bush, a carrot to sow, a hammer, a
// boat, the cultivator's hoeing and the Player's body.
// Blank placeholders with only the parts the plug-in reads, asleep under an inactive holder as Jotunn keeps its prefabs. The
// example and the tests share it.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Content
{
    private static GameObject _holder;

    public static void Add()
    {
        _holder = new GameObject("_GameContent");
        _holder.SetActive(false);

        var wood = Item("Wood", "$item_wood", 50);
        var stone = Item("Stone", "$item_stone", 50);
        Item("Coins", "$item_coins", 999);
        var raspberry = Item("Raspberry", "$item_raspberries", 50);
        Food(raspberry, 7f, 600f);

        // The bases the plug-in's pieces are cloned from: a ward with its ring, a banner, a pole.
        var ward = Piece("guard_stone", "$piece_guardstone", (wood, 5), (stone, 5));
        ward.AddComponent<PrivateArea>();
        Add("AreaMarker", ward.transform).AddComponent<CircleProjector>();
        Piece("piece_banner01", "$piece_banner01", (wood, 2));
        Piece("wood_pole", "$piece_woodpole", (wood, 1));
        var chest = Piece("piece_chest_wood", "$piece_chestwood", (wood, 10)).AddComponent<Container>();
        chest.m_name = "$piece_chestwood";
        chest.m_width = 5;
        chest.m_height = 2;
        // A wall and a door to build in it, each two metres wide, standing on their pivot; the door's
        // leaf hangs from its hinge at the left edge and swings open with the door's animation.
        var wall = Piece("wood_wall", "$piece_woodwall", (wood, 2)).GetComponent<BoxCollider>();
        wall.center = new Vector3(0f, 1f, 0f);
        wall.size = new Vector3(2f, 2f, 0.2f);
        var door = Thing("wood_door", typeof(global::Piece), typeof(WearNTear), typeof(Door));
        door.GetComponent<global::Piece>().m_name = door.GetComponent<Door>().m_name = "$piece_wooddoor";
        door.GetComponent<global::Piece>().m_resources = new[] { new global::Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 4 } };
        var leaf = Add("leaf", door.transform, typeof(Animator), typeof(BoxCollider));
        leaf.transform.localPosition = new Vector3(-1f, 0f, 0f);
        leaf.GetComponent<BoxCollider>().center = new Vector3(1f, 1f, 0f);
        leaf.GetComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
        // The rest of a village: a floor, too low to walk round; a fire pit, lit as it is built with a
        // log that burns for days; a cooking station, a workbench and a forge.
        Piece("wood_floor", "$piece_woodfloor", (wood, 2)).GetComponent<BoxCollider>().size = new Vector3(2f, 0.2f, 2f);
        var fire = Piece("fire_pit", "$piece_firepit", (stone, 5), (wood, 2)).AddComponent<Fireplace>();
        fire.m_name = "$piece_firepit";
        fire.m_fuelItem = wood.GetComponent<ItemDrop>();
        fire.m_startFuel = 1f;
        fire.m_secPerFuel = 5000f;
        Piece("piece_cookingstation", "$piece_cookingstation", (wood, 2)).AddComponent<CookingStation>().m_name = "$piece_cookingstation";
        Piece("piece_workbench", "$piece_workbench", (wood, 10)).AddComponent<CraftingStation>().m_name = "$piece_workbench";
        Piece("forge", "$piece_forge", (stone, 4), (wood, 10)).AddComponent<CraftingStation>().m_name = "$piece_forge";
        // A bed and a chair, to sleep in and sit on.
        Piece("bed", "$piece_bed", (wood, 8)).AddComponent<Bed>();
        var seat = Piece("piece_chair", "$piece_chair", (wood, 4)).AddComponent<Chair>();
        seat.m_attachPoint = Add("attach", seat.transform).transform;
        // The cultivator's piece hoes the ground where it is placed, and goes: it has no ZDO.
        var hoe = Add("cultivate_v2", _holder.transform, typeof(global::Piece), typeof(TerrainOp));
        hoe.GetComponent<TerrainOp>().m_settings.m_paintCultivate = true;
        ZNetScene.instance.AddPrefab(hoe);

        Thing("Beech1", typeof(CapsuleCollider), typeof(TreeBase)).GetComponent<TreeBase>().m_dropWhenDestroyed = Drops(wood, 2, 3);
        Thing("rock4_coast", typeof(BoxCollider), typeof(MineRock)).GetComponent<MineRock>().m_dropItems = Drops(stone, 2, 4);
        Thing("RaspberryBush", typeof(BoxCollider), typeof(Pickable)).GetComponent<Pickable>().m_itemPrefab = raspberry;

        // The Player's body: what a fallen player leaves, the villager's model for its own.
        var ragdoll = Thing("Player_ragdoll", typeof(Ragdoll), typeof(VisEquipment));
        ragdoll.GetComponent<Ragdoll>().m_ttl = 10f;
        Thing("Player", typeof(Player)).GetComponent<Player>().m_deathEffects.m_effectPrefabs =
            new[] { new EffectList.EffectData { m_prefab = ragdoll } };

        // The tools that gather: an axe chops, a pickaxe mines.
        var axe = Item("AxeStone", "$item_axe_stone", 1).GetComponent<ItemDrop>().m_itemData.m_shared;
        axe.m_skillType = Skills.SkillType.WoodCutting;
        axe.m_damages.m_chop = 20f;
        var pickaxe = Item("PickaxeAntler", "$item_pickaxe_antler", 1).GetComponent<ItemDrop>().m_itemData.m_shared;
        pickaxe.m_skillType = Skills.SkillType.Pickaxes;
        pickaxe.m_damages.m_pickaxe = 20f;
        // The hammer builds: its table of pieces can take pieces down.
        Item("Hammer", "$item_hammer", 1).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces =
            Add("_HammerPieceTable", _holder.transform, typeof(PieceTable)).GetComponent<PieceTable>();

        // The map's pin icons, blank art, on the map before it wakes.
        var map = GameHost.Root.GetComponentInChildren<Minimap>(true);
        foreach (Minimap.PinType pin in Enum.GetValues(typeof(Minimap.PinType)))
            map.m_icons.Add(new Minimap.SpriteData { m_name = pin, m_icon = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0f, 0f, 1f, 1f), Vector2.zero) });

        // A crop: its seed, the sapling sown in hoed earth (the seed is what its piece asks for) and the
        // carrot it grows into, picked for the root.
        var seeds = Item("CarrotSeeds", "$item_carrotseeds", 100);
        var carrot = Item("Carrot", "$item_carrot", 50);
        Food(carrot, 20f, 1500f);
        var grown = Thing("Pickable_Carrot", typeof(BoxCollider), typeof(Pickable));
        grown.GetComponent<Pickable>().m_itemPrefab = carrot;
        var sapling = Thing("sapling_carrot", typeof(BoxCollider), typeof(Plant), typeof(global::Piece));
        sapling.GetComponent<global::Piece>().m_name = "$piece_sapling_carrot";
        sapling.GetComponent<global::Piece>().m_resources = new[] { new global::Piece.Requirement { m_resItem = seeds.GetComponent<ItemDrop>(), m_amount = 1 } };
        var plant = sapling.GetComponent<Plant>();
        plant.m_needCultivatedGround = true;
        plant.m_biome = Heightmap.Biome.Meadows;
        plant.m_growRadius = 0.5f;
        plant.m_growTime = 60f;
        plant.m_growTimeMax = 120f;
        plant.m_grownPrefabs = new[] { grown };

        // A boat, its helm on it: the player who uses it steers.
        Thing("Karve", typeof(Ship), typeof(ShipControlls));

        // A trophy, which a villager studies.
        Item("TrophyBoar", "$item_trophy_boar", 20);

        // Leather armour, which a villager wears.
        Item("HelmetLeather", "$item_helmet_leather", 1).GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Helmet;
        Item("ArmorLeatherChest", "$item_chest_leather", 1).GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Chest;

        // What a village of the meadows wears and works with besides: rags and leather leggings to wear,
        // a club, a spear and a knife to wield, a flint axe and a bronze pickaxe (tools by what they
        // strike) and a cultivator.
        Item("ArmorRagsChest", "$item_chest_rags", 1).GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Chest;
        Item("ArmorRagsLegs", "$item_legs_rags", 1).GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Legs;
        Item("ArmorLeatherLegs", "$item_legs_leather", 1).GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Legs;
        Item("Club", "$item_club", 1).GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        Item("SpearFlint", "$item_spear_flint", 1).GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        Item("KnifeFlint", "$item_knife_flint", 1).GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        Item("AxeFlint", "$item_axe_flint", 1).GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_chop = 30f;
        Item("PickaxeBronze", "$item_pickaxe_bronze", 1).GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_pickaxe = 30f;
        Item("Cultivator", "$item_cultivator", 1);
    }

    /// <summary>A world object of the prefab standing on the ground at the point, as the game makes one.</summary>
    public static GameObject Spawn(string prefab, Vector3 at)
    {
        var original = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        return original != null ? Object.Instantiate(original, GameHost.Ground(at.x, at.z), Quaternion.identity) : null;
    }

    // Put under its parent before its parts are added, so that none of them wakes.
    private static GameObject Add(string name, Transform parent, params Type[] parts)
    {
        var made = new GameObject(name);
        made.transform.SetParent(parent, false);
        foreach (var part in parts) made.AddComponent(part);
        return made;
    }

    // A prefab of the world: tied to its ZDO, known to the scene by name.
    private static GameObject Thing(string name, params Type[] parts)
    {
        var thing = Add(name, _holder.transform, typeof(ZNetView));
        foreach (var part in parts) thing.AddComponent(part);
        ZNetScene.instance.AddPrefab(thing);
        return thing;
    }

    private static GameObject Item(string name, string token, int stack)
    {
        var item = Thing(name, typeof(ItemDrop));
        var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = token;
        shared.m_maxStackSize = stack;
        ObjectDB.instance.m_items.Add(item);
        return item;
    }

    // What an item is worth eaten: health and how long it lasts.
    private static void Food(GameObject item, float health, float seconds)
    {
        var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_food = health;
        shared.m_foodBurnTime = seconds;
    }

    private static GameObject Piece(string name, string token, params (GameObject item, int amount)[] cost)
    {
        var piece = Thing(name, typeof(BoxCollider), typeof(global::Piece), typeof(WearNTear));
        piece.GetComponent<global::Piece>().m_name = token;
        piece.GetComponent<global::Piece>().m_resources = Array.ConvertAll(cost,
            c => new global::Piece.Requirement { m_resItem = c.item.GetComponent<ItemDrop>(), m_amount = c.amount });
        return piece;
    }

    private static DropTable Drops(GameObject item, int least, int most) =>
        new DropTable { m_drops = { new DropTable.DropData { m_item = item, m_stackMin = least, m_stackMax = most } } };
}

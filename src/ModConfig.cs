/*
 * Declares every setting the mod reads as a static ConfigEntry property and fills them all in one
 * Bind call against a BepInEx ConfigFile. Each entry goes through World or Local. Both call
 * ConfigFile.Bind with a section constant, the property's own name as key, a default, a
 * description and, for numbers, an accepted range. World also records the entry in Synced, which
 * IsSynced later checks. Every entry in sections 1 to 6 is bound with World and every entry in
 * sections 7 to 9 with Local. The properties stay null until Bind has run, so Bind must come
 * before any reader touches them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Jalnolor.Villagers.Life;
using Jalnolor.Villagers.Navigation.Grid;
using UnityEngine;

namespace Jalnolor
{
    /// <summary>
    /// Every setting the mod reads, bound once from the plug-in's config file. The settings pages
    /// find them by reflection over these properties, in the order they are declared.
    /// </summary>
    internal static class ModConfig
    {
        // The numbers keep the sections in order on the settings pages. "7 - Release" is never
        // shown and "9 - Development" only to developers (Gui/Rules/SettingsRules.cs); "3 -
        // Expeditions" and "5 - Combat" are matched by name in Gui/Rules/Locks.cs.
        private const string KolonySection = "1 - Kolony";
        /// <summary>
        /// Each constant is the section text used as half of the lookup key in the config file.
        /// Changing the text puts its entries under a different heading, so values a player saved
        /// under the old name are no longer read back for them.
        /// </summary>
        private const string VillagersSection = "2 - Villagers";
        private const string ExpeditionsSection = "3 - Expeditions";
        private const string NavigationSection = "4 - Navigation";
        private const string CombatSection = "5 - Combat";
        private const string LifeSection = "6 - Life";
        /// <summary>
        /// Every entry under this heading is bound with Local, so none of them lands in Synced.
        /// </summary>
        private const string ReleaseSection = "7 - Release";
        private const string InterfaceSection = "8 - Interface";
        /// <summary>
        /// Entries here are bound with Local as well, so each player keeps their own values.
        /// </summary>
        private const string DevelopmentSection = "9 - Development";

        /// <summary>The settings the server holds for every player, filled while binding.</summary>
        private static readonly HashSet<ConfigEntryBase> Synced = new HashSet<ConfigEntryBase>();

        // ---- 1 - Kolony ----
        internal static ConfigEntry<float> ColonyRadius { get; private set; }
        /// <summary>
        /// Every property from ColonyRadius down to NpcPantryTarget is bound with World, so
        /// IsSynced reports true for each once Bind has run.
        /// </summary>
        internal static ConfigEntry<float> FlagRadius { get; private set; }
        internal static ConfigEntry<int> MaxKolonies { get; private set; }
        internal static ConfigEntry<int> NewVillagerCost { get; private set; }
        /// <summary>
        /// Held as a double, unlike the float OverflowAutoMoveMinutes below, so its range in Bind
        /// is written with d literals to match the setting's type.
        /// </summary>
        internal static ConfigEntry<double> ColonyReplaceCooldownMinutes { get; private set; }
        internal static ConfigEntry<bool> CooldownOnAnyLoss { get; private set; }
        /// <summary>
        /// A count of single pieces, bound as an int between 0 and 1000.
        /// </summary>
        internal static ConfigEntry<int> OverflowGearCap { get; private set; }
        internal static ConfigEntry<float> OverflowAutoMoveMinutes { get; private set; }
        internal static ConfigEntry<bool> FieldGoesWhenRegrassed { get; private set; }
        internal static ConfigEntry<bool> KeepAliveEnabled { get; private set; }
        internal static ConfigEntry<bool> VillagersAlwaysLoaded { get; private set; }
        /// <summary>
        /// A count of zone rings around each villager. Bind allows 0 to 4, the same bounds
        /// HuntGroundRings gets in the combat block.
        /// </summary>
        internal static ConfigEntry<int> VillagerHaloRings { get; private set; }
        internal static ConfigEntry<bool> NpcColoniesEnabled { get; private set; }
        internal static ConfigEntry<int> NpcColonyCount { get; private set; }
        /// <summary>
        /// Both NPC distances are in metres. The minimum spacing is bound between 100 and 5000, and
        /// the furthest placement between 1000 and 10000.
        /// </summary>
        internal static ConfigEntry<float> NpcColonyMinDistance { get; private set; }
        internal static ConfigEntry<float> NpcColonyMaxDistance { get; private set; }
        internal static ConfigEntry<bool> NpcHostileVillages { get; private set; }
        internal static ConfigEntry<bool> NpcArrivalCatchup { get; private set; }
        /// <summary>
        /// Days of absence as a float, so a cap such as 2.5 days can be set.
        /// </summary>
        internal static ConfigEntry<float> NpcCatchupCapDays { get; private set; }
        /// <summary>
        /// A food amount as an int, bound between 0 and 200.
        /// </summary>
        internal static ConfigEntry<int> NpcPantryTarget { get; private set; }

        // ---- 2 - Villagers ----
        internal static ConfigEntry<int> BatchSize { get; private set; }
        /// <summary>
        /// A single job's turn in seconds. The Bind range starts at 0, and the description gives
        /// that value its own meaning.
        /// </summary>
        internal static ConfigEntry<float> PresetTurnSeconds { get; private set; }
        internal static ConfigEntry<float> HungryBelowSeconds { get; private set; }
        /// <summary>
        /// Food is counted in seconds, so the default cap of 3600 holds one hour and
        /// HungryBelowSeconds' default of 600 marks the last ten minutes of it.
        /// </summary>
        internal static ConfigEntry<float> FedCapSeconds { get; private set; }
        /// <summary>
        /// TiredBelow and RestedAbove share the 0 to 100 energy scale. At their defaults of 25 and
        /// 90, a tired villager rests until it climbs 65 points.
        /// </summary>
        internal static ConfigEntry<float> TiredBelow { get; private set; }
        internal static ConfigEntry<float> RestedAbove { get; private set; }
        internal static ConfigEntry<bool> ComfortMatters { get; private set; }
        /// <summary>
        /// A full heal in seconds. Bind lets it reach 0, and the description gives 0 a meaning of
        /// its own.
        /// </summary>
        internal static ConfigEntry<float> HealFullSeconds { get; private set; }
        internal static ConfigEntry<float> ReviveSeconds { get; private set; }
        /// <summary>
        /// VillagerMaxHealth is the base health before the per-armour, per-food and per-skill
        /// shares below are added. HealthCap bounds the result.
        /// </summary>
        internal static ConfigEntry<float> VillagerMaxHealth { get; private set; }
        internal static ConfigEntry<float> HealthPerArmour { get; private set; }
        internal static ConfigEntry<float> HealthPerFood { get; private set; }
        internal static ConfigEntry<float> HealthPerSkillLevel { get; private set; }
        internal static ConfigEntry<float> HealthCap { get; private set; }
        /// <summary>
        /// The three regen shares mirror the health shares above, and RegenCap bounds their
        /// combined multiplier.
        /// </summary>
        internal static ConfigEntry<float> RegenPerArmour { get; private set; }
        internal static ConfigEntry<float> RegenPerFood { get; private set; }
        internal static ConfigEntry<float> RegenPerSkillLevel { get; private set; }
        internal static ConfigEntry<float> RegenCap { get; private set; }
        /// <summary>
        /// Skill settings are held as ints and doubles. The XP values use double, so their ranges
        /// in Bind are written with d literals.
        /// </summary>
        internal static ConfigEntry<bool> SkillsEnabled { get; private set; }
        internal static ConfigEntry<int> SkillLevelCap { get; private set; }
        internal static ConfigEntry<double> SkillXpBase { get; private set; }
        internal static ConfigEntry<double> SkillXpExponent { get; private set; }
        /// <summary>
        /// A multiplier on every XP gain, so 0 stops villagers from learning without turning
        /// SkillsEnabled off.
        /// </summary>
        internal static ConfigEntry<double> SkillXpRate { get; private set; }
        internal static ConfigEntry<float> SkillWorkBonusAtCap { get; private set; }
        /// <summary>
        /// Indexed by trophy tier, as TrophyTable.Xp reads it: index 0 stays null (no trophy has
        /// tier 0, bosses use TrophyXpBoss), 1 to 7 are bound.
        /// </summary>
        internal static ConfigEntry<double>[] TrophyXpTier { get; private set; }
        /// <summary>
        /// Bosses get their own entry outside the tier array, with a range ten times wider than the
        /// tiers.
        /// </summary>
        internal static ConfigEntry<double> TrophyXpBoss { get; private set; }

        // ---- 3 - Expeditions ----
        internal static ConfigEntry<bool> ExpeditionsEnabled { get; private set; }
        /// <summary>
        /// Every property from ExpeditionsEnabled down to VillagerSeaTalk is bound with World.
        /// </summary>
        internal static ConfigEntry<int> ExpeditionsAtOnce { get; private set; }
        internal static ConfigEntry<float> ExpeditionRadius { get; private set; }
        internal static ConfigEntry<float> ExpeditionMaxDays { get; private set; }
        internal static ConfigEntry<float> ExpeditionMaxDistance { get; private set; }
        internal static ConfigEntry<float> ExpeditionFindMeters { get; private set; }
        internal static ConfigEntry<float> ExpeditionSearchMeters { get; private set; }
        /// <summary>
        /// Travel speed in metres a second for parties away from any player. Bind allows 0.5 to 20.
        /// </summary>
        internal static ConfigEntry<float> ExpeditionSpeed { get; private set; }
        /// <summary>
        /// A bag fullness on a 0 to 1 scale, like SupplyRunThreshold below. Both are bound between
        /// 0.1 and 1.
        /// </summary>
        internal static ConfigEntry<float> ExpeditionFullAt { get; private set; }
        internal static ConfigEntry<float> ExpeditionRestedEnough { get; private set; }
        /// <summary>
        /// The only free-text setting in the expedition block. It takes no range, so any string is
        /// accepted when binding.
        /// </summary>
        internal static ConfigEntry<string> CampFirePiece { get; private set; }
        internal static ConfigEntry<float> CampSettleSeconds { get; private set; }
        internal static ConfigEntry<float> CampStandOff { get; private set; }
        internal static ConfigEntry<float> PartyWorkRadius { get; private set; }
        internal static ConfigEntry<float> PartyLeashDistance { get; private set; }
        internal static ConfigEntry<float> PartyComfortDistance { get; private set; }
        internal static ConfigEntry<float> GleanerStandOff { get; private set; }
        internal static ConfigEntry<float> PartyWalkMeters { get; private set; }
        internal static ConfigEntry<float> PartyTravelMaxSeconds { get; private set; }
        /// <summary>
        /// Held as a double, unlike the other party timings, so its range in Bind uses d literals.
        /// </summary>
        internal static ConfigEntry<double> PartyLeaderGoneSeconds { get; private set; }
        internal static ConfigEntry<float> SupplyRunThreshold { get; private set; }
        internal static ConfigEntry<float> SupplyRetrySeconds { get; private set; }
        internal static ConfigEntry<bool> VoyagesWhileEmpty { get; private set; }
        internal static ConfigEntry<bool> VillagerSeaTalk { get; private set; }

        // ---- 4 - Navigation ----
        internal static ConfigEntry<bool> VillagerNavmesh { get; private set; }
        /// <summary>
        /// Every navigation property is a bool bound with World, except DoorCloseBehindSeconds,
        /// which is a float.
        /// </summary>
        internal static ConfigEntry<bool> VillagersOpenDoors { get; private set; }
        internal static ConfigEntry<bool> VillagersDoorRoutes { get; private set; }
        internal static ConfigEntry<bool> VillagerNavThroughDoors { get; private set; }
        /// <summary>
        /// A delay in seconds, bound between 0 and 30. The description gives 0 its own meaning.
        /// </summary>
        internal static ConfigEntry<float> DoorCloseBehindSeconds { get; private set; }
        internal static ConfigEntry<bool> VillagersJump { get; private set; }
        internal static ConfigEntry<bool> VillagersStepAround { get; private set; }
        internal static ConfigEntry<bool> VillagersStepGuard { get; private set; }
        internal static ConfigEntry<bool> VillagersSmoothTurns { get; private set; }
        internal static ConfigEntry<bool> VillagersWalkStraight { get; private set; }
        internal static ConfigEntry<bool> VillagersReachFromShape { get; private set; }

        // ---- 5 - Combat ----
        internal static ConfigEntry<Party.CombatStyle> CombatStyle { get; private set; }
        /// <summary>
        /// The property just above is named CombatStyle, so inside this class the enum must be
        /// written as Party.CombatStyle, as Bind does for its default. Every combat property is
        /// bound with World.
        /// </summary>
        internal static ConfigEntry<bool> SettlementDefence { get; private set; }
        internal static ConfigEntry<float> DefensiveReactDistance { get; private set; }
        internal static ConfigEntry<float> AggressiveSeekDistance { get; private set; }
        internal static ConfigEntry<float> RangedReactDistance { get; private set; }
        internal static ConfigEntry<bool> VillagerArrowsHitDirectly { get; private set; }
        /// <summary>
        /// HuntShotDistance is the base range. HuntRangeBonusAtCap scales it up for a hunter at the
        /// skill cap.
        /// </summary>
        internal static ConfigEntry<float> HuntShotDistance { get; private set; }
        internal static ConfigEntry<float> HuntRangeBonusAtCap { get; private set; }
        internal static ConfigEntry<bool> HuntSpawnEnabled { get; private set; }
        internal static ConfigEntry<float> HuntSpawnSeconds { get; private set; }
        /// <summary>
        /// An int count of game per hunting ground, bound between 0 and 30.
        /// </summary>
        internal static ConfigEntry<int> HuntSpawnCap { get; private set; }
        internal static ConfigEntry<bool> HuntLoadsWildlife { get; private set; }
        /// <summary>
        /// Rings of zones around a hunt. Bind gives it the same 0 to 4 bounds as VillagerHaloRings
        /// without linking the two values.
        /// </summary>
        internal static ConfigEntry<int> HuntGroundRings { get; private set; }
        internal static ConfigEntry<bool> SeaRaids { get; private set; }
        /// <summary>
        /// Both sea-raid timings are doubles, so their ranges are written with d literals.
        /// </summary>
        internal static ConfigEntry<double> SeaRaidIntervalMinutes { get; private set; }
        internal static ConfigEntry<double> SeaRaidChancePerMinute { get; private set; }

        // ---- 6 - Life ----
        internal static ConfigEntry<LifePreset> LifePreset { get; private set; }
        /// <summary>
        /// The property just above is named LifePreset and hides the enum of that name inside this
        /// class. Bind therefore writes its default as Villagers.Life.LifePreset.Light. All life
        /// settings are bound with World.
        /// </summary>
        internal static ConfigEntry<LifeSwitch> VillagerSchedule { get; private set; }
        internal static ConfigEntry<RecreationLength> RecreationTime { get; private set; }
        internal static ConfigEntry<LifeSwitch> SleepWithoutBed { get; private set; }
        /// <summary>
        /// The enum-typed life settings default to their Auto member in Bind, except LifePreset
        /// itself.
        /// </summary>
        internal static ConfigEntry<FeastCadence> Feasts { get; private set; }
        internal static ConfigEntry<LifeSwitch> Mourning { get; private set; }
        /// <summary>
        /// The one number in the life block besides EmoteMinSeconds. Its default of 0 defers to the
        /// preset, per its description.
        /// </summary>
        internal static ConfigEntry<float> MourningSeconds { get; private set; }
        internal static ConfigEntry<LifeLevel> SmallTalk { get; private set; }
        internal static ConfigEntry<LifeLevel> Emotes { get; private set; }
        internal static ConfigEntry<float> EmoteMinSeconds { get; private set; }
        internal static ConfigEntry<LifeSwitch> MoodAffectsSpeed { get; private set; }
        /// <summary>
        /// The four bools at the end of the life block sit beside the Auto-driven enums above but
        /// are plain on/off switches that default to true.
        /// </summary>
        internal static ConfigEntry<bool> VillagerTalk { get; private set; }
        internal static ConfigEntry<bool> VillagerMoods { get; private set; }
        internal static ConfigEntry<bool> VillagerTraits { get; private set; }
        internal static ConfigEntry<bool> VillagerRelations { get; private set; }

        // ---- 7 - Release ----
        internal static ConfigEntry<int> VillagerThinksPerStep { get; private set; }
        /// <summary>
        /// Every property from VillagerThinksPerStep down to JotunnSendTimeoutSeconds is bound with
        /// Local, so IsSynced is false for each.
        /// </summary>
        internal static ConfigEntry<int> PathPlansPerFrame { get; private set; }
        internal static ConfigEntry<int> SweepsPerFrame { get; private set; }
        internal static ConfigEntry<int> CharacterScansPerFrame { get; private set; }
        /// <summary>
        /// Seconds between far thinks, bound between 0.1 and 10. Unlike the per-frame counts above,
        /// it cannot be 0.
        /// </summary>
        internal static ConfigEntry<float> VillagerFarThinkSeconds { get; private set; }
        internal static ConfigEntry<bool> SeaPlanThreaded { get; private set; }
        internal static ConfigEntry<bool> KeepAliveFilterObjects { get; private set; }
        /// <summary>
        /// Bytes, held as an int. The default of 1048576 is 1 MiB, and the range runs from 64 KiB
        /// (65536) to 64 MiB (67108864).
        /// </summary>
        internal static ConfigEntry<int> JotunnSendQueueBytes { get; private set; }
        internal static ConfigEntry<float> JotunnSendTimeoutSeconds { get; private set; }

        // ---- 8 - Interface ----
        internal static ConfigEntry<KeyCode> ColonyScreenHotkey { get; private set; }
        /// <summary>
        /// Every hotkey is a UnityEngine KeyCode bound with Local, so each player keeps their own
        /// keys. The description names the modifiers each key is used with.
        /// </summary>
        internal static ConfigEntry<KeyCode> StructureScreenHotkey { get; private set; }
        internal static ConfigEntry<KeyCode> PartyScreenHotkey { get; private set; }
        internal static ConfigEntry<KeyCode> MarkersHotkey { get; private set; }
        internal static ConfigEntry<KeyCode> TalkHotkey { get; private set; }
        internal static ConfigEntry<KeyCode> LaneMarkHotkey { get; private set; }
        /// <summary>
        /// A scale factor bound between 0.5 and 2. It is bound with Local like the rest of this
        /// block.
        /// </summary>
        internal static ConfigEntry<float> PanelScale { get; private set; }
        internal static ConfigEntry<bool> MorningReport { get; private set; }
        /// <summary>
        /// Although bound with Local in the interface block, it sets the idle threshold in seconds,
        /// from 30 to 3600.
        /// </summary>
        internal static ConfigEntry<float> IdleWarnSeconds { get; private set; }

        // ---- 9 - Development ----
        internal static ConfigEntry<bool> BenchmarkMode { get; private set; }
        /// <summary>
        /// The default path is built from BepInEx's root folder when Bind runs, not written as a
        /// fixed string.
        /// </summary>
        internal static ConfigEntry<string> BenchmarkOutputPath { get; private set; }
        /// <summary>
        /// An int count of minutes. The default of 0 leaves the timings off.
        /// </summary>
        internal static ConfigEntry<int> CpuProfileEveryMinutes { get; private set; }
        internal static ConfigEntry<bool> VerboseTendLog { get; private set; }
        /// <summary>
        /// An enum setting that defaults to GridMode.Off in Bind, bound with Local like the rest of
        /// the development block.
        /// </summary>
        internal static ConfigEntry<GridMode> NavGridMode { get; private set; }

        /// <summary>
        /// Whether the server's value holds for every player. Hotkeys, the panel scale and the
        /// local interface, release and development settings are each player's own.
        /// </summary>
        internal static bool IsSynced(ConfigEntryBase entry) => entry != null && Synced.Contains(entry);

        /// <summary>
        /// Assigns every property from the given file. Until it runs, each property and the
        /// TrophyXpTier array are null, and IsSynced returns false for everything. Calling it again
        /// replaces every entry with the one the new call returns.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // Empties the set first, so after a repeat call Synced holds only entries returned by
            // this call and none from an earlier file.
            Synced.Clear();

            // ---- 1 - Kolony ----
            ColonyRadius = World(config, KolonySection, nameof(ColonyRadius), 40f,
                "How far around the hearth the Kolony reaches, in metres. Flags extend it.", Range(16f, 128f));
            // Default 32 within 8 to 256 metres. ColonyRadius above allows only 16 to 128, so one
            // flag may reach twice as far as the widest hearth radius.
            FlagRadius = World(config, KolonySection, nameof(FlagRadius), 32f,
                "The reach of a new work flag, in metres.", Range(8f, 256f));
            // Plain int literals make Range infer int, matching the int setting. The float and
            // double entries use f and d suffixes for the same reason.
            MaxKolonies = World(config, KolonySection, nameof(MaxKolonies), 1,
                "How many Kolonies the world keeps, where the edition allows more than one. 0 means no limit.", Range(0, 64));
            // An int of coins from 0 to 10000. The description gives 0 its own meaning.
            NewVillagerCost = World(config, KolonySection, nameof(NewVillagerCost), 50,
                "Coins a new villager costs. 0 makes hiring free.", Range(0, 10000));
            // The top of the range, 1440 minutes, is one full day (24 × 60).
            ColonyReplaceCooldownMinutes = World(config, KolonySection, nameof(ColonyReplaceCooldownMinutes), 30d,
                "Minutes before a player whose last hearth was lost may place a new one. 0 turns it off.", Range(0d, 1440d));
            // Bool entries pass no range, so accepted stays null and the ConfigDescription carries
            // no acceptable-value list.
            CooldownOnAnyLoss = World(config, KolonySection, nameof(CooldownOnAnyLoss), false,
                "Start the hearth cooldown however the last hearth is lost, not only when a player takes it down.");
            // The range reaches 0, so the overflow can be set to hold no gear at all.
            OverflowGearCap = World(config, KolonySection, nameof(OverflowGearCap), 100,
                "How many single pieces of gear the overflow holds before it refuses more.", Range(0, 1000));
            // A float of minutes from 0 to 120. The description gives 0 its own meaning.
            OverflowAutoMoveMinutes = World(config, KolonySection, nameof(OverflowAutoMoveMinutes), 10f,
                "Minutes between moves of stranded overflow into storage. 0 turns it off.", Range(0f, 120f));
            FieldGoesWhenRegrassed = World(config, KolonySection, nameof(FieldGoesWhenRegrassed), true,
                "A field whose ground has gone back to grass is removed.");
            KeepAliveEnabled = World(config, KolonySection, nameof(KeepAliveEnabled), true,
                "Keep the Kolony's ground loaded while no player is near, so work goes on.");
            VillagersAlwaysLoaded = World(config, KolonySection, nameof(VillagersAlwaysLoaded), true,
                "Keep villagers loaded wherever they are, unless the world is empty and idle.");
            // Default of 2 rings, range 0 to 4. HuntGroundRings later binds its own 0 to 4 range
            // and defaults to 1.
            VillagerHaloRings = World(config, KolonySection, nameof(VillagerHaloRings), 2,
                "Rings of zones kept loaded around a villager. Hunting ground never reaches further.", Range(0, 4));
            NpcColoniesEnabled = World(config, KolonySection, nameof(NpcColoniesEnabled), false,
                "Run the NPC colonies: their lords, help calls, raids, caravans and newcomers.");
            // Default of 6 colonies, range 0 to 32. NpcColoniesEnabled, bound two lines above,
            // defaults to false.
            NpcColonyCount = World(config, KolonySection, nameof(NpcColonyCount), 6,
                "How many NPC colonies the world holds.", Range(0, 32));
            // A default of 600 within 100 to 5000 metres. NpcColonyMaxDistance, bound next,
            // defaults to 9000 within 1000 to 10000.
            NpcColonyMinDistance = World(config, KolonySection, nameof(NpcColonyMinDistance), 600f,
                "The least distance, in metres, between colonies and from the spawn point.", Range(100f, 5000f));
            NpcColonyMaxDistance = World(config, KolonySection, nameof(NpcColonyMaxDistance), 9000f,
                "The furthest from the world's centre an NPC colony is placed, in metres.", Range(1000f, 10000f));
            NpcHostileVillages = World(config, KolonySection, nameof(NpcHostileVillages), false,
                "NPC villages may roll as hostile.");
            NpcArrivalCatchup = World(config, KolonySection, nameof(NpcArrivalCatchup), true,
                "An NPC colony catches up on the time nobody was near when a player arrives.");
            // A default of 7 days within 0 to 30, as a float.
            NpcCatchupCapDays = World(config, KolonySection, nameof(NpcCatchupCapDays), 7f,
                "The most days of absence an NPC colony catches up on.", Range(0f, 30f));
            // A default of 30 within 0 to 200, as an int.
            NpcPantryTarget = World(config, KolonySection, nameof(NpcPantryTarget), 30,
                "How much food an NPC colony's pantry is topped up to.", Range(0, 200));

            // ---- 2 - Villagers ----
            BatchSize = World(config, VillagersSection, nameof(BatchSize), 10,
                "Pieces a gather line takes in one turn.", Range(1, 100));
            // A default of 60 seconds. The range runs from 0 to 600, ten minutes.
            PresetTurnSeconds = World(config, VillagersSection, nameof(PresetTurnSeconds), 60f,
                "Seconds a villager spends on one job before the next in its list. 0 means turns never end.", Range(0f, 600f));
            // Default 600 seconds within 0 to 3600. FedCapSeconds, bound next, has its default at
            // 3600 and its lowest allowed value at 60.
            HungryBelowSeconds = World(config, VillagersSection, nameof(HungryBelowSeconds), 600f,
                "A villager with less food than this left, in seconds, is hungry.", Range(0f, 3600f));
            FedCapSeconds = World(config, VillagersSection, nameof(FedCapSeconds), 3600f,
                "The most food a villager holds, in seconds.", Range(60f, 14400f));
            // TiredBelow defaults to 25 and RestedAbove to 90. Both ranges are the full 0 to 100,
            // so Bind alone does not keep the first below the second.
            TiredBelow = World(config, VillagersSection, nameof(TiredBelow), 25f,
                "Energy, out of 100, below which a villager is tired.", Range(0f, 100f));
            RestedAbove = World(config, VillagersSection, nameof(RestedAbove), 90f,
                "Energy, out of 100, at which a resting villager is rested.", Range(0f, 100f));
            ComfortMatters = World(config, VillagersSection, nameof(ComfortMatters), true,
                "The comfort around a bed makes resting faster.");
            // A default of 300 seconds, five minutes, within 0 to 3600.
            HealFullSeconds = World(config, VillagersSection, nameof(HealFullSeconds), 300f,
                "Seconds a villager takes to heal from nothing to full. 0 uses the body's own time.", Range(0f, 3600f));
            // The lowest allowed value is 5 seconds, so a downed villager always lies for at least
            // that long.
            ReviveSeconds = World(config, VillagersSection, nameof(ReviveSeconds), 60f,
                "Seconds a downed villager lies before getting up again.", Range(5f, 600f));
            // Base health defaults to 100 within 1 to 1000. HealthCap, bound four lines later,
            // defaults to 500 within 1 to 5000.
            VillagerMaxHealth = World(config, VillagersSection, nameof(VillagerMaxHealth), 100f,
                "A villager's health before armour, food and skill.", Range(1f, 1000f));
            // The three health shares default to 0.01, 0.005 and 0.02, and each is bound between 0
            // and 0.1.
            HealthPerArmour = World(config, VillagersSection, nameof(HealthPerArmour), 0.01f,
                "Extra health share per point of armour.", Range(0f, 0.1f));
            HealthPerFood = World(config, VillagersSection, nameof(HealthPerFood), 0.005f,
                "Extra health share per point of health in the last meal.", Range(0f, 0.1f));
            HealthPerSkillLevel = World(config, VillagersSection, nameof(HealthPerSkillLevel), 0.02f,
                "Extra health share per overall skill level.", Range(0f, 0.1f));
            HealthCap = World(config, VillagersSection, nameof(HealthCap), 500f,
                "The most health a villager can have.", Range(1f, 5000f));
            // The regen shares default to 0.01, 0.01 and 0.02 and share the same 0 to 0.1 bounds
            // as the health shares.
            RegenPerArmour = World(config, VillagersSection, nameof(RegenPerArmour), 0.01f,
                "Faster healing per point of armour.", Range(0f, 0.1f));
            RegenPerFood = World(config, VillagersSection, nameof(RegenPerFood), 0.01f,
                "Faster healing per point of healing in the last meal.", Range(0f, 0.1f));
            RegenPerSkillLevel = World(config, VillagersSection, nameof(RegenPerSkillLevel), 0.02f,
                "Faster healing per overall skill level.", Range(0f, 0.1f));
            // A multiplier with its floor at 1, so this cap can never be set to slow healing.
            RegenCap = World(config, VillagersSection, nameof(RegenCap), 4f,
                "The most healing speeds up, as a multiplier.", Range(1f, 20f));
            SkillsEnabled = World(config, VillagersSection, nameof(SkillsEnabled), true,
                "Villagers learn skills that make them work and fight better.");
            // A default of 50 within 1 to 100. SkillWorkBonusAtCap and HuntRangeBonusAtCap both
            // apply at whatever level this is set to.
            SkillLevelCap = World(config, VillagersSection, nameof(SkillLevelCap), 50,
                "The highest level a skill reaches.", Range(1, 100));
            // A default of 10 within 1 to 1000. SkillXpExponent, bound next, defaults to 1.5
            // within 0.1 to 4.
            SkillXpBase = World(config, VillagersSection, nameof(SkillXpBase), 10d,
                "XP the first level costs; each next level costs base * (level + 1) ^ exponent.", Range(1d, 1000d));
            SkillXpExponent = World(config, VillagersSection, nameof(SkillXpExponent), 1.5d,
                "How much steeper each level gets.", Range(0.1d, 4d));
            // A default of 1, with 0 allowed, as a double.
            SkillXpRate = World(config, VillagersSection, nameof(SkillXpRate), 1d,
                "Multiplier on all the XP villagers gain.", Range(0d, 10d));
            // A float bonus from 0 to 4. The description gives 0.5 as meaning half again as fast.
            SkillWorkBonusAtCap = World(config, VillagersSection, nameof(SkillWorkBonusAtCap), 0.5f,
                "How much faster a villager works at the skill cap: 0.5 is half again as fast.", Range(0f, 4f));
            // Eight slots so tiers 1 to 7 index directly. Slot 0 is never assigned and stays null.
            TrophyXpTier = new ConfigEntry<double>[8];
            // Keys become TrophyXpTier1 to TrophyXpTier7. The default doubles each tier through 1
            // << (tier - 1): tier 1 is 10 × 1 = 10, tier 3 is 10 × 4 = 40, and tier 7 is 10 × 64 =
            // 640.
            for (int tier = 1; tier < TrophyXpTier.Length; tier++)
                TrophyXpTier[tier] = World(config, VillagersSection, nameof(TrophyXpTier) + tier, 10d * (1 << (tier - 1)),
                    "Skill XP a studied trophy of tier " + tier + " is worth.", Range(0d, 10000d));
            // A default of 1000 within 0 to 100000, ten times the tiers' upper bound of 10000.
            TrophyXpBoss = World(config, VillagersSection, nameof(TrophyXpBoss), 1000d,
                "Skill XP a studied boss trophy is worth.", Range(0d, 100000d));

            // ---- 3 - Expeditions ----
            ExpeditionsEnabled = World(config, ExpeditionsSection, nameof(ExpeditionsEnabled), true,
                "Parties may be sent out on expeditions, where the edition has them.");
            // An int from 1 to 16, so at least one party can always be out while expeditions are
            // enabled.
            ExpeditionsAtOnce = World(config, ExpeditionsSection, nameof(ExpeditionsAtOnce), 2,
                "How many parties a Kolony may have out at once.", Range(1, 16));
            // The same default of 40 as ColonyRadius, but within 24 to 96 metres.
            ExpeditionRadius = World(config, ExpeditionsSection, nameof(ExpeditionRadius), 40f,
                "How far around its spot a party works, in metres.", Range(24f, 96f));
            // The shortest allowed stay is half a day, 0.5, and the longest is 30 days.
            ExpeditionMaxDays = World(config, ExpeditionsSection, nameof(ExpeditionMaxDays), 3f,
                "The most days a party may stay out.", Range(0.5f, 30f));
            // ExpeditionMaxDistance and ExpeditionFindMeters both allow 100 to 20000 metres, with
            // defaults of 3000 and 1500.
            ExpeditionMaxDistance = World(config, ExpeditionsSection, nameof(ExpeditionMaxDistance), 3000f,
                "The furthest a party may be sent, in metres walked.", Range(100f, 20000f));
            ExpeditionFindMeters = World(config, ExpeditionsSection, nameof(ExpeditionFindMeters), 1500f,
                "How far from home a place to gather an order is looked for, in metres.", Range(100f, 20000f));
            // The range reaches 0, so a party can be set to search no further than its worked-out
            // spot.
            ExpeditionSearchMeters = World(config, ExpeditionsSection, nameof(ExpeditionSearchMeters), 180f,
                "How far a party searches out from a worked-out spot before coming home, in metres.", Range(0f, 1000f));
            // A default of 3 metres a second within 0.5 to 20.
            ExpeditionSpeed = World(config, ExpeditionsSection, nameof(ExpeditionSpeed), 3f,
                "How fast a party away from any player travels, in metres a second.", Range(0.5f, 20f));
            // A fraction defaulting to 0.8, so a party heads home at four fifths full. It cannot
            // go below 0.1.
            ExpeditionFullAt = World(config, ExpeditionsSection, nameof(ExpeditionFullAt), 0.8f,
                "How full the party's bags are, from 0 to 1, when it comes home.", Range(0.1f, 1f));
            // A fraction from 0 to 1, defaulting to 0.6.
            ExpeditionRestedEnough = World(config, ExpeditionsSection, nameof(ExpeditionRestedEnough), 0.6f,
                "Energy, from 0 to 1, at which a party without a fire moves on.", Range(0f, 1f));
            // The default "fire_pit" is stored as given. No range or list limits what prefab name
            // a player writes here.
            CampFirePiece = World(config, ExpeditionsSection, nameof(CampFirePiece), "fire_pit",
                "The prefab a party builds as its camp fire.");
            // Seconds from 0 to 300, defaulting to 20.
            CampSettleSeconds = World(config, ExpeditionsSection, nameof(CampSettleSeconds), 20f,
                "Seconds a party stands still before it pitches camp.", Range(0f, 300f));
            CampStandOff = World(config, ExpeditionsSection, nameof(CampStandOff), 4f,
                "How close a member walks to another before making room, in metres.", Range(0f, 20f));
            // PartyWorkRadius defaults to 28 and PartyLeashDistance, bound next, to 36, so at
            // defaults the leash reaches 8 metres past the work area.
            PartyWorkRadius = World(config, ExpeditionsSection, nameof(PartyWorkRadius), 28f,
                "How far from the leader party members work, in metres.", Range(4f, 96f));
            PartyLeashDistance = World(config, ExpeditionsSection, nameof(PartyLeashDistance), 36f,
                "How far a member may go before the party draws it back, in metres.", Range(8f, 128f));
            // Defaults of 4 metres within 1 to 20. The floor of 1 keeps this distance above zero.
            PartyComfortDistance = World(config, ExpeditionsSection, nameof(PartyComfortDistance), 4f,
                "How close to the leader counts as underfoot, in metres.", Range(1f, 20f));
            GleanerStandOff = World(config, ExpeditionsSection, nameof(GleanerStandOff), 6f,
                "How far from the leader a gleaner leaves drops alone, in metres.", Range(0f, 40f));
            // A default of 80 metres within 10 to 500. PartyTravelMaxSeconds, bound next, defaults
            // to 60 seconds within 3 to 600.
            PartyWalkMeters = World(config, ExpeditionsSection, nameof(PartyWalkMeters), 80f,
                "Further than this from the leader, in metres, a member travels back instead of walking.", Range(10f, 500f));
            PartyTravelMaxSeconds = World(config, ExpeditionsSection, nameof(PartyTravelMaxSeconds), 60f,
                "The longest a member's trip back to the leader takes, in seconds.", Range(3f, 600f));
            // A double, so its range uses d literals. The default of 300 seconds is five minutes,
            // and the range allows up to an hour.
            PartyLeaderGoneSeconds = World(config, ExpeditionsSection, nameof(PartyLeaderGoneSeconds), 300d,
                "Seconds a party waits for a leader who left before it goes home.", Range(0d, 3600d));
            // A default of 0.75 within 0.1 to 1, a little below ExpeditionFullAt's default of 0.8.
            SupplyRunThreshold = World(config, ExpeditionsSection, nameof(SupplyRunThreshold), 0.75f,
                "How full a member's bag is, from 0 to 1, before it carries the load home.", Range(0.1f, 1f));
            // A retry delay in seconds, floored at 5 and defaulting to 60.
            SupplyRetrySeconds = World(config, ExpeditionsSection, nameof(SupplyRetrySeconds), 60f,
                "Seconds before a supply run that filed nothing is tried again.", Range(5f, 600f));
            VoyagesWhileEmpty = World(config, ExpeditionsSection, nameof(VoyagesWhileEmpty), true,
                "Ships keep sailing their voyages while no player is on the server.");
            VillagerSeaTalk = World(config, ExpeditionsSection, nameof(VillagerSeaTalk), true,
                "Villagers at sea call out what they see.");

            // ---- 4 - Navigation ----
            VillagerNavmesh = World(config, NavigationSection, nameof(VillagerNavmesh), true,
                "Villagers path on their own navmesh instead of the Humanoid one.");
            VillagersOpenDoors = World(config, NavigationSection, nameof(VillagersOpenDoors), true,
                "Villagers open doors in their way.");
            VillagersDoorRoutes = World(config, NavigationSection, nameof(VillagersDoorRoutes), true,
                "Villagers plan routes through closed doors.");
            VillagerNavThroughDoors = World(config, NavigationSection, nameof(VillagerNavThroughDoors), true,
                "The villagers' navmesh passes through doorways.");
            // Defaults to 3 seconds within 0 to 30. It is the only navigation setting with a
            // range.
            DoorCloseBehindSeconds = World(config, NavigationSection, nameof(DoorCloseBehindSeconds), 3f,
                "Seconds after which a villager closes a door it opened. 0 leaves doors open.", Range(0f, 30f));
            VillagersJump = World(config, NavigationSection, nameof(VillagersJump), true,
                "Stuck villagers may jump or step off a ledge.");
            VillagersStepAround = World(config, NavigationSection, nameof(VillagersStepAround), true,
                "Villagers step around creatures in their way.");
            VillagersStepGuard = World(config, NavigationSection, nameof(VillagersStepGuard), true,
                "Villagers check each step for drops and water.");
            VillagersSmoothTurns = World(config, NavigationSection, nameof(VillagersSmoothTurns), true,
                "Villagers turn smoothly instead of snapping.");
            VillagersWalkStraight = World(config, NavigationSection, nameof(VillagersWalkStraight), true,
                "Villagers walk straight to a close spot without planning a path.");
            VillagersReachFromShape = World(config, NavigationSection, nameof(VillagersReachFromShape), true,
                "Villagers reach a building piece from its surface instead of its centre.");

            // ---- 5 - Combat ----
            CombatStyle = World(config, CombatSection, nameof(CombatStyle), Party.CombatStyle.Vanilla,
                "How villagers fight: the game's own way, or direct.");
            SettlementDefence = World(config, CombatSection, nameof(SettlementDefence), true,
                "Villagers at home defend the Kolony.");
            // DefensiveReactDistance defaults to 8 within 1 to 40. AggressiveSeekDistance, bound
            // next, defaults to 20 within 1 to 60.
            DefensiveReactDistance = World(config, CombatSection, nameof(DefensiveReactDistance), 8f,
                "How near an enemy comes before a defensive villager fights, in metres.", Range(1f, 40f));
            AggressiveSeekDistance = World(config, CombatSection, nameof(AggressiveSeekDistance), 20f,
                "How far an aggressive villager goes looking for enemies, in metres.", Range(1f, 60f));
            // A default of 25 within 0 to 60. Unlike the other two reaction distances, this one
            // can reach 0.
            RangedReactDistance = World(config, CombatSection, nameof(RangedReactDistance), 25f,
                "How far a villager with a bow watches for enemies, in metres.", Range(0f, 60f));
            VillagerArrowsHitDirectly = World(config, CombatSection, nameof(VillagerArrowsHitDirectly), true,
                "A villager's clear shot lands at once instead of flying as an arrow.");
            // A default of 20 within 5 to 60. At the default bonus of 0.5, the description's rule
            // gives a capped hunter 30 metres.
            HuntShotDistance = World(config, CombatSection, nameof(HuntShotDistance), 20f,
                "How far a hunter shoots from, in metres.", Range(5f, 60f));
            HuntRangeBonusAtCap = World(config, CombatSection, nameof(HuntRangeBonusAtCap), 0.5f,
                "How much further a hunter at the skill cap shoots: 0.5 is half again as far.", Range(0f, 2f));
            HuntSpawnEnabled = World(config, CombatSection, nameof(HuntSpawnEnabled), true,
                "Hunting grounds are topped up with game.");
            // A default of 120 seconds, two minutes, within 10 to 1800.
            HuntSpawnSeconds = World(config, CombatSection, nameof(HuntSpawnSeconds), 120f,
                "Seconds between top-ups of one hunting ground.", Range(10f, 1800f));
            // A default of 6 head of game within 0 to 30.
            HuntSpawnCap = World(config, CombatSection, nameof(HuntSpawnCap), 6,
                "The most game a hunting ground is topped up to.", Range(0, 30));
            HuntLoadsWildlife = World(config, CombatSection, nameof(HuntLoadsWildlife), true,
                "Keep the ground around a hunt loaded so its game stays alive.");
            // A default of 1 ring within 0 to 4. The description's limit of no more than the halo
            // rings is not checked in this binding.
            HuntGroundRings = World(config, CombatSection, nameof(HuntGroundRings), 1,
                "Rings of zones kept loaded around a hunt, at most the villager halo rings.", Range(0, 4));
            SeaRaids = World(config, CombatSection, nameof(SeaRaids), false,
                "Enemy ships find players at sea and land raiders, where the edition has them.");
            // A double of minutes from 1 to 600, defaulting to 30.
            SeaRaidIntervalMinutes = World(config, CombatSection, nameof(SeaRaidIntervalMinutes), 30d,
                "The least minutes between two raids on the same player.", Range(1d, 600d));
            // A per-minute probability as a double, bound within 0 to 1 and defaulting to 0.05.
            SeaRaidChancePerMinute = World(config, CombatSection, nameof(SeaRaidChancePerMinute), 0.05d,
                "The chance, each minute at sea past the interval, that a raid comes.", Range(0d, 1d));

            // ---- 6 - Life ----
            LifePreset = World(config, LifeSection, nameof(LifePreset), Villagers.Life.LifePreset.Light,
                "How much of a life villagers lead; the settings below left on Auto follow it.");
            // Each enum setting here defaults to its Auto member, which the description on
            // LifePreset ties to that preset.
            VillagerSchedule = World(config, LifeSection, nameof(VillagerSchedule), LifeSwitch.Auto,
                "Villagers keep a day of work, time out and sleep.");
            RecreationTime = World(config, LifeSection, nameof(RecreationTime), RecreationLength.Auto,
                "How long villagers have out each day.");
            SleepWithoutBed = World(config, LifeSection, nameof(SleepWithoutBed), LifeSwitch.Auto,
                "Villagers without a bed sleep on the ground.");
            Feasts = World(config, LifeSection, nameof(Feasts), FeastCadence.Auto,
                "How often the Kolony holds a feast.");
            Mourning = World(config, LifeSection, nameof(Mourning), LifeSwitch.Auto,
                "Villagers mourn a villager who dies.");
            // A float from 0 to 600 seconds. The default of 0 is the value the description gives
            // its own meaning.
            MourningSeconds = World(config, LifeSection, nameof(MourningSeconds), 0f,
                "How long villagers mourn, in seconds. 0 follows the preset.", Range(0f, 600f));
            SmallTalk = World(config, LifeSection, nameof(SmallTalk), LifeLevel.Auto,
                "How often villagers chat.");
            Emotes = World(config, LifeSection, nameof(Emotes), LifeLevel.Auto,
                "How often villagers use emotes.");
            // A default of 30 seconds within 5 to 600. The floor of 5 keeps a gap between emotes
            // even at the lowest setting.
            EmoteMinSeconds = World(config, LifeSection, nameof(EmoteMinSeconds), 30f,
                "The shortest gap between two emotes of one villager, in seconds.", Range(5f, 600f));
            MoodAffectsSpeed = World(config, LifeSection, nameof(MoodAffectsSpeed), LifeSwitch.Auto,
                "A villager's mood changes how fast it works.");
            // The four life bools all default to true, are bound with World, and take no range.
            VillagerTalk = World(config, LifeSection, nameof(VillagerTalk), true,
                "Villagers talk to each other and to players.");
            VillagerMoods = World(config, LifeSection, nameof(VillagerMoods), true,
                "Villagers have moods and memories.");
            VillagerTraits = World(config, LifeSection, nameof(VillagerTraits), true,
                "Villagers have traits that shape how they work and live.");
            VillagerRelations = World(config, LifeSection, nameof(VillagerRelations), true,
                "Villagers make friends, rivals and partners, where the edition has them.");

            // ---- 7 - Release ----
            VillagerThinksPerStep = Local(config, ReleaseSection, nameof(VillagerThinksPerStep), 8,
                "The most villager thinks in one frame. 0 means no bound.", Range(0, 200));
            // Local, like every entry from here on, so these never enter Synced. Defaults are 8
            // thinks and 2 path plans, and 0 is allowed in each range.
            PathPlansPerFrame = Local(config, ReleaseSection, nameof(PathPlansPerFrame), 2,
                "The most path plans in one frame. 0 means no bound.", Range(0, 100));
            SweepsPerFrame = Local(config, ReleaseSection, nameof(SweepsPerFrame), 2,
                "The most ground sweeps in one frame. 0 means no bound.", Range(0, 100));
            // A default of 4 within 0 to 100, as the other per-frame counts allow.
            CharacterScansPerFrame = Local(config, ReleaseSection, nameof(CharacterScansPerFrame), 4,
                "The most scans for nearby characters in one frame. 0 means no bound.", Range(0, 100));
            // A float from 0.1 to 10. The floor keeps the gap between far thinks above zero.
            VillagerFarThinkSeconds = Local(config, ReleaseSection, nameof(VillagerFarThinkSeconds), 1f,
                "Seconds between thinks of a villager far from any player.", Range(0.1f, 10f));
            SeaPlanThreaded = Local(config, ReleaseSection, nameof(SeaPlanThreaded), true,
                "Chart voyages off the main thread.");
            KeepAliveFilterObjects = Local(config, ReleaseSection, nameof(KeepAliveFilterObjects), true,
                "Load only the objects the mod needs in ground kept alive.");
            // The default of 1048576 bytes is 1 MiB. The bounds are 64 KiB and 64 MiB.
            JotunnSendQueueBytes = Local(config, ReleaseSection, nameof(JotunnSendQueueBytes), 1048576,
                "The most bytes Jotunn queues for one peer.", Range(65536, 67108864));
            // Seconds from 1 to 120, defaulting to 10.
            JotunnSendTimeoutSeconds = Local(config, ReleaseSection, nameof(JotunnSendTimeoutSeconds), 10f,
                "Seconds Jotunn waits for a peer to take a message.", Range(1f, 120f));

            // ---- 8 - Interface ----
            ColonyScreenHotkey = Local(config, InterfaceSection, nameof(ColonyScreenHotkey), KeyCode.K,
                "Opens and closes the Kolony panel.");
            // Hotkeys take a KeyCode default and no range. The defaults are K, G, P, J, Y and L.
            StructureScreenHotkey = Local(config, InterfaceSection, nameof(StructureScreenHotkey), KeyCode.G,
                "Opens what you look at. Ctrl registers it, Ctrl+Shift starts or stops picking.");
            PartyScreenHotkey = Local(config, InterfaceSection, nameof(PartyScreenHotkey), KeyCode.P,
                "Opens the party panel. Ctrl boards, Shift halts the ship.");
            MarkersHotkey = Local(config, InterfaceSection, nameof(MarkersHotkey), KeyCode.J,
                "With Shift, shows or hides the marks on registered structures.");
            TalkHotkey = Local(config, InterfaceSection, nameof(TalkHotkey), KeyCode.Y,
                "Talks to the villager you look at.");
            LaneMarkHotkey = Local(config, InterfaceSection, nameof(LaneMarkHotkey), KeyCode.L,
                "Marks the way where your boat is. Shift opens the chart camera.");
            // A float from 0.5 to 2, defaulting to 1. It is Local, so each player sizes their own
            // panel.
            PanelScale = Local(config, InterfaceSection, nameof(PanelScale), 1f,
                "Size of the Kolony panel.", Range(0.5f, 2f));
            MorningReport = Local(config, InterfaceSection, nameof(MorningReport), true,
                "Tell yesterday's news of your Kolony in chat each morning.");
            // Defaults to 300 seconds, five minutes, within 30 to 3600.
            IdleWarnSeconds = Local(config, InterfaceSection, nameof(IdleWarnSeconds), 300f,
                "Seconds without work before a villager is shown as idle.", Range(30f, 3600f));

            // ---- 9 - Development ----
            BenchmarkMode = Local(config, DevelopmentSection, nameof(BenchmarkMode), false,
                "Take screenshots of events and keep saves local, for benchmark runs.");
            // The default joins BepInEx's root path with the folder name each time Bind runs. It
            // is only a default, so a path already saved in the file takes its place.
            BenchmarkOutputPath = Local(config, DevelopmentSection, nameof(BenchmarkOutputPath),
                Path.Combine(Paths.BepInExRootPath, "jalnolor-benchmark"),
                "Folder the benchmark and UI harness write to.");
            // An int from 0 to 120 minutes, defaulting to 0.
            CpuProfileEveryMinutes = Local(config, DevelopmentSection, nameof(CpuProfileEveryMinutes), 0,
                "Minutes between automatic 15 s timings. 0 turns them off.", Range(0, 120));
            VerboseTendLog = Local(config, DevelopmentSection, nameof(VerboseTendLog), false,
                "Log every step of tending work.");
            // An enum with no range, defaulting to GridMode.Off.
            NavGridMode = Local(config, DevelopmentSection, nameof(NavGridMode), GridMode.Off,
                "Run the grid pathfinder in the shadow of the navmesh, to compare.");
        }

        /// <summary>A setting the server holds for every player.</summary>
        private static ConfigEntry<T> World<T>(ConfigFile config, string section, string key, T value,
            string description, AcceptableValueBase accepted = null)
        {
            // World reuses Local for the binding itself, so the two differ only in the Synced
            // record that follows.
            ConfigEntry<T> entry = Local(config, section, key, value, description, accepted);
            // Synced is a HashSet, so adding the same entry object twice still leaves one member.
            Synced.Add(entry);
            // Returns the same entry Local produced, so the property and the Synced member are one
            // object.
            return entry;
        }

        /// <summary>A setting each player keeps for themselves.</summary>
        private static ConfigEntry<T> Local<T>(ConfigFile config, string section, string key, T value,
            string description, AcceptableValueBase accepted = null) =>
            config.Bind(section, key, value, new ConfigDescription(description, accepted));

        /// <summary>
        /// T is inferred from the two literals, so their suffixes decide whether the range is int,
        /// float or double. That type has to match the setting being bound.
        /// </summary>
        private static AcceptableValueRange<T> Range<T>(T least, T most) where T : IComparable =>
            new AcceptableValueRange<T>(least, most);
    }
}

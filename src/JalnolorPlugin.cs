using BepInEx;
using HarmonyLib;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.KeepAlive;
using Jalnolor.Net;
using Jalnolor.Npc;
using Jalnolor.Party;
using Jalnolor.Party.Voyages;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Life;
using Jalnolor.Villagers.Navigation;
using Jalnolor.Villagers.Navigation.Grid;

namespace Jalnolor
{
    // The start: BepInEx finds this class, adds it to a GameObject and wakes it once the game has
    // loaded. Settings first, then the patches, then every part that registers itself; the drivers
    // live on this object, which lasts as long as the game.
    [BepInPlugin(ModInfo.Guid, ModInfo.Name, ModInfo.Version)]
    public sealed class JalnolorPlugin : BaseUnityPlugin
    {
        private Harmony _harmony;

        private void Awake()
        {
            ModConfig.Bind(Config);
            KindOverrides.Bind(Config.Bind("1 - Kolony", "KindOverrides", string.Empty,
                "Item kinds set by hand, as prefab=Kind pairs joined by ';'."));
            Log.Info($"{ModInfo.Name} {ModInfo.Version} ({Edition.Name}) loading, {BuildFeatures.Describe()}");

            _harmony = new Harmony(ModInfo.Guid);
            _harmony.PatchAll(typeof(JalnolorPlugin).Assembly);

            // The RPCs.
            JotunnSendLimits.Apply();
            ColonyCommands.Register();
            HearthMove.Register();
            HerdCommands.Register();
            PlaceEffects.Register();
            Speech.Register();
            ShipCommands.Register();

            // The pieces a player builds, the villager's body and the words behind their tokens.
            KolonyPieces.Register();
            VillagerPrefab.Register();
            Translations.Register();

            // The NPC villages' hearth and location: the hearth comes first, the location needs it.
            NpcHearthPrefab.Register();
            NpcVillageLocation.Register();

            // The panels and the marks on the map.
            KolonyApp.Register();
            StartApp.Register();
            FlagApp.Register();
            SettlementPins.Register();
            LaneMarks.Register();
            MooringMarks.Register();
            WorkAreaMarks.Register();
            ExpeditionMarks.Register();

            // The console commands, the dev tools' among them.
            ExpeditionConsole.Register();
            NpcCommands.Register();
            Debug.UiHarness.Register();
            Debug.FightProbe.Register();
            Debug.NpcProbeCommands.Register();
            Debug.CensusCommand.Register();
            Debug.LoadMeter.Register();

            // The drivers.
            KolonyHotkeys.Register(gameObject);
            MapOverlay.Register(gameObject);
            MapPick.Register(gameObject);
            FieldRings.Register(gameObject);
            RegisteredMarks.Register(gameObject);
            ChartCamera.Register(gameObject);
            WatchCamera.Register(gameObject);
            MorningReport.Register(gameObject);
            ColonyBroadcast.Register(gameObject);
            VillagerRequests.Driver.Register(gameObject);
            KolonySorterDriver.Register(gameObject);
            StructureReaperDriver.Register(gameObject);
            VillagerReaperDriver.Register(gameObject);
            LegacyVillageCleanup.Register(gameObject);
            OverflowDriver.Register(gameObject);
            ChronicleLog.Register(gameObject);
            VillagerSkills.Register(gameObject);
            RevivalDriver.Register(gameObject);
            StrayReaper.Register(gameObject);
            LifeTalk.Register(gameObject);
            PartyDriver.Register(gameObject);
            PartyMark.Register(gameObject);
            DoorFollow.Driver.Register(gameObject);
            Fighting.Driver.Register(gameObject);
            ExpeditionDriver.Register(gameObject);
            VentureRecall.Register(gameObject);
            DeckGhosts.Register(gameObject);
            VoyageDriver.Register(gameObject);
            HelmCall.Register(gameObject);
            RaidDirector.Register(gameObject);
            RaidPursuit.Register(gameObject);
            Raiders.Register(gameObject);
            WorldDirector.Register(gameObject);
            NpcColonyDriver.Register(gameObject);
            NpcColonyBootstrap.Register(gameObject);
            NpcColonySeeder.Register(gameObject);
            KeepAliveDriver.Register(gameObject);
            NavMeshDriver.Register(gameObject);
            GridDriver.Register(gameObject);
        }

        // A profiling run ends and reports from here.
        private void Update() => Debug.LoadMeter.Tick();

        // What has to be forgotten is forgotten when the world is left, as the game tears down
        // its network.
        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        private static class LeaveWorld
        {
            private static void Postfix() => WorldScoped.ResetAll();
        }
    }
}

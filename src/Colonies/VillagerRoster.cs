using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Net;
using Jalnolor.Villagers;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// Who a villager is by id, and who sleeps where: the two questions the roster pages ask
    /// about people who may not be loaded here.
    /// </summary>
    internal static class VillagerRoster
    {
        private const string Nameless = "A villager";

        /// <summary>
        /// The villager's name: from the record where it is here, from what the server last sent
        /// otherwise.
        /// </summary>
        internal static string Name(ZDOID villager)
        {
            if (villager.IsNone()) return Nameless;
            VillagerState state = new VillagerState(Records.Zdo(villager));
            if (state.HasName) return state.Name;
            VillagerGlimpse seen = ColonyMirror.Villager(villager.ToString());
            return seen != null && !string.IsNullOrEmpty(seen.Name) ? seen.Name : Nameless;
        }

        /// <summary>
        /// Gives the bed to the first villager named, freeing any other bed they had, since one
        /// villager has one bed; no one named leaves the bed free.
        /// </summary>
        internal static void Assign(Settlement colony, StructureRecord bed, List<string> sleepers)
        {
            if (!colony.IsValid || bed == null) return;
            ZDOID sleeper = sleepers != null && sleepers.Count > 0 ? ColonyMirror.Parse(sleepers[0]) : ZDOID.None;
            if (sleeper.IsNone())
            {
                ColonyOperations.EditSettings(colony, bed.Id, settings =>
                {
                    settings.Sleeper = ZDOID.None;
                    settings.SleeperToken = string.Empty;
                });
                return;
            }

            StructureRecord had = SettlementIndex.BedOf(colony, sleeper);
            if (had != null && had.Id != bed.Id)
            {
                ColonyOperations.EditSettings(colony, had.Id, settings =>
                {
                    settings.Sleeper = ZDOID.None;
                    settings.SleeperToken = string.Empty;
                });
            }

            // The token carries the bed over a death and a return, when the id changes.
            ZDO record = Records.Zdo(sleeper);
            string token = record != null ? PersistentZdoReference.Ensure(record) : string.Empty;
            ColonyOperations.EditSettings(colony, bed.Id, settings =>
            {
                settings.Sleeper = sleeper;
                settings.SleeperToken = token ?? string.Empty;
            });
        }
    }
}

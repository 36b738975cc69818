using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Colonies.Stations;
using Jalnolor.Core;
using Jalnolor.Jobs.Tend;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Cook
{
    // The Cook job: tend the kitchens, keep the raw the villager already carries from going to
    // waste, and otherwise pass. The bodily work is TendJob's; what is here is what TendJob never
    // learned:
    //
    //   * holding still beside a loaded pot for as long as the cooking takes; and
    //   * letting somebody else have a turn before one loaded pot turns into an entire shift.
    internal static class CookJob
    {
        // When a loaded pot was first seen not cooking, per station.
        private static readonly Dictionary<ZDOID, float> ColdSince = new Dictionary<ZDOID, float>();

        // How long a loaded but cold pot is still worth standing beside.
        private const float ColdWaitSeconds = 90f;

        /// <summary>
        /// Clears the cold timings on a WorldScoped reset, so no station id keeps an old start
        /// time.
        /// </summary>
        static CookJob()
        {
            WorldScoped.OnReset(ColdSince.Clear);
        }

        // How long one cook may keep the kitchen before giving somebody else a turn.
        private static float StintSeconds =>
            QueueRunner.TurnSeconds() > 0f ? QueueRunner.TurnSeconds() : float.MaxValue;

        /// <summary>
        /// Per villager. TurnSince and MindingAt use -1 for "not started" and "never minding".
        /// </summary>
        internal sealed class CookMemory
        {
            internal bool Minded;
            internal float TurnSince = -1f;
            internal float MindingAt = -1f;
        }

        // Whether the villager still carries anything that is not a finished dish.
        private static bool CarryingRaw(JobContext context)
        {
            // Items that are null or have no drop prefab are not counted as raw.
            foreach (ItemDrop.ItemData item in Carrying.Cargo(context.Bag.GetInventory(), context.State.Cargo))
            {
                if (item?.m_dropPrefab != null && !ProcessingOptions.IsDish(PrefabNames.Of(item.m_dropPrefab)))
                    return true;
            }
            return false;
        }

        internal static JobResult Tick(JobContext context, out string activity)
        {
            context.Cooking = true;
            CookMemory memory = context.Villager.Memory.Of<CookMemory>();
            // A turn starts on the first tick after TurnSince was reset to -1.
            if (memory.TurnSince < 0f) memory.TurnSince = Time.time;

            bool minding = Minding(context);
            if (minding)
            {
                memory.Minded = true;
                memory.MindingAt = Time.time;
            }
            else if (memory.Minded && !CarryingRaw(context))
            {
                memory.Minded = false;
                memory.TurnSince = -1f;
                context.Walk.Stop();
                return JobOutcomes.Completed(context.State, "the food is cooked", out activity);
            }

            // The turn is up and nothing is ready to take off: let somebody else mind the pot.
            if (Time.time - memory.TurnSince >= StintSeconds && !Ready(context))
            {
                memory.TurnSince = -1f;
                context.Walk.Stop();
                return JobOutcomes.Skipped(context.State, "somebody else can mind the pot", out activity);
            }

            string dark = null;
            // Kitchen tending starts only with no target and no destination. A walk already under
            // way is left to TendJob.
            if (context.State.Target.IsNone() && context.State.Destination.IsNone())
            {
                JobResult? tended = Tending(context, out string tendActivity, out dark);
                if (tended.HasValue)
                {
                    activity = tendActivity;
                    return tended.Value;
                }
            }

            JobResult result = TendJob.Tick(context, out activity);
            // A skip carries the reason the kitchens gave no work, appended to TendJob's own.
            if (result == JobResult.Skipped && dark != null)
                activity = string.IsNullOrEmpty(activity) ? dark : activity + "; also " + dark;

            // Running and any other result pass through unchanged. Only Completed and Skipped can
            // be held.
            if (result != JobResult.Completed && result != JobResult.Skipped) return result;
            if (!minding)
            {
                memory.TurnSince = -1f;
                return result;
            }

            if (TendTrace.On)
            {
                TendTrace.Say(context.Villager, "held", context.State.Name
                    + " held: kitchen still wants minding while the engine " + $"reported {result}");
            }
            // A kitchen still wants minding, so Completed or Skipped becomes Running and the
            // villager stays by the pot.
            context.Walk.Stop();
            context.Villager.StandingStillOnPurpose();
            activity = "waiting for food to cook";
            return JobResult.Running;
        }

        // Whether the villager was minding food within the last few seconds.
        internal static bool MindingFood(Villager villager)
        {
            if (villager == null) return false;
            float at = villager.Memory.Of<CookMemory>().MindingAt;
            // A five-second window: minding at 100 s still counts at 104.9 s but not at 105 s.
            return at >= 0f && Time.time - at < 5f;
        }

        // Whether any kitchen in service has cooked food waiting to be taken off.
        private static bool Ready(JobContext context)
        {
            foreach (var (record, _) in Kitchens(context))
            {
                if (!TendJob.SettingsOf(context, record).InService) continue;
                // Output at Supply stations does not count as ready.
                if (TendJob.SettingsOf(context, record).Work == StationWork.Supply) continue;
                StationProtocol protocol = TendJob.Mine(context, record);
                if (protocol != null && protocol.HasOutput()) return true;
            }
            return false;
        }

        // Whether a kitchen still wants somebody beside it: food cooking, a loaded pot that has
        // not been cold for too long, or output to take off.
        private static bool Minding(JobContext context)
        {
            // Returns at the first kitchen that wants minding, so later kitchens' cold timers are
            // not touched on that pass.
            foreach (var (record, _) in Kitchens(context))
            {
                if (!TendJob.SettingsOf(context, record).InService) continue;
                StationProtocol protocol = TendJob.Mine(context, record);
                if (protocol == null) continue;

                // Cooking in progress restarts the cold clock for the next time the pot goes cold.
                if (protocol.WorkInProgress())
                {
                    ColdSince.Remove(record.Id);
                    return true;
                }

                if (protocol is CookingStationProtocol cooking && cooking.Loaded())
                {
                    // The first cold sighting starts the clock. Seen at 10 s, the pot is minded
                    // until 100 s. After that the entry stays, so the pot is not minded again
                    // until it cooks or is unloaded.
                    if (!ColdSince.TryGetValue(record.Id, out float since))
                        ColdSince[record.Id] = since = Time.time;
                    if (Time.time - since < ColdWaitSeconds) return true;
                }
                else ColdSince.Remove(record.Id);

                if (TendJob.SettingsOf(context, record).Work != StationWork.Supply && protocol.HasOutput())
                    return true;
            }
            return false;
        }

        private static IEnumerable<(StructureRecord Record, CookingStation Station)> Kitchens(JobContext context)
        {
            Colony colony = context.Colony;
            if (colony == null) yield break;

            // Areas and stations are crossed, so a station may be yielded once for each area that
            // accepts it.
            IReadOnlyList<StructureRecord> stations = SettlementIndex.Processing((Settlement)colony);
            foreach (WorkArea area in TendJob.Areas(context))
            {
                foreach (StructureRecord record in stations)
                {
                    if (Kitchen(context, area, record, out CookingStation station))
                        yield return (record, station);
                }
            }
        }

        // Tends the first kitchen that takes the villager's work; otherwise reports why none did.
        private static JobResult? Tending(JobContext context, out string activity, out string dark)
        {
            activity = string.Empty;
            dark = null;
            foreach (var (record, station) in Kitchens(context))
            {
                // Running or Completed from any kitchen wins at once. Otherwise only the first
                // reason is kept.
                JobResult? result = Ready(context, record, station, out string doing, out string darkHere);
                if (result == JobResult.Running || result == JobResult.Completed)
                {
                    activity = doing;
                    return result;
                }
                if (dark == null)
                    dark = result == JobResult.Skipped && !string.IsNullOrEmpty(doing) ? doing : darkHere;
            }
            // Null means no kitchen took the work, and the caller falls back to TendJob.
            return null;
        }

        private static JobResult? Ready(JobContext context, StructureRecord record, CookingStation station,
            out string activity, out string dark)
        {
            activity = string.Empty;
            dark = null;
            bool wants = Wants(context, record, station);
            return StationFire.Tend(context, record.Id, record.Name, (FireNeed)station, wants,
                context.Villager.Memory.Of<TendJob.TendMemory>(), Skill.Cooking, out activity, out dark);
        }

        internal static string Abandon(JobContext context) => TendJob.Abandon(context);

        // Whether the kitchen wants a fire: output waiting, a loaded pot, or raw that can be
        // fetched for it.
        private static bool Wants(JobContext context, StructureRecord record, CookingStation station)
        {
            if (!TendJob.SettingsOf(context, record).InService) return false;
            StationProtocol protocol = TendJob.Mine(context, record);
            if (protocol == null) return false;
            // Waiting output or a loaded pot wants a fire even when no raw is stocked.
            if (protocol.HasOutput()) return true;
            if (!(protocol is CookingStationProtocol cooking)) return false;
            if (cooking.Loaded()) return true;
            return cooking.WhenLit(TendJob.SettingsOf(context, record), input => Stocked(context, input)).Any;
        }

        private static bool Stocked(JobContext context, string input)
        {
            // Without an input name nothing can be stocked.
            if (string.IsNullOrEmpty(input)) return false;
            Vector3 from = context.Villager.transform.position;
            foreach (StructureRecord store in SettlementIndex.WhereIsItKept((Settlement)context.Colony, input, from))
            {
                // A store counts only if the villager does not refuse it as unreachable.
                if (!Unreachable.Refuses(context.Villager, store.Id)) return true;
            }
            return false;
        }

        private static bool Kitchen(JobContext context, WorkArea area, StructureRecord record, out CookingStation station)
        {
            station = null;
            if (!TendJob.Eligible(context, area, record)) return false;
            station = (TendJob.Mine(context, record) as CookingStationProtocol)?.Station;
            return station != null;
        }
    }
}

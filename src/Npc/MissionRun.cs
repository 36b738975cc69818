/*
 * Drives a colonist through an army mission kept as one "kind|target|phase" string on its state.
 * Tick splits that string each frame and walks toward the target colony or home. On arrival,
 * Arrive or ArriveHome moves the phase on: a caravan unloads its bag into the target's first
 * storage chest and turns back at once, a raid waits at the target and then plunders, and a
 * defence waits until the target's alarm goes quiet. Each phase change rewrites the whole string
 * through Advance. End clears the string and the per-villager MissionMemory that times the working
 * phase.
 */
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Party;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Npc
{
    /// <summary>
    /// Acts out army missions. The state it reads lives on the mover's own ZDO,
    /// as "kind|target|phase".
    /// </summary>
    internal static class MissionRun
    {
        /// <summary>
        /// The kind is the first field of the mission string; Tick handles any kind other than
        /// Caravan or Raid as a defence.
        /// </summary>
        internal const string Caravan = "caravan";
        internal const string Raid = "raid";
        internal const string Defend = "defend";

        /// <summary>
        /// The phase is the third field; a mission runs Going, then Working for raids and defences
        /// only, then Returning, and is then cleared.
        /// </summary>
        private const string Going = "going";
        private const string Working = "working";
        private const string Returning = "returning";

        /// <summary>Close enough to feel arrived.</summary>
        private const float ArriveMeters = 8f;
        /// <summary>
        /// Seconds a raider waits at the target before plundering, timed from
        /// MissionMemory.PhaseSince; the defence ends once ColonyAlarm.Rang returns false for
        /// DefendQuietSeconds.
        /// </summary>
        private const float RaidWorkSeconds = 60f;
        private const float DefendQuietSeconds = 25f;

        /// <summary>The colony a raid or defence is FOR.</summary>
        internal static Colony Theatre(VillagerState state)
        {
            string text = state.Mission;
            if (string.IsNullOrEmpty(text)) return null;
            // Only raid and defend missions have a theatre; a caravan, or a string without exactly
            // three fields, yields null.
            string[] parts = text.Split('|');
            if (parts.Length != 3) return null;
            if (parts[0] != Raid && parts[0] != Defend) return null;

            foreach (var colony in Colony.Instances)
            {
                // Colonies are matched by Relations.IdOf, the same id that Assign and Advance
                // write as the second field.
                if (colony != null && Relations.IdOf(colony) == parts[1]) return colony;
            }
            return null;
        }

        /// <summary>Send a colonist on a mission.</summary>
        internal static void Assign(VillagerState state, string kind, string targetId)
            => state.SetMission(kind + "|" + targetId + "|" + Going);

        /// <summary>
        /// One frame of mission: drive toward the phase's point, and move to
        /// the next phase on arrival. Returns false when the colonist has none.
        /// </summary>
        internal static bool Tick(Villager villager, Colony home, VillagerState state, VillagerWalk walk,
            float deltaTime, out string doing)
        {
            doing = string.Empty;
            string text = state.Mission;
            if (string.IsNullOrEmpty(text)) return false;

            string[] parts = text.Split('|');
            // A string without exactly three fields ends the mission, clearing both the string and
            // the memory.
            if (parts.Length != 3) { End(villager, state); return false; }

            string kind = parts[0];
            string targetId = parts[1];
            string phase = parts[2];

            Colony target = FindColony(targetId);
            // A missing target while going or working turns the colonist homeward; a returning
            // colonist needs only home, not the target.
            if (target == null && phase != Returning)
            {
                // the place is gone (deleted, re-homed) - head back
                Advance(villager, state, kind, targetId, Returning);
                return true;
            }

            // With no home, the point is the colonist's own position, so the distance is 0 and the
            // return ends at once.
            Vector3 point = phase == Returning
                ? (home != null ? home.transform.position : villager.transform.position)
                : target.transform.position;

            float distance = Utils.DistanceXZ(villager.transform.position, point);

            if (phase == Going || phase == Returning)
            {
                if (distance > ArriveMeters)
                {
                    // The third argument is true beyond 30 m, so a colonist 45 m out passes true
                    // and one 20 m out passes false.
                    walk.MoveTowards(point, 6.4f, distance > 30f, deltaTime);
                    doing = phase == Returning
                        ? "heading home"
                        : kind == Caravan ? "driving a caravan to " + target.State.Name
                        : kind == Raid ? "marching on " + target.State.Name
                        : "marching to " + target.State.Name + "'s aid";
                    return true;
                }

                // An arrival while Going goes to Arrive; an arrival while Returning goes to
                // ArriveHome, which ends the mission.
                if (phase == Returning) { ArriveHome(villager, home, state, kind); return true; }
                Arrive(villager, home, target, state, kind);
                return true;
            }

            // at the target: do the job, then come home
            switch (kind)
            {
                // Arrive moves a caravan straight to Returning, so this case only turns a caravan
                // found in Working homeward.
                case Caravan:
                    Advance(villager, state, kind, targetId, Returning);
                    return true;

                case Raid:
                    doing = "raiding " + target.State.Name;
                    walk.Stop();
                    // Since starts the clock at now if it was never set; with PhaseSince at 100,
                    // plunder happens on the first frame after Time.time passes 160.
                    if (Time.time - Since(villager) > RaidWorkSeconds)
                    {
                        Plunder(villager, target);
                        Advance(villager, state, kind, targetId, Returning);
                    }
                    return true;

                default: // Defend
                    doing = "defending " + target.State.Name;
                    walk.Stop();
                    if (!ColonyAlarm.Rang(target.Id, DefendQuietSeconds))
                    {
                        // The defended colony's regard for home rises by 15 once its alarm has
                        // stayed quiet for the window.
                        Relations.Adjust(target.State, Relations.IdOf(home), 15,
                            "came to our defence");
                        Advance(villager, state, kind, targetId, Returning);
                    }
                    return true;
            }
        }

        private static void Arrive(Villager villager, Colony home, Colony target, VillagerState state, string kind)
        {
            if (kind == Caravan)
            {
                // Relations are raised only when at least one stack moved; the caravan turns home
                // either way.
                int landed = Deliver(villager, target);
                if (landed > 0)
                {
                    Relations.Adjust(target.State, Relations.IdOf(home), 8,
                        "caravan of " + landed + " goods");
                    if (home != null)
                    {
                        Relations.Adjust(home.State, Relations.IdOf(target), 8,
                            "trade completed");
                    }
                    Jalnolor.Core.Report.Say("A caravan from "
                        + (home != null ? home.State.Name : "afar") + " arrived at " + target.State.Name + ".");
                    WorldNews.Add(
                        "A caravan from " + (home != null ? home.State.Name : "afar")
                        + " arrived at " + target.State.Name + ".");
                }
                Advance(villager, state, kind, Relations.IdOf(target), Returning);
                return;
            }

            // a raid or defence: work the phase from here
            villager.Memory.Of<MissionMemory>().PhaseSince = Time.time;
            Advance(villager, state, kind, Relations.IdOf(target), Working);
        }

        private static void ArriveHome(Villager villager, Colony home, VillagerState state, string kind)
        {
            if (kind == Raid && home != null)
            {
                // A returning raider's bag, plunder included, goes into home's first chest;
                // caravans and defenders come back without unloading.
                Deliver(villager, home);   // home to chest
            }
            End(villager, state);
        }

        private static int Deliver(Villager villager, Colony target)
        {
            var chest = FirstChest(target);
            if (chest == null || villager.Bag == null) return 0;

            int moved = 0;
            var bag = villager.Bag.GetInventory();
            // The loop runs over a copy because items are removed from the bag inside it; a stack
            // the chest cannot take stays in the bag.
            foreach (var item in new List<ItemDrop.ItemData>(bag.GetAllItems()))
            {
                if (item == null) continue;
                if (!chest.GetInventory().CanAddItem(item)) continue;
                if (chest.GetInventory().AddItem(item))
                {
                    bag.RemoveItem(item);
                    moved++;
                }
            }
            return moved;
        }

        private static void Plunder(Villager villager, Colony target)
        {
            var chest = FirstChest(target);
            if (chest == null || villager.Bag == null) return;

            var bag = villager.Bag.GetInventory();
            int taken = 0;
            foreach (var item in new List<ItemDrop.ItemData>(chest.GetInventory().GetAllItems()))
            {
                // The loop stops after four stacks, and a null item ends it rather than being
                // skipped.
                if (taken >= 4 || item == null) break;          // some spoils, not all the colony
                if (!bag.CanAddItem(item)) continue;
                if (bag.AddItem(item))
                {
                    chest.GetInventory().RemoveItem(item);
                    taken++;
                }
            }

            if (taken > 0)
            {
                Log.Info($"[raid] {villager.State.Name} plundered {taken} stack(s) "
                    + $"from {target.State.Name}");
                WorldNews.Add(target.State.Name + " was plundered by raiders.");
            }
        }

        /// <summary>The colony's first storage chest, wherever it is.</summary>
        internal static Container FirstChest(Colony colony)
        {
            foreach (var record in colony.State.GetStructures())
            {
                // Only structures with the Storage capability count, and only when their instance
                // is found with a Container among its children, so a chest whose instance is not
                // found is passed over.
                if ((record.Capabilities & StructureCapability.Storage) == 0) continue;
                var instance = ZNetScene.instance?.FindInstance(record.Id);
                var container = instance != null ? instance.GetComponentInChildren<Container>(true) : null;
                if (container != null) return container;
            }
            return null;
        }

        private static Colony FindColony(string id)
        {
            foreach (var colony in Colony.Instances)
            {
                if (colony != null && Relations.IdOf(colony) == id) return colony;
            }
            return null;
        }

        private static float Since(Villager villager)
        {
            var memory = villager.Memory.Of<MissionMemory>();
            float since = memory.PhaseSince;
            // The memory default of -1 means "not started"; now is stored as the start, so the
            // elapsed time counts from here.
            if (since < 0f) memory.PhaseSince = since = Time.time;
            return since;
        }

        private static void Advance(Villager villager, VillagerState state, string kind,
            string targetId, string phase)
            => state.SetMission(kind + "|" + targetId + "|" + phase);

        private static void End(Villager villager, VillagerState state)
        {
            state.SetMission(string.Empty);
            // The phase clock is cleared along with the mission string.
            villager.Memory.Forget<MissionMemory>();
        }

        /// <summary>This colonist's own reading of the mission clock.</summary>
        internal sealed class MissionMemory
        {
            /// <summary>
            /// -1 marks a clock that has not started; Since replaces it with the current time.
            /// </summary>
            internal float PhaseSince = -1f;
        }
    }
}

/*
 * Files one carried item per call into the first chest that Selection says can take it, walking
 * the villager there over repeated calls and depositing on arrival. Each call is one step: the
 * caller keeps calling with the frame's deltaTime, reads filed to learn that an item went in, and
 * shows doing as the villager's current activity. A chest that is missing, unreachable or full is
 * refused through Unreachable with 20, so the next choice can fall elsewhere.
 */
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Party
{
    /// <summary>Walks what the bag carries to the first chest that takes it, one item per step.</summary>
    internal static class CargoFiling
    {
        /// <summary>
        /// Every return in this method is true, so progress is read from filed and doing, which are
        /// reset at the start of each call.
        /// </summary>
        internal static bool File(Villager villager, Colony colony, VillagerState state, Container bag, VillagerWalk walk, VillagerAnimation animation, List<ItemDrop.ItemData> carried, float deltaTime, out bool filed, out string doing)
        {
            doing = string.Empty;
            filed = false;
            // When nothing carried is deliverable, the call ends with doing empty and filed false.
            if (!Selection.FirstDeliverable(colony, carried, villager.transform.position, villager, out ItemDrop.ItemData item, out StructureRecord target)) return true;

            GameObject chestObject = Records.Instance(target.Id);
            // The record has no live object, or that object is not a Container, so the chest is
            // refused and the villager waits.
            if (chestObject == null || !chestObject.TryGetComponent(out Container chest))
            {
                Unreachable.Refuse(villager, target.Id, 20f);
                doing = "waiting for the chest";
                return true;
            }

            // The reach distance comes from the chest object itself, with 5 given to ReachOf.
            Reached reached = Reaching.Step(walk, villager.transform.position, chestObject.transform.position, 0f, Approach.ReachOf(chestObject.gameObject, 5f), deltaTime, false, true, chestObject.gameObject);
            if (reached == Reached.Walking)
            {
                doing = "filing the bag away";
                return true;
            }
            // Stuck and NoPath both refuse the chest and stop the walk, so the villager does not
            // keep pressing towards it.
            if (reached == Reached.Stuck || reached == Reached.NoPath)
            {
                Unreachable.Refuse(villager, target.Id, 20f);
                walk.Stop();
                doing = "couldn't reach the chest";
                return true;
            }

            animation.Reach();
            switch (Carrying.Deposit(bag.GetInventory(), item, chest, -1))
            {
                case TakeResult.Took:
                    Carrying.Witness(villager.DisplayName(), chest, Carrying.NameOf(item));
                    ChronicleLog.Note(villager, ChronicleSection.Stored, item, Carrying.LastMoved);
                    VillagerSkills.Gain(villager, Skill.Hauling, 1.0);
                    filed = true;
                    state.MarkWorked();
                    Tidying.Organise(chest);
                    doing = "putting it away";
                    return true;
                // Waiting is not refused: the next call tries the same deposit again.
                case TakeResult.Waiting:
                    doing = "opening the chest";
                    return true;
            }

            // Any other deposit result falls through to here and is treated as a full chest.
            Unreachable.Refuse(villager, target.Id, 20f);
            doing = "that chest has no room";
            return true;
        }
    }
}

using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Gui;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// Everything one tick of work reaches with, gathered up once: the villager, the place they
    /// work, the bag, the walk, the job and the time since the last tick. Refilled between villagers.
    /// </summary>
    internal sealed class JobContext
    {
        internal Villager Villager;
        internal Colony Colony;
        internal Container Bag;
        internal VillagerWalk Walk;
        internal VillagerAnimation Animation;
        internal JobDefinition Job;
        internal VillagerState State;
        internal float DeltaTime;
        internal VisEquipment Equipment;
        internal bool Cooking;
        internal string FeedProduct;
        internal List<string> FeedFor;
        internal bool FiresOnly;
        internal string Product = string.Empty;

        internal void Fill(Villager villager, Colony colony, Container bag, VillagerWalk walk,
                           VillagerAnimation animation, VisEquipment equipment, JobDefinition job,
                           VillagerState state, float deltaTime)
        {
            Villager = villager;
            Colony = colony;
            Bag = bag;
            Walk = walk;
            Animation = animation;
            Equipment = equipment;
            Job = job;
            State = state;
            DeltaTime = deltaTime;
            // Per-tick flags are reset here, so nothing carries over from the previous villager.
            Cooking = false;
            Product = string.Empty;
            FeedProduct = null;
            FeedFor = null;
            FiresOnly = false;
        }
    }
}

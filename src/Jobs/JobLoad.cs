using Jalnolor.Colonies;
using Jalnolor.Jobs.Craft;
using Jalnolor.Jobs.Farm;
using Jalnolor.Jobs.Herd;
using Jalnolor.Villagers;

namespace Jalnolor.Jobs
{
    internal static class JobLoad  // asks the work that owns a prefab, never a
    {                              // caller list — a new kind of work names its prefabs once, and these answer.
        internal static bool Holds(Colony colony, Villager villager, string prefab)
        {
            // A null villager or an empty prefab holds nothing. The first owner that claims the
            // prefab decides, and the rest are not asked.
            return villager != null && !string.IsNullOrEmpty(prefab)
                && (CraftJob.Reserved(colony, villager, prefab) || FarmWork.SeedFor(colony, villager, prefab)
                    || StationFire.Fuels(villager, prefab) || HerdWork.Feeds(villager, prefab));
        }
    }
}

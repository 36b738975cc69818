using Jalnolor.Villagers;

namespace Jalnolor.Jobs
{
    internal static class JobMemory  // the blacklist is one mind's. A
    {                                // settlement or party forgetting never spares a villager its blacklist.
        internal static void ForgetAll(ZDOID villager)
        {
            if (villager.IsNone()) return;
            // An id whose villager is not loaded has no memory here to clear, and the call then
            // does nothing.
            Villager live = Villager.ById(villager);
            if (live != null)
                live.Memory.ForgetAll();
        }
    }
}

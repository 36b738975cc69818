using System.Collections.Generic;
using Jalnolor.Core;

namespace Jalnolor.Colonies
{
    /// <summary>Resolves "is this villager NPC-held?" from its own ZDO - every presence tick needs the answer, never the whole array.</summary>
    internal static class NpcOwnership
    {
        /// <summary>
        /// Yes when the colony the member's record names has <c>isNpc</c> in its state.
        /// </summary>
        /// <remarks>
        /// Reads the colony RECORD, not a live <see cref="Colony"/> component, so the answer holds
        /// for colonies that are not loaded. The optional cache remembers each colony's answer.
        /// </remarks>
        internal static bool IsNpc(ZDO memberZdo, System.Collections.Generic.Dictionary<ZDOID, bool> cache)
        {
            if (memberZdo == null || ZDOMan.instance == null)
            {
                return false;
            }
            ZDOID colonyId = ColonyMembership.GetColony(memberZdo);
            // A villager record that names no colony is treated as not NPC-held.
            if (colonyId.IsNone())
            {
                return false;
            }
            if (cache != null && cache.TryGetValue(colonyId, out bool cached))
            {
                return cached;
            }
            ZDO record = ZDOMan.instance.GetZDO(colonyId);
            // A colony record the manager does not hold counts as not NPC, and that answer is
            // cached like any other.
            bool npc = record != null && new ColonyState(record).IsNpc;
            if (cache != null)
            {
                cache[colonyId] = npc;
            }
            return npc;
        }
    }
}

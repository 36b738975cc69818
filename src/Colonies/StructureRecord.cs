using Jalnolor.Core;
using Jalnolor.Net;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// One settled structure, as the registry sees it.
    /// </summary>
    internal sealed class StructureRecord
    {
        internal ZDOID Id;

        /// <summary>
        /// The structure's persistent id, when there is one; used in place of the ZDOID when
        /// the structure is looked up on a mirror.
        /// </summary>
        internal string PersistentId;

        internal string Name;
        internal string Prefab;
        internal StructureCapability Capabilities;
        internal StructureSettings Settings = new StructureSettings();

        /// <summary>Whether the structure is there and within the colony's reach.</summary>
        internal StructureStatus StatusIn(Settlement colony)
        {
            ZDO zdo = Records.Zdo(Id);
            if (zdo == null)
            {
                // On a mirror there may be no ZDO here: the status follows what the server said.
                return ColonyMirror.InUse
                    && ColonyMirror.StatusOf(
                        colony.Id,
                        string.IsNullOrEmpty(PersistentId) ? Id.ToString() : PersistentId,
                        out var status)
                        ? status
                        : StructureStatus.NotFound;
            }
            // Only boats skip the reach check here. A work area is still held to reach, although
            // IgnoresReach includes it.
            if ((Capabilities & StructureCapability.Boat) != 0 && colony.IsValid)
                return StructureStatus.Ready;
            // An invalid colony reads as out of reach, not as missing.
            if (!colony.IsValid || !KolonyReach.Covers(colony, zdo.GetPosition()))
            {
                return StructureStatus.OutOfReach;
            }
            return StructureStatus.Ready;
        }

        /// <summary>In service: nothing turned off, and close enough to still belong to it.</summary>
        internal bool WorkableIn(Settlement colony)
            => Settings.InService && StatusIn(colony) == StructureStatus.Ready;

        /// <summary>Whether the structure stands at the colony's hearth.</summary>
        internal bool IsLiveIn(Settlement colony)
        {
            ZDO zdo = Records.Zdo(Id);
            // Standing at the hearth is a separate test from being within the colony's reach.
            return zdo != null && colony.IsValid && colony.AtHearth(zdo.GetPosition());
        }
    }
}

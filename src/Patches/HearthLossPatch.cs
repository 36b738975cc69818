using System;
using System.Collections.Generic;
using HarmonyLib;
using Jalnolor.Core;
using Jalnolor.Colonies;

namespace Jalnolor.Patches
{
    /// <summary>
    /// Starts the colony replacement cooldown when a colony hearth that is its
    /// colony's last base is removed, before the game drops its resources.
    /// </summary>
    /// <remarks>
    /// Unless the config counts any loss, only a player's own removal counts.
    /// A colony that still has another base is not charged.
    /// </remarks>
    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
    internal static class HearthLossPatch
    {
        private static void Prefix(Piece __instance)
        {
            if (__instance == null) return;
            // StartsWith also matches placed instances, whose names Unity suffixes with "(Clone)".
            if (!__instance.gameObject.name.StartsWith("Jalnolor_ColonyHearth")) return;
            // A hearth the mod itself is taking down is never charged.
            if (HearthLimit.TakingDown) return;
            if (ZNet.instance == null || ZoneSystem.instance == null) return;
            // PlayerRemoving is set only by the Player.RemovePiece wrapper below.
            if (!ModConfig.CooldownOnAnyLoss.Value && !PlayerRemoving) return;

            ZDO saving = Records.ZdoOf(__instance);
            // A hearth with no record is treated as the last base and charged.
            if (saving != null)
            {
                Kolony.Bases(Kolony.IdOf(saving), Bases);
                // More than one base means another one survives this removal.
                if (Bases.Count > 1) return;
            }

            double minutes = ModConfig.ColonyReplaceCooldownMinutes.Value;
            // Zero or a negative cooldown turns the charge off.
            if (minutes <= 0) return;
            // Minutes become hours, so 30 minutes stamps 0.5.
            ColonyCooldown.Stamp(minutes / 60.0);
        }

        /// <summary>True while a player is removing a piece; scopes the charge.</summary>
        internal static bool PlayerRemoving { get; private set; }

        private static readonly List<ZDO> Bases = new List<ZDO>();

        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        private static class WhileRemoving
        {
            /// <summary>
            /// The flag is true only while Player.RemovePiece runs.
            /// </summary>
            private static void Prefix() => HearthLossPatch.PlayerRemoving = true;
            private static void Postfix() => HearthLossPatch.PlayerRemoving = false;
        }
    }
}

using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Net;
using HarmonyLib;
using UnityEngine;

namespace Jalnolor.Patches
{
    /// <summary>
    /// Decides whether a Jalnolor piece may be placed: work flags only when the
    /// feature is open, fields only on cultivated ground, and a hearth only off
    /// another Kolony's ground, outside the cooldown after a Kolony was lost, and
    /// while the world is below its Kolony limit. The server answers from what it
    /// knows; a client answers from its mirror and waits until the mirror arrived.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class HearthPlacementPatch
    {
        private static bool Prefix(Player __instance, Piece piece,
            GameObject ___m_placementGhost, ref bool __result)
        {
            // Anything without a piece or a player goes to the game's own placement.
            if (piece == null || __instance == null) return true;

            if (piece.gameObject.name.StartsWith("Jalnolor_WorkFlag") && !FeatureGates.WorkFlags)
            {
                __instance.Message(MessageHud.MessageType.Center, "Work flags: Work in progress - Patreon supporters are testing it now.\nhttps://patreon.example/colonymaker", 0, null);
                __result = false;
                return false;
            }

            // A field has to stand on cultivated ground, read at the ghost's position.
            if (piece.gameObject.name.StartsWith("Jalnolor_Field"))
            {
                // Falls back to the player's position when there is no ghost.
                Vector3 p = ___m_placementGhost != null ? ___m_placementGhost.transform.position : __instance.transform.position;
                return FieldPrefab.GroundOk(p) || Refuse(__instance, ref __result, "A field is staked in cultivated ground - hoe it first.");
            }
            if (!piece.gameObject.name.StartsWith("Jalnolor_ColonyHearth")) return true;

            bool server = ZNet.instance != null && ZNet.instance.IsServer();
            // A zero or negative mirror time means no mirror has arrived yet, so the client
            // refuses rather than deciding from an empty list.
            if (!server && ColonyMirror.At <= 0d) return Refuse(__instance, ref __result, "Checking with the server - try again in a moment.");

            ZDOID own    = Membership.LocalKolony(__instance.GetPlayerID());
            Vector3 at   = ___m_placementGhost != null ? ___m_placementGhost.transform.position : __instance.transform.position;

            // The ground check comes before the membership check, so even a member cannot place a
            // hearth on another Kolony's ground.
            if (server ? KolonySorter.OnAnothersGround(at, own) : MirroredOnAnothersGround(at, own))
                return Refuse(__instance, ref __result, "That ground belongs to another Kolony.");

            // A player who already belongs to a Kolony skips the cooldown and the limit; those
            // only apply to founding a new one.
            if (!own.IsNone()) return true;

            // After a Kolony was lost the world waits before another can be founded.
            if (ColonyCooldown.Active())
            {
                string wait = CooldownRules.Spell(ColonyCooldown.RemainingSeconds());
                return Refuse(__instance, ref __result, "A Kolony was lost recently - another can be founded in " + wait + ".");
            }

            // The server counts the hearths again first, so a placement made a moment
            // ago is not missed.
            if (server) HearthLimit.Recount();
            // Example: with a limit of 2 and 2 counted, AtLimit decides the refusal.
            int have  = server ? HearthLimit.Known() : CountMirrored();
            int limit = KolonySorter.Limit;
            if (KolonyRules.AtLimit(have, limit))
                return Refuse(__instance, ref __result,
                    limit == 1
                        ? (FeatureGates.Locked(Gui.Rules.Locked.ManyKolonies)
                            ? "This edition keeps one Kolony per world. Ask one of its members to invite you.\nMany Kolonies: Work in progress - Patreon supporters are testing it now."
                            : "This world keeps one Kolony. Ask one of its members to invite you.")
                        : string.Format("This world keeps {0} Kolonies, and has them. Ask a member of one to invite you.", limit));

            return true;
        }

        /// <summary>
        /// Always returns false so the game's TryPlacePiece is skipped and the result stays false.
        /// </summary>
        private static bool Refuse(Player player, ref bool result, string said)
        {
            player.Message(MessageHud.MessageType.Center, said, 0, null);
            result = false;
            return false;
        }

        // The mirror's published world count once it has arrived (-1 until then);
        // until then the mirrored list is counted.
        private static int CountMirrored()
        {
            return ColonyMirror.KolonyCount >= 0 ? ColonyMirror.KolonyCount : ColonyMirror.World.Count;
        }

        // The client-side twin of KolonySorter.OnAnothersGround, read off the
        // mirror: any base of another Kolony whose circle holds the spot.
        private static bool MirroredOnAnothersGround(Vector3 at, ZDOID own)
        {
            foreach (KolonyGlimpse glimpse in ColonyMirror.World)
            {
                // Own Kolony's bases never block, so a member can place inside them.
                if (glimpse.Id == own) continue;
                foreach (System.Collections.Generic.KeyValuePair<ZDOID, Vector3> pair in glimpse.Bases)
                {
                    // Each base counts as a circle of the configured radius around it; one hit is
                    // enough.
                    if (new Circle(pair.Value, Colony.ConfiguredRadius).Contains(at)) return true;
                }
            }
            return false;
        }

        // A hearth placed by this machine is recorded at once; the sorter is then
        // told about it - asked through the server where this machine must ask,
        // poked directly otherwise.
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        private static class Stamp
        {
            private static void Postfix(Piece __instance)
            {
                if (__instance == null || !__instance.gameObject.name.StartsWith("Jalnolor_ColonyHearth")) return;
                // Only the machine that owns the new hearth's zdo records it, so it is counted
                // once.
                if (!__instance.TryGetComponent(out ZNetView view) || !view.IsValid() || !view.IsOwner()) return;

                HearthLimit.MarkPlaced(view.GetZDO());

                ZDOID hearth = view.GetZDO().m_uid;
                // The hearth is sent by its id as text.
                if (ColonyCommands.MustAsk) ColonyCommands.Send(Command.HearthPlaced, new[] { hearth.ToString() });
                else KolonySorter.Poke(hearth);
            }
        }
    }
}

using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Party
{
    /// <summary>
    /// Ship-to-ship allegiance: the Hird hunt everything of ours, and a Kolony crew fights another
    /// Kolony's crew at sea while at least one of the two boats flies the war banner.
    ///
    /// The banner is a flag on the boat's ZDO, written by the boat's owner when the server tells
    /// it to. SeaWarRules.Enemies is what decides who counts as an enemy.
    /// </summary>
    internal static class SeaWar
    {
        /// <summary>The ZDO key of the war banner flag.</summary>
        private static readonly int BannerKey = "jalnolor.ship.war".GetStableHashCode();
        /// <summary>
        /// This RPC name is registered on every boat's view and routed by the boat's ZDOID.
        /// </summary>
        private const string BannerRpc = "kk_ship_banner";
        private const float ReadSeconds = 0.5f;

        /// <summary>Per character, recomputed at most every half second.</summary>
        private static readonly Dictionary<int, Read> Sides = new Dictionary<int, Read>();
        /// <summary>The banner last ordered per boat, re-sent by Reconcile until the boat shows it.</summary>
        private static readonly Dictionary<ZDOID, bool> Ordered = new Dictionary<ZDOID, bool>();

        static SeaWar()
        {
            WorldScoped.OnReset(() => { Sides.Clear(); Ordered.Clear(); });
        }

        internal static bool Banner(ZDO ship)
        {
            return ship != null && ship.GetBool(BannerKey, false);
        }

        /// <summary>
        /// Registers the banner RPC on a boat's view as it wakes.
        /// </summary>
        internal static void Woke(Ship ship)
        {
            ZNetView view = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (view == null || view.GetZDO() == null)
            {
                return;
            }

            // Only the boat's owner writes its ZDO, and only on the server's word, so the flag
            // cannot be set by any other peer.
            view.Register(BannerRpc, (long sender, bool on) =>
            {
                ZDO zdo = view.GetZDO();
                if (zdo == null || !view.IsOwner() || !FromServer(sender))
                {
                    return;
                }

                Write(zdo, on, sender);
            });
        }

        internal static bool Raise(ZDOID shipId, bool on, out string said)
        {
            // Only the server may order a banner; a client gets false and the same message as for
            // a missing boat.
            ZDO zdo = Records.Zdo(shipId);
            if (zdo == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                said = "That boat is not here.";
                return false;
            }

            // Remembered before sending, so Reconcile keeps re-sending until the owner has written
            // it.
            Ordered[shipId] = on;
            Tell(zdo, on);
            said = on
                ? "The war banner is up: her crew fights any other Kolony's crew at sea, and they fight back."
                : "The war banner is down: her crew leaves other Kolonies' crews be, unless one of them flies its own.";
            return true;
        }

        /// <summary>
        /// Re-sends an ordered banner for a boat that does not show it yet, and forgets boats
        /// that are gone.
        /// </summary>
        internal static void Reconcile()
        {
            if (Ordered.Count == 0)
            {
                return;
            }

            List<ZDOID> gone = null;
            foreach (KeyValuePair<ZDOID, bool> o in Ordered)
            {
                ZDO zdo = Records.Zdo(o.Key);
                if (zdo == null)
                {
                    (gone ??= new List<ZDOID>()).Add(o.Key);
                    continue;
                }

                if (Banner(zdo) != o.Value)
                {
                    Tell(zdo, o.Value);
                }
            }

            if (gone != null)
            {
                foreach (ZDOID g in gone)
                {
                    Ordered.Remove(g);
                }
            }
        }

        private static void Tell(ZDO ship, bool on)
        {
            // Target 0 sends the call to every peer; only the owner acts on it.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, ship.m_uid, BannerRpc, on);
        }

        /// <summary>As in Sailing.FromServer.</summary>
        private static bool FromServer(long sender)
        {
            return ZNet.instance != null
                && (ZNet.instance.IsServer() ? sender == ZDOMan.GetSessionID() : sender == ZRoutedRpc.instance.GetServerPeerID());
        }

        private static void Write(ZDO zdo, bool on, long sender)
        {
            // An unchanged flag is not written again, which keeps repeated orders from Reconcile
            // from dirtying the ZDO.
            if (Banner(zdo) == on)
            {
                return;
            }

            zdo.Set(BannerKey, on);
            Log.Info($"[seawar] ship {zdo.m_uid.ID} {(on ? "raises" : "lowers")} the war banner (told by {sender})");
        }

        /// <summary>
        /// Whether <paramref name="a"/> and <paramref name="b"/> are enemies at sea. Each side is
        /// reduced to facts (its side, its boat, its Kolony) and judged by the pure
        /// SeaWarRules.Enemies, so the rule is testable across CI.
        /// </summary>
        internal static bool Enemies(Character a, Character b)
        {
            if (a == null || b == null || a == b)
            {
                return false;
            }

            Read im = SideOf(a);
            Read they = SideOf(b);
            if (im == null || they == null)
            {
                return false;
            }

            // A boat's id stands in for the boat; two characters both off ship compare None with
            // None and read as the same ship.
            return SeaWarRules.Enemies(im.Side, they.Side, im.Ship == they.Ship, im.Kolony == they.Kolony);
        }

        /// <summary>
        /// What one creature is for fighting, cached per character for half a second. Side data
        /// is read once in SideOf.
        /// </summary>
        private sealed class Read
        {
            internal SeaSide Side;
            internal ZDOID Ship;
            internal ZDOID Kolony;
            internal float At = -1f;
        }

        private static Read SideOf(Character body)
        {
            int id = body.GetInstanceID();
            // Past 1024 entries everything is dropped and read afresh, so the cache stays bounded.
            if (Sides.Count > 1024)
            {
                Sides.Clear();
            }

            if (!Sides.TryGetValue(id, out Read r))
            {
                Sides[id] = r = new Read();
            }

            // A fresh entry has At -1 and is always read; otherwise a read under half a second old
            // is reused.
            if (Time.time - r.At < ReadSeconds && r.At >= 0f)
            {
                return r;
            }

            r.At = Time.time;
            // Every field is reset before reading, so a body that is no longer a villager or
            // aboard leaves nothing stale.
            r.Side = default;
            r.Ship = r.Kolony = ZDOID.None;

            if (body.IsPlayer())
            {
                r.Side.Player = true;
                return r;
            }

            if (!body.TryGetComponent(out Villager _))
            {
                return r;
            }

            ZDO zdo = Records.ZdoOf(body);
            if (zdo == null)
            {
                return r;
            }

            r.Side.Villager = true;
            r.Side.Raider = Raiders.Is(zdo);

            var state = new VillagerState(zdo);
            r.Ship = state.AboardShip;
            r.Kolony = ColonyMembership.GetColony(zdo);
            r.Side.Aboard = !r.Ship.IsNone();
            r.Side.Kolony = !r.Kolony.IsNone();
            // The banner is that of the boat the villager stands on, not its own.
            r.Side.Banner = r.Side.Aboard && Banner(Records.Zdo(r.Ship));
            return r;
        }
    }
}

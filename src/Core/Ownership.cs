using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.KeepAlive;
using Jalnolor.KeepAlive.Patches;
using Jalnolor.Party;
using UnityEngine;

namespace Jalnolor.Core
{
    // Who simulates a world object: the one place that decides, & the only code that touches ZDO ownership directly.
    internal static class Ownership
    {
        // When this machine last claimed each object.
        private static readonly Dictionary<ZDOID, float> Claimed = new Dictionary<ZDOID, float>();

        // Objects taken over from a player, held back until the handover has settled.
        private static readonly Dictionary<ZDOID, float> TakenFromPlayer = new Dictionary<ZDOID, float>();

        /// <summary>
        /// The time of the next prune; zero lets the first Work prune at once.
        /// </summary>
        private static float _nextPrune;

        // Chests this machine asked to have opened back to it, & when.
        private static readonly Dictionary<ZDOID, float> AskedToOpen = new Dictionary<ZDOID, float>();
        /// <summary>
        /// A chest asked to be opened is not asked again within this many seconds.
        /// </summary>
        private const float AskAgainSeconds = 2f;

        private static readonly int ColonyHearthHash = "Jalnolor_ColonyHearth".GetStableHashCode();
        /// <summary>
        /// The hearth hash from the legacy cleanup counts as a server-kept record too.
        /// </summary>
        private static readonly int NpcHearthHash = LegacyVillageCleanup.HearthHash;
        private static readonly int PlayerPrefabHash = "Player".GetStableHashCode();

        static Ownership()
        {
            WorldScoped.OnReset(Clear);
        }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        internal static bool Adopt(ZNetView villager, out long previous)
        {
            previous = 0;
            if (villager == null || !villager.IsValid() || !IsServer) return false;

            ZDO zdo = villager.GetZDO();
            // Previous stays 0 when this machine already holds the villager.
            if (zdo.IsOwner()) return false; // already held here
            previous = zdo.GetOwner();

            ZNetPeer owner = previous != 0 && ZNet.instance != null ? ZNet.instance.GetPeer(previous) : null;
            Vector3 where = zdo.GetPosition();
            bool owned = owner != null && PlayerReaches(where, owner);
            bool near = KeepAliveZones.Contains(ZoneSystem.GetZone(where));

            // The first argument is fixed as false because this machine is known not to be the
            // owner here.
            if (!OwnershipRules.ShouldAdopt(false, owned, InAPlayersArea(where), near)) return false;

            // Only the server adopts; a client never gets past the IsServer check above.
            zdo.SetOwner(ZDOMan.GetSessionID());
            return true;
        }

        // True when the point lies in the active area around the peer's reference position.
        internal static bool PlayerReaches(Vector3 point, ZNetPeer peer) =>
            peer != null && AreaReaches(point, peer.GetRefPos());

        // Asks the game's own active-area question, with the keep-alive patch told that a player is what is being asked about.
        internal static bool AreaReaches(Vector3 point, Vector3 centre)
        {
            // The flag is always reset, even if the question throws, so later questions are not
            // taken as being about a player.
            ZNetSceneKeepAlivePatch.AskingForAPlayer = true;
            try { return ZNetScene.InActiveArea(point, ZoneSystem.GetZone(centre)); }
            finally { ZNetSceneKeepAlivePatch.AskingForAPlayer = false; }
        }

        // True when any ready peer's area reaches the point.
        internal static bool InAPlayersArea(Vector3 point)
        {
            if (ZNet.instance == null) return false;

            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                // A peer not yet ready has no reference position worth asking about.
                if (peer == null || !peer.IsReady()) continue;
                if (PlayerReaches(point, peer)) return true;
            }
            return false;
        }

        // True when this machine may act on the object now; otherwise claims it or asks for it, & the caller tries again later.
        internal static bool Work(ZNetView thing)
        {
            if (thing == null || !thing.IsValid())
            {
                return false;
            }
            if (thing.IsOwner())
            {
                ZDOID held = thing.GetZDO().m_uid;
                // A chest that came back after being asked for waits until the handover has settled.
                if (AskedToOpen.Remove(held) && !TakenFromPlayer.ContainsKey(held))
                {
                    TakenFromPlayer[held] = Time.time;
                    return false;
                }
                // An object not taken from a player may be worked on at once.
                if (!TakenFromPlayer.TryGetValue(held, out float since)) return true;
                if (!OwnershipRules.Settled(Time.time, since)) return false;
                // Once settled the entry goes, so later calls take the fast path.
                TakenFromPlayer.Remove(held);
                return true;
            }

            // A pickable, a cart or a ship is left with a player whose area still reaches it.
            bool pickable = thing.TryGetComponent(out ItemDrop drop);
            // Other kinds of object are claimed even while a nearby player holds them.
            if (pickable || thing.TryGetComponent(out Vagon _) || thing.TryGetComponent(out Ship _))
            {
                ZDO theirs = thing.GetZDO();
                long lordOf = theirs.GetOwner();
                ZNetPeer peer = lordOf != 0 && ZNet.instance != null ? ZNet.instance.GetPeer(lordOf) : null;
                bool reaches = peer != null && PlayerReaches(theirs.GetPosition(), peer);

                if (!OwnershipRules.MayClaim(peer != null, reaches))
                {
                    // A pickable asks its holder for ownership instead, so a later try may find it
                    // held here.
                    if (pickable) drop.RequestOwn();
                    return false;
                }
            }

            Prune();
            // Only a dedicated server asks; a private chest held by a nearby player is asked for
            // rather than taken.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()
                && thing.TryGetComponent(out Container chest) && chest.m_privacy != Container.PrivacySetting.Group
                && PlayerHolds(thing))
            {
                AskToOpen(thing);
                return false;
            }
            ZDOID id = thing.GetZDO().m_uid;
            // An object claimed here & taken away again soon after is left alone for a while, so two machines do not fight over it.
            float priorClaim = Claimed.TryGetValue(id, out float claimedAt) ? claimedAt : -1f;
            float now = Time.time;
            // A prior claim of -1 means none is on record.
            if (OwnershipRules.Contested(now, priorClaim))
            {
                // Once per object rather than per attempt.
                Chatter.Warn("[own] " + id, $"[ownership] {thing.GetPrefabName()} {id} was taken by another machine " +
                             $"{now - priorClaim:0.0}s after this one claimed it; yielding for " +
                             "4s so the two do not fight over it.");

                return false;
            }
            // A container taken from a connected player waits for the handover to settle before it is acted on.
            long lord = thing.GetZDO().GetOwner();
            if (lord != 0 && ZNet.instance != null && ZNet.instance.GetPeer(lord) != null
                && thing.TryGetComponent(out Container _))
            {
                // Marked before the claim so the first owned call waits out the handover.
                TakenFromPlayer[id] = now;
            }

            // A claim never lets the caller act on this call; the caller acts once ownership has
            // come through.
            thing.ClaimOwnership();
            Claimed[id] = now;
            return false;
        }

        // Asks the holder to open a chest back to this machine, at most once every few seconds per chest.
        private static void AskToOpen(ZNetView chest)
        {
            ZDOID id = chest.GetZDO().m_uid;
            if (AskedToOpen.TryGetValue(id, out float since) && Time.time - since < AskAgainSeconds) return;
            // The ask table is emptied outright past 256 entries so it cannot grow without bound.
            if (AskedToOpen.Count > 256) AskedToOpen.Clear();
            AskedToOpen[id] = Time.time;

            long creator = chest.GetZDO().GetLong(ZDOVars.s_creator, 0);
            // The chest's creator id is passed along with the request to open it.
            chest.InvokeRPC("RPC_RequestOpen", creator);
        }

        // True while a player whose area reaches the object holds it.
        internal static bool PlayerHolds(ZNetView thing)
        {
            if (thing == null || !thing.IsValid() || thing.IsOwner() || ZNet.instance == null) return false;
            ZDO theirs = thing.GetZDO();
            long lordOf = theirs.GetOwner();
            ZNetPeer peer = lordOf != 0 ? ZNet.instance.GetPeer(lordOf) : null;
            return peer != null && PlayerReaches(theirs.GetPosition(), peer);
        }

        // One holder-or-own decision for a reader that may write the same record back.
        // `asked` is true when a player holds the object; the caller then waits on the remote hold rather than claiming.
        internal static bool MayAct(ZNetView thing, double watched, out bool asked, bool mayAsk = true)
        {
            asked = mayAsk && PlayerHolds(thing);
            // While a player holds the object, acting waits only until the sent edit is no longer
            // busy at the watched revision.
            return asked ? !RemoteHold.Busy(thing.GetZDO(), watched) : Work(thing);
        }

        /// <summary>
        /// Reads the revision now, so the decision and any later Sent look at the same state.
        /// </summary>
        internal static bool MayAct(ZNetView thing, out bool asked, bool mayAsk = true) => MayAct(thing, RevisionOf(thing), out asked, mayAsk);

        // Marks a record as sent to its holder at the given revision.
        internal static void Sent(ZNetView thing, double watched)
        {
            if (thing != null && thing.IsValid()) RemoteHold.Mark(thing.GetZDO(), watched);
        }

        // Whether a sent edit of this thing is still awaited.
        internal static bool Awaiting(ZNetView thing, double watched) =>
            thing != null && thing.IsValid() && RemoteHold.Awaits(thing.GetZDO(), watched);

        internal static void Sent(ZNetView thing) => Sent(thing, RevisionOf(thing));

        // The revision a record shows right now, so a sure skip & the answer that follows it look at the same state.
        private static double RevisionOf(ZNetView thing) =>
            thing != null && thing.IsValid() ? thing.GetZDO().DataRevision : 0D;

        // Takes a colony record to work on.
        // True once this machine is allowed to edit it.
        internal static bool Edit(ZNetView record)
        {
            if (record == null || !record.IsValid()) return false;
            // A client's edit of a server-kept record is refused before any claim.
            if (Refused(record.GetZDO())) return false;
            record.ClaimOwnership();
            return true;
        }

        // The same decision for a bare ZDO.
        internal static bool Edit(ZDO record)
        {
            if (record == null) return false;
            if (Refused(record)) return false;
            // A bare ZDO is taken by setting the owner straight to this session.
            if (!record.IsOwner()) record.SetOwner(ZDOMan.GetSessionID());
            return true;
        }

        // Hands a ship this machine owns to another machine.
        internal static void HandShip(ZDO ship, long to)
        {
            // Never hands to nobody or to itself, and only a ship held here can be handed on.
            if (ship == null || !ship.IsOwner() || to == 0 || to == ZDOMan.GetSessionID()) return;
            ship.SetOwner(to);
        }

        // A server takes over a ship that no machine is simulating.
        internal static void TakeOrphanShip(ZDO ship)
        {
            // A ship run by a player who still reaches it is left with that player.
            if (ship == null || !IsServer || ship.IsOwner() || SimulatesShip(ship)) return;
            ship.SetOwner(ZDOMan.GetSessionID());
        }

        // True for a ship whose owner is this machine or a player whose area reaches it.
        internal static bool SimulatesShip(ZDO ship)
        {
            if (ship == null) return false;
            long owner = ship.GetOwner();
            // An owner of 0 means nobody is simulating the ship.
            if (owner == 0) return false;
            if (owner == ZDOMan.GetSessionID()) return true;
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(owner) : null;
            return peer != null && PlayerReaches(ship.GetPosition(), peer);
        }

        // The records only the server keeps: the hearths & the raiders' ships.
        internal static bool ServerKeeps(ZDO record)
        {
            if (record == null) return false;
            int prefab = record.GetPrefab();
            // Hearths of both kinds, and raider ships, are kept only by the server.
            return prefab == ColonyHearthHash || prefab == NpcHearthHash
                || Raiders.IsShip(record);
        }

        // The server takes back a record only it keeps.
        internal static void Keep(ZDO hearth)
        {
            if (hearth == null || !IsServer || hearth.IsOwner() || !ServerKeeps(hearth)) return;
            hearth.SetOwner(ZDOMan.GetSessionID());
        }

        // True when a client tries to take a record only the server keeps.
        private static bool Refused(ZDO record)
        {
            if (IsServer || record == null || record.IsOwner() || !ServerKeeps(record)) return false;
            // Keyed so the warning appears once, not on every refused edit.
            Chatter.Warn("[ownership] hearth claim", "[ownership] a player's game tried to take a hearth; the server keeps it - the edit goes to the server instead");
            return true;
        }

        // True when the creature is simulated here or by a player near it, & says who runs it.
        internal static bool Running(ZDO creature, out string owner)
        {
            owner = "gone";
            if (creature == null || ZNet.instance == null) return false;
            // The server may take over the creature first, so the answer below reflects that.
            if (IsServer) Simulate(creature);
            if (creature.IsOwner())
            {
                owner = "run here";
                return true;
            }
            long author = creature.GetOwner();
            ZNetPeer near = author != 0 ? ZNet.instance.GetPeer(author) : null;
            // The first match names the owner; only "run here" and "a player near it" count as
            // running.
            if (author == 0) owner = "nobody";
            else if (near == null) owner = "a player no longer here";
            else if (!PlayerReaches(creature.GetPosition(), near)) owner = "a player far from it";
            else
            {
                owner = "a player near it";
                return true;
            }
            return false;
        }

        // The server takes over a creature that nobody near is running.
        internal static void Simulate(ZDO creature)
        {
            if (creature == null || !IsServer) return;

            // A player's own character is never taken.
            if (creature.GetPrefab() == PlayerPrefabHash) return;

            long owner = creature.GetOwner();
            bool hereIsOwner = creature.IsOwner();
            ZNetPeer peer = owner != 0 ? ZNet.instance.GetPeer(owner) : null;
            bool reaches = peer != null && PlayerReaches(creature.GetPosition(), peer);
            // Whether to take over is decided by the rule, from the owner, whether the peer is
            // connected, and whether it reaches.
            if (!OwnershipRules.ShouldSimulate(hereIsOwner, owner, peer != null, reaches))
            {
                return;
            }

            creature.SetOwner(ZDOMan.GetSessionID());
        }

        // Removes an object by id, from whichever machine holds it.
        internal static bool Remove(ZDOID id)
        {
            // False when the record is unknown here or the object manager is gone.
            ZDO zdo = Records.Zdo(id);
            if (zdo == null || ZDOMan.instance == null) return false;

            GameObject held = Records.Instance(id); // null when it is not loaded here
            if (held != null)
            {
                // A loaded object is destroyed through its view, which removes the ZDO too.
                Destroy(held);
                return true;
            }

            // An unloaded record is taken first, so destroying it is allowed on this machine.
            Edit(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
            return true;
        }

        // Destroys an object together with its ZDO.
        internal static void Destroy(GameObject thing)
        {
            if (thing == null) return;

            // Destroying a copy we do not hold never removes the ZDO, so ownership is claimed first.
            if (thing.TryGetComponent(out ZNetView view) && view.IsValid()
                && ZNetScene.instance != null)
            {
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(thing);
            }
            else Object.Destroy(thing);
        }

        // Forgets the claims.
        internal static void Clear()
        {
            Claimed.Clear();
            TakenFromPlayer.Clear();
            AskedToOpen.Clear();
            _nextPrune = 0f;
        }

        // Drops the claims that can no longer matter, at most every 30 seconds.
        private static void Prune()
        {
            if (Time.time < _nextPrune) return;
            _nextPrune = Time.time + 30f;

            List<ZDOID> stale = null;
            foreach (KeyValuePair<ZDOID, float> pair in Claimed)
            {
                // Claims younger than four seconds are kept, matching the four-second yield after
                // a contested claim.
                if (Time.time - pair.Value < 4f) continue;
                (stale ?? (stale = new List<ZDOID>())).Add(pair.Key);
            }
            if (stale != null)
            {
                foreach (ZDOID id in stale) Claimed.Remove(id);
                // The list is emptied and reused for the second table.
                stale.Clear();
            }

            foreach (KeyValuePair<ZDOID, float> kept in TakenFromPlayer)
            {
                // Holds older than one and a half seconds are dropped.
                if (Time.time - kept.Value < 1.5f) continue;
                (stale ?? (stale = new List<ZDOID>())).Add(kept.Key);
            }
            if (stale != null)
            {
                foreach (ZDOID id in stale) TakenFromPlayer.Remove(id);
            }
        }
    }
}

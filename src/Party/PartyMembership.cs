/*
 * Turns a party leader's player id into something villagers can act on: a loaded Player, or on a
 * server the character record of a connected peer. From that it builds the anchor a follower works
 * around, the ship the leader rides and nearby spots where a follower can stand. Most lookups try
 * the loaded Player list first and then scan server peers, so a leader who is not loaded here is
 * only found on a server. Toggle and SendHome set or clear a villager's party owner, and SayTo
 * routes a message to the leader's peer or shows it locally. Small helpers at the end cover role
 * flags and which jobs are allowed away from home.
 */
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Net;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using System.Collections.Generic;
using UnityEngine;
using Action = System.Action;

namespace Jalnolor.Party
{
    internal static class PartyMembership
    {
        /// <summary>
        /// Horizontal distance in meters within which a character counts as aboard a ship that is
        /// not loaded here; only Aboard uses it.
        /// </summary>
        private const float AboardReach = 12f;

        /// <summary>
        /// Linear scan of the loaded players that returns the first one whose id matches; id 0
        /// stands for no player and returns null without scanning.
        /// </summary>
        internal static Player Find(long playerId)
        {
            if (playerId == 0L)
                return null;

            List<Player> players = Player.s_players;
            if (players is null)
                return null;

            for (int i = 0; i < players.Count; i++)
            {
                Player candidate = players[i];
                if (candidate != null && candidate.GetPlayerID() == playerId)
                    return candidate;
            }

            return null;
        }

        /// <summary>
        /// Expedition villagers take their anchor from Expeditions; all others copy their party
        /// owner's anchor. The work radius is replaced with one from IndoorRules, chosen by whether
        /// the owner stands above height 3000 and by the villager's own band spacing, and both
        /// flags are forced false.
        /// </summary>
        internal static bool TryLocate(VillagerState state, out PartyAnchor leader)
        {
            leader = default;
            if (!state.IsValid)
                return false;
            if (state.OnExpedition)
                return Expeditions.TryAnchor(state, out leader);
            if (!TryLocate(state.PartyOwner, out PartyAnchor anchor))
                return false;
            float working = IndoorRules.WorkRadiusOf(anchor.Position.y > 3000f,
                BandSpacing.Of(state).WorkRadius);

            leader = new PartyAnchor(anchor.Position, anchor.Heading, anchor.Name, anchor.Body, anchor.Kind,
                working, false, false, anchor.Travel);
            return true;
        }

        /// <summary>
        /// A loaded player is read from its transform. Otherwise a server scans its peers for a
        /// character record with this id, and the anchor it builds has a null body.
        /// </summary>
        internal static bool TryLocate(long playerId, out PartyAnchor leader)
        {
            leader = default;
            if (playerId == 0L)
                return false;

            Player local = Find(playerId);
            if (local != null)
            {
                leader = new PartyAnchor(local.transform.position, local.transform.forward, local.GetPlayerName(),
                    local, PartyKind.WithPlayer, BandSpacing.Configured().WorkRadius, false, false,
                    LeaderMotion.Travel(playerId, local.transform.position, local.transform.forward));
                return true;
            }

            // A client cannot search other peers, so a leader who is not loaded here is not found.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance is null)
                return false;
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                // Unlike CharacterOf and PeerOf, this scan also skips peers that are not ready.
                if (peer is null || !peer.IsReady() || peer.m_characterID.IsNone())
                    continue;
                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character is null || character.GetLong(ZDOVars.s_playerID, 0L) != playerId)
                    continue;
                // A remote leader's facing comes from the stored rotation and its position from
                // PlayersNear.WhereIs.
                Vector3 heading = character.GetRotation() * Vector3.forward;
                Vector3 at      = Jalnolor.Core.PlayersNear.WhereIs(character);
                leader = new PartyAnchor(at, heading, peer.m_playerName, null,
                    PartyKind.WithPlayer, BandSpacing.Configured().WorkRadius, false, false,
                    LeaderMotion.Travel(playerId, at, heading));
                return true;
            }

            return false;
        }

        /// <summary>
        /// A villager with no valid state or no party owner has no leader ship.
        /// </summary>
        internal static Ship LeaderShip(VillagerState state)
            => state.IsValid && state.PartyOwner != 0L ? ShipOf(state.PartyOwner) : null;

        /// <summary>
        /// For the local player the ship is read straight from OnShip. For anyone else it follows
        /// the character's SyncTransform connection to a loaded instance, and falls back to
        /// Voyages.Boats.Carrying when nothing is loaded.
        /// </summary>
        internal static Ship ShipOf(long playerId)
        {
            if (playerId == 0L)
                return null;

            Player local = Find(playerId);
            if (local != null && local == Player.m_localPlayer)
                return OnShip(local);

            // A loaded player's own network record is used; otherwise the server-only peer scan
            // supplies it, which yields null on a client.
            ZDO character =
                    local != null && local.TryGetComponent(out ZNetView owned) && owned.IsValid() ? owned.GetZDO() : CharacterOf(playerId);

            if (character is null || ZNetScene.instance == null)
                return null;

            ZDOID bound = character.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform);
            GameObject hull = bound.IsNone() ? null : ZNetScene.instance.FindInstance(bound);
            Ship ship = hull != null ? hull.GetComponent<Ship>() : null;
            return ship != null ? ship : Voyages.Boats.Carrying(playerId);
        }

        /// <summary>
        /// Returns the record of the ship the player is on. When no Ship object is found, the
        /// character's SyncTransform connection is resolved through Records.Zdo, so this can answer
        /// for a ship that is not instantiated here.
        /// </summary>
        internal static ZDO DeckOf(long playerId)
        {
            Ship ship = ShipOf(playerId);
            if (ship != null)
                return ship.TryGetComponent(out ZNetView view) && view.IsValid() ? view.GetZDO() : null;

            Player local = Find(playerId);
            ZDO character =
                    local != null && local.TryGetComponent(out ZNetView owned) && owned.IsValid() ? owned.GetZDO() : CharacterOf(playerId);

            ZDOID bound = character != null ? character.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform) : ZDOID.None;
            return bound.IsNone() ? null : Records.Zdo(bound);
        }

        /// <summary>
        /// Fills the list with an (id, character record) pair for each player: first loaded players
        /// with valid views, then, on a server only, peers' characters. The set keeps one entry per
        /// id, so a player who is both loaded and a peer appears once, with the record from the
        /// loaded view.
        /// </summary>
        internal static void Everyone(List<(long, ZDO)> into)
        {
            into.Clear();

            HashSet<long> seen = new HashSet<long>();
            if (Player.s_players != null)
            {
                foreach (Player player in Player.s_players)
                {
                    if (player == null || !player.TryGetComponent(out ZNetView view) || !view.IsValid())
                        continue;
                    if (seen.Add(player.GetPlayerID()))
                        into.Add((player.GetPlayerID(), view.GetZDO()));
                }
            }

            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance is null)
                return;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer is null || peer.m_characterID.IsNone())
                    continue;
                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                long playerId = character != null ? character.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                if (playerId != 0L && seen.Add(playerId))
                    into.Add((playerId, character));
            }
        }

        /// <summary>
        /// Tests whether the player is bound to this ship record. The local player is checked
        /// through OnShip; anyone else is checked through the character's SyncTransform connection.
        /// </summary>
        internal static bool OnDeck(long playerId, ZDO ship)
        {
            if (ship is null || playerId == 0L)
                return false;

            Player local = Find(playerId);
            if (local != null && local == Player.m_localPlayer)
            {
                Ship standing = OnShip(local);
                return standing is not null && standing.TryGetComponent(out ZNetView view) && view.GetZDO() == ship;
            }

            ZDO character =
                    local != null && local.TryGetComponent(out ZNetView owned) && owned.IsValid() ? owned.GetZDO() : CharacterOf(playerId);

            return character != null &&
                   character.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform) == ship.m_uid;
        }

        /// <summary>
        /// Looser than OnDeck: when the ship is not loaded here, being close to its stored position
        /// is also enough.
        /// </summary>
        internal static bool Aboard(long playerId, ZDO ship)
        {
            if (ship is null || playerId == 0L)
                return false;

            Ship onDeck = ShipOf(playerId);
            if (onDeck != null)
                return onDeck.TryGetComponent(out ZNetView view) && view.IsValid() &&
                       view.GetZDO().m_uid == ship.m_uid;

            // The ship is loaded here but ShipOf did not report it for this player, so the player
            // is not aboard; the distance test below is kept for ships that are not instantiated.
            if (ZNetScene.instance != null && ZNetScene.instance.FindInstance(ship.m_uid) != null)
                return false;

            Player local = Find(playerId);
            ZDO character =
                    local != null && local.TryGetComponent(out ZNetView owned) && owned.IsValid() ? owned.GetZDO() : CharacterOf(playerId);

            if (character is null)
                return false;

            // The ship is not loaded here: bound to it, or close to its hull, counts as aboard.
            return character.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform) == ship.m_uid ||
                   Utils.DistanceXZ(character.GetPosition(), ship.GetPosition()) <= AboardReach;
        }

        /// <summary>
        /// Checks in order standing on a deck, steering, then a seat whose attach point has a Ship
        /// parent; the first hit wins.
        /// </summary>
        internal static Ship OnShip(Player player)
        {
            if (player == null)
                return null;

            Ship standing = player.GetStandingOnShip();
            if (standing != null)
                return standing;

            Ship helming = player.GetControlledShip();
            if (helming != null)
                return helming;

            Transform point = player.IsAttachedToShip() ? player.GetAttachPoint() : null;
            return point != null ? point.GetComponentInParent<Ship>() : null;
        }

        /// <summary>
        /// Server-only scan of peers that returns the first character record carrying this player
        /// id; a client gets null.
        /// </summary>
        private static ZDO CharacterOf(long playerId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance is null)
                return null;
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                if (peer is null || peer.m_characterID.IsNone())
                    continue;
                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character != null && character.GetLong(ZDOVars.s_playerID, 0L) == playerId)
                    return character;
            }

            return null;
        }

        internal static void SayToLeader(VillagerState state, string text)
        {
            // An expedition answers to the colony that raised it, not to a party leader.
            if (state.IsValid && state.OnExpedition)
            {
                // The colony is looked up from the villager's record; when it cannot be resolved
                // the message is dropped.
                ZDO colony = Records.Zdo(ColonyMembership.GetColony(state.Record));
                if (colony != null)
                    ColonyCommands.TellMembers(new ColonyState(colony), text);
            }
            else
                SayTo(state.IsValid ? state.PartyOwner : 0L, text);
        }

        /// <summary>
        /// A player reachable as a server peer is told through ColonyCommands. Otherwise the text
        /// appears locally, centred on the HUD when asked and a HUD exists, or else through
        /// Core.Report. On a client PeerOf always gives 0, so the text is always shown locally.
        /// </summary>
        internal static void SayTo(long playerId, string text, bool centre = false)
        {
            long peer = PeerOf(playerId);
            if (peer != 0L)
                ColonyCommands.Tell(peer, text, centre);
            else if (centre && MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
            else
                Core.Report.Say(text);
        }

        /// <summary>
        /// Returns the network uid of the peer whose character carries this player id, or 0 when
        /// the id is 0, this is not a server, or no peer matches.
        /// </summary>
        internal static long PeerOf(long playerId)
        {
            if (playerId == 0L || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance is null)
                return 0L;

            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                if (peer is null || peer.m_characterID.IsNone())
                    continue;
                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character != null && character.GetLong(ZDOVars.s_playerID, 0L) == playerId)
                    return peer.m_uid;
            }

            return 0L;
        }

        /// <summary>
        /// When no checked spot is found, this falls back to a point 1.5 m behind the leader and
        /// 0.3 m up, without any ground or wall test.
        /// </summary>
        internal static Vector3 Beside(PartyAnchor leader)
        {
            if (TryBeside(leader, out Vector3 spot))
                return spot;
            return leader.Position - leader.Heading * 1.5f + Vector3.up * 0.3f;
        }

        /// <summary>
        /// A leader that gathers in a zone gets a safe spot inside its circle from Journey.
        /// Otherwise three spots are tried in order: 2 m behind, then 1.2 m to the right, then 1.2
        /// m to the left, and the first that passes TryStand wins.
        /// </summary>
        internal static bool TryBeside(PartyAnchor leader, out Vector3 spot)
        {
            if (leader.Facts.GathersInZone)
                return Journey.SafeSpotIn(leader.Circle, leader.Position, VillagerNav.Agent, Journey.Body.Standard, out spot);

            Vector3 behind  = -leader.Heading;
            // With a heading of (0, 0, 1) this gives (1, 0, 0), the leader's right.
            Vector3 alongside = Vector3.Cross(Vector3.up, leader.Heading).normalized;

            // When all three fail, spot keeps whatever the last TryStand left in it; Beside then
            // ignores it.
            return TryStand(leader, leader.Position + behind * 2f, out spot) ||
                   TryStand(leader, leader.Position + alongside * 1.2f, out spot) ||
                   TryStand(leader, leader.Position - alongside * 1.2f, out spot);
        }

        private static int StandMask => GroundMasks.Stand;

        // Tries ahead of, to either side of and behind the leader, starting where
        // turn says, and last the leader's own spot.
        internal static bool TryThroughDoor(PartyAnchor leader, int turn, out Vector3 spot)
        {
            // Here behind holds the heading itself, so case 0 is 1.5 m ahead and the last case is
            // 1.5 m behind.
            Vector3 behind = leader.Heading;
            Vector3 alongside = Vector3.Cross(Vector3.up, leader.Heading).normalized;

            for (int step = 0; step < 4; step++)
            {
                // The & 3 wraps the start round the four offsets. With turn 2 the order is left,
                // behind, ahead, right; with turn -1 it starts at case 3, because -1 & 3 is 3.
                Vector3 offset = ((step + turn) & 3) switch
                {
                    0 => behind * 1.5f,
                    1 => alongside * 1.2f,
                    2 => -alongside * 1.2f,
                    _ => -behind * 1.5f,
                };

                if (TryStand(leader, leader.Position + offset, out spot))
                    return true;
            }

            if (TryStand(leader, leader.Position, out spot))
                return true;

            // Nothing passed, so an unchecked point 0.3 m above the leader is returned along with
            // false.
            spot = leader.Position + Vector3.up * 0.3f;
            return false;
        }

        /// <summary>
        /// A ray cast down from 1.5 m above the leader's height, reaching 4 m, finds ground from
        /// 1.5 m above to 2.5 m below the leader. The hit must then lie within 2 m of the leader's
        /// height, be in view from the leader's eyes and leave room for a standard body.
        /// </summary>
        internal static bool TryStand(PartyAnchor leader, Vector3 at, out Vector3 spot)
        {
            spot = at;
            // Without a zone system no test is possible, and spot stays at the requested point.
            if (ZoneSystem.instance == null)
                return false;

            Vector3 above = new Vector3(at.x, leader.Position.y + 1.5f, at.z);
            if (!Physics.Raycast(above, Vector3.down, out RaycastHit hit, 4f, StandMask, QueryTriggerInteraction.Ignore))
                return false;

            // Ground much higher or lower than the leader's own footing does not count.
            if (Mathf.Abs(hit.point.y - leader.Position.y) > 2f)
                return false;

            // The returned spot is 0.3 m above the hit, and the sight line below ends 1 m above
            // the ground.
            spot = hit.point + Vector3.up * 0.3f;

            Vector3 eyes = leader.Position + Vector3.up;
            if (Physics.Linecast(eyes, spot + Vector3.up * 0.7f, WallMask, QueryTriggerInteraction.Ignore))
                return false;

            return Journey.BodyFits(hit.point, Journey.Body.Standard);
        }

        private static int WallMask => GroundMasks.WallIndoors;

        // ------------------------------------------------------------------
        // Asking them to follow, and sending them home
        // ------------------------------------------------------------------

        /// <summary>
        /// Ask a villager to follow, or to stop. True when the villager now follows
        /// <paramref name="who"/>; <paramref name="said"/> holds the message to show.
        /// </summary>
        internal static bool Toggle(ZDO zdo, long who, out string said)
        {
            // Every early return leaves an empty message unless a case below fills it.
            said = string.Empty;

            VillagerState state = new VillagerState(zdo);
            if (!state.IsValid || who == 0L)
                return false;

            // Asking again by the current leader toggles the follow off; it reports false because
            // the villager no longer follows.
            if (state.PartyOwner == who)
            {
                Leave(state);
                said = state.Name + " is no longer following you.";
                return false;
            }

            if (state.OnExpedition)
            {
                said = state.Name + " is out on an expedition.";
                return false;
            }

            // A villager led by someone else stays with them. Their name is shown when they can be
            // located, and "someone else" is shown otherwise.
            if (state.PartyOwner != 0L)
            {
                string whose = TryLocate(state.PartyOwner, out PartyAnchor other)
                    ? other.Name
                    : "someone else";
                said = state.Name + " is with " + whose + ".";
                return false;
            }

            Colony colony = Colony.FindFor(zdo);
            // Recruiting needs a colony that lets this player recruit; a villager with no colony
            // cannot be commanded.
            if (colony == null || !Access.AllowsRecruit(colony.State, who))
            {
                said = state.Name + " is not yours to command.";
                return false;
            }

            // The owner is set before the band briefing, so the briefing sees the villager as
            // already in the party.
            state.SetPartyOwner(who);

            // A villager that belongs to a band briefs that band on joining.
            string reference = PersistentZdoReference.Get(zdo);
            // Band membership is keyed by the villager's persistent reference within its colony's
            // roster.
            BandRecord band  = Bands.PartyOf(BandRoster.Of(colony), reference);
            if (band is not null)
                BandDeployment.Brief(band, reference, state);

            said = state.Name + " is following you.";
            return true;
        }

        /// <summary>
        /// Ask a villager to stop following. A client sends the request to the
        /// server; true when the request went out or the change was made.
        /// </summary>
        internal static bool SendHome(ZDO zdo)
        {
            if (zdo is null)
                return false;

            VillagerState state = new VillagerState(zdo);
            if (!state.IsValid || !state.InAParty || state.OnExpedition)
                return false;

            // A client that must ask only sends ToggleFollow, with the villager's uid as text,
            // when the local player is the one leading; true then means the request went out, not
            // that the villager left.
            if (ColonyCommands.MustAsk)
                return state.PartyOwner == (Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L) &&
                       ColonyCommands.Send(Command.ToggleFollow, zdo.m_uid.ToString());

            // The villager's record is only changed once Ownership.Edit succeeds.
            if (!Ownership.Edit(zdo))
                return false;

            Leave(state);
            return true;
        }

        /// <summary>
        /// A party owner of 0 means the villager follows no one.
        /// </summary>
        internal static void Leave(VillagerState state) => state.SetPartyOwner(0L);

        /// <summary>
        /// Horizontal distance, with -1 standing in for a missing player.
        /// </summary>
        internal static float DistanceTo(Player player, Vector3 from)
            => player == null ? -1f : Utils.DistanceXZ(player.transform.position, from);
    }

    /// <summary>
    /// Set, clear and test operations on the PartyRole flags. Label lists one letter per role in a
    /// fixed order, so Gleaner with SupplyRunner reads "G R", and an empty set reads "-".
    /// </summary>
    internal static class PartyRoles
    {
        internal static bool Has(PartyRole set, PartyRole role) => (set & role) != 0;
        internal static PartyRole With(PartyRole set, PartyRole role) => set | role;
        internal static PartyRole Without(PartyRole set, PartyRole role) => set & ~role;

        internal static string Label(PartyRole set)
        {
            if (set == PartyRole.None)
                return "-";

            System.Collections.Generic.List<string> shown = new System.Collections.Generic.List<string>(4);
            if (Has(set, PartyRole.Gleaner)) shown.Add("G");
            if (Has(set, PartyRole.PackMule)) shown.Add("M");
            if (Has(set, PartyRole.CampKeeper)) shown.Add("K");
            if (Has(set, PartyRole.SupplyRunner)) shown.Add("R");
            return string.Join(" ", shown);
        }
    }

    internal static class PartyWorkRules
    {
        /// <summary>
        /// Returns its argument, so being in a party is exactly what limits work to beside the
        /// leader.
        /// </summary>
        internal static bool OnlyBesideLeader(bool inParty) => inParty;
    }

    internal static class PartyWork
    {
        /// <summary>
        /// Both answers come from JobKindTable, so which jobs are allowed away from home is set by
        /// that table.
        /// </summary>
        internal static bool Allows(JobKind kind) => JobKindTable.Of(kind).AllowedAway;

        internal static string WhyNot(JobKind kind) => JobKindTable.WhyNotAway(kind);
    }
}

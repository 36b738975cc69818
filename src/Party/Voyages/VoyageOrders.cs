/*
 * Turns a player's boat, sea-lane, mooring and party orders into either a network request or an
 * immediate local action. Each public method checks ColonyCommands.MustAsk. When it is true, the
 * method packs a Command.Voyage line and returns a short status; otherwise it finds the local
 * player and calls the same handler a host would use. The packed line always holds the colony id
 * at index 0 (or "-" for party orders), the verb at 1, a boat id or "-" at 2, and the order's own
 * values from 3 on. Heard reads that list on the authoritative side in three stages: first lane
 * edits through LaneHeard, then orders that need no boat ownership, and last orders checked
 * against the colony's own boats. Numbers are written and parsed with the invariant culture, so a
 * line reads the same on every machine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Net;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Party.Voyages
{
    /// <summary>The player's half of a boat's orders - what they say, and how a host hears it.</summary>
    /// <remarks>Where a client must ask, an order is sent as a packed line addressed by the Kolony's Zdo;
    /// otherwise it is applied here. <c>-</c> in place of a colony marks an order that needs none.</remarks>
    internal static class VoyageOrders
    {
        /// <summary>
        /// The status returned in said whenever ColonyCommands.Send reports false, shared by every
        /// sending branch below.
        /// </summary>
        private const string NoServer = "Could not reach the server.";
        /// <summary>
        /// Each verb is the text at index 1 of a packed line, and Heard and LaneHeard compare it
        /// exactly, so changing a value changes what sender and receiver must agree on.
        /// </summary>
        private const string SailToVerb = "sailto";
        private const string HomeVerb = "home";
        private const string WarUpVerb = "war-up";
        private const string WarDownVerb = "war-down";
        private const string StopVerb = "stop";
        private const string SteerVerb = "helm";
        private const string MoorVerb = "moor";
        private const string RenameVerb = "mooring-rename";
        private const string RemoveVerb = "mooring-remove";
        private const string WheelVerb = "wheel";
        private const string HaltVerb = "halt";
        private const string BringVerb = "bring";
        private const string BoardVerb = "party-board";
        private const string AshoreVerb = "party-ashore";

        // The sea lanes' verbs.
        private const string LaneMarkVerb = "lane-mark";
        private const string LaneEndVerb = "lane-end";
        private const string LaneUndoVerb = "lane-undo";
        private const string LaneRemoveVerb = "lane-remove";
        private const string LaneRenameVerb = "lane-rename";
        private const string MoorAtVerb = "moor-at";
        private const string LaneMoveVerb = "lane-move";
        private const string LaneDeleteMarkVerb = "lane-delmark";
        private const string LaneInsertVerb = "lane-insert";
        private const string LaneExtendVerb = "lane-extend";
        private const string MooringMoveVerb = "mooring-move";
        private const string MooringHomeVerb = "mooring-home";

        /// <summary>Sends a lane mark at a place.</summary>
        internal static bool Mark(Settlement colony, Vector3 at, out string said)
        {
            // Only x and z travel. The height is dropped here and replaced by WorldChart.Water
            // when LaneHeard rebuilds the point.
            return Lane(colony, LaneMarkVerb, out said, F(at.x), F(at.z));
        }

        /// <summary>Sends end of the lane being marked.</summary>
        internal static bool EndLane(Settlement colony, out string said)
        {
            // Carries no values past the header; LaneHeard passes the player id, not a lane id, to
            // Lanes.End.
            return Lane(colony, LaneEndVerb, out said);
        }

        /// <summary>Sends undo of the last mark.</summary>
        internal static bool Unmark(Settlement colony, out string said)
        {
            // Like EndLane, this carries no lane id, and the undo is keyed by the sending player.
            return Lane(colony, LaneUndoVerb, out said);
        }

        /// <summary>Sends delete lane, by its own id rather than position in the lane list.</summary>
        internal static bool RemoveLane(Settlement colony, string id, out string said)
        {
            // The lane id lands at index 3; LaneHeard refuses the line if it has fewer than 4
            // entries.
            return Lane(colony, LaneRemoveVerb, out said, id);
        }

        /// <summary>Sends rename lane, by its own id.</summary>
        internal static bool RenameLane(Settlement colony, string id, string name, out string said)
        {
            // The name sits at index 4 and may be an empty string, which still counts as present.
            return Lane(colony, LaneRenameVerb, out said, id, name);
        }

        /// <summary>Sends a new mooring at a given place and heading.</summary>
        internal static bool MoorAt(Settlement colony, Vector3 at, float heading, out string said)
        {
            // Heading goes through F like the coordinates, so it reaches the handler rounded to
            // one decimal place.
            return Lane(colony, MoorAtVerb, out said, F(at.x), F(at.z), F(heading));
        }

        /// <summary>Sends move one mark of one lane to a place, within that lane's own list.</summary>
        internal static bool MoveMark(Settlement colony, string id, int index, Vector3 at, out string said)
        {
            // Index 3 holds the lane id, 4 the mark index, and 5 and 6 hold x and z. LaneHeard
            // needs all seven entries.
            return Lane(colony, LaneMoveVerb, out said, id, I(index), F(at.x), F(at.z));
        }

        /// <summary>Sends delete one mark of one lane, within that lane's own list.</summary>
        internal static bool DeleteMark(Settlement colony, string id, int index, out string said)
        {
            // Needs five entries on receipt: the header, the lane id and the index.
            return Lane(colony, LaneDeleteMarkVerb, out said, id, I(index));
        }

        /// <summary>Sends insert a mark into one lane, into that lane's own list.</summary>
        internal static bool InsertMark(Settlement colony, string id, int after, Vector3 at, out string said)
        {
            return Lane(colony, LaneInsertVerb, out said, id, I(after), F(at.x), F(at.z));
        }

        /// <summary>Sends append to either end of one lane's own chain.</summary>
        internal static bool ExtendLane(Settlement colony, string id, bool fromStart, out string said)
        {
            // On receipt, only the exact text "start" means the start; anything else extends the
            // end.
            return Lane(colony, LaneExtendVerb, out said, id, fromStart ? "start" : "end");
        }

        /// <summary>Sends move one mooring, by its own id.</summary>
        internal static bool MoveMooring(Settlement colony, string id, Vector3 at, float heading, out string said)
        {
            // Reaches Moorings.Move with the mooring id at index 3, then x, z and heading at 4 to
            // 6.
            return Lane(colony, MooringMoveVerb, out said, id, F(at.x), F(at.z), F(heading));
        }

        /// <summary>Sends set a boat's default return destination.</summary>
        internal static bool SetHome(Settlement colony, ZDOID boat, string mooringId, out string said)
        {
            // The boat travels as its ZDOID string and a null mooring id becomes empty. The
            // receiver checks that the boat is one of this colony's before calling
            // Moorings.SetHome.
            return Lane(colony, MooringHomeVerb, out said, boat.ToString(), mooringId ?? string.Empty);
        }

        /// <summary>
        /// Invariant culture keeps the digits free of locale grouping, so TryInt on the host parses
        /// them back.
        /// </summary>
        private static string I(int value) => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// "0.#" keeps at most one decimal, so 12.36 is sent as "12.4" and 12.0 as "12". Finer
        /// precision never reaches the receiver.
        /// </summary>
        private static string F(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>Sends or applies one lane edit, split the same way <see cref="Steer"/> is.</summary>
        private static bool Lane(Settlement colony, string verb, out string said, params string[] rest)
        {
            // Lane edits name no boat, so "-" fills the boat slot. That keeps the order's own
            // values starting at index 3, as LaneHeard expects.
            var args = new List<string> { colony.Id.ToString(), verb, "-" };
            args.AddRange(rest);

            // When a request must go out, the result is only whether Send succeeded; the actual
            // outcome arrives later from the host.
            if (ColonyCommands.MustAsk)
            {
                var sent = ColonyCommands.Send(Command.Voyage, args.ToArray());
                said = sent ? "Marking..." : NoServer;
                return sent;
            }

            // A missing local player is read as id 0, which the check below treats as no one to
            // act for.
            var player = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            if (!colony.IsValid || player == 0L)
            {
                said = "No Kolony here to mark for.";
                return false;
            }
            // The local path hands LaneHeard the very list a remote sender would have packed, so
            // both paths parse the same strings.
            return LaneHeard(colony, args, player, out said);
        }

        /// <summary>Acts on a lane edit, on the authoritative client; false if it is not one it can act on.</summary>
        private static bool LaneHeard(Settlement colony, List<string> args, long player, out string said)
        {
            // This default stays in said when a recognised verb's numbers fail to parse, because
            // those cases return true without calling a handler.
            said = "That order could not be read.";
            // Returning true ends Heard's work for this line; returning false, for an unknown verb
            // or a too-short list, lets Heard try its own verbs.
            switch (args[1])
            {
                case LaneMarkVerb:
                    // A missing or unreadable coordinate still returns true: the verb was
                    // recognised, and said keeps the default message.
                    if (!TryFloat(3, out var mx) || !TryFloat(4, out var mz)) return true;
                    Lanes.Mark(colony.State, player, new Vector3(mx, WorldChart.Water, mz), out said);
                    return true;
                case LaneEndVerb:
                    Lanes.End(colony.State, player, out said);
                    return true;
                case LaneUndoVerb:
                    Lanes.Unmark(colony.State, player, out said);
                    return true;
                case LaneRemoveVerb:
                    // break leaves the switch and reaches return false, so Heard goes on to its
                    // later checks with this line.
                    if (args.Count < 4) break;
                    Lanes.Remove(colony.State, args[3], out said);
                    return true;
                case LaneRenameVerb:
                    if (args.Count < 5) break; /* the name is legitimately empty */
                    Lanes.Rename(colony.State, args[3], args[4], out said);
                    return true;
                case MoorAtVerb:
                    if (!TryFloat(3, out var tx) || !TryFloat(4, out var tz) || !TryFloat(5, out var bearing)) return true;
                    // Unlike the other lane handlers, Moorings.Place is given the whole Settlement
                    // rather than colony.State.
                    Moorings.Place(colony, new Vector3(tx, WorldChart.Water, tz), bearing, out said);
                    return true;
                case LaneMoveVerb:
                    // Seven entries means the three header slots plus the lane id, mark index, x
                    // and z.
                    if (args.Count < 7) break;
                    if (!TryInt(4, out var moveIndex) || !TryFloat(5, out var mox) || !TryFloat(6, out var moz)) return true;
                    Lanes.MoveMark(colony.State, args[3], moveIndex, mox, moz, out said);
                    return true;
                case LaneDeleteMarkVerb:
                    if (args.Count < 5) break;
                    if (!TryInt(4, out var deleteIndex)) return true;
                    Lanes.DeleteMark(colony.State, args[3], deleteIndex, out said);
                    return true;
                case LaneInsertVerb:
                    if (args.Count < 7) break;
                    if (!TryInt(4, out var insertAfter) || !TryFloat(5, out var inx) || !TryFloat(6, out var inz)) return true;
                    Lanes.InsertMark(colony.State, args[3], insertAfter, inx, inz, out said);
                    return true;
                case LaneExtendVerb:
                    if (args.Count < 5) break;
                    // Compares the fifth entry exactly; "end" or any other text extends from the
                    // end.
                    Lanes.Extend(colony.State, player, args[3], args[4] == "start", out said);
                    return true;
                case MooringMoveVerb:
                    if (args.Count < 7) break;
                    // The mooring id is at index 3, so the floats start at index 4 here, one slot
                    // later than in MoorAt.
                    if (!TryFloat(4, out var mox2) || !TryFloat(5, out var moz2) || !TryFloat(6, out var mobearing)) return true;
                    Moorings.Move(colony.State, args[3], mox2, moz2, mobearing, out said);
                    return true;
                case MooringHomeVerb:
                    if (args.Count < 5) break;
                    // One of the Kolony's own boats, or not at all - the same ownership
                    // check every other order that carries a boat Zdo already does.
                    ZDOID homeBoat;
                    // If the id cannot be read, owned is left null, and the check below refuses
                    // the order.
                    var owned = KolonyPick.TryId(args[3], out homeBoat) ? Records.Zdo(homeBoat) : null;
                    var isOurs = false;
                    // Scans every boat of the colony and ORs the matches, so one matching id is
                    // enough to set isOurs.
                    foreach (var boat in SettlementIndex.Boats(colony)) isOurs |= boat.Id == homeBoat;
                    if (owned == null || !isOurs)
                    {
                        said = "That is not one of this Kolony's boats.";
                        return true;
                    }

                    // The ZDO itself, not the id, is passed to Moorings.SetHome, together with the
                    // mooring id from index 4.
                    Moorings.SetHome(colony.State, owned, args[4], out said);
                    return true;
            }
            // Reached for any verb that is not a lane edit, or a lane edit whose list is too
            // short.
            return false;

            // An index past the end becomes an empty string, which fails to parse, so a short list
            // reads as bad input instead of throwing.
            bool TryFloat(int i, out float value)
            {
                string text = args.Count > i ? args[i] : string.Empty;
                return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            }

            // Same guard as TryFloat, for the mark indices.
            bool TryInt(int i, out int value)
            {
                string text = args.Count > i ? args[i] : string.Empty;
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            }
        }

        /// <summary>Asks that a boat be steered towards a mark.</summary>
        internal static bool Steer(Settlement colony, ZDOID ship, Vector3 target, string mooringId, ZDOID helmsman, out string said)
        {
            // Packs boat, x, z, mooring id and helmsman at indexes 2 to 6. A null mooring or a
            // None helmsman becomes an empty string, and Heard needs all seven entries.
            if (ColonyCommands.MustAsk)
            {
                var sent = ColonyCommands.Send(Command.Voyage, colony.Id.ToString(), SteerVerb,
                    ship.ToString(), target.x.ToString("0.#", CultureInfo.InvariantCulture),
                    target.z.ToString("0.#", CultureInfo.InvariantCulture), mooringId ?? string.Empty,
                    helmsman.IsNone() ? string.Empty : helmsman.ToString());
                said = sent ? "Asking for a helmsman..." : NoServer;
                return sent;
            }
            // The local path needs the colony's Live settlement; SteerHeard is handed that, not
            // the Settlement passed in.
            var live = colony.Live;
            var player = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            if (live == null || player == 0L)
            {
                said = "No Kolony here to ask.";
                return false;
            }
            return SteerHeard(live, ship, target, mooringId, helmsman, player, out said);
        }

        /// <summary>Takes the helm of one of the player's boats.</summary>
        internal static bool Wheel(ZDOID kolony, ZDOID ship, out string said)
        {
            // Wheel is addressed by a bare ZDOID rather than a Settlement, and NeedsNoKolony lists
            // its verb among the orders needing no colony.
            if (ColonyCommands.MustAsk)
            {
                var sent = ColonyCommands.Send(Command.Voyage, kolony.ToString(), WheelVerb, ship.ToString());
                said = sent ? "Taking the wheel..." : NoServer;
                return sent;
            }

            // Locally, the boat must be present in Records and a player must exist before
            // VoyageDriver.TakeWheel is asked.
            var zdo = Records.Zdo(ship);
            var player = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            if (zdo == null || player == 0L)
            {
                said = "That boat is not here.";
                return false;
            }
            return VoyageDriver.TakeWheel(zdo, player, out said);
        }

        /// <summary>Calls a halt, or hands back the helm.</summary>
        internal static bool Halt(ZDOID kolony, ZDOID ship, out string said)
        {
            if (ColonyCommands.MustAsk)
            {
                // Packed like Wheel, with only the colony slot, the verb and the boat.
                var sent = ColonyCommands.Send(Command.Voyage, kolony.ToString(), HaltVerb, ship.ToString());
                said = sent ? "Calling a halt..." : NoServer;
                return sent;
            }

            var zdo = Records.Zdo(ship);
            var player = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            if (zdo == null || player == 0L)
            {
                said = "That boat is not here.";
                return false;
            }
            return VoyageDriver.Halt(zdo, player, out said);
        }

        /// <summary>Asks a boat to put in here and await orders.</summary>
        internal static bool MoorHere(Settlement colony, ZDOID boat, out string said)
            => Simple(colony, boat, MoorVerb, out said);

        /// <summary>Asks that a mooring be renamed.</summary>
        internal static bool RenameMooring(Settlement colony, string id, string name, out string said)
            => MooringEdit(colony, RenameVerb, id, name, out said);

        /// <summary>Asks that a mooring be removed.</summary>
        internal static bool RemoveMooring(Settlement colony, string id, out string said)
            => MooringEdit(colony, RemoveVerb, id, string.Empty, out said);

        /// <summary>
        /// The boat slot is filled with ZDOID.None's string and the name is sent at index 4. Remove
        /// sends an empty name, and Heard needs 4 entries for a remove and 5 for a rename.
        /// </summary>
        private static bool MooringEdit(Settlement colony, string verb, string id, string name, out string said)
        {
            if (ColonyCommands.MustAsk)
            {
                var boat = ZDOID.None;
                var sent = ColonyCommands.Send(Command.Voyage,
                    colony.Id.ToString(), verb, boat.ToString(), id, name ?? string.Empty);
                said = sent ? "Asking..." : NoServer;
                return sent;
            }
            // Locally, any verb other than the rename verb is treated as a remove.
            return verb == RenameVerb ? Moorings.Rename(colony.State, id, name, out said) : Moorings.Remove(colony.State, id, out said);
        }

        /// <summary>Asks that a boat be steered towards a player's mark.</summary>
        /// <param name="helmsman">The villager to take the wheel, or <see cref="ZDOID.None"/> to pick
        /// one of the player's party.</param>
        private static bool SteerHeard(Settlement colony, ZDOID shipId, Vector3 target, string mooringId, ZDOID helmsman, long player, out string said)
        {
            // Each refusal from here on goes through Refused, so it is logged under the ship's id
            // before false is returned.
            var ship = Records.Zdo(shipId);
            if (ship == null)
            {
                said = "That boat is not here.";
                return Refused(shipId, said);
            }

            // Only someone aboard the boat or standing beside it may hand over her helm.
            if (!PartyMembership.Aboard(player, ship))
            {
                PartyAnchor near;
                // A player neither aboard nor locatable, or 15 metres or more away across the
                // ground plane (height ignored), is refused; exactly 15 already counts as too far.
                if (!PartyMembership.TryLocate(player, out near) || Utils.DistanceXZ(near.Position, ship.GetPosition()) >= 15f)
                {
                    Log.Info($"[sail-diag] {shipId.ID} steer refused: player {player} not aboard nor beside");
                    said = "Stand on the boat to hand over her helm.";
                    return false;
                }
            }

            // With no helmsman named, one is chosen from the player's loaded followers; otherwise
            // the named villager is checked instead.
            if (helmsman.IsNone())
            {
                // candidates and pool are filled in the same order, so the index ChooseHelmsman
                // returns also picks the ZDOID out of pool.
                var candidates = new List<(string id, bool rested, bool aboard, float distance)>();
                var pool = new List<ZDOID>();
                // Collects every band's helmsman, read from the colony's state, so each candidate
                // can be flagged as already holding that post.
                var rested = new HashSet<string>();
                foreach (var band in colony.State.GetBands())
                {
                    if (!string.IsNullOrEmpty(band.Helmsman)) rested.Add(band.Helmsman);
                }

                // Any loaded villager following this player may steer, whichever colony he is from.
                foreach (var villager in Villager.Instances)
                {
                    if (villager == null) continue;
                    var state = villager.State;
                    // Only valid villagers whose PartyOwner is this player are considered,
                    // whatever colony holds them.
                    if (!state.IsValid || state.PartyOwner != player) continue; // One of his followers.

                    pool.Add(villager.Id);
                    // Villagers on this ship with ShipChair -2 get a distance of -1 below in place
                    // of a measured one. The third field is set for anyone on this ship, whatever
                    // their chair.
                    var aboard = state.AboardShip == shipId && state.ShipChair == -2;
                    var reference = Records.Zdo(villager.Id);
                    // The rested flag looks up the villager's persistent reference; a null
                    // reference becomes an empty string before the lookup.
                    candidates.Add((villager.Id.ToString(),
                        rested.Contains(PersistentZdoReference.Get(reference) ?? string.Empty),
                        state.AboardShip == shipId,
                        aboard ? -1f : Utils.DistanceXZ(villager.transform.position, ship.GetPosition())));
                }

                // A negative result means no candidate was chosen. The refusal logs how many
                // followers were loaded.
                var picked = HelmRules.ChooseHelmsman(candidates);
                if (picked < 0)
                {
                    said = "You have nobody with you to steer - choose someone.";
                    return Refused(shipId, $"{said} ({candidates.Count} of player {player}'s party loaded here)");
                }
                // Maps the chosen candidate back to its villager id through the parallel pool
                // list.
                helmsman = pool[picked];
            }
            else
            {
                var zdo = Records.Zdo(helmsman);
                // A named helmsman must be found in Records and held by this colony; a follower
                // from another colony is accepted only on the automatic path above.
                if (zdo == null || !Kolony.Holds(colony.Id, zdo))
                {
                    said = "That villager is not one of yours.";
                    return Refused(shipId, said);
                }

                // Handed the wheel explicitly: join them to the party if they are not already.
                var state = new VillagerState(zdo);
                // Toggle is only called when the villager is not already in this player's party.
                // If it fails, its own message becomes the refusal.
                if (state.PartyOwner != player && !PartyMembership.Toggle(zdo, player, out said)) return Refused(shipId, said);
            }

            // Any failure from SteerFor is logged through Refused with the driver's own message.
            return VoyageDriver.SteerFor(colony, ship, target, mooringId, helmsman, player, out said) || Refused(shipId, said);
        }

        /// <summary>Logs a refusal reason and reports it unsent.</summary>
        private static bool Refused(ZDOID ship, string why)
        {
            // Always returns false, so callers can both log and return in a single expression.
            Log.Info($"[sail-diag] {ship.ID} steer refused: {why}");
            return false;
        }

        /// <summary>Asks that a boat cast off for a mark.</summary>
        internal static bool SailTo(Settlement colony, ZDOID boat, Vector3 target, List<ZDOID> crew, out string said)
        {
            // The crew is joined with ';' into one value at index 5. Heard needs six entries and
            // splits that value again.
            if (ColonyCommands.MustAsk)
            {
                var chosen = new List<string>();
                foreach (var who in crew) chosen.Add(who.ToString());
                var sent = ColonyCommands.Send(Command.Voyage, colony.Id.ToString(), SailToVerb,
                    boat.ToString(), target.x.ToString("0.#", CultureInfo.InvariantCulture),
                    target.z.ToString("0.#", CultureInfo.InvariantCulture), string.Join(";", chosen.ToArray()));
                said = sent ? "Asking for the boat to sail..." : NoServer;
                return sent;
            }
            // The local path needs both the Live settlement and the boat's ZDO; if either is
            // missing, nothing is sent on.
            var live = colony.Live;
            var ship = Records.Zdo(boat);
            if (live == null || ship == null)
            {
                said = "That boat is not loaded here just now.";
                return false;
            }
            return VoyageDriver.SailTo(live, ship, target, crew, out said);
        }

        /// <summary>Asks that a boat sail back to the colony's base and step the crew off.</summary>
        internal static bool SailHome(Settlement colony, ZDOID boat, out string said)
            => Simple(colony, boat, HomeVerb, out said);

        /// <summary>Asks that a boat raise or lower its war banner.</summary>
        internal static bool Banner(Settlement colony, ZDOID boat, bool up, out string said)
            => Simple(colony, boat, up ? WarUpVerb : WarDownVerb, out said);

        /// <summary>
        /// Shared by moor, home and banner orders. On the local path, any verb that is not moor,
        /// war-up, war-down or home stops the boat.
        /// </summary>
        private static bool Simple(Settlement colony, ZDOID boat, string verb, out string said)
        {
            if (ColonyCommands.MustAsk)
            {
                var sent = ColonyCommands.Send(Command.Voyage, colony.Id.ToString(), verb, boat.ToString());
                said = sent ? "Asking..." : NoServer;
                return sent;
            }
            var zdo = Records.Zdo(boat);
            if (zdo == null)
            {
                said = "That boat is not loaded here just now.";
                return false;
            }
            // Mooring needs the Live settlement; the other verbs only need the boat's ZDO.
            if (verb == MoorVerb)
            {
                var live = colony.Live;
                if (live == null)
                {
                    said = "Nothing is built at that base on this machine just now.";
                    return false;
                }
                return Moorings.MoorHere(live, zdo, out said);
            }
            // SeaWar.Raise is given the boat's id rather than its ZDO, with up decided by which
            // war verb was sent.
            if (verb == WarUpVerb || verb == WarDownVerb) return SeaWar.Raise(boat, verb == WarUpVerb, out said);
            return verb == HomeVerb ? VoyageDriver.SailHome(zdo, out said) : VoyageDriver.Stop(zdo, out said);
        }

        /// <summary>True for the orders that concern no colony at all - take the wheel, call a halt,
        /// bring the party aboard, send it ashore.</summary>
        internal static bool NeedsNoKolony(List<string> args)
        {
            // Requires at least three entries because these orders still carry a boat, or "-", at
            // index 2.
            return args != null && args.Count >= 3 &&
                   (args[1] == WheelVerb || args[1] == HaltVerb || args[1] == BoardVerb || args[1] == AshoreVerb);
        }

        /// <summary>Sends this player's whole party to board the boat he is aboard.</summary>
        internal static bool PartyBoard(ZDOID ship, out string said)
            => PartyOrder(BoardVerb, ship, out said);

        /// <summary>Sends this player's whole party ashore - see <see cref="VoyageDriver.SendPartyAshore"/>.</summary>
        internal static bool PartyAshore(out string said)
            => PartyOrder(AshoreVerb, ZDOID.None, out said);

        private static bool PartyOrder(string verb, ZDOID ship, out string said)
        {
            if (ColonyCommands.MustAsk)
            {
                // "-" stands in the colony slot, since party orders concern no colony.
                var sent = ColonyCommands.Send(Command.Voyage, "-", verb, ship.ToString());
                said = sent ? (verb == BoardVerb ? "Calling your party aboard..." : "Sending your party ashore...") : NoServer;
                return sent;
            }

            // The player id may be 0 here; PartyHeard and the driver receive it unchecked.
            var player = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            return PartyHeard(verb, ship, player, out said);
        }

        private static bool PartyHeard(string verb, ZDOID ship, long player, out string said)
        {
            // Going ashore needs no boat, so the ship argument is ignored for that verb.
            if (verb == AshoreVerb) return VoyageDriver.SendPartyAshore(player, out said);
            var boat = Records.Zdo(ship);
            // Boarding needs the boat found and the player aboard it, by PartyMembership's
            // reckoning on this machine.
            if (boat == null || !PartyMembership.Aboard(player, boat))
            {
                said = "Stand on a boat to bring your party aboard.";
                return false;
            }
            return VoyageDriver.BringParty(boat, player, out said);
        }

        /// <summary>Acts on an order, on the authoritative client.</summary>
        internal static void Heard(Settlement colony, List<string> args, long player, out string said)
        {
            // The default message remains whenever a line is dropped without a handler setting
            // said.
            said = "That order could not be read.";
            // Fewer than three entries cannot hold colony, verb and boat slot. The check also
            // keeps the GetRange below from failing.
            if (args.Count < 3) return;

            // Logs verb, boat slot and every entry from index 3 onwards, joined with spaces.
            Log.Info($"[sail-diag] heard '{args[1]}' for ship {args[2]} from player {player}: {string.Join(" ", args.GetRange(3, args.Count - 3).ToArray())}");

            // Lane edits are tried first; if LaneHeard claims the line, nothing below runs.
            if (LaneHeard(colony, args, player, out said)) return;

            // These verbs skip the ownership check, because their boat need not belong to the
            // colony.
            switch (args[1])
            {
                case RenameVerb:
                    if (args.Count < 5) break;
                    Moorings.Rename(colony.State, args[3], args[4], out said);
                    return;
                case RemoveVerb:
                    if (args.Count < 4) break;
                    Moorings.Remove(colony.State, args[3], out said);
                    return;
                case BoardVerb:
                case AshoreVerb:
                    // The host's machine is always the authority on which boat a player is aboard - see PartyHeard.
                    var partyBoat = ZDOID.None;
                    // Boarding drops the line if the boat id cannot be read; going ashore keeps
                    // ZDOID.None.
                    if (args[1] == BoardVerb && !KolonyPick.TryId(args[2], out partyBoat)) return;
                    PartyHeard(args[1], partyBoat, player, out said);
                    return;
                case HaltVerb:
                    // Not colony-specific: the player's own boat is not one of the Kolony's, so the ownership check below is skipped.
                    ZDOID haltedShip;
                    // Halt and wheel only need the boat to exist in Records; no colony ownership
                    // is checked.
                    var haltedZdo = KolonyPick.TryId(args[2], out haltedShip) ? Records.Zdo(haltedShip) : null;
                    if (haltedZdo == null) return;
                    VoyageDriver.Halt(haltedZdo, player, out said);
                    return;
                case WheelVerb:
                    ZDOID wheelShip;
                    var wheelZdo = KolonyPick.TryId(args[2], out wheelShip) ? Records.Zdo(wheelShip) : null;
                    if (wheelZdo == null) return;
                    VoyageDriver.TakeWheel(wheelZdo, player, out said);
                    return;
                case SteerVerb:
                    // Steering needs seven entries and readable boat, x and z. Otherwise the line
                    // is dropped with the default message.
                    if (args.Count < 7 ||
                        !KolonyPick.TryId(args[2], out var steered) ||
                        !float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var heardX) ||
                        !float.TryParse(args[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var heardZ)) return;
                    var chosen = ZDOID.None;
                    // An empty helmsman slot leaves chosen as ZDOID.None, which makes SteerHeard
                    // pick a helmsman itself.
                    if (args[6].Length > 0) KolonyPick.TryId(args[6], out chosen);
                    // Index 5 is the mooring id exactly as sent, possibly empty.
                    SteerHeard(colony, steered, new Vector3(heardX, WorldChart.Water, heardZ), args[5], chosen, player, out said);
                    return;
            }

            // Everything below acts on one of the Kolony's own boats - checked first.
            ZDOID shipId;
            // From here, index 2 must be a readable boat id.
            if (!KolonyPick.TryId(args[2], out shipId)) return;
            var owned = false;
            // Scans all the colony's boats and ORs the matches, as in the mooring-home case of
            // LaneHeard.
            foreach (var boat in SettlementIndex.Boats(colony)) owned |= boat.Id == shipId;
            var ship = Records.Zdo(shipId);
            if (!owned || ship == null)
            {
                said = "That is not one of this Kolony's boats.";
                return;
            }

            // A verb matching nothing here leaves the default message and does nothing.
            switch (args[1])
            {
                case SailToVerb:
                    float tx, tz;
                    // Needs six entries: header, x, z and the crew list.
                    if (args.Count < 6 || !float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out tx) ||
                        !float.TryParse(args[4], NumberStyles.Float, CultureInfo.InvariantCulture, out tz)) return;
                    var chosen = new List<ZDOID>();
                    // Only parts that parse as ids and that the colony holds are kept, so anyone
                    // named from elsewhere is dropped from the crew.
                    foreach (var part in args[5].Split(';'))
                    {
                        ZDOID who;
                        if (KolonyPick.TryId(part, out who) && Kolony.Holds(colony.Id, Records.Zdo(who))) chosen.Add(who);
                    }
                    VoyageDriver.SailTo(colony, ship, new Vector3(tx, WorldChart.Water, tz), chosen, out said);
                    return;
                case HomeVerb:
                    VoyageDriver.SailHome(ship, out said);
                    return;
                case StopVerb:
                    VoyageDriver.Stop(ship, out said);
                    return;
                case MoorVerb:
                    Moorings.MoorHere(colony, ship, out said);
                    return;
                case BringVerb:
                    // The party brought aboard is the sending player's, on a boat this colony
                    // owns.
                    VoyageDriver.BringParty(ship, player, out said);
                    return;
                case WarUpVerb:
                case WarDownVerb:
                    // Passes the id rather than the ZDO, with up taken from the verb, matching the
                    // local path in Simple.
                    SeaWar.Raise(shipId, args[1] == WarUpVerb, out said);
                    return;
            }
        }
    }
}

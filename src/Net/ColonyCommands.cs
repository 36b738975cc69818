using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Jobs;
using Jalnolor.Party;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Life;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jalnolor.Net
{
    /// <summary>
    /// Client to server commands, the other half of <see cref="ColonyBroadcast"/>.
    ///
    /// A client's edit travels here. The server checks that the sender may command the Kolony,
    /// applies the change through the same Ownership.Edit seam every other writer uses, and
    /// tells the player what came of it, either as a message or as an answer to the request.
    /// </summary>
    internal static class ColonyCommands
    {
        private const string RpcName = "jalnolor.command.v1";

        /// <summary>
        /// Receive accepts formats 1 through this value, so raising it makes servers on an older
        /// build drop the new requests.
        /// </summary>
        internal const int Format = 1;
        private static CustomRPC? _rpc;

        // device deaths sent to the server whose body has not gone yet (one per body).
        private static readonly HashSet<ZDOID> DeathsPending = new HashSet<ZDOID>();

        private const float DeathConfirmSeconds = 10f;

        // Only a hit the witness could plausibly see or hear: the server's character must be
        // within this of the attacker, or a client could raise any colony's alarm from
        // anywhere in the world.
        private const float AlarmWitnessMeters = 200f;

        internal static void Register()
        {
            // The same handler serves both directions; Receive works out which from whether this
            // peer is the server.
            _rpc = NetworkManager.Instance.AddRPC(RpcName, Receive, Receive);
            new Terminal.ConsoleCommand("jalnolor_claim",
                "makes you a member of the Kolony you stand at or look at (admins only; the server decides)",
                args => ClaimHere(args.Context));
        }

        /// <summary>The console's claim: the hearth looked at, or whose reach the player stands in, goes to the server.</summary>
        private static void ClaimHere(Terminal console)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            var target = PlayerLook.Target(player);
            var kolony = target != null ? target.GetComponent<Colony>() : null;
            if (kolony == null && target != null) kolony = Colony.FindFor(Records.ZdoOf(target));
            // The hearth the player stands at is used only when nothing was looked at.
            foreach (var colony in Colony.Live())
                if (kolony == null && colony.AtHearth(player.transform.position)) kolony = colony;
            if (kolony == null) console.AddString("No Kolony here - stand at its hearth or look at it.");
            else Send(Command.ClaimKolony, kolony.Id.ToString());
        }

        /// <summary>Asking only applies on a game that does not decide anything itself.</summary>
        internal static bool MustAsk => ColonyMirror.InUse;

        /// <summary>True when a command can leave right now.</summary>
        internal static bool CanSend => _rpc != null && ZRoutedRpc.instance != null;

        /// <summary>Ask the authoritative side to apply a change. Returns false when this
        /// peer cannot send, so the caller can fall back to editing locally.</summary>
        internal static bool Send(Command what, params string[] args)
        {
            // Command.None is never sent. A false return lets the caller apply the edit locally
            // instead.
            if (_rpc == null || ZRoutedRpc.instance == null || what == Command.None) return false;

            var package = new ZPackage();
            package.Write(Format);
            package.Write((int)what);
            package.Write(args != null ? args.Length : 0);
            if (args != null)
            {
                foreach (var a in args) package.Write(a ?? string.Empty);
            }

            _rpc.SendPackage(ZRoutedRpc.instance.GetServerPeerID(), package);
            if (what == Command.Voyage)
                Log.Info("[sail-diag] voyage order sent: " + string.Join(" ", args ?? new string[0]));
            return true;
        }

        /// <summary>
        /// The server tells one client something specific about its own request - which
        /// Kolonies came back, or that a Kolony's name has changed. Same wire as a request,
        /// opposite direction; the handler knows which from where it arrived.
        /// </summary>
        internal static void Answer(long peer, params string[] args)
        {
            // A peer of 0 names nobody, so nothing is sent.
            if (_rpc == null || peer == 0) return;

            var package = new ZPackage();
            package.Write(Format);
            package.Write(17); // the reply verb
            package.Write(args != null ? args.Length : 0);
            if (args != null)
            {
                foreach (var a in args) package.Write(a ?? string.Empty);
            }

            _rpc.SendPackage(peer, package);
        }

        // ----- receive -------------------------------------------------------------------

        private static IEnumerator Receive(long sender, ZPackage package)
        {
            // Nothing can be read, or there is no network to answer on.
            if (package == null || ZNet.instance == null) yield break;

            // Both RPCs deliver here: the command on the server, a reply to whoever asked
            // on the client. A reply must never be treated as a fresh request.
            if (!ZNet.instance.IsServer())
            {
                // On a client, only the server peer's packages are read as replies; anything else
                // arriving here is dropped.
                if (ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID())
                    ReceiveReply(package);
                yield break;
            }

            var args = new List<string>();
            Command what;
            try
            {
                var version = package.ReadInt();
                // A format newer than this build is dropped whole, because its layout after the
                // version may differ.
                if (version < 1 || version > Format) yield break;

                what = (Command)package.ReadInt();
                var count = package.ReadInt();
                // The count is checked before any string is read: a negative count or one above 64
                // rejects the package.
                if (count < 0 || count > 64) yield break;
                for (var i = 0; i < count; i++) args.Add(package.ReadString());
            }
            catch (System.Exception e)
            {
                Log.Warning("[net] unreadable command: " + e.Message);
                yield break;
            }

            // Run sits outside the try, so an exception from a handler is not logged as an
            // unreadable command.
            Run(sender, what, args);
            yield return null;
        }

        private static void ReceiveReply(ZPackage package)
        {
            try
            {
                // Any format from 1 up is read here. Unlike the server side, newer formats are not
                // rejected.
                if (package.ReadInt() < 1) return;                  // the peer's own format
                // 17 is the reply verb written by Answer; the two must stay equal.
                if (package.ReadInt() != 17) return;                 // a request, not an answer
                var count = package.ReadInt();
                // Replies carry at most 16 strings; every Answer in this class sends four or
                // fewer.
                if (count < 0 || count > 16) return;
                var args = new List<string>();
                for (var i = 0; i < count; i++) args.Add(package.ReadString());
                VillagerRequests.Answered(args);
            }
            catch (System.Exception e)
            {
                Log.Warning("[net] unreadable reply: " + e.Message);
            }
        }

        private static void Run(long sender, Command what, List<string> args)
        {
            switch (what)
            {
                case Command.GiveItem:
                    // [person, item, count, quality, fromCart?]
                    if (args.Count >= 4)
                        VillagerRequests.Give(sender, args[0], args[1], args[2], args[3],
                            args.Count >= 5 && args[4] == "1");
                    break;
                case Command.TakeItem:
                    // [person, item, count, quality, intoCart] - what the player is carrying
                    if (args.Count >= 5) VillagerRequests.Take(sender, args[0], args[1], args[2], args[3], args[4]);
                    break;
                case Command.RenameFlag:
                    if (args.Count >= 2) RenameFlag(sender, args[0], args[1]);
                    break;
                case Command.EditCategory:
                    if (args.Count >= 2) EditCategory(sender, args);
                    break;
                case Command.Resync:
                    ColonyBroadcast.Resync(sender);
                    break;
                case Command.HistoryRequest:
                    if (args.Count >= 1) SendHistory(sender, args[0], args.Count >= 2 ? args[1] : string.Empty);
                    break;
                case Command.SetMarkerRadius:
                    if (args.Count >= 2) SetMarkerRadius(sender, args[0], args[1]);
                    break;
                case Command.Witness:
                    if (args.Count >= 2) Witness(sender, args[0], args[1]);
                    break;
                case Command.Alarm:
                    if (args.Count >= 2) Alarm(sender, args[0], args[1]);
                    break;
                case Command.HireVillager:
                    // [colonyId, role] - a worker signing on at the Hearth's office.
                    if (args.Count >= 2) VillagerRequests.Hire(sender, FindCommandable(args[0], sender), args[1]);
                    break;
                case Command.MoveVillager:
                    if (args.Count >= 3) MoveVillager(sender, args[0], args[1], args[2]);
                    break;
                case Command.VillagerValue:
                    // [colonyId, villagerId, role] - moving a rota seat.
                    if (args.Count >= 3) VillagerRequests.SetValue(sender, args[0], args[1], args[2]);
                    break;
                case Command.RenameColony:
                    if (args.Count >= 2) Rename(sender, args[0], args[1]);
                    break;
                case Command.SetQueue:
                    // With only the villager given, the range is empty and the queue is cleared.
                    // For example, ["v"] gives an empty queue.
                    if (args.Count >= 1) SetQueue(sender, args[0], args.GetRange(1, args.Count - 1));
                    break;
                case Command.EditQueue:
                    // [villager, +|-, job...] - adding or removing just those jobs, so
                    // the edit is made over the copy being held, not one already outdated.
                    if (args.Count >= 3) EditQueue(sender, args[0], args[1] == "+", args.GetRange(2, args.Count - 2));
                    break;
                case Command.SetReserve:
                    if (args.Count >= 3) SetReserve(sender, args[0], args[1], args[2]);
                    break;
                case Command.RemoveVillager:
                    if (args.Count >= 2) RemoveVillager(sender, args[0], args[1]);
                    break;
                case Command.Watching:
                    Watching(sender, args);
                    break;
                case Command.SetHearthValue:
                    if (args.Count >= 3) SetHearthValue(sender, args[0], args[1], args[2], args.Count >= 4 ? args[3] : null);
                    break;
                case Command.TakeParty:
                    if (args.Count >= 2) TakeParty(sender, args[0], args[1]);
                    break;
                case Command.ReleaseParty:
                    if (args.Count >= 2) ReleaseParty(sender, args[0], args[1]);
                    break;
                case Command.ToggleFollow:
                    // [villager] - sent home by the player it follows
                    if (args.Count >= 1 && ZDOMan.instance?.GetZDO(ColonyMirror.Parse(args[0])) is ZDO follower
                        && new VillagerState(follower).PartyOwner == PlayerOf(sender)) PartyMembership.SendHome(follower);
                    break;
                case Command.RegisterStructure:
                    if (args.Count >= 2) RegisterStructure(sender, args[0], args[1]);
                    break;
                case Command.AssignFlag:
                    if (args.Count >= 2) AssignFlag(sender, args[0], args[1]);
                    break;
                case Command.RecordDeath:
                    if (args.Count >= 3) RecordDeath(sender, args[0], args[1], args[2]);
                    break;
                case Command.RemoveStructure:
                    if (args.Count >= 3) RemoveStructure(sender, args[0], args[1], args[2] == "1");
                    break;
                // The client has just placed a Hearth; poking its Sorter lets the server
                // take up the new colony.
                case Command.HearthPlaced:
                    if (args.Count >= 1) KolonySorter.Poke(ColonyMirror.Parse(args[0]));
                    break;
                case Command.InviteMember:
                    if (args.Count >= 2 && Owned(args[0], sender, out var invHearth))
                        MembershipActs.Invite(invHearth, PlayerOf(sender), ColonyMirror.Parse(args[1]));
                    break;
                case Command.AnswerInvite:
                    if (args.Count >= 2) MembershipActs.Answer(PlayerOf(sender), ColonyMirror.Parse(args[0]), args[1] == "1");
                    break;
                case Command.RemoveMember:
                    if (args.Count >= 1 && Owned(args[0], sender, out var remHearth))
                    {
                        var removerId = PlayerOf(sender);
                        // With no second id, or one that does not parse, the remover removes
                        // himself.
                        MembershipActs.Remove(remHearth, removerId, args.Count >= 2 && long.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var target) ? target : removerId);
                    }
                    break;
                case Command.ClaimKolony:
                    if (args.Count >= 1) Claim(sender, args[0]);
                    break;
                case Command.Expedition:
                    if (args.Count >= 2) Expedition(sender, args);
                    break;
                case Command.Overflow:
                    if (args.Count >= 2) Overflow(sender, args);
                    break;
                case Command.Voyage:
                    if (args.Count >= 3) Voyage(sender, args);
                    break;
                case Command.WorkArea:
                    if (args.Count >= 2) WorkArea(sender, args);
                    break;
                case Command.MoveHearth:
                    if (args.Count >= 4)
                    {
                        var moveTown = Commandable(args[0], sender);
                        if (moveTown != null
                            && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var mx)
                            && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var mz)
                            && float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var my))
                            Tell(sender, HearthMove.Move(moveTown, new Vector3(mx, mz, my)), centre: true);
                    }
                    break;
                case Command.Feast:
                    if (args.Count >= 1)
                    {
                        var feastTown = Commandable(args[0], sender);
                        if (feastTown != null) Tell(sender, Feast.Call(feastTown), centre: true);
                    }
                    break;
                default:
                    // Unknown verbs are only logged; the sender gets no answer.
                    Log.Warning($"[net] a client asked for something this build has no verb for: {what}");
                    break;
            }
        }

        /// <summary>
        /// The Kolony if the sender holds its charter, otherwise tell them plainly - one place
        /// for every verb to check, so they reject identically and none of them can plan for
        /// a town this server cannot reach.
        /// </summary>
        private static Colony Commandable(string colonyId, long sender)
        {
            var town = FindCommandable(colonyId, sender);
            // A sender of 0 names no peer, so nobody is told.
            if (town == null && sender != 0)
                Tell(sender, "That Kolony is not yours to command, or cannot be reached right now.");
            return town;
        }

        private static Colony FindCommandable(string colonyId, long sender)
        {
            foreach (var town in Colony.Instances)
            {
                // The first valid Kolony with a matching id settles it. A refusal returns null
                // without looking at any other.
                if (town == null || !town.State.IsValid || town.Id.ToString() != colonyId) continue;
                return Access.Allows(town.State, PlayerOf(sender)) ? town : null;
            }
            return null;
        }

        private static void Rename(long sender, string colonyId, string wanted)
        {
            var colony = Commandable(colonyId, sender);
            if (colony == null) return;

            // A name made only of spaces is ignored.
            var name = (wanted ?? string.Empty).Trim();
            if (name.Length == 0) return;

            // The same seam every other edit uses: it writes, announces the new Kolony, and
            // the CreatureLabel patch shows it, because it builds the label from this name.
            var view = Records.View(colony);
            // When Edit refuses, nothing is written.
            if (view == null || !Ownership.Edit(view)) return;
            colony.State.SetName(name);
            Log.Info($"[net] a client renamed a Kolony to '{name}'");
        }

        private static void SetQueue(long sender, string villagerId, List<string> jobs)
        {
            var villager = Find(villagerId);
            if (villager == null) return;

            var colony = Colony.FindFor(villager);
            // The villager is given by id, not the Kolony, so access is checked against the Kolony
            // that holds him.
            if (colony == null || !Access.Allows(colony.State, PlayerOf(sender))) return;

            if (!Ownership.Edit(villager)) return;

            // Only jobs this Kolony actually has, in the order given.
            var known = JobsIndex.Current(colony);
            // Unknown ids are dropped and the rest keep their order, so [a, x, b] with x unknown
            // becomes [a, b]. Repeated ids are kept.
            var clean = new List<string>();
            foreach (var id in jobs)
            {
                if (JobDefinition.ById(known, id) != null) clean.Add(id);
            }

            var state = new VillagerState(villager);
            state.SetQueue(clean);
        }

        /// <summary>
        /// Add or remove a few jobs from the queue the server currently holds, rather than
        /// replacing it - so a new order survives a queue changing under the player (a job
        /// finishing on its own).
        /// </summary>
        private static void EditQueue(long sender, string villagerId, bool add, List<string> jobs)
        {
            var villager = Find(villagerId);
            if (villager == null) return;

            // A null result from Edited means nothing to write.
            var current = new VillagerState(villager).GetQueue();
            var edited = Assignment.Edited(current, add, jobs);
            // Goes through SetQueue, so the access check and the filter to known jobs apply to the
            // edited queue as well.
            if (edited != null) SetQueue(sender, villagerId, edited);
        }

        private static void SetReserve(long sender, string colonyId, string item, string amount)
        {
            var colony = Commandable(colonyId, sender);
            if (colony == null || string.IsNullOrEmpty(item)) return;

            // Zero is accepted, meaning nothing is kept back; negative or non-numeric amounts are
            // ignored.
            if (!int.TryParse(amount, out var wanted) || wanted < 0) return;

            var view = Records.View(colony);
            if (view == null || !Ownership.Edit(view)) return;

            var entry = colony.State.StockFor(item);
            entry.KeepBack = wanted;
            colony.State.SetStockEntry(entry);
        }

        private static void RemoveVillager(long sender, string colonyId, string villagerId)
        {
            var colony = Commandable(colonyId, sender);
            var villager = Find(villagerId);
            if (colony == null || villager == null) return;

            // Stops a player naming his own Kolony to remove another Kolony's villager.
            if (!Kolony.Holds(colony.Id, villager)) return; // only this colony's members

            // One path for every ending a villager can have.
            VillagerLifecycle.Remove(colony, villager.m_uid);
        }

        private static void SetHearthValue(long sender, string colonyId, string tag, string value, string? based)
        {
            var colony = Commandable(colonyId, sender);
            if (colony == null || tag == null) return;

            // Only a value the display can show the player, under a tag the server can map to
            // its own slot - a client may write nothing it could not already see.
            if (!ColonyState.PlayerEdited.TryGetValue(tag, out var slot)) return;

            // Whether the player was looking at the copy this write is against. Some values are
            // only written while the copy the player saw is still the newest one.
            var revisionKey = ColonyState.RevisionKeyOf(tag);
            // A revision key of 0 means the tag is written regardless. Otherwise a missing or
            // non-numeric base counts as stale, just like an old one.
            if (revisionKey != 0
                && (!int.TryParse(based, NumberStyles.Integer, CultureInfo.InvariantCulture, out var wereLookingAt)
                    || wereLookingAt != colony.State.RevisionNow(revisionKey)))
            {
                Answer(sender, $"stale:{colonyId}", "0",
                    "That changed on the server a moment ago - have another look and try again.");
                return;
            }

            // The value is placed in the tag's slot of a throwaway state, so it is decoded by the
            // same getters the stored state uses. Only the settings getters below read it.
            var echo = new ColonyState.Reflection();
            echo.Strings[slot] = value ?? string.Empty;
            var settings = new ColonyState(echo);

            var view = Records.View(colony);
            // The edit is asked for only after the tag and revision checks pass, so a refused or
            // stale write changes nothing.
            if (view == null || !Ownership.Edit(view)) return;

            var state = colony.State;
            switch (tag)
            {
                case "name":
                    var name = (value ?? string.Empty).Trim();
                    if (name.Length > 0) state.SetName(name);
                    break;
                case "basename":
                    // One word at the front of every name, kept short.
                    var baseName = (value ?? string.Empty).Trim();
                    // At most 40 letters; a longer base name is ignored.
                    if (baseName.Length > 0 && baseName.Length <= 40) state.SetBaseName(baseName);
                    break;
                case "jobs":
                    // A rebalance reads the shares, rewrites them, and hands the whole set
                    // back - setting them one at a time would mean twenty networked writes
                    // for one action, and a failure halfway leaving the ratios mixed.
                    var jobs = settings.GetJobs();
                    // When ReadBack refuses the decoded count, the jobs stay as they were; no
                    // partial set is written.
                    if (!ColonyState.ReadBack(jobs.Count, value)) break;

                    state.SetJobs(jobs);
                    break;
                case "structures":
                    // The display's copy carries labels and settings - handing it back whole
                    // would overwrite the server's own records. Merge onto the server's copy instead.
                    var structures = settings.GetStructures();
                    if (ColonyState.ReadBack(structures.Count, value))
                        state.SetStructures(Merged(state.GetStructures(), structures));
                    break;
                case "stock":
                    if (!state.HasStock)
                    {
                        // No stock list yet: carry over what the containers hold and ask again.
                        StockCarryOver.Ensure(colony);
                        // Answered as stale, so the client can send the same edit again once the
                        // carry-over has made the list.
                        Answer(sender, $"stale:{colonyId}", "0",
                            "The Kolony's stock list is being set up - try again in a moment.");
                        break;
                    }
                    var list = settings.GetStock(out var whole);
                    // Only a list decoded whole is written, so a partly read list never replaces
                    // the stock.
                    if (whole && ColonyState.ReadBack(list.Count, value)) state.SetStock(list);
                    break;
                case "bands":
                    var bands = ColonyState.DecodeBands(value, out var bandsOk);
                    if (!bandsOk)
                    {
                        var asker = sender;
                        // The message depends on whether the bands were written by a newer format
                        // than this server reads.
                        var champion = ColonyState.BandsNewer(value);
                        Tell(asker, champion
                            ? "The server runs an older Jalnolor than yours - that party change was not saved. Update the server's mod."
                            : "That party list could not be read - nothing was changed.");
                        break;
                    }

                    // Taken before SetBands, so ReleaseRemoved can compare the old list with the
                    // new one.
                    var wasBands = state.GetBands();
                    // Cleaned before writing, so nothing the panel sent goes into the stored bands
                    // unchecked.
                    Sanitise(colony, bands);
                    state.SetBands(bands); // and carries anyone arriving into the workforce
                    BandDeployment.ReleaseRemoved(wasBands, bands);  // dragged out while away
                    BandDeployment.ReapplyOut(bands, colony.Id);     // dragged in with a party out
                    BandDeployment.Gather(bands, colony.Id);         // a role added takes its goods on the spot
                    break;
            }
        }

        /// <summary>
        /// The server's own structure records, taking from the display's copy only a new name
        /// and the settings of each building both know.
        /// </summary>
        private static List<StructureRecord> Merged(List<StructureRecord> mine, List<StructureRecord> theirs)
        {
            foreach (var record in mine)
            {
                // A record is matched by PersistentId when the server's copy has one, and by Id
                // otherwise.
                var sent = theirs.Find(r => !string.IsNullOrEmpty(record.PersistentId)
                    ? r.PersistentId == record.PersistentId
                    : r.Id == record.Id);
                // Records the client left out stay unchanged. Records only the client has are
                // never added, because the loop walks the server's list.
                if (sent == null) continue;

                var name = (sent.Name ?? string.Empty).Trim();
                if (name.Length > 0 && name != record.Name)
                {
                    record.Name = name;
                    // A work-area flag keeps its own name too, so both are written to stay in
                    // step.
                    if ((record.Capabilities & StructureCapability.WorkArea) != 0) WorkFlag.WriteName(record.Id, name);
                }

                if (sent.Settings != null)
                {
                    record.Settings = sent.Settings;
                    // A sleeper without a token gets one from its ZDO, or the empty string when
                    // none can be found.
                    if (record.Settings.HasSleeper && string.IsNullOrEmpty(record.Settings.SleeperToken))
                        record.Settings.SleeperToken =
                            PersistentZdoReference.Get(Records.Zdo(record.Settings.Sleeper)) ?? string.Empty;
                }
            }
            return mine;
        }

        private static void Sanitise(Colony colony, List<BandRecord> bands)
        {
            // A department can only hold members this Kolony really has, and nobody belongs
            // to two - so a panel that dragged someone between lists cannot leave him drawn
            // and directed by both.
            var ours = new HashSet<string>();
            // The known set is everyone already in a party plus the persistent token of every
            // villager member. A token sent by the panel must be in one of these to survive.
            foreach (var party in colony.State.GetBands())
            {
                foreach (var m in party.Members) ours.Add(m);
            }
            foreach (var villagerId in colony.State.GetMembers(ColonyMemberKind.Villager))
            {
                var token = PersistentZdoReference.Get(Records.Zdo(villagerId));
                if (!string.IsNullOrEmpty(token)) ours.Add(token);
            }

            var seen = new HashSet<string>();
            foreach (var party in bands)
            {
                // A name or setting the panel could not have meant falls back to a plain one.
                party.Name = Bands.NameOk(party.Name) ? Bands.CleanName(party.Name) : "Party";
                if (!System.Enum.IsDefined(typeof(Closeness), party.Closeness)) party.Closeness = Closeness.Normal;
                if (!System.Enum.IsDefined(typeof(Stance), party.Stance)) party.Stance = Stance.Defensive;
                if (!System.Enum.IsDefined(typeof(Formation), party.Formation)) party.Formation = Formation.Loose;
                // Drops anyone the Kolony does not have, and anyone already placed in an earlier
                // party. The first party listing a member keeps him. For example, if [A, B] is
                // followed by [B, C], the second party becomes [C].
                party.Members.RemoveAll(token => !ours.Contains(token) || !seen.Add(token));
                // Keeps only the PackMule bit; every other bit the client sent is cleared.
                party.Reflexes &= PartyRole.PackMule;  // only a real role is worth persisting

                var routeGoods = new HashSet<string>();
                // Removes goods with no item, an amount below 1, or an item already listed in this
                // party. The first entry for an item wins.
                party.Gather.RemoveAll(good => string.IsNullOrEmpty(good.Item) || good.Amount < 1 || !routeGoods.Add(good.Item));
                // At most 16 goods per party; with 20 sent, the first 16 are kept.
                if (party.Gather.Count > 16) party.Gather.RemoveRange(16, party.Gather.Count - 16);
            }
        }

        private static void TakeParty(long sender, string colonyId, string partyId)
        {
            var colony = Commandable(colonyId, sender);
            var player = PlayerOf(sender);
            // A player id of 0 means the sender could not be identified, so nothing is taken.
            if (colony == null || player == 0) return;

            var band = BandRoster.Find(colony, partyId);
            if (band == null) return;

            BandDeployment.Take(colony, band, BandRoster.Members(band), player, out var text);
            Tell(sender, text);
        }

        private static void ReleaseParty(long sender, string colonyId, string partyId)
        {
            var colony = Commandable(colonyId, sender);
            var player = PlayerOf(sender);
            // A player id of 0 means the sender could not be identified, so nobody is sent home.
            if (colony == null || player == 0) return;

            var band = BandRoster.Find(colony, partyId);
            if (band == null) return;

            var sent = BandDeployment.SendHome(BandRoster.Members(band), player);  // only the taker's
            Tell(sender, sent == 0 ? "Nobody was with you." : $"{band.Name} sent home ({sent}).");
        }

        private static void RecordDeath(long sender, string colonyId, string villagerId, string encoded)
        {
            var colony = ColonyMirror.Parse(colonyId);
            var known = DeathLedger.HomeOf(colony);
            var living = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(ColonyMirror.Parse(villagerId)) : null;
            var record = DeathLedger.Decode(encoded);
            // All of these must hold: the home is known, the villager's ZDO still exists, the
            // sender owns that ZDO, and it belongs to the named Kolony. Any one failing refuses
            // the report.
            if (!known.IsValid || living == null || record == null || living.GetOwner() != sender
                || !ColonyMembership.BelongsTo(living, colony))
            {
                // Only the owner of a colonist of that Kolony may report its death.
                Log.Warning($"[death] a guest's death report was refused ({villagerId})");
                Tell(sender, "The server could not record that death.");
                return;
            }

            // The wake time is never earlier than now plus the configured revive delay. For
            // example, with Now 1000 and ReviveSeconds 300, a reported WakeAt of 1200 becomes
            // 1300, while 1500 stays 1500.
            var revives = WorldClock.Now + ModConfig.ReviveSeconds.Value;
            if (record.WakeAt < revives) record.WakeAt = revives;

            // The body can still be there for a few seconds after the report, so the record
            // waits until it is gone.
            if (ZNet.instance == null || !DeathsPending.Add(living.m_uid)) return;
            ZNet.instance.StartCoroutine(RecordOnceGone(sender, colony, living.m_uid, record));
        }

        private static IEnumerator RecordOnceGone(long sender, ZDOID home, ZDOID villager,
            Colonies.DeathRecord record)
        {
            try
            {
                const float timeout = DeathConfirmSeconds;
                // Time.time is game time in seconds. Polling every 0.5 s for up to 10 s makes
                // about 20 checks before the report is refused as still alive.
                var until = Time.time + timeout;
                while (ZDOMan.instance != null && ZDOMan.instance.GetZDO(villager) != null)
                {
                    if (Time.time > until)
                    {
                        Log.Warning($"[death] {record.Name} was reported dead but is still here - not recorded");
                        Tell(sender, "The server could not record that death.");
                        yield break;
                    }

                    yield return new WaitForSeconds(0.5f);
                }
            }
            finally
            {
                // Runs whether the body went or the wait timed out, so a later report of the same
                // body can start a fresh wait. A world reset also empties the set.
                DeathsPending.Remove(villager);
            }

            if (ZDOMan.instance == null) yield break; // the world went on its own meantime

            // Looked up again after the wait, because the home may have gone while the body was
            // awaited.
            var colony = DeathLedger.HomeOf(home);
            if (!colony.IsValid) yield break;

            DeathLedger.Append(colony, record);
            DeathLedger.Forget(colony, villager);
            ChronicleLog.Event(colony.Id, $"{record.Name} fell to {record.Killer}");
            JobMemory.ForgetAll(villager);

            Log.Info($"[death] {record.Name} fell to {record.Killer} at {record.Where} (recorded for a guest)");
        }

        private static void RegisterStructure(long sender, string colonyId, string targetId)
        {
            var colony = Commandable(colonyId, sender);
            var piece = ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(ColonyMirror.Parse(targetId)) : null;
            if (colony == null) return;

            if (piece == null)
            {
                // The client could see the building, but the server cannot act on it - almost
                // always because it is far enough away that the server never made a copy.
                Tell(sender, "The Kolony cannot see that from here - stand closer to it and try again.");
                return;
            }

            var outcome = ColonyOperations.Register(colony, piece);
            Tell(sender, ColonyOperations.Explain(outcome, StructureRegistry.DisplayName(piece),
                colony.State.Label));
        }

        private static void AssignFlag(long sender, string colonyId, string flagId)
        {
            var colony = Commandable(colonyId, sender);
            if (colony == null) return;

            var source = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(ColonyMirror.Parse(flagId)) : null;
            var prefab = source != null && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(source.GetPrefab()) : null;
            // Only a piece whose prefab carries a WorkFlag can be assigned.
            if (prefab == null || prefab.GetComponent<WorkFlag>() == null)
            {
                Tell(sender, "That is not a flag the Kolony can use.");
                return;
            }

            var outcome = ColonyOperations.AssignFlag(colony.Id, source, prefab);
            Tell(sender, ColonyOperations.Explain(outcome, StructureRegistry.DisplayName(prefab), colony.State.Label));
        }

        /// <summary>A character just dealt a hit near the Kolony, reported by a client whose
        /// own character stood close enough to see it. The alarm itself is
        /// <see cref="Party.ColonyAlarm"/>.</summary>
        private static void Alarm(long sender, string colonyId, string attackerId)
        {
            var place = Colony.ById(ColonyMirror.Parse(colonyId));
            var attackerObject = ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(ColonyMirror.Parse(attackerId)) : null;
            var attacker = attackerObject != null ? attackerObject.GetComponent<Character>() : null;
            if (place == null || attacker == null) return;

            var witnessPeer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            var witnessZdo = witnessPeer != null && ZDOMan.instance != null
                ? ZDOMan.instance.GetZDO(witnessPeer.m_characterID) : null;
            var position = attacker.transform.position;
            // Distance is measured on the ground plane, so height is ignored. The witness's
            // character must be within 200 m of the striking character, or the report is ignored.
            if (witnessZdo == null || Utils.DistanceXZ(witnessZdo.GetPosition(), position) > AlarmWitnessMeters) return;

            Party.ColonyAlarm.Raise(place.Id, attacker);
        }

        /// <summary>Two characters seen in a fight with each other, reported by a client whose
        /// own character is one of the two - so no client relays a fight it took no part in.
        /// </summary>
        private static void Witness(long sender, string attackerId, string victimId)
        {
            if (ZNetScene.instance == null) return;
            var attackerObject = ZNetScene.instance.FindInstance(ColonyMirror.Parse(attackerId));
            var victimObject = ZNetScene.instance.FindInstance(ColonyMirror.Parse(victimId));
            var attacker = attackerObject != null ? attackerObject.GetComponent<Character>() : null;
            var victim = victimObject != null ? victimObject.GetComponent<Character>() : null;
            if (attacker == null || victim == null) return;

            var witnessPeer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            if (witnessPeer == null) return;
            var identity = witnessPeer.m_characterID;
            // Only fights where the sender's own character is one of the two are passed on.
            if (ColonyMirror.Parse(attackerId) != identity && ColonyMirror.Parse(victimId) != identity) return;

            CombatWitness.Saw(attacker, victim);
        }

        private static void EditCategory(long sender, List<string> args)
        {
            if (!int.TryParse(args[1], out var piece)) return;

            var name = args.Count >= 3 ? (args[2] ?? string.Empty).Trim() : string.Empty;
            // 100 letters is the limit for every verb. Create and rename also hold names to 40.
            if (name.Length > 100) return;  // far past the 40 a category is ever shown with

            switch (args[0])
            {
                case "put":
                    if (name.Length > 0) ItemCategories.Put(name, piece);
                    break;
                case "take":
                    if (name.Length > 0) ItemCategories.Take(name, piece);
                    break;
                case "create":
                    if (name.Length == 0 || name.Length > 40) return;
                    // A result of 0 from Create is taken to mean the name is already in use.
                    if (ItemCategories.Create(name, piece) == 0)
                        Tell(sender, "There is already a category called " + name + ".");
                    break;
                case "rename":
                    if (name.Length == 0 || name.Length > 40) return;
                    ItemCategories.Rename(piece, name);
                    break;
                case "delete":
                    ItemCategories.Delete(piece);
                    break;
                // Unknown verbs return here, so they are neither applied nor logged.
                default:
                    return;
            }

            Log.Info($"[categories] {args[0]} {piece} {name} from {sender}");
        }

        private static void RenameFlag(long sender, string flagId, string name)
        {
            var flag = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(ColonyMirror.Parse(flagId)) : null;
            var wanted = (name ?? string.Empty).Trim();
            // An empty name passes this method's checks and is written as it is.
            if (flag == null) return;

            if (wanted.Length > 40)
            {
                Tell(sender, "That name is too long (40 letters at most).");
                return;
            }

            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(flag.GetPrefab()) : null;
            if (prefab == null || prefab.GetComponent<WorkFlag>() == null) return;

            var owner = ColonyMembership.GetColony(flag);
            // A flag that belongs to a Kolony may be renamed only by someone who may command that
            // Kolony.
            if (!owner.IsNone() && FindCommandable(owner.ToString(), sender) == null)
            {
                Tell(sender, "That flag is not yours to rename.");
                return;
            }

            WorkFlag.WriteName(flag.m_uid, wanted);
            // The structure record takes the name as read back from the flag after the write.
            if (!owner.IsNone()) ColonyOperations.RenameStructure(owner, flag.m_uid, WorkFlag.NameOf(flag));
        }

        private static void SendHistory(long sender, string colonyId, string heldPrint)
        {
            var colony = ColonyMirror.Parse(colonyId);
            var record = DeathLedger.HomeOf(colony);
            if (!record.IsValid || !Access.Allows(record.State, PlayerOf(sender)))
            {
                // The second string is the outcome: "0" refused with no text, "1" the full text,
                // "2" the copy held is still current.
                Answer(sender, $"history:{colonyId}", "0", string.Empty, string.Empty);
                return;
            }

            var text = ChronicleLog.Text(colony);
            // When the client's print matches the current text, only "2" goes back, not the text
            // again.
            if (!string.IsNullOrEmpty(heldPrint) && heldPrint == HistoryCache.Print(text))
            {
                Answer(sender, $"history:{colonyId}", "2", string.Empty);
                return;
            }
            Answer(sender, $"history:{colonyId}", "1", string.Empty, text);
        }

        private static void SetMarkerRadius(long sender, string pieceId, string radiusText)
        {
            var piece = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(ColonyMirror.Parse(pieceId)) : null;
            if (piece == null || !float.TryParse(radiusText, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var radius)) return;
            // NaN and infinity are refused; any other finite radius is passed on as given.
            if (float.IsNaN(radius) || float.IsInfinity(radius)) return;

            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(piece.GetPrefab()) : null;
            // Only pieces whose prefab carries a MarkerPiece take a radius.
            var marker = prefab != null ? prefab.GetComponent<MarkerPiece>() : null;
            if (marker == null) return;

            var owner = ColonyMembership.GetColony(piece);
            if (!owner.IsNone() && FindCommandable(owner.ToString(), sender) == null)
            {
                Tell(sender, "That is not yours to change.");
                return;
            }

            marker.WriteRadius(piece, radius);
        }

        private static void MoveVillager(long sender, string fromId, string toId, string villagerId)
        {
            var from = Commandable(fromId, sender);
            var to = Commandable(toId, sender);
            // Each refusal tells the player on its own, so refusing both Kolonies gives two
            // messages.
            if (from == null || to == null) return;

            var villager = Find(villagerId);
            // The villager must belong to the Kolony it is moved from.
            if (villager == null || !Kolony.Holds(from.Id, villager)) return;

            // The transfer says what became of the move, and the player hears it.
            VillagerTransfer.Move(from, to, ColonyMirror.Parse(villagerId), out var text);
            Tell(sender, text);
        }

        /// <summary>
        /// Who a command came from. The character's ZDO carries the player ID, but only once
        /// the client has announced its character - so a command a moment into a join would
        /// ask as nobody. Once a peer has announced properly the ID is remembered, and used
        /// while the ZDO has none.
        /// </summary>
        private static readonly Dictionary<long, long> Players = new Dictionary<long, long>();

        static ColonyCommands()
        {
            // Both sets are emptied with the world, so peer ids and pending bodies do not carry
            // into the next one.
            WorldScoped.OnReset(() =>
            {
                DeathsPending.Clear();
                Players.Clear();
            });
        }

        internal static long PlayerOf(long sender)
        {
            var peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            if (peer == null || ZDOMan.instance == null)
            {
                // A peer that is gone is forgotten, so its id cannot later be mistaken for a new
                // peer's player.
                Players.Remove(sender);
                return 0;
            }

            var character = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            var playerId = character == null ? 0L : character.GetLong(ZDOVars.s_playerID, 0);
            if (playerId != 0)
            {
                // The cache never grows past 257 entries: writing with more than 256 present
                // empties it first. A peer dropped this way is found again on its next announced
                // command.
                if (Players.Count > 256) Players.Clear();
                Players[sender] = playerId;
                return playerId;
            }

            // No announcement yet: whatever this peer was known as before is what it is still known as.
            return Players.TryGetValue(sender, out var known) ? known : 0;
        }

        /// <summary>
        /// A line on one client's screen, through the game's own ShowMessage routed RPC;
        /// in the middle of the screen when <paramref name="centre"/> is set.
        /// </summary>
        internal static void Tell(long peer, string text, bool centre = false)
        {
            if (string.IsNullOrEmpty(text) || ZRoutedRpc.instance == null) return;
            // 2 is the game's centre message type, 1 the corner one.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ShowMessage", centre ? 2 : 1, text);
        }

        /// <summary>The deciding side's answer to "may this person edit that Kolony".</summary>
        private static bool Owned(string hearthId, long sender, out ColonyState kolony)
        {
            var hearth = Records.Zdo(ColonyMirror.Parse(hearthId));
            kolony = new ColonyState(hearth);
            // Only a player hearth can pass, and only for someone allowed by its access rules.
            if (hearth != null && Colonies.Kolony.IsPlayerHearth(hearth)
                && Access.Allows(kolony, PlayerOf(sender))) return true;
            Tell(sender, "That Kolony is not yours to command.");
            return false;
        }

        /// <summary>A change to a Kolony's work areas is answered where the decision is made,
        /// not in the hand of whoever built them - <see cref="WorkAreaOrders"/> works out what
        /// was asked, and anything it has to say goes back to the player.</summary>
        private static void WorkArea(long sender, List<string> args)
        {
            var player = PlayerOf(sender);
            var live = FindCommandable(args[0], sender);
            // The default settlement is not valid, so a Kolony that cannot be commanded falls
            // through to the registry search.
            var town = live != null ? new Settlement(live) : default;
            if (!town.IsValid)
            {
                // The row's own panel shows every Kolony the client knows of, not only those
                // near enough to be commanded - said the same way it is meant: yours, wherever.
                foreach (var t in ColonyRegistry.ValidColonies())
                {
                    if (t.m_uid.ToString() != args[0]) continue;
                    var wanted = new Settlement(new ColonyState(t), t.m_uid, t.GetPosition());
                    if (Access.Allows(wanted.State, player)) town = wanted;
                    break;
                }
            }
            if (!town.IsValid)
            {
                Tell(sender, "That Kolony is not yours to change.");
                return;
            }

            WorkAreaOrders.Heard(town, args, out var said);
            if (!string.IsNullOrEmpty(said)) Tell(sender, said);
        }

        private static void Voyage(long sender, List<string> args)
        {
            var player = PlayerOf(sender);

            // Some orders need no Kolony of the player's: they are answered from the
            // server's own record of voyages.
            if (Party.Voyages.VoyageOrders.NeedsNoKolony(args))
            {
                Party.Voyages.VoyageOrders.Heard(default, args, player, out var reply);
                Tell(sender, reply);
                return;
            }

            var home = FindCommandable(args[0], sender);
            Settlement town = home;

            if (!town.IsValid)
            {
                // The row's own panel shows every Kolony the client knows of, not only
                // those near enough to be commanded. Said the same way it is meant:
                // yours, wherever.
                foreach (var candidate in ColonyRegistry.ValidColonies())
                {
                    if (candidate.m_uid.ToString() != args[0]) continue;

                    var valid = new Settlement(new ColonyState(candidate), candidate.m_uid,
                        candidate.GetPosition());
                    if (Access.Allows(valid.State, player)) town = valid;
                    break;
                }
            }
            if (!town.IsValid)
            {
                // Said, so the log can show whether a report ran out of attempts because the
                // server could not find the Kolony, or because it never received the order.
                Log.Info($"[sail-diag] voyage order '{args[1]}' from player {player} refused: Kolony {args[0]} not theirs or not found");
                Tell(sender, "That Kolony is not yours to command, or cannot be reached right now.");
                return;
            }

            Party.Voyages.VoyageOrders.Heard(town, args, player, out var text);
            Tell(sender, text);
        }

        private static void Expedition(long sender, List<string> args)
        {
            var town = Commandable(args[0], sender);
            if (town == null) return;

            ExpeditionOrders.Heard(town, args, out var text);
            Tell(sender, text);
        }

        private static void Overflow(long sender, List<string> args)
        {
            var live = Commandable(args[0], sender);
            if (live == null) return;

            Colonies.OverflowStore.Heard(live, args, out var text, sender);
            if (!string.IsNullOrEmpty(text)) Tell(sender, text);
        }

        /// <summary>Claiming a Kolony is for the admins of this server only.</summary>
        private static void Claim(long sender, string hearthId)
        {
            var peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            // Admin status is decided from the peer's socket host name; a peer with no socket is
            // never an admin.
            var admin = peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
            if (!admin)
            {
                Tell(sender, "Only an admin of this server can claim a Kolony.");
                return;
            }

            var hearth = Records.Zdo(ColonyMirror.Parse(hearthId));

            MembershipActs.Claim(new ColonyState(hearth), PlayerOf(sender), out var text);
            Tell(sender, text);
        }

        /// <summary>Ask a player about <paramref name="kolony"/>.</summary>
        internal static void SendInvitation(long player, ZDOID kolony, string name, string from)
        {
            var peer = Party.PartyMembership.PeerOf(player);
            // With no remote peer for that player, the invitation goes straight to the local
            // player's screen, if it is him.
            if (peer != 0) Answer(peer, $"invite:{kolony}", "1", name ?? string.Empty, from ?? string.Empty);
            else if (Access.Me == player) StartApp.Invitation(kolony.ToString(), name, from);
        }

        /// <summary>Tell one player something. Locally that is the player himself - a client
        /// is also the host, and a routed RPC to your own peer is a refusal, not a delivery.</summary>
        internal static void TellPlayer(long player, string text)
        {
            if (player == 0 || string.IsNullOrEmpty(text)) return;
            var peer = Party.PartyMembership.PeerOf(player);
            // With no remote peer, the text is shown on this machine only when the local player is
            // the one meant.
            if (peer != 0) Tell(peer, text);
            else if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == player) Report.Say(text);
        }

        /// <summary>Tell everyone standing on the Kolony how its membership changed.</summary>
        internal static void TellMembers(ColonyState kolony, string text)
        {
            foreach (var member in Membership.Of(kolony)) TellPlayer(member.Player, text);
        }

        private static void RemoveStructure(long sender, string colonyId, string structureId, bool takeDown)
        {
            var colony = Commandable(colonyId, sender);
            if (colony == null || string.IsNullOrEmpty(structureId)) return;

            // The id is first tried as a structure's persistent id, and otherwise parsed as a
            // ZDOID.
            var record = colony.State.GetStructures().Find(r => r.PersistentId == structureId);
            var structure = record != null ? record.Id : ColonyMirror.Parse(structureId);
            // Neither form named a structure, so there is nothing to remove.
            if (structure.IsNone()) return;

            ColonyOperations.RemoveStructure(colony, structure, takeDown);
        }

        private static void Watching(long sender, List<string> args)
        {
            // Fewer than three values means the client has stopped watching, and its hold is
            // released.
            if (args.Count < 3)
            {
                KeepAlive.WatchedGround.Release(sender);
                return;
            }

            if (!float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
                !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ||
                !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
            {
                return;
            }

            KeepAlive.WatchedGround.Hold(sender, new Vector3(x, y, z));
        }

        // ----- shared helpers ------------------------------------------------------------

        internal static ZDO? Find(string villagerId)
        {
            if (string.IsNullOrEmpty(villagerId) || ZDOMan.instance == null) return null;

            var zdo = ZDOMan.instance.GetZDO(ColonyMirror.Parse(villagerId));
            // Only a ZDO that reads as a valid villager is returned; anything else gives null.
            return zdo != null && new VillagerState(zdo).IsValid ? zdo : null;
        }
    }
}

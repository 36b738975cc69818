/*
 * Builds and reads the server's periodic colony summary. On the server, Update groups connected
 * players into audiences by the Kolony that counts them as members. Every IntervalSeconds it calls
 * Describe once per audience to write one package: that Kolony's colonies, item categories, a
 * hearth limit and every Kolony that ListWorld found. Each audience has a Stream that holds a
 * sequence number and, per colony, the hashes or strings of the last remembered frame; Describe
 * compares against these to replace unchanged sections with -1 or a false flag. On clients,
 * Receive checks the format and sequence, rebuilds the colonies, fills unchanged sections from
 * ColonyMirror.Heard and hands the result to ColonyMirror.Accept, asking for a resync when a delta
 * does not follow the last frame heard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Jobs;
using Jalnolor.Party;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Net
{
    /// <summary>Every two seconds, the server sends each audience (the players of one Kolony) a
    /// summary of that Kolony's colonies, plus the list of every Kolony in the world. Parts that
    /// have not changed since the last remembered frame go out as -1, and <see cref="Receive"/>
    /// copies them from what <see cref="ColonyMirror"/> last heard.</summary>
    internal sealed class ColonyBroadcast : MonoBehaviour
    {
        /// <summary>
        /// The one name under which Register creates the CustomRPC; the server's sends and the
        /// client's Receive both go through it.
        /// </summary>
        private const string RpcName = "jalnolor.colonies.v1";
        /// <summary>
        /// Seconds between passes of Update on the server; each pass builds at most one package per
        /// audience, or two when newcomers are split off.
        /// </summary>
        private const float IntervalSeconds = 2f;

        /// <summary>The Format this build writes. A reader refuses anything newer than its own.</summary>
        internal const int Format = 13;

        // The limits keep one bad colony from queueing thousands of entries for everyone.
        private const int MostColonies = 64;
        private const int MostVillagers = 512;
        private const int MostPlaces = 256;
        private const int MostWants = 32;
        private const int MostHeld = 512;
        /// <summary>
        /// Caps the Kolonies that ListWorld lists and Receive reads, and is also the size past
        /// which the PlacesKept cache is emptied.
        /// </summary>
        private const int MostKolonies = 256;
        /// <summary>
        /// Caps the bases written for each Kolony in the world list; the first ones in hearth order
        /// are kept.
        /// </summary>
        private const int MostBases = 64;
        /// <summary>
        /// The writer takes structure statuses in record order up to this count, and the reader
        /// rejects a larger count.
        /// </summary>
        private const int MostStatuses = 1024;
        /// <summary>
        /// Reader-side cap on seekable places; Describe writes a count of zero in that position.
        /// </summary>
        private const int MostSeekable = 256;

        // Villagers moving inside a cell this wide do not count as a change.
        private const float PeopleMeters = 6f;

        /// <summary>
        /// Set by Register; Update does nothing while it is null, so no summary goes out before
        /// registration.
        /// </summary>
        private static CustomRPC _rpc;
        /// <summary>
        /// Time.time at or after which the next pass may run; it starts at zero, so the first
        /// Update on a server runs at once.
        /// </summary>
        private float _next;

        /// <summary>
        /// Creates the RPC and attaches the component to host; each call adds one more component
        /// with its own timer, so it is meant to be called once.
        /// </summary>
        internal static void Register(GameObject host)
        {
            // Receive is the only handler given, so incoming summaries are read on the client side
            // by the reader below.
            _rpc = NetworkManager.Instance.AddRPC(RpcName, null, Receive);
            host.AddComponent<ColonyBroadcast>();
        }

        private void Update()
        {
            // Only a running server builds summaries; clients, and a server without its network or
            // object manager yet, return before the timer is touched.
            if (_rpc == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (ZDOMan.instance == null) return;

            if (Time.time < _next) return;
            // The timer moves forward before any work, so a pass that returns early still waits a
            // full interval before the next.
            _next = Time.time + IntervalSeconds;

            List<ZNetPeer> players = ZNet.instance.GetConnectedPeers();
            if (players == null || players.Count == 0)
            {
                // With no one connected every stream is forgotten, so players who connect later
                // start on new streams with empty Peers, and each of them counts as arrived.
                Streams.Clear();
                return;
            }

            // ListWorld refreshes WorldNow first; the membership lookup below and every Describe
            // call in this pass read it.
            ListWorld();
            Audiences.Clear();
            // Both tables are rebuilt from scratch on each pass, so KolonyOfPeer reflects only the
            // latest pass.
            KolonyByPeer.Clear();
            foreach (ZNetPeer peer in players)
            {
                if (peer == null) continue;

                // Whose Kolony this player belongs to, checked on the records listed this pass.
                long me = ColonyCommands.PlayerOf(peer.m_uid);
                // ZDOID.None stands for players found in no Kolony; they form one shared audience
                // keyed by None, which Describe sends no colonies but still the world list.
                ZDOID mine = ZDOID.None;
                // The first listed Kolony whose state counts the player as a member wins; later
                // matches are not checked.
                foreach (Listed book in WorldNow)
                    if (Membership.IsMember(book.State, me))
                    {
                        mine = book.Id;
                        break;
                    }
                KolonyByPeer[peer.m_uid] = mine;

                List<ZNetPeer> set;
                // Players of the same Kolony share one list, so one package is built per Kolony
                // rather than per player.
                if (!Audiences.TryGetValue(mine, out set)) Audiences[mine] = set = new List<ZNetPeer>();
                set.Add(peer);
            }

            foreach (KeyValuePair<ZDOID, List<ZNetPeer>> audience in Audiences)
            {
                Stream to;
                // A stream is created the first time a Kolony has an audience; its empty Peers
                // makes every current player count as arrived.
                if (!Streams.TryGetValue(audience.Key, out to)) Streams[audience.Key] = to = new Stream();

                // Someone new since last time needs the whole of it.
                bool arrived = false;
                foreach (ZNetPeer peer in audience.Value)
                    if (!to.Peers.Contains(peer.m_uid)) arrived = true;

                // Asks whether a full frame is due by timing alone (arrived passed as false), so
                // the split below is taken only when timing does not already call for a full
                // frame.
                bool full = BroadcastRules.FullDue(Time.time, to.LastFull, false);

                // A stream that has told no one yet, or an audience with no stayers, falls through
                // to the single-package path below.
                if (arrived && !full && to.Peers.Count > 0)
                {
                    Newcomers.Clear();
                    Stayers.Clear();
                    // Each player is sorted by whether the stream's Peers already holds their id.
                    foreach (ZNetPeer peer in audience.Value)
                        (to.Peers.Contains(peer.m_uid) ? Stayers : Newcomers).Add(peer);

                    if (Stayers.Count > 0)
                    {
                        // Newcomers get a whole frame that is not remembered; the players already
                        // here get the changes against what they hold, and that one is remembered.
                        ZPackage referrals = Describe(to, audience.Key, true, to.Sequence + 1, false);
                        // Order matters: the first call (full true, remember false) builds the
                        // newcomers' frame and leaves the Sent tables intact, so this second call,
                        // a remembered delta, still compares against them before swapping. Both
                        // carry Sequence + 1; the newcomers' copy is full, so it passes the
                        // client's sequence check whatever they last heard.
                        ZPackage fulls = referrals != null ? Describe(to, audience.Key, false, to.Sequence + 1) : null;
                        if (fulls == null || referrals == null)
                        {
                            continue;
                        }

                        // The remembered delta goes to the players already told; the unremembered
                        // whole frame goes to the newcomers.
                        _rpc.SendPackage(Stayers, fulls);
                        _rpc.SendPackage(Newcomers, referrals);
                        // One sequence step covers both packages, and LastFull is left alone, so
                        // the timed full frame keeps its schedule.
                        to.Sequence++;
                        to.Peers.Clear();
                        // Everyone now present counts as told, so the newcomers get deltas from
                        // the next pass on.
                        foreach (ZNetPeer peer in audience.Value) to.Peers.Add(peer.m_uid);
                        continue;
                    }
                }

                // Here arrived is passed on, so FullDue weighs the newcomers along with the time
                // since LastFull.
                bool ship = BroadcastRules.FullDue(Time.time, to.LastFull, arrived);
                ZPackage package = Describe(to, audience.Key, ship, to.Sequence + 1);
                // A null package leaves the stream untouched: no sequence step and Peers
                // unchanged.
                if (package == null) continue;
                _rpc.SendPackage(audience.Value, package);
                PerfCount.Add(ship ? "summary.full" : "summary.changes", 1L);
                // Bytes are counted per recipient: a 2,000-byte package sent to three players adds
                // 6,000.
                PerfCount.Add("summary.bytes", (long)package.Size() * audience.Value.Count);

                to.Sequence++; // one shared sequence across full and delta frames
                // Only a full frame resets the time that FullDue measures from.
                if (ship) to.LastFull = Time.time;

                to.Peers.Clear();
                // Peers is replaced, not added to, so players who have left this audience are
                // forgotten and count as arrived if they come back.
                foreach (ZNetPeer peer in audience.Value) to.Peers.Add(peer.m_uid);
            }

            // Streams whose audience has gone are dropped.
            Gone.Clear();
            // Keys are gathered into Gone first because Streams cannot be changed while its keys
            // are being enumerated.
            foreach (ZDOID known in Streams.Keys)
                if (!Audiences.ContainsKey(known)) Gone.Add(known);
            // A dropped stream loses its sequence and Sent tables; if that Kolony gets an audience
            // again, it starts from a new Stream.
            foreach (ZDOID colony in Gone) Streams.Remove(colony);

            PerfCount.Report();
        }

        /// <summary>A delta arrived that does not follow the last frame - the stream missed
        /// something. At most one resync request per five seconds.</summary>
        private static float _askedResync = -100f;

        /// <summary>
        /// Client side: sends Command.Resync through ColonyCommands with no arguments.
        /// </summary>
        private static void AskResync()
        {
            // Because _askedResync starts at -100, the first request goes through at once; later
            // ones within five seconds are skipped, and the caller still drops the delta.
            if (Time.time - _askedResync < 5f) return;
            _askedResync = Time.time;
            ColonyCommands.Send(Command.Resync, Array.Empty<string>());
        }

        /// <summary>The player asked for a full repaint - forget that they were told anything, so
        /// the next pass sends them each colony whole.</summary>
        internal static void Resync(long peer)
        {
            // Only this player's id is removed, in every stream, so the other players keep their
            // deltas; if the audience still has stayers and no full frame is due, the returning
            // player goes down the newcomer path.
            foreach (Stream stream in Streams.Values) stream.Peers.Remove(peer);
        }

        /// <summary>The Kolony this player was found in on the last pass, or None if they belong
        /// to none or the pass has not seen them yet.</summary>
        internal static ZDOID KolonyOfPeer(long peer)
        {
            ZDOID kolony;
            return KolonyByPeer.TryGetValue(peer, out kolony) ? kolony : ZDOID.None;
        }

        /// <summary>
        /// Ids of the colonies being written by the current Describe call; used to tell whether a
        /// colony's capital is in the same frame.
        /// </summary>
        private static readonly HashSet<ZDOID> Sending = new HashSet<ZDOID>();

        /// <summary>One audience's stream: its sequence, who it has told, when it last sent
        /// everything, and per colony what the last remembered frame said.</summary>
        private sealed class Stream
        {
            /// <summary>
            /// Sequence of the last frame sent on this stream, full or delta; Describe is handed
            /// Sequence + 1 and Update increments it after sending.
            /// </summary>
            internal int Sequence;

            /// <summary>
            /// Category text from the last remembered frame that carried it; compared by value with
            /// ItemCategories.Text.
            /// </summary>
            internal string SentCategories;
            /// <summary>
            /// Time.time after which the categories are sent again even if unchanged.
            /// </summary>
            internal float NextCategories;

            /// <summary>
            /// Player ids this stream has told; anyone missing counts as arrived.
            /// </summary>
            internal readonly HashSet<long> Peers = new HashSet<long>();
            /// <summary>
            /// Time of the last full frame, or -1 before any.
            /// </summary>
            internal float LastFull = -1f;
            /// <summary>
            /// Sent tables hold what the last remembered frame said, keyed by colony id string
            /// (plus the field key for strings); Describe fills the Next tables while writing and
            /// swaps them in afterwards.
            /// </summary>
            internal Dictionary<(string, int), string> SentStrings = new Dictionary<(string, int), string>();
            internal Dictionary<(string, int), string> NextStrings = new Dictionary<(string, int), string>();
            /// <summary>
            /// Places, statuses, held items, chests and people are compared by hash only, with one
            /// int per colony.
            /// </summary>
            internal Dictionary<string, int> SentPlaces = new Dictionary<string, int>();
            internal Dictionary<string, int> NextPlaces = new Dictionary<string, int>();
            internal Dictionary<string, int> SentStatuses = new Dictionary<string, int>();
            internal Dictionary<string, int> NextStatuses = new Dictionary<string, int>();
            internal Dictionary<string, int> SentHeld = new Dictionary<string, int>();
            internal Dictionary<string, int> SentPeople = new Dictionary<string, int>();
            internal Dictionary<string, int> NextPeople = new Dictionary<string, int>();
            internal Dictionary<string, int> NextHeld = new Dictionary<string, int>();
            internal Dictionary<string, int> SentChests = new Dictionary<string, int>();
            internal Dictionary<string, int> NextChests = new Dictionary<string, int>();
        }

        /// <summary>A Kolony found in the world this pass, with the hearths that are its bases.</summary>
        private sealed class Listed
        {
            internal ZDOID Id;
            internal ColonyState State;
            /// <summary>
            /// Hearth ZDOs that ListWorld grouped under this Kolony, in the order Kolony.Hearths
            /// returned them.
            /// </summary>
            internal readonly List<ZDO> Bases = new List<ZDO>();
        }

        /// <summary>
        /// One stream per Kolony audience, keyed by the Kolony id (None for players without one);
        /// unlike Audiences it carries over from pass to pass.
        /// </summary>
        private static readonly Dictionary<ZDOID, Stream> Streams;

        // This pass's audiences, and whose Kolony each player is.
        private static readonly Dictionary<ZDOID, List<ZNetPeer>> Audiences;
        private static readonly Dictionary<long, ZDOID> KolonyByPeer;
        /// <summary>
        /// Scratch list of stream keys to drop at the end of Update.
        /// </summary>
        private static readonly List<ZDOID> Gone;

        /// <summary>
        /// Scratch lists are reused across calls and cleared before each use, so only one Describe
        /// or ListWorld may fill them at a time.
        /// </summary>
        private static readonly List<StructureGlimpse> PlaceScratch = new List<StructureGlimpse>();
        private static readonly List<VillagerGlimpse> PeopleScratch = new List<VillagerGlimpse>();
        private static readonly List<ZNetPeer> Newcomers = new List<ZNetPeer>();
        private static readonly List<ZNetPeer> Stayers = new List<ZNetPeer>();
        private static readonly List<(string, int)> StatusScratch = new List<(string, int)>();
        private static readonly List<KeyValuePair<string, int>> HeldScratch = new List<KeyValuePair<string, int>>();
        /// <summary>
        /// This pass's Kolonies from ListWorld, read by Update and every Describe until the next
        /// ListWorld.
        /// </summary>
        private static readonly List<Listed> WorldNow = new List<Listed>();
        private static readonly List<ZDO> HearthScratch = new List<ZDO>();

        // The place marks of each colony and their hash, built at most once a frame.
        private static readonly Dictionary<ZDOID, Places> PlacesKept =
            new Dictionary<ZDOID, Places>();

        private sealed class Places
        {
            /// <summary>
            /// Count is every structure record, while Marks holds at most MostPlaces records that
            /// have a ZDO, so Count can exceed Marks.Count.
            /// </summary>
            internal int Count;
            /// <summary>
            /// Hash over Marks only, in their order.
            /// </summary>
            internal int Sig;
            /// <summary>
            /// Time.frameCount of the last build; -1 forces the first one.
            /// </summary>
            internal int Frame = -1;
            internal List<StructureRecord> Records = new List<StructureRecord>();
            internal readonly List<StructureGlimpse> Marks = new List<StructureGlimpse>();
        }

        /// <summary>
        /// Rebuilds a colony's place marks at most once per rendered frame, so every Describe call
        /// in the same frame (several audiences, or the newcomer pair) shares one build.
        /// </summary>
        private static Places PlacesOf(Colony colony)
        {
            Places kept;
            if (!PlacesKept.TryGetValue(colony.Id, out kept))
            {
                // Colonies that are gone leave their entry behind, so the cache is bounded.
                if (PlacesKept.Count > MostKolonies) PlacesKept.Clear();
                PlacesKept[colony.Id] = kept = new Places();
            }
            if (kept.Frame == Time.frameCount) return kept;
            kept.Frame = Time.frameCount;
            kept.Marks.Clear();
            // The record list is kept as returned, and Describe later reads statuses from it, so
            // statuses and marks come from the same list.
            List<StructureRecord> records = colony.State.GetStructures();
            kept.Records = records;
            kept.Count = records.Count;
            // One hash in the same pass as the marks, so an unchanged list can be sent as -1.
            int sig = 17;
            foreach (StructureRecord record in records)
            {
                // The cap counts marks actually added, so records with a missing ZDO do not use up
                // a slot.
                if (kept.Marks.Count >= MostPlaces) break;
                ZDO zdo = Records.Zdo(record.Id);
                // A record whose ZDO cannot be found is neither marked nor hashed.
                if (zdo == null) continue;
                StructureGlimpse mark = new StructureGlimpse
                {
                    Name = record.Name ?? string.Empty,
                    Where = zdo.GetPosition(),
                    ForJob = NamedBy(colony, record),
                };
                kept.Marks.Add(mark);
                // Name, position rounded to a tenth of a meter, and job name are each folded in;
                // Mix depends on order, so the same marks in a new order change Sig and the list
                // is sent again.
                sig = Mix(Mix(Mix(sig, mark.Name.GetHashCode()), Rounded(mark.Where)), mark.ForJob.GetHashCode());
            }
            kept.Sig = sig;
            return kept;
        }

        static ColonyBroadcast()
        {
            // The shared tables are created here, next to the reset callback that clears Streams
            // when another world starts.
            Streams = new Dictionary<ZDOID, Stream>();
            Audiences = new Dictionary<ZDOID, List<ZNetPeer>>();
            KolonyByPeer = new Dictionary<long, ZDOID>();
            Gone = new List<ZDOID>();
            WorldScoped.OnReset(Streams.Clear); // a different world starts its delta streams anew
        }

        /// <summary>
        /// Promotes next into sent: the two references trade places and the old sent dictionary,
        /// now in next, is cleared for reuse, so no dictionary is allocated per frame.
        /// </summary>
        private static void Swap<T>(ref Dictionary<T, int> sent,
            ref Dictionary<T, int> next)
        {
            Dictionary<T, int> t = next; next = sent; sent = t; next.Clear();
        }

        /// <summary>The client-safe handle for a villager. Only the owner may assign a missing
        /// PersistentId; anyone else sends what is there, or nothing.</summary>
        private static string TokenOf(ZDO zdo)
        {
            string token = PersistentZdoReference.Get(zdo);
            // Ensure runs only on the ZDO's owner; anywhere else a missing token stays empty.
            if (string.IsNullOrEmpty(token) && zdo.IsOwner())
                token = PersistentZdoReference.Ensure(zdo);
            // A null token becomes the empty string, so the writer and the hash never see null.
            return token ?? string.Empty;
        }

        /// <summary>
        /// Writes one audience's package in a fixed order that Receive reads back field by field:
        /// header, then each colony's sections, categories, hearth limit and world list. For each
        /// section, full is passed to BroadcastRules.Send along with whether a previous value
        /// exists and whether it matches. With remember true the Sent tables become what this frame
        /// said; with false they are left as they were.
        /// </summary>
        private static ZPackage Describe(Stream to, ZDOID kolony, bool full, int sequence, bool remember = true)
        {
            // Next tables start empty, so a colony absent from this frame has no entry in them
            // and, after a remembered swap, none in Sent either.
            to.NextStrings.Clear();
            to.NextPlaces.Clear();
            to.NextStatuses.Clear();
            to.NextHeld.Clear();
            to.NextChests.Clear();
            to.NextPeople.Clear();
            ZPackage package = new ZPackage();
            package.Write(Format);
            package.Write(sequence);
            package.Write(full);

            // The colonies of this audience's Kolony.
            List<Colony> sent = new List<Colony>();
            // Colonies are taken in Colony.Instances order, skipping invalid ones and those of
            // other Kolonies; a None audience matches none.
            foreach (Colony colony in Colony.Instances)
            {
                if (colony == null || !colony.State.IsValid) continue;
                if (sent.Count >= MostColonies) break;

                ColonyState state = colony.State;
                if (kolony.IsNone() || state.KolonyId != kolony) continue;

                sent.Add(colony);
            }

            package.Write(sent.Count);

            // Sending is filled before any colony is written, so the capital check below also sees
            // colonies written later in the frame.
            Sending.Clear();
            foreach (Colony colony in sent) Sending.Add(colony.Id);
            // The villager total runs across all colonies, so MostVillagers caps the whole frame;
            // a colony reached after the cap writes no villagers.
            int people = 0;

            foreach (Colony colony in sent)
            {
                ColonyState state = colony.State;
                // This string form of the id keys every per-colony Sent table and is what the
                // reader passes to ColonyMirror.Heard.
                string id = colony.Id.ToString();
                package.Write(id);
                package.Write(state.Name ?? string.Empty);
                package.Write(colony.transform.position);

                List<Villager> loaded = new List<Villager>();
                foreach (Villager villager in Villager.LoadedIn(colony.Id))
                {
                    if (villager == null || people + loaded.Count >= MostVillagers) break;
                    // Villagers without a ZDO are left out before the cap counts them.
                    if (Records.ZdoOf(villager) == null) continue;
                    loaded.Add(villager);
                }

                PeopleScratch.Clear();
                int peopleSig = 17;
                foreach (Villager villager in loaded)
                {
                    ZDO zdo = Records.ZdoOf(villager);
                    if (zdo == null) continue;

                    VillagerState villagerState = new VillagerState(zdo);
                    string followsName = string.Empty;
                    PartyAnchor banner;
                    // followsName is set only when the villager is in a party and its banner can
                    // be found; otherwise it is empty while Follows still carries PartyOwner.
                    if (villagerState.InAParty && PartyMembership.TryLocate(villagerState, out banner))
                        followsName = banner.Name;
                    VillagerGlimpse mark = new VillagerGlimpse
                    {
                        Id = zdo.m_uid.ToString(),
                        Name = villager.DisplayName() ?? string.Empty,
                        Where = villager.transform.position,
                        Doing = villager.Activity ?? string.Empty,
                        Token = TokenOf(zdo),
                        Energy = Villager.EnergyText(villagerState) ?? string.Empty,
                        Food = Villager.FoodText(villagerState) ?? string.Empty,
                        Starving = Hunger.IsStarving(villagerState.Fed),
                        Follows = villagerState.PartyOwner,
                        FollowsName = followsName,
                        Expedition = villagerState.Expedition ?? string.Empty,
                    };
                    PeopleScratch.Add(mark);

                    // Positions count in cells of PeopleMeters, rest in steps of ten.
                    peopleSig = Mix(peopleSig, mark.Id.GetHashCode());
                    // Example: moving from x 14 to x 16 crosses from cell 2 (14 / 6 = 2.33) to
                    // cell 3 (16 / 6 = 2.67), so the list is sent again, while 13 to 14 stays in
                    // cell 2. Height is not hashed.
                    peopleSig = Mix(peopleSig, Mathf.RoundToInt(mark.Where.x / PeopleMeters));
                    peopleSig = Mix(peopleSig, Mathf.RoundToInt(mark.Where.z / PeopleMeters));
                    peopleSig = Mix(peopleSig, mark.Name.GetHashCode());
                    peopleSig = Mix(peopleSig, mark.Token.GetHashCode());
                    peopleSig = Mix(peopleSig, mark.Doing.GetHashCode());
                    // Rest counts in steps of ten: 41 and 44 both give 4, 47 gives 5. Energy text
                    // is written but not hashed, so a change to it alone does not resend the list.
                    peopleSig = Mix(peopleSig, Mathf.RoundToInt(Resting.Now(villagerState) / 10f));
                    peopleSig = Mix(peopleSig, villagerState.Resting ? 1 : 0);
                    peopleSig = Mix(peopleSig, mark.Food.GetHashCode());
                    peopleSig = Mix(peopleSig, mark.Starving ? 1 : 0);
                    peopleSig = Mix(peopleSig, mark.Follows.GetHashCode());
                    peopleSig = Mix(peopleSig, mark.FollowsName.GetHashCode());
                    peopleSig = Mix(peopleSig, mark.Expedition.GetHashCode());
                }

                // The hash is kept before the send decision, so a remembered frame records it even
                // when the list went out as -1.
                to.NextPeople[id] = peopleSig;
                int sentPeople;
                // When the list is not sent, -1 stands in for it, and Receive copies the villager
                // list it last heard for this colony.
                if (!BroadcastRules.Send(full, to.SentPeople.TryGetValue(id, out sentPeople), sentPeople == peopleSig))
                {
                    package.Write(-1);
                }
                else
                {
                    package.Write(PeopleScratch.Count);
                    // Field order here must match what Receive reads for format 10 and later.
                    foreach (VillagerGlimpse mark in PeopleScratch)
                    {
                        package.Write(mark.Id);
                        package.Write(mark.Name);
                        package.Write(mark.Where);
                        package.Write(mark.Doing);
                        package.Write(mark.Token);
                        package.Write(mark.Energy);
                        package.Write(mark.Food);
                        package.Write(mark.Starving);
                        package.Write(mark.Follows);
                        package.Write(mark.FollowsName);
                        package.Write(mark.Expedition);
                    }
                }
                // Adds this colony's villagers to the frame-wide total that the cap above checks.
                people += loaded.Count;

                package.Write(state.CountMembers(ColonyMemberKind.Villager));
                // Cached per rendered frame, so Count, Marks and Sig are shared by every audience
                // served in this frame.
                Places places = PlacesOf(colony);
                List<StructureRecord> records = places.Records;
                package.Write(places.Count);
                package.Write(JobsIndex.Current(colony).Count);

                PlaceScratch.Clear();
                PlaceScratch.AddRange(places.Marks);
                int placesSig = places.Sig;
                to.NextPlaces[id] = placesSig;
                int sentPlaces;
                // Same rule as for villagers: an unchanged place list goes out as -1.
                if (!BroadcastRules.Send(full, to.SentPlaces.TryGetValue(id, out sentPlaces), sentPlaces == placesSig))
                {
                    package.Write(-1);
                }
                else
                {
                    package.Write(PlaceScratch.Count);
                    foreach (StructureGlimpse place in PlaceScratch)
                    {
                        package.Write(place.Name);
                        package.Write(place.Where);
                        package.Write(place.ForJob);
                    }
                }

                // What the colony is waiting on.
                List<WaitingOn.Want> wants = WaitingOn.Wants((Settlement)colony);
                // Only the first MostWants wants are written, each always in full; the reader
                // rejects a waiting list longer than MostVillagers.
                int wanted = wants.Count > MostWants ? MostWants : wants.Count;
                package.Write(wanted);
                for (int w = 0; w < wanted; w++)
                {
                    WaitingOn.Want want = wants[w];
                    package.Write(want.Job ?? string.Empty);
                    package.Write(want.Reason ?? string.Empty);
                    package.Write(want.Waiting.Count);
                    foreach (string waiting in want.Waiting) package.Write(waiting ?? string.Empty);
                }

                // The record itself; strings that did not change since the last frame go as a flag only.
                ZDOID capital = state.KolonyId;
                // A colony is under a capital when its KolonyId names another colony; one whose
                // KolonyId is None or its own id is not.
                bool underCapital = !capital.IsNone() && capital != colony.Id;
                // Reflect gets true unless the colony is under a capital that is also being
                // written in this frame.
                ColonyState.Reflection reflection = state.Reflect(!underCapital || !Sending.Contains(capital));
                package.Write(reflection.Strings.Count);
                // Each string field writes its key, a send flag and, only when the flag is true,
                // the value; Receive reads a false flag as the value it last heard for that key.
                foreach (KeyValuePair<int, string> entry in reflection.Strings)
                {
                    string value = entry.Value ?? string.Empty;
                    (string, int) key = (id, entry.Key);
                    string sentValue;
                    bool send = BroadcastRules.Send(full, to.SentStrings.TryGetValue(key, out sentValue), string.Equals(sentValue, value));
                    // NextStrings keeps every value, sent or not, so a remembered frame records
                    // the whole current state.
                    to.NextStrings[key] = value;
                    package.Write(entry.Key);
                    package.Write(send);
                    if (send) package.Write(value);
                }
                package.Write(reflection.Ints.Count);
                // Int and long fields are always written whole, with no change test.
                foreach (KeyValuePair<int, int> entry in reflection.Ints)
                {
                    package.Write(entry.Key);
                    package.Write(entry.Value);
                }
                package.Write(reflection.Longs.Count);
                foreach (KeyValuePair<int, long> entry in reflection.Longs)
                {
                    package.Write(entry.Key);
                    package.Write(entry.Value);
                }

                // No seekable places are sent.
                package.Write(0);

                // Statuses follow the record list order, so for more than MostStatuses records
                // only the first 1024 are reported.
                int statusCount = Mathf.Min(records.Count, MostStatuses);
                int statusSig = 17;
                StatusScratch.Clear();
                for (int s = 0; s < statusCount; s++)
                {
                    // A status is keyed by the record's PersistentId when it has one, otherwise by
                    // its id string.
                    string key = string.IsNullOrEmpty(records[s].PersistentId) ? records[s].Id.ToString() : records[s].PersistentId;
                    int status = (int)records[s].StatusIn((Settlement)colony);
                    StatusScratch.Add((key, status));
                    // An order-dependent hash: the same statuses in another record order are sent
                    // again.
                    statusSig = Mix(Mix(statusSig, key.GetHashCode()), status);
                }
                to.NextStatuses[id] = statusSig;
                int sentStatuses;
                if (!BroadcastRules.Send(full, to.SentStatuses.TryGetValue(id, out sentStatuses), sentStatuses == statusSig))
                {
                    package.Write(-1);
                }
                else
                {
                    package.Write(StatusScratch.Count);
                    foreach ((string, int) status in StatusScratch)
                    {
                        package.Write(status.Item1);
                        package.Write(status.Item2);
                    }
                }

                package.Write(underCapital ? capital.ToString() : string.Empty);

                // HeldScratch is reused for chests below, so the held list is fully written before
                // it is cleared again.
                HeldScratch.Clear();
                int heldSig = 17;
                foreach (KeyValuePair<string, int> held in Stock.AllHeld((Settlement)colony))
                {
                    if (HeldScratch.Count >= MostHeld) break;
                    // Zero and negative quantities are skipped, so they are neither sent nor
                    // hashed.
                    if (held.Value <= 0) continue;
                    HeldScratch.Add(held);
                    // The held hash is a sum of per-item mixes, so the order Stock.AllHeld returns
                    // does not matter: 3 of an item with key hash h always adds h * 31 + 3.
                    heldSig += Mix(held.Key.GetHashCode(), held.Value);
                }
                to.NextHeld[id] = heldSig;
                int sentHeld;
                if (!BroadcastRules.Send(full, to.SentHeld.TryGetValue(id, out sentHeld), sentHeld == heldSig))
                {
                    package.Write(-1);
                }
                else
                {
                    package.Write(HeldScratch.Count);
                    foreach (KeyValuePair<string, int> held in HeldScratch)
                    {
                        package.Write(held.Key);
                        package.Write(held.Value);
                    }
                }

                // Members whose own record still says they live here.
                int living = 0;
                // Counts only members whose own ZDO still names this colony, so it can be lower
                // than the CountMembers figure written earlier.
                foreach (ZDOID member in state.GetMembers(ColonyMemberKind.Villager))
                {
                    ZDO zdo = Records.Zdo(member);
                    if (zdo != null && ColonyMembership.GetColony(zdo) == colony.Id) living++;
                }
                package.Write(living);

                HeldScratch.Clear();
                // Chests start their hash at 19 rather than 17 but otherwise follow the held
                // rules.
                int chestsSig = 19;
                foreach (KeyValuePair<string, int> held in Stock.ChestsHold((Settlement)colony))
                {
                    if (HeldScratch.Count >= MostHeld) break;
                    if (held.Value <= 0) continue;
                    HeldScratch.Add(held);
                    chestsSig += Mix(held.Key.GetHashCode(), held.Value);
                }
                to.NextChests[id] = chestsSig;
                int sentChests;
                if (!BroadcastRules.Send(full, to.SentChests.TryGetValue(id, out sentChests), sentChests == chestsSig))
                {
                    package.Write(-1);
                }
                else
                {
                    package.Write(HeldScratch.Count);
                    foreach (KeyValuePair<string, int> held in HeldScratch)
                    {
                        package.Write(held.Key);
                        package.Write(held.Value);
                    }
                }
            }

            // Only a remembered frame becomes the reference the next delta is measured against.
            if (remember)
            {
                // Strings are swapped by hand because Swap only handles dictionaries of int
                // values; the tuple-keyed string table gets the same exchange and clear.
                Dictionary<(string, int), string> strings = to.NextStrings;
                to.NextStrings = to.SentStrings;
                to.SentStrings = strings;
                to.NextStrings.Clear();
                Swap(ref to.SentPlaces, ref to.NextPlaces);
                Swap(ref to.SentStatuses, ref to.NextStatuses);
                Swap(ref to.SentHeld, ref to.NextHeld);
                Swap(ref to.SentChests, ref to.NextChests);
                Swap(ref to.SentPeople, ref to.NextPeople);
            }
            else
            {
                // An unremembered frame throws away what it gathered, so the Sent tables still
                // describe the last remembered frame.
                to.NextStrings.Clear();
                to.NextPlaces.Clear();
                to.NextStatuses.Clear();
                to.NextHeld.Clear();
                to.NextChests.Clear();
                to.NextPeople.Clear();
            }

            // Item categories: on a full frame, on a change, and at least every thirty seconds.
            string categories = ItemCategories.Text();
            // Text is compared by value; when nothing is due, an empty string goes in its place,
            // which Receive ignores.
            bool sendCategories = full || categories != to.SentCategories || Time.time >= to.NextCategories;
            package.Write(sendCategories ? categories : string.Empty);
            // An unremembered frame can still carry the categories but leaves SentCategories and
            // the thirty-second timer alone.
            if (sendCategories && remember)
            {
                to.SentCategories = categories;
                to.NextCategories = Time.time + 30f;
            }

            package.Write(HearthLimit.Known());

            // Every Kolony in the world, with its members and bases.
            package.Write(WorldNow.Count);
            foreach (Listed listed in WorldNow)
            {
                package.Write(listed.Id.ToString());
                package.Write(listed.State.MembersText);
                // Bases beyond MostBases are dropped.
                int bases = Mathf.Min(listed.Bases.Count, MostBases);
                package.Write(bases);
                for (int b = 0; b < bases; b++)
                {
                    package.Write(listed.Bases[b].m_uid.ToString());
                    package.Write(listed.Bases[b].GetPosition());
                }
            }

            return package;
        }

        /// <summary>Lists every Kolony in the world by its hearths.</summary>
        private static void ListWorld()
        {
            // WorldNow is rebuilt from scratch on each call; Kolony.Hearths fills the reused
            // HearthScratch.
            WorldNow.Clear();
            List<ZDO> found = HearthScratch;
            global::Jalnolor.Colonies.Kolony.Hearths(found);
            foreach (ZDO hearth in found)
            {
                // Hearths that Kolony.Sorted rejects are skipped and belong to no listed Kolony.
                if (!global::Jalnolor.Colonies.Kolony.Sorted(hearth)) continue;

                ZDOID kolony = global::Jalnolor.Colonies.Kolony.IdOf(hearth);
                // Find scans WorldNow, so hearths of one Kolony are merged into one entry whatever
                // order they arrive in.
                Listed book = WorldNow.Find(l => l.Id == kolony);
                if (book == null)
                {
                    ZDO zdo = Records.Zdo(kolony);
                    // A Kolony whose own record cannot be found is not listed, nor are its
                    // hearths; past MostKolonies no new Kolony is added, but hearths of listed
                    // ones still are.
                    if (zdo == null || WorldNow.Count >= MostKolonies) continue;

                    book = new Listed { Id = kolony, State = new ColonyState(zdo) };
                    WorldNow.Add(book);
                }
                book.Bases.Add(hearth);
            }
        }

        /// <summary>Mixes one field into a hash. Position rounds to a tenth.</summary>
        private static int Mix(int hash, int value) { return hash * 31 + value; }

        /// <summary>
        /// Example: a position of (1.234, 0, 5.06) becomes 12, 0 and 51 before mixing, so shifts of
        /// a few centimeters usually leave the hash unchanged.
        /// </summary>
        private static int Rounded(Vector3 where) =>
            Mix(Mix(Mathf.RoundToInt(where.x * 10), Mathf.RoundToInt(where.y * 10)), Mathf.RoundToInt(where.z * 10));

        /// <summary>The name of the job whose areas point at this structure, if any.</summary>
        private static string NamedBy(Colony colony, StructureRecord record)
        {
            // The first job in JobsIndex order whose Areas lists the record's PersistentId gives
            // the name.
            foreach (JobDefinition job in JobsIndex.Current(colony))
            {
                if (job == null || job.Areas == null) continue;
                foreach (string point in job.Areas) if (point == record.PersistentId) return job.Name ?? string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Client-side reader for what Describe writes. It fills local lists and calls
        /// ColonyMirror.Accept only after the whole package has been read, so any early exit leaves
        /// the mirror as it was. Older formats are still read, each field guarded by the format
        /// that added it.
        /// </summary>
        private static IEnumerator Receive(long sender, ZPackage package)
        {
            if (package == null) yield break;
            // Packages from anyone but the server peer are ignored.
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) yield break;

            List<ColonyGlimpse> colonies = new List<ColonyGlimpse>();
            string categories = null;
            int sequence = 0;
            int length = -1;
            List<KolonyGlimpse> worlds = null;
            try
            {
                int format = package.ReadInt();
                // Formats newer than Format, and zero or negative ones, are refused outright.
                if (format < 1 || format > Format) yield break;
                if (format >= 9)
                {
                    sequence = package.ReadInt();

                    // A full frame stands alone; a delta must follow the last frame heard.
                    bool full = package.ReadBool();
                    // Example: with ColonyMirror.Sequence at 41, a delta numbered 42 is read,
                    // while 43 means one was missed, so a resync is asked for and this package is
                    // dropped.
                    if (!full && sequence != ColonyMirror.Sequence + 1)
                    {
                        AskResync();
                        yield break;
                    }
                }
                int size = package.ReadInt();
                if (size < 0 || size > MostColonies) yield break;

                for (int i = 0; i < size; i++)
                {
                    ColonyGlimpse glimpse = new ColonyGlimpse
                    {
                        Id = package.ReadString(),
                        Name = package.ReadString(),
                        Where = package.ReadVector3(),
                    };
                    // What the mirror holds for this colony id; the -1 and false markers below
                    // copy from it, and the whole package is dropped when the needed part is
                    // missing.
                    ColonyMirror.Received last = ColonyMirror.Heard(glimpse.Id);

                    int count = package.ReadInt();
                    // Before format 11 a -1 count is not a marker; it fails the range check and
                    // drops the package.
                    if (format >= 11 && count == -1)
                    {
                        // Unchanged - copied from what was last heard.
                        if (last?.People == null) yield break;
                        glimpse.People.AddRange(last.People);
                        // Setting count to 0 skips the read loop while the copied villagers stay
                        // in the list.
                        count = 0;
                    }
                    if (count < 0 || count > MostVillagers) yield break;
                    for (int v = 0; v < count; v++)
                    {
                        glimpse.People.Add(new VillagerGlimpse
                        {
                            Id = package.ReadString(),
                            Name = package.ReadString(),
                            Where = package.ReadVector3(),
                            Doing = package.ReadString(),
                        });

                        if (format < 5) continue; // before then a villager travelled bare

                        VillagerGlimpse mark = glimpse.People[glimpse.People.Count - 1];
                        mark.Token = package.ReadString();
                        mark.Energy = package.ReadString();
                        mark.Food = package.ReadString();
                        mark.Starving = package.ReadBool();

                        // Party fields arrived in format 7 and the expedition text in format 10.
                        if (format < 7) continue;
                        VillagerGlimpse pack = glimpse.People[glimpse.People.Count - 1];
                        pack.Follows = package.ReadLong();
                        pack.FollowsName = package.ReadString();

                        if (format >= 10) glimpse.People[glimpse.People.Count - 1].Expedition = package.ReadString();
                    }

                    if (format >= 2)
                    {
                        glimpse.Population = package.ReadInt();
                        glimpse.Structures = package.ReadInt();
                        glimpse.Jobs = package.ReadInt();

                        count = package.ReadInt();
                        // An unchanged place list takes last.Places as it stands.
                        if (format >= 9 && count == -1)
                        {
                            if (last?.Places == null) yield break;
                            glimpse.Places = last.Places;
                            count = 0;
                        }
                        if (count < 0 || count > MostPlaces) yield break;
                        for (int s = 0; s < count; s++)
                        {
                            glimpse.Places.Add(new StructureGlimpse
                            {
                                Name = package.ReadString(),
                                Where = package.ReadVector3(),
                                ForJob = package.ReadString(),
                            });
                        }

                        // What the colony is waiting on.
                        count = package.ReadInt();
                        // Wants are never sent as -1, so they are always read in full.
                        if (count < 0 || count > MostWants) yield break;
                        for (int w = 0; w < count; w++)
                        {
                            WantGlimpse on = new WantGlimpse { Job = package.ReadString(), Reason = package.ReadString() };
                            int waiting = package.ReadInt();
                            if (waiting < 0 || waiting > MostVillagers) yield break;
                            for (int n = 0; n < waiting; n++) on.Waiting.Add(package.ReadString());
                            glimpse.Wants.Add(on);
                        }
                    }

                    glimpse.Record.ColonyId = glimpse.Id;
                    if (format >= 3)
                    {
                        count = package.ReadInt();
                        // Strings, ints and longs each allow at most 64 entries.
                        if (count < 0 || count > 64) yield break;
                        for (int f = 0; f < count; f++)
                        {
                            int key = package.ReadInt();
                            // From format 9 each string has a flag before it; a false flag reads
                            // no value.
                            if (format >= 9 && !package.ReadBool())
                            {
                                // Unchanged - the last value heard for this key.
                                string known;
                                if (last == null || !last.Strings.TryGetValue(key, out known)) yield break;
                                glimpse.Record.Strings[key] = known;
                            }
                            else glimpse.Record.Strings[key] = package.ReadString();
                        }

                        count = package.ReadInt();
                        if (count < 0 || count > 64) yield break;
                        for (int f = 0; f < count; f++)
                        {
                            int key = package.ReadInt();
                            glimpse.Record.Ints[key] = package.ReadInt();
                        }

                        count = package.ReadInt();
                        if (count < 0 || count > 64) yield break;
                        for (int f = 0; f < count; f++)
                        {
                            int key = package.ReadInt();
                            glimpse.Record.Longs[key] = package.ReadLong();
                        }
                    }

                    if (format >= 4)
                    {
                        count = package.ReadInt();
                        // Seekable places are still read and stored, though the current writer
                        // sends a count of zero.
                        if (count < 0 || count > MostSeekable) yield break;
                        for (int s = 0; s < count; s++)
                        {
                            string foot = package.ReadString();
                            glimpse.Seekable[foot] = package.ReadVector3();
                        }
                    }

                    if (format >= 6)
                    {
                        count = package.ReadInt();
                        if (format >= 9 && count == -1)
                        {
                            if (last?.Statuses == null) yield break;
                            glimpse.Statuses = last.Statuses;
                            count = 0;
                        }
                        if (count < 0 || count > MostStatuses) yield break;
                        for (int s = 0; s < count; s++)
                        {
                            string key = package.ReadString();
                            glimpse.Statuses[key] = (StructureStatus)package.ReadInt();
                        }
                    }

                    if (format >= 10)
                    {
                        glimpse.Capital = package.ReadString();
                        // A capital equal to the colony's own id is stored as empty; the empty
                        // string written for a colony under no capital is stored as is.
                        glimpse.Record.CapitalId = glimpse.Capital == glimpse.Id ? string.Empty : glimpse.Capital;
                        count = package.ReadInt();
                        // -1 copies the held table last heard, zero or more reads a new one, -2
                        // leaves Held as the new glimpse had it, and any other negative ends the
                        // read.
                        if (count == -1)
                        {
                            if (last?.Held == null) yield break;
                            glimpse.Held = last.Held;
                        }
                        else if (count >= 0)
                        {
                            if (count > MostHeld) yield break;
                            glimpse.Held = new Dictionary<string, int>();
                            for (int h = 0; h < count; h++)
                            {
                                string ingredient = package.ReadString();
                                glimpse.Held[ingredient] = package.ReadInt();
                            }
                        }
                        else if (count != -2)
                        {
                            // An unknown marker: stop rather than misread the remainder.
                            yield break;
                        }

                        // Living follows the held section in every case that goes on reading.
                        glimpse.Living = package.ReadInt();
                    }

                    // Chest contents exist only at the current Format; -1 and non-negative counts
                    // are read, and any other value ends the read.
                    if (format >= Format)
                    {
                        count = package.ReadInt();
                        if (count == -1)
                        {
                            if (last?.Chests == null) yield break;
                            glimpse.Chests = last.Chests;
                        }
                        else if (count >= 0)
                        {
                            if (count > MostHeld) yield break;
                            glimpse.Chests = new Dictionary<string, int>();
                            for (int h = 0; h < count; h++)
                            {
                                string ingredient = package.ReadString();
                                glimpse.Chests[ingredient] = package.ReadInt();
                            }
                        }
                        else
                        {
                            yield break;
                        }
                    }

                    colonies.Add(glimpse);
                }

                if (format >= 8) categories = package.ReadString();

                // length carries the HearthLimit.Known value that Describe writes right after the
                // categories; it stays -1 before format 9.
                if (format >= 9) length = package.ReadInt();
                if (format >= 10)
                {
                    // Every Kolony on the server, with its members and bases.
                    int count = package.ReadInt();
                    if (count < 0 || count > MostKolonies) yield break;
                    worlds = new List<KolonyGlimpse>();
                    for (int k = 0; k < count; k++)
                    {
                        // Kolony ids are parsed back from strings; an entry that parses to None is
                        // read through but not kept.
                        KolonyGlimpse pillar = new KolonyGlimpse
                        {
                            Id = ColonyMirror.Parse(package.ReadString()),
                            Members = package.ReadString(),
                        };
                        int with = package.ReadInt();
                        if (with < 0 || with > MostColonies) yield break;
                        for (int w = 0; w < with; w++)
                        {
                            ZDOID hearth = ColonyMirror.Parse(package.ReadString());
                            pillar.Bases.Add(new KeyValuePair<ZDOID, Vector3>(hearth, package.ReadVector3()));
                        }
                        if (!pillar.Id.IsNone()) worlds.Add(pillar);
                    }
                }
            }
            catch (Exception error)
            {
                // An exception from any read lands here; the warning is logged and nothing from
                // this package is accepted.
                Log.Warning("[net] unreadable colony summary: " + error.Message);
                yield break;
            }

            // Reached only after a complete read; sequence stays 0 for formats before 9.
            ColonyMirror.Accept(colonies, length, sequence, worlds);
            // Empty category text, as written when nothing was due, leaves the client's categories
            // as they were.
            if (!string.IsNullOrEmpty(categories)) ItemCategories.FromServerText(categories);
        }
    }
}

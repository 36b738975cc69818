using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using Jotunn.Managers;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Party;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Net
{
    /// <summary>
    /// Asks a colony for an item, and gives one back.
    ///
    /// A villager's bag and gear live on the host. The client cannot change them itself, so a
    /// hand-over is a question: "let me have one of these, from <b>this</b> store of <b>this</b>
    /// villager", and only on the host does anything happen, and the host answers with what it did.
    ///
    /// <para>Nothing here trusts its right to an answer. It is the <b>host</b> that says whether the
    /// player may read or change that villager.</para>
    ///
    /// <para>
    /// An item handed over leaves the player's hand the moment it is sent, and what arrives a reply
    /// later - a rejection, or no answer at all - decides whether the player gets it back.
    /// </para>
    /// </summary>
    internal static class VillagerRequests
    {
        /// <summary>Long enough that a genuine trip to the host and back is not taken for one that
        /// cannot come; after this the item is given back to the player.</summary>
        private const float PatienceSeconds = 60f;

        /// <summary>The id prefix of an answer that marks a villager's mirrored record as stale.</summary>
        internal const string StalePrefix = "stale:";

        /// <summary>The id prefix of an answer carrying a villager's history.</summary>
        internal const string HistoryPrefix = "history:";

        /// <summary>A request that has not been answered yet, by its id, with the item it holds
        /// back from the player if it handed one over.</summary>
        private static readonly Dictionary<string, Waiting> Pending = new Dictionary<string, Waiting>();

        /// <summary>What each given-back request returned to the player, by its id, so a late
        /// grant that follows can still take it back once. Cleared when it has been acted on and
        /// on a world change.</summary>
        private static readonly Dictionary<string, ItemDrop.ItemData> GivenBack = new Dictionary<string, ItemDrop.ItemData>();

        private static int _next;

        /// <summary>
        /// A trophy studied rather than given: <c>teach:&lt;the skill&gt;</c> in the store's place.
        /// </summary>
        internal const string TeachPrefix = "teach:";

        static VillagerRequests()
        {
            WorldScoped.OnReset(GiveEverythingBack);
        }

        /// <summary>A request that has not been answered - whether it took an item from the player,
        /// the item it holds back, and when it was sent.</summary>
        private sealed class Waiting
        {
            internal bool   Giving;
            internal ItemDrop.ItemData Escrow;
            internal float  Since;
        }

        /// <summary>Every request has failed. An item that came off the player and was never
        /// answered for is theirs again, and the bookkeeping is dropped.</summary>
        internal static void GiveEverythingBack()
        {
            foreach (Waiting w in Pending.Values) {
                if (w.Giving) Receive(w.Escrow);
            }

            Pending.Clear();
            GivenBack.Clear();
        }

        /// <summary>
        /// Ask a colony to take one item out of the player's inventory into one of the villager's
        /// stores, handing it over first. The item is gone when this returns, and back if it is
        /// refused or nothing comes back.
        /// </summary>
        internal static void RequestGive(ZDOID villager, string store, ItemDrop.ItemData item, bool cargo = false)
        {
            Player player = Player.m_localPlayer;
            if (player == null || item == null) return;
            string encoded = Encode(item);
            if (encoded == null) return;

            string id = NextId();
            // The clone is taken before the removal, so the held-back copy stays whole whatever
            // the inventory does to the original when it is removed.
            ItemDrop.ItemData escrow = item.Clone();
            player.GetInventory().RemoveItem(item);
            // The request is recorded before sending so that a failed send can go through GiveBack
            // and find it; recorded after, the item would be lost.
            Pending[id] = new Waiting { Giving = true, Escrow = escrow, Since = Time.time };
            if (!ColonyCommands.Send(Command.GiveItem, villager.ToString(), store, id, encoded,
                    cargo ? "1" : "0")) {
                GiveBack(id, "Could not reach the server.");
            }
        }

        /// <summary>
        /// Ask a colony to hire one villager. <paramref name="paid"/> is held until the host has
        /// <b>decided</b> - it is given back if the host refuses or does not answer.
        /// </summary>
        internal static void RequestHire(ZDOID colony, ItemDrop.ItemData paid)
        {
            string id = NextId();
            // Giving follows whether anything was paid, so a hire with nothing paid returns
            // nothing on refusal or silence and only says why.
            Pending[id] = new Waiting { Giving = paid != null, Escrow = paid, Since = Time.time };
            if (!ColonyCommands.Send(Command.HireVillager, colony.ToString(), id)) {
                GiveBack(id, "Could not reach the server.");
            }
        }

        /// <summary>Ask a colony to move one item out of a villager's store into the player's
        /// inventory, found by <paramref name="prefab"/> and <paramref name="stack"/>.</summary>
        internal static void RequestTake(ZDOID villager, string store, string prefab, int stack)
        {
            string id = NextId();
            Pending[id] = new Waiting { Giving = false, Since = Time.time };
            if (!ColonyCommands.Send(Command.TakeItem, villager.ToString(), store, id, prefab,
                    stack.ToString(CultureInfo.InvariantCulture))) {
                // Nothing came off the player for a take, so a failed send only drops the request
                // and says so; it is never remembered in GivenBack.
                Pending.Remove(id);
                Report.Say("Could not reach the server.");
            }
        }

        /// <summary>
        /// When this villager is not ours to change, ask the host to change it instead.
        /// </summary>
        internal static bool Ask(ZDO villager, string what, string value)
        {
            return villager != null && Ask(villager.m_uid, villager.IsOwner(), what, value);
        }

        /// <inheritdoc cref="Ask(ZDO,string,string)"/>
        internal static bool Ask(ZDOID villager, bool ownedHere, string what, string value)
        {
            // Returns false when the caller may change the villager itself, so the caller goes on
            // to change it locally; true means the host was asked, even when the send failed.
            if (!ColonyCommands.MustAsk || villager.IsNone() || ownedHere) return false;
            if (!ColonyCommands.Send(Command.VillagerValue, villager.ToString(), what, value ?? string.Empty)) {
                Report.Say("Could not reach the server.");
            }

            return true;
        }

        /// <summary>A reply, on the client: to a request this side is still holding
        /// (<see cref="Pending"/>), a late grant for one already given back, or one of the
        /// answers that carry their meaning in the id's prefix.</summary>
        internal static void Answered(List<string> args)
        {
            // An answer carries at least the id, a "1" for granted and the line to say; a fourth
            // argument, when present, is an encoded item or other payload.
            if (args.Count < 3) return;
            string id    = args[0];
            bool   done  = args[1] == "1";
            string saide = args[2];

            // The prefixed ids are checked before GivenBack and Pending, since NextId only ever
            // makes plain numbers and a prefixed id can never be in either.
            if (id.StartsWith("overflowtake:", StringComparison.Ordinal)) {
                // a stack taken out of the overflow store: put it back in the player's hands when
                // it was granted, and say it. A refusal moved nothing.
                OverflowHold brought;
                if (done && args.Count >= 4 && OverflowCodec.TryDecode(args[3], out brought)) {
                    OverflowStore.Give(brought);
                }

                if (!string.IsNullOrEmpty(saide)) Report.Say(saide);
                return;
            }

            if (id.StartsWith(HistoryPrefix, StringComparison.Ordinal)) {
                // a villager's history, cached when it comes back
                if (args[1] == "2") return;
                HistoryCache.Put(id.Substring(HistoryPrefix.Length),
                    done && args.Count >= 4 ? args[3] : string.Empty);
            } else if (id.StartsWith("invite:", StringComparison.Ordinal)) {
                // the answer to joining by an invitation code
                StartApp.Invitation(id.Substring("invite:".Length), saide,
                    args.Count >= 4 ? args[3] : string.Empty);
            } else if (id.StartsWith(StalePrefix, StringComparison.Ordinal)) {
                // the host says this villager's mirrored record is out of date
                ColonyMirror.MarkStale(id.Substring(StalePrefix.Length));
                if (!string.IsNullOrEmpty(saide)) Report.Say(saide);
                return;
            } else if (GivenBack.TryGetValue(id, out ItemDrop.ItemData earlier)) {
                // Removed before acting, so a second late grant for the same id finds nothing here
                // and cannot take the item back twice.
                GivenBack.Remove(id);
                // the item was already given back; a late grant means the host took it after all
                if (done) Reclaim(earlier);
            } else if (!Pending.TryGetValue(id, out Waiting w)) {
                // an answer with no request held here: a grant that carries an item came out on
                // the host and must come here rather than disappear; anything else changes nothing.
                if (done && args.Count >= 4) {
                    // A grant for an id held nowhere still hands over any item it carries: the
                    // host already took it out of the store, and dropping it here would lose it.
                    ItemDrop.ItemData part = Decode(args[3]);
                    if (part != null) Receive(part);
                }
            } else {
                Pending.Remove(id);
                // A give, or a hire or take answered without an item: a grant only says the line,
                // and a refusal returns the held item when there is one.
                if (w.Giving || (w.Escrow == null && args.Count < 4)) {
                    if (done || w.Escrow == null) Report.Say(saide);
                    else Return(w.Escrow, saide);
                } else if (!done) {
                    // a refusal with nothing held back - only say it
                    Report.Say(saide);
                } else {
                    // A granted take: the item comes from the answer's payload, and a missing or
                    // unreadable one gives the player nothing but the line.
                    ItemDrop.ItemData passed = args.Count >= 4 ? Decode(args[3]) : null;
                    if (passed != null) Receive(passed);
                    Report.Say(saide);
                }
            }
        }

        /// <summary>Give back anything the host never answered. Run on the client's own timer: a
        /// server must not be able to take an item for good by staying silent.</summary>
        internal static void Expire()
        {
            if (Pending.Count == 0) return;
            List<string> late = null;
            foreach (KeyValuePair<string, Waiting> p in Pending) {
                // Time.time only moves forward within a session, so a request sent at 10s is given
                // back on the first check at or after 70s.
                if (Time.time - p.Value.Since < PatienceSeconds) continue;
                (late ?? (late = new List<string>())).Add(p.Key);
            }

            if (late == null) return;
            foreach (string id in late) {
                GiveBack(id, "The server did not answer - nothing was handed over.");
            }
        }

        /// <summary>Give up on a request: return what it held back to the player, remember it in
        /// case a late grant follows, and say why.</summary>
        private static void GiveBack(string id, string said)
        {
            if (!Pending.TryGetValue(id, out Waiting w)) return;
            Pending.Remove(id);
            if (w.Giving) {
                // Bounds the remembered give-backs; past 64 all are forgotten at once, and a late
                // grant for a forgotten id then falls to the no-request branch, which reclaims
                // nothing.
                if (GivenBack.Count > 64) GivenBack.Clear();
                // A separate clone is kept, since Return hands the escrow itself to the inventory,
                // which may merge or change it.
                if (w.Escrow != null) GivenBack[id] = w.Escrow.Clone();
                Return(w.Escrow, said);
            } else {
                Report.Say(said);
            }
        }

        /// <summary>Take a hand-over back out of the player's inventory - for the host's grant that
        /// only turned up after the item had already been given back.</summary>
        private static void Reclaim(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (player == null || item?.m_shared == null) return;
            Inventory inv = player.GetInventory();
            int want = item.m_stack;
            // Copied first because RemoveItem changes the inventory's own list while it is walked.
            foreach (ItemDrop.ItemData stack in new List<ItemDrop.ItemData>(inv.GetAllItems())) {
                if (want <= 0) break;
                // Equipped items are never taken, and only stacks matching name, quality and world
                // level count, so a different item of the same name stays untouched.
                if (stack.m_equipped || stack.m_shared.m_name != item.m_shared.m_name
                    || stack.m_quality != item.m_quality || stack.m_worldLevel != item.m_worldLevel) continue;
                // For example, reclaiming 5 from stacks of 3 and 4 takes 3 and then 2, leaving
                // want at 0.
                int take = Mathf.Min(want, stack.m_stack);
                inv.RemoveItem(stack, take);
                want -= take;
            }

            string name = Localization.instance.Localize(item.m_shared.m_name);
            if (want > 0) {
                Log.Warning($"[trade] a late hand-over of {name} could not be taken back ({want} left)");
                Report.Say($"The server took the {name} after all, and not all of it could be taken back from you.");
            } else {
                Report.Say($"The server took the {name} after all.");
            }
        }

        private static void Return(ItemDrop.ItemData escrow, string said)
        {
            Receive(escrow);
            Report.Say(said);
        }

        /// <summary>Give an item to the player, with the ordinary drop-at-the-feet when there is
        /// no room - a returned item must come back whether or not the inventory has space.</summary>
        private static void Receive(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (player == null || item == null) return;
            Inventory inv = player.GetInventory();
            // CanAddItem is checked first so a failed AddItem does not leave part of the stack in
            // the inventory before the rest is dropped.
            if (inv.CanAddItem(item) && inv.AddItem(item)) return;
            // Dropped one step ahead of the player and one unit up, so the item does not land
            // inside the player or the ground.
            ItemDrop.DropItem(item, 0, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
            string nameOnFloor = Localization.instance != null
                ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            Log.Info($"[trade] {item.m_stack} {nameOnFloor} came back with no room in the player's inventory - dropped at their feet");
            // said on screen, so the player knows the item is on the ground and not in the inventory
            player.Message(MessageHud.MessageType.Center, $"{item.m_stack} {nameOnFloor} is on the ground at your feet - your inventory is full.");
        }

        private static string NextId()
        {
            // Ids restart only with the process and are per client; the host echoes them back, so
            // they only need to be unique among this side's own requests.
            return (++_next).ToString(CultureInfo.InvariantCulture);
        }

        // ── host side ───────────────────────────────────────────────────────────

        /// <summary>A hire, on the host: a new villager spawned for the colony now, and the
        /// answer says whether it could be placed.</summary>
        internal static void Hire(long sender, Colony colony, string id)
        {
            if (colony == null) {
                Answer(sender, id, false, "That Kolony cannot be reached.");
                return;
            }

            Villager newcomer = VillagerLifecycle.Spawn(colony);
            Answer(sender, id, newcomer != null,
                newcomer != null ? $"A new villager joined {colony.State.Name}."
                                 : "That villager could not be placed.");
        }

        private static void Answer(long sender, string id, bool ok, string said)
        {
            ColonyCommands.Answer(sender, id, ok ? "1" : "0", said);
        }

        /// <summary>Find a villager the sender may change, and hand one of its stores an item -
        /// said back either way so the player sees it.</summary>
        internal static void Give(long sender, string villagerId, string store, string id, string encoded,
            bool cargo = false)
        {
            // A teach store is tested before anything is decoded or found, since it routes the
            // trophy to Teach and never into a store.
            if (store != null && store.StartsWith(TeachPrefix, StringComparison.Ordinal)) {
                Teach(sender, villagerId, store.Substring(TeachPrefix.Length), id, encoded);
                return;
            }

            ItemDrop.ItemData item = Decode(encoded);
            Inventory into = Store(sender, villagerId, store, out Villager villager, out string refused);
            if (into == null || item == null) {
                ColonyCommands.Answer(sender, id, "0", refused ?? "That could not be handed over.");
                return;
            }

            // Both calls are needed: CanAddItem refuses a full store before AddItem can place part
            // of a stack.
            if (!into.CanAddItem(item) || !into.AddItem(item)) {
                ColonyCommands.Answer(sender, id, "0", $"{villager.DisplayName()} has no room for that.");
                return;
            }

            // Changed is raised only after a successful add, so a refused give leaves the store as
            // it was.
            into.Changed();
            // Cargo is recorded only for the bag, and only when the item has a prefab to name it
            // by.
            if (cargo && store == "bag" && item.m_dropPrefab != null) {
                villager.State.AddCargo(PrefabNames.Of(item.m_dropPrefab));
            }
            ColonyCommands.Answer(sender, id, "1",
                $"Gave {Localization.instance.Localize(item.m_shared.m_name)} to {villager.DisplayName()}.");
        }

        /// <summary>
        /// Teach a villager a skill from a trophy: answered with whether it learned anything and
        /// what is to be said about it.
        /// </summary>
        private static void Teach(long sender, string villagerId, string skillText, string id, string encoded)
        {
            ItemDrop.ItemData item = Decode(encoded);
            string prefab = item != null && item.m_dropPrefab != null ? PrefabNames.Of(item.m_dropPrefab) : null;
            // The skill arrives as a number in text; anything not a defined Skill, or an item that
            // is not a trophy, is refused before any villager is looked up.
            if (!int.TryParse(skillText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int skillNumber)
                || !Enum.IsDefined(typeof(Skill), skillNumber)
                || !TrophyTable.IsTrophy(prefab)) {
                ColonyCommands.Answer(sender, id, "0", "Only a trophy can be studied.");
                return;
            }

            if (Store(sender, villagerId, "bag", out Villager villager, out string refused) == null) {
                ColonyCommands.Answer(sender, id, "0", refused ?? "That villager cannot study just now.");
                return;
            }

            double progress = Teaching.Learn(villager, (Skill)skillNumber, prefab, item.m_stack, item.m_shared, out string said);
            // Granted only when some progress was made, so a trophy that taught nothing is
            // answered as refused.
            ColonyCommands.Answer(sender, id, progress > 0 ? "1" : "0", said);
        }

        /// <summary>Find a villager's store and take one item out of it - answering with the item
        /// actually taken, so it can be given to the player. The host is the only thing that
        /// touches the store.</summary>
        internal static void Take(long sender, string villagerId, string store, string id, string prefab, string stack)
        {
            Inventory from = Store(sender, villagerId, store, out Villager villager, out string refused);
            if (from == null) {
                ColonyCommands.Answer(sender, id, "0", refused ?? "Nothing could be taken.");
                return;
            }

            // An unreadable stack count becomes 0 and is passed on to Handover.Stack as it stands.
            int wanted = int.TryParse(stack, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;
            ItemDrop.ItemData found = Handover.Stack(from, prefab, wanted);
            // The item is encoded before it is removed, so a take that cannot be packaged leaves
            // the store unchanged and is refused.
            string encoded = found != null ? Encode(found) : null;
            if (encoded == null) {
                ColonyCommands.Answer(sender, id, "0", "They no longer have that.");
                return;
            }

            from.RemoveItem(found);
            from.Changed();
            ColonyCommands.Answer(sender, id, "1", $"Took {found.m_stack} x {Localization.instance.Localize(found.m_shared.m_name)} from {villager.DisplayName()}.", encoded);
        }

        /// <summary>Change one of a villager's own values - its name, its stance - or have it
        /// answer a line of talk, for a player allowed to.</summary>
        internal static void SetValue(long sender, string villagerId, string what, string value)
        {
            ZDO zdo = ColonyCommands.Find(villagerId);
            Colony colony = zdo != null ? Colony.FindFor(zdo) : null;
            // Refused unless the sender is allowed and the host can take ownership to write the
            // record; nothing is answered by id, so the client holds no request for it.
            if (zdo == null || !Access.Allows(zdo, ColonyCommands.PlayerOf(sender)) || !Ownership.Edit(zdo)) {
                ColonyCommands.Tell(sender, "That villager is not yours to change.");
                return;
            }

            VillagerState state = new VillagerState(zdo);
            switch (what) {
                case "name":
                    string name = (value ?? string.Empty).Trim();
                    // A name that is blank after trimming or longer than 40 characters is ignored,
                    // not shortened.
                    if (name.Length > 0 && name.Length <= 40) state.SetName(name);
                    break;
                case "stance":
                    // Only a defined Stance value is applied; an unknown key or unparsable value
                    // changes nothing.
                    if (int.TryParse(value, out int stance) && Enum.IsDefined(typeof(Stance), stance)) {
                        state.SetStance((Stance)stance);
                    }

                    break;
                case "talk":
                    // a line of talk, answered by the villager's instance here
                    GameObject built = Records.Instance(zdo.m_uid);
                    Villager speaking = built != null ? built.GetComponent<Villager>() : null;
                    if (speaking != null) Villagers.Life.LifeTalk.Converse(speaking, value ?? string.Empty);
                    break;
            }
        }

        /// <summary>The store a player means by a store id - the gear or the bag - on a villager
        /// the sender is allowed to change, or the reason there is none.</summary>
        private static Inventory Store(long sender, string villagerId, string store, out Villager villager, out string refused)
        {
            refused = null;
            villager = Villager.ById(ColonyMirror.Parse(villagerId));
            ZNetView view = Records.View(villager);
            if (villager == null || view == null) {
                refused = "That villager cannot be reached just now.";
                return null;
            }

            // A stranger is refused here, by the host, with a line the player can act on.
            if (!Access.AllowsTransfer(view.GetZDO(), ColonyCommands.PlayerOf(sender))) {
                refused = villager.DisplayName() + " does not trade with strangers.";
                return null;
            }

            // Read before Ownership.Edit, which may move ownership to the host and make IsOwner
            // true.
            bool wasOurs = view.IsOwner();
            if (!Ownership.Edit(view)) {
                refused = "That villager cannot be reached just now.";
                return null;
            }

            // When the host did not own the villager until now, its record is read again so the
            // stores are current. When it already owned it, the cached copy is this same record.
            if (!wasOurs) villager.ReadRecord();
            return store == "gear" ? villager.Gear() : Handover.Bag(villager);
        }

        /// <summary>An item, as a package another side can read - a one-slot inventory's own save,
        /// since that is how this game carries an item anywhere at all.</summary>
        internal static string Encode(ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null) return null;
            Inventory one = new Inventory("trade", null, 1, 1);
            // A clone goes into the one-slot inventory, so saving it never touches the caller's
            // item; an item without a drop prefab cannot be written and gives null.
            if (!one.AddItem(item.Clone())) return null;
            ZPackage pkg = new ZPackage();
            one.Save(pkg);
            return pkg.GetBase64();
        }

        /// <summary>The one item written by <see cref="Encode"/> - a package that cannot be read,
        /// or does not hold exactly one item, is refused here.</summary>
        internal static ItemDrop.ItemData Decode(string encoded)
        {
            if (string.IsNullOrEmpty(encoded)) return null;
            try {
                Inventory one = new Inventory("trade", null, 1, 1);
                one.Load(new ZPackage(encoded));
                List<ItemDrop.ItemData> all = one.GetAllItems();
                // Exactly one item is accepted; an empty or crowded package gives null rather than
                // a guess.
                if (all.Count != 1) return null;
                ItemDrop.ItemData item = all[0].Clone();
                // Cleared so a decoded item never arrives marked as worn.
                item.m_equipped = false;
                return item;
            } catch (Exception error) {
                Log.Warning($"[net] unreadable item in a trade: {error.Message}");
                return null;
            }
        }

        // ── one-frame hold ──────────────────────────────────────────────────────

        /// <summary>
        /// The one frame-loop this side has: it only gives up on an answer that is taking too long,
        /// so it looks at the clock once a second rather than every frame.
        /// </summary>
        internal sealed class Driver : MonoBehaviour
        {
            private float _next;

            internal static void Register(GameObject host)
            {
                host.AddComponent<Driver>();
            }

            private void Update()
            {
                if (Time.time < _next) return;
                // The next check is set from this frame, so a long frame moves the schedule rather
                // than causing catch-up calls.
                _next = Time.time + 1f;
                Expire();
            }
        }
    }
}

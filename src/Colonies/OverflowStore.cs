/*
 * Keeps a Kolony's overflow items as encoded text on its ColonyState: each change decodes it with
 * OverflowCodec, edits counts and pieces through OverflowRules, then writes it back with
 * SetOverflowText. Hold adds items, MoveToStorage files them into the chests of loaded bases, and
 * TakeOut removes them, with Give, TakeInto and Spill turning what was removed back into item
 * stacks. Ask, AskTake and AskDiscard send a network command when this machine must ask, or act
 * locally, and Heard carries out incoming commands. Gather must fill Bases before File reads it,
 * and Scratch, Touched and both caches are shared static state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Colonies;

/// <summary>
/// What a Kolony holds between its chests - read from the Kolony's standing record, and answerable
/// whether or not its block is in a loaded zone.
/// </summary>
internal static class OverflowStore
{
    /// <summary>
    /// Command verbs sent as the second argument by the Ask methods and matched in Heard.
    /// </summary>
    internal const string Move = "move";
    internal const string Take = "take";
    internal const string Discard = "discard";

    // Decoding every time the panel is open would be wasteful; the revision is the same
    // nearly all the time.
    private static readonly Dictionary<ZDOID, Read> Decoded = [];
    /// <summary>
    /// Buffer for base records, filled by Kolony.Bases and sorted in Gather.
    /// </summary>
    private static readonly List<ZDO> Records_ = [];
    /// <summary>
    /// Loaded bases in placement order, filled by Gather and walked by File.
    /// </summary>
    private static readonly List<Colony> Bases = [];
    /// <summary>
    /// Containers that received something during one MoveToStorage, so each is organised once
    /// afterwards.
    /// </summary>
    private static readonly HashSet<Container> Touched = [];
    /// <summary>
    /// Caps deposit passes per base per kind in File, so a deposit that keeps reporting success
    /// cannot loop forever.
    /// </summary>
    private const int MostStacks = 512;
    /// <summary>
    /// One-slot inventory that holds the single stack being offered to a chest.
    /// </summary>
    private static readonly Inventory Scratch = new("overflow", null, 1, 1);
    /// <summary>
    /// Display inventories built by Shelf, reused while the revision is unchanged.
    /// </summary>
    private static readonly Dictionary<ZDOID, (int Revision, Inventory Contents)> Shelves = [];

    /// <summary>
    /// Drops the decode cache when world-scoped state resets, so ids from an earlier world never
    /// return stale holds.
    /// </summary>
    static OverflowStore() => WorldScoped.OnReset(Decoded.Clear);

    /// <summary>The Kolony's held extras; Readable is false if its text could not be read (and must not be written).</summary>
    internal static OverflowHold Of(ColonyState kolony, out bool readable)
    {
        // An invalid Kolony gives an empty hold that still reports readable.
        readable = true;
        if (!kolony.IsValid) return new OverflowHold();
        var id = kolony.KolonyId;
        var revision = kolony.OverflowRevision;
        // Without an id there is no cache key, so the text is decoded every time.
        if (id.IsNone()) return Fresh(kolony, out readable);

        if (!Decoded.TryGetValue(id, out var read) || read.Revision != revision)
        {
            // Past 64 entries the whole cache is dropped rather than one evicted; with 65 entries
            // the next miss clears it and leaves just the new one.
            if (Decoded.Count > 64) Decoded.Clear();
            // An unreadable result is cached too, so the warning is logged once per revision, not
            // on every call.
            read = new Read { Revision = revision, Hold = Fresh(kolony, out var ok), Readable = ok };
            Decoded[id] = read;
        }
        readable = read.Readable;
        return read.Hold;
    }

    private static OverflowHold Fresh(ColonyState kolony, out bool readable)
    {
        // Always decodes the current text and skips the cache, so callers that write edit the
        // latest record.
        readable = OverflowCodec.TryDecode(kolony.OverflowText, out var hold);
        if (!readable) Log.Warning("[overflow] the Kolony's overflow record could not be read - left as it is");
        return hold;
    }

    /// <summary>Adds an item to the Kolony's overflow record.</summary>
    internal static bool Hold(ColonyState kolony, ItemDrop.ItemData item)
    {
        // False means nothing was recorded and the item stays with the caller.
        if (!kolony.IsValid || !kolony.Writable || item?.m_shared == null || item.m_stack <= 0) return false;
        var prefab = Jobs.Carrying.NameOf(item);
        if (prefab.Length == 0) return false;

        // An unreadable record is not overwritten, so a failed decode cannot wipe what it held.
        var hold = Fresh(kolony, out var ok);
        if (!ok) return false;

        // Empty custom data counts as none, so such items can still merge into plain counts.
        var custom = item.m_customData is { Count: 0 } ? null : item.m_customData;
        // Plain items merge into a per-prefab count; anything else is kept as its own piece with
        // every per-item field copied.
        if (OverflowRules.Plain(item.m_shared.m_maxStackSize, item.m_quality, item.m_worldLevel, custom is not null))
        {
            OverflowRules.Add(hold, prefab, item.m_stack);
        }
        else
        {
            // At the gear cap the piece is refused and nothing is written.
            if (OverflowRules.GearFull(hold.Pieces.Count, ModConfig.OverflowGearCap.Value)) return false;
            var piece = new HeldPiece
            {
                Prefab = prefab, Stack = item.m_stack, Durability = item.m_durability, Quality = item.m_quality,
                Variant = item.m_variant, CrafterId = item.m_crafterID, CrafterName = item.m_crafterName ?? string.Empty,
                WorldLevel = item.m_worldLevel, PickedUp = item.m_pickedUp,
            };
            if (custom is not null) foreach (var pair in custom) piece.Custom[pair.Key] = pair.Value;
            hold.Pieces.Add(piece);
        }
        // The result is whether the write succeeded.
        return kolony.SetOverflowText(OverflowCodec.Encode(hold));
    }

    /// <summary>Files what the Kolony holds into storage, if there is room. Returns how much moved.</summary>
    internal static long MoveToStorage(ColonyState kolony, string only, out string said)
    {
        // This default message stays when the hold turns out empty.
        said = "Nothing is held.";
        if (!kolony.IsValid || !kolony.Writable) { said = "The overflow cannot be reached from here."; return 0; }

        var hold = Fresh(kolony, out var readable);
        if (!readable) { said = "The overflow could not be read, and was left as it is."; return 0; }
        if (hold.Empty) return 0;

        // Gather loads Bases and returns how many bases were not loaded; that number only shapes
        // the message.
        var tally = new Tally { Unbuilt = Gather(kolony.KolonyId) };
        Touched.Clear();

        // Keys are copied because OverflowRules.Take changes hold.Counts during the loop.
        var prefabs = new List<string>(hold.Counts.Keys);
        foreach (var prefab in prefabs)
        {
            // A null or empty filter files every kind.
            if (!string.IsNullOrEmpty(only) && prefab != only) continue;
            var available = hold.CountOf(prefab);
            var template = Make(prefab);
            // A prefab the game no longer has stays held and counts toward Left.
            if (template is null) { tally.Unknown++; tally.Left += available; continue; }

            var moved = File(template, available, ref tally);
            OverflowRules.Take(hold, prefab, moved);
            tally.Moved += moved; tally.Left += available - moved;
        }

        // RemoveAt is followed by index-- so the next piece is not skipped; a piece of 5 with 3
        // moved stays held with a stack of 2.
        for (var index = 0; index < hold.Pieces.Count; index++)
        {
            var piece = hold.Pieces[index];
            if (!string.IsNullOrEmpty(only) && piece.Prefab != only) continue;
            var template = Make(piece);
            if (template is null) { tally.Unknown++; tally.Left += piece.Stack; continue; }

            var moved = File(template, piece.Stack, ref tally);
            tally.Moved += moved; tally.Left += piece.Stack - moved;
            if (moved >= piece.Stack) { hold.Pieces.RemoveAt(index); index--; }
            else piece.Stack -= (int)moved;
        }

        // Each chest that got something is organised once, after all kinds are filed.
        foreach (var container in Touched) Jobs.Tidying.Organise(container);
        Touched.Clear();

        // The record is rewritten only when something moved.
        if (tally.Moved > 0 && !kolony.SetOverflowText(OverflowCodec.Encode(hold)))
        {
            Log.Warning($"[overflow] {tally.Moved} thing(s) were filed but the overflow record could not be written - they are still listed there");
        }

        said = Say(tally, only);
        return tally.Moved;
    }

    /// <summary>Collects the Kolony's loaded bases in placement order; returns how many could not be found.</summary>
    private static int Gather(ZDOID kolony)
    {
        Bases.Clear();
        Kolony.Bases(kolony, Records_);
        // Oldest base first, with ties broken by ordinal uid text, so the filing order is the same
        // on every run.
        Records_.Sort((a, b) =>
        {
            var by = HearthLimit.PlacedAt(a).CompareTo(HearthLimit.PlacedAt(b));
            return by != 0 ? by : string.CompareOrdinal(a.m_uid.ToString(), b.m_uid.ToString());
        });
        var left = 0;
        // A record with no loaded Colony is counted as left rather than filed into.
        foreach (var record in Records_)
        {
            var located = Colony.ById(record.m_uid);
            if (located != null) Bases.Add(located);
            else left++;
        }
        return left;
    }

    /// <summary>Files one kind across the Kolony's chests; returns how much went.</summary>
    private static long File(ItemDrop.ItemData template, long amount, ref Tally tally)
    {
        var prefab = Jobs.Carrying.NameOf(template);
        var stackMax = Mathf.Max(1, template.m_shared.m_maxStackSize);
        var left = amount;
        var capped = false;
        // Bases are filled in order, and the loop stops once nothing is left.
        foreach (var colony in Bases)
        {
            var formembers = left;
            var inBase = Stock.InChests(colony, prefab);
            // A negative count means unknown stock, so no limit applies; otherwise Room gives how
            // much more this base may take. With 100 left and Room 30, capsHere becomes 70, so at
            // most 30 go here.
            if (inBase >= 0) formembers = Jobs.StockRules.Room(inBase, Jobs.KolonyStock.For(colony, prefab), (int)Math.Min(left, int.MaxValue));
            var capsHere = left - formembers;
            if (capsHere > 0) capped = true;
            var stop = false;
            // Each pass offers one stack, and the first chest that takes it ends the scan and
            // starts another pass; a pass where no chest takes anything stops this base.
            for (var guard = 0; left > capsHere && !stop && guard++ < MostStacks; )
            {
                stop = true;
                Scratch.RemoveAll();
                var stack = template.Clone();
                var fits = left - capsHere;
                // With fits 120 and a stack size of 50 the stack is 50, then 50, then 20.
                stack.m_stack = (int)(fits < stackMax ? fits : stackMax);
                if (!Scratch.AddItem(stack)) break;
                // Deposit gets the instance held by Scratch, not the clone that was added.
                stack = Scratch.GetItemAt(0, 0);
                if (stack is null) break;

                foreach (var structure in SettlementIndex.WhereDoesItGo(colony, prefab, colony.transform.position, null, stack))
                {
                    var obj = Records.Instance(structure.Id);
                    if (obj == null || !obj.TryGetComponent(out Container container)) continue;
                    var result = Jobs.Carrying.Deposit(Scratch, stack, container, -1);
                    // A waiting chest only marks Busy; later candidates are still tried.
                    if (result == Jobs.TakeResult.Waiting) tally.Busy = true;
                    if (result == Jobs.TakeResult.Took && Jobs.Carrying.LastMoved > 0)
                    {
                        left -= Jobs.Carrying.LastMoved;
                        Touched.Add(container);
                        Jobs.Carrying.Witness("The overflow", container, prefab);
                        stop = false;
                        break;
                    }
                }
            }
            if (left <= 0) break;
        }
        // Scratch is emptied so no item lingers between calls.
        Scratch.RemoveAll();
        // Leftovers count as at-limit only if some base had capped this kind.
        if (capped && left > 0) tally.AtLimit += left;
        return amount - left;
    }

    /// <summary>The Kolony's held extras as one inventory - for the panel to show. The caller must not add to it.</summary>
    internal static Inventory Shelf(ColonyState kolony)
    {
        // Null means there is nothing to show: invalid Kolony or unreadable text.
        if (!kolony.IsValid) return null;
        var id = kolony.KolonyId;
        var revision = kolony.OverflowRevision;
        if (!id.IsNone() && Shelves.TryGetValue(id, out var built) && built.Revision == revision) return built.Contents;

        var hold = Of(kolony, out var readable);
        if (!readable) return null;
        // Items go straight into the item list without AddItem, so counts are not split into
        // stacks or placed on the grid; a count above int.MaxValue is clamped.
        var shelf = new Inventory("overflow", null, 8, 64);
        foreach (var pair in hold.Counts)
        {
            var item = Make(pair.Key);
            // Unknown prefabs are left off the shelf but remain in the record.
            if (item is null) continue;
            item.m_stack = (int)Math.Min(pair.Value, int.MaxValue);
            shelf.GetAllItems().Add(item);
        }
        foreach (var piece in hold.Pieces)
        {
            var item = Make(piece);
            if (item is not null) shelf.GetAllItems().Add(item);
        }
        // Past 16 shelves the whole cache is dropped.
        if (Shelves.Count > 16) Shelves.Clear();
        if (!id.IsNone()) Shelves[id] = (revision, shelf);
        return shelf;
    }

    /// <summary>Moves up to the amount into the withdrawer's Inventory, returning what went; what does not fit goes back into the overflow.</summary>
    internal static int TakeInto(ColonyState kolony, string prefab, int amount, Inventory into)
    {
        // The amount is removed and written first; whatever the bag refuses is put back through
        // Hold.
        if (into is null || amount <= 0) return 0;
        var hold = TakeOut(kolony, prefab, amount, out _);
        if (hold.Empty) return 0;
        var moved = 0;
        foreach (var pair in hold.Counts)
        {
            var template = Make(pair.Key);
            if (template is null) continue;
            var stackMax = Mathf.Max(1, template.m_shared.m_maxStackSize);
            // Counts are split into full stacks: 120 with a stack size of 50 gives 50, 50 and 20.
            for (var left = pair.Value; left > 0; left -= stackMax)
            {
                var stack = template.Clone();
                stack.m_stack = (int)(left < stackMax ? left : stackMax);
                Receive(stack);
            }
        }
        foreach (var piece in hold.Pieces) Receive(Make(piece));
        // Counts only what the inventory accepted.
        return moved;

        void Receive(ItemDrop.ItemData item)
        {
            if (item is null) return;
            if (into.CanAddItem(item, -1) && into.AddItem(item)) moved += item.m_stack;
            else Hold(kolony, item);
        }
    }

    /// <summary>
    /// Clones the prefab's ItemData with stack 1 and its drop prefab set; null when ObjectDB is not
    /// up or the prefab has no ItemDrop.
    /// </summary>
    private static ItemDrop.ItemData Make(string prefab)
    {
        var gameObject = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        if (gameObject == null || !gameObject.TryGetComponent(out ItemDrop drop) || drop.m_itemData?.m_shared is null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = gameObject;
        item.m_stack = 1;
        return item;
    }

    /// <summary>
    /// Restores each stored field; custom data is copied into a new dictionary so item and piece
    /// never share it.
    /// </summary>
    private static ItemDrop.ItemData Make(HeldPiece piece)
    {
        var item = Make(piece.Prefab);
        if (item is null) return null;
        item.m_stack = piece.Stack;
        item.m_durability = piece.Durability;
        item.m_quality = piece.Quality;
        item.m_variant = piece.Variant;
        item.m_crafterID = piece.CrafterId;
        item.m_crafterName = piece.CrafterName;
        item.m_worldLevel = piece.WorldLevel;
        item.m_pickedUp = piece.PickedUp;
        item.m_customData = new Dictionary<string, string>(piece.Custom);
        return item;
    }

    /// <summary>
    /// With 0 moved, 10 left and 10 at limit this reads "Nothing could be moved. 10 kept here - its
    /// chests already hold the limit."
    /// </summary>
    private static string Say(Tally tally, string only)
    {
        var name = string.IsNullOrEmpty(only) ? (tally.Moved == 1 ? "thing" : "things") : Gui.ItemCatalogue.Label(only);
        var moved = tally.Moved > 0 ? $"Moved {tally.Moved} {name} into storage." : "Nothing could be moved.";
        if (tally.Left <= 0) return moved;
        if (tally.AtLimit >= tally.Left) return $"{moved} {tally.Left} kept here - its chests already hold the limit.";
        // Reasons are checked in order: a busy chest, then a missing item (only when nothing
        // moved), then bases out of reach, then no room.
        var why = tally.Busy ? "a chest is in use, try again"
            : tally.Unknown > 0 && tally.Left > 0 && tally.Moved == 0 ? "the game no longer has that item"
            : tally.Unbuilt > 0 ? $"no chest here has room, and {tally.Unbuilt} of the Kolony's bases {(tally.Unbuilt == 1 ? "is" : "are")} too far off to reach"
            : "no chest has room";
        return $"{moved} {tally.Left} still held - {why}.";
    }

    /// <summary>Files the overflow into the Kolony's chests, asking the keeper's copy if this machine is not it.</summary>
    internal static bool Ask(Settlement colony, string only, out string said)
    {
        // Returns whether the command was sent, or true once the move has run locally, whatever
        // amount moved.
        if (!colony.IsValid) { said = "There is no Kolony to move it into."; return false; }
        if (Net.ColonyCommands.MustAsk)
        {
            // An empty filter is sent as an empty string, which Heard passes on as "file
            // everything".
            var sent = !colony.Id.IsNone() && Net.ColonyCommands.Send(Net.Command.Overflow, colony.Id.ToString(), Move, only ?? string.Empty);
            said = sent ? "Moving it into storage..." : "Could not reach the server.";
            return sent;
        }
        MoveToStorage(colony.State, only, out said);
        return true;
    }

    /// <summary>Moves, takes or discards what a request asked for; takes come back to the asker as an answer on its own ledger entry.</summary>
    internal static void Heard(Colony home, List<string> args, out string said, long taker = 0)
    {
        said = "That could not be read.";
        if (home == null || args is null || args.Count < 2) return;
        if (args[1] == Move) MoveToStorage(home.State, args.Count >= 3 ? args[2] : string.Empty, out said);
        else if (args[1] == Take && args.Count >= 4 && taker != 0 && int.TryParse(args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var took))
        {
            var hold = TakeOut(home.State, args[2], took, out said);
            if (!hold.Empty)
            {
                Net.ColonyCommands.Answer(taker, TakenPrefix + home.Id, "1", said, OverflowCodec.Encode(hold));
                // Null said means the result was delivered to the taker rather than reported here.
                said = null;
            }
        }
        else if (args[1] == Discard && args.Count >= 4 && int.TryParse(args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var gone))
        {
            TakeOut(home.State, args[2], gone, out said, discard: true);
        }
    }

    /// <summary>Deletes the counted amount from the overflow, asking the keeper's copy if this machine is not it.</summary>
    internal static bool AskDiscard(Settlement colony, string prefab, int amount, out string said)
    {
        if (!colony.IsValid || string.IsNullOrEmpty(prefab) || amount <= 0) { said = "Nothing to delete."; return false; }
        if (Net.ColonyCommands.MustAsk)
        {
            var sent = !colony.Id.IsNone() && Net.ColonyCommands.Send(Net.Command.Overflow, colony.Id.ToString(), Discard, prefab, amount.ToString(CultureInfo.InvariantCulture));
            said = sent ? "Deleting it..." : "Could not reach the server.";
            return sent;
        }
        // True only if something was actually removed.
        return !TakeOut(colony.State, prefab, amount, out said, discard: true).Empty;
    }

    /// <summary>
    /// Prefix of the answer key, followed by the Kolony id, that carries a remote take back to the
    /// asker.
    /// </summary>
    internal const string TakenPrefix = "overflowtake:";

    /// <summary>Takes the counted amount out into the player's bag, asking the keeper's copy if this machine is not it.</summary>
    internal static bool AskTake(Settlement colony, string prefab, int amount, out string said)
    {
        if (!colony.IsValid || string.IsNullOrEmpty(prefab) || amount <= 0) { said = "Nothing to take."; return false; }
        if (Net.ColonyCommands.MustAsk)
        {
            var sent = !colony.Id.IsNone() && Net.ColonyCommands.Send(Net.Command.Overflow, colony.Id.ToString(), Take, prefab, amount.ToString(CultureInfo.InvariantCulture));
            said = sent ? "Taking it out..." : "Could not reach the server.";
            return sent;
        }
        // Locally the removed items go straight into the local player's bag.
        Give(TakeOut(colony.State, prefab, amount, out said));
        return true;
    }

    /// <summary>Removes the counted amount from the record, returning exactly what left.</summary>
    internal static OverflowHold TakeOut(ColonyState kolony, string prefab, int amount, out string said, bool discard = false)
    {
        said = "Nothing of that is held.";
        var taken = new OverflowHold();
        if (!kolony.IsValid || !kolony.Writable || string.IsNullOrEmpty(prefab) || amount <= 0) return taken;
        var hold = Fresh(kolony, out var ok);
        if (!ok) { said = "The overflow could not be read, and was left as it is."; return taken; }

        // Counted items are taken first, then whole pieces of that prefab until the amount is
        // reached; a piece is never split, so asking 10 with 6 counted and a piece of 8 removes
        // 14.
        var gone = OverflowRules.Take(hold, prefab, amount);
        if (gone > 0) OverflowRules.Add(taken, prefab, gone);
        for (var index = 0; index < hold.Pieces.Count && gone < amount; index++)
        {
            if (hold.Pieces[index].Prefab != prefab) continue;
            // A piece with a zero stack still counts as one, so the loop moves forward.
            gone += Mathf.Max(1, hold.Pieces[index].Stack);
            taken.Pieces.Add(hold.Pieces[index]);
            hold.Pieces.RemoveAt(index--);
        }
        if (taken.Empty) return taken;

        if (!kolony.SetOverflowText(OverflowCodec.Encode(hold)))
        {
            said = "The overflow could not be written - nothing was taken.";
            // On a failed write an empty hold is returned, so callers hand nothing out.
            return new OverflowHold();
        }
        Log.Info($"[overflow] {gone} {prefab} {(discard ? "deleted" : "taken out")}");
        said = discard ? $"Deleted {gone} {Gui.ItemCatalogue.Label(prefab)} from the overflow." : $"Took {gone} {Gui.ItemCatalogue.Label(prefab)} out of the overflow.";
        return taken;
    }

    /// <summary>Puts what the player took out of the overflow into their bag, dropping what does not fit at their feet.</summary>
    internal static void Give(OverflowHold taken)
    {
        // Only the local player receives; each item that does not fit is dropped one unit up, just
        // in front of them, and one message covers all drops.
        var player = Player.m_localPlayer;
        if (player == null || taken is null || taken.Empty) return;
        var bag = player.GetInventory();
        var dropped = 0;
        foreach (var pair in taken.Counts)
        {
            var template = Make(pair.Key);
            if (template is null) continue;
            var stackMax = Mathf.Max(1, template.m_shared.m_maxStackSize);
            for (var left = pair.Value; left > 0; left -= stackMax)
            {
                var stack = template.Clone();
                stack.m_stack = (int)(left < stackMax ? left : stackMax);
                Receive(stack);
            }
        }
        foreach (var piece in taken.Pieces) Receive(Make(piece));
        if (dropped > 0) Core.Report.Say("Your bag is full - the rest is at your feet.");

        void Receive(ItemDrop.ItemData item)
        {
            if (item is null) return;
            if (bag is not null && bag.CanAddItem(item, -1) && bag.AddItem(item)) return;
            ItemDrop.DropItem(item, 0, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
            dropped++;
        }
    }

    /// <summary>Spills a Kolony's whole overflow onto the ground - for a wreck, where nobody else is left to ask for it.</summary>
    internal static void Spill(ColonyState kolony, Vector3 at)
    {
        // Reads the record and drops every stack near the point, but never changes the record
        // itself.
        if (!kolony.IsValid) return;
        var hold = Fresh(kolony, out var readable);
        if (!readable || hold.Empty) return;

        var spread = 0L;
        foreach (var pair in hold.Counts)
        {
            var template = Make(pair.Key);
            if (template is null) continue;
            var stackMax = Mathf.Max(1, template.m_shared.m_maxStackSize);
            for (var left = pair.Value; left > 0; left -= stackMax)
            {
                var stack = template.Clone();
                stack.m_stack = (int)(left < stackMax ? left : stackMax);
                ItemDrop.DropItem(stack, 0, Around(at, spread++), Quaternion.identity);
            }
        }
        foreach (var piece in hold.Pieces)
        {
            var item = Make(piece);
            if (item is not null) ItemDrop.DropItem(item, 0, Around(at, spread++), Quaternion.identity);
        }
        Log.Info($"[overflow] a Kolony ended holding {hold.Total} thing(s) - {spread} stack(s) left on the ground at ({at.x:0}, {at.z:0})");
    }

    private static Vector3 Around(Vector3 at, long index)
    {
        // Each index turns 2.4 radians, and distance cycles from 1.5 to 4.25; index 3 sits at
        // angle 7.2 and distance 2.25, one unit above the point.
        var angle = index * 2.4f;
        var distance = 1.5f + (index % 12) * 0.25f;
        return at + new Vector3(Mathf.Sin(angle) * distance, 1f, Mathf.Cos(angle) * distance);
    }

    /// <summary>
    /// Totals for one MoveToStorage run, read by Say to build the message.
    /// </summary>
    private struct Tally
    {
        internal long Moved;
        internal long Left;
        internal bool Busy;
        internal int Unbuilt;
        internal int Unknown;
        /// <summary>
        /// Amount left held because a base's stock limit blocked it.
        /// </summary>
        internal long AtLimit;
    }

    private sealed class Read
    {
        /// <summary>
        /// -1 until a decode sets it.
        /// </summary>
        internal int Revision = -1;
        internal OverflowHold Hold;
        internal bool Readable;
    }
}

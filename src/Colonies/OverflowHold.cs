/*
 * Holds items that could not be filed and saves them as text. Plain stackable items are pooled by
 * prefab in Counts. Items carrying their own data are kept one by one as HeldPiece entries, and
 * OverflowRules.Plain decides which kind an item is. OverflowRules changes pooled counts and
 * chooses advice for filing an item. OverflowCodec turns a hold into versioned, tab-separated
 * lines and back.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace Jalnolor.Colonies
{
    internal sealed class HeldPiece
    {
        internal string Prefab = string.Empty;
        internal int Stack = 1;
        internal float Durability;
        internal int Quality = 1;
        internal int Variant;
        internal long CrafterId;
        internal string CrafterName = string.Empty;
        internal int WorldLevel;
        internal bool PickedUp;
        internal Dictionary<string, string> Custom = new Dictionary<string, string>();
    }

    internal sealed class OverflowHold
    {
        /// <summary>
        /// Ordinal sorted keys give a fixed order, so the same counts always encode to the same
        /// text.
        /// </summary>
        internal readonly SortedDictionary<string, long> Counts = new SortedDictionary<string, long>(StringComparer.Ordinal);
        internal readonly List<HeldPiece> Pieces = new List<HeldPiece>();
        internal bool Empty => Counts.Count == 0 && Pieces.Count == 0;

        internal long Total
        {
            get
            {
                long total = 0;
                foreach (KeyValuePair<string, long> pair in Counts) total += pair.Value;
                // A piece with a stack below 1 counts as one item, here as well as in ByItem and
                // the codec.
                foreach (HeldPiece piece in Pieces) total += piece.Stack < 1 ? 1 : piece.Stack;
                return total;
            }
        }

        internal long CountOf(string prefab)
        {
            return prefab != null && Counts.TryGetValue(prefab, out long n) ? n : 0L;
        }

        internal Dictionary<string, long> ByItem()
        {
            // Copies the pooled counts and adds the pieces on top; pieces without a prefab are
            // left out.
            var merged = new Dictionary<string, long>(Counts, StringComparer.Ordinal);
            foreach (HeldPiece piece in Pieces)
            {
                if (string.IsNullOrEmpty(piece.Prefab)) continue;
                merged.TryGetValue(piece.Prefab, out long have);
                merged[piece.Prefab] = have + (piece.Stack < 1 ? 1 : piece.Stack);
            }
            return merged;
        }
    }

    internal static class OverflowRules
    {
        internal enum Advice
        {
            NoCategory,
            NoChest,
            Full,
            WillFile,
            AtLimit
        }

        internal static bool Plain(int maxStack, int quality, int worldLevel, bool hasCustomData)
        {
            // Only stackable items of quality 1 or less, world level 0 and no custom data can be
            // pooled by name without losing anything.
            return maxStack > 1 && quality <= 1 && worldLevel == 0 && !hasCustomData;
        }

        internal static Advice AdviceFor(bool inAnyCategory, int chestsTakingIt, int chestsWithRoom, bool atLimit = false)
        {
            // Order matters. AtLimit comes first and needs at least one chest taking the item.
            // Next, room anywhere means it will be filed, and chests taking it without room mean
            // full. Otherwise the advice depends on whether any category covers the item.
            if (chestsTakingIt > 0 && atLimit) return Advice.AtLimit;
            if (chestsWithRoom > 0) return Advice.WillFile;
            if (chestsTakingIt > 0) return Advice.Full;
            return inAnyCategory ? Advice.NoChest : Advice.NoCategory;
        }

        internal static bool GearFull(int pieces, int cap) => pieces >= cap;

        internal static bool Add(OverflowHold hold, string prefab, long amount)
        {
            if (hold == null || string.IsNullOrEmpty(prefab) || amount <= 0) return false;
            // The amount adds to any existing count. A null hold, empty prefab or non-positive
            // amount changes nothing and returns false.
            hold.Counts[prefab] = hold.CountOf(prefab) + amount;
            return true;
        }

        internal static long Take(OverflowHold hold, string prefab, long amount)
        {
            long have = hold != null ? hold.CountOf(prefab) : 0L;
            if (have <= 0 || amount <= 0) return 0L;
            // Takes at most what is held and removes the key when nothing is left. For example,
            // holding 5 and asking for 8 returns 5 and drops the entry.
            long taken = amount < have ? amount : have;
            if (taken == have) hold.Counts.Remove(prefab);
            else hold.Counts[prefab] = have - taken;
            return taken;
        }
    }

    internal static class OverflowCodec
    {
        internal const string Version = "v1";
        const char Field = '\t';
        const char Line = '\n';

        internal static string Encode(OverflowHold hold)
        {
            // A null or empty hold encodes to empty text, which TryDecode reads back as an empty
            // hold.
            if (hold == null || hold.Empty) return string.Empty;
            var sb = new StringBuilder(Version);
            // Each count becomes a line of c, prefab and count after the version line;
            // non-positive counts are not written.
            foreach (KeyValuePair<string, long> pair in hold.Counts)
            {
                if (pair.Value <= 0) continue;
                sb.Append(Line).Append('c').Append(Field).Append(Esc(pair.Key)).Append(Field)
                  .Append(pair.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            foreach (HeldPiece p in hold.Pieces)
            {
                // Piece line fields: p, prefab, stack, durability, quality, variant, crafter id,
                // crafter name, world level and the picked-up flag, then any key=value custom
                // pairs. Durability uses R so the float survives the round trip exactly.
                sb.Append(Line).Append('p').Append(Field).Append(Esc(p.Prefab)).Append(Field)
                  .Append((p.Stack < 1 ? 1 : p.Stack).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(Field)
                  .Append(p.Durability.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(Field)
                  .Append(p.Quality.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(Field)
                  .Append(p.Variant.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(Field)
                  .Append(p.CrafterId.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(Field)
                  .Append(Esc(p.CrafterName)).Append(Field)
                  .Append(p.WorldLevel.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(Field)
                  .Append(p.PickedUp ? '1' : '0');
                foreach (KeyValuePair<string, string> kv in p.Custom)
                {
                    // Names, keys and values are percent-escaped, so tabs, newlines and = inside
                    // them cannot split fields.
                    sb.Append(Field).Append(Esc(kv.Key)).Append('=').Append(Esc(kv.Value));
                }
            }
            return sb.ToString();
        }

        internal static bool TryDecode(string text, out OverflowHold hold)
        {
            hold = new OverflowHold();
            // Decoding is all or nothing: any bad line returns false with a fresh empty hold,
            // never a partly filled one.
            if (string.IsNullOrEmpty(text)) return true;

            string[] lines = text.Split(Line);
            // Split always returns at least one element, so lines[0] exists. A trailing newline
            // would leave an empty last line, which fails the field count below.
            if (lines[0] != Version) return Unreadable(out hold);

            for (int i = 1; i < lines.Length; i++)
            {
                string[] f = lines[i].Split(Field);
                if (f.Length < 3) return Unreadable(out hold);
                if (f[0] == "c")
                {
                    string prefab = Unesc(f[1]);
                    if (f.Length != 3 || prefab.Length == 0 || !Long(f[2], out long n) || n <= 0)
                        return Unreadable(out hold);
                    // Repeated c lines for one prefab add together.
                    hold.Counts[prefab] = hold.CountOf(prefab) + n;
                    continue;
                }
                if (f[0] != "p" || f.Length < 10) return Unreadable(out hold);
                var piece = new HeldPiece { Prefab = Unesc(f[1]), CrafterName = Unesc(f[7]) };
                // A piece needs a prefab, a stack of at least 1, a parseable number in every
                // numeric field and a flag of 0 or 1.
                if (piece.Prefab.Length == 0 || !Int(f[2], out piece.Stack) || piece.Stack < 1
                    || !float.TryParse(f[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out piece.Durability)
                    || !Int(f[4], out piece.Quality) || !Int(f[5], out piece.Variant) || !Long(f[6], out piece.CrafterId)
                    || !Int(f[8], out piece.WorldLevel) || (f[9] != "0" && f[9] != "1"))
                    return Unreadable(out hold);
                piece.PickedUp = f[9] == "1";
                for (int j = 10; j < f.Length; j++)
                {
                    int cut = f[j].IndexOf('=');
                    if (cut < 0) return Unreadable(out hold);
                    // The split is at the first =, which escaped text does not contain; a repeated
                    // key keeps its last value.
                    piece.Custom[Unesc(f[j].Substring(0, cut))] = Unesc(f[j].Substring(cut + 1));
                }
                hold.Pieces.Add(piece);
            }
            return true;
        }

        static bool Unreadable(out OverflowHold hold)
        {
            hold = new OverflowHold();
            return false;
        }

        static bool Int(string text, out int value) => int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value);
        static bool Long(string text, out long value) => long.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value);
        static string Esc(string text) => Uri.EscapeDataString(text ?? string.Empty);
        static string Unesc(string text) => Uri.UnescapeDataString(text ?? string.Empty);
    }
}

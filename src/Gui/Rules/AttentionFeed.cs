using System.Collections.Generic;
using Jalnolor.Ui;

namespace Jalnolor.Gui.Rules
{
    /// <summary>
    /// One line of the Kolony's attention feed: how many of one kind of
    /// thing want the player, under a label.
    /// </summary>
    internal readonly struct AttentionItem
    {
        internal readonly Attention Kind;
        internal readonly int Count;
        internal readonly string Label;

        internal AttentionItem(Attention kind, int count, string label)
        {
            Kind = kind;
            Count = count;
            Label = label;
        }
    }

    /// <summary>
    /// The order of the Kolony's attention feed: what the player must
    /// notice first.
    /// </summary>
    internal static class AttentionFeed
    {
        /// <summary>
        /// Whose turn it is, smaller first: a starving villager or a full
        /// overflow, then a villager down, something waited on, a stuck or
        /// idle villager, no bed, a structure problem, then the rest.
        /// </summary>
        internal static int Severity(Attention kind)
        {
            // Lower comes first. Equal numbers share a rank, so Starving and OverflowFull, or
            // Stuck and NoWork, are then ordered by count.
            switch (kind)
            {
                case Attention.Starving: return 0;
                case Attention.OverflowFull: return 0;
                case Attention.Down: return 1;
                case Attention.WaitingOn: return 2;
                case Attention.Stuck:
                case Attention.NoWork: return 3;
                case Attention.NoBed: return 4;
                case Attention.StructureProblem: return 5;
                default: return 6;
            }
        }

        /// <summary>The tone a feed whose worst count is <c>kind</c> draws in.</summary>
        internal static Tone ToneOf(Attention kind)
        {
            var severity = Severity(kind);
            // Ranks 0 and 1 draw as Danger, rank 2 as Accent, and everything from 3 up, including
            // unlisted kinds, as Warn.
            return severity <= 1 ? Tone.Danger : severity == 2 ? Tone.Accent : Tone.Warn;
        }

        /// <summary>Zero counts dropped, the rest in order: worst need first, then the bigger pile, then words.</summary>
        internal static List<AttentionItem> Order(IEnumerable<AttentionItem> items)
        {
            var shown = new List<AttentionItem>();
            // Items with a zero or negative count are dropped, so an empty feed comes back as an
            // empty list.
            foreach (var item in items)
                if (item.Count > 0) shown.Add(item);
            // Ties fall to the larger count, then to an ordinal label comparison, so the order
            // does not depend on input order. For example, Stuck 2 comes before NoWork 5 only if
            // both counts are equal; with counts 2 and 5, NoWork with 5 goes first.
            shown.Sort((a, b) =>
            {
                int diff = Severity(a.Kind).CompareTo(Severity(b.Kind));
                if (diff != 0) return diff;
                diff = b.Count.CompareTo(a.Count);
                return diff != 0 ? diff : string.CompareOrdinal(a.Label, b.Label);
            });
            return shown;
        }
    }

    /// <summary>
    /// The product's one vocabulary: each word once, spelled one way.
    /// <see cref="Retired"/> maps the words it replaced to the word now used.
    /// </summary>
    internal static class Glossary
    {
        internal const string Kolony = "Kolony";
        internal const string Villager = "villager";
        internal const string Job = "job";
        internal const string JobType = "job type";
        internal const string WorkList = "work list";
        internal const string Repeats = "Repeats";
        internal const string Place = "place";
        internal const string Reach = "reach";
        internal const string Structure = "structure";
        internal const string Category = "category";
        internal const string Party = "party";
        internal const string Base = "base";
        internal const string HomeBase = "home base";
        internal const string Hearth = "hearth";
        internal const string Route = "route";
        internal const string Expedition = "expedition";
        internal const string Overflow = "overflow";
        internal const string Spacing = "spacing";
        internal const string Bag = "bag";

        /// <summary>
        /// The first replaced word a label carries as a whole word.
        /// </summary>
        /// <returns>The replaced word a label still carries, or null.</returns>
        internal static string RetiredIn(string label)
        {
            if (string.IsNullOrEmpty(label)) return null;
            foreach (var entry in Retired)
            {
                // Matching ignores case, so "Colony" and "COLONY" are both found.
                int at = label.IndexOf(entry.Key, System.StringComparison.OrdinalIgnoreCase);
                while (at >= 0)
                {
                    // A letter on either side means the hit is part of another word, so "kind"
                    // inside "kindling" is not reported.
                    bool before = at == 0 || !char.IsLetter(label[at - 1]);
                    int end = at + entry.Key.Length;
                    bool after = end >= label.Length || !char.IsLetter(label[end]);
                    // A retired word counts only as a whole word.
                    if (before && after) return entry.Key;
                    // Searching resumes one character after the last hit, so an embedded hit does
                    // not hide a whole-word one later in the label.
                    at = label.IndexOf(entry.Key, at + 1, System.StringComparison.OrdinalIgnoreCase);
                }
            }
            return null;
        }

        /// <summary>
        /// The keys compare without case, which also governs lookups into this map. Entries are
        /// searched in the order this dictionary enumerates them, and the first whole-word hit is
        /// returned.
        /// </summary>
        internal static readonly Dictionary<string, string> Retired = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "colony", Kolony },
            { "band", Party },
            { "queue", WorkList },
            { "work order", WorkList },
            { "preset", Job },
            { "kind", "category" },
            { "capability", "role" },
            { "aspect", "role" },
            { "Mod settings", "Settings" },
            { "Getting nowhere", "Stuck" },
            { "Nothing to eat", "Starving" },
            { "Remove villager", "Dismiss" },
            { "Carrying", Bag },
            { "Head", "Helmet" },
            { "Times before the next job", Repeats },
            { "work area", Place },
            { "venture", Expedition },
        };
    }
}

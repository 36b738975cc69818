using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Jalnolor.Villagers.Life
{
    /// <summary>
    /// A villager's life, written as one short string in a ZDO string --
    /// traits, hire day, mood, memories, relationships, partner -- and
    /// readable in /kolony wear and in a save file when someone wants to know
    /// what a villager thinks.
    ///
    /// Tokens split on | and a bad one is skipped, never the record -- one bad
    /// value cannot deny a living villager the rest of their life. Unknown
    /// trait ids are dropped, a mood outside 0-100 reads as the starting mood,
    /// and a record written in a later format reads as a fresh one.
    /// </summary>
    internal sealed class LifeRecord
    {
        internal const int Format = 1;

        internal readonly List<Trait> Traits = new List<Trait>();
        internal int TraitsVersion = 1;
        internal int HireDay = -1;

        /// 0 (miserable) to 100 (happy). MoodAt is when it was last moved.
        internal float Mood = 60f;
        internal double MoodAt;

        internal readonly List<Memory> Memories = new List<Memory>();
        internal readonly Dictionary<string, float> Relations =
            new Dictionary<string, float>(StringComparer.Ordinal);
        internal string Partner = string.Empty;

        /// Why the villager feels as they do, strongest first -- what /kolony
        /// and the notice board show. Not part of the encoded record.
        internal readonly List<MoodReason> Reasons = new List<MoodReason>();

        /// True once a Person has been rolled for this villager.
        internal bool Rolled { get { return Traits.Count > 0; } }

        internal string Encode()
        {
            var sb = new StringBuilder();
            // The version goes first so Decode can refuse a newer layout before reading any token.
            sb.Append(Format.ToString(CultureInfo.InvariantCulture));

            sb.Append("|t=");
            for (int i = 0; i < Traits.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(((int)Traits[i]).ToString(CultureInfo.InvariantCulture));
            }
            sb.Append("|v=").Append(TraitsVersion.ToString(CultureInfo.InvariantCulture));
            sb.Append("|h=").Append(HireDay.ToString(CultureInfo.InvariantCulture));
            // One decimal for mood, whole seconds for MoodAt; e.g. 57.25 at 1234.6 encodes as
            // "57.2@1235".
            sb.Append("|m=").Append(Mood.ToString("0.#", CultureInfo.InvariantCulture))
              .Append('@').Append(MoodAt.ToString("0", CultureInfo.InvariantCulture));

            sb.Append("|r=");
            bool first = true;
            foreach (Memory m in Memories)
            {
                if (!first) sb.Append(';');
                first = false;
                sb.Append(((int)m.Kind).ToString(CultureInfo.InvariantCulture))
                  .Append(':').Append(m.At.ToString("0", CultureInfo.InvariantCulture))
                  .Append(':').Append(Clean(m.About));
            }

            sb.Append("|f=");
            first = true;
            foreach (KeyValuePair<string, float> kv in Relations)
            {
                if (!first) sb.Append(';');
                first = false;
                sb.Append(Clean(kv.Key)).Append(':')
                  .Append(kv.Value.ToString("0.#", CultureInfo.InvariantCulture));
            }
            sb.Append("|p=").Append(Clean(Partner));

            return sb.ToString();
        }

        internal static LifeRecord Decode(string text)
        {
            var r = new LifeRecord();
            if (string.IsNullOrEmpty(text)) return r;

            string[] parts = text.Split('|');
            long format;
            // A bad or missing version prefix yields a fresh record rather than a partial one; no
            // token is read.
            if (!long.TryParse(parts[0], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out format) || format < 1)
                return r;
            // A record from a later format is not guessed at: its token meanings may differ, so it
            // reads as fresh.
            if (format > Format) return r;

            for (int i = 1; i < parts.Length; i++)
            {
                string tok = parts[i];
                // Each token is a one-letter key then '='; anything shorter or shaped otherwise is
                // skipped and the rest still read.
                if (tok.Length < 2 || tok[1] != '=') continue;
                string body = tok.Substring(2);

                switch (tok[0])
                {
                    case 't':
                        // Empty entries are dropped, so "t=" with no ids reads as no traits and
                        // Rolled stays false.
                        foreach (string s in body.Split(new char[] { ',' },
                                     StringSplitOptions.RemoveEmptyEntries))
                        {
                            int id;
                            // Ids outside 0-28 are dropped one by one; the remaining traits of the
                            // list still load.
                            if (int.TryParse(s, NumberStyles.Integer,
                                    CultureInfo.InvariantCulture, out id)
                                && id >= 0 && id < 29)
                                r.Traits.Add((Trait)id);
                        }
                        break;
                    // TryParse writes 0 on failure, so an unreadable version or hire day becomes
                    // 0, not the field default.
                    case 'v': int.TryParse(body, NumberStyles.Integer,
                                  CultureInfo.InvariantCulture, out r.TraitsVersion); break;
                    case 'h': int.TryParse(body, NumberStyles.Integer,
                                  CultureInfo.InvariantCulture, out r.HireDay); break;
                    case 'm':
                        int at = body.IndexOf('@');
                        // Requires text before '@'; "m=@5" keeps the starting mood. A mood that
                        // fails to parse becomes 0 here.
                        if (at > 0)
                        {
                            float.TryParse(body.Substring(0, at), NumberStyles.Float,
                                CultureInfo.InvariantCulture, out r.Mood);
                            double.TryParse(body.Substring(at + 1), NumberStyles.Float,
                                CultureInfo.InvariantCulture, out r.MoodAt);
                        }
                        break;
                    case 'r':
                        foreach (string item in body.Split(new char[] { ';' },
                                     StringSplitOptions.RemoveEmptyEntries))
                        {
                            // About is the third piece; Clean stripped ':' on write, so any
                            // further pieces are ignored.
                            string[] bits = item.Split(new char[] { ':' });
                            int kind;
                            double when;
                            if (bits.Length < 2
                                || !int.TryParse(bits[0], NumberStyles.Integer,
                                    CultureInfo.InvariantCulture, out kind)
                                || !double.TryParse(bits[1], NumberStyles.Float,
                                    CultureInfo.InvariantCulture, out when)) continue;
                            // The kind is cast unchecked; an unknown number stays in the list and
                            // weighs 0 in MemoryRules.
                            r.Memories.Add(new Memory
                            {
                                Kind = (MemoryKind)kind,
                                At = when,
                                About = bits.Length > 2 ? bits[2] : string.Empty,
                            });
                        }
                        break;
                    case 'f':
                        foreach (string item in body.Split(new char[] { ';' },
                                     StringSplitOptions.RemoveEmptyEntries))
                        {
                            // LastIndexOf so a key holding ':' would still split at the score;
                            // colon 0 means an empty key, skipped.
                            int colon = item.LastIndexOf(':');
                            if (colon <= 0) continue;
                            float score;
                            if (float.TryParse(item.Substring(colon + 1), NumberStyles.Float,
                                    CultureInfo.InvariantCulture, out score))
                                r.Relations[item.Substring(0, colon)] = score;
                        }
                        break;
                    case 'p': r.Partner = body; break;
                }
            }

            // Catches both out-of-range and NaN (from "NaN" text) and falls back to the starting
            // mood.
            if (r.Mood < 0f || r.Mood > 100f || float.IsNaN(r.Mood)) r.Mood = 60f;
            return r;
        }

        /// Tokens split on these; ids and ordinals never contain them.
        internal static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // These are the separators Encode uses between and inside tokens; stripping them
                // keeps one name from splitting a record.
                if (c == '|' || c == ';' || c == ':' || c == ',' || c == '=') continue;
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}

using System;
using System.Collections.Generic;
using Jalnolor.Gui;
using Jalnolor.Villagers;

namespace Jalnolor.Party
{
    /// <summary>One band's standing orders.</summary>
    internal sealed class BandRecord
    {
        internal string Id = string.Empty;
        internal string Name = string.Empty;
        internal Closeness Closeness = Closeness.Normal;
        internal List<string> Members = new List<string>();
        internal PartyRole Reflexes = PartyRole.None;
        internal List<RouteGood> Gather = new List<RouteGood>();
        internal Formation Formation = Formation.Loose;
        internal Stance Stance = Stance.Defensive;
        internal GearPreset Gear = new GearPreset();
        internal string Helmsman = string.Empty;
    }

    /// <summary>The standing distance order — what "Tight", "Normal" and "Spread" mean in metres.</summary>
    internal readonly struct Spacing
    {
        internal Spacing(float workRadius, float leash, float comfort, float gleanerStandOff, float campStandOff)
        {
            WorkRadius = workRadius; Leash = leash; Comfort = comfort;
            GleanerStandOff = gleanerStandOff; CampStandOff = campStandOff;
        }

        /// <summary>How far out they work.</summary>
        internal float WorkRadius { get; }
        /// <summary>How far a member may go before the party draws it back.</summary>
        internal float Leash { get; }
        /// <summary>How far from another member counts as underfoot.</summary>
        internal float Comfort { get; }
        /// <summary>How close a gleaner may walk to another.</summary>
        internal float GleanerStandOff { get; }
        /// <summary>How close a member walks before it makes room for another.</summary>
        internal float CampStandOff { get; }
    }

    /// <summary>The command bands — named squads, each with standing orders and formation.</summary>
    internal static class Bands
    {
        internal const int MaxBands = 12;
        internal const int MaxMembers = 64;
        /// <summary>
        /// The only reflexes a band can grant; Duties masks the rest away.
        /// </summary>
        internal const PartyRole Offered = PartyRole.PackMule;

        // ---- pure rules (testable without a world) -------------------------------------

        internal static string CleanName(string wanted) =>
            string.IsNullOrEmpty(wanted) ? string.Empty : wanted.Trim();

        internal static bool NameOk(string wanted) => CleanName(wanted).Length > 0;

        internal static bool NameTaken(IEnumerable<BandRecord> bands, string wanted, string exceptId)
        {
            string want = CleanName(wanted);
            if (want.Length == 0 || bands == null) return false;
            foreach (BandRecord band in bands)
            {
                if (band == null) continue;
                if (!string.IsNullOrEmpty(exceptId) && band.Id == exceptId) continue;
                // Names clash regardless of case: "band" takes "Band".
                if (string.Equals(band.Name, want, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>The first free "Band", "Band 2", ... — never a name the player already typed.</summary>
        internal static string SuggestedName(IEnumerable<BandRecord> bands)
        {
            // With at most 12 bands, one of 13 names is always free; the final "Band" is only
            // reached otherwise.
            for (int n = 1; n <= MaxBands + 1; n++)
            {
                string candidate = n == 1 ? "Band" : "Band " + n;
                if (!NameTaken(bands, candidate, null)) return candidate;
            }
            return "Band";
        }

        internal static bool RoomForAnother(int bandCount) => bandCount < MaxBands;

        internal static List<string> Toggle(List<string> members, string token)
        {
            // Works on a copy, so the caller's list is only changed if it stores the result.
            List<string> roster = members != null
                ? new List<string>(members)
                : new List<string>();
            if (string.IsNullOrEmpty(token)) return roster;
            // A token already present is removed, making this a toggle.
            if (roster.Remove(token)) return roster;
            // At the 64 cap a new member is quietly not added.
            if (roster.Count >= MaxMembers) return roster;
            roster.Add(token);
            return roster;
        }

        /// <summary>The standing distance order each tier of the dial means: work radius, leash,
        /// comfort and the two stand-off distances.</summary>
        internal static Spacing SpacingFor(Closeness closeness)
        {
            switch (closeness)
            {
                case Closeness.Tight:  return new Spacing(14f, 22f, 3f, 3f, 2f);
                case Closeness.Spread: return new Spacing(48f, 56f, 6f, 10f, 6f);
                // Any other dial position, Custom included, reads as Normal spacing.
                default:               return new Spacing(28f, 36f, 4f, 6f, 4f);
            }
        }

        /// <summary>Does this order have distances of its own, rather than the Settings'?</summary>
        internal static bool HasSpacing(Closeness closeness) => closeness != Closeness.Custom;

        /// <summary>The phrase a player reads for each order, for a log line and a file.</summary>
        internal static string Label(Closeness closeness)
        {
            switch (closeness)
            {
                case Closeness.Tight:  return "Tight - underfoot, for fights and corridors";
                case Closeness.Normal: return "Normal - the usual working distance";
                case Closeness.Spread: return "Spread - they range, and you will lose sight";
                default:               return "Custom - whatever the settings say";
            }
        }

        /// <summary>The first word of <see cref="Label"/>: "Tight" for "Tight - underfoot, for fights and
        /// corridors".</summary>
        internal static string ShortLabel(Closeness closeness)
        {
            string full = Label(closeness);
            int cut = full.IndexOf(" -", StringComparison.Ordinal);
            // Labels lacking " -" come back whole.
            return cut > 0 ? full.Substring(0, cut) : full;
        }

        /// <summary>How a count of bodies reads aloud — "5 villagers", "1 villager".</summary>
        internal static string Describe(int strength)
        {
            // Negative counts read as "-2 villagers".
            if (strength == 0) return "nobody yet";
            if (strength == 1) return "1 villager";
            return strength + " villagers";
        }

        /// <summary>The sentence the invitation gives back: who came, who was already with you, who
        /// could not come.</summary>
        internal static string Sentence(BandRecord band, int taken, int already, int refused)
        {
            string name = band != null && !string.IsNullOrEmpty(band.Name) ? band.Name : "The band";
            if (taken == 0 && already == 0)
            {
                return refused == 0 ? name + " has nobody to take." : "Nobody in " + name + " could come.";
            }
            string joined = taken == 0
                ? name + " is already with you"
                : name + " is with you (" + (taken + already) + ")";
            return refused == 0 ? joined + "." : joined + ", but " + refused + " could not come.";
        }

        /// <summary>The reflexes a band member acts on, read from the band's record. No band record
        /// reads as none.</summary>
        internal static PartyRole Duties(BandRecord band)
        {
            return (band != null ? band.Reflexes : PartyRole.None) & Offered;
        }

        /// <summary>The standing gear order a member's own kit reads. No band record reads as the
        /// empty preset.</summary>
        internal static GearPreset GearOf(BandRecord band)
        {
            GearPreset gear = band != null ? band.Gear : null;
            return gear ?? new GearPreset();
        }

        /// <summary>Make one band's members its own — nobody rides two. Every other band gives them up.</summary>
        internal static void MakeExclusive(List<BandRecord> bands, string keepId)
        {
            if (bands == null) return;
            // Only the first band with the id is kept; an unknown id changes nothing.
            BandRecord keep = bands.Find((BandRecord b) => b != null && b.Id == keepId);
            if (keep == null) return;
            foreach (BandRecord band in bands)
            {
                if (band == null || ReferenceEquals(band, keep)) continue;
                // Every copy of each token is removed from other bands.
                foreach (string token in keep.Members) band.Members.Remove(token);
            }
        }

        /// <summary>The party a villager's token rides in: the first band that holds the token.</summary>
        internal static BandRecord PartyOf(IEnumerable<BandRecord> bands, string token)
        {
            if (bands == null || string.IsNullOrEmpty(token)) return null;
            foreach (BandRecord record in bands)
            {
                if (Holds(record, token)) return record;
            }
            return null;
        }

        /// <summary>Does this band hold the token? A null band and a blank token are both no.</summary>
        internal static bool Holds(BandRecord band, string token)
        {
            return band != null && !string.IsNullOrEmpty(token) && band.Members.Contains(token);
        }

        /// <summary>The first band holding one of the deployed tokens; null when none does.</summary>
        internal static BandRecord Deploying(IEnumerable<BandRecord> bands, IEnumerable<string> deployed)
        {
            if (bands == null || deployed == null) return null;
            // Deployed tokens are walked in their own order, so the first token with a band
            // decides.
            foreach (string token in deployed)
            {
                foreach (BandRecord record in bands)
                {
                    if (Holds(record, token)) return record;
                }
            }
            return null;
        }

        /// <summary>The dial, left to right.</summary>
        internal static readonly Closeness[] Dial =
        {
            Closeness.Tight, Closeness.Normal, Closeness.Spread, Closeness.Custom
        };
    }
}

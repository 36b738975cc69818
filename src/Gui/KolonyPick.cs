using System.Globalization;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Net;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>
    /// The screen's choice of which of YOUR Kolonies it shows, and the reads that find a colony by place or by property.
    /// <para>Reads only the loaded colonies and the mirror's glimpses.</para>
    /// </summary>
    internal static class KolonyPick
    {
        /// <summary>Two points within this many metres (XZ) are the same hearth.</summary>
        internal const float SameHearth = 8f;

        /// <summary>The key under which the chosen colony is kept in the character's custom data.</summary>
        private const string ChosenKey = "jalnolor.colony.chosen";

        /// <summary>The colony the player chose for the screen - where it sits, or null for "whichever is nearest".</summary>
        internal static Vector3? Chosen
        {
            get
            {
                var player = Player.m_localPlayer;
                if (player == null || !player.m_customData.TryGetValue(ChosenKey, out var raw)) return null;
                // The value is "x,z" in invariant culture; a malformed one reads as no choice, so
                // the nearest colony is used.
                var xz = raw.Split(',');
                if (xz.Length != 2
                    || !float.TryParse(xz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    || !float.TryParse(xz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)) return null;
                // Y is always 0 because only XZ is kept; every later compare uses XZ distance.
                return new Vector3(x, 0f, z);
            }
        }

        /// <summary>Choose the colony standing at this point (kept as XZ only); the zero point is ignored.</summary>
        internal static void Choose(Vector3 where)
        {
            var player = Player.m_localPlayer;
            // The zero point is refused, so zero never stands for a chosen colony; Follow also
            // treats it as having no place.
            if (player == null || where == Vector3.zero) return;
            // One decimal, e.g. 123.456 saves as "123.5"; the 8 m SameHearth tolerance absorbs the
            // rounding.
            player.m_customData[ChosenKey] = where.x.ToString("0.#", CultureInfo.InvariantCulture) + "," + where.z.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>The picker's list - the loaded colonies you may manage, then those afar that are not already listed.</summary>
        internal static List<Choice> Choices()
        {
            var found = new List<Choice>();
            // Only colonies you may manage are listed.
            foreach (var colony in Colony.Instances)
            {
                if (colony == null || !colony.State.IsValid || !Access.CanManage(colony.State)) continue;
                found.Add(new Choice { Name = colony.State.Label, Where = colony.transform.position });
            }
            foreach (var afar in ColonyMirror.Colonies)
            {
                if (afar == null || !Access.CanManage(afar.State)) continue;
                // A far colony already listed as a loaded one is not listed twice.
                if (found.Exists(c => Utils.DistanceXZ(c.Where, afar.Where) <= SameHearth)) continue;
                found.Add(new Choice { Name = afar.State.Label, Where = afar.Where });
            }
            return found;
        }

        /// <summary>The colony of yours standing at this point - loaded first, then afar - or none.</summary>
        internal static Settlement At(Vector3 where)
        {
            var colony = Nearest(where);
            // The nearest loaded colony counts only within SameHearth; otherwise the mirror gets a
            // try even if a loaded one exists farther away.
            if (colony != null && Utils.DistanceXZ(colony.transform.position, where) <= SameHearth) return colony;
            var afar = NearestAfar(where);
            return afar != null && Utils.DistanceXZ(afar.Where, where) <= SameHearth
                ? new Settlement(afar.State, ColonyMirror.Parse(afar.Id), afar.Where) : default;
        }

        /// <summary>The same colony read again: a loaded one while its state is valid, otherwise the one afar at its place.</summary>
        internal static Settlement Follow(Settlement current)
        {
            // A loaded colony whose state went invalid is dropped rather than swapped for its far
            // glimpse.
            if (current.Live != null) return current.Live.State.IsValid ? new Settlement(current.Live) : default;
            // Without the mirror, or without a place, there is nothing to read it again from.
            if (!ColonyMirror.InUse || current.Where == Vector3.zero) return default;
            return At(current.Where);
        }

        /// <summary>The colony the player chose wins while it is still found; the nearest loaded one of theirs otherwise,
        /// and with nothing loaded, the nearest one afar.</summary>
        internal static Settlement Best(Vector3 from)
        {
            var chosen = Chosen;
            if (chosen != null)
            {
                var kolony = At(chosen.Value);
                // A chosen colony that is no longer found falls back to nearest, and the stored
                // choice is kept.
                if (kolony.IsValid) return kolony;
            }
            var near = Nearest(from);
            if (near != null) return near;
            var far = NearestAfar(from);
            return far != null ? new Settlement(far.State, ColonyMirror.Parse(far.Id), far.Where) : default;
        }

        /// <summary>The nearest LOADED colony of yours, or null. Distance in XZ.</summary>
        internal static Colony Nearest(Vector3 position)
        {
            Colony best = null;
            var bestDist = float.MaxValue;
            foreach (var colony in Colony.Instances)
            {
                if (colony == null || !Access.CanManage(colony.State)) continue;
                var dist = Utils.DistanceXZ(colony.transform.position, position);
                // A strict less-than keeps the first of equal distances, in the order the colonies
                // are listed.
                if (dist >= bestDist) continue;
                best = colony;
                bestDist = dist;
            }
            return best;
        }

        /// <summary>The nearest of YOUR colonies as the mirror reports them - the same distance rule as the live read (XZ).</summary>
        internal static ColonyGlimpse NearestAfar(Vector3 to)
        {
            ColonyGlimpse best = null;
            var bestDist = float.MaxValue;
            foreach (var colony in ColonyMirror.Colonies)
            {
                if (colony == null || !Access.CanManage(colony.State)) continue;
                var dist = Utils.DistanceXZ(colony.Where, to);
                if (dist >= bestDist) continue;
                best = colony;
                bestDist = dist;
            }
            return best;
        }

        /// <summary>Parse the console's id portion: "A:B" as a pair of unsigned decimals, or false. Anything else is
        /// refused without exception text - operator input earns a quiet red line, not a stack trace.</summary>
        internal static bool TryId(string text, out ZDOID id)
        {
            id = ZDOID.None;
            if (string.IsNullOrEmpty(text)) return false;
            int colon = text.IndexOf(':');
            // The colon must have text on both sides: ":5", "5:" and "5" are refused.
            if (colon <= 0 || colon >= text.Length - 1) return false;
            // The user part is signed, so "-3:7" parses; the serial part is unsigned and refuses a
            // sign.
            if (!long.TryParse(text.Substring(0, colon), out var user)) return false;
            if (!uint.TryParse(text.Substring(colon + 1), out var serial)) return false;
            id = new ZDOID(user, serial);
            return true;
        }

        /// <summary>The Kolony a thing belongs to - the loaded colony first, the mirror after it, or none.</summary>
        internal static Settlement OwnerOf(ZDO zdo)
        {
            var loaded = Colony.FindFor(zdo);
            if (loaded != null) return loaded;
            // The null check comes after Colony.FindFor, so that call must handle a null ZDO
            // itself.
            if (zdo == null || !ColonyMirror.InUse) return default;
            var id = ColonyMembership.GetColony(zdo);
            var glimpse = ColonyMirror.Colony(id);
            return glimpse != null ? new Settlement(glimpse.State, id, glimpse.Where) : default;
        }

        /// <summary>Which Kolony a villager belongs to: her owner while her ZDO is known (or the death ledger's home for her
        /// colony), otherwise the mirror's home for her.</summary>
        internal static Settlement HomeBaseOf(ZDOID villager)
        {
            var zdo = Records.Zdo(villager);
            if (zdo != null)
            {
                var owner = OwnerOf(zdo);
                if (owner.IsValid) return owner;
                // A known villager with no living owner falls back to the death ledger's home for
                // her colony id.
                return DeathLedger.HomeOf(ColonyMembership.GetColony(zdo));
            }
            if (!ColonyMirror.InUse) return default;
            // The mirror is keyed by the ZDOID's string form.
            var glimpse = ColonyMirror.HomeOf(villager.ToString());
            return glimpse != null ? new Settlement(glimpse.State, glimpse.Uid, glimpse.Where) : default;
        }

        /// <summary>The Kolony a registration click belongs to, and whether it has one: among the colonies you may manage,
        /// those whose reach covers the point (or all of them with anyReach), the chosen one preferred, otherwise by
        /// distance.</summary>
        internal static bool KolonyFor(Vector3 point, out Settlement kolony, bool anyReach = false)
        {
            kolony = default;
            var candidates = new List<Settlement>();
            foreach (var colony in Colony.Instances)
            {
                if (colony == null || !colony.State.IsValid || !Access.CanManage(colony.State)) continue;
                candidates.Add(colony);
            }
            // A far colony already listed as a loaded one is not listed twice.
            foreach (var afar in ColonyMirror.Colonies)
            {
                if (afar == null || !Access.CanManage(afar.State)) continue;
                if (candidates.Exists(c => Utils.DistanceXZ(c.Where, afar.Where) <= SameHearth)) continue;
                // Glimpses carry their own Uid here; At and Best parse the id string instead.
                candidates.Add(new Settlement(afar.State, afar.Uid, afar.Where));
            }
            var chosen = Chosen;
            int preferred = -1;
            var inReach = new List<bool>();
            var dists = new List<float>();
            for (int i = 0; i < candidates.Count; i++)
            {
                inReach.Add(anyReach || Colonies.KolonyReach.Covers(candidates[i], point));
                dists.Add(Utils.DistanceXZ(candidates[i].Where, point));
                // If two candidates sit near the chosen point, the later one is preferred.
                if (chosen != null && Utils.DistanceXZ(candidates[i].Where, chosen.Value) <= SameHearth) preferred = i;
            }
            // inReach, dists and the preferred index line up with candidates; a negative result
            // means none qualifies, and kolony stays default.
            var nearest = RegisterRules.Pick(inReach, dists, preferred);
            if (nearest < 0) return false;
            kolony = candidates[nearest];
            return true;
        }

        /// <summary>One colony in the picker.</summary>
        internal struct Choice
        {
            /// <summary>The label the list shows.</summary>
            internal string Name;

            /// <summary>Where it sits.</summary>
            internal Vector3 Where;
        }
    }
}

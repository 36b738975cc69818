using System;
using System.Collections.Generic;
using System.Text;
using global::Jalnolor.Core;
using global::Jalnolor.Resources;
using UnityEngine;
using static Jalnolor.Resources.HearthGround;

namespace Jalnolor.Colonies.Stations
{
    /// What a station needs to be lit, held as the station itself rather than
    /// as a table of fields. CookingStation and CraftingStation share no
    /// superclass, so this lets one concern read both without saying it twice.
    /// Built implicitly from either, so every call site keeps handing over the
    /// station it already has.
    internal readonly struct FireNeed
    {
        private FireNeed(Component station, Transform[] points, float radius, bool required)
        {
            Station = station;
            Points = points;
            Radius = radius;
            Required = required;
        }

        internal Component Station { get; }
        internal Transform[] Points { get; }
        internal float Radius { get; }
        internal bool Required { get; }
        internal bool IsValid => Station != null;

        public static implicit operator FireNeed(CookingStation station)
            => station == null ? default : new FireNeed(station, station.m_fireCheckPoints, station.m_fireCheckRadius, station.m_requireFire);

        public static implicit operator FireNeed(CraftingStation station)
            => station == null ? default : new FireNeed(station, null, Cookfire.StationRadius, station.m_craftRequireFire);
    }

    internal static class Cookfire
    {
        /// How far, horizontally, a fire can sit from the station's check
        /// point and still count as the fire under it.
        private const float FireReach = 2.5f;

        /// The game's own test distance: EffectArea.IsPointPlus025InsideBurningArea
        /// asks IsPointInsideArea(point, Burning, 0.25). When a station asks with
        /// this radius, the game's own call is used.
        private const float CheapRadius = 0.25f;

        /// The radius used for a station with no fire points of its own -
        /// CraftingStation keeps none - matching the game's 0.25m burning test.
        internal const float StationRadius = 0.25f;

        /// Whether the station needs a fire at all, and whether its burn test
        /// passes: every one of its fire points is over a burning area.
        internal static bool NeedsFire(FireNeed station) => station.IsValid && station.Required;
        /// <summary>
        /// LitPoints runs before points is read, since C# evaluates the left operand first, so the
        /// comparison sees the count the call just set. If every fire point is null, zero of zero
        /// counts as lit.
        /// </summary>
        internal static bool Lit(FireNeed station) => station.IsValid && (!station.Required || LitPoints(station, out int points) == points);

        /// How many of the station's fire points are over a burning fire within
        /// reach, and how many it has. A station without fire points is checked
        /// at its own position, as a single point.
        internal static int LitPoints(FireNeed station, out int points)
        {
            // An out parameter must be set on every path, including the early return for an
            // invalid station.
            points = 0;
            if (!station.IsValid) return 0;
            float radius = station.Radius;
            int lit = 0;
            if (station.Points != null && station.Points.Length > 0)
            {
                foreach (Transform point in station.Points)
                {
                    // Null fire points are neither counted nor tested, so the total is only the
                    // points that still exist.
                    if (point == null) continue;
                    points++;
                    if (Burning(point.position, radius)) lit++;
                }
                return lit;
            }
            // The station's own position counts as one point, so points is 1 and the result is 0
            // or 1.
            points = 1;
            return Burning(station.Station.transform.position, radius) ? 1 : 0;
        }

        /// Why a fire this colony claims still fails the station's burn test, in
        /// the same terms the test itself uses: how much of the station it is
        /// over, and whether it is out.
        internal static string WhyUnlit(FireNeed station, Fireplace fire)
        {
            if (fire == null) return "no fire under it";
            if (SwitchedOff(fire)) return "its fire is switched off";
            if (!fire.IsBurning())
                return Fuel(fire) > 0f
                    ? "its fire has fuel but will not burn - smothered under cover with no room for smoke, wet, or under water"
                    : "its fire is out of fuel";
            int lit = LitPoints(station, out int points);
            // A single-point station is either wholly over the fire or not at all, so only
            // stations with more than one point get the partial message.
            if (points > 1 && lit < points) return $"only {lit} of its {points} fire points are over a burning fire - centre it on the fire";
            // The distance is horizontal, from the first fire point or the station itself,
            // matching how Around measures.
            float gap = fire == null ? 0f : Utils.DistanceXZ(CheckPoint(station), fire.transform.position);
            return $"{gap:0.0}m from the nearest burning fire, which does not reach it";
        }

        /// Every fire near the station that this colony owns, nearest first,
        /// with its distance, height relative to the station, fuel, whether it
        /// burns and whether it is switched off.
        internal static string FiresNear(FireNeed station, Colony colony)
        {
            if (!station.IsValid || colony == null) return "none";
            float stationHeight = CheckPoint(station).y;
            var lines = new List<KeyValuePair<float, string>>();
            foreach ((Fireplace fire, GameObject instance, float distance) in Around(station, colony))
            {
                // The listing reaches to 4.5m, beyond FireReach (2.5m), so a fire just out of
                // reach still shows up when explaining a cold station.
                if (distance > 4.5f) continue;
                lines.Add(new KeyValuePair<float, string>(distance,
                    $"{instance.name.Replace("(Clone)", "")} {distance:0.00}m off, {fire.transform.position.y - stationHeight:+0.00;-0.00}m up, "
                    + $"fuel {Fuel(fire):0.#}, burning {fire.IsBurning()}, off {SwitchedOff(fire)}"));
            }
            if (lines.Count == 0) return "none within reach";
            lines.Sort((a, b) => a.Key.CompareTo(b.Key));
            var text = new StringBuilder();
            foreach (var line in lines) text.Append("; ").Append(line.Value);
            // This drops the leading "; ". For example, "; a; b" becomes "a; b". At least one line
            // exists here, so the length is at least 2.
            return text.ToString(2, text.Length - 2);
        }

        /// The closest fire of the colony's own within reach of the station and
        /// not more than a metre above it, or null.
        internal static Fireplace FireUnder(FireNeed station, Colony colony)
        {
            if (!station.IsValid || colony == null) return null;
            // A fire well above the station is not under it, however close it sits.
            float stationHeight = CheckPoint(station).y;
            Fireplace fire = null;
            float nearest = float.MaxValue;
            foreach ((Fireplace candidate, _, float distance) in Around(station, colony))
            {
                // Only fires above the station are limited; a fire far below still qualifies.
                if (candidate.transform.position.y > stationHeight + 1f) continue;
                // With >= on nearest, a tie keeps the fire found first.
                if (distance > FireReach || distance >= nearest) continue;
                nearest = distance;
                fire = candidate;
            }
            return fire;
        }

        /// The colony's own fire closest to the station that is within reach,
        /// not more than a metre above it, not burning and able to take fuel,
        /// or null when there is none.
        internal static Fireplace FireToFuel(FireNeed station, Colony colony)
        {
            if (!station.IsValid || colony == null) return null;
            float stationHeight = CheckPoint(station).y;
            Fireplace fire = null;
            float nearest = float.MaxValue;
            foreach ((Fireplace candidate, _, float distance) in Around(station, colony))
            {
                if (candidate.transform.position.y > stationHeight + 1f) continue;
                if (distance > FireReach || distance >= nearest) continue;
                // An empty Burns result excludes fires with infinite fuel, fires that cannot be
                // refilled and fires with no fuel item.
                if (candidate.IsBurning() || Burns(candidate).Length == 0) continue;
                nearest = distance;
                fire = candidate;
            }
            return fire;
        }

        /// Every fire near the station that this colony owns as ground.
        /// Distance is the station's own test metric, horizontal.
        private static IEnumerable<(Fireplace, GameObject, float)> Around(FireNeed station, Colony colony)
        {
            Vector3 wanted = CheckPoint(station);
            foreach (ZDOID id in Near(colony))
            {
                GameObject instance = Records.Instance(id);
                Fireplace fire = Hearthable.On(instance);
                if (fire == null) continue;
                yield return (fire, instance, Utils.DistanceXZ(fire.transform.position, wanted));
            }
        }

        /// The station's first fire point, or the station's own position when
        /// it has none.
        internal static Vector3 CheckPoint(FireNeed station)
        {
            if (!station.IsValid) return Vector3.zero;
            if (station.Points != null && station.Points.Length > 0 && station.Points[0] != null)
            {
                return station.Points[0].position;
            }
            return station.Station.transform.position;
        }

        /// Whether the fire is switched off, read where the game stores its
        /// state: as a ZDO var.
        internal static bool SwitchedOff(Fireplace fire)
        {
            ZDO zdo = Record(fire);
            // A fire that cannot be turned off is never reported as off.
            if (zdo == null || !fire.m_canTurnOff) return false;
            // A missing state var reads as 1, which counts as on.
            return zdo.GetInt(ZDOVars.s_state, 1) != 1;
        }

        /// Switches the fire on or off by the game's own toggle, RPC_ToggleOn.
        /// The toggle flips the state, so asking for a state the fire is already
        /// in is what the early return is for. Returns whether the fire was told.
        internal static bool Switch(Fireplace fire, bool on)
        {
            ZDO zdo = Record(fire);
            if (zdo == null || !fire.m_canTurnOff) return false;
            bool off = zdo.GetInt(ZDOVars.s_state, 1) != 1;
            // The toggle flips rather than sets, so nothing is sent when the fire is already as
            // asked. For example, on=true with off=false makes !on false, which equals off, so it
            // returns.
            if (off == !on) return false;
            ZNetView view = Records.View(fire);
            if (view == null) return false;
            // This reads the same state value that off was derived from, and it is handed to
            // Ownership as it stood before the toggle.
            int fingerprint = zdo.GetInt(ZDOVars.s_state, 1);
            if (!Ownership.MayAct(view, fingerprint, out bool mine, true)) return false;
            view.InvokeRPC("RPC_ToggleOn");
            if (mine) Ownership.Sent(view, fingerprint);
            return true;
        }

        /// The fire's fuel, read where the game keeps it, or zero without a
        /// record.
        internal static float Fuel(Fireplace fire)
        {
            ZDO zdo = Record(fire);
            return zdo == null ? 0f : zdo.GetFloat(ZDOVars.s_fuel, 0f);
        }

        /// The name of the item a fire burns, or the empty string for a fire
        /// with infinite fuel, one that cannot be refilled, or one without a
        /// fuel item.
        internal static string Burns(Fireplace fire)
        {
            if (fire == null || fire.m_infiniteFuel || !fire.m_canRefill) return string.Empty;
            return fire.m_fuelItem != null ? fire.m_fuelItem.gameObject.name : string.Empty;
        }

        /// Adds fuel by the game's own refuelling action, RPC_AddFuel.
        /// Returns whether the fire was asked.
        internal static bool AddFuel(Fireplace fire)
        {
            ZNetView view = Records.View(fire);
            if (view == null) return false;
            // A true result means only that the RPC was sent; whether fuel is taken is left to the
            // game's handler.
            view.InvokeRPC("RPC_AddFuel");
            return true;
        }

        private static ZDO Record(Fireplace fire)
            => Records.ZdoOf(fire);

        /// EffectArea.IsPointPlus025InsideBurningArea asks IsPointInsideArea
        /// with Burning at 0.25m. When the radius is that value the game's own
        /// call is used; otherwise the area is asked with the given radius.
        private static bool Burning(Vector3 point, float radius)
            => radius.Equals(CheapRadius)
                ? EffectArea.IsPointPlus025InsideBurningArea(point)
                : EffectArea.IsPointInsideArea(point, EffectArea.Type.Burning, radius) != null;
    }
}

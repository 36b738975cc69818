using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers.Navigation
{
    /// <summary>Ground a villager may stand on, where the navigation mesh says a place
    /// is standable.</summary>
    internal static class Standing
    {
        /// <summary>The nearest point the agent may stand, searching a radius; or the
        /// requested point unchanged where the navigation mesh has nothing nearby.</summary>
        internal static bool Near(Vector3 around, float radius, Pathfinding.AgentType agent, out Vector3 point)
        {
            point = around;
            if (Pathfinding.instance == null) return false;
            // A path from a point to itself is asked first, before the mesh is sampled.
            Pathfinding.instance.GetPath(around, around, null, agent, false, false, false);
            var settings = Pathfinding.instance.GetSettings(agent);
            // Unlike the route cleaner, the agent's own area mask is used, so only areas this
            // agent may walk count.
            var filter = new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = settings.m_build.agentTypeID, areaMask = settings.m_areaMask };
            if (!UnityEngine.AI.NavMesh.SamplePosition(around, out var hit, radius, filter)) return false;
            point = hit.position;
            return true;
        }

        /// <summary>One sample of the navigation mesh around a point, without asking the
        /// engine for a path first; the requested point unchanged where there is none.</summary>
        internal static bool Sample(Vector3 around, float radius, Pathfinding.AgentType agent, out Vector3 point)
        {
            point = around;
            if (Pathfinding.instance == null) return false;
            var settings = Pathfinding.instance.GetSettings(agent);
            var filter = new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = settings.m_build.agentTypeID, areaMask = settings.m_areaMask };
            if (!UnityEngine.AI.NavMesh.SamplePosition(around, out var hit, radius, filter)) return false;
            point = hit.position;
            return true;
        }
    }

    /// <summary>The judgement of a standing place, its own rule so a game test
    /// pins it down.</summary>
    internal static class StandingRules
    {
        internal const float FloorMeters = 1.2f;                // a person's height, near enough: a stand farther than this above or below the floor is on another floor
        internal const int FloorDirections = 8;
        internal const int FloorPathsTried = 12;               // paths asked per pick: each is the engine's own sphere cast a body away
        internal const float CoverMeters = 20f;                // there or here, taking this much cover off a clear spot is changing nothing
        internal const float PathCheckMeters = 40f;            // the engine's own query is for near places; farther ones ride on floor and cover
        internal const float SamePlaceMeters = 15f;
        internal const float StuckMemorySeconds = 600f;
        internal const int StuckBeforeOpenSky = 2;
        internal const int StuckBeforePast = 3;
        internal const int StuckBeforeHome = 4;
        internal const float PastMeters = 6f;
        internal const float OpenSkyMeters = 30f;
        internal const float OpenSkyStep = 2f;
        internal const float OpenSkyClimb = 8f;
        internal const float HomeFloorGap = 3f;
        internal const float RescueGapSeconds = 10f;
        internal static readonly float[] FloorRings = { 1.2f, 2f, 3f, 4f };

        internal static bool OnFloor(float y, float floorY) => System.Math.Abs(y - floorY) <= FloorMeters;
        /// <summary>
        /// A covered spot is refused when both here and the target are open; a path, when asked,
        /// must reach the target.
        /// </summary>
        internal static bool Acceptable(bool coveredHere, bool coveredThere, bool targetCovered, bool pathAsked, bool pathToTarget, bool wallBetween)
            => !wallBetween && (!coveredThere || coveredHere || targetCovered) && (!pathAsked || pathToTarget);

        /// <summary>A stuck memory met again without walking free: the spot has been
        /// missed before, or there is no path from here.</summary>
        internal static bool Trapped(bool missedBefore, bool noPathFromHere) => missedBefore || noPathFromHere;
        internal static bool SamePlace(float meters, float secondsSince) => meters <= SamePlaceMeters && secondsSince <= StuckMemorySeconds;
        /// <summary>The escape for the number of times a villager was stuck at one place:
        /// a step, then open sky, then a place walked before, then home when in a party.</summary>
        internal static Escape Next(int stuckHere, bool missedBefore, bool inParty)
        {
            // From the fourth stuck on, home is only for a villager in a party; others go back to
            // a place walked before.
            if (stuckHere >= StuckBeforeHome) return inParty ? Escape.Home : Escape.Past;
            if (stuckHere >= StuckBeforePast) return Escape.Past;
            // A spot missed before goes to open sky even on the first stuck.
            if (stuckHere >= StuckBeforeOpenSky || missedBefore) return Escape.OpenSky;
            return Escape.Step;
        }
        internal static bool OpenSkyFits(bool onNavmesh, bool skyOpen, bool bodyFits, float climb)
            => onNavmesh && skyOpen && bodyFits && Mathf.Abs(climb) <= OpenSkyClimb;
        internal static bool AtHome(float flat, float heightGap, float radius) => flat <= radius && Mathf.Abs(heightGap) <= HomeFloorGap;
        internal static bool AskPath(bool hasTarget, float targetMeters) => hasTarget && targetMeters <= PathCheckMeters;
        internal static bool MayRescue(float secondsSinceLastRescue) => secondsSinceLastRescue >= RescueGapSeconds;
        internal static bool WaitForGround(bool groundLoaded, bool travellingUnseen, bool withParty) => !groundLoaded && !travellingUnseen && !withParty;
    }
}

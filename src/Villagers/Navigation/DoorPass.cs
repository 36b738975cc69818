using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers.Navigation;

/// <summary>Picks a door near a villager's goal that it can reach one side of and not the other, and the points to stand at on either side.</summary>
internal static class DoorPass
{
        private static readonly List<DoorIndex.Entry> Found = new();

        /// <summary>Of the candidate doors, the one with the shortest way to its near side plus from its far side to the goal.</summary>
        internal static bool Find(MonsterAI ai, Vector3 here, Vector3 spot, out Choice choice, out string why)
        {
                choice = default;
                // Without pathfinding or an AI the reason matches the empty case, so callers see
                // one message.
                if (ai == null || Pathfinding.instance == null) { why = "no door near its goal"; return false; }

                Pathfinding.AgentType agent = ai.m_pathAgentType;
                DoorIndex.Near(spot, DoorPassRules.GoalMeters, Found);
                // Refused doors and those too far from the goal (20 m) or the villager (40 m) drop
                // out before any path test.
                Found.RemoveAll(e =>
                {
                        Vector3 there = e.Door.transform.position;
                        return Time.time < e.RefusedUntil
                               || !DoorPassRules.Candidate(Utils.DistanceXZ(there, spot), Utils.DistanceXZ(there, here),
                                                           e.Door.m_keyItem != null, Floors.Indoors(there.y));
                });
                if (Found.Count == 0) { why = "no door near its goal"; return false; }
                // Closest to the goal first, so the cap of six tries the likeliest doors.
                Found.Sort((a, b) => Utils.DistanceXZ(a.Door.transform.position, spot).CompareTo(Utils.DistanceXZ(b.Door.transform.position, spot)));

                float best = float.MaxValue;
                int tried = 0;
                why = "no door it can reach one side of and not the other";
                foreach (DoorIndex.Entry entry in Found)
                {
                        // tried counts entries even when they are skipped below, so at most six
                        // doors cost any path queries.
                        if (tried++ >= DoorPassRules.MaxDoors) break;

                        Door door = entry.Door;
                        // Centre is taken before Measured so an unmeasured shut door can be
                        // measured and cached by this call.
                        Vector3 middle = Doorway.Centre(door);
                        if (!Doorway.Measured(door)) continue;

                        Vector3 across = door.transform.forward;
                        across.y = 0f;
                        // A door tipped near vertical has no usable horizontal normal.
                        if (across.sqrMagnitude < 0.01f) continue;
                        across.Normalize();

                        // The stands step clear of the door on either side.
                        if (!Side(middle + across * DoorPassRules.SideMeters, middle.y, agent, out Vector3 one) ||
                            !Side(middle - across * DoorPassRules.SideMeters, middle.y, agent, out Vector3 two)) continue;

                        bool toOne = Pathfinding.instance.HavePath(here, one, agent);
                        bool toTwo = Pathfinding.instance.HavePath(here, two, agent);
                        // Reaching neither side means the door cannot help from here.
                        if (!toOne && !toTwo) continue;

                        Vector3 near = toOne ? one : two;
                        Vector3 far = toOne ? two : one;

                        // No path after the door is no better than a closed one.
                        bool usefulFar = !(toOne && toTwo) && Pathfinding.instance.HavePath(far, spot, agent);
                        if (!DoorPassRules.Usable(true, toOne && toTwo, usefulFar)) continue;

                        // Example: 5 m to the near stand plus 7 m from the far stand to the goal
                        // scores 12; lower wins.
                        float score = DoorPassRules.Score(Vector3.Distance(here, near), Vector3.Distance(far, spot));
                        if (score >= best) continue;

                        best = score;
                        choice = new Choice { Door = entry, Near = near, Far = far };
                }

                // why keeps its last reason when every door failed.
                if (choice.Door == null) return false;

                why = null;
                return true;
        }

        /// <summary>A stand beside the door, on the same floor as its middle.</summary>
        private static bool Side(Vector3 at, float floorY, Pathfinding.AgentType agent, out Vector3 point)
        {
                // A stand within 1 m of the probe that sits more than 1 m above or below the
                // door's middle is on another floor and is rejected.
                if (!Standing.Near(at, 1f, agent, out point)) return false;
                return Mathf.Abs(point.y - floorY) <= 1f;
        }

        internal struct Choice
        {
                internal DoorIndex.Entry Door;
                internal Vector3 Near;
                internal Vector3 Far;
        }
}

/*
 * Holds one expedition's plan and progress: start point, route stops, phase, goods ordered and
 * brought, and a log. The path helpers build point lists that start or end at Start, and Flat
 * turns point lists into x,z pairs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Party
{
    internal sealed class ExpeditionRecord
    {
        internal Vector3 Start;
        internal float Radius;
        internal ExpeditionGoal Goal;
        internal ExpeditionPhase Phase;
        internal float Progress;
        internal bool Repeat;
        internal bool PickUpAll;
        internal bool Recalled;
        internal double StartedAt;
        internal double PhaseAt;
        internal bool Camping;
        internal double SentAt;
        internal float MostDays;
        internal int Search;
        internal int Trips;
        internal int Stop;
        internal int DryStops;

        internal string Id = string.Empty;
        internal string Band = string.Empty;
        internal string Name = string.Empty;
        internal string HomeBase = string.Empty;
        internal List<Vector3> Route = new List<Vector3>();
        internal List<Vector3> Path = new List<Vector3>();
        internal string Camp = string.Empty;
        internal List<ExpeditionFind> Found = new List<ExpeditionFind>();
        internal string ToBase = string.Empty;
        internal List<RouteGood> Goods = new List<RouteGood>();
        internal List<int> Brought = new List<int>();
        internal string Why = string.Empty;
        internal List<ExpeditionLine> Log = new List<ExpeditionLine>();

        /// <summary>
        /// Start followed by Route up to and including index stop. For stop 1 on a three-stop route
        /// that gives Start, R0, R1.
        /// </summary>
        internal List<Vector3> OutwardTo(int stop)
        {
            List<Vector3> points = new List<Vector3> { Start };
            for (int i = 0; i <= stop && i < Route.Count; i++)
            {
                points.Add(Route[i]);
            }

            return points;
        }

        /// <summary>
        /// Walks back from here through the stops before index stop, then to Start. For stop 2 that
        /// gives here, R1, R0, Start.
        /// </summary>
        internal List<Vector3> BackFrom(Vector3 here, int stop)
        {
            List<Vector3> points = new List<Vector3> { here };
            for (int i = Mathf.Min(stop, Route.Count) - 1; i >= 0; i--)
            {
                points.Add(Route[i]);
            }

            points.Add(Start);
            return points;
        }

        /// <summary>
        /// A recall counts unless the expedition is a gather run with goods whose Why ends with
        /// "coming home".
        /// </summary>
        internal bool CalledHome => Recalled && (!(Orders && Why != null) || !Why.EndsWith("coming home", StringComparison.Ordinal));

        internal bool Orders => Goal == ExpeditionGoal.Gather && Goods.Count > 0;

        /// <summary>
        /// Zero for any index outside Brought.
        /// </summary>
        internal int BroughtOf(int index) => index >= 0 && index < Brought.Count ? Brought[index] : 0;

        internal bool Travelling => Phase == ExpeditionPhase.Outbound || Phase == ExpeditionPhase.Homebound;

        internal List<float> FlatPath() => Flat(Path);

        /// <summary>
        /// Interleaves x and z and drops y, so n points give 2n floats.
        /// </summary>
        internal static List<float> Flat(List<Vector3> points)
        {
            List<float> flat = new List<float>(points.Count * 2);
            foreach (Vector3 point in points)
            {
                flat.Add(point.x);
                flat.Add(point.z);
            }

            return flat;
        }

        internal List<Vector3> Outward(Vector3 from)
        {
            List<Vector3> points = new List<Vector3> { from };
            points.AddRange(Route);
            return points;
        }

        /// <summary>
        /// Like Outward, but it passes through Start before the route.
        /// </summary>
        internal List<Vector3> Around(Vector3 from)
        {
            List<Vector3> points = new List<Vector3> { from, Start };
            points.AddRange(Route);
            return points;
        }
    }
}

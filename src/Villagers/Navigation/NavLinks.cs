using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;
using UnityEngine.AI;

namespace Jalnolor.Villagers.Navigation
{
    /// <summary>
    /// The stairs and ladders the villagers' own navmesh crosses by a link: each one's two ends,
    /// found by LinkGeometry when its piece wakes, joined in the mesh so a route can go up or down
    /// through it. A link a villager gets stuck on is taken out of the mesh for a while.
    /// </summary>
    internal static class NavLinks
    {
        /// <summary>A route corner within this of a link's end is at that end.</summary>
        private const float EndMeters = 0.6f;

        /// <summary>And within this of its height.</summary>
        private const float EndHeight = 0.8f;

        /// <summary>How long a suspended link stays out of the mesh.</summary>
        private const float SuspendSeconds = 120f;

        /// <summary>How wide a link is walked.</summary>
        private const float Width = 0.8f;

        /// <summary>One link: the stair or ladder it crosses and its two ends.</summary>
        internal sealed class Link
        {
            internal LinkKind Kind;
            internal Vector3 LowAt;
            internal Vector3 HighAt;
            internal global::Ladder LadderRef;
            internal string Prefab = string.Empty;
            /// <summary>Climbs refused for want of room at the far end; two suspend the link.</summary>
            internal int ClimbFails;
            internal Piece Source;
            internal NavMeshLinkInstance Instance;
            internal float SuspendedUntil = -1f;
            internal bool Live;
        }

        private static readonly List<Link> Links = new List<Link>();

        static NavLinks()
        {
            WorldScoped.OnReset(() =>
            {
                foreach (Link link in Links) Unjoin(link);
                Links.Clear();
            });
        }

        /// <summary>How many links are in the mesh now.</summary>
        internal static int LiveCount
        {
            get
            {
                int live = 0;
                foreach (Link link in Links) if (link.Live) live++;
                return live;
            }
        }

        /// <summary>
        /// Finds the ends of a stair or ladder piece and joins them in the villagers' mesh. A piece
        /// that is neither, or whose ends cannot be found, adds nothing.
        /// </summary>
        internal static void Add(Piece piece)
        {
            if (piece == null || !VillagerAgent.InUse) return;
            foreach (Link known in Links) if (known.Source == piece) return;

            string prefab = Utils.GetPrefabName(piece.gameObject);
            global::Ladder ladder = piece.GetComponentInChildren<global::Ladder>();
            Vector3 low, high;
            string why;
            LinkKind kind;
            if (ladder != null)
            {
                kind = LinkKind.Ladder;
                if (!LinkGeometry.Ladder(ladder, out low, out high, out why)) { Refused(prefab, why); return; }
            }
            else if (prefab.ToLowerInvariant().Contains("stair"))
            {
                kind = LinkKind.Stair;
                if (!LinkGeometry.Stair(piece, out low, out high, out why)) { Refused(prefab, why); return; }
            }
            else
            {
                return;
            }

            Link link = new Link { Kind = kind, LowAt = low, HighAt = high, LadderRef = ladder, Prefab = prefab, Source = piece };
            Links.Add(link);
            Join(link);
        }

        /// <summary>
        /// The link the leg from <paramref name="from"/> to <paramref name="to"/> crosses, with
        /// whether it goes up; null when the leg is no link.
        /// </summary>
        internal static Link Match(Vector3 from, Vector3 to, out bool up)
        {
            up = false;
            foreach (Link link in Links)
            {
                if (!link.Live) continue;
                if (Near(from, link.LowAt) && Near(to, link.HighAt))
                {
                    up = true;
                    return link;
                }
                if (Near(from, link.HighAt) && Near(to, link.LowAt)) return link;
            }
            return null;
        }

        /// <summary>Whether a route corner is at either end of a live link.</summary>
        internal static bool IsEnd(Vector3 corner)
        {
            foreach (Link link in Links)
            {
                if (link.Live && (Near(corner, link.LowAt) || Near(corner, link.HighAt))) return true;
            }
            return false;
        }

        /// <summary>Takes the link out of the mesh for a while, saying why; it is joined again once the while is over.</summary>
        internal static void Suspend(Link link, string why)
        {
            if (link == null || !link.Live) return;
            Unjoin(link);
            link.SuspendedUntil = Time.time + SuspendSeconds;
            link.ClimbFails = 0;
            Log.Info($"[nav] link {link.Prefab} at ({link.LowAt.x:0.0}, {link.LowAt.y:0.0}, {link.LowAt.z:0.0}) "
                + $"suspended for {SuspendSeconds:0} s: {why}");
        }

        /// <summary>Drops the links of pieces that are gone, and joins again those whose suspension is over.</summary>
        internal static void Sweep()
        {
            float now = Time.time;
            for (int i = Links.Count - 1; i >= 0; i--)
            {
                Link link = Links[i];
                if (link.Source == null)
                {
                    Unjoin(link);
                    Links.RemoveAt(i);
                    continue;
                }
                if (!link.Live && link.SuspendedUntil >= 0f && now >= link.SuspendedUntil)
                {
                    link.SuspendedUntil = -1f;
                    Join(link);
                }
            }
        }

        /// <summary>For the navigation line: "3 live (2 stair, 1 ladder), 1 suspended".</summary>
        internal static string Summary()
        {
            int stairs = 0, ladders = 0, suspended = 0;
            foreach (Link link in Links)
            {
                if (!link.Live)
                {
                    if (link.SuspendedUntil >= 0f) suspended++;
                    continue;
                }
                if (link.Kind == LinkKind.Ladder) ladders++;
                else stairs++;
            }
            return $"{stairs + ladders} live ({stairs} stair, {ladders} ladder), {suspended} suspended";
        }

        private static void Join(Link link)
        {
            if (link.Live || !VillagerAgent.InUse) return;
            NavMeshLinkData data = new NavMeshLinkData
            {
                startPosition = link.LowAt,
                endPosition = link.HighAt,
                width = Width,
                bidirectional = true,
                agentTypeID = VillagerAgent.UnityId,
                area = 0,
            };
            link.Instance = NavMesh.AddLink(data);
            link.Live = link.Instance.valid;
        }

        private static void Unjoin(Link link)
        {
            if (!link.Live) return;
            NavMesh.RemoveLink(link.Instance);
            link.Live = false;
        }

        private static bool Near(Vector3 point, Vector3 end)
            => Utils.DistanceXZ(point, end) <= EndMeters && Mathf.Abs(point.y - end.y) <= EndHeight;

        private static void Refused(string prefab, string why)
        {
            Chatter.Say("[nav-link] " + prefab + " " + why, "[nav] no link for " + prefab + ": " + why);
        }
    }
}

using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers.Navigation
{
    /// <summary>
    /// Keeps the villagers' own navmesh in step with what is built: every piece that wakes is
    /// looked at - a door is indexed, a stair or ladder is linked, and a piece built where a
    /// villager stands has the ground around it built again. Runs while the villagers walk their
    /// own agent.
    /// </summary>
    internal sealed class NavMeshDriver : MonoBehaviour
    {
        /// <summary>The most woken pieces looked at in one frame; the rest wait for the next.</summary>
        private const int PiecesPerFrame = 32;

        private static NavMeshDriver _running;

        /// <summary>Pieces woken since the last frame. They are looked at a frame later, once physics knows where they stand.</summary>
        private static readonly Queue<Piece> Woken = new Queue<Piece>();

        static NavMeshDriver() => WorldScoped.OnReset(Woken.Clear);

        internal static void Register(GameObject host) => host.AddComponent<NavMeshDriver>();

        /// <summary>True while the driver runs and the villagers walk their own navmesh.</summary>
        internal static bool Active => _running != null && VillagerAgent.InUse;

        internal static void Woke(Piece piece)
        {
            if (piece != null) Woken.Enqueue(piece);
        }

        private void Awake() => _running = this;

        private void OnDestroy()
        {
            if (_running == this) _running = null;
        }

        private void Update()
        {
            float now = Time.time;
            if (Active)
            {
                for (int n = 0; n < PiecesPerFrame && Woken.Count > 0; n++) Look(Woken.Dequeue());
                NavLinks.Sweep();
                NavRefresh.Step(now);
            }
            else
            {
                Woken.Clear();
            }
            NavDiag.Tick(now);
        }

        private static void Look(Piece piece)
        {
            // A piece gone again before it was looked at changes nothing.
            if (piece == null) return;
            Door door = piece.GetComponentInChildren<Door>();
            if (door != null) DoorIndex.Add(door);
            NavLinks.Add(piece);
            // Only a piece built where a villager is near changes a walk under way.
            Vector3 at = piece.transform.position;
            foreach (Villager villager in Villager.Instances)
            {
                if (villager == null) continue;
                if (Utils.DistanceXZ(villager.transform.position, at) > RefreshRules.PieceReachMeters + RefreshRules.MarginMeters) continue;
                NavRefresh.Touch(at, RefreshRules.PieceReachMeters, RefreshRules.QuietSeconds, "piece");
                return;
            }
        }
    }
}

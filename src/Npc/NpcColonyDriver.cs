/*
 * Runs only on a server, once every two seconds of Time.time, over every loaded Colony. NPC
 * colonies that have a player inside their EffectiveRadius and a valid network view get ownership
 * taken, a discovery stamp on first contact, ArrivalCatchup.Apply, and then a new visit stamp.
 * Apply is called before SetLastVisit, so it runs while the stored visit is still the previous
 * one.
 */
using Jalnolor.Colonies;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Npc
{
    /// <summary>
    /// Server-only. Every couple of seconds, while a player is close enough to an NPC colony to
    /// find it, marks it discovered on first contact and stamps its last visit so the next
    /// ArrivalCatchup knows how long it ran alone.
    /// </summary>
    internal sealed class NpcColonyDriver : MonoBehaviour
    {
        private const float IntervalSeconds = 2f;
        /// <summary>
        /// Time.time of the next pass; starting at zero lets the first server frame run one at
        /// once.
        /// </summary>
        private float _next;

        internal static void Register(GameObject host) => host.AddComponent<NpcColonyDriver>();

        private void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            {
                return;
            }

            if (Time.time < _next)
            {
                return;
            }

            _next = Time.time + IntervalSeconds;

            // Network clock in whole seconds, shared by every write in this pass; Time.time only
            // paces the loop.
            long now = (long)ZNet.instance.GetTimeSeconds();

            foreach (Colony one in Colony.Instances)
            {
                if (one == null)
                {
                    continue;
                }

                ColonyState state = one.State;

                if (!state.IsNpc)
                {
                    continue;
                }

                if (!PlayerWithin(one.transform.position, one.EffectiveRadius))
                {
                    continue;
                }

                if (!one.TryGetComponent(out ZNetView view) || !view.IsValid())
                {
                    continue;
                }

                // Taken before any State setter below is called.
                Ownership.Edit(view);

                if (state.DiscoveredAt == 0L)
                {
                    state.SetDiscovered(now);
                    Log.Info("[npc] '" + state.Name + "' discovered by a player");
                }

                ArrivalCatchup.Apply(one, now);
                state.SetLastVisit(now);
            }
        }

        /// <summary>
        /// Squared full 3D distance, edge inclusive: radius 30 gives a limit of 900, and an offset
        /// of (20, 0, 20) scores 800, so that player counts.
        /// </summary>
        private static bool PlayerWithin(Vector3 centre, float radius)
        {
            float limit = radius * radius;

            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null)
                {
                    continue;
                }

                Vector3 off = player.transform.position - centre;

                if (off.sqrMagnitude <= limit)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

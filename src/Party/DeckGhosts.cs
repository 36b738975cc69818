using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Party
{
    /// <summary>
    /// Two bodies are never on the same spot, so the deck throws them off each
    /// other: every collider a boarded villager wears passes through every
    /// collider the ship herself carries.
    /// </summary>
    /// <remarks>
    /// Collider pairs, not bodies (<c>IgnoreCollision(a,b)</c>), restored once
    /// the villager leaves the ship or boards another.
    /// </remarks>
    internal sealed class DeckGhosts : MonoBehaviour
    {
        /// <summary>How often boarding is checked, in seconds.</summary>
        const float Every = 0.5f;
        float _next;

        static readonly Dictionary<Villager, Ghost> Ignoring = new Dictionary<Villager, Ghost>();
        static readonly List<Villager> Gone = new List<Villager>();

        sealed class Ghost
        {
            internal Collider[] Own;
            internal Collider[] Ship;
            internal ZDOID ShipId;
        }

        internal static void Register(GameObject host)
        {
            host.AddComponent<DeckGhosts>();
            // Adds a reset hook on every Register call; registering twice clears the table twice.
            WorldScoped.OnReset(Ignoring.Clear);
        }

        void Update()
        {
            if (Time.time < _next) return;
            // Boarding is checked twice a second rather than every frame.
            _next = Time.time + Every;

            foreach (Villager villager in Villager.Instances)
            {
                if (villager == null || !villager.TryGetComponent(out ZNetView view) || !view.IsValid())
                {
                    continue;
                }

                ZDOID boarded = new VillagerState(view.GetZDO()).AboardShip;
                // With no boarded ship recorded, the transform the villager is synced to stands in
                // as the ship.
                if (boarded.IsNone()) boarded = view.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform);

                GameObject hull = boarded.IsNone() ? null : Records.Instance(boarded);
                Ship ship = hull != null ? hull.GetComponent<Ship>() : null;

                Ghost had;
                Ignoring.TryGetValue(villager, out had);

                if (ship == null)
                {
                    if (had != null) Release(villager, had);
                    continue;
                }
                // Same ship and its colliders still alive: nothing to redo. A destroyed first
                // collider counts as a rebuilt ship and is ignored again.
                if (had != null && had.ShipId == boarded && had.Ship.Length > 0 && had.Ship[0] != null) continue;

                // The old pairs are restored before new ones are set, so no ship stays ghosted for
                // this villager.
                if (had != null) Release(villager, had);

                Ghost next = new Ghost()
                {
                    Own = villager.GetComponentsInChildren<Collider>(true),
                    Ship = ship.GetComponentsInChildren<Collider>(true),
                    ShipId = boarded,
                };
                Ignore(next, true);
                Ignoring[villager] = next;
            }

            Gone.Clear();
            foreach (Villager key in Ignoring.Keys)
            {
                // Destroyed villagers read as null; their ghost is dropped without restoring,
                // since their colliders are gone.
                if (key == null) Gone.Add(key);
            }
            foreach (Villager key in Gone) Ignoring.Remove(key);
        }

        /// <summary>Restores collision first, while the ship is still the one the ignore was keyed off.</summary>
        static void Release(Villager villager, Ghost ghost)
        {
            // Before the entry is removed, while the ghost still holds both collider sets.
            Ignore(ghost, false);
            Ignoring.Remove(villager);
        }

        static void Ignore(Ghost ghost, bool ignore)
        {
            foreach (Collider own in ghost.Own)
            {
                if (own == null) continue;
                foreach (Collider part in ghost.Ship)
                {
                    if (part != null) Physics.IgnoreCollision(own, part, ignore);
                }
            }
        }
    }
}

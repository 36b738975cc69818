/*
 * Sits in front of NavMeshBuilder.UpdateNavMeshDataAsync for the villagers' agent. It edits the
 * source list in place and then builds with it. Filter gathers indexed doors within 16 m of the
 * tile and keeps the shut, passable, unrefused ones. It then removes every source whose component
 * matches one of their collider ids. Counts go to NavDiag. The file logs once when removal works
 * and warns once when repeated builds match nothing. Both flags clear on world reset.
 */
using System;
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Patches;
using UnityEngine;
using UnityEngine.AI;

namespace Jalnolor.Villagers.Navigation;

/// <summary>Doorless mode: when a tile of the villagers' navmesh is built, the sources of shut doors a villager may open are left out of it.</summary>
internal static class DoorlessTiles
{
        internal static bool Hooked;

        internal static AsyncOperation UpdateAsync(NavMeshData data, NavMeshBuildSettings settings,
                                                   List<NavMeshBuildSource> sources, Bounds localBounds)
        {
                // A failure while filtering is reported, and the tile is still built with the list
                // as it stands.
                try { Filter(data, settings, sources); }
                catch (Exception error) { Guarded.Complain("DoorlessTiles", error); }
                return NavMeshBuilder.UpdateNavMeshDataAsync(data, settings, sources, localBounds);
        }

        /// <summary>
        /// These are shared buffers, reused on every build instead of allocating new ones.
        /// </summary>
        private static readonly List<DoorIndex.Entry> Near = new();
        private static readonly HashSet<int> Omit = new();

        private static void Filter(NavMeshData data, NavMeshBuildSettings settings, List<NavMeshBuildSource> sources)
        {
                // Only tiles built for our agent.
                if (data == null || sources == null || !VillagerAgent.InUse || !VillagerAgent.IsOurs(settings.agentTypeID)) return;
                if (!ModConfig.VillagerNavThroughDoors.Value || !ModConfig.VillagersOpenDoors.Value) return;

                DoorIndex.Near(data.position, 16f, Near);
                if (Near.Count == 0) return;

                Omit.Clear();
                int carried = 0;
                float now = Time.time;
                foreach (DoorIndex.Entry entry in Near)
                {
                        // A state of 0 is read as shut, the same test Doorway uses.
                        bool shut = entry.View.GetZDO().GetInt(ZDOVars.s_state, 0) == 0;
                        bool keyed = entry.Door.m_keyItem != null;
                        bool interior = Floors.Indoors(entry.Door.transform.position.y);
                        // The enabled flag is true here because the config was checked above. A
                        // door whose RefusedUntil lies ahead stays solid in the mesh.
                        if (!DoorRules.OmitFromMesh(true, shut, keyed, interior, now < entry.RefusedUntil)) continue;

                        carried++;
                        foreach (int id in entry.ColliderIds) Omit.Add(id);
                }
                if (carried == 0) return;

                int left = 0;
                // Walking backwards keeps RemoveAt from skipping the element that shifts into the
                // freed index.
                for (int i = sources.Count - 1; i >= 0; i--)
                {
                        Component made = sources[i].component;
                        if (made == null || !Omit.Contains(made.GetInstanceID())) continue;

                        sources.RemoveAt(i);
                        left++;
                }

                NavDiag.DoorBuilds++;
                NavDiag.DoorSources += left;

                // A successful removal resets the miss count. The warning therefore needs three
                // builds with shut doors nearby but no matching source, with no successful build
                // between them. Builds with no shut doors return early and leave the count alone.
                if (left > 0)
                {
                        _missed = 0;
                        if (!_saidWorking)
                        {
                                _saidWorking = true;
                                Log.Info($"[nav] doorless: working - a tile at ({data.position.x:0}, {data.position.z:0}) left out " +
                                         $"{left} part(s) of {carried} shut door(s)");
                        }
                }
                else if (++_missed >= 3 && !_saidMissing)
                {
                        _saidMissing = true;
                        Log.Warning($"[nav] doorless: {carried} shut door(s) near a tile at ({data.position.x:0}, {data.position.z:0}), " +
                                    $"none of their {Omit.Count / 2} part(s) among its {sources.Count} sources - " +
                                    "doors stay walls in the villagers' navmesh");
                }
        }

        private static int _missed;
        private static bool _saidWorking;
        private static bool _saidMissing;

        /// <summary>
        /// A new world clears the count and both flags, so each message can appear once again.
        /// </summary>
        static DoorlessTiles()
        {
                WorldScoped.OnReset(() =>
                {
                        _missed = 0;
                        _saidWorking = _saidMissing = false;
                });
        }
}

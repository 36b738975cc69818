using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Core;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// Removes the old NPC villages - the "Jalnolor_NpcHearth" hearths with their villagers
    /// and buildings, persisted in the world file - once on the server after a world has loaded.
    /// </summary>
    internal sealed class LegacyVillageCleanup : MonoBehaviour
    {
        internal const string HearthPrefab = "Jalnolor_NpcHearth";
        internal static readonly int HearthHash = StringExtensionMethods.GetStableHashCode(HearthPrefab);
        private static readonly int NpcKey = StringExtensionMethods.GetStableHashCode("jalnolor.colony.npc.v1");

        private float _up = -1f;
        private bool _done;
        private const float SettleSeconds = 10f;

        internal static void Register(GameObject host) => host.AddComponent<LegacyVillageCleanup>();

        private void Update()
        {
            bool isServer = (Object)ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null;
            // Leaving the server clears done, so each world load runs the cleanup once more.
            if (!isServer) { _up = -1f; _done = false; return; }
            if (_done) return;
            if (_up < 0f) _up = Time.time;
            if (Time.time - _up < SettleSeconds) return;
            // Done is set before Run, so a run that throws is not tried again every frame.
            _done = true;
            Run();
        }

        internal static int Run()
        {
            if ((Object)ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return 0;
            int villages = 0, people = 0, things = 0;
            var hearths = new List<ZDO>();
            int after = 0;
            // The iterative call returns false until the walk is finished, so the loop drains the
            // whole world in one frame.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(HearthPrefab, hearths, ref after)) {}
            foreach (ZDO hearth in hearths)
            {
                //  Only hearths marked as NPC villages are the old format.
                if (hearth == null || !hearth.IsValid() || hearth.GetInt(NpcKey, 0) == 0) continue;

                ColonyState state = new ColonyState(hearth);
                int unresolved = 0;
                foreach (ZDOID id in state.GetMembers(ColonyMemberKind.Villager))
                {
                    if (Remove(id)) people++; else unresolved++;
                }
                foreach (StructureRecord place in state.GetStructures())
                {
                    // Structures that cannot be removed are not counted and do not hold back the
                    // hearth.
                    if (Remove(place.Id)) things++;
                }
                //  A village with people that could not be removed yet keeps its hearth: the next
                //  load sees it again.
                if (unresolved > 0) { Log.Warning($"[legacy] an old village kept its hearth: {unresolved} of its people could not be " + "resolved yet. It is cleared on the next world load."); continue; }
                // The hearth goes last, so a failure above leaves a record that is found again on
                // the next load.
                if (Remove(hearth.m_uid)) villages++;
            }
            if (villages > 0) Log.Info($"[legacy] removed {villages} old NPC village(s), {people} villager(s) and {things} thing(s) they had built");
            return villages;
        }
        private static bool Remove(ZDOID id) => Ownership.Remove(id);
    }
}

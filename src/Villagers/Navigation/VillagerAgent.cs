/*
 * Registers one villager agent type, copied from the Humanoid settings, on a single Pathfinding
 * instance and reports whether villagers use it. Register first forgets the previous instance,
 * then adds the agent at its reserved slot when AgentRules.SlotFree allows, copies the Humanoid
 * build and movement settings, and stores the instance and the Unity id. Registered holds only
 * while that stored instance is still Pathfinding.instance, so IsOurs and InUse turn false when a
 * new instance appears until Register runs for it.
 */
using Jalnolor.Core;

namespace Jalnolor.Villagers.Navigation
{
    /// <summary>O tipo de agente dos moradores, registrado como cópia do Humanoid.</summary>
    internal static class VillagerAgent
    {
        /// <summary>Reservado ao mod, fora dos tipos de fábrica.</summary>
        internal const Pathfinding.AgentType Type = (Pathfinding.AgentType)77;

        private static Pathfinding _for;
        private static int _unityId;

        internal static bool Registered => _for != null && Pathfinding.instance == _for;

        internal static int UnityId => _unityId;

        internal static bool InUse => AgentRules.Use(ModConfig.VillagerNavmesh != null && ModConfig.VillagerNavmesh.Value, Registered);

        internal static bool IsOurs(int agentTypeID) => Registered && agentTypeID == _unityId;

        /// <summary>O registro de uma instância de Pathfinding de cada vez: a nova, ou o fim dela.</summary>
        internal static void Register(Pathfinding pf)
        {
            // Clearing first leaves Registered false on a null, refused or failed registration.
            _for = null;
            if (pf == null) return;
            // Construído a partir do Humanoid, mantendo o id do Unity que o AddAgent deu.
            try
            {
                var settings = pf.m_agentSettings;
                // A list shorter than index 77 counts as a free slot, not a taken one.
                bool taken = settings.Count > (int)Type && settings[(int)Type] != null;
                if (!AgentRules.SlotFree(settings.Count, taken))
                {
                    Log.Info("[nav] agent slot " + (int)Type + " taken - villagers keep the game's Humanoid");
                    return;
                }
                var humanoid = pf.GetSettings(Pathfinding.AgentType.Humanoid);
                var mine = pf.AddAgent(Type, humanoid);
                // Copying the Humanoid build replaces agentTypeID, so the id AddAgent gave is
                // saved here and written back two lines later.
                int unityId = mine.m_build.agentTypeID;
                mine.m_build = humanoid.m_build;
                mine.m_build.agentTypeID = unityId;
                mine.m_canWalk = humanoid.m_canWalk;
                mine.m_avoidWater = humanoid.m_avoidWater;
                mine.m_canSwim = humanoid.m_canSwim;
                mine.m_swimDepth = humanoid.m_swimDepth;
                mine.m_areaMask = humanoid.m_areaMask;
                // The instance is stored only after every copy succeeded.
                _for = pf;
                _unityId = unityId;
                Log.Info("[nav] agent: villagers' own registered as " + (int)Type + " (Unity id " + unityId
                    + "), copied from Humanoid: "
                    + "height " + mine.m_build.agentHeight.ToString("0.00")
                    + ", radius " + mine.m_build.agentRadius.ToString("0.00")
                    + ", climb " + mine.m_build.agentClimb.ToString("0.00")
                    + ", slope " + mine.m_build.agentSlope.ToString("0")
                    + ", swims " + mine.m_canSwim);
            }
            catch (System.Exception e)
            {
                _for = null;
                Log.Warning("[nav] agent not registered - villagers keep the game's Humanoid: " + e.Message);
            }
        }
    }
}

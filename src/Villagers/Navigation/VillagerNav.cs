namespace Jalnolor.Villagers.Navigation
{
    /// <summary>A navegação do morador.</summary>
    internal static class VillagerNav
    {
        /// <summary>
        /// Settler height in meters.
        /// </summary>
        internal const float Height = 1.8f;

        /// <summary>O agente do caminho: o próprio ou o Humanoid.</summary>
        internal static Pathfinding.AgentType Agent =>
            VillagerAgent.InUse ? VillagerAgent.Type : Pathfinding.AgentType.Humanoid;
    }
}

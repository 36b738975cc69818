using System;

namespace Jalnolor.Villagers.Navigation
{
    /// <summary>As regras do passo: queda, água e lava à frente. Pura: as perguntas
    /// ao mundo ficam com quem chama.</summary>
    internal static class StepRules
    {
        // Descer até esta altura é descer escada, não é desfiladeiro.
        internal const float FlatDropMeters = 2f;

        // Quanto as perguntas olham além do alvo.
        internal const float ProbeBeyondGoal = 0.4f;

        // Por quanto tempo, deslocamento e giro uma resposta guardada ainda vale.
        internal const float CacheSeconds = 0.12f;
        /// <summary>
        /// A cached probe answer is reused only while under 0.12 s old, moved at most 0.3 m and
        /// turned at most 10 degrees; any one of these expiring forces a fresh probe.
        /// </summary>
        internal const float CacheMoveMeters = 0.3f;
        internal const float CacheTurnDegrees = 10f;

        // Alvo mais de um metro abaixo: a folga da queda sobe para cinco metros.
        internal const float GoalBelowMeters = 1f;
        /// <summary>
        /// A goal more than 1 m below allows a 5 m drop; otherwise anything over 2 m counts as a
        /// cliff.
        /// </summary>
        internal static float MaxDrop(bool goalBelow) => goalBelow ? 5f : FlatDropMeters;
        internal static bool GoalBelow(float goalRise) => goalRise < -GoalBelowMeters;

        /// <summary>Quantas das distâncias de <see cref="Probes"/> perguntar até o alvo: sempre
        /// a primeira, e as seguintes enquanto cabem na distância mais a folga.</summary>
        internal static int ProbeCount(float toGoal)
        {
            // The first probe is always asked, even when the goal is closer. With toGoal 0.5 the
            // limit is 0.9, so 0.45 and 0.9 count and 1.6 does not, giving 2.
            int count = 1;
            while (count < Probes.Length && Probes[count] <= toGoal + ProbeBeyondGoal) count++;
            return count;
        }

        // As distâncias das perguntas à frente.
        internal static readonly float[] Probes = { 0.45f, 0.9f, 1.6f };

        // As distâncias das perguntas de caminho alternativo.
        internal static readonly float[] AltProbes = {0.8f, 1.8f, 3f};

        // Os ângulos em que procurar caminho, dos rasos aos largos, alternando os lados.
        internal static readonly float[] Fan = { 25f, -25f, 50f, -50f, 80f, -80f, 115f, -115f };

        /// <summary>
        /// Order sets priority: unsupported lava wins over a drop, and a drop over water. Water
        /// counts only deeper than swimDepth minus 0.4, never below zero, so a swimDepth of 0.3
        /// flags any depth above zero.
        /// </summary>
        internal static Hazard Judge(bool floorFound, float drop, float maxDrop, bool lava,
            bool supported, float waterDepth, float swimDepth, bool waterAllowed) =>
            lava && !supported ? Hazard.Lava
                : !floorFound || drop > maxDrop ? Hazard.Drop
                : !waterAllowed && waterDepth > Math.Max(0f, swimDepth - ProbeBeyondGoal) ? Hazard.Water
                : Hazard.None;
    }
}

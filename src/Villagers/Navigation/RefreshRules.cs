using UnityEngine;

namespace Jalnolor.Villagers.Navigation
{
    /// <summary>Quando recomputar o tijolo: depois de <see cref="QuietSeconds"/> sem mexida,
    /// ou no máximo <see cref="MaxWaitSeconds"/> depois da primeira.</summary>
    internal static class RefreshRules
    {
        // Quanto o tijolo tem de ficar sem mexida antes de ser dado por acabado.
        internal const float QuietSeconds = 1f;

        // O mesmo para mexidas de porta.
        internal const float DoorQuietSeconds = 1.5f;

        // Teto de espera desde a primeira mexida.
        internal const float MaxWaitSeconds = 3f;

        // Peça só vale quando perto do morador.
        internal const float PieceReachMeters = 4f;

        /// <summary>
        /// Used alongside the 4 m piece reach.
        /// </summary>
        internal const float MarginMeters = 1f;

        // Por quanto tempo a mexida recente do morador ainda vale.
        internal const float RecentPokeSeconds = 10f;

        // Teto de recomputações forçadas por janela.
        internal const int ForcedPerWindow = 6;
        /// <summary>
        /// At most 6 forced recomputes within any 2 s window.
        /// </summary>
        internal const float WindowSeconds = 2f;

        // Até quando uma entrega empacada segura janela.
        internal const float AwaitSeconds = 15f;

        /// <summary>Vencida a quietude ou o teto de espera.</summary>
        internal static bool Due(float now, float firstAt, float lastAt, float quiet) =>
            now - lastAt >= quiet || now - firstAt >= MaxWaitSeconds;

        /// <summary>Uma mexida só vale janela quando recente.</summary>
        internal static bool Worth(float sincePoked) => sincePoked <= RecentPokeSeconds;
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Party.Voyages
{
    /// <summary>One voyage, read off the boat that is making it.</summary>
    internal sealed class VoyageRecord
    {
        /// <summary>Which kind of voyage this is - see <see cref="VoyageKind"/>.</summary>
        internal VoyageKind Kind;

        /// <summary>The player a <see cref="VoyageKind.Party"/> voyage is for - <c>0</c>
        /// for a <see cref="VoyageKind.Kolony"/> one.</summary>
        internal long Leader;

        /// <summary>The voyage's current step - see <see cref="VoyagePhase"/>.</summary>
        internal VoyagePhase Phase;

        /// <summary>Which leg this is - see <see cref="VoyageLeg"/>.</summary>
        internal VoyageLeg Leg;

        /// <summary>Where the boat is sailing.</summary>
        internal Vector3 Target;

        /// <summary>Where the voyage's home is.</summary>
        internal Vector3 Home;

        /// <summary>The colony the voyage is for.</summary>
        internal ZDOID Kolony;

        /// <summary>The villager standing the boat on her course.</summary>
        internal ZDOID Helmsman;

        /// <summary>When the current phase began.</summary>
        internal double Since;

        /// <summary>The mooring the voyage is bound for; empty for none.</summary>
        internal string Mooring = string.Empty;

        /// <summary>The crew.</summary>
        internal readonly List<ZDOID> Crew = new List<ZDOID>();

        /// <summary>Why a boat is not sailing.</summary>
        internal string Problem = string.Empty;
    }
}

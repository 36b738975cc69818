using Jalnolor.Core;

namespace Jalnolor.Party
{
    /// <summary>
    /// What a party is walking toward or holding: somewhere, facing somewhere, and a range to be found in.
    /// </summary>
    internal readonly struct PartyAnchor
    {
        internal PartyAnchor(UnityEngine.Vector3 position, UnityEngine.Vector3 heading, string name, Player body, PartyKind kind,
            float radius, bool overWater = false, bool travelling = false, UnityEngine.Vector3? travel = null)
        {
            Position = position;
            Heading = heading;
            // When no travel direction is given, the facing is used.
            Travel = travel ?? heading;
            Name = name ?? string.Empty;
            Body = body;
            Kind = kind;
            Circle = new Circle(position, radius);
            OverWater = overWater;
            Travelling = travelling;
        }

        /// <summary>Where the party's centre stands now.</summary>
        internal UnityEngine.Vector3 Position { get; }

        /// <summary>Which way the leader is facing.</summary>
        internal UnityEngine.Vector3 Heading { get; }

        /// <summary>The direction of travel; the heading when none was given.</summary>
        internal UnityEngine.Vector3 Travel { get; }

        /// <summary>The anchor's name, for display.</summary>
        internal string Name { get; }

        /// <summary>The body to walk beside, or <see langword="null"/> for a player who has none in reach.</summary>
        internal Player Body { get; }

        internal PartyKind Kind { get; }

        /// <summary>The circle the party is kept in - what work and the leash are measured against.</summary>
        internal Circle Circle { get; }

        /// <summary>Whether the anchor is over water.</summary>
        internal bool OverWater { get; }

        /// <summary>Whether the party is travelling.</summary>
        internal bool Travelling { get; }

        internal PartyKindFacts Facts => PartyKindTable.Of(Kind);

        /// <summary>
        /// The distance a party member's work reaches: for a kind that gathers in its zone, the expedition work reach
        /// for the circle's radius; otherwise the circle's radius.
        /// </summary>
        internal float WorkRadius => Facts.GathersInZone ? ExpeditionRules.WorkReach(Circle.Radius, Travelling) : Circle.Radius;
    }
}

namespace Jalnolor.Party
{
    /// <summary>What counts as a foe a fighting villager will go after.</summary>
    internal static class Foes
    {
        /// <summary>Whether the candidate is a live creature other than the villager's own body.</summary>
        internal static bool Living(Character body, Character candidate) =>
            candidate != null && candidate != body && !candidate.IsDead();

        /// <summary>Whether the candidate is a wild creature the body has an account against: not a player, not tame, engine-enemy.</summary>
        internal static bool Wild(Character body, Character candidate) =>
            !candidate.IsPlayer() && !candidate.IsTamed() && BaseAI.IsEnemy(body, candidate);

        /// <summary>Whether a faction may be hunted: not players, the Dverger, bosses or creatures a player spawned.</summary>
        internal static bool Hunted(Character.Faction faction)
        {
            // Only these four factions are spared; any other faction, including one added later,
            // counts as huntable.
            switch (faction)
            {
                case Character.Faction.Players:
                case Character.Faction.Dverger:
                case Character.Faction.Boss:
                case Character.Faction.PlayerSpawned:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>Whether the candidate is one a hunter is sent after: a living wild creature that may be hunted.</summary>
        internal static bool Game(Character body, Character candidate) =>
            Living(body, candidate) && Wild(body, candidate) && Huntable(candidate);

        /// <summary>Whether a creature is one a hunter may take: not a player, not a boss, with an AI and of a hunted faction.</summary>
        internal static bool Huntable(Character creature) =>
            creature != null && !creature.IsPlayer() && !creature.IsBoss() && creature.GetComponent<BaseAI>() != null && Hunted(creature.m_faction);

        /// <summary>Whether the candidate is a creature that runs from people.</summary>
        internal static bool Runs(Character candidate)
        {
            // A null candidate never runs, so callers need no separate null check.
            if (candidate == null) return false;
            return Runs(candidate.GetBaseAI());
        }

        /// <summary>
        /// Whether a creature runs from people until somebody attacks it: an <see cref="AnimalAI"/>, or a
        /// <see cref="MonsterAI"/> with <c>m_fleeIfNotAlerted</c> set.
        /// </summary>
        internal static bool Runs(BaseAI ai) =>
            ai is AnimalAI || (ai is MonsterAI monster && monster.m_fleeIfNotAlerted);
    }
}

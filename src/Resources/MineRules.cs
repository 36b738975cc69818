using UnityEngine;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Build;
using Jalnolor.Party;

namespace Jalnolor.Resources
{
    internal static class MineRules
    {
        /// <summary>Whether a world entity is something the mining job is allowed to break on its own.
        /// Something a person just picked is never the mine's to tear down, and neither is anything built.
        ///
        /// The test is what the entity *is*, not what it carries. A `natural` authored rock (mine_rock) is a deposit.
        /// Anything else needs pickaxe_bites and must not be woody: a tree is meant to be chopped. Whatever is left is a
        /// deposit when it yields ore and a boulder when it does not. A piece that is not `natural` counts only when it
        /// yields nothing but materials.</summary>
        internal static MineKind Kind(bool creature, bool item, bool mineRock, bool pickaxeBites, bool yieldsOre)
            => Kind(creature, item, mineRock, pickaxeBites, yieldsOre, false, false, true, false, false);

        /// <summary>
        /// The full test. The five-flag overload above calls this with the entity natural,
        /// unpicked, not woody and not built, so materialsOnly never matters there.
        /// </summary>
        internal static MineKind Kind(bool creature, bool item, bool mineRock, bool pickaxeBites, bool yieldsOre,
                                      bool picked, bool woody, bool natural, bool materialsOnly, bool built)
        {
            // Creatures, items and picked things are ruled out before any other flag is looked at.
            if (creature || item || picked) return MineKind.None;

            // A mine never breaks what somebody built.
            if (built) return MineKind.None;

            if (!natural)
            {
                // A piece that is not natural needs mine_rock or pickaxe_bites, must not be woody,
                // and must yield only materials. Even then, being mine_rock does not make it a
                // deposit; only ore does.
                if (!(mineRock || pickaxeBites) || woody || !materialsOnly) return MineKind.None;
                return yieldsOre ? MineKind.Deposit : MineKind.Boulder;
            }
            // A natural mine_rock is a deposit whether or not the pickaxe bites it and whether or
            // not it yields ore.
            if (mineRock) return MineKind.Deposit;
            if (!pickaxeBites || woody) return MineKind.None;
            return yieldsOre ? MineKind.Deposit : MineKind.Boulder;
        }
    }
}

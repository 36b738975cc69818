using Jalnolor.Jobs.Lines;

namespace Jalnolor.Jobs.Make
{
    /// <summary>The decidable middle of a make line: which engine, which step, and the verdict - plain logic.</summary>
    internal static class MakeRules
    {
        /// <summary>
        /// A dish no bench makes is cooked at a station; anything a recipe makes or raises is
        /// crafted, a dish from a cauldron too.
        /// </summary>
        internal static MakeEngine EngineFor(bool hasRecipe, bool isDish)
            => !hasRecipe && isDish ? MakeEngine.Cook : MakeEngine.Craft;

        /// <summary>A dish line waits while its job does not cook.</summary>
        internal static bool CookOff(MakeEngine engine, bool makeCooks) => engine == MakeEngine.Cook && !makeCooks;

        /// <summary>
        /// What the stock asks of a line next: another copy while it is under its limit and can
        /// be made, else a raise while some copy is below the line's quality, else nothing.
        /// </summary>
        internal static MakeStep Step(bool underLimit, bool upgradeOnly, bool belowTarget)
        {
            Steps(underLimit, upgradeOnly, belowTarget, out bool craft, out bool upgrade);
            return craft ? MakeStep.Craft : upgrade ? MakeStep.Upgrade : MakeStep.None;
        }

        /// <summary>Both asks at once, for the turns between crafting and upgrading.</summary>
        internal static void Steps(bool underLimit, bool upgradeOnly, bool belowTarget, out bool craft, out bool upgrade)
        {
            craft = underLimit && !upgradeOnly;
            upgrade = belowTarget;
        }

        /// <summary>
        /// In the order a bench meets them: a recipe at all, one somebody has learnt, something
        /// wanted of it, then the bench - built, known, high enough, free - and last the materials.
        /// Only the first that fails is named.
        /// </summary>
        internal static LineVerdict Verdict(MakeFacts facts, string station, string tooLow, string missing)
        {
            if (!facts.Recipe)
            {
                return new LineVerdict(LineState.Nowhere, LineWhy.NoRecipe, null);
            }
            if (!facts.Known)
            {
                return new LineVerdict(LineState.Blocked, LineWhy.NotKnown, null);
            }
            Steps(facts.UnderLimit, facts.UpgradeOnly, facts.BelowTarget, out bool craft, out bool upgrade);
            if (!craft && !upgrade)
            {
                // Short of its limit but only ever raised: the first copy has to come from
                // elsewhere.
                return facts.UpgradeOnly && facts.UnderLimit
                    ? new LineVerdict(LineState.Blocked, LineWhy.UpgradeOnly, null)
                    : new LineVerdict(LineState.Enough, LineWhy.None, null);
            }
            if (!facts.AnyStation)
            {
                return new LineVerdict(LineState.Blocked, LineWhy.NoStation, station);
            }
            if (facts.LevelUnknown)
            {
                return new LineVerdict(LineState.Waiting, LineWhy.LevelUnknown, station);
            }
            if (!facts.StationHighEnough)
            {
                return new LineVerdict(LineState.Blocked, LineWhy.StationTooLow, tooLow);
            }
            if (!facts.StationFree)
            {
                return new LineVerdict(LineState.Waiting, LineWhy.StationBusy, null);
            }
            if (!facts.Materials)
            {
                return new LineVerdict(LineState.Blocked, LineWhy.NoMaterials, missing);
            }
            return LineVerdict.Go;
        }
    }
}

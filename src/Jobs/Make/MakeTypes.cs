/*
 * Declares what making can do, which engine it runs on, the steps it takes and ten flags about one
 * recipe; a default MakeFacts has every flag false.
 */
namespace Jalnolor.Jobs.Make
{
    internal enum MakeActivity { Craft, Upgrade, Mend }

    internal enum MakeEngine { Craft, Cook }

    internal struct MakeFacts
    {
        internal bool Recipe;
        internal bool Known;
        internal bool UpgradeOnly;
        internal bool UnderLimit;
        internal bool BelowTarget;
        internal bool AnyStation;
        internal bool StationHighEnough;
        internal bool LevelUnknown;
        internal bool StationFree;
        internal bool Materials;
    }

    /// <summary>
    /// None is 0, the default step.
    /// </summary>
    internal enum MakeStep { None, Craft, Upgrade }
}

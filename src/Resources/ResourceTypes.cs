/*
 * Declares the results of a blow and the kinds of choppable, forageable and mineable things, plus
 * sow and pick results in two nested namespaces.
 */
namespace Jalnolor.Resources
{
    internal enum BlowResult { Struck, Claiming, Felled, TooHard, Unworkable }

    /// <summary>
    /// None is 0, so an unset ChopKind is None; ForageKind and MineKind below follow the same
    /// pattern.
    /// </summary>
    internal enum ChopKind { None, Tree, Log, Undergrowth }

    internal enum ForageKind { None, Regrows, Once }

    internal enum MineKind { None, Deposit, Boulder }
}

namespace Jalnolor.Resources.Farming
{
    internal enum SowResult { Unworkable, NoSeed, Refused, Sown }
}

namespace Jalnolor.Resources.Foraging
{
    internal enum PickResult { Unworkable, Claiming, Bare, NoEffect, Picked }
}

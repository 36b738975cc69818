/*
 * Declares the answers and kinds that navigation reports, with a nested grid namespace for grid
 * mode and search state.
 */
namespace Jalnolor.Villagers.Navigation
{
    internal enum Approaching { KeepWalking, Arrived, GaveUp }

    internal enum Escape { Step, OpenSky, Past, Home, Rejoin }

    internal enum Hazard { None, Drop, Lava, Water }

    internal enum LinkKind { Stair, Ladder }

    internal enum Locomotion { Walk, CoverGround, BackOnFoot, PutBackOnNavmesh, BeginRescue }
}

namespace Jalnolor.Villagers.Navigation.Grid
{
    /// <summary>
    /// Off is 0, so an unset GridMode is Off.
    /// </summary>
    internal enum GridMode { Off, Shadow }

    internal enum GridSearchState { Running, Found, NoWay, Capped }
}

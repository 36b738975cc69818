/*
 * Declares the tend job's fire modes, per-tick actions and states, and six flags about one
 * product.
 */
namespace Jalnolor.Jobs.Tend
{
    /// <summary>
    /// Off is 0, so an unset FireMode is Off.
    /// </summary>
    internal enum FireMode { Off, AfterDark, Always }

    /// <summary>
    /// A default instance has every flag false.
    /// </summary>
    internal struct ProductFacts
    {
        internal bool Made;
        internal bool MadeInCook;
        internal bool UnderLimit;
        internal bool Station;
        internal bool Raw;
        internal bool Fuel;
    }

    internal enum TendAction { Yield, ChooseWork, MoveToSupply, Collect, MoveToStation, Feed, TakeOutput, Wait, Complete }

    internal enum TendState { Choosing, Fetching, Collecting, Delivering, Feeding, Clearing, Watching }
}

namespace Jalnolor.Jobs.Farm
{
    /// <summary>
    /// The farm loop's choice of action.
    /// </summary>
    internal enum FarmAction
    {
        /// <summary>Yield the harvest.</summary>
        Yield,
        /// <summary>Choose the next action.</summary>
        ChooseWork,
        /// <summary>Walk to a spot.</summary>
        MoveToSpot,
        /// <summary>Cultivate the spot.</summary>
        Cultivate,
        /// <summary>Seed a cultivated plot.</summary>
        Sow,
        /// <summary>Finish the work.</summary>
        Complete,
    }
}

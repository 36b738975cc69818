namespace Jalnolor.Npc
{
    /// <summary>
    /// The role a piece plays in a settlement. Data-only.
    /// </summary>
    internal enum PieceRole
    {
        /// <summary>
        /// Explicit numbers keep roles stable; append new roles rather than renumbering.
        /// </summary>
        Hearth = 0,
        Fire = 1,
        Floor = 2,
        Wall = 3,
        Door = 4,
        Roof = 5,
        Bed = 6,
        Chest = 7,
        Cooking = 8,
        Crafting = 9,
        Field = 10,
    }
}

namespace Jalnolor.Npc
{
    /// <summary>
    /// What an NPC hamlet resident works at: foraging, hauling, chopping,
    /// tending, farming, repairing or cooking.
    /// </summary>
    internal enum HamletJob
    {
        /// <summary>
        /// Numbers are explicit; keep them unchanged so any stored or sent job values still map.
        /// </summary>
        Forage = 0,
        Haul = 1,
        Chop = 2,
        Tend = 3,
        Farm = 4,
        Repair = 5,
        Cook = 6,
    }
}

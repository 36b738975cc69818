/*
 * Holds facts about one herd and names the task it can be given; a default HerdFacts has every
 * count 0 and every flag false, and None is the default task.
 */
namespace Jalnolor.Jobs.Herd
{
    internal struct HerdFacts
    {
        internal bool Tamed;
        internal int Count;
        internal int Grown;
        internal int Keep;
        internal bool Hungry;
        internal bool Food;
        internal bool Eggs;
        internal bool Cull;
        internal int Cullable;
        internal bool HungryOutOfReach;
    }

    internal enum HerdTask { None, Feed, Eggs, Cull }
}

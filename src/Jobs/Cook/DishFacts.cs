/*
 * Holds four flags about one dish; a default instance has every flag false.
 */
namespace Jalnolor.Jobs.Cook
{
    internal struct DishFacts
    {
        internal bool Cooked;
        internal bool UnderLimit;
        internal bool Kitchen;
        internal bool Raw;
    }
}

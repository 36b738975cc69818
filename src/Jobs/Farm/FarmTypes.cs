/*
 * Holds seven flags about one crop; a default instance has every flag false.
 */
namespace Jalnolor.Jobs.Farm
{
    internal struct CropFacts
    {
        internal bool Plant;
        internal bool UnderLimit;
        internal bool FieldTakes;
        internal bool FieldGrows;
        internal bool Seed;
        internal bool Room;
        internal bool OnlyUnbroken;
    }
}

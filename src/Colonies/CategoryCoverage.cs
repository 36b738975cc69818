using System.Collections.Generic;

namespace Jalnolor.Colonies
{
    // Questions asked on demand about whether a colony's categories are covered by its stores.
    internal static class CategoryCoverage
    {
        // The test of "accepts only": the store or container is in only-mode and the category
        // is among what it names.
        internal static bool Names(bool onlyMode, IList<int> accepts, int category)
        {
            // A store not in only-mode names nothing, whatever its list holds.
            return onlyMode && accepts != null && accepts.Contains(category);
        }

        // Whether items are held where nothing names them.
        internal static bool Unstored(int itemsInIt, bool named)
        {
            // An empty store is never counted as unstored, named or not.
            return itemsInIt > 0 && !named;
        }
    }
}

namespace Jalnolor.Party
{
    /// <summary>One gather order, read down to what the planner needs: a key and name for the job id, and its goods. It is made from an expedition's own record, or from the copy a band carries (see <see cref="OrderPlan.FromCopy"/>).</summary>
    internal sealed class GatherOrder
    {
        /// <summary>
        /// Key must differ between orders: OrderPlan keeps one made job per Key and builds the job
        /// id from it.
        /// </summary>
        internal string Key;
        internal string Name;
        internal System.Collections.Generic.List<RouteGood> Goods;
        /// <summary>Which order line asks for an item; -1 for none.</summary>
        internal int LineOf(string item) => item == null ? -1 : Goods.FindIndex(g => g.Item == item);
        /// <summary>Whether everything in reach is gathered, or only what is listed.</summary>
        internal bool PickUpAll = true;
    }
}

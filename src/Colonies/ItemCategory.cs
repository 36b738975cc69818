namespace Jalnolor.Colonies
{
    /// <summary>
    /// A set of items a chest can be told to keep: an id and a name, nothing more.
    /// </summary>
    internal sealed class ItemCategory
    {
        internal ItemCategory(int id, string name)
        {
            Id = id;
            Name = name;
        }

        /// <summary>
        /// The id is fixed at construction, while the name can be changed afterwards.
        /// </summary>
        internal int Id { get; }
        internal string Name { get; set; }
    }
}

namespace Jalnolor.Villagers.Life
{
    internal sealed class Memory
    {
        internal MemoryKind Kind;
        /// <summary>WorldClock time when it happened.</summary>
        internal double At;
        internal string About = string.Empty;
    }
}

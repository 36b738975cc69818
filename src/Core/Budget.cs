/*
 * Four budget categories, numbered from zero in declaration order.
 */
namespace Jalnolor.Core
{
    internal enum Budget
    {
        Think,
        Plan,
        Sweep,
        Scan,
    }
}

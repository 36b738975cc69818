/*
 * Declares the choices for a wheel action; Vanilla is value 0 and so the default.
 */
namespace Jalnolor.Core
{
    internal enum WheelAction
    {
        Vanilla,
        StopThenTake,
        AskThenTake,
    }
}

/*
 * Declares the outcomes of a pick; Gone is 0 and the default.
 */
namespace Jalnolor.Jobs.Yield
{
    internal enum Picked { Gone, Bare, Asked, Claiming, IntoBag, BagFull }
}

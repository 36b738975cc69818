using System;
using Jalnolor.Core;

namespace Jalnolor.Patches
{
    /// <summary>
    /// Walls the mod off from the game's own callers: an exception thrown in a
    /// patch body is reported and contained instead of propagating into the
    /// patched method.
    /// </summary>
    internal static class Guarded
    {
        /// <summary>
        /// Runs a prefix body and returns what it returned, which is what
        /// decides whether the patched method runs.
        /// <para>
        /// <paramref name="onThrow"/> is what the method should return when
        /// the mod itself throws, so that a bug in here cannot silently make
        /// the game stop doing what it does.
        /// </para>
        /// </summary>
        internal static bool Decide<T1, T2>(string where, Func<T1, T2, bool> body, T1 first, T2 second, bool onThrow = true)
        {
            try { return body(first, second); }
            catch (Exception failure)
            {
                Complain(where, failure);
                // The default of true lets the original method run, as though the mod had not been
                // there.
                return onThrow;
            }
        }

        /// <summary>Zero-argument prefix form of <see cref="Decide{T1,T2}"/>.</summary>
        internal static bool Decide(string where, Func<bool> body, bool onThrow = true)
        {
            try { return body(); }
            catch (Exception failure)
            {
                Complain(where, failure);
                return onThrow;
            }
        }

        /// <summary>
        /// Runs a postfix body, containing anything it throws.
        /// </summary>
        internal static void Watch<T>(string where, Action<T> body, T first)
        {
            try { body(first); }
            catch (Exception failure) { Complain(where, failure); }
        }

        /// <summary>
        /// The Watch forms return nothing, so a throw in a postfix body never changes whether the
        /// game's method runs.
        /// </summary>
        internal static void Watch<T1, T2>(string where, Action<T1, T2> body, T1 first, T2 second)
        {
            try { body(first, second); }
            catch (Exception failure) { Complain(where, failure); }
        }

        internal static void Watch(string where, Action body)
        {
            try { body(); }
            catch (Exception failure) { Complain(where, failure); }
        }

        /// <summary>
        /// Every contained throw ends here. The key carries the site name, so each site reports
        /// under its own key.
        /// </summary>
        internal static void Complain(string where, Exception failure) =>
            Chatter.Warn("patch-threw:" + where,
                $"[patch] {where} threw and was contained - the game's own loop was left "
                + $"running. This is a bug in Jalnolor: {failure}");
    }
}

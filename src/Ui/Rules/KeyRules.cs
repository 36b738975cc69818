using System;
using System.Collections.Generic;

namespace Jalnolor.Ui.Rules
{
    /// <summary>
    /// Keys for reusable widget slots, and when a text field is written or committed.
    /// </summary>
    internal static class KeyRules
    {
        /// <summary>The key a slot draws under, given what its caller said about it.</summary>
        /// <remarks>
        /// Without an explicit key, labels, buttons and free-text fields each count from zero
        /// by kind. The scope stops a slot on one page from being mistaken for one elsewhere
        /// in the window.
        /// </remarks>
        internal static string Slot(string scope, string explicitKey, string kind, int ordinal)
        {
            // For example, scope "list" with no key, kind "button" and ordinal 3 gives
            // "list/button#3". An explicit key replaces the kind#ordinal part but keeps the scope.
            return scope + "/" + (string.IsNullOrEmpty(explicitKey) ? kind + "#" + ordinal : explicitKey);
        }

        /// <summary>
        /// Keeps two slots with the same caller key apart.
        /// </summary>
        internal static string Dedupe(string key, int seenBefore)
        {
            // The first use keeps the bare key, and the second becomes "key~2", so suffixes start
            // at 2.
            return seenBefore <= 0 ? key : key + "~" + (seenBefore + 1);
        }

        /// <summary>Which slots a render did not ask for, and may therefore be forgotten.</summary>
        internal static List<string> Sweep(ICollection<string> previous, ICollection<string> touched)
        {
            List<string> released = new List<string>();
            foreach (string key in previous)
                if (!touched.Contains(key)) released.Add(key);
            return released;
        }

        /// <summary>How many slots of a kind one live window may keep.</summary>
        internal static int PoolCap(string kind)
        {
            // Every kind currently gets the same cap of 32.
            return 32;
        }

        /// <summary>
        /// Whether a field must be refreshed with <paramref name="model"/>.
        /// </summary>
        /// <remarks>
        /// Never while the field is focused, so typing is not overwritten; otherwise whenever
        /// the shown text differs from the model.
        /// </remarks>
        internal static bool ShouldWriteField(bool focused, string shown, string model)
        {
            if (focused) return false;
            // Null and empty count as equal, so a null model never forces a write over an empty
            // field.
            return !string.Equals(shown ?? string.Empty, model ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Whether an end of typing must be treated as a commit: not when suppressed or
        /// canceled, and only when the typed text differs from the bound value.
        /// </summary>
        internal static bool ShouldCommit(bool suppressed, bool canceled, string bound, string typed)
        {
            if (suppressed || canceled) return false;
            // A commit happens only on an ordinal text change. Null and empty are treated as the
            // same value.
            return !string.Equals(bound ?? string.Empty, typed ?? string.Empty, StringComparison.Ordinal);
        }
    }
}

using System;
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Ui.Rules;
using UnityEngine;

namespace Jalnolor.Ui
{
    /// <summary>One thing the key may do at whatever object the player is looking at.
    ///
    /// <para>Closures rather than an interface, by the same argument as <see cref="FocusEntry"/>: every
    /// handler is mostly <i>does this thing</i>.</para></summary>
    internal sealed class LookAction
    {
        internal string Name;

        /// <summary>Whether this object offers it. Asked often, so it should be cheap.</summary>
        internal Func<GameObject, ZDO, bool> Claims;

        /// <summary>Open it.</summary>
        internal Action<GameObject, ZDO> Open;

        /// <summary>Why it cannot be opened, in the player's words, or null to offer it. A refusal is
        /// said to the player instead of opening.</summary>
        internal Func<GameObject, ZDO, string> Refuses = (_, __) => null;

        /// <summary>The verb for the key, or null for no hint.</summary>
        internal Func<GameObject, ZDO, string> Verb;
    }

    /// <summary>What may be done at an object the player is looking at.
    ///
    /// <para>Shared rather than per surface, because a mod must not have to know which surface the
    /// player happens to have open when they look at its object.</para></summary>
    internal static class LookActions
    {
        private static readonly List<LookAction> Handlers = new List<LookAction>();

        internal static void Add(LookAction action)
        {
            // A handler with the same name replaces the old one and moves to the end of the list.
            Handlers.RemoveAll(h => h.Name == action.Name);
            Handlers.Add(action);
        }

        /// <summary>Drop every handler.</summary>
        internal static void Clear() => Handlers.Clear();

        private static LookAction For(GameObject target, ZDO zdo)
        {
            if (target == null || zdo == null) return null;
            // The first handler registered that claims the object wins; later ones are never
            // asked.
            foreach (LookAction h in Handlers) if (h.Claims(target, zdo)) return h;
            return null;
        }

        /// <summary>True for <i>any</i> thing a handler claims rather than only for things that open,
        /// since a refusal is answered too.</summary>
        internal static bool Open(GameObject target, ZDO zdo)
        {
            LookAction h = For(target, zdo);
            if (h == null) return false;

            string why = h.Refuses(target, zdo);
            // A refusal still returns true, so the key press counts as handled.
            if (!string.IsNullOrEmpty(why)) { Report.Say(why); return true; }

            h.Open(target, zdo);
            return true;
        }

        /// <summary>What the key would do, for the reticle's own hint. Empty under a refusal or
        /// without a verb.</summary>
        internal static string Hint(GameObject target, ZDO zdo, string combo)
        {
            LookAction h = For(target, zdo);
            // A refused action shows no hint even though pressing the key would say why.
            if (h == null || !string.IsNullOrEmpty(h.Refuses(target, zdo))) return string.Empty;
            string verb = h.Verb?.Invoke(target, zdo);
            // The leading newline puts the hint on its own line beneath the reticle text.
            return string.IsNullOrEmpty(verb) ? string.Empty : "\n" + KeyGlyphs.Hint(combo, verb);
        }
    }
}

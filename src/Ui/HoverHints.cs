using System;
using System.Collections.Generic;
using System.Text;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Ui
{
    /// <summary>Lines on whatever object the player is looking at, collected from every registered
    /// provider, so a mod adds its own without asking.
    ///
    /// <para>Collected rather than assigned, and <b>ordered</b> by each provider's order.</para>
    ///
    /// <para>The <b>facet</b> picks which lines are shown where, because a hover text appears in more
    /// than one place with different room.</para></summary>
    internal static class HoverHints
    {
        // Computed per frame per holder, so a result is remembered for a moment.
        private const float CacheSeconds = 1f;
        /// <summary>
        /// Past this many entries the whole cache is dropped rather than pruned.
        /// </summary>
        private const int MostKept = 256;

        private sealed class Provider
        {
            internal int Order;
            internal string Name;

            // A string rather than a fixed set, so a mod can name its own. Only providers whose facet
            // matches the one asked for are shown.
            internal string Facet = string.Empty;
            internal Func<ZDO, GameObject, string> Lines;
        }

        private static readonly List<Provider> Providers = new List<Provider>();

        // Keyed by the holder's identity *and* the facet asked for, because one holder is rendered in
        // more than one facet over its lifetime, and without the facet in the key a hint computed for
        // one display would be handed straight back to the other.
        private static readonly Dictionary<(ZDOID Id, string Facet), KeyValuePair<float, string>> Cache
            = new Dictionary<(ZDOID, string), KeyValuePair<float, string>>();

        /// <summary>
        /// Hints from one world must not show in the next, so the cache empties on reset.
        /// </summary>
        static HoverHints() => WorldScoped.OnReset(Cache.Clear);

        internal static void Add(string name, int order, Func<ZDO, GameObject, string> lines,
            string facet = "")
        {
            // Registering under a name already used replaces that provider instead of adding a
            // second.
            Providers.RemoveAll(p => p.Name == name);
            Providers.Add(new Provider { Name = name, Order = order, Lines = lines, Facet = facet ?? string.Empty });
            // List.Sort is not stable, so providers with equal order may come out in any order.
            Providers.Sort((a, b) => a.Order.CompareTo(b.Order));
            // Cached text was built from the old provider set, so it is thrown away.
            Cache.Clear();
        }

        /// <summary>Called when a holder's ZDO is released, so a slot that is taken again by a different
        /// structure is read afresh rather than handed the last one's hint.</summary>
        internal static void Forget(ZDOID id)
        {
            // Removed rather than cleared, because releases come in a stream
            // while somebody is inspecting things and a clear forgets the hints worth keeping. Every
            // cached facet of the holder goes.
            var gone = new List<(ZDOID Id, string Facet)>();
            foreach ((ZDOID Id, string Facet) key in Cache.Keys)
                if (key.Id == id) gone.Add(key);
            foreach ((ZDOID Id, string Facet) key in gone) Cache.Remove(key);
        }

        /// <summary>Forget every cached hint.</summary>
        internal static void Clear() => Cache.Clear();

        /// <summary>The combined hint, built only where one will be shown, and remembered for a moment.
        /// <paramref name="facet"/> is the type of display it is to be shown in, so one holder can answer
        /// differently in the places that show it.</summary>
        internal static string For(ZDO zdo, GameObject instance, string facet = "")
        {
            if (zdo == null || Providers.Count == 0) return string.Empty;
            facet = facet ?? string.Empty;
            // Scaled game time, so cached hints last longer while the game runs slowly or is
            // paused.
            float now = Time.time;
            if (Cache.TryGetValue((zdo.m_uid, facet), out KeyValuePair<float, string> hit) && now < hit.Key) return hit.Value;

            var sb = new StringBuilder();
            foreach (Provider p in Providers)
            {
                if (p.Facet != facet) continue;
                // A null from a provider adds nothing; a throwing provider is skipped and the rest
                // still append.
                try { sb.Append(p.Lines(zdo, instance) ?? string.Empty); }
                catch (Exception ex)
                {
                    Chatter.Warn("[hover] " + p.Name, $"[hover] {p.Name} failed: {ex.Message}");
                }
            }
            string text = sb.ToString();
            // At 256 entries everything is cleared before the new one goes in.
            if (Cache.Count >= MostKept) Cache.Clear();
            Cache[(zdo.m_uid, facet)] = new KeyValuePair<float, string>(now + CacheSeconds, text);
            return text;
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Core
{
    // A small decode cache that gives a saved string's recent answer back rather than decoding it again.
    //
    // The record a caller gets back is shared between callers, so callers read it and never change it;
    // a caller that must edit a list takes its own copy through DecodeMemo.Copy.
    //
    // Keys are compared by reference: the same stored string handed in again is a hit, and an answer
    // is handed back for a few seconds at most.
    internal sealed class DecodeMemo<T>
    {
        /// <summary>
        /// Turns the stored text into the answer; runs only on a miss or once the kept answer is
        /// older than the keep time.
        /// </summary>
        private readonly System.Func<string, T> _decode;
        private readonly float _keepSeconds;
        private readonly int _most;

        private readonly Dictionary<string, Entry> _kept;
        private readonly List<string> _stale = new List<string>();

        internal DecodeMemo(System.Func<string, T> decode, float keepSeconds = 5f, int most = 512)
        {
            _decode = decode;
            _keepSeconds = keepSeconds;
            _most = most;

            // Reference keys make a lookup cheap and mean an equal string built anew misses; only
            // the very same stored instance hits.
            _kept = new Dictionary<string, Entry>(ByReference.Instance);
            // Emptied when the world is reset, so no answer outlives the world it came from.
            WorldScoped.OnReset(_kept.Clear);
        }

        // A null text is read as an empty one.
        internal T Get(string text)
        {
            text = text ?? string.Empty;

            // Real time since startup keeps running while game time is paused or scaled, so the
            // keep limit is in wall seconds.
            float now = Time.realtimeSinceStartup;
            // With the default of five seconds, an entry stored at 10.0 is a hit up to 14.99 and
            // decoded again at 15.0.
            if (_kept.TryGetValue(text, out Entry kept) && now - kept.At < _keepSeconds)
            {
                return kept.Value;
            }

            T value = _decode(text);

            // Stale entries are swept only once the table is half full; below that an old entry costs
            // nothing to keep.
            if (_kept.Count >= _most / 2)
            {
                Expire(now);
            }

            // Emptied outright once it reaches the limit.
            if (_kept.Count >= _most)
            {
                // With the default of 512, the sweep starts at 256 entries, and if nothing was
                // stale at 512 the whole table goes.
                _kept.Clear();
            }

            _kept[text] = new Entry { Value = value, At = now };
            return value;
        }

        private void Expire(float now)
        {
            // The stale list is reused so a sweep allocates nothing once it has grown.
            _stale.Clear();
            foreach (KeyValuePair<string, Entry> entry in _kept)
            {
                if (now - entry.Value.At >= _keepSeconds) 
                {
                    _stale.Add(entry.Key);
                }
            }

            // Keys are removed in a second pass because a dictionary cannot change while it is
            // being enumerated.
            foreach (string key in _stale)
            {
                _kept.Remove(key);
            }
        }

        // Compares keys by reference rather than by value.
        private sealed class ByReference : IEqualityComparer<string>
        {
            internal static readonly ByReference Instance = new ByReference();
            public bool Equals(string x, string y) => ReferenceEquals(x, y);
            /// <summary>
            /// Hashes by identity to match Equals; a value hash would put equal-text strings in the
            /// same bucket for nothing.
            /// </summary>
            public int GetHashCode(string obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }

        private struct Entry
        {
            internal T Value;
            internal float At;
        }
    }

    // What a caller that edits the copy it was handed needs.
    internal static class DecodeMemo
    {
        /// <summary>
        /// A null list comes back as a fresh empty one, so the caller can always add to the result.
        /// </summary>
        internal static List<T> Copy<T>(List<T> shared) =>
            shared == null ? new List<T>() : new List<T>(shared);
    }
}

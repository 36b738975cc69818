using System;
using System.Collections;
using System.Collections.Generic;

namespace Jalnolor.Core
{
    // Walks the game's iterative ZDO-by-prefab search a slice per frame. Completes once the
    // prefab is exhausted; a search nothing asks for anymore is abandoned where it stands.
    internal sealed class PrefabScan : IEnumerator
    {
        private readonly string _prefabName;
        private readonly List<ZDO> _found;
        private readonly Func<bool> _alive;
        private readonly string _what;
        private readonly Action _eachFrame;
        /// <summary>
        /// The game's cursor into the search. It carries over from one frame's slice to the next.
        /// </summary>
        private int _index;
        private bool _finished;

        internal PrefabScan(string prefabName, List<ZDO> found, Func<bool> alive, string what, Action eachFrame = null)
        {
            _prefabName = prefabName;
            _found = found;
            _alive = alive;
            _what = what;
            _eachFrame = eachFrame;
        }

        internal bool Completed { get; private set; }

        public object Current => null;

        public bool MoveNext()
        {
            // Once finished, every later call returns false and does nothing else.
            if (_finished) return false;
            if (!_alive())
            {
                // Nothing asked for this any more: the slice was frame time spent for nobody.
                _finished = true;
                return false;
            }

            bool done;
            try
            {
                // Results pile up in the caller's list. This class never clears it.
                done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(_prefabName, _found, ref _index);
            }
            catch (Exception e)
            {
                // Answer with what a half-scan holds rather than wedging the caller.
                Log.Warning($"{_what} aborted: {e.Message}");
                _finished = true;
                return false;
            }

            if (done)
            {
                // Completed is set only here. An abandoned or failed scan ends with it false,
                // which tells a whole scan from a partial one.
                Completed = true;
                _finished = true;
                return false;
            }

            // This runs only after a slice that left work, never after the last one.
            _eachFrame?.Invoke();
            return true;
        }

        public void Reset() => throw new NotSupportedException();
    }
}

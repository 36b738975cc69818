/*
 * Keeps interface nodes alive across frames by key. Begin starts a frame, Touch is called once per
 * cell to find, replace or obtain a node and give it a sibling index matching the call order under
 * its parent, and End puts away the nodes that Sweep selects from the live keys and the touched
 * ones. Put-away nodes lose their callbacks and are deactivated and parked under the pool
 * transform in per-kind stacks, up to a cap; past the cap they are destroyed. The counters
 * describe the current frame only.
 */
using System.Collections.Generic;
using Jalnolor.Ui.Rules;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Jalnolor.Ui
{
    // The pool, the live dictionary and the idle stacks of the interface nodes.
    internal sealed class Reconciler
    {
        private readonly Transform _pool;
        private readonly Dictionary<string, Node> _live = new Dictionary<string, Node>();

        private readonly Dictionary<NodeKind, Stack<Node>> _idle = new Dictionary<NodeKind, Stack<Node>>();
        private readonly HashSet<string> _touched = new HashSet<string>();
        /// <summary>
        /// Counts Touch calls per raw key this frame, so repeated keys can be told apart.
        /// </summary>
        private readonly Dictionary<string, int> _seen = new Dictionary<string, int>();
        /// <summary>
        /// Holds the next sibling index for each parent within this frame.
        /// </summary>
        private readonly Dictionary<Transform, int> _order = new Dictionary<Transform, int>();

        private int _frame;

        internal int Created { get; private set; }
        internal int Reused { get; private set; }
        internal int Pooled { get; private set; }
        internal int Destroyed { get; private set; }

        internal Reconciler(Transform pool) => _pool = pool;
        internal IEnumerable<Node> Live => _live.Values;

        internal void Begin()
        {
            _frame++;
            _touched.Clear();
            _seen.Clear();
            _order.Clear();
            // Resetting the counters here makes them describe one frame.
            Created = Reused = Pooled = Destroyed = 0;
        }

        // The one reconciliation.
        internal Node Touch(Transform parent, string key, NodeKind kind, Theme theme)
        {
            // The first use of a key gets 0 and keeps the raw key; the second is passed to Dedupe
            // with 1, and so on.
            _seen.TryGetValue(key, out int occurrences);
            _seen[key] = occurrences + 1;
            if (occurrences > 0)
            {
                Core.Chatter.Warn("[ui] duplicate key " + key, "[ui] two cells share the key " + key + "; told apart");
                key = KeyRules.Dedupe(key, occurrences);
            }

            _touched.Add(key);

            Node node;
            // When a key comes back with a different kind, the old node is put away and a node of
            // the new kind is taken.
            if (_live.TryGetValue(key, out node) && node.Kind != kind)
            {
                PutAway(node);
                _live.Remove(key);
                node = null;
            }

            if (node == null)
            {
                node = Take(kind, parent, theme);
                node.Key = key;
                _live[key] = node;
            }
            else
            {
                // Reused is counted here for live hits and in Take for pool pulls.
                Reused++;
                if (node.Go.transform.parent != parent) node.Go.transform.SetParent(parent, false);
            }

            node.Frame = _frame;
            // PutAway sets Suppress, so it is cleared on every node returned.
            node.Suppress = false;

            _order.TryGetValue(parent, out int slot);
            _order[parent] = slot + 1;
            // Example: the third node touched under a parent gets sibling index 2.
            if (node.Go.transform.GetSiblingIndex() != slot) node.Go.transform.SetSiblingIndex(slot);

            return node;
        }

        internal bool Has(string key) => _live.ContainsKey(key);
        internal Node Find(string key) => key != null && _live.TryGetValue(key, out Node n) ? n : null;

        internal void End()
        {
            // Sweep gets a copy of the keys because entries are removed from _live inside the
            // loop.
            var swept = KeyRules.Sweep(new List<string>(_live.Keys), _touched);
            foreach (string key in swept)
            {
                PutAway(_live[key]);
                _live.Remove(key);
            }
        }

        internal void Clear()
        {
            // The objects are neither deactivated nor destroyed here; only the references are
            // dropped.
            _live.Clear();
            _idle.Clear();
        }

        private Node Take(NodeKind kind, Transform parent, Theme theme)
        {
            if (_idle.TryGetValue(kind, out Stack<Node> stack) && stack.Count > 0)
            {
                Node n = stack.Pop();
                // A pooled node is moved back under the requested parent and reactivated.
                n.Go.transform.SetParent(parent, false);
                n.Go.SetActive(true);
                Reused++;
                return n;
            }

            Created++;
            return NodeKinds.Make(kind, parent, theme);
        }

        private void PutAway(Node node)
        {
            // With Unity's null comparison, a destroyed GameObject also counts as null and is
            // skipped.
            if (node?.Go == null) return;

            node.Suppress = true;
            var current = EventSystem.current;
            // Clears the event system's selection if it points at the node being put away.
            if (current != null && current.currentSelectedGameObject == node.Go) current.SetSelectedGameObject(null);
            // Clearing the callbacks stops a parked node from running handlers from the frame that
            // last used it.
            node.Click = null;
            node.Changed = null;
            node.Committed = null;
            if (node.Tip != null) node.Tip.Text = null;

            if (!_idle.TryGetValue(node.Kind, out Stack<Node> stack))
            {
                stack = new Stack<Node>();
                _idle[node.Kind] = stack;
            }

            // The cap is looked up per kind by its name; once a kind's stack is full, further
            // nodes of that kind are destroyed.
            if (stack.Count < KeyRules.PoolCap(node.Kind.ToString()))
            {
                node.Go.SetActive(false);
                node.Go.transform.SetParent(_pool, false);
                stack.Push(node);
                Pooled++;
            }
            else
            {
                Object.Destroy(node.Go);
                Destroyed++;
            }
        }
    }
}

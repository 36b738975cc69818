using UnityEngine;

namespace Jalnolor.Core
{
    // Safe lookups between a world's objects, their views and their records.
    internal static class Records
    {
        // The record behind an id, or null while it is none, unknown or no longer valid.
        internal static ZDO Zdo(ZDOID id)
        {
            if (id.IsNone() || ZDOMan.instance == null) return null;
            var zdo = ZDOMan.instance.GetZDO(id);
            // A record that exists but is no longer valid counts as absent.
            return zdo != null && zdo.IsValid() ? zdo : null;
        }

        internal static ZNetView View(Component thing)
        {
            // A view that is present but not valid is treated as absent.
            return thing != null && thing.TryGetComponent<ZNetView>(out var view) && view.IsValid() ? view : null;
        }

        internal static ZNetView View(GameObject thing)
        {
            return thing != null && thing.TryGetComponent<ZNetView>(out var view) && view.IsValid() ? view : null;
        }

        // The first view found on the part or any of its parents.
        internal static ZNetView OwnerView(Component part)
        {
            for (var current = part != null ? part.transform : null; current != null; current = current.parent)
            {
                // Unlike View, this returns the first view found even when it is not valid.
                if (current.TryGetComponent<ZNetView>(out var view)) return view;
            }
            return null;
        }

        internal static ZDO ZdoOf(Component thing) => View(thing)?.GetZDO();

        internal static ZDO ZdoOf(GameObject thing) => View(thing)?.GetZDO();

        /// <summary>
        /// Gives ZDOID.None for anything without a valid view.
        /// </summary>
        internal static ZDOID IdOf(Component thing) => ZdoOf(thing)?.m_uid ?? ZDOID.None;

        internal static ZDOID IdOf(GameObject thing) => ZdoOf(thing)?.m_uid ?? ZDOID.None;

        internal static GameObject Instance(ZDOID id)
        {
            return id.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(id);
        }

        // The loaded object behind an id; lost says the record itself is gone.
        internal static GameObject Resolve(ZDOID id, out bool lost)
        {
            lost = false;
            if (id.IsNone()) return null;
            // Lost is set only when the id names a record that cannot be found. A none id, or a
            // known record that is not loaded, leaves it false.
            if (Zdo(id) == null)
            {
                lost = true;
                return null;
            }
            return Instance(id);
        }
    }
}

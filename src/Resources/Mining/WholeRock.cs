using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Resources.Mining
{
    /// <summary>
    /// Rock struck as one: a single area, its health in the record, gone with the
    /// last of it. A deposit (<c>MineRock</c>) and loose rock (<c>Destructible</c>)
    /// differ only in the component that takes the blow and what its end is called.
    /// </summary>
    internal abstract class WholeRock : MineProtocol
    {
        private readonly string _gone;

        protected WholeRock(ZNetView view, string gone) : base(view) { _gone = gone; }

        /// <summary>The component struck; null once it is destroyed.</summary>
        protected abstract Component Rock { get; }

        protected abstract float FullHealth { get; }

        protected abstract void Damage(HitData hit);

        internal override void Areas(List<MineArea> into)
        {
            if (into == null || Rock == null || !IsValid) return;
            // The blow aims at the middle of what can be struck, and at the rock's own
            // position where it has no collider.
            Collider body = Rock.GetComponentInChildren<Collider>();
            into.Add(new MineArea(0, body != null ? body.bounds.center : Rock.transform.position));
        }

        internal override BlowResult Strike(MineArea area, HitData hit, out string what)
        {
            what = string.Empty;
            if (Rock == null || !IsValid) { what = "it is gone"; return BlowResult.Unworkable; }
            if (hit.m_toolTier < MinToolTier) { what = "needs a better pickaxe"; return BlowResult.TooHard; }
            if (!May(out bool sent, out BlowResult refused, out what)) return refused;

            // Health is read before the blow so the result can tell a landed hit from
            // a refused one.
            float before = Remaining();
            hit.m_point = area.At;
            hit.m_radius = 0f;
            Damage(hit);
            if (sent) return Sent(out what);

            // The rock goes with its last health, record and all.
            if (!IsValid || Rock == null) { what = _gone; return BlowResult.Felled; }
            float after = Remaining();
            if (after <= 0f) { what = _gone; return BlowResult.Felled; }
            if (after < before) { what = "mining"; return BlowResult.Struck; }
            what = "the pickaxe does not bite";
            return BlowResult.TooHard;
        }

        internal override float Remaining() => Rock != null ? Health(FullHealth) : float.MaxValue;
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Resources.Mining
{
    /// <summary>
    /// A deposit struck as one (<c>MineRock</c>): a single area, its health in
    /// the record.
    /// </summary>
    internal sealed class DepositOfRock : MineProtocol
    {
        private readonly MineRock _rock;

        internal DepositOfRock(ZNetView view, MineRock rock) : base(view)
        {
            _rock = rock;
        }

        internal override int MinToolTier => _rock != null ? _rock.m_minToolTier : 0;

        internal override void Areas(List<MineArea> into)
        {
            if (into == null || _rock == null || !IsValid) return;
            // The blow aims at the middle of what can be struck, and at the rock's own
            // position where it has no collider.
            Collider body = _rock.GetComponentInChildren<Collider>();
            into.Add(new MineArea(0, body != null ? body.bounds.center : _rock.transform.position));
        }

        internal override BlowResult Strike(MineArea area, HitData hit, out string what)
        {
            what = string.Empty;
            if (_rock == null || !IsValid) { what = "it is gone"; return BlowResult.Unworkable; }
            if (hit.m_toolTier < MinToolTier) { what = "needs a better pickaxe"; return BlowResult.TooHard; }
            if (!May(out bool sent, out BlowResult refused, out what)) return refused;

            // Health is read before the blow so the result can tell a landed hit from
            // a refused one.
            float before = Remaining();
            hit.m_point = area.At;
            hit.m_radius = 0f;
            _rock.Damage(hit);
            if (sent) return Sent(out what);

            // The rock goes with its last health, record and all.
            if (!IsValid || _rock == null) { what = "that one is out"; return BlowResult.Felled; }
            float after = Remaining();
            if (after <= 0f) { what = "that one is out"; return BlowResult.Felled; }
            if (after < before) { what = "mining"; return BlowResult.Struck; }
            what = "the pickaxe does not bite";
            return BlowResult.TooHard;
        }

        internal override float Remaining() => _rock != null ? Health(_rock.m_health) : float.MaxValue;
    }
}

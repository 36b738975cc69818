using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Resources.Mining
{
    /// <summary>
    /// Loose rock (<c>Destructible</c>) the pickaxe can affect: a single area,
    /// broken whole once its health is spent.
    /// </summary>
    internal sealed class LooseRock : MineProtocol
    {
        private readonly Destructible _rock;

        internal LooseRock(ZNetView view, Destructible rock) : base(view)
        {
            _rock = rock;
        }

        internal override int MinToolTier => _rock != null ? _rock.m_minToolTier : 0;

        internal override void Areas(List<MineArea> into)
        {
            if (into == null || _rock == null || !IsValid) return;
            Collider body = _rock.GetComponentInChildren<Collider>();
            into.Add(new MineArea(0, body != null ? body.bounds.center : _rock.transform.position));
        }

        internal override BlowResult Strike(MineArea area, HitData hit, out string what)
        {
            what = string.Empty;
            if (_rock == null || !IsValid) { what = "it is gone"; return BlowResult.Unworkable; }
            if (hit.m_toolTier < MinToolTier) { what = "needs a better pickaxe"; return BlowResult.TooHard; }
            if (!May(out bool sent, out BlowResult refused, out what)) return refused;

            float before = Remaining();
            hit.m_point = area.At;
            hit.m_radius = 0f;
            _rock.Damage(hit);
            if (sent) return Sent(out what);

            // Loose rock breaks whole: its record goes with the last blow.
            if (!IsValid || _rock == null) { what = "broken up"; return BlowResult.Felled; }
            float after = Remaining();
            if (after <= 0f) { what = "broken up"; return BlowResult.Felled; }
            if (after < before) { what = "mining"; return BlowResult.Struck; }
            what = "the pickaxe does not bite";
            return BlowResult.TooHard;
        }

        internal override float Remaining() => _rock != null ? Health(_rock.m_health) : float.MaxValue;
    }
}

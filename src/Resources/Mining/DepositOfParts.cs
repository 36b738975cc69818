using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Resources.Mining
{
    /// <summary>
    /// A deposit with several independently struck pieces (<c>MineRock5</c>).
    /// Each active piece is its own area.
    /// </summary>
    /// <remarks>
    /// The pieces' health lives in the health pack; <see cref="Total"/> sums it
    /// to tell a hit that landed from a hit the pickaxe was refused. A pack that
    /// cannot be read counts as unlimited.
    /// </remarks>
    internal sealed class DepositOfParts : MineProtocol
    {
        private readonly MineRock5 _rock;
        private readonly Collider[] _parts;

        internal DepositOfParts(ZNetView view, MineRock5 rock) : base(view)
        {
            _rock = rock;
            // Inactive colliders are included so each piece keeps a fixed index in this array. A
            // null rock gives no pieces, so Areas adds nothing.
            _parts = rock != null ? rock.gameObject.GetComponentsInChildren<Collider>(true) : new Collider[0];
        }

        internal override int MinToolTier => _rock != null ? _rock.m_minToolTier : 0;

        internal override void Areas(List<MineArea> into)
        {
            if (into == null || _rock == null) return;
            for (int i = 0; i < _parts.Length; i++)
            {
                Collider part = _parts[i];
                // A piece that is not active in the scene offers no area, but its slot is kept so
                // the indices of later pieces do not shift.
                if (part == null || !part.gameObject.activeInHierarchy) continue;
                into.Add(new MineArea(i, part.bounds.center, part));
            }
        }

        internal override BlowResult Strike(MineArea area, HitData hit, out string what)
        {
            what = string.Empty;
            if (_rock == null || !IsValid) { what = "it is gone"; return BlowResult.Unworkable; }
            if (hit.m_toolTier < MinToolTier) { what = "needs a better pickaxe"; return BlowResult.TooHard; }
            if (!May(out bool sent, out BlowResult refused, out what)) return refused;

            // Health is read before the blow so the result can tell a landed hit from a refused
            // one.
            float before = Total();
            hit.m_point = area.At;
            hit.m_hitCollider = area.Part;
            hit.m_radius = 0f;
            _rock.Damage(hit);
            // A blow that was sent is judged by Sent, not by comparing health here.
            if (sent) return Sent(out what);

            if (!IsValid || _rock == null) { what = "that one is out"; return BlowResult.Felled; }
            float after = Total();
            if (after <= 0f) { what = "that one is out"; return BlowResult.Felled; }
            // Unchanged health means the pickaxe was refused. If health cannot be read, before and
            // after are both float.MaxValue, so the blow reads as refused.
            if (after < before) { what = "mining"; return BlowResult.Struck; }
            what = "the pickaxe does not bite";
            return BlowResult.TooHard;
        }

        internal override float Remaining() => Total();

        /// <summary>Health left across every piece, or "unlimited" when it cannot be read.</summary>
        private float Total()
        {
            ZDO zdo = View.GetZDO();
            string packed = zdo != null ? zdo.GetString(ZDOVars.s_health, string.Empty) : string.Empty;
            // A missing or empty health pack counts as unlimited, so Remaining never reaches zero
            // for it.
            if (string.IsNullOrEmpty(packed)) return float.MaxValue;
            try
            {
                ZPackage pack = new ZPackage(Convert.FromBase64String(packed));
                int count = pack.ReadInt();
                // A count outside 0 to 4096 is taken as unreadable and counts as unlimited.
                if (count < 0 || count > 4096) return float.MaxValue;
                float total = 0f;
                for (int i = 0; i < count; i++)
                {
                    float piece = pack.ReadSingle();
                    // Spent or negative pieces add nothing, so pieces of 30, -5 and 0 total 30.
                    if (piece > 0f) total += piece;
                }
                return total;
            }
            catch (Exception) { return float.MaxValue; }
        }
    }
}

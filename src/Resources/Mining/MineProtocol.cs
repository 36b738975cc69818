using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Resources.Mining
{
    /// <summary>
    /// How one kind of deposit is struck: where a blow can land, what tier it asks
    /// for, and how much is left in it. The ownership half is shared here.
    /// </summary>
    /// <remarks>
    /// A blow is only struck while this machine may act on the deposit. Where a
    /// player holds it, the blow goes to them and the next one waits until the
    /// deposit shows it, so blows are never stacked on a holder who has not
    /// answered.
    /// </remarks>
    internal abstract class MineProtocol
    {
        /// <summary>
        /// What the deposit had left when this machine was last allowed to strike; a
        /// blow sent to a holder is awaited against it.
        /// </summary>
        private double _before;

        internal ZNetView View { get; }

        protected MineProtocol(ZNetView view) { View = view; }

        internal bool IsValid => View != null && View.IsValid();

        // The least pickaxe tier that bites.
        internal abstract int MinToolTier { get; }

        // Every place a blow can land right now.
        internal abstract void Areas(List<MineArea> into);

        // One blow on one area, with the hit the tool would land.
        internal abstract BlowResult Strike(MineArea area, HitData hit, out string what);

        // Health left in the deposit, float.MaxValue when it cannot be read.
        internal abstract float Remaining();

        /// <summary>
        /// Whether a blow may be struck now. <paramref name="sent"/> says the blow
        /// goes to the player holding the deposit rather than landing here; when it
        /// may not be struck, <paramref name="refused"/> is what the strike answers.
        /// </summary>
        protected bool May(out bool sent, out BlowResult refused, out string what)
        {
            refused = BlowResult.Struck;
            what = string.Empty;
            sent = false;
            if (!IsValid)
            {
                refused = BlowResult.Unworkable;
                what = "it is gone";
                return false;
            }
            // Read before the decision, so the decision and the Sent that follows look
            // at the same state.
            _before = Remaining();
            if (Ownership.MayAct(View, _before, out sent)) return true;
            refused = BlowResult.Claiming;
            what = sent ? "waiting for the blow to land" : "taking hold of it";
            return false;
        }

        /// <summary>
        /// A blow that went to the holder: marked sent, so the next one waits until
        /// the deposit shows it. It counts as struck.
        /// </summary>
        protected BlowResult Sent(out string what)
        {
            Ownership.Sent(View, _before);
            what = "mining";
            return BlowResult.Struck;
        }

        /// <summary>
        /// Health as the record keeps it, or the built-in health while nothing has
        /// been struck.
        /// </summary>
        protected float Health(float full)
        {
            ZDO zdo = IsValid ? View.GetZDO() : null;
            return zdo != null ? zdo.GetFloat(ZDOVars.s_health, full) : float.MaxValue;
        }
    }
}

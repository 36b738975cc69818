using System;
using Jotunn.Managers;
using Jalnolor.Core;
using Jalnolor.Net;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// A settlement is declared by standing its hearth. A hearth that may not stand is taken
    /// down again with its worth back in hand and the refusal told to its placer, rather than
    /// left upright answering to nobody. Only a hearth placed recently is checked.
    /// </summary>
    internal static class HearthLimit
    {
        /// <summary>
        /// A stable hash gives the same key on every peer and across restarts.
        /// </summary>
        private static readonly int PlacedAtKey = "jalnolor.hearth.placed-at".GetStableHashCode();
        /// <summary>
        /// Ten minutes measured in network time ticks, the same clock that MarkPlaced stamps with.
        /// </summary>
        private static readonly long FreshTicks = TimeSpan.FromMinutes(10).Ticks;
        private const float KnownSeconds = 2f;
        private static int _known;
        private static float _knownAt = -1f;

        /// <summary>True while a hearth is being taken down, so that the removal is
        /// not offered as a refusal of its own.</summary>
        internal static bool TakingDown { get; private set; }

        /// <summary>Stamps the hearth with the time it was placed.</summary>
        internal static void MarkPlaced(ZDO zdo)
        {
            if (zdo == null || ZNet.instance == null) return;
            zdo.Set(PlacedAtKey, ZNet.instance.GetTime().Ticks);
        }

        /// <summary>When the hearth was placed, or zero if it carries no stamp.</summary>
        internal static long PlacedAt(ZDO zdo) => zdo != null ? zdo.GetLong(PlacedAtKey, 0L) : 0L;

        /// <summary>Placed within the last ten minutes - older stamps are not taken down.</summary>
        internal static bool PlacedNow(ZDO zdo)
        {
            long at = PlacedAt(zdo);
            // An unstamped hearth reads 0 and is never counted as fresh.
            return at > 0 && ZNet.instance != null && ZNet.instance.GetTime().Ticks - at < FreshTicks;
        }

        /// <summary>The settlements counted - cached briefly.</summary>
        internal static int Known()
        {
            // _knownAt at -1 marks the cache as empty; otherwise the count is reused for up to two
            // seconds.
            if (_knownAt >= 0f && Time.time - _knownAt < KnownSeconds) return _known;
            _known = KolonySorter.Kolonies();
            _knownAt = Time.time;
            return _known;
        }

        /// <summary>After a settlement attaches - the next placement sees the live count.</summary>
        internal static void Recount() => _knownAt = -1f;

        /// <summary>
        /// Takes the hearth down with its worth returned and says why. The piece's own drop is
        /// the whole refund, followed by the ordinary destroy.
        /// </summary>
        internal static void TakeDown(Colony colony, ZDO zdo, string said)
        {
            if (colony == null || zdo == null || ZNetScene.instance == null) return;
            // Only a peer that can own the hearth's record takes it down; otherwise nothing
            // happens, with no refund and no message.
            if (!Ownership.Edit(zdo)) return;
            // the placer, read before the destroy so the refusal still reaches them
            long who = zdo.GetLong(ZDOVars.s_creator, 0L);
            // The flag is cleared in finally, so a throw during the destroy cannot leave it set.
            TakingDown = true;
            try
            {
                Piece piece;
                // The piece's own drop is the whole refund, and it happens before the object is
                // destroyed.
                if (colony.TryGetComponent<Piece>(out piece)) piece.DropResources(null);
                ZNetScene.instance.Destroy(colony.gameObject);
            }
            finally { TakingDown = false; }
            Log.Info("[hearth] a hearth that may not stand was taken down and refunded: " + said);
            // The cached count is dropped so the next placement sees one settlement fewer.
            Recount();
            ColonyCommands.TellPlayer(who, said);
        }
    }
}

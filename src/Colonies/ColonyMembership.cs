using Jalnolor.Core;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// Which hearth a villager or a structure belongs to, stamped on its own record: the hearth's
    /// id as it was when stamped, and the hearth's lasting name, which finds it again once the ids
    /// have changed. Nothing to do with which players belong to a Kolony - that is Membership.
    /// </summary>
    internal static class ColonyMembership
    {
        private static readonly int HearthKey = "jalnolor.member.hearth.v1".GetStableHashCode();
        private static readonly int HearthTokenKey = "jalnolor.member.hearth.persistent-id.v1".GetStableHashCode();

        /// <summary>
        /// The hearth the record belongs to now, or None. A stamp without the lasting name is
        /// taken at its word.
        /// </summary>
        internal static ZDOID GetColony(ZDO zdo)
        {
            if (zdo == null) return ZDOID.None;
            ZDOID raw = GetRawColony(zdo);
            string token = GetPersistentId(zdo);
            return string.IsNullOrEmpty(token) ? raw : PersistentZdoReference.Resolve(token, raw);
        }

        /// <summary>The hearth's id as it was written, not looked up again.</summary>
        internal static ZDOID GetRawColony(ZDO zdo)
            => zdo == null ? ZDOID.None : zdo.GetZDOID(HearthKey);

        /// <summary>The hearth's lasting name as written, or null when the stamp has none.</summary>
        internal static string GetPersistentId(ZDO zdo)
        {
            string token = zdo == null ? string.Empty : zdo.GetString(HearthTokenKey, string.Empty);
            return token.Length > 0 ? token : null;
        }

        /// <summary>
        /// Stamps the record with a hearth; None takes the stamp away. The hearth is given a lasting
        /// name when it has none yet. The caller holds the record for writing.
        /// </summary>
        internal static void SetColony(ZDO zdo, ZDOID hearth)
        {
            if (zdo == null) return;
            if (hearth.IsNone())
            {
                zdo.Set(HearthKey, ZDOID.None);
                zdo.Set(HearthTokenKey, string.Empty);
                return;
            }
            zdo.Set(HearthKey, hearth);
            zdo.Set(HearthTokenKey, PersistentZdoReference.Ensure(Records.Zdo(hearth)) ?? string.Empty);
        }

        internal static bool BelongsTo(ZDO zdo, ZDOID hearth)
            => zdo != null && !hearth.IsNone() && GetColony(zdo) == hearth;
    }
}

/*
 * Records a replacement lockout as a deadline in UTC ticks on a world global key, and answers
 * whether it is active and how long remains by passing the current time and that deadline to
 * CooldownRules.
 */
using System;

namespace Jalnolor.Colonies
{
    // The replacement-cooldown scar, seated on the world's global keys.
    internal static class ColonyCooldown
    {
        private const string Key = "jalnolor_replace_cooldown";

        internal static void Stamp(double hours)
        {
            // Without a loaded world nothing is stamped, so no lockout starts.
            if (ZoneSystem.instance == null) return;
            long until = CooldownRules.Deadline(DateTime.UtcNow.Ticks, hours);
            ZoneSystem.instance.SetGlobalKey(Key + " " + until);     // stored in ticks
            Core.Log.Info($"[cooldown] hearth lost - replacement locked until {new DateTime(until, DateTimeKind.Utc):u}");
        }

        internal static bool Active() => CooldownRules.Active(DateTime.UtcNow.Ticks, DeadlineTicks());

        internal static long RemainingSeconds() => CooldownRules.RemainingSeconds(DateTime.UtcNow.Ticks, DeadlineTicks());

        private static long DeadlineTicks()
        {
            if (ZoneSystem.instance == null) return 0;
            // A missing key or an unparseable value gives deadline 0, as does having no world.
            return ZoneSystem.instance.GetGlobalKey(Key, out string val) && long.TryParse(val, out long d) ? d : 0L;
        }

        internal static void ClearForTest() => ZoneSystem.instance?.SetGlobalKey(Key + " 0");
    }
}

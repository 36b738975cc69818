namespace Jalnolor.Party
{
    /// <summary>
    /// What the lookout sees, in plain terms, and when that is worth a word. Pure: the ship and the
    /// sea live in SeaLookout, the timing lives here, so the chatter is testable across CI.
    /// </summary>
    internal static class SeaLookoutRules
    {
        internal const float UrgentSeconds = 25f;
        /// <summary>The first word comes soon; after that the lookout talks the way he works.</summary>
        internal const float FirstChatterMin = 40f;
        internal const float ChatterMin = 70f;
        internal const float ChatterMax = 150f;
        /// <summary>standing still has nothing to look at but the water</summary>
        internal const float UnderWay = 1.5f;
        /// <summary>below this speed the depths ahead do not matter yet</summary>
        internal const float ShallowsSpeed = 2f;
        internal const float FairAlong = 0.5f;
        internal const float FairIntensity = 0.5f;
        internal const float FairSpeed = 5f;
        internal const float HeadAlong = -0.707f;
        internal const float HeadIntensity = 0.4f;
        /// <summary>of the idle chatter on the open ocean, this share speaks of the deep</summary>
        internal const int DeepPercent = 35;

        /// <summary>
        /// The angle is wrapped to -180..180, so 190 reads as -170, astern.
        /// </summary>
        internal static Bearing BearingOf(float signedAngle)
        {
            float a = signedAngle;
            while (a > 180f)
            {
                a -= 360f;
            }

            while (a < -180f)
            {
                a += 360f;
            }

            // Quarters of 90 degrees; exactly ±45 or ±135 fall to the side bearings.
            if (a > -45f && a < 45f)
            {
                return Bearing.Ahead;
            }

            if (a > 135f || a < -135f)
            {
                return Bearing.Astern;
            }

            return a < 0f ? Bearing.Port : Bearing.Starboard;
        }

        internal static string Words(Bearing bearing)
        {
            return bearing switch
            {
                Bearing.Ahead => "dead ahead",
                Bearing.Port => "off the port side",
                Bearing.Starboard => "off the starboard side",
                _ => "astern"
            };
        }

        /// <summary>The single thing worth saying now, or none. <paramref name="seed"/> only spreads the idle lines.</summary>
        internal static SeaCall Due(SeaFacts f, float now, SeaWatch watch, int seed)
        {
            if (watch == null)
            {
                return SeaCall.None;
            }

            // The sign bit is cleared so the modulo below never yields a negative delay or share.
            int s = seed & int.MaxValue;

            // Weather may be called again once it has passed and begun again.
            if (!f.Storm)
            {
                watch.SaidStorm = false;
            }

            if (!f.Fog)
            {
                watch.SaidFog = false;
            }

            if (!f.Night)
            {
                watch.SaidNight = false;
            }

            if (!Fair(f))
            {
                watch.SaidFair = false;
            }

            if (!Head(f))
            {
                watch.SaidHeadwind = false;
            }

            // A sail on the horizon preempts even a shout: it is news, and the line says whether
            // it hunts. Once the same boat has been seen it is not news again.
            if (f.NewSail)
            {
                watch.UrgentAt = now + UrgentSeconds;
                return SeaCall.Sail;
            }

            // Threats and shallows share one 25 s silence, so a long threat does not crowd out the
            // shallows forever, nor repeat every glance.
            bool urgent = now >= watch.UrgentAt;
            if (urgent)
            {
                if (f.Threat)
                {
                    watch.UrgentAt = now + UrgentSeconds;
                    return SeaCall.Threat;
                }

                // Shallows at 2 m/s or less are not urgent and are not called.
                if (f.Shallows && f.Speed > ShallowsSpeed)
                {
                    watch.UrgentAt = now + UrgentSeconds;
                    return SeaCall.Shallows;
                }
            }

            // A boat that is not under way still hears urgent calls but no chatter.
            if (f.Speed < UnderWay)
            {
                return SeaCall.None;
            }

            if (watch.ChatterAt < 0f)
            {
                // The first chatter falls 40 to 79 seconds after the boat gets under way.
                watch.ChatterAt = now + FirstChatterMin + (s % 40);
                return SeaCall.None;
            }

            if (now < watch.ChatterAt)
            {
                return SeaCall.None;
            }

            // Later chatter is spaced 70 to 150 seconds apart; 150 - 70 + 1 = 81 possible extra
            // seconds.
            watch.ChatterAt = now + ChatterMin + (s % (int)(ChatterMax - ChatterMin + 1));

            // New land comes before the weather.
            if (!string.IsNullOrEmpty(f.Land) && f.Land != watch.LastLand)
            {
                watch.LastLand = f.Land;
                return SeaCall.Land;
            }

            // Weather is said once per spell; afterwards the lookout talks the way the crew does.
            if (f.Storm && !watch.SaidStorm)
            {
                return Said(ref watch.SaidStorm, SeaCall.Storm);
            }

            if (f.Fog && !watch.SaidFog)
            {
                return Said(ref watch.SaidFog, SeaCall.Fog);
            }

            if (f.Night && !watch.SaidNight)
            {
                return Said(ref watch.SaidNight, SeaCall.Night);
            }

            if (Fair(f) && !watch.SaidFair)
            {
                return Said(ref watch.SaidFair, SeaCall.FairWind);
            }

            if (Head(f) && !watch.SaidHeadwind)
            {
                return Said(ref watch.SaidHeadwind, SeaCall.Headwind);
            }

            // s % 100 < 35 gives roughly a 35 in 100 share of idle lines on the ocean.
            if (f.Ocean && s % 100 < DeepPercent)
            {
                return SeaCall.Deep;
            }

            return SeaCall.Idle;
        }

        internal static bool Fair(SeaFacts f)
        {
            return f.WindAlong >= FairAlong && f.WindIntensity > FairIntensity && f.Speed > FairSpeed;
        }

        internal static bool Head(SeaFacts f)
        {
            // -0.707 is about cos 135°, so the wind must come within 45 degrees of dead ahead.
            return f.WindAlong <= HeadAlong && f.WindIntensity > HeadIntensity;
        }

        private static SeaCall Said(ref bool said, SeaCall call)
        {
            said = true;
            return call;
        }
    }
}

/*
 * Every two seconds, villagers owned by this client who are aboard ships are grouped by ship, and
 * each loaded ship with a player within 30 m gets one glance. A glance picks a speaker, gathers
 * facts about the water around the hull, and asks SeaLookoutRules.Due whether a single line is due
 * now. Facts covers characters in the water, chart depth ahead, terrain ahead, weather and wind,
 * and Sails adds the nearest raider or rival banner boat into the same struct by ref, so it must
 * run after Facts. Per-ship memory lives in static dictionaries keyed by ship ZDOID, and a world
 * reset empties them.
 */
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Party.Voyages;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Life;
using UnityEngine;

namespace Jalnolor.Party
{
    /// <summary>
    /// The crew keeps watch. SeaLookoutRules says when something earns a word; the world here
    /// gathers the facts: what the wind and the sea are doing, who else is out there.
    /// </summary>
    internal static class SeaLookout
    {
        /// <summary>
        /// Tick does nothing until this many seconds have passed since its last full pass.
        /// </summary>
        private const float EverySeconds = 2f;
        /// <summary>
        /// Starts the threat search as the nearest distance, so only characters strictly closer
        /// than 60 m count.
        /// </summary>
        private const float ThreatMeters = 60f;
        /// <summary>
        /// Measured along the bow heading, not the velocity, when testing for land.
        /// </summary>
        private const float LandAhead = 120f;
        /// <summary>
        /// Probe distances along the course; the first cell shallower than the keel line ends the
        /// scan.
        /// </summary>
        private static readonly float[] ShallowAhead = { 15f, 25f, 35f };

        /// <summary>
        /// Per-ship memory handed to SeaLookoutRules.Due, created the first time a ship is watched
        /// with a player nearby.
        /// </summary>
        private static readonly Dictionary<ZDOID, SeaWatch> Watches = new Dictionary<ZDOID, SeaWatch>();
        /// <summary>
        /// Lists are cleared rather than removed each tick, so a ship whose crew left stays as an
        /// empty list and is skipped.
        /// </summary>
        private static readonly Dictionary<ZDOID, List<Villager>> Crews = new Dictionary<ZDOID, List<Villager>>();
        /// <summary>Which boats have already been called out, per boat. Cleared with the world.</summary>
        private static readonly Dictionary<ZDOID, HashSet<ZDOID>> Called = new Dictionary<ZDOID, HashSet<ZDOID>>();
        /// <summary>Within this, a strange boat at sea gets words; beyond, nothing happens.</summary>
        private const float SailMeters = 300f;
        private static float _next;
        /// <summary>
        /// Bumped on every seeded glance, so two ships in the same second, or one ship twice, still
        /// get different seeds.
        /// </summary>
        private static int _calls;

        static SeaLookout()
        {
            // Only the dictionaries are emptied; _next and _calls carry over.
            WorldScoped.OnReset(() => { Watches.Clear(); Crews.Clear(); Called.Clear(); });
        }

        /// <summary>
        /// All three switches must be on; turning any off stops ticks but keeps the stored watches.
        /// </summary>
        private static bool On => FeatureGates.Party && ModConfig.VillagerTalk.Value && ModConfig.VillagerSeaTalk.Value;

        internal static void Tick(float now)
        {
            if (now < _next || !On)
            {
                return;
            }

            _next = now + EverySeconds;

            foreach (List<Villager> c in Crews.Values)
            {
                // Rebuilt from scratch every pass, so a villager who went ashore drops out at
                // once.
                c.Clear();
            }

            foreach (Villager v in Villager.Instances)
            {
                // A null ZDO yields null, which fails the != true test, so unregistered villagers
                // are skipped along with ones another client owns.
                if (v == null || Records.ZdoOf(v)?.IsOwner() != true || !Sailing.IsAboard(v.State))
                {
                    continue;
                }

                ZDOID id = v.State.AboardShip;
                if (!Crews.TryGetValue(id, out List<Villager> crew))
                {
                    Crews[id] = crew = new List<Villager>();
                }

                crew.Add(v);
            }

            foreach (KeyValuePair<ZDOID, List<Villager>> c in Crews)
            {
                if (c.Value.Count == 0)
                {
                    continue;
                }

                GameObject go = Records.Instance(c.Key);
                Ship ship = go != null ? go.GetComponent<Ship>() : null;
                // The ship is not loaded here, or the instance has no Ship component, so there is
                // nothing to measure from.
                if (ship == null)
                {
                    continue;
                }

                Watch(ship, c.Key, c.Value, now);
            }
        }

        /// <summary>
        /// The helmsman becomes the lookout and is never a chatter candidate; among the rest, the
        /// villager with the ordinally smallest persistent key speaks, so the same voice is chosen
        /// tick after tick whatever order Villager.Instances gives. With keys "b" and "a", the "a"
        /// villager speaks. With several at the helm, the last one seen is the lookout.
        /// </summary>
        private static void Watch(Ship ship, ZDOID id, List<Villager> crew, float now)
        {
            Villager lookout = null;
            Villager chatter = null;
            string least = null;
            foreach (Villager v in crew)
            {
                if (Sailing.AtTheHelm(v))
                {
                    lookout = v;
                    continue;
                }

                string key = PersistentZdoReference.Get(Records.ZdoOf(v)) ?? string.Empty;
                if (least == null || string.CompareOrdinal(key, least) < 0)
                {
                    least = key;
                    chatter = v;
                }
            }

            if (chatter == null)
            {
                // A lone helmsman speaks for himself, which also means no second voice answers
                // below.
                chatter = lookout;
            }

            // No player within 30 m means no watch is created yet, so the chatter timers in Due
            // only start once someone can hear them.
            if (chatter == null || !PlayersNear.Within(ship.transform.position, 30f))
            {
                return;
            }

            if (!Watches.TryGetValue(id, out SeaWatch watch))
            {
                Watches[id] = watch = new SeaWatch();
            }

            SeaFacts facts = Facts(ship, chatter);

            if (!Called.TryGetValue(id, out HashSet<ZDOID> called))
            {
                Called[id] = called = new HashSet<ZDOID>();
            }
            // Past 64 remembered boats the set is emptied, so boats already announced may be
            // announced again.
            if (called.Count > 64)
            {
                called.Clear();
            }

            Sails(ship, id, chatter, called, ref facts);

            // Mixes the ship hash, the call counter and whole seconds; Due masks off the sign bit
            // before using it for spacing and the deep-water share.
            int seed = (id.GetHashCode() * 31) ^ (++_calls * 7919) ^ (int)now;
            SeaCall call = SeaLookoutRules.Due(facts, now, watch, seed);
            if (call == SeaCall.None)
            {
                return;
            }

            // Only the Land call carries the biome name; Shallows and the weather and idle calls
            // speak with empty text.
            string what = call switch
            {
                SeaCall.Sail => SeaLookoutRules.Words(SeaLookoutRules.BearingOf(facts.SailAngle)),
                SeaCall.Threat => SeaLookoutRules.Words(SeaLookoutRules.BearingOf(facts.ThreatAngle)),
                SeaCall.Land => facts.Land,
                _ => string.Empty
            };

            // A sail that is not raiders must be a rival's banner boat, so it gets SeaWarSail;
            // raiders fall through to TopicOf's SeaRaiders.
            LifeTalk.Line(chatter, call == SeaCall.Sail && !facts.SailRaiders ? Topic.SeaWarSail : TopicOf(call), what);

            // A shout wants more than one mouth; a soft line (storm, fog, night) is one voice.
            if ((call == SeaCall.Sail || call == SeaCall.Threat || call == SeaCall.Shallows)
                && lookout != null && lookout != chatter)
            {
                LifeTalk.Line(lookout, Topic.SeaAye, string.Empty);
            }

            Log.Info($"[lookout] {chatter.DisplayName()} on {ship.name}: {call}{(what.Length > 0 ? " - " + what : string.Empty)} "
                     + $"(speed {facts.Speed:0.0}, wind along {facts.WindAlong:0.00} x{facts.WindIntensity:0.00})");
        }

        /// <summary>
        /// None and Idle both map to SeaIdle.
        /// </summary>
        private static Topic TopicOf(SeaCall call)
        {
            return call switch
            {
                SeaCall.Sail => Topic.SeaRaiders,
                SeaCall.Threat => Topic.SeaThreat,
                SeaCall.Shallows => Topic.SeaShallows,
                SeaCall.Land => Topic.LandHo,
                SeaCall.Storm => Topic.SeaStorm,
                SeaCall.Fog => Topic.SeaFog,
                SeaCall.Night => Topic.SeaNight,
                SeaCall.FairWind => Topic.SeaFair,
                SeaCall.Headwind => Topic.SeaHeadwind,
                SeaCall.Deep => Topic.SeaDeep,
                _ => Topic.SeaIdle
            };
        }

        /// <summary>
        /// The nearest boat worth calling out: Hird raiders, or a boat flying the war banner for
        /// a colony that is not ours. Each is announced once.
        /// </summary>
        private static void Sails(Ship ship, ZDOID own, Villager lookout, HashSet<ZDOID> called, ref SeaFacts facts)
        {
            Vector3 pos = ship.transform.position;
            Vector3 heading = Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up);
            // The speaker's colony, against which banner boats are judged.
            ZDOID home = ColonyMembership.GetColony(Records.ZdoOf(lookout));
            // Only the single nearest boat strictly inside 300 m is reported per glance; others
            // stay uncalled and can be reported on later glances.
            float nearest = SailMeters;
            ZDOID said = ZDOID.None;

            foreach (Ship other in Boats.All())
            {
                ZDO o = Records.ZdoOf(other);
                if (o == null || o.m_uid == own || called.Contains(o.m_uid))
                {
                    continue;
                }

                bool raider = Raiders.Is(o);
                // A banner boat whose colony equals the speaker's, including two that both have
                // none, is not a rival.
                bool rival = !raider && SeaWar.Banner(o) && ColonyMembership.GetColony(o) != home;
                if (!raider && !rival)
                {
                    continue;
                }

                float distance = Utils.DistanceXZ(other.transform.position, pos);
                if (distance >= nearest)
                {
                    continue;
                }

                nearest = distance;
                said = o.m_uid;
                Vector3 to = other.transform.position - pos;
                to.y = 0f;
                facts.NewSail = true;
                facts.SailRaiders = raider;
                // Signed about the up axis: a boat straight to the right gives +90, which
                // BearingOf turns into Starboard; -90 gives Port.
                facts.SailAngle = Vector3.SignedAngle(heading, to, Vector3.up);
            }

            // Said, they will not be said again.
            if (!said.IsNone())
            {
                called.Add(said);
            }
        }

        private static SeaFacts Facts(Ship ship, Villager lookout)
        {
            Transform t = ship.transform;
            Vector3 pos = t.position;
            Vector3 heading = Vector3.ProjectOnPlane(t.forward, Vector3.up);
            // Falls back to world forward when the bow points almost straight up or down.
            heading = heading.sqrMagnitude > 0.0001f ? heading.normalized : Vector3.forward;

            Rigidbody body = ship.GetComponent<Rigidbody>();
            // Vertical motion is dropped, so bobbing on waves does not count as speed.
            Vector3 velocity = body != null ? body.linearVelocity : Vector3.zero;
            velocity.y = 0f;

            SeaFacts facts = new SeaFacts { Speed = velocity.magnitude, Land = string.Empty };

            Character saver = lookout.Body;
            float nearest = ThreatMeters;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer())
                {
                    continue;
                }

                // Villagers count only when SeaWar says they are at war with the speaker's body;
                // any other creature must be swimming or in water.
                bool villager = saver != null && c.GetComponent<Villager>() != null && SeaWar.Enemies(saver, c);
                if (!villager && (c.GetComponent<Villager>() != null || (!c.IsSwimming() && !c.InWater())))
                {
                    continue;
                }

                float distance = Utils.DistanceXZ(c.transform.position, pos);
                if (distance >= nearest)
                {
                    continue;
                }

                // Everything that passed must also be an AI enemy of the speaker; without a body,
                // every swimming non-villager qualifies.
                if (saver != null && !BaseAI.IsEnemy(saver, c))
                {
                    continue;
                }

                nearest = distance;
                Vector3 to = c.transform.position - pos;
                to.y = 0f;
                facts.Threat = true;
                facts.ThreatAngle = Vector3.SignedAngle(heading, to, Vector3.up);
            }

            float keel = SeaDepth.KeelLine(Boats.HullOf(ship.GetComponent<ZNetView>()?.GetZDO()).Draft);
            // Above 0.5 m/s the probes follow the actual drift, so a ship sliding sideways at 3
            // m/s probes sideways rather than off the bow.
            Vector3 ahead = facts.Speed > 0.5f ? velocity.normalized : heading;
            foreach (float meters in ShallowAhead)
            {
                (int cx, int cz) = WorldChart.CellOf(pos + (ahead * meters));
                if (WorldChart.Depth(cx, cz) < keel)
                {
                    facts.Shallows = true;
                    break;
                }
            }

            if (WorldGenerator.instance != null)
            {
                Vector3 ahead120 = pos + (heading * LandAhead);
                // Land needs terrain more than 1 m above the water line at 120 m ahead and a biome
                // other than Ocean or None.
                if (WorldGenerator.instance.GetHeight(ahead120.x, ahead120.z) > WorldChart.Water + 1f)
                {
                    Heightmap.Biome biome = WorldGenerator.instance.GetBiome(ahead120);
                    if (biome != Heightmap.Biome.Ocean && biome != Heightmap.Biome.None)
                    {
                        facts.Land = BiomeName(biome);
                    }
                }

                // Judged at the ship's own position, feeding the deep-water share of idle lines in
                // Due.
                facts.Ocean = WorldGenerator.instance.GetBiome(pos) == Heightmap.Biome.Ocean;
            }

            EnvMan env = EnvMan.instance;
            if (env != null)
            {
                string name = env.GetCurrentEnvironment()?.m_name ?? string.Empty;
                facts.WindIntensity = env.GetWindIntensity();
                // A named storm or wind intensity above 0.8 counts as storm.
                facts.Storm = name.IndexOf("Storm", System.StringComparison.OrdinalIgnoreCase) >= 0 || facts.WindIntensity > 0.8f;
                facts.Fog = name.IndexOf("Mist", System.StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Fog", System.StringComparison.OrdinalIgnoreCase) >= 0;
                facts.Night = EnvMan.IsNight();
                Vector3 wind = env.GetWindDir();
                wind.y = 0f;
                // Cosine between wind and bow: 1 when the wind points the same way as the bow, -1
                // opposite; Due calls >= 0.5 fair and <= -0.707 head.
                facts.WindAlong = wind.sqrMagnitude > 0.0001f ? Vector3.Dot(wind.normalized, heading) : 0f;
            }

            return facts;
        }

        /// <summary>The localized biome name; the enum name when the key has no translation.</summary>
        private static string BiomeName(Heightmap.Biome biome)
        {
            // Meadows becomes the key "$biome_meadows".
            string key = "$biome_" + biome.ToString().ToLowerInvariant();
            string text = Localization.instance != null ? Localization.instance.Localize(key) : key;
            // A result starting with "[" is taken as an untranslated key, so the enum name is
            // shown instead.
            return string.IsNullOrEmpty(text) || text.StartsWith("[") ? biome.ToString() : text;
        }
    }

    /// <summary>What the lookout remembers between glances, one boat's worth. Kept out of the save.</summary>
    internal sealed class SeaWatch
    {
        /// <summary>Weather already called out. Said is not said again until it stops.</summary>
        internal bool SaidStorm;
        /// <summary>
        /// Each flag is reset by Due as soon as its condition stops, allowing the next spell to be
        /// called.
        /// </summary>
        internal bool SaidFog;
        internal bool SaidNight;
        internal bool SaidFair;
        internal bool SaidHeadwind;
        /// <summary>
        /// Far in the past, so the first threat or shallows is urgent at once.
        /// </summary>
        internal float UrgentAt = -999f;
        /// <summary>
        /// Negative means no chatter is scheduled; Due schedules the first and stays silent that
        /// glance.
        /// </summary>
        internal float ChatterAt = -1f;
        /// <summary>
        /// The last land called, so the same biome ahead is not announced twice running.
        /// </summary>
        internal string LastLand = string.Empty;
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers.Life;

namespace Jalnolor.Villagers
{
    /// <summary>
    /// Skills that build with use.
    /// </summary>
    internal sealed class VillagerSkills : MonoBehaviour
    {
        /// <summary>
        /// A stable hash, so every peer and every run reads the record under the same key. Changing
        /// the string orphans existing records.
        /// </summary>
        internal static readonly int SkillsKey = "jalnolor.skills.v1".GetStableHashCode();

        // Decoded skill records by villager, so a fight's strikes do not decode the record each time.
        private static readonly Dictionary<ZDOID, Held> Cache = new Dictionary<ZDOID, Held>();

        /// <summary>
        /// A villager's decoded record, and what has been studied since it was last written.
        /// </summary>
        private sealed class Held
        {
            /// <summary>The exact record text behind <see cref="Record"/> - changes when a peer's write lands.</summary>
            internal string From;
            /// <summary>The record as it stood when last read off the face of the ZDO.</summary>
            internal Dictionary<Skill, double> Record;
            /// <summary>What was last read for display - the record with everything studied since added on.</summary>
            internal Dictionary<Skill, double> Merged;
            /// <summary>Studied and not yet written.</summary>
            internal readonly Dictionary<Skill, double> Pending = new Dictionary<Skill, double>();
        }

        static VillagerSkills()
        {
            // ZDOIDs belong to one world, so the cache is emptied whenever the world resets.
            WorldScoped.OnReset(Cache.Clear);
        }

        /// <summary>How often what has been studied is written to the records.</summary>
        private const float FlushSeconds = 5f;
        private Cadence _flush;

        internal static void Register(GameObject host) => host.AddComponent<VillagerSkills>();

        private void Update()
        {
            // Strikes only add to Pending; the record itself is written at most once every
            // FlushSeconds.
            if (!_flush.Due) return;
            _flush.Rearm(FlushSeconds);
            FlushAll();
        }

        /// <summary>The villager's studied levels - the record with anything studied since added on.</summary>
        internal static Dictionary<Skill, double> Of(ZDO zdo)
        {
            if (zdo == null) return new Dictionary<Skill, double>();
            Held held = HeldFor(zdo);
            // Merged is rebuilt only after it has been cleared. The dictionary returned is the
            // cached one, so callers must not change it.
            if (held.Merged == null)
            {
                held.Merged = new Dictionary<Skill, double>(held.Record);
                foreach (KeyValuePair<Skill, double> skill in held.Pending)
                {
                    // A skill with nothing recorded starts from 0, and the pending XP is added
                    // onto that.
                    held.Merged.TryGetValue(skill.Key, out double level);
                    held.Merged[skill.Key] = level + skill.Value;
                }
            }
            return held.Merged;
        }

        /// <summary>The kept decoding of the record - decoded again only when the record's text changes.</summary>
        private static Held HeldFor(ZDO zdo)
        {
            string text = zdo.GetString(SkillsKey, string.Empty);
            if (!Cache.TryGetValue(zdo.m_uid, out Held held))
            {
                // Trim removes only entries with nothing pending, so the cache can stay above 512
                // while many villagers have unwritten XP.
                if (Cache.Count > 512) Trim();
                held = new Held();
                Cache[zdo.m_uid] = held;
            }
            // The cheap reference check skips the string compare when the text is the same
            // instance. Decoding happens only when the text really differs.
            if (held.Record == null || !ReferenceEquals(held.From, text) && held.From != text)
            {
                held.From = text;
                held.Record = SkillRules.Decode(text);
                held.Merged = null;  // what is pending on top of what was just read, read again
            }
            return held;
        }

        private static void Trim()
        {
            // Never what gaining may still be added to.
            List<ZDOID> spare = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, Held> entry in Cache)
            {
                if (entry.Value.Pending.Count == 0) spare.Add(entry.Key);
            }
            // Entries are removed after the loop, since changing a Dictionary while enumerating it
            // throws.
            foreach (ZDOID id in spare) Cache.Remove(id);
        }

        /// <summary>
        /// A skill with no entry counts as level 0.
        /// </summary>
        internal static int Level(ZDO zdo, Skill skill) => Of(zdo).TryGetValue(skill, out double xp) ? LevelOf(xp) : 0;
        internal static int LevelOf(double xp) => SkillRules.Level(xp, ModConfig.SkillLevelCap.Value,
            ModConfig.SkillXpBase.Value, ModConfig.SkillXpExponent.Value);
        internal static int Overall(ZDO zdo) => SkillRules.Overall(Of(zdo), ModConfig.SkillLevelCap.Value,
            ModConfig.SkillXpBase.Value, ModConfig.SkillXpExponent.Value);

        /// <summary>The multiplier the skill puts on damage done and on work: 1 with skills off or no
        /// record.</summary>
        internal static float Factor(Villager villager, Skill skill)
        {
            if (!ModConfig.SkillsEnabled.Value || villager == null) return 1f;
            ZDO zdo = Records.ZdoOf(villager);
            // The skill's own factor is multiplied by the life factor, so the result can differ
            // from 1 even at level 0.
            return zdo == null
                ? 1f
                : SkillRules.WorkFactor(Level(zdo, skill), ModConfig.SkillLevelCap.Value, ModConfig.SkillWorkBonusAtCap.Value)
                    * VillagerLife.WorkFactor(villager, (int)skill);
        }

        /// <summary>How far the skill has come - 0 at nothing, 1 at the cap.</summary>
        internal static float Share(Villager villager, Skill skill)
        {
            if (!ModConfig.SkillsEnabled.Value || villager == null) return 0f;
            ZDO zdo = Records.ZdoOf(villager);
            int cap = ModConfig.SkillLevelCap.Value;
            // A cap of 0 or below gives 0 instead of dividing by it. For example, level 20 under a
            // cap of 50 gives 0.4, and a level above the cap is clamped to 1.
            return zdo == null || cap <= 0 ? 0f : Mathf.Clamp01((float)Level(zdo, skill) / cap);
        }

        /// <summary>Which skill a game skill counts toward, or null for one that counts toward none.</summary>
        internal static Skill? ForGameSkill(Skills.SkillType type)
        {
            switch (type)
            {
                case Skills.SkillType.Bows: case Skills.SkillType.Crossbows:
                    return Skill.Hunting;
                case Skills.SkillType.Swords: case Skills.SkillType.Knives: case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms: case Skills.SkillType.Spears: case Skills.SkillType.Blocking:
                case Skills.SkillType.Axes: case Skills.SkillType.ElementalMagic: case Skills.SkillType.BloodMagic:
                case Skills.SkillType.Unarmed:
                    return Skill.Fighting;
                // Game skills not listed here, woodcutting among them, count toward nothing.
                case Skills.SkillType.Pickaxes:
                    return Skill.Mining;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The result is built from Of, so XP studied but not yet flushed is carried along.
        /// </summary>
        internal static string Encoded(ZDO zdo) => SkillRules.Encode(Of(zdo));

        /// <summary>Studies something, scaled by the configured rate and by how the villager learns.</summary>
        internal static void Gain(Villager villager, Skill skill, double xp)
        {
            if (villager == null || xp <= 0 || !ModConfig.SkillsEnabled.Value) return;
            // For example, 1 XP at rate 2 with Learning 1.5 studies 3.
            Add(Records.ZdoOf(villager), villager.DisplayName(), skill, xp * ModConfig.SkillXpRate.Value
                * VillagerLife.Learning(villager, (int)skill));
        }

        /// <summary>A blow struck by a villager: bows and crossbows count toward Hunting, everything
        /// else toward Fighting. The skill raises the blow's damage, and a blow that did damage studies
        /// that skill.</summary>
        internal static void Struck(HitData hit)
        {
            if (hit == null || !ModConfig.SkillsEnabled.Value) return;
            Character attacker = hit.GetAttacker();
            Villager villager;
            if (attacker == null || !attacker.TryGetComponent(out villager)) return;
            try
            {
                // Only the attacker's owner scales the blow and studies it, so each blow counts
                // once across peers.
                if (!attacker.TryGetComponent(out ZNetView view) || !view.IsValid() || !view.IsOwner()) return;
                // Only bows and crossbows go to Hunting; every other blow, pickaxes included, goes
                // to Fighting.
                Skill skill = hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows
                    ? Skill.Hunting
                    : Skill.Fighting;
                float factor = Factor(villager, skill);
                // Damage is only ever raised: a factor at or below 1 leaves the blow as it is.
                if (factor > 1f) hit.m_damage.Modify(factor);
                // The check runs after scaling, and any damaging blow studies a flat 1 XP whatever
                // its size.
                if (hit.GetTotalDamage() > 0)
                {
                    Gain(villager, skill, 1.0);
                }
            }
            catch (Exception exception)
            {
                Chatter.Warn("[skills] strike", "[skills] a blow's skill could not be read: " + exception.Message);
            }
        }

        /// <summary>Studies Fighting for being hit - at half what a landed blow studies, and nothing
        /// unless the hit came from someone and did damage.</summary>
        internal static void Hurt(Villager villager, HitData hit)
        {
            if (villager == null || hit == null || !ModConfig.SkillsEnabled.Value) return;
            if (hit.GetAttacker() == null || hit.GetTotalDamage() <= 0) return;
            // Gain ends in Add, which drops the XP on any peer that does not own the villager's
            // record.
            Gain(villager, Skill.Fighting, 0.5);
        }

        /// <summary>Studies a kill by its trophy's XP, times the count. Only the record's owner studies,
        /// and what is studied is written to the record at once. Returns the XP studied.</summary>
        internal static double Study(ZDO zdo, string name, Skill skill, string trophy, int count)
        {
            if (zdo == null || !zdo.IsOwner() || !ModConfig.SkillsEnabled.Value || count <= 0) return 0;
            List<double> tier = new List<double>();
            for (int i = 0; i < ModConfig.TrophyXpTier.Length; i++)
                tier.Add(ModConfig.TrophyXpTier[i] == null ? 0 : ModConfig.TrophyXpTier[i].Value);
            // Learning is not applied here. For example, 10 trophy XP at rate 1.5 times a count of
            // 2 studies 30.
            double xp = TrophyTable.Xp(trophy, tier, ModConfig.TrophyXpBoss.Value) * ModConfig.SkillXpRate.Value * count;
            if (xp <= 0) return 0;
            Add(zdo, name, skill, xp);
            Flush(zdo);   // study straight onto the record
            return xp;
        }

        private static void Add(ZDO zdo, string name, Skill skill, double xp)
        {
            if (zdo == null || !zdo.IsOwner() || xp <= 0) return;
            Held held = HeldFor(zdo);
            // The level before is read from the merged view, pending included, before this XP
            // joins Pending.
            int before = LevelOf(Of(zdo).TryGetValue(skill, out double was) ? was : 0d);
            held.Pending[skill] = (held.Pending.TryGetValue(skill, out double pending) ? pending : 0d) + xp;
            held.Merged = null;  // read again the next time something is read
            int after = LevelOf(was + xp);
            // A gain that spans several levels logs and remembers once, naming only the level
            // reached.
            if (after > before)
            {
                ChronicleLog.Event(ColonyMembership.GetColony(zdo), $"{name} reached {skill} {after}");
                VillagerLife.Remember(zdo, MemoryKind.Proud, skill.ToString().ToLowerInvariant());
            }
        }

        /// <summary>Writes everything studied so far, leaving whatever a peer wrote meanwhile.</summary>
        internal static void FlushAll()
        {
            List<ZDOID> spare = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, Held> entry in Cache)
            {
                if (entry.Value.Pending.Count == 0) continue;
                ZDO zdo = Records.Zdo(entry.Key);
                // If the ZDO is gone, the entry is dropped and its pending XP with it.
                if (zdo == null) { spare.Add(entry.Key); continue; }  // the record went with its villager
                Flush(zdo);
            }
            foreach (ZDOID id in spare) Cache.Remove(id);
        }

        private static void Flush(ZDO zdo)
        {
            // When ownership has moved away, Pending is kept and nothing is written.
            if (zdo == null || !zdo.IsOwner() || !Cache.TryGetValue(zdo.m_uid, out Held held)
                || held.Pending.Count == 0)
            {
                return;
            }
            // Folds in whatever the record holds now, so a peer's write is not overwritten.
            Dictionary<Skill, double> all = Of(zdo);
            zdo.Set(SkillsKey, SkillRules.Encode(all));
            // The text is read back rather than kept from Encode, so the next HeldFor sees the
            // same text and skips decoding.
            held.From = zdo.GetString(SkillsKey, string.Empty);  // our write, read back as it now stands
            // The record is copied because `all` is the Merged dictionary that Of hands to
            // callers.
            held.Record = new Dictionary<Skill, double>(all);
            held.Pending.Clear();
            held.Merged = null;
        }
    }
}

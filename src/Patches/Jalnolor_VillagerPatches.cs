/*
 * Harmony patches on game classes, each acting only on characters that carry a Villager component.
 * The arrow patch turns a villager's plain bow or crossbow shot into direct damage when Archery
 * finds a clear line. Other patches set deck-relative position and motion for villagers pinned by
 * DeckHold, keep unkillable party members alive, and limit animation trigger RPCs to nearby peers.
 * The rest repaint attachments, record deaths, hide labels, ignore ship bumps, report stops and
 * flush logs on save. Several bodies run through Guarded.Watch or Guarded.Decide, each with a
 * label naming the patched method.
 */
using HarmonyLib;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Net;
using Jalnolor.Party;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Patches
{
    /// <summary>A villager's plain bow or crossbow shot at an enemy it is aiming at lands directly
    /// when the line is clear, instead of flying as an arrow.</summary>
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class VillagerArrowPatch
    {
        /// <summary>
        /// Returning true lets FireProjectileBurst fly a normal arrow. Each early check therefore
        /// falls back to the game's own shot: config off, not a villager, no live aim, or a target
        /// that is not an enemy.
        /// </summary>
        private static bool Prefix(Attack __instance)
        {
            if (!ModConfig.VillagerArrowsHitDirectly.Value) return true;
            Humanoid shooter = __instance.m_character;
            Villager villager;
            if (shooter == null || !shooter.TryGetComponent(out villager)) return true;
            Character target = Archery.AimOf(shooter);
            if (target == null) return true;
            if (!BaseAI.IsEnemy(shooter, target)) return true;
            // Set once damage has been dealt. If a later step throws, the prefix still skips the
            // original, so the target is not hit a second time by a real arrow.
            bool landed = false;
            try
            {
                if (!Plain(__instance)) return true;
                Strike(__instance, shooter, target, ref landed);
                // Skipping the original means no projectile spawns, even when Strike found the
                // line blocked and dealt nothing.
                return false;
            }
            catch (System.Exception e)
            {
                Chatter.Warn("[arrow] direct", "[arrow] a villager's shot fell back to a flying arrow: " + e.Message);
                return !landed;
            }
        }

        /// <summary>A bow or crossbow whose projectile neither splashes, spawns anything nor drops back an item.</summary>
        private static bool Plain(Attack attack)
        {
            // A weapon without shared data, or any skill other than Bows or Crossbows, keeps the
            // flying arrow.
            ItemDrop.ItemData weapon = attack.m_weapon;
            if (weapon?.m_shared == null) return false;
            Skills.SkillType skill = weapon.m_shared.m_skillType;
            if (skill != Skills.SkillType.Bows && skill != Skills.SkillType.Crossbows) return false;
            GameObject prefab = Flying(attack);
            Projectile projectile;
            if (prefab == null || !prefab.TryGetComponent(out projectile)) return false;
            // Splash, spawn-on-hit or item respawn all keep the flying arrow, because Strike
            // applies only damage and the hit effects.
            return projectile.m_aoe <= 0f && projectile.m_spawnOnHit == null && !projectile.m_respawnItemOnHit;
        }

        /// <summary>The projectile the shot would fly: the ammo's own, else the attack's.</summary>
        private static GameObject Flying(Attack attack)
        {
            // The ammo's projectile wins when it has one; otherwise the attack's own prefab is
            // used.
            ItemDrop.ItemData ammo = attack.m_ammoItem;
            GameObject fromAmmo = ammo?.m_shared?.m_attack?.m_attackProjectile;
            return fromAmmo != null ? fromAmmo : attack.m_attackProjectile;
        }

        private static void Strike(Attack attack, Humanoid shooter, Character target, ref bool landed)
        {
            ItemDrop.ItemData weapon = attack.m_weapon;
            ItemDrop.ItemData ammo = attack.m_ammoItem;
            Vector3 from;
            Vector3 aimDir;
            // The line test starts from the same spawn point a real projectile would use.
            attack.GetProjectileSpawnPoint(out from, out aimDir);
            Vector3 aimAt;
            string stoppedBy;
            if (!Archery.ClearShot(from, target, out aimAt, out stoppedBy))
            {
                // A blocked shot is only tallied: no damage and no effects follow.
                Archery.Shot(shooter, stoppedBy);
                return;
            }
            Archery.Shot(shooter, null);
            // The random skill roll is scaled by draw percentage for drawn bows, so a half-drawn
            // bow gives about half the damage and push.
            float factor = shooter.GetRandomSkillFactor(weapon.m_shared.m_skillType);
            if (attack.m_bowDraw) factor *= attack.m_attackDrawPercentage;
            Vector3 dir = (aimAt - from).normalized;
            // At least one hit lands even when the attack lists zero projectiles.
            int count = Mathf.Max(1, attack.m_projectiles);
            for (int n = 0; n < count; n++)
            {
                // The burst stops early if a hit killed or destroyed the target.
                if (target == null || target.IsDead()) return;
                HitData hit = Blow(attack, shooter, weapon, ammo, factor);
                hit.m_point = aimAt;
                hit.m_dir = dir;
                // Set before Damage, so an exception thrown inside Damage still counts the hit as
                // dealt.
                landed = true;
                target.Damage(hit);
            }
            GameObject prefab = Flying(attack);
            Projectile projectile;
            if (prefab != null && prefab.TryGetComponent(out projectile))
            {
                // Hit effects play once at the aim point, turned to face back along the shot.
                projectile.m_hitEffects.Create(aimAt, Quaternion.LookRotation(-dir), null, 1f, -1, default(ZDOID));
            }
        }

        /// <summary>The hit a flying arrow would have carried: weapon and ammo damage, push, status effect.</summary>
        private static HitData Blow(Attack attack, Humanoid shooter, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, float factor)
        {
            // Copies the weapon's tier, push, backstab, stagger, skill and quality fields, as a
            // flying arrow's hit would carry them.
            HitData hit = new HitData
            {
                m_toolTier = (short)weapon.m_shared.m_toolTier,
                m_pushForce = weapon.m_shared.m_attackForce * attack.m_forceMultiplier,
                m_backstabBonus = weapon.m_shared.m_backstabBonus,
                m_staggerMultiplier = attack.m_staggerMultiplier,
                m_skillLevel = shooter.GetSkillLevel(weapon.m_shared.m_skillType),
                m_itemLevel = (short)weapon.m_quality,
                m_itemWorldLevel = (byte)weapon.m_worldLevel,
                m_blockable = weapon.m_shared.m_blockable,
                m_dodgeable = weapon.m_shared.m_dodgeable,
                m_skill = weapon.m_shared.m_skillType,
                m_skillRaiseAmount = attack.m_raiseSkillAmount,
                m_healthReturn = attack.m_attackHealthReturnHit,
                m_eitrAdd = attack.m_attackEitrAdd,
                m_variant = weapon.m_shared.m_hitVariant,
                m_ranged = true
            };
            hit.m_damage.Add(weapon.GetDamage(), 1);
            // A chance of 1 or more skips the roll; otherwise Random.value must fall below the
            // chance.
            if (weapon.m_shared.m_attackStatusEffect != null
                && (weapon.m_shared.m_attackStatusEffectChance >= 1f || Random.value < weapon.m_shared.m_attackStatusEffectChance))
            {
                hit.m_statusEffectHash = weapon.m_shared.m_attackStatusEffect.NameHash();
            }
            hit.SetAttacker(shooter);
            hit.m_hitType = HitData.HitType.EnemyHit;
            if (ammo != null)
            {
                // Ammo damage and push add to the weapon's. Example: weapon force 10 × multiplier
                // 1 plus ammo force 5, at factor 0.8, gives push (10 + 5) × 0.8 = 12.
                hit.m_damage.Add(ammo.GetDamage(), 1);
                hit.m_pushForce += ammo.m_shared.m_attackForce;
                if (ammo.m_shared.m_attackStatusEffect != null
                    && (ammo.m_shared.m_attackStatusEffectChance >= 1f || Random.value < ammo.m_shared.m_attackStatusEffectChance))
                {
                    // A rolled ammo status effect replaces the weapon's, along with its hit
                    // variant.
                    hit.m_statusEffectHash = ammo.m_shared.m_attackStatusEffect.NameHash();
                    hit.m_variant = ammo.m_shared.m_hitVariant;
                }
                // Ammo can only turn blockable or dodgeable off, never back on.
                if (!ammo.m_shared.m_blockable) hit.m_blockable = false;
                if (!ammo.m_shared.m_dodgeable) hit.m_dodgeable = false;
            }
            hit.m_pushForce *= factor;
            // The skill factor scales damage here, after the push was scaled above.
            attack.ModifyDamage(hit, factor);
            shooter.GetSEMan().ModifyAttack(weapon.m_shared.m_skillType, ref hit);
            return hit;
        }
    }

    /// <summary>Items attached to a villager are repainted with its skin.</summary>
    [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
    internal static class VillagerAttachmentPatch
    {
        private static void Postfix(VisEquipment __instance, GameObject __result) =>
            Guarded.Watch("VisEquipment.AttachItem", () => Paint(__instance, __result));

        /// <summary>
        /// Looks up the hierarchy, so items attached under any child of a villager are repainted
        /// too.
        /// </summary>
        private static void Paint(VisEquipment __instance, GameObject __result)
        {
            if (__result == null || __instance == null) return;
            if (__instance.GetComponentInParent<Villager>() == null) return;
            VillagerSkin.Repaint(__result, null);
        }
    }

    /// <summary>The owner records a villager's death.</summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class VillagerDeathPatch
    {
        private static void Prefix(Character __instance) =>
            Guarded.Watch("Character.OnDeath", () => Fell(__instance));

        private static void Fell(Character __instance)
        {
            if (__instance == null) return;
            Villager villager;
            if (!__instance.TryGetComponent(out villager)) return;
            ZNetView nview;
            // Peers that do not own the villager's network view skip the record.
            if (!__instance.TryGetComponent(out nview) || !nview.IsValid() || !nview.IsOwner()) return;
            VillagerDown.Record(villager, __instance);
        }
    }

    /// <summary>A villager held on deck, or with a kinematic body, skips the character's own motion.</summary>
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class VillagerKinematicMotionPatch
    {
        private static bool Prefix(Character __instance) =>
            Guarded.Decide<Character, Character>("Character.UpdateMotion", Deciding, __instance, __instance, true);

        /// <summary>
        /// False skips UpdateMotion: for any character DeckHold pins, and for villagers whose
        /// rigidbody is kinematic.
        /// </summary>
        private static bool Moves(Character __instance)
        {
            if (DeckHold.Pin(__instance)) return false;
            Villager villager;
            bool kinematicVillager = __instance != null && __instance.m_body != null && __instance.m_body.isKinematic
                && __instance.TryGetComponent(out villager);
            return !kinematicVillager;
        }

        /// <summary>
        /// The delegate is built once and reused for every call, ignoring its second argument.
        /// </summary>
        private static readonly System.Func<Character, Character, bool> Deciding =
            (character, unused) => Moves(character);
    }

    /// <summary>Hides the enemy hud label of villagers the labels say to hide.</summary>
    [HarmonyPatch(typeof(EnemyHud), "TestShow")]
    internal static class VillagerLabelPatch
    {
        /// <summary>
        /// Harmony skips this patch when EnemyHud has no TestShow method.
        /// </summary>
        private static bool Prepare() => AccessTools.Method(typeof(EnemyHud), "TestShow") != null;

        private static void Postfix(Character c, ref bool __result)
        {
            // Can only hide a label the game would show, never reveal one.
            if (__result && VillagerLabels.Hides(c)) __result = false;
        }
    }

    /// <summary>A villager bumping a ship does not count as an impact on it.</summary>
    [HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
    internal static class VillagerShipImpactPatch
    {
        private static bool Prefix(ImpactEffect __instance, Collision info) =>
            Guarded.Decide<ImpactEffect, Collision>("ImpactEffect.OnCollisionEnter", Deciding, __instance, info, true);

        /// <summary>
        /// Answers false only when the effect belongs to a ship and the colliding object belongs to
        /// a villager.
        /// </summary>
        private static bool Counts(ImpactEffect effect, Collision info)
        {
            if (effect == null || info == null || info.collider == null) return true;
            if (effect.GetComponentInParent<Ship>() == null) return true;
            return info.collider.GetComponentInParent<Villager>() == null;
        }

        private static readonly System.Func<ImpactEffect, Collision, bool> Deciding =
            (effect, info) => Counts(effect, info);
    }

    /// <summary>A villager held on deck reports its position relative to the ship.</summary>
    [HarmonyPatch(typeof(Character), "GetRelativePosition")]
    internal static class VillagerShipParentPatch
    {
        private static void Postfix(Character __instance, ref bool __result, ref ZDOID parent, ref string attachJoint,
            ref Vector3 relativePos, ref Quaternion relativeRot, ref Vector3 relativeVel)
        {
            // Acts only when the game found no parent of its own and DeckHold is holding this
            // character.
            if (__result || !DeckHold.Holds(__instance)) return;
            ZDOID ship;
            Vector3 position;
            Quaternion rotation;
            Vector3 velocity;
            // Leaves the game's answer alone when DeckHold cannot give a ship-relative pose.
            if (!DeckHold.RelativeTo(__instance, out ship, out position, out rotation, out velocity)) return;
            parent = ship;
            attachJoint = string.Empty;
            relativePos = position;
            relativeRot = rotation;
            relativeVel = velocity;
            __result = true;
        }
    }

    /// <summary>Notes every stop of an AI and tells a villager's walk it halted.</summary>
    [HarmonyPatch(typeof(BaseAI), "StopMoving")]
    internal static class VillagerStopWitnessPatch
    {
        /// <summary>
        /// Runs for every AI. VillagerWalk.Of can return null, so non-villagers only reach the
        /// witness.
        /// </summary>
        private static void Prefix(BaseAI __instance)
        {
            StopWitness.Saw(__instance);
            VillagerWalk.Of(__instance)?.Halted();
        }
    }

    /// <summary>A villager's animation triggers go only to nearby peers and the local session.</summary>
    [HarmonyPatch(typeof(ZSyncAnimation), "SetTrigger", new System.Type[] { typeof(string) })]
    internal static class VillagerTriggerRangePatch
    {
        private static bool Prefix(ZSyncAnimation __instance, string name)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return true;
            if (__instance.GetComponent<Villager>() == null) return true;
            // With no peer list, the original broadcast runs instead.
            System.Collections.Generic.List<long> peers = Nearby.Peers(__instance.transform.position, 150f);
            if (peers == null) return true;
            foreach (long peer in peers) __instance.m_nview.InvokeRPC(peer, "SetTrigger", name);
            // The local session is sent the trigger too, so this peer's own animator still plays
            // it.
            __instance.m_nview.InvokeRPC(ZDOMan.GetSessionID(), "SetTrigger", name);
            return false;
        }
    }

    /// <summary>A party member whose party makes it unkillable is in god mode.</summary>
    [HarmonyPatch(typeof(Character), "InGodMode")]
    internal static class VillagerUnkillablePatch
    {
        /// <summary>
        /// Only turns false into true; a character already in god mode is left alone.
        /// </summary>
        private static void Postfix(Character __instance, ref bool __result)
        {
            if (__result || __instance == null) return;
            Villager villager;
            if (!__instance.TryGetComponent(out villager)) return;
            VillagerState state = villager.State;
            __result = state.IsValid && state.InAParty && state.PartyFacts.Unkillable;
        }
    }

    /// <summary>An unkillable party member gets back any health lost to damage.</summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class VillagerUnhurtPatch
    {
        private static void Prefix(Character __instance, out float __state)
        {
            // -1 means no restore. Players and mortal villagers keep that value, so the postfix
            // does nothing for them.
            __state = -1f;
            if (__instance == null || __instance.IsPlayer()) return;
            Villager villager;
            if (!__instance.TryGetComponent(out villager)) return;
            VillagerState state = villager.State;
            if (state.IsValid && state.InAParty && state.PartyFacts.Unkillable) __state = __instance.GetHealth();
        }

        private static void Postfix(Character __instance, float __state)
        {
            if (__state <= 0f || __instance == null || __instance.IsDead()) return;
            // Only raises health back to the earlier value; healing within ApplyDamage is kept,
            // and the dead stay dead.
            if (__instance.GetHealth() < __state) __instance.SetHealth(__state);
        }
    }

    /// <summary>A living villager's visible equipment is not set up by the humanoid.</summary>
    [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    internal static class VillagerVisEquipmentPatch
    {
        private static bool Prefix(Humanoid __instance, bool isRagdoll)
        {
            // Ragdolls and non-villagers still run the humanoid's own setup.
            if (isRagdoll || __instance == null) return true;
            Villager villager;
            return !__instance.TryGetComponent(out villager);
        }
    }

    /// <summary>Chronicles and villager skills are flushed when the world is saved.</summary>
    [HarmonyPatch(typeof(ZNet), "SaveWorld")]
    internal static class ZNetSaveWorldPatch
    {
        private static void Prefix()
        {
            // Chronicles are flushed first, then villager skills, each in its own guarded call.
            Guarded.Watch("ZNet.SaveWorld", ChronicleLog.FlushAll);
            Guarded.Watch("ZNet.SaveWorld skills", VillagerSkills.FlushAll);
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers
{
    /// <summary>What a fallen villager leaves behind - a body variant that dresses as the villager.</summary>
    internal static class VillagerRagdoll
    {
        internal const string PrefabName = "Jalnolor_VillagerRagdoll";

        /// <summary>How long a fallen villager's body is kept. This long is also how long a dead
        /// colonist can be revived.</summary>
        internal static float LingerSeconds => ModConfig.ReviveSeconds.Value;

        /// <summary>
        /// Swaps the villager's death effects for the Player prefab's: its sound effects as they are,
        /// and in place of its ragdoll a copy that lingers as long as a colonist can be revived. The
        /// death animation is switched off, so the villager goes straight to the body.
        /// </summary>
        internal static void Give(Humanoid villager)
        {
            // Looked up live rather than from a stored handle - a handle taken while the prefab was
            // still being registered stays empty all session.
            GameObject player = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("Player")
                : null;
            // The live scene can be missing or lack the prefab this early, so Jotunn's own
            // registry is asked as well.
            if (player is null) player = global::Jotunn.Managers.PrefabManager.Instance?.GetPrefab("Player");
            if (player == null || !player.TryGetComponent<Player>(out Player source))
            {
                Core.Log.Warning("[villager] no Player prefab to take a ragdoll from; a villager still vanishes when it falls");
                return;
            }

            List<EffectList.EffectData> effects = new List<EffectList.EffectData>();
            // The names the villager's death effects had before; they are kept only for the log
            // line.
            List<string> was = new List<string>();
            foreach (EffectList.EffectData theirs in villager.m_deathEffects.m_effectPrefabs)
            {
                if (theirs?.m_prefab != null) was.Add(theirs.m_prefab.name);
            }
            foreach (EffectList.EffectData theirs in source.m_deathEffects.m_effectPrefabs)
            {
                if (theirs?.m_prefab == null) continue;
                // Effects other than the ragdoll stay only when they carry a ZSFX, inactive
                // children included, so only the sounds come over.
                if (theirs.m_prefab.GetComponent<Ragdoll>() == null)
                {
                    if (theirs.m_prefab.GetComponentInChildren<ZSFX>(true) != null) effects.Add(theirs);
                    continue;
                }
                // Every villager shares this one body prefab, cloned from the first ragdoll seen;
                // a null means that ragdoll entry is dropped.
                GameObject rig = Body(theirs.m_prefab);
                if (rig == null) continue;
                // Every setting but the prefab is copied, so the body spawns the way the player's
                // ragdoll would.
                effects.Add(new EffectList.EffectData
                {
                    m_prefab = rig,
                    m_enabled = theirs.m_enabled,
                    m_variant = theirs.m_variant,
                    m_attach = theirs.m_attach,
                    m_follow = theirs.m_follow,
                    m_inheritParentRotation = theirs.m_inheritParentRotation,
                    m_inheritParentScale = theirs.m_inheritParentScale,
                    m_multiplyParentVisualScale = theirs.m_multiplyParentVisualScale,
                    m_randomRotation = theirs.m_randomRotation,
                    m_scale = theirs.m_scale,
                    m_childTransform = theirs.m_childTransform,
                });
            }
            // Without a body among them the villager's own death effects are left as they were.
            if (!effects.Exists(e => e.m_prefab != null && e.m_prefab.name == PrefabName))
            {
                Core.Log.Warning("[villager] the Player prefab has no ragdoll among its death effects; keeping the rig's");
                return;
            }
            // The list is replaced whole: the villager's own earlier death effects, sound or not,
            // are gone from here on.
            villager.m_deathEffects = new EffectList { m_effectPrefabs = effects.ToArray() };
            Core.Log.Info($"[villager] death animation was {villager.m_deathAnimation} (delay {villager.m_deathAnimationStartDelay:0.##}s), now off - straight to the body");
            // The animation is turned off only once a body is certain to be spawned.
            villager.m_deathAnimation = false;
            Core.Log.Info(
                "[villager] death leaves a body: was [" + string.Join(", ", was) +
                "], now [" + string.Join(", ", effects.ConvertAll(e => e.m_prefab.name)) + "]");
        }

        /// <summary>The villager's body prefab, cloned once from the given ragdoll: it lingers for the
        /// revive window and drops nothing.</summary>
        private static GameObject Body(GameObject source)
        {
            // Later calls get the registered clone back, so the ttl below is set once, at
            // creation.
            GameObject existing = global::Jotunn.Managers.PrefabManager.Instance.GetPrefab(PrefabName);
            if (existing != null) return existing;
            GameObject body = global::Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
            if (body == null) return null;
            Ragdoll ragdoll = body.GetComponent<Ragdoll>();
            Core.Log.Info($"[villager] body from '{source.name}': ttl was {ragdoll.m_ttl:0}s, now ReviveSeconds ({LingerSeconds:0}s, set on each body)");
            // A ReviveSeconds change after this still reaches each body, because Dress re-arms the
            // timer from the live value.
            ragdoll.m_ttl = LingerSeconds;
            ragdoll.m_dropItems = false;
            global::Jotunn.Managers.PrefabManager.Instance.AddPrefab(body);
            return body;
        }

        /// <summary>
        /// A villager's fallen body wears the villager: the model, skin and hair colours, hair and
        /// beard, and what was worn - all read from the villager's own record.
        /// </summary>
        internal static void Dress(Character fallen, Ragdoll ragdoll)
        {
            // Ragdolls of anything that is not a villager are left untouched.
            if (fallen == null || ragdoll == null || !fallen.TryGetComponent<Villager>(out Villager villager)) return;
            ZDO record = Records.ZdoOf(fallen);
            ZNetView view = ragdoll.GetComponent<ZNetView>();
            if (record == null || view == null || !view.IsValid() ||
                !ragdoll.TryGetComponent<VisEquipment>(out VisEquipment vis)) return;
            // Only the peer that owns the body re-arms its removal.
            if (view.IsOwner())
            {
                // The body lingers the full revive window from now on. DestroyNow is the same
                // removal the ragdoll's own lifetime finish makes.
                ragdoll.CancelInvoke("DestroyNow");
                // Repeating every second after the window keeps calling DestroyNow until the body
                // is gone.
                ragdoll.InvokeRepeating("DestroyNow", LingerSeconds, 1f);
            }
            // A hair or beard item of 0 counts as none, and the body's own record is flagged to
            // match.
            view.GetZDO().Set(ZDOVars.s_noHair, record.GetInt(ZDOVars.s_hairItem, 0) == 0);
            view.GetZDO().Set(ZDOVars.s_noBeard, record.GetInt(ZDOVars.s_beardItem, 0) == 0);
            int hair = record.GetInt(ZDOVars.s_hairItem, 0);
            int beard = record.GetInt(ZDOVars.s_beardItem, 0);
            vis.SetModel(record.GetInt(ZDOVars.s_modelIndex, 0));
            vis.SetSkinColor(record.GetVec3(ZDOVars.s_skinColor, Vector3.one));
            vis.SetHairColor(record.GetVec3(ZDOVars.s_hairColor, Vector3.one));
            vis.SetHairItem(hair);
            vis.SetBeardItem(beard);
            vis.SetHelmetItem(record.GetInt(ZDOVars.s_helmetItem, 0));
            vis.SetChestItem(record.GetInt(ZDOVars.s_chestItem, 0));
            vis.SetLegItem(record.GetInt(ZDOVars.s_legItem, 0));
            vis.SetShoulderItem(record.GetInt(ZDOVars.s_shoulderItem, 0), record.GetInt(ZDOVars.s_shoulderItemVariant, 0));
            vis.SetUtilityItem(record.GetInt(ZDOVars.s_utilityItem, 0));
        }
    }

    /// <summary>Dresses a villager's body once Valheim has created it.</summary>
    [HarmonyPatch(typeof(Humanoid), "OnRagdollCreated")]
    internal static class VillagerRagdollPatch
    {
        private static void Postfix(Humanoid __instance, Ragdoll ragdoll)
        {
            // The postfix runs for every humanoid; Dress filters out everything but villagers.
            Patches.Guarded.Watch("Humanoid.OnRagdollCreated", () => VillagerRagdoll.Dress(__instance, ragdoll));
        }
    }
}

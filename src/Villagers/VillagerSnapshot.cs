using System.Collections.Generic;
using HarmonyLib;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers.Life;
using UnityEngine;

namespace Jalnolor.Villagers
{
    /// <summary>
    /// What a villager is, taken apart from the simulation to be laid down and put back.
    /// </summary>
    internal static class VillagerSnapshot
    {
        /// <summary>A snapshot taken off a live villager: everything needed to make the same one
        /// again.</summary>
        internal sealed class Snapshot
        {
            internal string Name = string.Empty;
            internal Vector3 Home;
            internal int Stance;
            internal int Roles;
            internal int Closeness;
            internal string Queue = string.Empty;
            internal string PartyQueue = string.Empty;

            internal bool AppearanceRolled;
            internal int Model;
            internal Vector3 SkinColour;
            internal Vector3 HairColour;
            internal int Hair;
            internal int Beard;
            /// <summary>
            /// Seven slots, in the order RestoreWorn reads them: helmet, chest, legs, shoulder,
            /// utility, right hand, left hand.
            /// </summary>
            internal int[] Worn = new int[7];

            /// <summary>
            /// The taken villager's ZDOID. A restored villager gets a new ZDO; Token is what
            /// carries its identity over.
            /// </summary>
            internal ZDOID OldId = ZDOID.None;

            /// <summary>What the villager was carrying.</summary>
            internal string Bag = string.Empty;

            /// <summary>What the villager was wearing.</summary>
            internal string Gear = string.Empty;

            /// <summary>The villager's identity - the same villager again wherever it comes back.</summary>
            internal string Token = string.Empty;

            /// <summary>The skill record itself.</summary>
            internal string Skills = string.Empty;

            /// <summary>The colonist's own life record.</summary>
            internal string Life = string.Empty;
        }

        /// <summary>Takes a snapshot off a live villager, or null if it has no valid record.</summary>
        internal static Snapshot Take(GameObject villager)
        {
            if (villager == null) return null;
            ZNetView view = Records.View(villager);
            if (view == null || !view.IsValid()) return null;
            ZDO zdo = view.GetZDO();
            VillagerState state = new VillagerState(zdo);
            Snapshot snapshot = new Snapshot
            {
                Name = state.HasName ? state.Name : "A villager",
                Home = state.Home,
                Stance = (int)state.Stance,
                Roles = (int)state.PartyRoles,
                Closeness = (int)state.Closeness,
                Queue = JobQueueCodec.Encode(state.GetQueue()),
                PartyQueue = JobQueueCodec.Encode(state.GetPartyQueue()),
                AppearanceRolled = state.HasAppearance,
                Model = zdo.GetInt(ZDOVars.s_modelIndex, 0),
                SkinColour = zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one),
                HairColour = zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one),
                Hair = zdo.GetInt(ZDOVars.s_hairItem, 0),
                Beard = zdo.GetInt(ZDOVars.s_beardItem, 0),
                OldId = zdo.m_uid,
                Token = PersistentZdoReference.Get(zdo),
                Skills = VillagerSkills.Encoded(zdo),
                Life = zdo.GetString(VillagerLife.Key, string.Empty),
            };
            // Slot numbers are cast to WearSlot in the same 0-6 order the Worn array uses.
            for (int slot = 0; slot < 7; slot++)
            {
                snapshot.Worn[slot] = VillagerWardrobe.Worn(zdo, (WearSlot)slot);
            }
            VillagerLifecycle.TakeLoadedBag(villager, out string bag, out string gear);
            snapshot.Bag = bag;
            snapshot.Gear = gear;
            return snapshot;
        }

        /// <summary>Puts back what the villager wore, slot by slot.</summary>
        private static void RestoreWorn(VisEquipment vis, int[] worn)
        {
            // A worn array shorter than seven restores nothing at all, not part of it.
            if (worn == null || worn.Length < 7) return;
            vis.SetHelmetItem(worn[0]);
            vis.SetChestItem(worn[1]);
            vis.SetLegItem(worn[2]);
            // The shoulder variant is not kept in the snapshot, so it always comes back as 0.
            vis.SetShoulderItem(worn[3], 0);
            vis.SetUtilityItem(worn[4]);
            vis.SetRightItem(worn[5]);
            vis.SetLeftItem(worn[6]);
        }

        /// <summary>
        /// A snapshot built from the death record a villager leaves behind - everything it takes to be
        /// the same villager again.
        /// </summary>
        internal static Snapshot From(DeathRecord record)
        {
            if (record == null) return null;
            Snapshot snapshot = new Snapshot
            {
                Name = record.Name,
                Home = record.Home,
                Stance = record.Stance,
                Roles = record.Roles,
                Closeness = record.Closeness,
                Queue = record.Queue,
                PartyQueue = record.PartyQueue,
                AppearanceRolled = record.AppearanceRolled,
                Model = record.Model,
                SkinColour = record.SkinColour,
                HairColour = record.HairColour,
                Hair = record.Hair,
                Beard = record.Beard,
                OldId = record.OldId,
                Bag = record.Bag,
                Gear = record.Gear,
                Token = record.Token,
                Skills = record.Skills,
                Life = record.Life,
            };
            // Only as many slots as both arrays share are copied; the rest stay 0, and a null
            // array leaves all seven at 0.
            if (record.Worn != null)
                for (int i = 0; i < snapshot.Worn.Length && i < record.Worn.Length; i++)
                    snapshot.Worn[i] = record.Worn[i];
            return snapshot;
        }

        /// <summary>Writes a snapshot into a death record.</summary>
        internal static void Into(Snapshot who, DeathRecord record)
        {
            if (who == null || record == null) return;
            record.Name = who.Name;
            record.Home = who.Home;
            record.Stance = who.Stance;
            record.Roles = who.Roles;
            record.Closeness = who.Closeness;
            record.Queue = who.Queue;
            record.PartyQueue = who.PartyQueue;
            record.AppearanceRolled = who.AppearanceRolled;
            record.Model = who.Model;
            record.SkinColour = who.SkinColour;
            record.HairColour = who.HairColour;
            record.Hair = who.Hair;
            record.Beard = who.Beard;
            record.OldId = who.OldId;
            record.Bag = who.Bag;
            record.Gear = who.Gear;
            record.Token = who.Token;
            record.Skills = who.Skills;
            record.Life = who.Life;
            // Copies up to the shorter of the two arrays; any extra slots in the record are left
            // as they were.
            for (int i = 0; i < record.Worn.Length && i < who.Worn.Length; i++) record.Worn[i] = who.Worn[i];
        }

        /// <summary>Spawns a new villager from a snapshot and registers it with the colony: the same
        /// identity, skills, life, name, home, party settings, queues, bag, gear and - if it was ever
        /// rolled - appearance. Returns the villager, or null.</summary>
        internal static Villager Restore(Colony colony, Vector3 where, Snapshot who)
        {
            if (colony == null || who == null || ZNetScene.instance == null) return null;
            GameObject prefab = ZNetScene.instance.GetPrefab("Jalnolor_Villager");
            if (prefab == null) return null;
            GameObject guest = Object.Instantiate(prefab, where, Quaternion.identity);
            if (guest == null) return null;

            // Identity, skills and life are written before the villager joins its colony, so it
            // rejoins already carrying them.
            if (guest.TryGetComponent(out ZNetView spawnedView) && spawnedView.IsValid()
                && !string.IsNullOrEmpty(who.Token))
            {
                PersistentZdoReference.Adopt(spawnedView.GetZDO(), who.Token);
            }
            // An empty skills or life record leaves the spawned villager's own value in place.
            if (spawnedView != null && spawnedView.IsValid() && !string.IsNullOrEmpty(who.Skills))
            {
                spawnedView.GetZDO().Set(VillagerSkills.SkillsKey, who.Skills);
            }
            if (spawnedView != null && spawnedView.IsValid() && !string.IsNullOrEmpty(who.Life))
            {
                spawnedView.GetZDO().Set(VillagerLife.Key, who.Life);
            }

            // A villager the colony refuses is destroyed through ZNetScene, so its networked
            // object goes too.
            if (!guest.TryGetComponent<ZNetView>(out ZNetView view) || !view.IsValid()
                || !colony.Register(ColonyMemberKind.Villager, view))
            {
                Log.Error("A returning villager could not rejoin its colony; removing it.");
                ZNetScene.instance.Destroy(guest);
                return null;
            }
            ZDO zdo = view.GetZDO();
            VillagerState state = new VillagerState(zdo);
            state.SetName(who.Name);
            // A zero home is taken as never set, and the villager makes its home where it appears.
            state.SetHome(who.Home == Vector3.zero ? where : who.Home);
            // The stored ints are cast straight back to their enums, with no range check.
            state.SetStance((Party.Stance)who.Stance);
            state.SetPartyRoles((Party.PartyRole)who.Roles);
            state.SetCloseness((Party.Closeness)who.Closeness);
            state.SetQueue(JobQueueCodec.Decode(who.Queue));
            state.SetPartyQueue(JobQueueCodec.Decode(who.PartyQueue));
            VillagerInventory.SetStored(zdo, who.Bag);

            // What it wore comes back too. The appearance is only put back, and marked rolled, for a
            // villager whose appearance was ever rolled.
            GearStore.SetStored(zdo, who.Gear);
            // A villager never rolled keeps whatever look it spawned with, and stays unmarked.
            if (who.AppearanceRolled && guest.TryGetComponent(out VisEquipment vis))
            {
                vis.SetModel(who.Model);
                vis.SetSkinColor(who.SkinColour);
                vis.SetHairColor(who.HairColour);
                vis.SetHairItem(who.Hair);
                vis.SetBeardItem(who.Beard);
                RestoreWorn(vis, who.Worn);
                state.MarkAppearanceRolled();
            }

            // Null when the spawned object has no Villager component.
            return guest.TryGetComponent(out Villager villager) ? villager : null;
        }
    }
}

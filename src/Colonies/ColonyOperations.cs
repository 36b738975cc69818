using System;
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Net;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// The edits a player makes to a base's structures and names, in one place. Where this machine
    /// decides, the edit is made here; where it must ask, it goes to the server as the command
    /// ColonyCommands answers, and the server makes it through this same code.
    /// </summary>
    internal static class ColonyOperations
    {
        /// <summary>The most structures one base keeps; the registry does not read a longer list.</summary>
        private const int MostStructures = 4096;

        /// <summary>
        /// Changes what one structure was told. A guest's change is asked for through the state,
        /// which the server merges into its own records.
        /// </summary>
        internal static void EditSettings(Settlement colony, ZDOID structure, Action<StructureSettings> edit)
        {
            if (!colony.IsValid || edit == null || structure.IsNone()) return;
            ColonyState state = colony.State;
            List<StructureRecord> records = state.GetStructures();
            StructureRecord record = records.Find(r => r.Id == structure);
            if (record == null) return;
            if (record.Settings == null) record.Settings = new StructureSettings();
            edit(record.Settings);
            if (!MayWrite(state)) return;
            state.SetStructures(records);
        }

        /// <summary>
        /// The same change made to several structures at once and written once. Returns how many
        /// it really changed, which can be fewer than were asked.
        /// </summary>
        internal static int EditSettings(Settlement colony, List<ZDOID> structures, Action<StructureRecord, StructureSettings> change)
        {
            if (!colony.IsValid || change == null || structures == null || structures.Count == 0) return 0;
            ColonyState state = colony.State;
            List<StructureRecord> records = state.GetStructures();
            int changed = 0;
            foreach (StructureRecord record in records)
            {
                if (!structures.Contains(record.Id)) continue;
                if (record.Settings == null) record.Settings = new StructureSettings();
                string before = Encoded(record.Settings);
                change(record, record.Settings);
                if (Encoded(record.Settings) != before) changed++;
            }
            if (changed == 0 || !MayWrite(state)) return 0;
            state.SetStructures(records);
            return changed;
        }

        private static string Encoded(StructureSettings settings)
        {
            ZPackage pkg = new ZPackage();
            settings.Write(pkg);
            return pkg.GetBase64();
        }

        /// <summary>
        /// Where this machine decides, the hearth's record is taken for writing first; a guest
        /// writes nothing itself, the state asks the server.
        /// </summary>
        private static bool MayWrite(ColonyState state)
            => ColonyCommands.MustAsk || Ownership.Edit(state.Raw);

        /// <summary>
        /// Registers a built thing with the base: it must be something a Kolony works with, within
        /// the base's reach unless it is a boat or a flag, and held by no other Kolony. One another
        /// base of the same Kolony holds is moved here.
        /// </summary>
        internal static RegisterOutcome Register(Settlement colony, GameObject piece)
        {
            if (!colony.IsValid) return RegisterOutcome.NoColony;
            ZNetView view = piece != null ? Records.View(piece) : null;
            if (view == null) return RegisterOutcome.NotOwnable;
            if (!StructureRegistry.TryCapabilities(piece, out StructureCapability capabilities)) return RegisterOutcome.NotUsable;
            if (!StructureCapabilities.IgnoresReach(capabilities) && !KolonyReach.Covers(colony, piece.transform.position))
                return RegisterOutcome.OutOfReach;
            ZDO zdo = view.GetZDO();
            return File(colony, zdo, StructureRegistry.DisplayName(piece), Utils.GetPrefabName(piece), capabilities);
        }

        /// <summary>
        /// Gives a flag to a base. Asked of the server where this machine must ask; refused while
        /// the edition has no work flags.
        /// </summary>
        internal static RegisterOutcome AssignFlag(ZDOID colony, WorkFlag flag)
        {
            ZDO zdo = flag != null ? Records.ZdoOf(flag) : null;
            if (zdo == null) return RegisterOutcome.NotOwnable;
            if (!FeatureGates.WorkFlags) return RegisterOutcome.NotUsable;
            if (ColonyCommands.MustAsk)
            {
                return ColonyCommands.Send(Command.AssignFlag, colony.ToString(), zdo.m_uid.ToString())
                    ? RegisterOutcome.Asked : RegisterOutcome.HolderUnreachable;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            return AssignFlag(colony, zdo, prefab);
        }

        /// <summary>
        /// The deciding side's half: the flag is known by its record, and need not be loaded. A flag
        /// is held to no reach, so only whose it is decides.
        /// </summary>
        internal static RegisterOutcome AssignFlag(ZDOID colony, ZDO flag, GameObject prefab)
        {
            if (flag == null || prefab == null || prefab.GetComponent<WorkFlag>() == null) return RegisterOutcome.NotUsable;
            if (!FeatureGates.WorkFlags) return RegisterOutcome.NotUsable;
            Settlement home = DeathLedger.HomeOf(colony);
            if (!home.IsValid) return RegisterOutcome.NoColony;
            return File(home, flag, WorkFlag.NameOf(flag), Utils.GetPrefabName(prefab), StructureCapability.WorkArea);
        }

        private static RegisterOutcome File(Settlement colony, ZDO zdo, string name, string prefab, StructureCapability capabilities)
        {
            ZDOID holder = ColonyMembership.GetColony(zdo);
            if (HeldByAnother(holder, colony.Id)) return RegisterOutcome.HeldByAnother;

            if (ColonyCommands.MustAsk)
            {
                return ColonyCommands.Send(Command.RegisterStructure, colony.Id.ToString(), zdo.m_uid.ToString())
                    ? RegisterOutcome.Asked : RegisterOutcome.HolderUnreachable;
            }

            ColonyState state = colony.State;
            ZDO hearth = state.Raw;
            if (hearth == null) return RegisterOutcome.HolderUnreachable;
            List<StructureRecord> records = state.GetStructures();
            // A list that is there but does not read is never written over: what it holds would
            // be lost for the one structure added.
            if (!ColonyState.ReadBack(records.Count, hearth.GetString(KolonyKeys.Structures.GetStableHashCode(), string.Empty)))
                return RegisterOutcome.HolderUnreachable;
            StructureRecord known = records.Find(r => r.Id == zdo.m_uid);
            if (known != null && holder == colony.Id) return RegisterOutcome.AlreadyHere;

            // Held by another base of this Kolony: it leaves that base's list, its settings with it.
            StructureRecord carried = null;
            ZDO from = holder.IsNone() || holder == colony.Id ? null : Records.Zdo(holder);
            if (from != null)
            {
                if (!Ownership.Edit(from)) return RegisterOutcome.HolderUnreachable;
                ColonyState fromState = new ColonyState(from);
                List<StructureRecord> theirs = fromState.GetStructures();
                carried = theirs.Find(r => r.Id == zdo.m_uid);
                if (carried != null)
                {
                    theirs.Remove(carried);
                    fromState.SetStructures(theirs);
                }
            }

            if (known == null && records.Count >= MostStructures) return RegisterOutcome.NotUsable;
            if (!Ownership.Edit(hearth) || !Ownership.Edit(zdo)) return RegisterOutcome.HolderUnreachable;
            string token = PersistentZdoReference.Ensure(zdo);
            if (known != null) records.Remove(known);
            records.Add(new StructureRecord
            {
                Id = zdo.m_uid,
                PersistentId = token,
                Name = name,
                Prefab = prefab,
                Capabilities = capabilities,
                Settings = carried?.Settings ?? known?.Settings ?? new StructureSettings(),
            });
            state.SetStructures(records);
            ColonyMembership.SetColony(zdo, colony.Id);
            Log.Info($"[structures] {state.BaseLabel}: {name} ({prefab}) registered" + (carried != null ? ", moved from " + new ColonyState(from).BaseLabel : string.Empty));
            return carried != null ? RegisterOutcome.Moved : RegisterOutcome.Registered;
        }

        /// <summary>What came of a register, as the player is told it.</summary>
        internal static string Explain(RegisterOutcome outcome, string what, string kolony)
        {
            string thing = string.IsNullOrEmpty(what) ? "That" : what;
            string place = string.IsNullOrEmpty(kolony) ? "the Kolony" : kolony;
            switch (outcome)
            {
                case RegisterOutcome.Registered: return thing + " is registered to " + place + ".";
                case RegisterOutcome.Moved: return thing + " moved to " + place + " from another of its bases.";
                case RegisterOutcome.AlreadyHere: return thing + " is already registered to " + place + ".";
                case RegisterOutcome.OutOfReach: return thing + " is outside " + place + "'s reach - stand it nearer the hearth, or within a flag's.";
                case RegisterOutcome.NotUsable: return thing + " is nothing a Kolony works with.";
                case RegisterOutcome.NotOwnable: return thing + " is not a built thing that can be registered.";
                case RegisterOutcome.HolderUnreachable: return thing + " cannot be registered from here just now - try again nearer to it.";
                case RegisterOutcome.NoColony: return "No Kolony here to register " + thing + " to.";
                case RegisterOutcome.Asked: return "Asking for " + thing + " to be registered to " + place + "...";
                case RegisterOutcome.HeldByAnother: return thing + " belongs to another Kolony.";
                default: return thing + " could not be registered.";
            }
        }

        /// <summary>
        /// Whether the hearth a thing is stamped with is a standing hearth of a Kolony other than
        /// this base's. A stamp naming a hearth that is gone holds nothing any more.
        /// </summary>
        internal static bool HeldByAnother(ZDOID holder, ZDOID here)
        {
            if (holder.IsNone() || holder == here || Kolony.Same(holder, here)) return false;
            return Records.Zdo(holder) != null || ColonyMirror.Colony(holder) != null;
        }

        /// <summary>
        /// Unregisters a structure. Taken down, a flag comes down as well, its materials dropped
        /// where it stood; nothing else is ever taken down this way.
        /// </summary>
        internal static bool RemoveStructure(Settlement colony, ZDOID structure, bool takeDown)
        {
            if (!colony.IsValid || structure.IsNone()) return false;
            ColonyState state = colony.State;
            List<StructureRecord> records = state.GetStructures();
            StructureRecord record = records.Find(r => r.Id == structure);
            if (ColonyCommands.MustAsk)
            {
                string named = record != null && !string.IsNullOrEmpty(record.PersistentId) ? record.PersistentId : structure.ToString();
                return ColonyCommands.Send(Command.RemoveStructure, colony.Id.ToString(), named, takeDown ? "1" : "0");
            }

            if (record == null || !Ownership.Edit(state.Raw)) return false;
            records.Remove(record);
            state.SetStructures(records);
            ZDO zdo = Records.Zdo(structure);
            if (zdo != null && ColonyMembership.BelongsTo(zdo, colony.Id) && Ownership.Edit(zdo))
                ColonyMembership.SetColony(zdo, ZDOID.None);
            if (takeDown && (record.Capabilities & StructureCapability.WorkArea) != 0) TakeDown(structure);
            Log.Info($"[structures] {state.BaseLabel}: {record.Name} unregistered" + (takeDown ? " and taken down" : string.Empty));
            return true;
        }

        /// <summary>A loaded piece drops what it was built of and goes; an unloaded one only goes.</summary>
        private static void TakeDown(ZDOID structure)
        {
            GameObject piece = Records.Instance(structure);
            if (piece == null)
            {
                Ownership.Remove(structure);
                return;
            }
            if (piece.TryGetComponent(out Piece built)) built.DropResources(null);
            Ownership.Destroy(piece);
        }

        /// <summary>Gives a registered structure a new name; a blank name or the same one changes nothing.</summary>
        internal static bool RenameStructure(Settlement colony, ZDOID structure, string name)
        {
            string wanted = (name ?? string.Empty).Trim();
            if (!colony.IsValid || wanted.Length == 0) return false;
            ColonyState state = colony.State;
            List<StructureRecord> records = state.GetStructures();
            StructureRecord record = records.Find(r => r.Id == structure);
            if (record == null || record.Name == wanted || !MayWrite(state)) return false;
            record.Name = wanted;
            state.SetStructures(records);
            // A flag keeps its name on itself too; a guest's rename is written there by the server.
            if (!ColonyCommands.MustAsk && (record.Capabilities & StructureCapability.WorkArea) != 0)
                WorkFlag.WriteName(structure, wanted);
            return true;
        }

        /// <summary>The same, for a structure known by the hearth its stamp names.</summary>
        internal static bool RenameStructure(ZDOID hearth, ZDOID structure, string name)
            => RenameStructure(DeathLedger.HomeOf(hearth), structure, name);

        /// <summary>Names the whole Kolony; false for a blank name.</summary>
        internal static bool RenameKolony(Settlement colony, string name)
        {
            string wanted = (name ?? string.Empty).Trim();
            if (!colony.IsValid || wanted.Length == 0 || !MayWrite(colony.State)) return false;
            colony.State.SetName(wanted);
            return true;
        }

        /// <summary>Names one base; false for a blank name.</summary>
        internal static bool RenameBase(Settlement colony, string name)
        {
            string wanted = (name ?? string.Empty).Trim();
            if (!colony.IsValid || wanted.Length == 0 || !MayWrite(colony.State)) return false;
            colony.State.SetBaseName(wanted);
            return true;
        }
    }
}

using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Net;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// Turns a reach flag that still stands into a work area - on the server, and for a flag
    /// that no longer stands nothing at all.
    ///
    /// The conversion tears the flag down with the records updated, instead of leaving a flag
    /// running and the work area standing over it as two answers to the same thing. A fixed
    /// amount of wood goes back to the overflow for the piece.
    /// </summary>
    internal static class FlagConversion
    {
        /// <summary>
        /// The item is looked up by this prefab name in ObjectDB; if no prefab is found, no refund
        /// is given.
        /// </summary>
        private const string Refund = "Wood";
        private const int RefundAmount = 5;

        // What a converted field stake gives back.
        private const int FieldRefund = 3;

        /// <summary>Converts the settlement's flags and field stakes.</summary>
        internal static void Convert(Colony colony)
        {
            if (colony == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Fields first, whatever the flags feature's own state.
            ConvertFields(colony);
            // Field stakes are converted even when work flags are gated off.
            if (!FeatureGates.WorkFlags) return;

            ColonyState state = colony.State;
            var flags = state.GetStructures().FindAll(r => (r.Capabilities & StructureCapability.WorkArea) != 0);
            // Nothing is converted while the Kolony record cannot be read, so flags are not
            // removed without the area being written.
            if (flags.Count == 0 || !state.KolonyReadable) return;
            foreach (StructureRecord record in flags)
            {
                ZDO zdo = Records.Zdo(record.Id);
                if (zdo == null) continue; // the flag is gone - nothing left to convert
                string id, token;
                // an operational flag is a work area that works where it stands; one that was
                // told not to stays out of service
                string why;
                // A flag told to stay out of service keeps that; a flag with no settings goes in
                // service.
                id = WorkAreas.Add(state, zdo.GetPosition(), WorkFlag.RadiusOf(zdo), record.Name, out why,
                    inService: record.Settings == null || record.Settings.InService);
                // An empty id means the area was refused; the flag stays and nothing is refunded.
                if (id.Length == 0) continue;
                token = WorkAreaRules.Token(id);
                // Job entries naming the flag by its persistent id follow it to the new area's
                // token. Only entries that name this record are rewritten.
                if (!string.IsNullOrEmpty(record.PersistentId))
                {
                    var jobsNow = state.GetJobs();
                    bool wrote = false;
                    foreach (JobDefinition j in jobsNow)
                    {
                        if (j.Areas == null) continue;
                        // Only the first entry naming the record in each job is rewritten.
                        int at = j.Areas.IndexOf(record.PersistentId);
                        if (at < 0) continue;
                        j.Areas[at] = token;
                        wrote = true;
                    }
                    // The jobs are written back only when something changed, so conversion adds no
                    // needless state writes.
                    if (wrote) state.SetJobs(jobsNow);
                }
                // the flag goes: its record dropped, its piece taken away, its refund held
                colony.RemoveStructure(record.Id);
                // TakeAway reads the ZDO, so the position in the log line below comes from a ZDO
                // that may already be destroyed.
                TakeAway(zdo);
                GiveBack(state, RefundAmount);
                Log.Info($"[areas] converted flag \"{record.Name}\" at ({zdo.GetPosition().x:0}, {zdo.GetPosition().z:0}), reach {WorkFlag.RadiusOf(zdo):0} m -> work area; its piece taken away, {RefundAmount} {Refund} to the overflow");
            }
        }

        /// <summary>
        /// A marker stake becomes a field area on the spot: the area takes the stake's place,
        /// name and settings, and the plot is worked from then on.
        /// </summary>
        private static void ConvertFields(Colony colony)
        {
            ColonyState state = colony.State;
            var fields = state.GetStructures().FindAll(r => (r.Capabilities & StructureCapability.Field) != 0);
            if (fields.Count == 0 || !state.KolonyReadable) return;
            foreach (StructureRecord record in fields)
            {
                ZDO zdo = Records.Zdo(record.Id);
                if (zdo == null) continue; // the stake is gone - nothing left to convert
                // whatever the stake was being asked to grow becomes the area's wanted plants
                var wanted = new System.Collections.Generic.List<string>();
                if (record.Settings?.Sowing != null)
                    foreach (FieldOrder order in record.Settings.Sowing)
                        if (order != null && !string.IsNullOrEmpty(order.Plant)) wanted.Add(order.Plant);
                string id, why;
                id = WorkAreas.Add(state, zdo.GetPosition(), Field.RadiusOf(zdo), record.Name, out why,
                    inService: record.Settings == null || record.Settings.InService,
                    kind: WorkAreaKind.Field, crops: wanted);
                if (id.Length == 0) continue; // the area could not be added - the stake keeps its place
                // the stake goes, as the flags do
                colony.RemoveStructure(record.Id);
                TakeAway(zdo);
                GiveBack(state, FieldRefund);
                Log.Info($"[areas] converted field \"{record.Name}\" at ({zdo.GetPosition().x:0}, {zdo.GetPosition().z:0}), {Field.RadiusOf(zdo):0} m -> a field on its ground; the stake taken away, {FieldRefund} {Refund} to the overflow");
            }
        }

        private static void TakeAway(ZDO zdo) // the loaded piece if there is one, else the record itself
        {
            // A loaded piece is destroyed only if it really is a flag or stake; otherwise the
            // record itself is removed, and only if this peer may edit it.
            GameObject piece = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
            if (piece != null && (piece.GetComponent<WorkFlag>() != null || piece.GetComponent<Field>() != null))
                Ownership.Destroy(piece);
            else if (ZDOMan.instance != null && Ownership.Edit(zdo)) ZDOMan.instance.DestroyZDO(zdo);
        }

        private static void GiveBack(ColonyState state, int amount)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Refund) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            // The prefab's item data is cloned, so setting the stack does not change the prefab.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = amount;
            OverflowStore.Hold(state, item);
        }
    }
}

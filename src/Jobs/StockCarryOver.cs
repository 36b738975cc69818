using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Net;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// Carry a Kolony's old stock rules onto its stock list the first time it is
    /// handled without one: chest reserves become keep-backs, the jobs' stock stops
    /// become limits, structure orders become limits (once or standing), and a job's
    /// fuel reserve becomes a keep-back of each processing structure's fuel.
    /// </summary>
    internal static class StockCarryOver
    {
        /// <summary>Colonies whose carry-over has already been tried.</summary>
        private static readonly HashSet<ZDOID> Tried = new HashSet<ZDOID>();

        static StockCarryOver()
        {
            // Tried holds world ids, so a new world tries every colony again.
            WorldScoped.OnReset(Tried.Clear);
        }

        /// <summary>
        /// Finish a Kolony's carry-over once - on the server, as the owner of its record,
        /// since writing anywhere else could not persist it.
        /// </summary>
        internal static void Ensure(Colony colony)
        {
            // Runs only on the server and never where commands must be asked for.
            if (colony == null || ColonyCommands.MustAsk) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            ColonyState state = colony.State;
            if (state.HasStock) return;

            ZDOID colonyId = colony.Id;
            // Marked tried before the edit check: a colony whose record cannot be taken for
            // editing is not retried until the world resets.
            if (colonyId.IsNone() || !Tried.Add(colonyId)) return;

            ZNetView view = Records.View(colony);
            if (view == null || !Ownership.Edit(view)) return;
            Run(colony, state);
        }

        /// <summary>
        /// True when no other base of the Kolony still lacks a stock list - this write
        /// finishes the Kolony.
        /// </summary>
        private static bool LastToCarryOver(Colony colony)
        {
            System.Collections.Generic.List<ZDO> bases = new System.Collections.Generic.List<ZDO>();
            Kolony.Bases(colony.State.KolonyId, bases);
            foreach (ZDO zdo in bases)
            {
                // This base is skipped, since its own list is written in this run.
                if (zdo.m_uid == colony.Id) continue;
                if (!new ColonyState(zdo).HasStock) return false;
            }
            return true;
        }

        /// <summary>
        /// Carry every old rule source onto the stock list, one entry per item, then clear
        /// the sources it read.
        /// </summary>
        private static void Run(Colony colony, ColonyState state)
        {
            List<StockEntry> stock = new List<StockEntry>();

            foreach (KeyValuePair<string, int> keep in state.GetReserves())
            {
                // Chest reserves become keep-back lines with no limit.
                StockRules.Merge(stock, keep.Key, 0, keep.Value, false, false);
            }

            List<StructureRecord> structures = state.GetStructures();
            List<JobDefinition> jobs = state.GetJobs();
            bool keptFuel = false;
            int fuelReserve = 0;
            foreach (JobDefinition job in jobs)
            {
                if (job == null) continue;
                foreach (JobStop stop in JobStock.Listed(job))
                {
                    if (stop.Target > 0) StockRules.Merge(stock, stop.Item, stop.Target, 0, false, false);
                }
                // Every processing structure keeps back the largest reserve of any job: jobs
                // reserving 5 and 12 give a keep-back of 12.
                if (job.FuelReserve > fuelReserve) fuelReserve = job.FuelReserve;
                keptFuel = keptFuel || job.FuelReserve > 0;
            }
            foreach (StructureRecord structure in structures)
            {
                if (structure?.Settings == null) continue;
                foreach (StructureOrder order in structure.Settings.Orders)
                {
                    if (order == null || string.IsNullOrEmpty(order.Item) || order.Count <= 0) continue;
                    StockRules.Merge(stock, order.Item, order.Count, 0,
                                     order.Mode == OrderMode.Once, order.Done);
                }
                // Only when some job kept a fuel reserve.
                if (keptFuel && (structure.Capabilities & StructureCapability.Processing) != 0)
                {
                    string fuel = ProcessingOptions.Fuel(structure.Prefab);
                    if (fuel.Length > 0)
                        StockRules.Merge(stock, fuel, 0, fuelReserve, false, false);
                }
            }

            state.SetStock(stock);
            // The jobs' own stops and fuel reserves are cleared only once every base of the
            // Kolony has its stock list.
            if (jobs.Exists(job => job != null && (job.FuelReserve > 0 || JobStock.Listed(job).Count > 0))
                && LastToCarryOver(colony))
            {
                foreach (JobDefinition job in jobs)
                {
                    if (job == null) continue;
                    JobStock.Set(job, new List<JobStop>());
                    job.FuelReserve = 0;
                }
                // Jobs are written back only when cleared; otherwise they stay as read.
                state.SetJobs(jobs);
            }

            // Orders on structures that do not craft are cleared; a crafting structure
            // keeps its own.
            foreach (StructureRecord structure in structures)
            {
                if (structure?.Settings == null) continue;
                if ((structure.Capabilities & StructureCapability.Crafting) == 0)
                    structure.Settings.Orders.Clear();
            }
            state.SetStructures(structures);

            // Reserves are cleared on every run, since this base's list now holds them.
            state.ClearReserves();

            // Counted for the log only; a line with both a limit and a keep-back counts in each.
            int limits = stock.FindAll(e => e.Limited).Count;
            int keeps = stock.FindAll(e => e.KeepBack > 0).Count;
            Log.Info($"[stock] {state.Name}: carried over {limits} limit(s) and "
                     + $"{keeps} keep-back(s) into the Kolony's stock list");
        }
    }
}

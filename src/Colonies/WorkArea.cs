using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Party;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// One place a job is worked in: a circle with a name. A job names its places by token - the
    /// whole base around its hearth, a flag or field it registered, or one of the Kolony's work
    /// areas - and these are those tokens found on the ground.
    /// </summary>
    internal sealed class WorkArea
    {
        private WorkArea(Vector3 centre, float radius, string name, bool nowhere = false)
        {
            Centre = centre;
            Radius = radius;
            Name = name ?? string.Empty;
            Nowhere = nowhere;
        }

        internal Vector3 Centre { get; }
        internal float Radius { get; }
        internal string Name { get; }

        /// <summary>
        /// A place the job names whose whereabouts cannot be read here; it holds no point.
        /// </summary>
        internal bool Nowhere { get; }

        internal bool Contains(Vector3 point)
            => !Nowhere && CircleRules.Contains(Centre.x, Centre.z, Radius, point.x, point.z);

        internal static bool AnyContains(List<WorkArea> areas, Vector3 point)
        {
            if (areas == null) return false;
            foreach (WorkArea area in areas)
            {
                if (area != null && area.Contains(point)) return true;
            }
            return false;
        }

        /// <summary>How far from the one they follow a villager in a party works.</summary>
        internal static float PartyRadius(VillagerState state) => BandSpacing.Of(state).WorkRadius;

        /// <summary>The job's first place, or the base around its hearth when it has none.</summary>
        internal static WorkArea For(Settlement colony, JobDefinition job)
        {
            List<WorkArea> areas = new List<WorkArea>();
            AllFor(colony, job, areas);
            return areas.Count > 0 ? areas[0] : Hearth(colony, job);
        }

        /// <summary>Every place the job is worked in at this base. The list is cleared first.</summary>
        internal static void AllFor(Settlement colony, JobDefinition job, List<WorkArea> into)
            => AllFor(colony, job, null, into, false);

        /// <summary>The places this villager may work the job in, in a list of its own.</summary>
        internal static List<WorkArea> AllFor(Settlement colony, JobDefinition job, Villager villager)
        {
            List<WorkArea> areas = new List<WorkArea>();
            AllFor(colony, job, villager, areas, false);
            return areas;
        }

        /// <summary>
        /// The places this villager may work the job in: where their party is, while they are in
        /// one, and the job's places at home otherwise. Ordered, the places go by when anybody last
        /// served there, so a round does not keep starting at the same one.
        /// </summary>
        internal static void AllFor(Settlement colony, JobDefinition job, Villager villager, List<WorkArea> into, bool ordered)
        {
            into.Clear();
            if (!colony.IsValid || job == null) return;

            if (villager != null && Away(villager, into)) return;

            int namedHere = 0;
            bool namedElsewhere = false;
            foreach (string token in job.Areas ?? new List<string>())
            {
                if (string.IsNullOrEmpty(token))
                {
                    into.Add(Hearth(colony, job));
                    namedHere++;
                }
                else if (WorkAreaRules.IsToken(token))
                {
                    WorkAreaRecord area = WorkAreas.FindByToken(colony.State, token);
                    // A work area taken away is no place any more; a paused one still is, only not
                    // worked now, so the job does not fall back to the whole base for it.
                    if (area == null) continue;
                    if (!area.InService) { namedElsewhere = true; continue; }
                    into.Add(new WorkArea(WorkAreas.CentreOf(area), Reach(job, area.Radius), area.Name));
                    namedHere++;
                }
                else
                {
                    StructureRecord place = SettlementIndex.ByToken(colony, token);
                    if (place == null)
                    {
                        namedElsewhere |= AtAnotherBase(colony, token);
                        continue;
                    }
                    into.Add(Of(place, job));
                    namedHere++;
                }
            }
            if (JobAreaRules.FallsBackToBase(namedHere, namedElsewhere)) into.Add(Hearth(colony, job));
            if (ordered && villager != null) Turns.OrderAreas(into, 0, villager.Id);
        }

        /// <summary>A job's own reach, where it has one, stands in for the place's.</summary>
        private static float Reach(JobDefinition job, float place) => job.WorkRadius > 0f ? job.WorkRadius : place;

        private static WorkArea Hearth(Settlement colony, JobDefinition job)
            => new WorkArea(colony.Where, Reach(job, colony.Radius), colony.State.BaseLabel);

        /// <summary>A registered flag or field as a place; one whose record is not here is nowhere.</summary>
        private static WorkArea Of(StructureRecord place, JobDefinition job)
        {
            ZDO zdo = Records.Zdo(place.Id);
            if (zdo == null) return new WorkArea(Vector3.zero, 0f, place.Name, true);
            float radius = (place.Capabilities & StructureCapability.Field) != 0 ? Field.RadiusOf(zdo)
                : (place.Capabilities & StructureCapability.WorkArea) != 0 ? WorkFlag.RadiusOf(zdo)
                : WorkAreaRules.DefaultRadius;
            return new WorkArea(zdo.GetPosition(), Reach(job, radius), place.Name);
        }

        private static bool AtAnotherBase(Settlement colony, string token)
        {
            List<ZDO> bases = new List<ZDO>();
            Kolony.Bases(colony.State.KolonyId, bases);
            foreach (ZDO hearth in bases)
            {
                if (hearth.m_uid == colony.Id) continue;
                Settlement other = new Settlement(new ColonyState(hearth), hearth.m_uid, hearth.GetPosition());
                if (SettlementIndex.ByToken(other, token) != null) return true;
            }
            return false;
        }

        /// <summary>
        /// A villager out with a party works around it: an expedition's working ground, or the
        /// player they follow. False when they are at home.
        /// </summary>
        private static bool Away(Villager villager, List<WorkArea> into)
        {
            VillagerState state = villager.State;
            if (!state.IsValid || !state.InAParty) return false;
            if (state.OnExpedition)
            {
                ExpeditionRecord record = Expeditions.Of(state);
                if (record == null) return false;
                Circle zone = Expeditions.ZoneOf(record, out _);
                into.Add(new WorkArea(zone.Centre, zone.Radius, record.Name));
                return true;
            }
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.GetPlayerID() != state.PartyOwner) continue;
                into.Add(new WorkArea(player.transform.position, PartyRadius(state), "around " + player.GetPlayerName()));
                return true;
            }
            // Whoever they follow is not here; they work where they stand.
            into.Add(new WorkArea(villager.transform.position, PartyRadius(state), "where they are"));
            return true;
        }
    }
}

using System.Collections;
using System.Globalization;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Jalnolor.Core;
using Jalnolor.Net;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// Moving the hearth, which is moving the Kolony. The settlement becomes wherever the
    /// hearth stands, and the homes of villagers inside its old reach move with it.
    /// </summary>
    internal static class HearthMove
    {
        /// <summary>
        /// A hearth moved less than this is adjusting its ground, and the settlement did not move.
        /// </summary>
        internal const float LeastMeters = 3f;

        private const string Rpc = "jalnolor_rehome";

        private static CustomRPC _rpc;

        internal static void Register() => _rpc = NetworkManager.Instance.AddRPC(Rpc, Receive, Receive);

        // A client that may not act directly asks the host instead.
        internal static string Ask(Settlement colony, Vector3 to)
        {
            if (!colony.IsValid) return "No Kolony here.";
            // Coordinates go out with the invariant culture, so a comma-decimal locale cannot
            // garble them for the host.
            if (ColonyCommands.MustAsk)
            {
                ColonyCommands.Send(Command.MoveHearth,
                    colony.Id.ToString(), to.x.ToString("0.###", CultureInfo.InvariantCulture),
                    to.y.ToString("0.###", CultureInfo.InvariantCulture), to.z.ToString("0.###", CultureInfo.InvariantCulture));
                return "Moving the hearth...";
            }
            return Move(colony.Live, to);
        }

        /// <summary>The owner's pass - the hearth, the homes, then the RPC for everybody else.</summary>
        internal static string Move(Colony colony, Vector3 to)
        {
            if (colony == null) return "No Kolony here.";
            var view = colony.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !Ownership.Edit(view)) return "The hearth cannot be moved from here just now.";
            Vector3 from = colony.transform.position;
            // Only horizontal distance counts; a move of under 3 m is refused.
            if (Utils.DistanceXZ(from, to) < LeastMeters) return "That is where the hearth already stands.";
            // The water check is skipped indoors and allows 0.2 m below the water level.
            if (ZoneSystem.instance != null && !Floors.Indoors(to.y) && to.y < ZoneSystem.instance.m_waterLevel - 0.2f)
                return "Not under water.";
            // Not into another Kolony's reach.
            foreach (Colony other in Colony.Instances)
            {
                if (other == null || other == colony) continue;
                if (other.HearthCircle.Contains(to))
                    return "That is inside " + other.State.Name + "'s reach.";
            }

            // The record and the transform are both moved, so the local copy stays in step with
            // its record.
            ZDO hearth = view.GetZDO();
            hearth.SetPosition(to);
            colony.transform.position = to;

            // The homes re-walked where they stood inside the old reach; past it they stay.
            Vector3 beside = Kolony.Beside(hearth);
            int re = 0;
            foreach (ZDOID id in colony.State.ReadMembers())
            {
                ZDO record = Records.Zdo(id);
                if (record == null || ColonyMembership.GetColony(record) != colony.Id) continue;
                var state = new VillagerState(record);
                // Reach is measured from the old position, using the radius as it stands before
                // the move.
                if (!state.HasHome || Utils.DistanceXZ(state.Home, from) > colony.EffectiveRadius) continue;
                // A home this peer cannot edit stays where it was and is not counted.
                if (!Ownership.Edit(record)) continue;
                state.SetHome(beside);
                re++;
            }

            // Every other peer rebuilds its copy of the hearth at the new place.
            if (_rpc != null && ZRoutedRpc.instance != null)
            {
                var pkg = new ZPackage();
                pkg.Write(hearth.m_uid);
                // Target 0 sends to every peer.
                _rpc.SendPackage(0L, pkg);
            }

            ChronicleLog.Event(colony.Id, "the hearth was moved");
            Log.Info($"[hearth] {colony.State.Name} moved from ({from.x:0}, {from.z:0}) to ({to.x:0}, {to.z:0}); {re} villager home(s) went with it");
            return colony.State.Name + "'s hearth now stands here. Its reach moved with it - check that its chests and stations are still inside it.";
        }

        // Waits up to fifteen seconds for the local instance to fall out of step with its record,
        // and only then rebuilds it - one already standing where its record says is not touched.
        private static IEnumerator Receive(long sender, ZPackage package)
        {
            ZDOID id = package.ReadZDOID();
            // The check repeats every half second for up to 15 s, which is about 30 looks.
            float until = Time.time + 15f;
            while (Time.time < until)
            {
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                if (zdo == null || ZNetScene.instance == null) yield break;
                ZNetView view = ZNetScene.instance.FindInstance(zdo);
                if (view == null) yield break;
                // A drift of under 0.5 m is not counted as out of step.
                if (Utils.DistanceXZ(view.transform.position, zdo.GetPosition()) >= 0.5f)
                {
                    // Drop the local instance; the scene creates it again where the record stands.
                    view.ResetZDO();
                    // Removing the instance from the scene map lets the scene spawn it again from
                    // the record.
                    ZNetScene.instance.m_instances.Remove(zdo);
                    UnityEngine.Object.Destroy(view.gameObject);
                    Log.Info($"[hearth] rebuilding the moved hearth at ({zdo.GetPosition().x:0}, {zdo.GetPosition().z:0})");
                    yield break;
                }
                yield return new WaitForSeconds(0.5f);
            }
        }
    }
}

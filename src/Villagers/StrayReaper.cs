using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Net;
using UnityEngine;

namespace Jalnolor.Villagers;

/// <summary>
/// Removes copies of villagers that are no longer real, and second bodies of
/// any record.
/// </summary>
///
/// <remarks>
/// It runs on the server and only there.
///
/// It does two things. First it removes a double body of the same ZDO: two
/// records that are genuinely one villager or one colony. Then it removes the
/// villagers it cannot vouch for: someone carries a colony id that names a
/// colony that is readable and whose roster does not know them, for longer
/// than a grace period.
/// </remarks>
internal sealed class StrayReaper : MonoBehaviour
{
    private const float SweepSeconds = 10f;

    /// <summary>
    /// Scratch map from record id to the first body met in one pass. It is cleared before each kind
    /// and after, so villagers and colonies never match each other.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<ZDOID, ZNetView> SeenBody =
        new System.Collections.Generic.Dictionary<ZDOID, ZNetView>();
    private const float GraceSeconds = 60f;

    // When each record was first seen claiming a readable colony whose roster does
    // not know it.
    private static readonly System.Collections.Generic.Dictionary<ZDOID, float> Suspects =
        new System.Collections.Generic.Dictionary<ZDOID, float>();

    /// <summary>
    /// Rosters are rebuilt every sweep and not cleared on reset, since each sweep starts by
    /// clearing them.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<ZDOID,
        System.Collections.Generic.HashSet<ZDOID>> Rosters =
        new System.Collections.Generic.Dictionary<ZDOID,
            System.Collections.Generic.HashSet<ZDOID>>();

    private float _nextSweep;

    static StrayReaper()
    {
        // World reset clears suspects and seen bodies, so a grace period never carries into
        // another world.
        WorldScoped.OnReset(Clear);
    }

    internal static void Register(GameObject host)
    {
        host.AddComponent<StrayReaper>();
    }

    internal static void Clear()
    {
        Suspects.Clear();
        SeenBody.Clear();
    }

    /// <summary>
    /// Removes a second body of any ZDO that has one, of either kind.
    /// </summary>
    private static void DissolveDoubles()
    {
        if (ZNetScene.instance == null) return;

        SeenBody.Clear();
        foreach (Villager villager in Villager.Instances)
        {
            if (villager == null) continue;
            if (!villager.TryGetComponent<ZNetView>(out ZNetView view) || !view.IsValid()) continue;
            Consider(view, villager.State.Name);
        }
        SeenBody.Clear();
        foreach (Colony colony in Colony.Instances)
        {
            if (colony == null) continue;
            if (!colony.TryGetComponent<ZNetView>(out ZNetView view) || !view.IsValid()) continue;
            // A colony is founded before being compared, so its name and state are ready for the
            // log.
            colony.EnsureFounded();
            Consider(view, colony.State.Name);
        }
        SeenBody.Clear();
    }

    private static void Consider(ZNetView view, string name)
    {
        ZDO zdo = view.GetZDO();
        if (!SeenBody.TryGetValue(zdo.m_uid, out ZNetView first))
        {
            SeenBody[zdo.m_uid] = view;
            return;
        }

        // The body the scene itself holds for the record wins; otherwise the first one met is
        // kept.
        ZNetView found = ZNetScene.instance.FindInstance(zdo);
        ZNetView keep = found != null && found == view ? view : first;
        ZNetView extra = keep == view ? first : view;
        SeenBody[zdo.m_uid] = keep;

        Log.Warning(
            $"[villager] dissolved a double body of '{name}' ({zdo.m_uid}) - "
            + "one record was standing twice");

        // The extra body lets go of the record before it is destroyed, then the record is marked
        // created again so the kept body stays bound to it.
        extra.ResetZDO();
        UnityEngine.Object.Destroy(extra.gameObject);
        zdo.Created = true;
    }

    private void Update()
    {
        // The timer runs on every peer, but only the server does any work past this point, once
        // per ten seconds.
        if (Time.time < _nextSweep) return;
        _nextSweep = Time.time + SweepSeconds;
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        DissolveDoubles();

        var strays = new System.Collections.Generic.List<Villager>();
        var seen = new System.Collections.Generic.HashSet<ZDOID>();
        Rosters.Clear();

        foreach (Villager villager in Villager.Instances)
        {
            if (villager == null) continue;
            if (!villager.TryGetComponent<ZNetView>(out ZNetView view) || !view.IsValid()) continue;

            ZDO zdo = view.GetZDO();
            seen.Add(zdo.m_uid);
            ZDOID colonyId = ColonyMembership.GetColony(zdo);
            if (colonyId.IsNone())
            {
                // No colony at all: there is nothing here to call into doubt, so
                // clear any suspicion and move on.
                Suspects.Remove(zdo.m_uid);
                continue;
            }

            // Which colony is this claim about?
            Colony claimed = null;
            foreach (Colony candidate in Colony.Instances)
            {
                if (candidate != null && candidate.Id == colonyId)
                {
                    claimed = candidate;
                    break;
                }
            }
            // Any unreadable or missing colony, or a roster that knows the villager, clears
            // suspicion, so the grace period restarts from zero after any doubt.
            if (claimed == null)
            {
                // A claim about a colony that is not here. Not enough to say the
                // record is wrong - the colony itself may be what failed to load.
                Suspects.Remove(zdo.m_uid);
                continue;
            }

            if (!claimed.State.KolonyReadable)
            {
                // A colony whose records were never loaded, or failed to load. Its
                // roster is not the truth, so no report on it can be acted on.
                Suspects.Remove(zdo.m_uid);
                continue;
            }

            ZDOID readableId = claimed.State.KolonyId;
            // Each colony's roster is copied once per sweep and shared by all its villagers.
            if (!Rosters.TryGetValue(readableId, out System.Collections.Generic.HashSet<ZDOID> roster))
            {
                roster = new System.Collections.Generic.HashSet<ZDOID>(
                    claimed.State.GetMembers(ColonyMemberKind.Villager));
                Rosters[readableId] = roster;
            }

            if (roster.Contains(zdo.m_uid))
            {
                Suspects.Remove(zdo.m_uid);
                continue;
            }

            // A claim the roster has no part in. Maybe it is true and the listing is
            // merely late, so it is only acted on after the grace period.
            if (!Suspects.TryGetValue(zdo.m_uid, out float first))
            {
                // First sighting only starts the clock. A villager is reaped on the first sweep at
                // least sixty seconds later, so in practice after sixty to seventy seconds.
                Suspects[zdo.m_uid] = Time.time;
                continue;
            }
            if (Time.time - first < GraceSeconds) continue;

            Suspects.Remove(zdo.m_uid);
            strays.Add(villager);
        }

        // A suspect that was not present this sweep starts its grace period afresh when it returns.
        foreach (ZDOID id in new System.Collections.Generic.List<ZDOID>(Suspects.Keys))
        {
            if (!seen.Contains(id)) Suspects.Remove(id);
        }

        // Destruction waits until the scan is done, so the instance list is not changed while it
        // is walked.
        foreach (Villager stray in strays)
        {
            if (stray == null) continue;
            if (!stray.TryGetComponent<ZNetView>(out ZNetView view) || !view.IsValid()) continue;
            Log.Warning(
                $"[villager] reaped a stray copy of '{stray.State.Name}' "
                + $"({view.GetZDO().m_uid}) - it claims a colony whose roster "
                + "does not know it. Its items were copies and were not dropped.");
            Ownership.Destroy(stray.gameObject);
        }

    }
}

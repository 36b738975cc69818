using System.Collections.Generic;
using Jotunn.Managers;
using Jalnolor.Core;
using Jalnolor.Jobs;
using UnityEngine;
using PieceRequirement = global::Piece.Requirement;

namespace Jalnolor.Party;

/// <summary>Pitching the camp: picking a clear place, paying for the fire out of the party, and putting it down.</summary>
internal static class CampPlacement
{
    /// <summary>
    /// A place within reach of the leader, clear of him so the fire is not built under his feet,
    /// and ground that is not water.
    /// </summary>
    internal static System.Nullable<Vector3> TrySite(PartyAnchor leader, Villagers.VillagerState keeper)
    {
        if (ZoneSystem.instance == null) return null;
        Vector3 from = leader.Position;
        // The member's band spacing, or the player's settings when he has none.
        Spacing close = BandSpacing.Of(keeper);
        float standOff = close.CampStandOff;
        // Two units beyond the stand-off, so the site is kept clear of the leader.
        float fromLeader = standOff + 2f;
        // Headings are tried in a fixed order, and the first passing one wins.
        foreach (float heading in Bearings)
        {
            Vector3 where = Quaternion.Euler(0f, heading, 0f) * Vector3.forward;
            Vector3 guess = from + where * fromLeader;
            // A site is kept only where solid ground stands above the water.
            if (!ZoneSystem.instance.GetSolidHeight(guess, out float height, 1000)) continue;
            // Ground less than 0.2 above the water level counts as water.
            if (height <= ZoneSystem.instance.m_waterLevel + 0.2f) continue;
            Vector3 site = guess;
            site.y = height;
            if (!CampRules.SiteOk(Utils.DistanceXZ(site, from), standOff, close.WorkRadius)) continue;
            if (!Permitted(site)) continue;
            return site;
        }
        return null;
    }

    internal static List<CampRules.Shortage> Costs()
    {
        List<CampRules.Shortage> costs = new();
        GameObject prefab = ZNetScene.instance?.GetPrefab(ModConfig.CampFirePiece.Value);
        if (prefab == null || !prefab.TryGetComponent(out global::Piece piece)) return costs;
        foreach (PieceRequirement requirement in piece.m_resources)
        {
            // Empty or zero requirements are skipped so they never become costs.
            if (requirement?.m_resItem == null || requirement.m_amount <= 0) continue;
            costs.Add(new CampRules.Shortage(requirement.m_resItem.gameObject.name, requirement.m_amount));
        }
        return costs;
    }

    /// <summary>What a bag holds, worked out once and then read as many times as there are pieces in the fire.</summary>
    internal static Dictionary<string, int> Holdings(Inventory bag)
    {
        Dictionary<string, int> held = new();
        if (bag == null) return held;
        foreach (ItemDrop.ItemData item in bag.GetAllItems())
        {
            string reported = Carrying.NameOf(item);
            // Items without a name are left out of the count.
            if (reported.Length == 0) continue;
            held.TryGetValue(reported, out int has);
            held[reported] = has + item.m_stack;
        }
        return held;
    }

    /// <summary>Lights the fire and takes its materials out of the bag. None when it cannot be paid for.</summary>
    internal static ZDOID Pitch(Vector3 site, Container bag)
    {
        GameObject prefab = ZNetScene.instance?.GetPrefab(ModConfig.CampFirePiece.Value);
        if (prefab == null || bag == null) return ZDOID.None;
        List<CampRules.Shortage> costs = Costs();
        // Nothing is taken unless the whole fire can be paid for.
        if (CampRules.Shortfall(costs, Holdings(bag.GetInventory())).Count > 0) return ZDOID.None;

        foreach (CampRules.Shortage cost in costs)
        {
            // Missing is read as the full amount to pay, since these costs came straight from the
            // piece.
            int toPay = cost.Missing;
            // Iterates a copy because removing items changes the inventory's own list.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(bag.GetInventory().GetAllItems()))
            {
                if (toPay <= 0) break;
                if (Carrying.NameOf(item) != cost.Item) continue;
                int drawn = Mathf.Min(toPay, item.m_stack);
                bag.GetInventory().RemoveItem(item, drawn);
                toPay -= drawn;
            }
        }

        return Stand(prefab, site);
    }

    /// <summary>
    /// Lights the fire without paying for it, and marks it as one that was put down free.
    /// </summary>
    internal static ZDOID PitchFree(Vector3 site)
    {
        // A free fire still needs the spot to be permitted, as the paid path does through its
        // site.
        if (ZNetScene.instance == null || !Permitted(site)) return ZDOID.None;
        GameObject prefab = ZNetScene.instance.GetPrefab(ModConfig.CampFirePiece.Value);
        ZDOID pit = prefab == null ? ZDOID.None : Stand(prefab, site);
        ZDO lit = Records.Zdo(pit);
        if (lit != null) lit.Set(FreeKey, true);
        return pit;
    }

    internal static bool IsFree(ZDO fire) => fire != null && fire.GetBool(FreeKey, false);

    private static readonly int FreeKey = "jalnolor.camp.free".GetStableHashCode();

    internal static bool Permitted(Vector3 spot)
        => Player.m_localPlayer != null
            ? PrivateArea.CheckAccess(spot, 0f, false, true)
            : !PrivateArea.InsideFactionArea(spot, Character.Faction.Players);

    private static ZDOID Stand(GameObject prefab, Vector3 site)
    {
        GameObject built = Object.Instantiate(prefab, site, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        if (built == null || !built.TryGetComponent(out ZNetView view) || !view.IsValid())
            return ZDOID.None;
        // The piece's own place effect, so a fire put down here looks and sounds like any other.
        if (built.TryGetComponent(out global::Piece piece) && piece.m_placeEffect != null)
        {
            piece.m_placeEffect.Create(site, built.transform.rotation);
        }
        return view.GetZDO().m_uid;
    }

    private static readonly float[] Bearings =
    {
        0f, 45f, 90f, 135f, 180f, 225f, 270f, 315f,
    };
}

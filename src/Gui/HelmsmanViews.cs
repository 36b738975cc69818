/*
 * Builds a picker that lets the player choose a free villager to steer a given boat. Candidates
 * come from the settlement's villagers, filtered by IsFree, each labelled with an arrival estimate
 * and sorted soonest first. The boat's live object is looked up only when a choice is confirmed;
 * if it cannot be found, the player is told and nothing is called.
 */
using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Party;
using Jalnolor.Party.Voyages;
using Jalnolor.Ui;
using Jalnolor.Ui.Kit;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Gui
{
  // When a crewed boat wants someone at its wheel.
  internal static class HelmsmanViews
  {
    internal static View Pick(Colonies.Settlement kolony, ZDOID ship)
    {
    return new PickerView("Who steers her?", "helmsman:" + ship,
      query => Free(kolony, ship, query),
      id => new Option(id, VillagerRoster.Name(Picks.Ids(new[] { id }) is { Count: > 0 } ids ? ids[0] : ZDOID.None)),
      null, false, picked =>
      {
      List<ZDOID> chosen = Picks.Ids(picked);
      GameObject hull = Records.Instance(ship);
      Ship boat = hull != null ? hull.GetComponent<Ship>() : null;
      // Only the first chosen villager is used; an empty pick does nothing.
      if (chosen.Count == 0) return;
      if (boat == null) { Report.Say("That boat is out of reach now."); return; }
      KolonyApp.Close(); HelmCall.Chart(kolony, boat, chosen[0], VillagerRoster.Name(chosen[0]));
      }, null, false, "Free villagers", "Nobody is free - villagers in a party, on an expedition or already at sea cannot be called.");
    }

    // Those free to be called, soonest first, each marked with how long they would take to arrive.
    static List<Option> Free(Colonies.Settlement kolony, ZDOID ship, string query)
    {
    ZDO boat = Records.Zdo(ship);
    // Distance is measured from the boat's record, else the local player, else the settlement's
    // point.
    Vector3 from = boat != null ? boat.GetPosition() : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : kolony.Where;
    List<(float, Option)> listed = new();
    foreach (Option option in Picks.Villagers(kolony, query, IsFree))
      {
      ZDO home = KolonyPick.TryId(option.Id, out ZDOID found) ? Records.Zdo(found) : null;
      // Villagers whose record is missing are given the configured maximum travel time.
      float seconds = home != null ? RejoinRules.ArrivalSeconds(Utils.DistanceXZ(home.GetPosition(), from), ModConfig.PartyTravelMaxSeconds.Value) : ModConfig.PartyTravelMaxSeconds.Value;
      option.Detail = VoyageRules.Away(seconds) + (string.IsNullOrEmpty(option.Detail) ? string.Empty : " - " + option.Detail);
      listed.Add((seconds, option));
      }
    listed.Sort((a, b) => a.Item1.CompareTo(b.Item1));
    return listed.ConvertAll(pair => pair.Item2);
    }

    static bool IsFree(ZDOID id)
    {
    ZDO home = Records.Zdo(id);
    // A villager with no record counts as free.
    if (home == null) return true;
    VillagerState state = new(home);
    return !state.InAParty && state.VoyageShip.IsNone();
    }
  }
}

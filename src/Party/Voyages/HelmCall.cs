/*
 * Turns the local player's helm input into voyage orders, reading each boat's voyage record from
 * her ZDO. Begin, on Alt+Use, does one of three things: it lets the current helmsman steer on,
 * opens a map pick through Chart for a course, or opens the Kolony app to choose a helmsman.
 * TakeWheel sends the wheel order and arms a timed wait. The Update of the component added by
 * Register then polls every frame until the boat stops steering, and only then works the controls
 * for the player. Hover builds its prompt lines from the same Offer result, so the keys shown
 * match what Begin does. Static fields hold the last boat handed off and the pending wheel
 * request.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Villagers;

namespace Jalnolor.Party.Voyages
{
  /// <summary>
  /// Handing the wheel to somebody else, and taking it back (wiring).
  ///
  /// Alt+use at the helm of a boat you are standing on hands her to a
  /// villager or your party - a course is asked on the map first - or lets
  /// her helmsman steer on.  Plain Use while somebody else steers takes the
  /// wheel back.
  /// </summary>
  internal sealed class HelmCall : MonoBehaviour
  {
    /// <summary>How long a taken wheel waits for her to answer.</summary>
    private const float WheelPatience = 6f;

    /// <summary>
    /// The controls waiting for the boat to give up her wheel, or null when nothing is pending;
    /// Update clears it when she answers, when the deadline passes, or when the player or boat is
    /// lost.
    /// </summary>
    private static ShipControlls _wheel;
    /// <summary>
    /// The Time.time deadline for _wheel; a wheel taken at t = 100 gives up after t = 106.
    /// </summary>
    private static float _wheelUntil;

    internal static void Register(GameObject host) => host.AddComponent<HelmCall>();

    /// <summary>
    /// On a gamepad with the non-classic layout the modifier is JoyAltKeys; otherwise either
    /// AltPlace or JoyAltPlace counts.
    /// </summary>
    internal static bool AltHeld()
      => ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
          ? ZInput.GetButton("JoyAltKeys")
          : ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace");

    /// <summary>
    /// A null player or ship gives false; otherwise it compares the boat PartyMembership says the
    /// player stands on with this one.
    /// </summary>
    internal static bool Aboard(Player player, Ship ship)
      => player != null && ship != null && PartyMembership.OnShip(player) == ship;

    /// <summary>
    /// The problem text is matched exactly, so a moored voyage with any other wording does not
    /// count as a taken wheel.
    /// </summary>
    internal static bool TookWheel(VoyageRecord voyage)
      => voyage.Phase == VoyagePhase.Moored && voyage.Problem == "the captain took the wheel";

    /// <summary>
    /// Three moored problems count as paused: the wheel taken, a halt called, or waiting for the
    /// player to return aboard.
    /// </summary>
    internal static bool Paused(VoyageRecord voyage)
      => voyage.Phase == VoyagePhase.Moored
         && (voyage.Problem == "the captain took the wheel"
             || voyage.Problem == "you called a halt"
             || voyage.Problem == "waiting for you to come back aboard");

    internal static TillerOffer Offer(Player player, Ship ship, out VoyageRecord voyage)
    {
      ZNetView zn = ship != null ? ship.GetComponent<ZNetView>() : null;
      // A boat without a valid network view reads as a fresh VoyageRecord, so callers always get a
      // record to inspect.
      voyage = zn != null && zn.IsValid() ? Voyages.Read(zn.GetZDO()) : new VoyageRecord();
      bool leads = player != null && voyage.Leader == player.GetPlayerID();
      return VoyageRules.Tiller(Aboard(player, ship), voyage.Phase, voyage.Kind == VoyageKind.Party, leads, Paused(voyage));
    }

    internal static void Halt()
    {
      Player player = Player.m_localPlayer;
      if (player == null) return;
      long me = player.GetPlayerID();

      // The last boat this client sent off is tried first. Only if she has nothing to halt or
      // resume for this player is every boat from Boats.All scanned, and the first that has
      // something is taken.
      ZDO zdo = !_steered.IsNone() ? Core.Records.Zdo(_steered) : null;
      if (zdo == null || KeyOn(Voyages.Read(zdo), me) == HaltKey.Nothing)
      {
        zdo = null;
        foreach (Ship boat in Boats.All())
        {
          ZNetView zn = boat.GetComponent<ZNetView>();
          if (zn == null || !zn.IsValid() || KeyOn(Voyages.Read(zn.GetZDO()), me) == HaltKey.Nothing) continue;
          zdo = zn.GetZDO();
          break;
        }
      }
      if (zdo == null)
      {
        Report.Say("Nobody is steering a boat for you.");
        return;
      }

      VoyageRecord voyage = Voyages.Read(zdo);
      string message;
      // Halt stops her. The other key meaning resumes her by re-sending Steer with her stored
      // target, mooring and helmsman.
      if (KeyOn(voyage, me) == HaltKey.Halt)
      {
        VoyageOrders.Halt(voyage.Kolony, zdo.m_uid, out message);
      }
      else
      {
        // Her own Kolony comes from DeathLedger.HomeOf; when she has none, or it is invalid, the
        // Kolony KolonyPick.Best chooses for the player's position is used.
        Settlement kolony = voyage.Kolony.IsNone() ? default(Settlement) : DeathLedger.HomeOf(voyage.Kolony);
        if (!kolony.IsValid) kolony = KolonyPick.Best(player.transform.position);
        if (!kolony.IsValid)
        {
          Report.Say("Her Kolony cannot be reached to sail on.");
          return;
        }
        VoyageOrders.Steer(kolony, zdo.m_uid, voyage.Target, voyage.Mooring, voyage.Helmsman, out message);
      }
      Report.Say(message);
    }

    /// <summary>
    /// Going ashore needs no boat. Boarding needs the boat the player stands on, whose ZDO id is
    /// passed to PartyBoard.
    /// </summary>
    internal static void PartyBoarding(bool ashore)
    {
      Player player = Player.m_localPlayer;
      if (player == null) return;
      string message;
      if (ashore)
      {
        VoyageOrders.PartyAshore(out message);
      }
      else
      {
        Ship ship = PartyMembership.OnShip(player);
        ZNetView zn = ship != null ? ship.GetComponent<ZNetView>() : null;
        if (zn == null || !zn.IsValid())
        {
          Report.Say("Stand on a boat to bring your party aboard.");
          return;
        }
        VoyageOrders.PartyBoard(zn.GetZDO().m_uid, out message);
      }
      Report.Say(message);
    }

    /// <summary>
    /// Reduces a voyage to what the halt key means for this player. Only a halt or waiting-for-you
    /// problem counts as paused here; a taken wheel does not, unlike Paused.
    /// </summary>
    private static HaltKey KeyOn(VoyageRecord voyage, long me)
      => VoyageRules.OnHaltKey(voyage.Kind, voyage.Phase,
          voyage.Problem == "you called a halt" || voyage.Problem == "waiting for you to come back aboard",
          voyage.Leader == me);

    /// <summary>
    /// Scans every entry in Villager.Instances on each call; only villagers with valid state whose
    /// party owner is this player count.
    /// </summary>
    internal static bool HasParty(long player)
    {
      foreach (Villager villager in Villager.Instances)
        if (villager != null && villager.State.IsValid && villager.State.PartyOwner == player) return true;
      return false;
    }

    /// <summary>
    /// Starts at -1 so that frame 0 is not mistaken for an already handled press.
    /// </summary>
    private static int _begunFrame = -1;
    /// <summary>One answer per keypress however many times Use is polled that
    /// frame.</summary>
    internal static bool Begin(Ship ship)
    {
      // Returns false only when there is no player or no valid boat, so the caller treats Use as
      // usual. Every other path returns true, meaning the press was handled.
      Player player = Player.m_localPlayer;
      ZNetView zn = ship != null ? ship.GetComponent<ZNetView>() : null;
      if (player == null || zn == null || !zn.IsValid()) return false;
      if (_begunFrame == Time.frameCount) return true;
      _begunFrame = Time.frameCount;

      // A locked feature explains itself and still consumes the press.
      if (Core.FeatureGates.Locked(Gui.Rules.Locked.Boats))
      {
        LockedViews.Say(Gui.Rules.Locked.Boats);
        return true;
      }

      VoyageRecord voyage;
      TillerOffer offer = Offer(player, ship, out voyage);
      if (offer == TillerOffer.None)
      {
        // When Offer is None, the message depends on whether the player is aboard.
        Report.Say(Aboard(player, ship) ? "Someone is already steering her." : "Stand on the boat to hand over her helm.");
        return true;
      }

      ZDOID shipId = zn.GetZDO().m_uid;
      // Resolved the same way as in Halt. Without any Kolony nobody can be ordered, so Begin stops
      // here.
      Settlement kolony = voyage.Kolony.IsNone() ? default(Settlement) : DeathLedger.HomeOf(voyage.Kolony);
      if (!kolony.IsValid) kolony = KolonyPick.Best(player.transform.position);
      if (!kolony.IsValid)
      {
        Report.Say("Only a Kolony's villagers steer for you - found a Kolony first.");
        return true;
      }

      // Steering on re-sends her stored course. _steered changes only when Steer succeeds, and the
      // player lets go of the controls either way.
      if (offer == TillerOffer.SteerOn)
      {
        string message;
        if (VoyageOrders.Steer(kolony, shipId, voyage.Target, voyage.Mooring, voyage.Helmsman, out message)) _steered = shipId;
        player.StopDoodadControl();
        Report.Say(message);
        return true;
      }
      // A voyage that is not idle and has a helmsman keeps that helmsman and only asks for a new
      // course.
      if (voyage.Phase != VoyagePhase.Idle && !voyage.Helmsman.IsNone())
      {
        Chart(kolony, ship, voyage.Helmsman, VillagerRoster.Name(voyage.Helmsman));
        return true;
      }
      // With no helmsman but a party of villagers, the party steers: ZDOID.None is passed as the
      // helmsman.
      if (HasParty(player.GetPlayerID()))
      {
        Chart(kolony, ship, ZDOID.None, "your party");
        return true;
      }
      // Otherwise the Kolony's parties page opens with a helmsman picker for this ship.
      KolonyApp.OpenPage(kolony, "parties", HelmsmanViews.Pick(kolony, shipId));
      return true;
    }

    /// <summary>The map pick that asks a boat to sail: clicking places the
    /// course, Shift+click keeps the spot on the water.</summary>
    internal static void Chart(Settlement kolony, Ship ship, ZDOID helmsman, string who)
    {
      ZNetView zn = ship != null ? ship.GetComponent<ZNetView>() : null;
      if (zn == null || !zn.IsValid())
      {
        Report.Say("That boat is gone.");
        return;
      }
      if (Player.m_localPlayer != null) Player.m_localPlayer.StopDoodadControl();

      ZDOID shipId = zn.GetZDO().m_uid;
      Vector3 from = ship.transform.position;
      // Both snap callbacks write this, so the last click, plain or shifted, decides the landing;
      // Done sends nothing while it is null.
      MapPick.Landing landed = null;
      MapPick.Begin(new MapPick.Request
      {
        Title = helmsman.IsNone()
            ? "Where should " + who + " steer her?"
            : "Where should " + VillagerRoster.Name(helmsman) + " steer her?",
        Verb = "Sail",
        From = from,
        Single = true,
        Tint = SettlementPins.TintOf(kolony.State),
        Keys = "Click: the nearest shore (or a mooring within 60 m) - Shift+click: that spot on the water - Enter sails, Esc cancels",
        Snap = click => landed = Landings.For(kolony, click),
        SnapShifted = click => landed = Landings.OnWater(click),
        Problem = points => points.Count == 0 ? "Click where she should go." : null,
        Metres = points => points.Count == 0 ? 0f : Utils.DistanceXZ(from, points[0]),
        Done = (points, finished) =>
        {
          // A cancelled pick, no point or no landing sends nothing. Otherwise the landing's sail
          // point and mooring id go to Steer.
          if (!finished || points.Count == 0 || landed == null) return;
          string message;
          bool sent = VoyageOrders.Steer(kolony, shipId, landed.Sail, landed.MooringId, helmsman, out message);
          if (sent) _steered = shipId;
          Report.Say(message);
          if (sent) Core.Log.Info("[helm] " + (helmsman.IsNone() ? who : VillagerRoster.Name(helmsman)) + " asked to steer to " + landed.Label);
        }
      });
    }

    /// <summary>
    /// Returns false, leaving the controls to act as usual, unless the player is aboard and
    /// VoyageRules.TakesWheel says this phase gives up the wheel.
    /// </summary>
    internal static bool TakeWheel(ShipControlls controls, Player player)
    {
      Ship ship = controls != null ? controls.m_ship : null;
      ZNetView zn = ship != null ? ship.GetComponent<ZNetView>() : null;
      if (player == null || zn == null || !zn.IsValid() || !Aboard(player, ship)) return false;

      VoyageRecord voyage = Voyages.Read(zn.GetZDO());
      if (!VoyageRules.TakesWheel(voyage.Phase, TookWheel(voyage))) return false;

      string message;
      // When the wheel order fails, its message is shown and the press is still consumed.
      if (!VoyageOrders.Wheel(voyage.Kolony, zn.GetZDO().m_uid, out message))
      {
        Report.Say(message);
        return true;
      }
      // The controls are not worked here: Update does that once the boat has let go, or gives up
      // after WheelPatience seconds.
      _wheel = controls;
      _wheelUntil = Time.time + WheelPatience;
      return true;
    }

    private void Update()
    {
      if (_wheel == null) return;
      Player player = Player.m_localPlayer;
      ZNetView zn = _wheel.m_ship != null ? _wheel.m_ship.GetComponent<ZNetView>() : null;
      // A lost player or boat, or a passed deadline, ends the wait; only the deadline case tells
      // the player.
      if (player == null || zn == null || !zn.IsValid() || Time.time > _wheelUntil)
      {
        if (player != null && Time.time > _wheelUntil) Report.Say("She did not answer - try the wheel again.");
        _wheel = null;
        return;
      }

      VoyageRecord voyage = Voyages.Read(zn.GetZDO());
      // Keeps waiting while HelmOrders still reports her steering or the rules still say the wheel
      // can be taken.
      if (HelmOrders.Steering(zn.GetZDO()) || VoyageRules.TakesWheel(voyage.Phase, TookWheel(voyage))) return;

      // The pending request is cleared before Interact, so the next frame does not repeat it.
      ShipControlls controls = _wheel;
      _wheel = null;
      controls.Interact(player, false, false);
      // The steer-on hint appears only when a helmsman remains on a voyage that is not idle.
      if (!voyage.Helmsman.IsNone() && voyage.Phase != VoyagePhase.Idle)
        Report.Say("You have the wheel. [" + Localization.instance.Localize("$KEY_AltPlace") + " + "
            + Localization.instance.Localize("$KEY_Use") + "] lets " + VillagerRoster.Name(voyage.Helmsman) + " steer on.");
    }

    /// <summary>The helm's extra prompt lines for a boat you stand on - empty
    /// when there is nothing to offer.</summary>
    internal static string Hover(ShipControlls controls)
    {
      Player player = Player.m_localPlayer;
      Ship ship = controls != null ? controls.m_ship : null;
      // Returns empty unless the player stands on this boat.
      if (player == null || ship == null || !Aboard(player, ship)) return string.Empty;
      if (Core.FeatureGates.Locked(Gui.Rules.Locked.Boats))
        return "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] let a villager steer <color=#9fd3ff>(WIP)</color>";

      VoyageRecord voyage;
      TillerOffer offer = Offer(player, ship, out voyage);
      List<string> lines = new List<string>();
      string who = voyage.Helmsman.IsNone() ? "A villager" : VillagerRoster.Name(voyage.Helmsman);

      // While someone else steers, the lines show who, where she is bound, her status and the Use
      // hint. A LetSteer offer becomes a new-course line, and offer is set to None so the switch
      // adds no second Alt line.
      if (VoyageRules.TakesWheel(voyage.Phase, TookWheel(voyage)))
      {
        ZNetView zn = ship.GetComponent<ZNetView>();
        lines.Add("<color=#9fd3ff>" + who + " steers" + BoundFor(voyage) + "</color> - " + Voyages.Status(zn.GetZDO()));
        lines.Add("[<color=yellow><b>$KEY_Use</b></color>] take the wheel yourself");
        if (offer == TillerOffer.LetSteer)
        {
          lines.Add("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] choose a new course for " + who);
          offer = TillerOffer.None;
        }
      }

      switch (offer)
      {
        case TillerOffer.LetSteer:
          lines.Add(HasParty(player.GetPlayerID())
              ? "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] let your party steer - choose where on the map"
              : "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] let a villager steer - choose who, then where");
          break;
        case TillerOffer.SteerOn:
          lines.Add("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] let " + who + " steer on" + BoundFor(voyage));
          break;
      }
      // The lines are localized together so the $KEY tokens become bound keys; the leading newline
      // puts them below the existing prompt.
      return lines.Count == 0 ? string.Empty : Localization.instance.Localize("\n" + string.Join("\n", lines.ToArray()));
    }

    /// <summary>
    /// A home leg wins. Next comes a mooring found in her home Kolony's moorings. Otherwise the
    /// text is " for the shore", or nothing when she is idle.
    /// </summary>
    private static string BoundFor(VoyageRecord voyage)
    {
      if (voyage.Leg == VoyageLeg.Home) return " home";
      if (!string.IsNullOrEmpty(voyage.Mooring))
      {
        Settlement home = DeathLedger.HomeOf(voyage.Kolony);
        Mooring mooring = home.IsValid ? Moorings.Find(home.State, voyage.Mooring) : null;
        if (mooring != null) return " for " + mooring.Name;
      }
      return voyage.Phase == VoyagePhase.Idle ? string.Empty : " for the shore";
    }

    /// <summary>
    /// The ZDO id of the last boat this client sent off with a successful Steer; Halt looks at her
    /// first.
    /// </summary>
    private static ZDOID _steered = ZDOID.None;
  }
}

using HarmonyLib;
using Jalnolor.Core;
using Jalnolor.Party.Voyages;
using Jalnolor.Ui;
using UnityEngine;

namespace Jalnolor.Patches
{
    /// <summary>
    /// Tells <see cref="Boats"/> about every ship that wakes.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "Awake")]
    internal static class ShipAwakePatch
    {
        /// <summary>
        /// Every awake ship is reported, on every machine.
        /// </summary>
        private static void Postfix(Ship __instance) => Guarded.Watch("Ship.Awake", () => Boats.Woke(__instance));
    }

    /// <summary>
    /// The local player's press at a ship's controls: with alt it starts a
    /// <see cref="HelmCall"/> where one is offered or the player is aboard; without
    /// alt the call may take the wheel instead of the game.
    /// </summary>
    [HarmonyPatch(typeof(ShipControlls), "Interact")]
    internal static class ShipControllsInteractPatch
    {
        private static bool Prefix(ShipControlls __instance, Humanoid character, bool repeat, bool alt) =>
            Guarded.Decide("ShipControlls.Interact", () =>
            {
                // Only this player's own press acts; everything else is the game's
                // own handling, passed through untouched.
                Player from = character as Player;
                // Repeats while the button is held are left to the game.
                if (repeat || from == null || from != Player.m_localPlayer || __instance.m_ship == null) return true;

                if (alt)
                {
                    // Nothing offered and not aboard: alt falls through to the game.
                    if (HelmCall.Offer(from, __instance.m_ship, out _) == TillerOffer.None
                        && !HelmCall.Aboard(from, __instance.m_ship)) return true;
                    // Returns false, so the game does not also take the controls.
                    HelmCall.Begin(__instance.m_ship);
                    return false;
                }

                // When the call takes the wheel the game's interact is skipped.
                return !HelmCall.TakeWheel(__instance, from);
            }, true);
    }

    /// <summary>Appends the helm call's own line to the controls' hover text.</summary>
    [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
    internal static class ShipControllsHoverPatch
    {
        private static void Postfix(ShipControlls __instance, ref string __result)
        {
            // A ref parameter cannot be used inside the lambda, so it works on a copy.
            string text = __result;
            // If Hover throws, the text stays as it was before the append.
            Guarded.Watch("ShipControlls.GetHoverText", () => text += HelmCall.Hover(__instance));
            __result = text;
        }
    }

    /// <summary>
    /// When the local player leaves a ship's controls with alt held and the use
    /// button just pressed, the helm call for that ship begins once the controls
    /// have been let go.
    /// </summary>
    [HarmonyPatch(typeof(Player), "StopDoodadControl")]
    internal static class PlayerStopDoodadPatch
    {
        /// <summary>
        /// The ship is picked before the controls are let go, while the controller is still set.
        /// </summary>
        private static void Prefix(Player __instance, out Ship __state)
        {
            Ship ship = null;
            Guarded.Watch("Player.StopDoodadControl", () =>
            {
                if (__instance != Player.m_localPlayer || !(__instance.m_doodadController is ShipControlls controlls)) return;
                // Only a fresh press, not a held button, starts the call.
                if (!HelmCall.AltHeld() || (!ZInput.GetButtonDown("Use") && !ZInput.GetButtonDown("JoyUse"))) return;
                ship = controlls.m_ship;
            });
            __state = ship;
        }

        private static void Postfix(Ship __state)
        {
            if (__state == null) return;
            // Begins only after the game has let go of the controls.
            Guarded.Watch("Player.StopDoodadControl", () => HelmCall.Begin(__state));
        }
    }

    /// <summary>Settles before the real step; steps and holds after it.</summary>
    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
    internal static class ShipCustomFixedUpdatePatch
    {
        private static readonly System.Action<Ship> Stepping = Helm.Step;
        private static readonly System.Action<Ship> Settling = Helm.Settle;
        private static readonly System.Action<Ship> Holding = Helm.Hold;

        /// <summary>
        /// Settling runs before the game's step, and stepping and holding after it.
        /// </summary>
        private static void Prefix(Ship __instance) => Guarded.Watch("Ship.CustomFixedUpdate", Settling, __instance);

        private static void Postfix(Ship __instance)
        {
            Guarded.Watch("Ship.CustomFixedUpdate", Stepping, __instance);
            Guarded.Watch("Ship.CustomFixedUpdate", Holding, __instance);
        }
    }

    /// <summary>While <see cref="Helm"/> drives the ship, the sail gives no force.</summary>
    [HarmonyPatch(typeof(Ship), "GetSailForce")]
    internal static class ShipSailForcePatch
    {
        private static bool Prefix(Ship __instance, ref Vector3 __result)
        {
            Ship ship = __instance;
            // True whenever Helm does not drive or the decision fails, so the game's sail force
            // runs.
            if (Guarded.Decide("Ship.GetSailForce", () => !Helm.Drives(ship), true)) return true;

            // Sail, rudder and speed all stand still.
            ship.m_sailForce = Vector3.zero;
            ship.m_rudderValue = 0f;
            ship.m_speed = Ship.Speed.Stop;
            __result = Vector3.zero;
            return false;
        }
    }

    /// <summary>The sail size is only updated where there is a local player.</summary>
    [HarmonyPatch(typeof(Ship), "UpdateSailSize")]
    internal static class ShipSailSizePatch
    {
        /// <summary>
        /// A dedicated server skips it, as it has no local player.
        /// </summary>
        private static bool Prefix() => Player.m_localPlayer != null;
    }
}

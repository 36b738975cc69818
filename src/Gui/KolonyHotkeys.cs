using Jalnolor.Party.Voyages;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>Watches the keyboard for the mod's hotkeys and hands each press to what it opens or does.</summary>
    internal sealed class KolonyHotkeys : MonoBehaviour
    {
        internal static void Register(GameObject host) => host.AddComponent<KolonyHotkeys>();

        private void Update()
        {
            bool toggle = Input.GetKeyDown(ModConfig.ColonyScreenHotkey.Value);
            bool structure = Input.GetKeyDown(ModConfig.StructureScreenHotkey.Value);
            bool party = Input.GetKeyDown(ModConfig.PartyScreenHotkey.Value);
            bool markers = Input.GetKeyDown(ModConfig.MarkersHotkey.Value);
            bool talk = Input.GetKeyDown(ModConfig.TalkHotkey.Value);
            if (!toggle && !structure && !party && !markers && !talk) return;
            // Reading all keys first lets one cheap check skip the typing and capture tests on
            // frames with no hotkey pressed.
            if (Typing.Now()) return;
            if (KolonyApp.Surface != null && KolonyApp.Surface.Ui.Capturing) return;
            // A map pick in progress keeps the keys to itself.
            if (MapPick.Busy) return;

            // The talk key alone: talk to what is looked at.
            if (talk && !toggle && !structure && !party && !markers) { KolonyApp.TalkToWhatIsLookedAt(); return; }
            // Shift and Ctrl choose what the structure, markers and party keys do.
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // Order matters: Ctrl+Shift toggles picking before any other structure branch can
            // claim the press.
            if (structure && ctrl && shift) { StructurePicks.Toggle(); return; }
            // Only a plain press picks while picking is active; with picking off it falls through
            // to opening what is looked at.
            if (structure && !ctrl && !shift && StructurePicks.Active) { StructurePicks.PickWhatIsLookedAt(); return; }
            if (markers && shift) { RegisteredMarks.Toggle(); return; }
            // Ctrl without Shift registers; Shift alone on the structure key matches no branch and
            // falls through to the colony toggle if that key was also down.
            if (structure && ctrl && !shift) { KolonyApp.RegisterWhatIsLookedAt(); return; }
            if (structure && !shift) { KolonyApp.OpenWhatIsLookedAt(); return; }
            // Party travel is gated; the refusal is said, not silently dropped.
            if (party && !Jalnolor.Core.FeatureGates.Party) { LockedViews.Say(Jalnolor.Gui.Rules.Locked.Parties); return; }
            // Ctrl = board, Shift = halt, plain = open the party screen.
            if (party && ctrl) { HelmCall.PartyBoarding(shift); return; }
            if (party && shift) { HelmCall.Halt(); return; }
            if (party) { KolonyApp.OpenParty(); return; }
            // The colony toggle runs only when no earlier branch returned, so a structure or party
            // press in the same frame wins.
            if (toggle) KolonyApp.Toggle();
        }
    }
}

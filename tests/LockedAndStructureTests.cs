/*
 * Drives the plug-in's player-facing paths to check two things: locked features (the Make, Tend,
 * Herd and Repair jobs, work flags, feasts, parties and expeditions, boats) are refused with a
 * message and leave nothing behind, and structure registration and Kolony membership work from the
 * panel. Every test calls Game.Ensure, saves the player's position, founds a Kolony at its own x
 * through Found, and in finally hands that saved position to Game.Clear. Checks read the panel
 * through Screen, the HUD through Said, and the plug-in's messages through Reported, depending on
 * where a message lands.
 */
using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Net;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // The locked jobs, refused the way their code says, and the structures and members of a Kolony,
    // as a player runs them: building, pressing keys, using the panel, typing commands. Each test
    // works at its own x and takes down what it made.
    public class LockedAndStructureTests
    {
        /// <summary>
        /// The lines are joined with newlines so that Assert.Contains on the result matches a
        /// substring. A phrase such as "2 nearby" then passes inside a longer line, where a check
        /// against the list would need the whole line to match exactly.
        /// </summary>
        private static string Screen() => string.Join("\n", GameHost.Screen());

        // The last line on the player's screen, and the last the plug-in reported (shown in an
        // open panel rather than on the screen).
        private static string Said => MessageHud.instance.Last;
        private static string Reported => Report.Last;

        // The player goes there, builds a hearth and waits for the sorter to found the Kolony.
        private static ZDO Found(float x)
        {
            GameHost.Goto(Game.Player, x, 0f);
            // Returns the hearth's ZDO. Tests wrap it in ColonyState or use its m_uid as the
            // Kolony's id in commands.
            return Game.Found(x, 0f);
        }

        // ---- 15: the locked jobs ----

        [Fact]
        public void TheLockedJobKindsAreMarkedInTheNewJobPickerAndPickingOneOnlySaysWhy()
        {
            Game.Ensure();
            const float x = -7000f;
            // Saved before anything moves the player, so the finally block can send the player
            // back even when an assertion fails partway.
            var was = Game.Player.transform.position;
            try
            {
                var hearth = Found(x);
                var kolony = new ColonyState(hearth);
                Press(ModConfig.ColonyScreenHotkey.Value);
                // Alpha3 opens the jobs section, the same one where GatherTests finds the Gather
                // job.
                Press(KeyCode.Alpha3);
                Click("+ New job");
                // The labels hold two spaces before "(WIP)", and the match is on the exact text,
                // so both spaces must stay.
                foreach (var locked in new[] { "Make  (WIP)", "Tend  (WIP)", "Herd  (WIP)", "Repair  (WIP)" })
                    Assert.Contains(locked, Screen());
                // Hunt needs combat, which is locked: it is not offered at all.
                Assert.DoesNotContain("Hunt", Screen());

                // Clicking a locked kind only opens its explanation. The checks below confirm that
                // no job is created.
                Click("Make  (WIP)");
                Assert.Contains("Make - WIP", Screen());
                Assert.Contains("Villagers craft at the benches and the cauldron, cook at grills", Screen());
                // Stays at 3 after the click. Together with the next check, this shows that
                // picking Make added nothing to the Kolony.
                Assert.Equal(3, kolony.GetJobs().Count);
                Assert.DoesNotContain(kolony.GetJobs(), j => j.Kind == Jobs.JobKind.Make);
            }
            finally { Game.Clear(x, 0f, 50f, was, close: true); }
        }

        // ---- 16: work areas ----

        [Fact]
        public void TheWorkFlagIsRefusedAsLockedAndStructuresOfferNoWorkArea()
        {
            Game.Ensure();
            const float x = -7300f;
            var was = Game.Player.transform.position;
            try
            {
                Found(x);
                // The wood is given first so the placement cannot fail for lack of material. The
                // refusal that follows must then come from the lock.
                Assert.True(GameHost.Give(Game.Player, "Wood", 20));
                Assert.False(GameHost.Place(Game.Player, "Jalnolor_WorkFlag", x + 10f, 0f));
                Assert.StartsWith("Work flags: Work in progress - Patreon supporters are testing it now.", Said);
                // Place returned false, and this confirms that no flag object exists anywhere
                // either.
                Assert.Empty(GameHost.Objects("Jalnolor_WorkFlag"));

                Press(ModConfig.ColonyScreenHotkey.Value);
                // Alpha4 is the structures section, where "+ Register" also lives in the structure
                // test below.
                Press(KeyCode.Alpha4);
                Assert.Contains("+ Register", Screen());
                Assert.DoesNotContain("+ Work area", Screen());
                // Clicking the missing label must fail as well, a second check beside the screen
                // text.
                Assert.False(GameHost.Click("+ Work area"));
            }
            finally { Game.Clear(x, 0f, 50f, was, close: true); }
        }

        // ---- 23: feasts and life traits ----

        [Fact]
        public void FeastsAreNotOfferedAndAMembersCallForOneIsRefusedAsWorkInProgress()
        {
            Game.Ensure();
            const float x = -7600f;
            var was = Game.Player.transform.position;
            try
            {
                var hearth = Found(x);
                Press(ModConfig.ColonyScreenHotkey.Value);
                Press(KeyCode.Alpha1);
                Assert.DoesNotContain("Hold a feast", Screen());
                // Alpha9 leads to the About page, which still describes the locked settlers'
                // lives.
                Press(KeyCode.Alpha9);
                Click("About Jalnolor");
                Assert.Contains("Settlers' lives", Screen());
                // Pressing the hotkey again closes the panel before the visitor part begins.
                Press(ModConfig.ColonyScreenHotkey.Value);

                // A member on another machine calls a feast all the same: the server refuses it.
                using (var visitor = new Visitor(7601, 7602, "Visitor 7601", "free", new Vector3(-9500f, 0f, 0f)))
                {
                    // The visitor is made a member first, so the server's refusal comes from the
                    // lock and not from a membership check.
                    Assert.True(Membership.Add(new ColonyState(hearth), 7602, visitor.Name));
                    // One ask with a bad id and one with the real id. Only the reply to the last
                    // ask is checked.
                    visitor.Ask(Command.Feast, "not a Kolony");
                    visitor.Ask(Command.Feast, hearth.m_uid.ToString());
                    Assert.Equal("Work in progress - Patreon supporters are testing it now.", visitor.Told.Last());
                }
            }
            finally { Game.Clear(x, 0f, 50f, was, close: true); }
        }

        // ---- 29: parties, expeditions, routes, recall ----

        [Fact]
        public void PartiesAreLockedAndTheExpeditionCommandsFindNoPartyToSend()
        {
            Game.Ensure();
            const float x = -7900f;
            var was = Game.Player.transform.position;
            try
            {
                Found(x);
                Press(ModConfig.PartyScreenHotkey.Value);
                // The party hotkey opens nothing and only reports the lock.
                Assert.StartsWith("Parties is work in progress", Reported);
                Press(ModConfig.ColonyScreenHotkey.Value);
                Press(KeyCode.Alpha6);
                Assert.Contains("Work in progress - being tested on Patre", Screen());
                Assert.Contains("Take villagers adventuring", Screen());
                Press(ModConfig.ColonyScreenHotkey.Value);

                // All five commands run in one call, and their output is checked as a whole. Each
                // assertion says only that a line appears somewhere, not which command printed it.
                var printed = Game.Cheating("jalnolor_expedition", "jalnolor_expedition far", "jalnolor_route",
                    "jalnolor_route Wood 10", "jalnolor_recall");
                Assert.Contains("The Kolony has no party to send - make one on the Parties page.", printed);
                Assert.Contains("How far, in metres?", printed);
                Assert.Contains("Carry what? Give an item's prefab name", printed);
                Assert.Contains("The Kolony has no other base to carry to - place a second hearth.", printed);
                Assert.Contains("No party is out.", printed);
            }
            finally { Game.Clear(x, 0f, 50f, was, close: true); }
        }

        // ---- 30: sea lanes, moorings, voyages, the helm ----

        [Fact]
        public void WatersAreLockedAndTheHelmIsNotHandedOver()
        {
            Game.Ensure();
            const float x = -8200f;
            var was = Game.Player.transform.position;
            try
            {
                Found(x);
                Press(ModConfig.ColonyScreenHotkey.Value);
                Press(KeyCode.Alpha8);
                Assert.Contains("Villagers sail with you, crew and steer your ships", Screen());
                Click("What is this?");
                Assert.Contains("Boats - WIP", Screen());
                Click("Close");
                Press(ModConfig.ColonyScreenHotkey.Value);

                // A lane mark goes on the water only.
                Press(ModConfig.LaneMarkHotkey.Value);
                // The player stands on land, so the mark is refused with this exact message.
                Assert.Equal("A mark goes on the water - aboard a boat, or swimming.", Said);

                // A boat, its controls taken: the helm's offer is marked, and Alt + Use refuses.
                var ship = new GameObject("LockedTests_Ship");
                ship.transform.position = new Vector3(x + 20f, 0f, 0f);
                ship.AddComponent<ZNetView>();
                ship.AddComponent<Ship>();
                var helm = new GameObject("helm");
                helm.transform.SetParent(ship.transform, false);
                var controls = helm.AddComponent<ShipControlls>();
                // A plain use (alt false) takes the controls. It has to succeed before the helm
                // offers a villager.
                Assert.True(controls.Interact(Game.Player, false, false));
                // One frame passes so the hover text reflects the taken controls.
                PlayerLoop.Frame();
                Assert.Contains("let a villager steer <color=#9fd3ff>(WIP)</color>", controls.GetHoverText());
                // The third argument is the alt flag, so this is Alt + Use, which reports the boat
                // lock.
                controls.Interact(Game.Player, false, true);
                Assert.StartsWith("Boats is work in progress", Reported);
            }
            finally { Game.Clear(x, 0f, 50f, was, close: true); }
        }

        // ---- 7: structures ----

        [Fact]
        public void AStructureIsRegisteredByLookingAtItSeveralByPickingAndPickedOnesShareACard()
        {
            Game.Ensure();
            const float x = -8500f;
            var was = Game.Player.transform.position;
            var key = ModConfig.StructureScreenHotkey.Value;
            try
            {
                var kolony = new ColonyState(Found(x));
                // Three chests are set 4 m apart along z, so looking at x + 6 with z 0, 4 or 8
                // picks one of them.
                for (int i = 0; i < 3; i++) Content.Spawn("piece_chest_wood", new Vector3(x + 6f, 0f, 4f * i));

                // Looked at and registered with Ctrl: the panel opens on its card.
                GameHost.Look(Game.Player, x + 6f, 0f);
                Press(key, KeyCode.LeftControl);
                Assert.Single(kolony.GetStructures());
                // The section title counts the registered structures, here the one just added.
                Assert.Contains("Structures · 1", Screen());
                Assert.Contains("Holds", Screen());
                Press(ModConfig.ColonyScreenHotkey.Value);

                // The other two, from what is nearby, picked all at once.
                Press(ModConfig.ColonyScreenHotkey.Value);
                Press(KeyCode.Alpha4);
                Click("+ Register");
                // Only the two unregistered chests are offered, because the first is already in
                // the registry.
                Assert.Contains("2 nearby", Screen());
                // Ctrl+A picks every nearby entry at once, so the next button registers both.
                Press(KeyCode.A, KeyCode.LeftControl);
                Click("Register 2 picked");
                Assert.Contains("Registered 2 to " + kolony.Name + ".", Screen());
                Assert.Equal(3, kolony.GetStructures().Count);
                Press(ModConfig.ColonyScreenHotkey.Value);

                // Picked out in the world: the two share one card. An unregistered thing is not picked.
                Press(key, KeyCode.LeftControl, KeyCode.LeftShift);
                GameHost.Look(Game.Player, x + 6f, 4f);
                Press(key);
                GameHost.Look(Game.Player, x + 6f, 8f);
                Press(key);
                // Reports the piece name and the running count after the second pick.
                Assert.Equal("Picked $piece_chestwood - 2 picked.", Reported);
                // The same chord ends picking and opens the shared card. A frame passes before the
                // screen is read.
                Press(key, KeyCode.LeftControl, KeyCode.LeftShift);
                PlayerLoop.Frame();
                Assert.Contains("2 storage picked", Screen());
                Assert.Contains("Whatever is set here is set on every one of them.", Screen());
            }
            finally { Game.Clear(x, 0f, 50f, was, close: true); }
        }

        // ---- 5: membership ----

        [Fact]
        public void APlayerIsInvitedFromMembersAnswersAndIsRemovedAndAnInvitationIsAnsweredOnTheStartCard()
        {
            Game.Ensure();
            const float x = -8800f;
            var was = Game.Player.transform.position;
            var panel = ModConfig.ColonyScreenHotkey.Value;
            try
            {
                var hearth = Found(x);
                var kolony = new ColonyState(hearth);
                // The hearth's uid as text is the Kolony id that the visitor's commands take.
                string id = hearth.m_uid.ToString();
                long me = Game.Player.GetPlayerID();
                using (var visitor = new Visitor(8801, 8802, "Visitor 8801", "free", new Vector3(-9500f, 0f, 0f)))
                {
                    // Invited from Home, Members; they accept on their machine.
                    Press(panel);
                    Press(KeyCode.Alpha1);
                    Click("Members (1)");
                    Click("+ Invite");
                    Click(visitor.Name);
                    Assert.Equal(visitor.Name + " has been asked to join " + kolony.Name + ".", Reported);
                    // The "1" answer accepts. Membership is then checked on the server side and in
                    // what the visitor was told.
                    visitor.Ask(Command.AnswerInvite, id, "1");
                    Assert.True(Membership.IsMember(kolony, 8802));
                    Assert.Contains(visitor.Name + " joined " + kolony.Name + ".", visitor.Told);
                    // An invitation answers once.
                    visitor.Ask(Command.AnswerInvite, id, "1");
                    // The same invitation, answered a second time, is refused as lapsed.
                    Assert.StartsWith("That invitation has lapsed.", visitor.Told.Last());
                    Press(panel);

                    // I leave; they invite me back, and I answer on the start card.
                    Press(panel);
                    Press(KeyCode.Alpha1);
                    Click("Members (2)");
                    Click(Game.Player.GetPlayerName());
                    Click("Leave the Kolony");
                    Click("Leave");
                    // After Leave, the player is no longer a member, so the next invitation goes
                    // to the player.
                    Assert.False(Membership.IsMember(kolony, me));
                    // The visitor names the player by the player's ZDOID, as text.
                    visitor.Ask(Command.InviteMember, id, Game.Player.GetZDOID().ToString());
                    Assert.StartsWith(visitor.Name + " invites you to join " + kolony.Name, Reported);
                    // The invitation may already have opened the start card. The panel key is
                    // pressed only when it has not.
                    if (!StartApp.IsOpen) Press(panel);
                    Assert.Contains("An invitation", Screen());
                    Click("Join " + kolony.Name);
                    Assert.True(Membership.IsMember(kolony, me));

                    // And remove them.
                    Press(panel);
                    Press(panel);
                    Press(KeyCode.Alpha1);
                    Click("Members (2)");
                    Click(visitor.Name);
                    Click("Remove");
                    // The dialog opens on Cancel; Tab goes to its own Remove, Enter presses it.
                    Press(KeyCode.Tab);
                    Press(KeyCode.Return);
                    // The visitor is gone from the Kolony, and the next check confirms that the
                    // visitor's machine was told.
                    Assert.False(Membership.IsMember(kolony, 8802));
                    Assert.Contains("You are no longer a member of " + kolony.Name + ".", visitor.Told);
                }
            }
            finally { Game.Clear(x, 0f, 50f, was, close: true); }
        }
    }
}

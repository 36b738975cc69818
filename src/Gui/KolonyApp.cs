using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Debug;
using Jalnolor.Jobs;
using Jalnolor.Net;
using Jalnolor.Ui;
using Jalnolor.Ui.Rules;
using UnityEngine;

namespace Jalnolor.Gui;

/// <summary>
/// The Kolony's way in. LOOK at a Kolony and press the key: its panel opens on what you were looking at.
/// </summary>
internal static class KolonyApp
{
    private static Surface _surface;
    private static Host _host;

    internal static Settlement Subject { get; private set; }
    internal static GameObject LookedAt { get; private set; }
    internal static bool IsOpen => _surface != null && _surface.IsOpen;
    internal static Surface Surface => _surface;

    internal static void Register()
    {
        GUIManager.OnCustomGUIAvailable += Rebuild;
        // A missing config entry falls back to a scale of 1.
        Surface.PlayerScale = () => ModConfig.PanelScale?.Value ?? 1f;
        KolonyLook.Register(); // Look at a structure: preview it, and name its work on its button.
        KolonyHeld.Register(); // Hold a freed foundling: preview the Kolony they would answer to.
    }

    private static void Rebuild()
    {
        // Only one surface exists at a time. The old one is destroyed before the GUI is rebuilt,
        // and a new Host brings fresh stale-time state.
        if (_surface != null) UnityEngine.Object.Destroy(_surface.gameObject);
        _host = new Host();
        _surface = Surface.Create(_host);
    }

    private static bool Ready()
    {
        if (_surface != null) return true;
        Report.Say("The Kolony panel is not ready yet.");
        return false;
    }

    internal static bool Open(Settlement kolony, string section = null, string select = null, GameObject lookedAt = null, string filter = null)
    {
        // When the panel is not ready or the Kolony is invalid, this returns false and leaves
        // Subject, LookedAt and the pick unchanged.
        if (!Ready() || !kolony.IsValid) return false;
        // Position, not id, decides whether this is another Kolony. Anything within 8 units on the
        // ground plane counts as the one already open: a Kolony 5 units off keeps the panel's
        // place, while one 12 units off, or having no Subject yet, resets it.
        var switching = !Subject.IsValid || Utils.DistanceXZ(Subject.Where, kolony.Where) > 8f;
        Subject = kolony;
        LookedAt = lookedAt;
        KolonyPick.Choose(kolony.Where); // Opening the panel picks this Kolony; Back lands here again.
        // The reset runs before Open and Jump so the new Kolony never shows the previous one's
        // sub-views or selection.
        if (switching) _surface.Ui.Reset();
        _surface.Open();
        // Jump runs after Open so the section lands on a panel that is already showing.
        if (section != null) _surface.Jump(section, select, filter);
        _surface.Ui.Dirty = true;
        Log.Info($"[panel] opened on '{kolony.State.Name}'{(section != null ? $" at {section}" : "")}");
        return true;
    }

    internal static void Close()
    {
        _surface?.Close();
    }

    /// <summary>Open the panel straight on one of a villager's own screens. What a villager's call sends members to.</summary>
    internal static bool OpenPage(Settlement kolony, string section, View page)
    {
        if (!Open(kolony, section)) return false;
        _surface.Ui.Nav.Push(page);
        _surface.Ui.Dirty = true;
        return true;
    }

    /// <summary>Keep the panel following the Kolony it is on, once it starts moving.</summary>
    internal static bool Reopen()
    {
        // Follow may find nothing. Open then fails, and the caller gets false.
        return Open(KolonyPick.Follow(Subject));
    }

    // --- Entry points: each opens on what the player was looking at -------

    /// <summary>The main key: LOOK at the Kolony and the panel opens on its people; press again to close.</summary>
    internal static void Toggle()
    {
        if (!Ready()) return;
        if (IsOpen)
        {
            Close();
        }
        else if (StartApp.IsOpen)
        {
            StartApp.Close(); // The front door's key closes it back.
        }
        else
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            var kolony = KolonyPick.Best(player.transform.position); // A Kolony far behind you counts, so you can manage it from anywhere.
            if (!kolony.IsValid)
            {
                // A replica's hearth can be unloaded to you: its records come from the host, so look again once they have.
                if (!ColonyMirror.InUse && !KolonySorter.Settled)
                    Report.Say("Finding this world's Kolonies - try again in a moment.");
                else if (Membership.LocalKolony(Access.Me).IsNone() && (!ColonyMirror.InUse || ColonyMirror.At > 0))
                    StartApp.Open(); // No Kolony to manage: its front door is how to found or join one (unless the records simply have not come through).
                else
                    Report.Say(Remote.WhyNoKolony(player));
                return;
            }
            Open(kolony, lookedAt: PlayerLook.Target(player));
        }
    }

    /// <summary>The colony app's own key: straight to Parties, or closed when pressed again there.</summary>
    internal static void OpenParty()
    {
        if (!FeatureGates.Party)
        {
            LockedViews.Say(Rules.Locked.Parties);
            return;
        }
        if (!Ready()) return;
        // Closing applies only when the panel already shows Parties. Pressed from any other
        // section, the key jumps to Parties instead.
        if (IsOpen && _surface.Ui.Nav.Section == "parties")
        {
            Close();
            return;
        }
        var player = Player.m_localPlayer;
        if (player == null) return;
        var kolony = KolonyPick.Best(player.transform.position); // Wherever you stand: a faraway Kolony's parties are still the ones you'd act on.
        if (!kolony.IsValid)
        {
            Report.Say(Remote.WhyNoKolony(player));
            return;
        }
        var yourBand = PartyViews.WithYou(kolony);
        // With no band of yours, the select is null and Parties opens unselected.
        Open(kolony, "parties", yourBand?.Id);
    }

    /// <summary>A villager's own card: the Kolony that can manage them, whatever its name.</summary>
    internal static bool OpenVillager(ZDOID villager, string name = null)
    {
        var zdo = Records.Zdo(villager);
        var kolony = KolonyPick.OwnerOf(zdo);
        // A member of a Kolony far behind you, or whose home or work is elsewhere, has no record here at all.
        if (zdo == null && ColonyMirror.InUse)
            foreach (var colony in ColonyMirror.Colonies)
            {
                if (!colony.People.Exists(p => p.Id == villager.ToString())) continue;
                kolony = KolonyPick.At(colony.Where);
                break;
            }
        // The caller's name is kept when given, and the roster is asked only otherwise.
        name ??= VillagerRoster.Name(villager);
        if (!kolony.IsValid)
        {
            Report.Say($"{name} has no Kolony to manage them from.");
            return false;
        }
        if (!Access.CanOpenDetail(kolony.State))
        {
            Report.Say($"{name} answers to {kolony.State.Name}, not to you.");
            return false;
        }
        return Open(kolony, "villagers", villager.ToString());
    }

    /// <summary>
    /// Open a villager at their Kolony's bag, and land that bag on what the player put in hand.
    /// The Kolony is where the position needled against: yours if you have one, otherwise theirs.
    /// </summary>
    internal static void OpenTrade(ZDOID villager, Colony preferred)
    {
        if (!Ready()) return;
        var kolony = preferred != null ? (Settlement)preferred : KolonyPick.OwnerOf(Records.Zdo(villager));
        // The order of preference is the colony passed in, then the villager's owner, then the
        // best Kolony near the player.
        if (!kolony.IsValid && Player.m_localPlayer != null) kolony = KolonyPick.Best(Player.m_localPlayer.transform.position);
        if (!kolony.IsValid)
        {
            Report.Say("They have no Kolony to trade through.");
            return;
        }
        var owner = KolonyPick.OwnerOf(Records.Zdo(villager));
        // Permission is checked against the villager's own owner, which can differ from the Kolony
        // the bag opens in. A villager with no owner skips this check.
        if (owner.IsValid && !Access.CanTransfer(owner.State))
        {
            Report.Say($"{VillagerRoster.Name(villager)} does not trade with strangers.");
            return;
        }
        // Members get their own card. Strangers get a card pushed over the villagers section,
        // marked as a stranger.
        var theirs = kolony.State.GetMembers(ColonyMemberKind.Villager).Contains(villager);
        // Only a bag of yours is a many-to-many: anyone else's is spent wherever you see them.
        if (theirs)
        {
            if (Open(kolony, "villagers", villager.ToString()))
                VillagerViews.ShowTab(_surface, villager, VillagerViews.Tab.Bag);
            return;
        }
        if (!Open(kolony, "villagers")) return;
        _surface.Ui.Nav.Push(new VillagerViews.Card(villager, trading: true));
        VillagerViews.ShowTab(_surface, villager, VillagerViews.Tab.Bag);
    }

    /// <summary>The talk key on a villager: answered where the talk actually happens, through the colony's own talk entry point.</summary>
    internal static void TalkToWhatIsLookedAt()
    {
        var player = Player.m_localPlayer;
        if (player == null || !ModConfig.VillagerTalk.Value) return;
        var aimed = PlayerLook.Target(player);
        var person = aimed != null ? aimed.GetComponentInParent<Villagers.Villager>() : null;
        var record = Records.ZdoOf(person);
        // Each null is checked before the distance is measured. Talk reaches only 6 units on the
        // ground plane.
        if (person == null || record == null || Utils.DistanceXZ(person.transform.position, player.transform.position) > 6f) return;
        // Let the host slot the talk among its own, or run it here if it cannot be reached.
        if (VillagerRequests.Ask(record, "talk", player.GetPlayerName())) return;
        Villagers.Life.LifeTalk.Converse(person, player.GetPlayerName());
    }

    /// <summary>
    /// What you are looking at, answered: a Kolony or a villager you manage opens its card, and anything
    /// else of yours gets its commands where it stands. The one key for the question never: what can I do with this.
    /// </summary>
    internal static void OpenWhatIsLookedAt()
    {
        if (!Ready()) return;
        var player = Player.m_localPlayer;
        if (player == null) return;
        var target = PlayerLook.Target(player);
        var look = Records.ZdoOf(target);
        // Field lookup is tried only when the target has no record.
        if (look == null && FieldLook.Open()) return; // Worked ground with a field registered: its panel.
        if (look == null || !LookActions.Open(target, look)) Report.Say(look == null ? "Look at something the Kolony has registered." : $"{StructureRegistry.DisplayName(target)} is nothing a Kolony works with.");
    }

    /// <summary>
    /// The one key: look at something and tell the Kolony to make use of it. Builds, workbenches, chests,
    /// refineries, forges, cooking - and at worked ground, fields and pens - are signed onto your nearest
    /// Kolony, whoever holds it; something already signed here switches to it.
    /// </summary>
    internal static void RegisterWhatIsLookedAt()
    {
        if (!Ready()) return;
        var player = Player.m_localPlayer;
        if (player == null) return;
        var target = PlayerLook.Target(player);
        var zdo = Records.ZdoOf(target);
        if (zdo == null)
        {
            // Ground you've worked the shape of ('Mark this ground'): the Kolony tends it like a field.
            if (FieldLook.Register()) return;
            Report.Say(RegisterSays.LookAtSomething);
            return;
        }

        var owner = KolonyPick.OwnerOf(zdo);
        // A structure already in its owner's list is not registered again. The key acts as the
        // look key instead.
        if (owner.IsValid && owner.State.GetStructures().Exists(r => r.Id == zdo.m_uid))
        {
            OpenWhatIsLookedAt(); // Already signed here: this is you asking what it does.
            return;
        }

        // Every colony uses every structure; there is not one bench to go to, only one nearby.
        var name = StructureRegistry.DisplayName(target);
        if (!StructureRegistry.TryCapabilities(target, out var caps))
        {
            Report.Say(ColonyOperations.Explain(RegisterOutcome.NotUsable, name, string.Empty));
            return;
        }
        if (!KolonyPick.KolonyFor(target.transform.position, out var colony, StructureCapabilities.IgnoresReach(caps)))
        {
            Report.Say(RegisterSays.NoKolonyReaches);
            return;
        }

        var done = ColonyOperations.Register(colony, target);
        Report.Say(ColonyOperations.Explain(done, name, colony.State.Label));
        // The panel opens only on these outcomes. If the record is not listed yet, as after a
        // request is sent away, the arriving key is used so the row can be selected when it shows
        // up.
        if (done is RegisterOutcome.Registered or RegisterOutcome.Moved or RegisterOutcome.AlreadyHere or RegisterOutcome.Asked)
        {
            var record = colony.State.GetStructures().Find(r => r.Id == zdo.m_uid);
            Open(colony, "structures", record != null ? StructureViews.KeyOf(record) : StructureViews.ArrivingKey(zdo.m_uid), lookedAt: target);
        }
    }

    /// <summary>How the signing key's hint reads here: the Kolony a structure would answer to.</summary>
    internal static string RegisterHint(ZDO zdo)
    {
        var structure = zdo != null ? Records.Instance(zdo.m_uid) : null;
        // An empty string means no hint: there is no instance, it is not usable, or no Kolony
        // reaches it.
        if (structure == null || !StructureRegistry.TryCapabilities(structure, out var caps)) return string.Empty;
        if (!KolonyPick.KolonyFor(structure.transform.position, out var colony, StructureCapabilities.IgnoresReach(caps))) return string.Empty;
        var key = ModConfig.StructureScreenHotkey.Value.ToString();
        return $"\n{KeyGlyphs.Hint(KeyGlyphs.Combo(key, true, false, false), $"Register to {colony.State.Label}")}";
    }

    // --- The same nearest pick the Look key uses, so the panel can follow you as you walk ------

    /// <summary>Switch the panel to the Kolony at a place, and make it the game's own pick.</summary>
    internal static void SwitchTo(Vector3 kolonyWhere)
    {
        var kolony = KolonyPick.At(kolonyWhere);
        if (!kolony.IsValid) return;
        // The same 8-unit rule as Open applies here. A pick this close to the current Kolony is
        // ignored entirely, and the game's own pick is not rewritten either.
        if (Subject.IsValid && Utils.DistanceXZ(kolonyWhere, Subject.Where) <= 8f) return;
        var section = _surface?.Ui.Nav.Section;
        // Matching is by KolonyId, not by place. The same Kolony seen at a new spot, as when it
        // moves with its lord, keeps the current view.
        var behindTab = Subject.IsValid && Kolony.Same(Subject.State.KolonyId, kolony.State.KolonyId);
        // A structure- or item-keyed section's sub-view does not outlive another Kolony: keep the tab, start it over.
        var structuresSection = section == "structures" || section == "items";
        KolonyPick.Choose(kolonyWhere);
        Subject = kolony;
        // Navigation is wiped for a different Kolony, or for structure and item sections, whose
        // keys belong to the old one. The section tab itself is restored afterwards.
        if (!behindTab || structuresSection)
        {
            _surface.Ui.Reset();
            if (section != null) _surface.SwitchTo(section);
        }
        _surface.Ui.Dirty = true;
    }

    /// <summary>The Kolony being looked at, for the structure screen across the way.</summary>
    internal static bool ReportedKolony(out ZDOID id, out string name)
    {
        id = ZDOID.None;
        name = string.Empty;
        var kolonies = KolonyPick.Choices();
        if (kolonies.Count == 0) return false;
        // Chosen overrides nearest only when a choice lies within 8 units of a listed Kolony.
        var best = kolonies[0]; // Nearest first, so with nothing chosen the structure is about the one beside it.
        var chosen = KolonyPick.Chosen;
        if (chosen != null) foreach (var kolony in kolonies)
            if (Utils.DistanceXZ(kolony.Where, chosen.Value) <= 8f) { best = kolony; break; }
        name = best.Name;
        var settlement = KolonyPick.At(best.Where);
        id = settlement.IsValid ? settlement.Id : ZDOID.None;
        // This returns false when no settlement stands at that place, even though the name is
        // already filled in.
        return !id.IsNone();
    }

    /// <summary>Called when the host's settings arrive at a remote panel that is open.</summary>
    internal static void SettingsArrived()
    {
        if (_surface != null) _surface.Ui.Dirty = true;
    }

    // --- Harness hook -------------------------------------------------

    /// <summary>Open the panel without a keypress and say why not, if it could not.</summary>
    internal static Surface OpenForHarness(out string why)
    {
        why = null;
        var player = Player.m_localPlayer;
        if (player == null) { why = "no player"; return null; }
        var kolony = KolonyPick.Best(player.transform.position);
        if (!kolony.IsValid) { why = "no Kolony to open - stand near your hearth"; return null; }
        // The harness can run before the GUI event has fired, so the surface is built on demand
        // here.
        if (_surface == null) Rebuild();
        return Open(kolony) ? _surface : null;
    }

    internal static IEnumerable<System.Collections.IEnumerator> HarnessFlows(Surface surface, UiHarness harness)
    {
        yield return GiveToAppends(surface, harness);
        yield return DeleteThenUndo(surface, harness);
        yield return BackPopsSubView(surface, harness);
        yield return StorageModeKeepsLists(surface, harness);
        yield return MakeNSetsStock(surface, harness);
        yield return ResetThenUndo(surface, harness);
    }

    // One throwaway job, for the flows that need something to edit.

    private static JobDefinition TempJob(Settlement colony, string name)
    {
        // A fresh "N" guid keeps the id unique, so removing it later by id takes only this job.
        var job = new JobDefinition { Id = System.Guid.NewGuid().ToString("N"), Name = name, Kind = JobKind.Haul, Repeat = 1 };
        var all = colony.State.GetJobs();
        all.Add(job);
        colony.State.SetJobs(all);
        return job;
    }

    private static void Drop(Settlement colony, string jobId)
    {
        var all = colony.State.GetJobs();
        all.RemoveAll(j => j.Id == jobId);
        colony.State.SetJobs(all);
    }

    // Give to appends: a jobless villager's work list is empty - an assignment is what
    // makes them work at all - so this needs a villager with a record to test against.

    private static System.Collections.IEnumerator GiveToAppends(Surface s, UiHarness harness)
    {
        var colony = Subject;
        var who = ZDOID.None;
        foreach (var v in colony.State.GetMembers(ColonyMemberKind.Villager))
            if (Records.Zdo(v) != null) { who = v; break; }
        // Skipped when commands must be asked of the host, because the check reads the villager's
        // queue straight after the change.
        if (who.IsNone() || ColonyCommands.MustAsk) { harness.Note("Give-to flow skipped: needs a loaded villager on the host."); yield break; }

        var before = new Villagers.VillagerState(Records.Zdo(who));
        var had = new List<string>(before.ActiveQueue());
        var job = TempJob(colony, "Harness give-to");
        s.Jump("jobs", job.Id);
        s.RenderNow();
        UiHarness.Activate(s, "addrunners/add");
        s.RenderNow();
        // A missing picker fails the check, and the choose step is skipped through the
        // null-conditional.
        var picker = s.Ui.Nav.DetailTop?.View as Ui.Kit.PickerView;
        harness.Check("+ Add villagers opens a picker", picker != null);
        picker?.ChooseForTest(s.DrawForTest, who.ToString());
        yield return null;

        var got = new Villagers.VillagerState(Records.Zdo(who)).ActiveQueue();
        // The expected queue is the old one unchanged, with the new job last.
        var expect = new List<string>(had) { job.Id };
        harness.Check("giving a job adds it to the end of their work list and keeps the rest",
            string.Join(",", got.ToArray()) == string.Join(",", expect.ToArray()));
        yield return harness.Shot(s, "kolony-flow-giveto");

        // The assignment is cleared first, then the job dropped and the view popped, leaving the
        // colony as it was.
        Assignment.Remove(new List<ZDOID> { who }, job.Id);
        Drop(colony, job.Id);
        s.Back();
    }

    // Delete takes two presses, and Undo brings back what it took:

    private static System.Collections.IEnumerator DeleteThenUndo(Surface s, UiHarness harness)
    {
        var colony = Subject;
        var job = TempJob(colony, "Harness delete");
        s.Jump("jobs", job.Id);
        s.RenderNow();
        UiHarness.Activate(s, "/delete");
        s.RenderNow();
        // After one press, the job must still exist.
        harness.Check("the first press on Delete only arms it", JobDefinition.ById(colony.State.GetJobs(), job.Id) != null);
        yield return harness.Shot(s, "kolony-flow-delete-armed");
        UiHarness.Activate(s, "/delete");
        yield return null;
        harness.Check("the second press deletes the job", JobDefinition.ById(colony.State.GetJobs(), job.Id) == null);
        s.Dispatch.UndoLast();
        yield return null;
        var back = JobDefinition.ById(colony.State.GetJobs(), job.Id);
        // Undo must restore the same id and name, not a copy under a new id.
        harness.Check("Undo brings the job back, name and all", back != null && back.Name == job.Name);
        // Drop runs even if Undo failed, so no test job is left behind.
        Drop(colony, job.Id);
        s.Back();
    }

    // ↺ — behaviour: reset a setting to what it shipped as, safely (one press, undoable):

    private static System.Collections.IEnumerator ResetThenUndo(Surface s, UiHarness harness)
    {
        var entry = ModConfig.MorningReport;
        var original = entry.BoxedValue;
        // The cast assumes MorningReport is a bool setting. Flipping the default guarantees the
        // reset has something to undo.
        var changed = !(bool)entry.DefaultValue; // Away from the default, so a reset has something to do.
        entry.BoxedValue = changed;

        s.SwitchTo("settings");
        s.Select("group:" + entry.Definition.Section);
        s.RenderNow();
        var reset = "/entry:" + entry.Definition.Section + "/" + entry.Definition.Key + "/reset";
        UiHarness.Activate(s, reset);
        yield return null;
        harness.Check("↺ puts a setting back to its default", Equals(entry.BoxedValue, entry.DefaultValue));
        s.Dispatch.UndoLast();
        yield return null;
        harness.Check("and Undo puts back what it was", Equals(entry.BoxedValue, changed));
        // The original value is restored whatever the checks found, including a value that was
        // already non-default before the flow.
        entry.BoxedValue = original;
        s.Back();
    }

    // Pressing Back closes a sub-view before it gives up on the whole panel:

    private static System.Collections.IEnumerator BackPopsSubView(Surface s, UiHarness harness)
    {
        var colony = Subject;
        var job = TempJob(colony, "Harness back");
        s.Jump("jobs", job.Id);
        s.RenderNow();
        var depth = s.Ui.Nav.DetailDepth;
        UiHarness.Activate(s, "/places"); // Change ›: opens a sub-view over the card.
        s.RenderNow();
        // The sub-view must add exactly one level of depth over the card.
        harness.Check("Change › opens a sub-view over the card", s.Ui.Nav.DetailDepth == depth + 1);
        s.NavForTest(NavKey.Back);
        s.RenderNow();
        harness.Check("Back closes the sub-view and lands on the card", s.Ui.Nav.DetailDepth == depth && s.IsOpen);
        yield return null;
        Drop(colony, job.Id);
        s.Back();
    }

    // Storage choices are kept per mode, so nothing is lost hopping between them:

    private static System.Collections.IEnumerator StorageModeKeepsLists(Surface s, UiHarness harness)
    {
        var colony = Subject;
        var chest = colony.State.GetStructures().Find(r => (r.Capabilities & StructureCapability.Storage) != 0);
        if (chest == null) { harness.Note("Storage flow skipped: no chest registered."); yield break; }
        // These are copied before the edit, so the restore writes back the old contents even if
        // the edit changes the lists in place.
        var was = chest.Settings;
        var wasMode = was.StorageMode;
        var wasAccepts = new List<int>(was.AcceptsKinds);
        var wasExcludes = new List<int>(was.ExcludesKinds);

        var wood = TestStorage.Category("selftest Wood", "Wood");
        var stone = TestStorage.Category("selftest Stone", "Stone");
        ColonyOperations.EditSettings(colony, chest.Id, st =>
        {
            st.HoldOnlyKinds(wood); // 'Only': Everything, and only Wood.
            st.ExcludesKinds = new List<int> { stone };
        });
        yield return null;

        s.Jump("structures", StructureViews.KeyOf(chest), "All");
        s.RenderNow();
        // Choose 'All except' without touching the Only list.
        UiHarness.Find(s, n => n.Key != null && n.Key.EndsWith("/mode/2"))?.Fire();
        yield return null;
        var now = colony.State.GetStructures().Find(r => r.Id == chest.Id)?.Settings;
        harness.Check("choosing All except keeps the Only list too",
            now != null && now.StorageMode == StorageFilterMode.Except && now.AcceptsKinds.Contains(wood) && now.ExcludesKinds.Contains(stone));
        s.RenderNow();
        yield return harness.Shot(s, "kolony-flow-storage");

        ColonyOperations.EditSettings(colony, chest.Id, st =>
        {
            st.StorageMode = wasMode;
            st.AcceptsKinds = wasAccepts;
            st.ExcludesKinds = wasExcludes;
        });
    }

    // A crafting bench's order is the Kolony's stock: the number on the order IS its row in Stock, so the
    // same number everywhere it can be typed (Make/Sell, making, selling), and the same rules.

    private static System.Collections.IEnumerator MakeNSetsStock(Surface s, UiHarness harness)
    {
        var colony = Subject;
        var bench = colony.State.GetStructures().Find(r => (r.Capabilities & StructureCapability.Crafting) != 0 && r.Settings.Orders.Count > 0);
        if (bench == null) { harness.Note("Make-N flow skipped: no bench with an order."); yield break; }
        var item = bench.Settings.Orders[0].Item;
        var before = colony.State.StockFor(item);
        s.Jump("structures", StructureViews.KeyOf(bench), "All");
        if (s.Ui.Nav.DetailTop != null) s.Ui.Nav.DetailTop.State.Set("tab", "Crafting");
        s.RenderNow();

        // The number is chosen to differ from the current stop, so a passing check proves a change
        // was made: 7, or 8 if the stock already stops at 7.
        var n = before.StopAt == 7 ? 8 : 7;
        var order = UiHarness.Find(s, f => f.Kind == NodeKind.Field && f.Key != null && f.Key.Contains("order:" + item) && f.Key.EndsWith("/count"));
        harness.Check("control: the bench's card shows its order's number", order != null);
        // The edit goes through the end-of-edit event, the same path as typing into the field.
        order?.Input.onEndEdit.Invoke(n.ToString()); // The number on the order IS its stock line.
        yield return null;
        harness.Check("typing a bench order's number sets the Kolony's stock line", colony.State.StockFor(item).StopAt == n);
        s.RenderNow();
        yield return harness.Shot(s, "kolony-flow-maken");

        // Back exactly as it was.
        ItemViews.SetStock(colony, item, _ => before);
    }

    private sealed class Host : ISurfaceApp
    {
        private readonly List<SectionDef> _sections;
        // When the Kolony's records last stopped arriving, as a time of our own. The host stamps its clock;
        // ours is what a sign of life is checked against, so it is always local.
        private double _staleSeen = -1;
        private double _staleMirror = -1;

        internal Host() => _sections = KolonySections.All();

        public string Name => "JalnolorPanel";
        public LayoutMode Mode => LayoutMode.Split;
        public IReadOnlyList<SectionDef> Sections => _sections;
        public string Gone => "That Kolony is gone, or no longer yours to manage.";

        public string Title(Draw d) => KolonyApp.Subject.State.Label;

        public void Header(Draw d, Row row)
        {
            // The Kolony's name is the whole header; a ⇄ lists the nearest Kolonies (the same pick the structure
            // screen uses), writing back what was chosen as the game's own pick, like the look key does.
            if (!KolonyApp.Subject.Writable && ColonyMirror.InUse) row.Badge("from afar", Tone.Muted,
                "Its hearth is far from you: this is the server's copy, and changes are sent to it.");
            var kolonies = KolonyPick.Choices();
            // With fewer than two Kolonies, nothing can be switched to, so no picker is drawn.
            if (kolonies.Count < 2) return;
            var among = new List<Ui.Kit.Option>();
            var mine = KolonyApp.Subject.State.Label;
            for (var i = 0; i < kolonies.Count; i++)
            {
                // The option key is the list index and is parsed back on pick. This assumes
                // Choices keeps the same order between drawing and picking.
                among.Add(new(i.ToString(), kolonies[i].Name));
                // The current label is replaced by the listed name of any Kolony within 8 units,
                // so the picker shows it as selected.
                if (Utils.DistanceXZ(kolonies[i].Where, KolonyApp.Subject.Where) <= 8f) mine = kolonies[i].Name;
            }
            Picks.OneOf(d, row, "Switch to", "kolony", mine, among,
                picked => KolonyApp.SwitchTo(kolonies[int.Parse(picked)].Where), width: W.Of(Size.XL));
        }

        public bool Valid(Draw d)
        {
            // Follow the Kolony as it moves with its lord; give up only when there is none near you.
            KolonyApp.Subject = KolonyPick.Follow(KolonyApp.Subject);
            return KolonyApp.Subject.IsValid && Access.CanManage(KolonyApp.Subject.State);
        }

        public double StaleSince
        {
            get
            {
                var hostTime = ColonyMirror.StaleSince;
                // Local time is stamped only when the host's stamp changes. The same host value
                // seen again keeps the first local time, so the age keeps growing. A negative host
                // value leaves the last local stamp untouched.
                if (hostTime >= 0d && hostTime != _staleMirror) { _staleMirror = hostTime; _staleSeen = Time.unscaledTimeAsDouble; }
                return _staleSeen;
            }
        }

        public void Opened()
        {
            // While the panel is open, reports go into its message list and trigger a redraw.
            // Closed clears this listener again.
            Report.Listener = line =>
            {
                KolonyApp._surface.Ui.Messages.Say(line, Tone.Body);
                KolonyApp._surface.Ui.Dirty = true;
            };
            KolonySignals.Watch();
        }

        public void Closed()
        {
            Report.Listener = null;
            Signals.Clear();
            KolonyApp.LookedAt = null;  // The record it was about can go before the panel reopens.
        }
    }

    internal static class RegisterSays
    {
        internal const string LookAtSomething = "Look at something to register it.";
        internal const string NoKolonyReaches = "No Kolony of yours reaches here.";
    }
}

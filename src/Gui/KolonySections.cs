/*
 * Builds a fresh list of section definitions for the shell each time All is called. Each entry
 * pairs a string id and label with a view factory, optional badge and tone callbacks, a hotkey
 * digit and a visibility check. Parties and Waters show a locked screen and a "WIP" badge while
 * their feature gate is locked.
 */
using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui.Rules;
using Jalnolor.Ui;

namespace Jalnolor.Gui;

/// <summary>
/// The shell's section list for kolony: each section's label, hotkey digit,
/// badge and view.
/// </summary>
internal static class KolonySections
{
    internal const string Home = "home";
    internal const string Villagers = "villagers";
    internal const string Jobs = "jobs";
    internal const string Structures = "structures";
    internal const string Items = "items";
    internal const string Parties = "parties";
    internal const string History = "history";
    internal const string Settings = "settings";
    internal const string Dev = "dev";
    internal const string Waters = "waters";

    internal static List<SectionDef> All()
    {
        // Waters is added after History, not in the order the id constants are declared.
        List<SectionDef> list = new List<SectionDef>();
        // Home is the only section that also supplies a badge tone.
        list.Add(Def(Home, "Home", Section.Home, () => new HomeViews.Feed(), HomeViews.Badge, HomeViews.BadgeTone));
        // The count is read from the current subject each time the badge is drawn; the draw
        // argument is ignored.
        list.Add(Def(Villagers, "Villagers", Section.Villagers, () => new VillagerViews.List(),
            draw => Counts.Villagers(KolonyApp.Subject).ToString(), null));
        list.Add(Def(Jobs, "Jobs", Section.Jobs, () => new JobViews.List(),
            draw => Counts.Jobs(KolonyApp.Subject).ToString(), null));
        list.Add(Def(Structures, "Structures", Section.Structures, () => new StructureViews.List(),
            draw => Counts.Structures(KolonyApp.Subject).ToString(), null));
        list.Add(Def(Items, "Items", Section.Items, () => new ItemViews.List(), null, null));
        // The lock is checked each time the view is created, but Wip reads it only once, when All
        // runs. The ListView cast gives both branches of the conditional one type.
        list.Add(Def(Parties, "Parties", Section.Parties,
            () => (!FeatureGates.Locked(Locked.Parties)) ? new PartyViews.List() : (ListView)new LockedViews.Screen("Parties", Locked.Parties), Wip(Locked.Parties)));
        list.Add(Def(History, "History", Section.History, () => new HistoryViews.Days(), null, null));
        list.Add(Def(Waters, "Waters", Section.Waters,
            () => (!FeatureGates.Locked(Locked.Boats)) ? new WaterViews.List() : (ListView)new LockedViews.Screen("Waters", Locked.Boats), FeatureGates.Locked(Locked.Boats) ? Wip(Locked.Boats) : WaterViews.Badge));
        list.Add(Def(Settings, "Settings", Section.Settings, () => new SettingsViews.List(), null, null));
        list.Add(Def(Dev, "Dev", Section.Dev, () => new DevViews.List(), null, null));
        return list;
    }

    /// <summary>
    /// Returns null, meaning no badge, when the feature is unlocked.
    /// </summary>
    private static Func<Draw, string> Wip(Locked feature) =>
        FeatureGates.Locked(feature) ? (Func<Draw, string>)(draw => "WIP") : null;

    /// <summary>
    /// Digit is the section's numeric value mod 10, so a value of 12 gives 2; -1 means the section
    /// has no hotkey.
    /// </summary>
    private static SectionDef Def(string id, string label, Section section, Func<ListView> list,
        Func<Draw, string> badge = null, Func<Draw, Tone> tone = null)
    {
        return new SectionDef
        {
            Id = id,
            Label = label,
            Digit = SectionRules.HasKey(section) ? (int)section % 10 : -1,
            Shown = () => SectionRules.Shown(section, true, FeatureGates.DevGallery),
            List = list,
            Badge = badge,
            BadgeTone = tone,
        };
    }
}

using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Net;
using Jalnolor.Ui;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Gui;

/// <summary>
/// Wires the app's reactive sources to the shell's named signals.
/// Declared once here (Signals.Clear + the Watch calls) so the list of
/// things that make the menu redraw reads in one place: the colony ZDO
/// changing, the mirror going stale, jobs, structures, parties, stock,
/// the registry, villagers, the carried inventory and the settings.
/// </summary>
internal static class KolonySignals
{
    /// <summary>
    /// How long, in seconds, a computed villager mix is reused before it
    /// is recomputed.
    /// </summary>
    private const float VillagerMixSeconds = 1f;
    /// <summary>
    /// Starts ten seconds in the past so the first read always recomputes.
    /// </summary>
    private static float _villagerMixAt = -10f;
    private static long _villagerMix;

    /// <summary>
    /// A summary of the carried inventory: stack size + name per item.
    /// </summary>
    private static long Carried()
    {
        // With no local player, such as at the main menu, the summary is 0.
        Inventory inventory = Player.m_localPlayer != null
            ? Player.m_localPlayer.GetInventory()
            : null;
        if (inventory == null) { return 0; }
        long mix = 23;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            // Items with no shared data are skipped and do not count toward the summary.
            if (item == null || item.m_shared == null) { continue; }
            // Order matters: the same items in other slots can give a different value, which is
            // enough to trigger a redraw.
            mix = mix * 31 + item.m_stack;
            mix = mix * 31 + item.m_shared.m_name.GetHashCode();
        }
        return mix;
    }

    // The throttled villager mix -- see VillagerMixSeconds; MixVillagers
    // does the recompute.
    private static long VillagerMix()
    {
        // Uses unscaled time so the throttle keeps running while game time is paused or slowed.
        if (Time.unscaledTime - _villagerMixAt < VillagerMixSeconds)
        { return _villagerMix; }
        _villagerMixAt = Time.unscaledTime;
        _villagerMix = MixVillagers();
        return _villagerMix;
    }

    private static long MixVillagers()
    {
        long mix = 17;
        ZDOID subject = KolonyApp.Subject.Id;
        foreach (Villager villager in Villager.Instances)
        {
            ZDO zdo = Records.ZdoOf(villager);
            // Only villagers the current colony holds count; villagers with no ZDO are skipped.
            if (zdo == null || !Kolony.Holds(subject, zdo))
            { continue; }
            mix = mix * 31 + zdo.m_uid.GetHashCode();
            mix = mix * 31 + zdo.DataRevision;
        }
        return mix;
    }

    internal static void Watch()
    {
        // Clears first so calling Watch again replaces the earlier watches instead of adding
        // duplicates.
        Signals.Clear();
        // Several watches can share one signal; a change in any of them raises that signal.
        Signals.Watch(Signal.Colony, () => { ZDO wide = Records.Zdo(KolonyApp.Subject.Id); return wide != null ? wide.DataRevision : 0; });
        Signals.Watch(Signal.Colony, () => { ColonyState state = KolonyApp.Subject.State; ZDO wide = state.Wide; return (wide != null ? wide.DataRevision : 0) * 31L + state.MembersRevision; });
        // Scales to milliseconds before the cast so changes smaller than a second are not lost.
        Signals.Watch(Signal.Colony, () => (long)(ColonyMirror.At * 1000d));
        Signals.Watch(Signal.Stale, () => (long)(ColonyMirror.StaleSince * 1000d));
        Signals.Watch(Signal.Jobs, () => KolonyApp.Subject.State.JobsRevision);
        Signals.Watch(Signal.Structures, () => KolonyApp.Subject.State.StructuresRevision);
        Signals.Watch(Signal.Parties, () => KolonyApp.Subject.State.BandsRevision);
        Signals.Watch(Signal.Parties, () => KolonyApp.Subject.State.ExpeditionsRevision);
        Signals.Watch(Signal.Stock, () => KolonyApp.Subject.State.StockRevision);
        Signals.Watch(Signal.Stock, () => KolonyApp.Subject.State.OverflowRevision);
        Signals.Watch(Signal.Registry, () => ColonyRegistry.Revision);
        Signals.Watch(Signal.Villagers, VillagerMix);
        Signals.Watch(Signal.Inventory, Carried);
        // Calls All first, presumably so Revision is current before it is read.
        Signals.Watch(Signal.Settings, () => { SettingsViews.All(); return SettingsViews.Revision; });
    }
}

using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Net;
using Jalnolor.Party;
using Jalnolor.Villagers.Life;
using UnityEngine;
using static Jalnolor.Net.ColonyCommands;

namespace Jalnolor.Villagers;

/// <summary>
/// What a fall costs and who to: called while the character is still intact, so the
/// record reads them before anything detaches.
/// </summary>
/// <remarks>
/// A raider's fall is only logged. A client that must ask the server sends the death
/// record there; otherwise the death is settled here against the villager's home
/// settlement, and a villager with no valid home just drops what it carried.
/// </remarks>
internal static class VillagerDown
{
    internal static void Record(Villager villager, Character character)
    {
        if (villager == null || character == null) return;

        // Without a valid net view there is no ZDO to record the death against.
        if (!villager.TryGetComponent<ZNetView>(out var netView) || !netView.IsValid()) return;
        ZDO zdo = netView.GetZDO();

        // A raider's fall is a log line and nothing else, checked before the colony
        // lookup.
        if (Raiders.Is(zdo))
        {
            Jalnolor.Core.Log.Info($"[raid] raider {villager.DisplayName()} fell at "
                                   + $"({villager.transform.position.x:0}, "
                                   + $"{villager.transform.position.z:0})");
            return;
        }

        var home = ColonyMembership.GetColony(zdo);

        // A client against a colony's owner: hand it over and let the server decide.
        if (MustAsk && !home.IsNone())
        {
            SendToServer(villager, character, zdo, home);
            return;
        }

        // No server to ask: the death settles here and the record goes in the colony's
        // chronicle.
        var settlement = DeathLedger.HomeOf(home);
        // An invalid settlement drops the carried bag and records nothing: no chronicle, chatter
        // or leader message.
        if (!settlement.IsValid) { VillagerLifecycle.DropLoadedBag(villager.gameObject); return; }

        var now = WorldClock.Now;
        var wake = ModConfig.ReviveSeconds.Value;
        var attacker = CombatWitness.WhoAttacked(character);
        // The killer reads "something" when no attacker is known.
        var record = new DeathRecord { DiedAt = now, WakeAt = now + wake,
                                       Where = villager.transform.position,
                                       Killer = attacker != null
                                           ? Localization.instance.Localize(attacker.m_name)
                                           : "something" };

        // The snapshot fills Name and Token, which every message below reads, so it must come
        // first and while the body is intact.
        VillagerSnapshot.Into(VillagerSnapshot.Take(villager.gameObject), record);
        DeathLedger.Append(settlement, record);
        DeathLedger.Forget(settlement, zdo.m_uid);
        JobMemory.ForgetAll(zdo.m_uid);

        ChronicleLog.Event(settlement.Id, record.Name + " fell to " + record.Killer);
        VillagerLife.Fell(settlement.Id, record.Name, record.Token);
        Chatter.Say($"[death] {zdo.m_uid}", record.Name + " has fallen to " + record.Killer
                        + " - back on their feet in " + Spell(wake));

        var state = new VillagerState(zdo);
        // The leader is told only when the party owner maps to a peer; zero means none.
        if (PartyMembership.PeerOf(state.PartyOwner) != 0)
            PartyMembership.SayToLeader(state, record.Name + " has fallen to " + record.Killer
                                                        + " - back on their feet in " + Spell(wake));

        Jalnolor.Core.Log.Info($"[death] {record.Name} fell to {record.Killer} at {record.Where}");
    }

    private static void SendToServer(Villager villager, Character character, ZDO zdo, ZDOID home)
    {
        // With no way to send, the bag is dropped and the death is recorded nowhere.
        if (!CanSend)
        {
            // With no server to send to, what the dead carried is dropped.
            Jalnolor.Core.Log.Warning("[death] a villager fell with no server to record it - dropping what they had");
            VillagerLifecycle.DropLoadedBag(villager.gameObject);
            return;
        }

        var now = WorldClock.Now;
        var wake = ModConfig.ReviveSeconds.Value;
        var attacker = CombatWitness.WhoAttacked(character);
        var record = new DeathRecord { DiedAt = now, WakeAt = now + wake,
                                       Where = villager.transform.position,
                                       Killer = attacker != null
                                           ? Localization.instance.Localize(attacker.m_name)
                                           : "something" };

        VillagerSnapshot.Into(VillagerSnapshot.Take(villager.gameObject), record);
        // On this path nothing is appended locally; the server receives home and uid as strings
        // plus the encoded record.
        Send(Command.RecordDeath, home.ToString(), zdo.m_uid.ToString(), DeathLedger.Encode(record));

        Chatter.Say($"[death] {zdo.m_uid}", record.Name + " has fallen to " + record.Killer
                        + " - back on their feet in " + Spell(wake));
        Jalnolor.Core.Log.Info($"[death] {record.Name} fell to {record.Killer} at {record.Where} (sent to the server)");
    }

    /// <summary>
    /// Under 90 shows seconds; under 5400 shows whole minutes, e.g. 600 gives "10 minutes"; from
    /// there hours with one decimal, e.g. 5400 gives "1.5 hours".
    /// </summary>
    private static string Spell(float seconds)
        => seconds < 90f ? $"{seconds:0} seconds"
         : seconds < 5400f ? $"{seconds / 60f:0} minutes" : $"{seconds / 3600f:0.#} hours";
}

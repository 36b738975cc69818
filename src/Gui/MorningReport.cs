using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Net;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Life;
using UnityEngine;

namespace Jalnolor.Gui
{
/// <summary>
/// Once a day, a few seconds after the player is in the world, yesterday's chronicle of the colony they
/// are reported at goes into chat, with how many of its villagers are unhappy. It waits up to half a
/// minute for the colony's history to arrive, and then gives up for the day.
/// </summary>
internal sealed class MorningReport : MonoBehaviour
{
    const float AfterSpawnSeconds = 6f;
    const float GiveUpSeconds = 30f;                 // what has not come back by then never will

    Cadence _look;
    int _toldFor = -1;
    float _playerSince = -1f;
    float _askingSince = -1f;

    internal static void Register(GameObject host) => host.AddComponent<MorningReport>();

    void Update()
    {
        if (!_look.Due) return;
        _look.Rearm(1f);

        if (Player.m_localPlayer == null || ZNet.instance == null)
        {
            _toldFor = -1;
            _playerSince = -1f;
            return;
        }

        // The time counts from when the player is first seen in the world, and starts again
        // whenever the player is gone.
        if (_playerSince < 0f) _playerSince = Time.time;
        if (Time.time - _playerSince < AfterSpawnSeconds) return;

        if (!ModConfig.MorningReport.Value) return;

        var today = ChronicleLog.DayNow;
        if (today == _toldFor) return;

        if (!KolonyApp.ReportedKolony(out var id, out var name))
        {
            // No colony to report on; not asked again today.
            _toldFor = today;
            return;
        }

        // Null means the history has not arrived yet. It is checked once a second and given up
        // after 30 s.
        var all = HistoryCache.For(id);
        if (all == null)
        {
            if (_askingSince < 0f) _askingSince = Time.time;
            // Giving up counts as telling the player for the day, so the report is not tried again
            // until tomorrow.
            if (Time.time - _askingSince > GiveUpSeconds) Done(today);
            return;
        }

        ChronicleDay yesterday = null;
        foreach (var day in all)
            if (day.Day == today - 1) yesterday = day;

        foreach (var line in MorningLines.For(name, yesterday, ItemCatalogue.Label))
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, line);

        if (ModConfig.VillagerMoods.Value)
        {
            int upset = 0;
            foreach (var person in Villager.Instances)
            {
                var z = Records.ZdoOf(person);
                var ours = z != null ? Colony.FindFor(z) : null;
                if (ours == null || ours.Id != id) continue;          // someone else's colony, not this one
                // Mood bands at or below 1 count as unhappy.
                if ((int)VillagerLife.Band(z) <= 1) upset++;
            }

            if (upset > 0)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    upset == 1 ? "One villager is unhappy - see their Life tab."
                               : $"{upset} villagers are unhappy - see their Life tabs.");
        }

        Done(today);
    }

    void Done(int today)
    {
        _toldFor = today;
        // The wait is cleared so that the next day's wait starts from zero.
        _askingSince = -1f;
    }
}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.KeepAlive;
using Jalnolor.Net;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;

namespace Jalnolor.Debug;

/// <summary>
///  <c>jalnolor_cpu [seconds]</c> - how much of a busy frame the mod's own Update
///  methods take, and which of them. Wall-clock time is not CPU time - a
///  backgrounded client runs Update at 15 fps with the clock untouched - so a
///  foregrounded run is the only place this number exists.
///
///  <para>
///  Inclusive timing, on purpose. Self-time would need prefixes AND postfixes
///  on every target, and Harmony's prefix core already allocates per patched
///  call (the unload series) - the instrument would be most of what it
///  measures. The number that was asked for is "ms per unit" of a whole
///  tick: what the whole decision costs while the tick is live. Several of
///  the targets below run only inside another of the targets, so their
///  inclusive times are alternatives to read against the two that own them
///  (<c>JobRuntime.Tick</c> and <c>VillagerWalk.Head</c>), never a part of a
///  bottleneck list to add up.
///  </para>
///
///  <para>
///  Harmony.Manual, transiently: patched at the command, measured for the
///  seconds asked, unpatched, reported as one Info line (the console=1
///  doctrine - the measurement is a deliverable, not terminal scrollback).
///  Nobody is astonished mid-measurement and nothing taxes a normal
///  session. Read the result as ratios between steady windows; the log
///  line max-pauses wall-clock timing in precisely the busy windows this
///  exists to measure.
///  </para>
/// </summary>
internal static class LoadMeter
{
    /// <summary>
    /// A separate Harmony id, so UnpatchSelf removes only the timing patches and leaves the mod's
    /// own patches in place.
    /// </summary>
    private const string HarmonyId = "jalnolor.loadmeter";

    /// <summary>
    ///  One <c>Type:Method</c> per row; every method of that name declared on
    ///  the type is timed.
    /// </summary>
    private static readonly string[] Targets =
    {
        "Jalnolor.Villagers.Villager:TryTakeOver",
        "Jalnolor.Villagers.Villager:TryWork",
        "Jalnolor.Villagers.Villager:UnwedgeIfStuck",
        "Jalnolor.Villagers.Villager:EnsureDressed",
        "Jalnolor.Villagers.Villager:EnsureSoftEdgesBetweenVillagers",
        "Jalnolor.Villagers.SmallTalk:Tick",
        "Jalnolor.Villagers.Navigation.VillagerWalk:MoveTowards",
        "Jalnolor.Villagers.Navigation.VillagerWalk:Coast",
        "Jalnolor.Villagers.Navigation.VillagerWalk:Head",
        "Jalnolor.Villagers.Navigation.VillagerWalk:Direct",
        "Jalnolor.Villagers.Navigation.VillagerWalk:DoorWait",
        "Jalnolor.Villagers.Navigation.VillagerWalk:AlongLink",
        "Jalnolor.Villagers.Navigation.Route:Plan",
        "Jalnolor.Villagers.Navigation.StepGuard:Check",
        "Jalnolor.Villagers.Navigation.MovementRescue:Tick",
        "Jalnolor.Villagers.Navigation.MovementRescue:Sweep",
        "Jalnolor.Villagers.Navigation.MovementRescue:DoorAhead",
        "Jalnolor.Villagers.Navigation.MovementRescue:DoorOnRoute",
        "Jalnolor.Jobs.JobRuntime:Tick",
        "Jalnolor.Jobs.QueueRunner:Apply",
        "Jalnolor.Resources.GroundSweep:Near",
        "Jalnolor.Party.Fighting:Choose",
        "Jalnolor.Jobs.Hunt.HuntJob:Nearest",
        "Jalnolor.Party.Escort:Tick",
        "Jalnolor.Villagers.Navigation.NavMeshDriver:Update",
        "Jalnolor.Villagers.Navigation.Grid.GridDriver:Update",
        "Jalnolor.KeepAlive.KeepAliveDriver:Update",
        "Jalnolor.Colonies.StructureReaper:Update",
        "Jalnolor.Colonies.KolonySorter:Update",
        "Jalnolor.Net.ColonyBroadcast:Update",
        "Jalnolor.Party.Voyages.VoyageDriver:Update",
        "Jalnolor.Villagers.IdleWatchDriver:Update",
        "Jalnolor.Villagers.StrayReaper:Update",
        "Jalnolor.Party.PartyDriver:Update",
        "Jalnolor.Party.Expeditions.ExpeditionDriver:Update",
    };

    private static Harmony? _harmony;
    /// <summary>
    /// Keyed by the patched original, so overloads of one name get separate rows.
    /// </summary>
    private static readonly Dictionary<MethodBase, (long Ticks, int Calls)> Spent = new();
    /// <summary>
    /// Game time when the current run ends; only meaningful while Running.
    /// </summary>
    private static float _until = -1f;
    /// <summary>
    /// Negative until the first periodic check, which schedules the first run one full period later
    /// rather than at once.
    /// </summary>
    private static float _nextAuto = -1f;

    private static float _started;
    private static int _frames;

    internal static bool Running => _harmony != null;

    internal static void Register()
    {
        new Terminal.ConsoleCommand(
            "jalnolor_cpu",
            "[seconds] times the mod's busiest methods (default 15) and logs the top of them",
            args =>
            {
                // A missing or unparsable argument gives 15 s; Start clamps any value to 2-120 s.
                var seconds = args.Args.Length > 1 && float.TryParse(args.Args[1], out var parsed) ? parsed : 15f;
                args.Context.AddString(Start(seconds));
            });
    }

    /// <summary>
    ///  The optional periodic run, off by default
    ///  (<see cref="ModConfig.CpuProfileEveryMinutes"/>): at the configured
    ///  cadence it runs one 15 s timing exactly as the console command does,
    ///  one Info line, then goes quiet again.
    /// </summary>
    internal static void Tick()
    {
        var now = UnityEngine.Time.time;

        if (Running)
        {
            // Frames are counted only while timing, for the fps figure in the report.
            _frames++;
            if (now >= _until)
            {
                Finish();
            }
            return;
        }

        // Zero, negative or missing config turns the periodic run off; a console run still works.
        var every = ModConfig.CpuProfileEveryMinutes?.Value ?? 0;
        if (every <= 0)
        {
            return;
        }

        if (_nextAuto < 0f)
        {
            _nextAuto = now + every * 60f;
        }

        if (now < _nextAuto)
        {
            return;
        }

        // The next periodic run is counted from when this one starts, not from when it finishes.
        _nextAuto = now + every * 60f;
        Log.Info("[cpu-top] " + Start(15f));
    }

    internal static string Start(float seconds)
    {
        if (Running)
        {
            return "already timing";
        }

        // Leftover timings from an earlier run are discarded before any new patches go in.
        Spent.Clear();
        _harmony = new Harmony(HarmonyId);
        var before = new HarmonyMethod(typeof(LoadMeter), nameof(Before));
        var after = new HarmonyMethod(typeof(LoadMeter), nameof(After));

        var patched = 0;
        var missing = new List<string>();
        foreach (var target in Targets)
        {
            var colon = target.IndexOf(':');
            // The declaring type only, no inherited-method fallback: a
            // base-class hit would be timed twice under one name. Zero
            // patches for a name is reported, never guessed around - a
            // rename must show itself.
            var type = AccessTools.TypeByName(target.Substring(0, colon));
            var name = target.Substring(colon + 1);
            var hits = 0;
            if (type != null)
            {
                foreach (var method in AccessTools.GetDeclaredMethods(type))
                {
                    if (method.Name != name || method.IsAbstract || method.ContainsGenericParameters)
                    {
                        continue;
                    }

                    try
                    {
                        // Prefix and postfix together let __state carry the start timestamp to the
                        // matching postfix.
                        _harmony.Patch(method, prefix: before, postfix: after);
                        hits++;
                    }
                    catch (Exception ex)
                    {
                        // A failed patch is listed with its exception type, and the name is also
                        // listed as not found when it has no other hit.
                        missing.Add($"{target} ({ex.GetType().Name})");
                    }
                }
            }

            if (hits == 0)
            {
                missing.Add(target);
            }

            patched += hits;
        }

        _started = UnityEngine.Time.time;
        // Example: 300 requested gives 120 s; 0.5 gives 2 s.
        _until = _started + UnityEngine.Mathf.Clamp(seconds, 2f, 120f);
        _frames = 0;
        var result = $"timing {patched} method(s) for {_until - _started:0} s" +
                     (missing.Count > 0 ? "; not found: " + string.Join(", ", missing) : string.Empty);
        Log.Info("[cpu-top] " + result);
        return result;
    }

    private static void Before(out long __state) => __state = Stopwatch.GetTimestamp();

    private static void After(long __state, MethodBase __originalMethod)
    {
        // Inclusive wall time spent inside the method, summed per method
        // together with its call count.
        var elapsed = Stopwatch.GetTimestamp() - __state;
        // A missing key yields (0, 0), so the first call stores its own elapsed time and a count
        // of one.
        Spent.TryGetValue(__originalMethod, out var existing);
        Spent[__originalMethod] = (existing.Ticks + elapsed, existing.Calls + 1);
    }

    private static void Finish()
    {
        // Floored at 0.1 s so the per-second rates never divide by zero.
        var seconds = UnityEngine.Mathf.Max(0.1f, UnityEngine.Time.time - _started);
        try
        {
            // If removing the patches fails, the handle is still dropped below, so Running turns
            // false while patches may remain.
            _harmony!.UnpatchAll(_harmony.Id);
        }
        catch (Exception ex)
        {
            Log.Warning("[cpu-top] could not take the timing out: " + ex.Message);
        }

        _harmony = null;

        var rows = new List<KeyValuePair<MethodBase, (long Ticks, int Calls)>>(Spent);
        // Ordered by total inclusive time, largest first; only the first Top rows are printed.
        rows.Sort((a, b) => b.Value.Ticks.CompareTo(a.Value.Ticks));

        var sb = new StringBuilder();
        sb.Append($"[cpu-top] {seconds:0} s, {_frames / seconds:0} fps, {Villager.Instances.Count} villager(s) loaded - ms per second (inclusive), calls per second:");
        for (var i = 0; i < rows.Count && i < Top; i++)
        {
            // Stopwatch ticks to milliseconds; for example 5,000,000 ticks at 10,000,000 per
            // second is 500 ms, or 33 ms/s over 15 s.
            var ms = rows[i].Value.Ticks * 1000.0 / Stopwatch.Frequency;
            var method = rows[i].Key;
            sb.Append($"\n  {ms / seconds,8:0.00} ms/s  {rows[i].Value.Calls / seconds,8:0} /s  {method.DeclaringType?.Name}.{method.Name}");
        }

        Log.Info(sb.ToString());
        Spent.Clear();
    }

    private const int Top = 25;
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Jalnolor.Core;
using Jalnolor.Patches;

namespace Jalnolor.Party.Voyages
{
    // The voyage computation off the main thread, when ModConfig.SeaPlanThreaded is on. The world data it
    // reads is checked against the main thread once a session; if the check disagrees, or the worker fails
    // too often, the routes go back to the main thread. The routes are the same either way - only where the
    // time is spent changes.
    internal static class SeaWorker
    {
        internal const double MostSeconds = 60.0;       // one plan may spend at most this
        /// <summary>
        /// The count is read on the main thread but raised only by posted actions, so it changes
        /// only during a drain.
        /// </summary>
        private const int MostFailures = 2;             // go back after this many failures, not one

        private enum Check { NotYet, Running, Agreed, Disagreed }
        private static Check _check = Check.NotYet;

        /// <summary>
        /// Checked before each plan is queued; once false the plan is charted on the main thread
        /// instead.
        /// </summary>
        internal static bool Enabled => ModConfig.SeaPlanThreaded != null && ModConfig.SeaPlanThreaded.Value
            && _failures < MostFailures && _check != Check.Disagreed;

        // Failures on the worker; reset with the world.
        private static int _failures;

        // Everything here is about to touch the world's data, so it is checked against the main thread
        // first - once a session, and only while there is a world to check with.
        private static void SelfCheck()
        {
            WorldGenerator world = WorldGenerator.instance;
            // _check stays NotYet, so the next Start tries the check again.
            if (world == null) return;                  // no world yet - there is no check to make
            // Running stops Start from queuing a second check while this one is in flight.
            _check = Check.Running;

            // Seeded by the world, so the same points are drawn each session for a given world.
            System.Random random = new System.Random(world.GetSeed());
            float[] xs = new float[CheckPoints], zs = new float[CheckPoints];
            for (int i = 0; i < CheckPoints; i++)
            {
                // Points spread across -10000 to 10000 on each axis, matching WorldEdge in
                // SeaReachChart.
                xs[i] = (float)(random.NextDouble() * 20000.0 - 10000.0);
                zs[i] = (float)(random.NextDouble() * 20000.0 - 10000.0);
            }

            Enqueue(() =>
            {
                float[] heights = new float[CheckPoints];
                bool[] ashlands = new bool[CheckPoints];
                for (int i = 0; i < CheckPoints; i++)
                {
                    heights[i] = world.GetHeight(xs[i], zs[i]);
                    ashlands[i] = WorldGenerator.IsAshlands(xs[i], zs[i]);
                }
                // The comparison needs the main thread's own answers, so it runs at a later drain.
                Post(() => Compare(world, xs, zs, heights, ashlands));
            });
        }

        private static void Compare(WorldGenerator world, float[] xs, float[] zs, float[] heights, bool[] ashlands)
        {
            // If the world changed before the drain, the answers belong to another world and are
            // dropped; Stop has already reset the state.
            if (!ReferenceEquals(world, WorldGenerator.instance)) return;
            int differ = 0;
            for (int i = 0; i < xs.Length; i++)
            {
                float theirs = world.GetHeight(xs[i], zs[i]);
                // One millimetre of slack absorbs float noise; any bigger gap or any Ashlands
                // mismatch counts as a difference.
                if (Math.Abs(theirs - heights[i]) > 0.001f
                    || WorldGenerator.IsAshlands(xs[i], zs[i]) != ashlands[i]) differ++;
            }
            _check = differ == 0 ? Check.Agreed : Check.Disagreed;
            if (differ == 0) Log.Info("[voyage] chart worker self-check: " + xs.Length + " points agree with the main thread - routes are charted off it");
            else Log.Warning("[voyage] chart worker self-check: " + differ + " of " + xs.Length + " points differ from the main thread - routes are charted on the main thread this session");
        }
        // Points sampled by the self-check.
        private const int CheckPoints = 2000;

        /// <summary>
        /// Thread-static, so it is true only on the worker thread, which sets it at the top of
        /// Loop.
        /// </summary>
        [ThreadStatic] private static bool _onWorker;
        internal static bool OnWorker => _onWorker;

        // Which world generation the job now running started against.
        internal static int JobGeneration { get; private set; }

        private static readonly object Gate = new object();
        private static readonly Queue<Action> Waiting = new Queue<Action>();
        private static readonly Queue<Action> Back = new Queue<Action>();
        private static readonly AutoResetEvent Wake = new AutoResetEvent(false);
        private static readonly List<SeaPlan> Issued = new List<SeaPlan>();

        private static volatile Thread _thread;
        private static volatile bool _stopping;
        private static volatile SeaPlan _current;

        static SeaWorker() => WorldScoped.OnReset(Stop);

        // Queued once, charted whole on the worker, and merged on the main thread by a later drain.
        internal static void Run(SeaPlan plan)
        {
            // A plan is queued only once; a second call for the same plan does nothing.
            if (plan == null || plan.Queued) return;
            plan.Queued = true;
            Issued.Add(plan);
            Start();
            Enqueue(() => Chart(plan));
            // The bodies of water are asked for alongside the plans.
            SeaReachChart.Request();
        }

        // Run on the worker once anything queued before this call has been. The generation is stamped
        // before the job runs, on the worker.
        internal static void Queue(Action job, int generation)
        {
            Start();
            Enqueue(() => { JobGeneration = generation; job(); });
        }

        // From anywhere, main thread or worker - the line comes back out with the next drain.
        internal static void Say(string line) => Post(() => Log.Info(line));

        // On the main thread. Plans no longer wanted are cancelled rather than merged late, and whatever
        // the worker posted back since the last drain is applied here.
        internal static void Drain(ICollection<SeaPlan> wanted)
        {
            // Backwards, so removing leaves the rest in place.
            for (int i = Issued.Count - 1; i >= 0; i--)
            {
                SeaPlan plan = Issued[i];
                // Plans that finished or failed drop out of the issued list without being
                // cancelled.
                if (plan.State != ChartState.Running) { Issued.RemoveAt(i); continue; }
                // A null wanted set keeps every pending plan.
                if (wanted == null || wanted.Contains(plan)) continue;
                plan.Cancel();                          // no longer wanted
                Issued.RemoveAt(i);
            }

            while (true)
            {
                Action back;
                lock (Gate)
                {
                    // The lock is held only long enough to take one action; the action runs
                    // outside it, so the worker can keep posting.
                    if (Back.Count == 0) break;
                    back = Back.Dequeue();
                }
                Guarded.Watch("SeaWorker.Drain", back);
            }
        }

        private static void Start()
        {
            // A new thread is started after Stop set _thread to null or after the old thread
            // ended.
            if (_thread != null && _thread.IsAlive) return;
            _stopping = false;
            _thread = new Thread(Loop) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "Jalnolor sea chart" };
            _thread.Start();
            if (_check == Check.NotYet) SelfCheck();    // once a session
        }

        private static void Enqueue(Action job)
        {
            lock (Gate) Waiting.Enqueue(job);
            Wake.Set();
        }

        private static void Post(Action back)
        {
            lock (Gate) Back.Enqueue(back);
        }

        private static void Loop()
        {
            _onWorker = true;
            while (!_stopping && _thread == Thread.CurrentThread)
            {
                Action job = null;
                lock (Gate) if (Waiting.Count > 0) job = Waiting.Dequeue();
                // The one-second timeout lets the loop notice _stopping even if no Set arrives.
                if (job == null) { Wake.WaitOne(1000); continue; }
                try { job(); }
                catch (Exception e) { Post(() => Log.Warning("[voyage] the chart worker failed: " + e)); }
            }
        }

        // On the worker: run the plan to its end within MostSeconds and post the outcome back. Failures
        // are counted, and past MostFailures the routes go back to the main thread.
        private static void Chart(SeaPlan plan)
        {
            if (plan.Cancelled) return;
            _current = plan;
            // Stamped on the worker before the plan runs, so code in it can compare against the
            // current generation.
            JobGeneration = plan.Generation;
            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                plan.RunToEnd(MostSeconds);
            }
            catch (Exception e)
            {
                // Whatever the worker had is abandoned whole.
                plan.Abandon("the chart worker failed");
                Exception failure = e;
                Post(() =>
                {
                    // Counted on the main thread, through the drain, so Enabled sees it only after
                    // the post is applied.
                    _failures++;
                    Log.Warning("[voyage] the chart worker failed (" + _failures + " of " + MostFailures + " before routes go back to the main thread): " + failure);
                });
            }
            finally { _current = null; }

            double seconds = clock.Elapsed.TotalSeconds;
            ChartState state = plan.State;
            int cells = plan.Expanded;
            // A cancelled plan is not logged, since a cancellation usually comes with a world
            // reset that has already cleared Back.
            if (!plan.Cancelled) Post(() => Log.Info("[voyage] charted on the worker: " + state + " in " + seconds.ToString("0.00") + "s, " + cells + " cells looked at"));
        }

        // When the world goes: everything queued or issued is cancelled and the check starts over.
        private static void Stop()
        {
            _stopping = true;
            // The plan running now is cancelled first, so the worker stops it early instead of
            // finishing work for a world that is gone.
            _current?.Cancel();
            lock (Gate) { Waiting.Clear(); Back.Clear(); }
            foreach (SeaPlan plan in Issued) plan.Cancel();
            Issued.Clear();
            Wake.Set();
            // The old thread ends on its own after seeing _stopping; a later Start makes a fresh
            // one.
            _thread = null;
            _failures = 0;
            _check = Check.NotYet;
        }
    }
}

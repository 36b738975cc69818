/*
 * Gives the player console commands for the Kolony whose base they stand at: send its first party
 * ahead, run goods from this base to the nearest other one, or recall every party out. Each
 * command first finds the Kolony through Mine, which prints a hint and returns null when none is
 * found. It then checks its own arguments and answers with one console line. Only then does it
 * hand the work to ExpeditionRun, whose message is echoed back.
 */
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Gui;
using UnityEngine;

namespace Jalnolor.Party
{
    // Sends a Kolony's first party a little way ahead of the player, and calls one home:
    // the panel's job with no panel. Every command acts on the Kolony of the base the
    // player is standing at.
    internal static class ExpeditionConsole
    {
        internal static void Register()
        {
            // Args[0] is the command word itself, so each handler reads its arguments from index
            // 1.
            new Terminal.ConsoleCommand("jalnolor_expedition", "[metres] [scout|gather|patrol|guard] sends your Kolony's first party that far ahead of you (default 300, scout)", args => Send(args.Context, args.Args), true, false, true);
            new Terminal.ConsoleCommand("jalnolor_route", "<item> [amount] [keep there] has your Kolony's first party carry that from the base you stand at to the nearest other base, again and again (default 50)", args => Route(args.Context, args.Args), true, false, true);
            new Terminal.ConsoleCommand("jalnolor_recall", "calls home every party your Kolony has out", args => Recall(args.Context), true, false, true);
        }

        private static Colony Mine(Terminal console)
        {
            Player player = Player.m_localPlayer;
            // KolonyPick.Best chooses the base from the player's position, and Live being null is
            // how a miss shows.
            Settlement here = player != null ? KolonyPick.Best(player.transform.position) : default(Settlement);
            if (here.Live != null) return here.Live;

            console.AddString("Stand at one of your Kolony's bases.");
            return null;
        }

        private static void Send(Terminal console, string[] args)
        {
            Colony kolony = Mine(console);
            if (kolony == null) return;

            float distance = 300f;
            // The number is parsed with the invariant culture, so "300.5" reads the same in every
            // locale. NaN and infinity are refused, but a negative or tiny distance is let through
            // and raised to 20 m further down.
            if (args != null && args.Length > 1
                && (!float.TryParse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out distance)
                    || float.IsNaN(distance) || float.IsInfinity(distance)))
            {
                console.AddString("How far, in metres?");
                return;
            }

            // Only an order is sent from here: a goal given as a number, or one that
            // carries goods, is refused.
            ExpeditionGoal goal = ExpeditionGoal.Scout;
            // Enum.TryParse also accepts digits such as "2", so a numeric goal is caught by
            // IsDefined and int.TryParse. Goods-carrying goals are refused because they belong to
            // jalnolor_route.
            if (args != null && args.Length > 2
                && (!System.Enum.TryParse(args[2], true, out goal) || !System.Enum.IsDefined(typeof(ExpeditionGoal), goal)
                    || int.TryParse(args[2], out int number) || ExpeditionGoalTable.Of(goal).CarriesGoods))
            {
                console.AddString("The goal is scout, gather, patrol or guard.");
                return;
            }

            List<BandRecord> bands = BandRoster.Of((Settlement)kolony);
            if (bands.Count == 0)
            {
                console.AddString("The Kolony has no party to send - make one on the Parties page.");
                return;
            }

            Player player = Player.m_localPlayer;
            Vector3 ahead = player.transform.forward;
            // Flattening the facing keeps the target level even when the player looks up or down.
            // For example, a forward of (0, -0.6, 0.8) becomes (0, 0, 0.8), which normalizes to
            // (0, 0, 1), so the point lands 300 m due north.
            ahead.y = 0f;

            List<Vector3> route = new List<Vector3> { player.transform.position + ahead.normalized * Mathf.Max(20f, distance) };

            string message;
            // An order's ceiling and the pay back are the orders page's to set and a
            // goods run's to state; the console asks neither.
            ExpeditionRun.Send(kolony, bands[0], route, goal, ModConfig.ExpeditionRadius.Value, false, out message);
            console.AddString(message);
        }

        private static void Route(Terminal console, string[] args)
        {
            Colony kolony = Mine(console);
            if (kolony == null) return;

            // The item must name a prefab the scene knows, so a misspelt name is refused before
            // anything is sent.
            if (args == null || args.Length < 2 || ZNetScene.instance == null || ZNetScene.instance.GetPrefab(args[1]) == null)
            {
                console.AddString("Carry what? Give an item's prefab name - Wood, Stone, CopperOre.");
                return;
            }

            int amount = 50, keep = 0;
            // Since && binds tighter than ||, each optional number is checked only when it is
            // given. A trip must carry at least 1, while keep may be 0.
            if (args.Length > 2 && (!int.TryParse(args[2], out amount) || amount <= 0)
                || args.Length > 3 && (!int.TryParse(args[3], out keep) || keep < 0))
            {
                console.AddString("How many a trip, and how many to keep there, are whole numbers.");
                return;
            }

            // This base's own id is passed in so that it is not picked as its own destination.
            ZDO otherBase = Kolony.NearestBase(kolony.State.KolonyId, kolony.transform.position, kolony.Id);
            if (otherBase == null)
            {
                console.AddString("The Kolony has no other base to carry to - place a second hearth.");
                return;
            }

            List<BandRecord> bands = BandRoster.Of((Settlement)kolony);
            if (bands.Count == 0)
            {
                console.AddString("The Kolony has no party to send - make one on the Parties page.");
                return;
            }

            List<RouteGood> goods = new List<RouteGood> { new RouteGood { Item = args[1], Amount = amount, KeepThere = keep } };

            // The route is left empty because a goods run travels to otherBase rather than along
            // points.
            ExpeditionRun.Send(kolony, bands[0], new List<Vector3>(), ExpeditionGoal.Supply, ModConfig.ExpeditionRadius.Value, true, out string message, otherBase, goods);
            console.AddString(message);
        }

        private static void Recall(Terminal console)
        {
            Colony kolony = Mine(console);
            if (kolony == null) return;

            // Expeditions.Of can hand back its cached list, so the loop walks a copy.
            List<ExpeditionRecord> records = new List<ExpeditionRecord>(Expeditions.Of(kolony.State));
            if (records.Count == 0) console.AddString("No party is out.");

            foreach (ExpeditionRecord record in records)
            {
                ExpeditionRun.Recall(kolony.State, record.Id, out string message);
                console.AddString(message);
            }
        }
    }
}

/*
 * Turns a captain's expedition commands into action, either on this machine or by asking the
 * server. Each public order checks ColonyCommands.MustAsk. When it is set, the order packs its
 * arguments into invariant-culture strings, sends them as a Command.Expedition, and reports only
 * that the request went out. Otherwise it calls the matching ExpeditionRun method directly. Heard
 * is the receiving side: it reads the same list, with the verb at index 1 and the band or
 * expedition id at index 2, rebuilds routes and goods, and runs the order there.
 */
namespace Jalnolor.Party;

using System;
using System.Collections.Generic;
using System.Globalization;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Net;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

/// <summary>The captain's orders to the one who walks off with the party, whether the colony is played on this machine or not.</summary>
internal static class ExpeditionOrders
{
    private const string NoServer = "Could not reach the server.";

    /// <summary>
    /// The strings sent here are home id, "send", band id, goal, radius, repeat, points, target,
    /// goods and mostDays, and HeardSend reads them back at exactly those indices. Reordering
    /// either side breaks sending.
    /// </summary>
    internal static bool Send(Settlement home, BandRecord band, List<Vector3> route, ExpeditionGoal goal,
        float radius, bool repeat, out string said, ZDOID to = default, List<RouteGood> goods = null, float mostDays = 0f)
    {
        if (!home.IsValid || band is null || route is null) { said = "That party cannot be sent."; return false; }

        if (ColonyCommands.MustAsk)
        {
            List<(string Item, int Amount, int KeepThere)> orders = new();

            if (goods is not null) foreach (RouteGood good in goods) orders.Add((good.Item, good.Amount, good.KeepThere));

            // A home with no id fails without sending. The radius keeps one decimal (37.46 becomes
            // "37.5") and mostDays keeps two. An unset target goes as an empty string, which
            // HeardSend reads as no target.
            bool sent = !home.Id.IsNone() && ColonyCommands.Send(Command.Expedition,
                home.Id.ToString(), "send", band.Id, ((int)goal).ToString(CultureInfo.InvariantCulture),
                radius.ToString("0.#", CultureInfo.InvariantCulture), repeat ? "1" : "0",
                ExpeditionWire.Points(ExpeditionRecord.Flat(route)), to.IsNone() ? string.Empty : to.ToString(),
                ExpeditionWire.Goods(orders), mostDays.ToString("0.##", CultureInfo.InvariantCulture));
            said = sent ? "Asking for " + band.Name + " to be sent..." : NoServer;
            return sent;
        }

        // With no live colony object here, the order cannot run locally and is refused instead of
        // being queued.
        if (home.Live == null)
        {
            said = "Nothing is built at " + home.State.BaseLabel + " on this machine just now - go nearer to send a party from it.";
            return false;
        }

        // The target id is resolved to a ZDO only when one was given; otherwise null is passed.
        return ExpeditionRun.Send(home.Live, band, route, goal, radius, repeat, out said,
            to.IsNone() ? null : Records.Zdo(to), goods, mostDays);
    }

    internal static string Problem(Vector3 from, List<Vector3> route) => ExpeditionRun.Problem(from, route);

    internal static string Full(Settlement kolony) => kolony.IsValid ? ExpeditionRun.Full(Expeditions.Of(kolony.State)) : null;

    internal static bool Recall(Settlement kolony, string id, out string said)
    {
        if (!ColonyCommands.MustAsk) return ExpeditionRun.Recall(kolony.State, id, out said);

        bool sent = !kolony.Id.IsNone() && ColonyCommands.Send(Command.Expedition, kolony.Id.ToString(), "recall", id);
        said = sent ? "Calling them home..." : NoServer;
        return sent;
    }

    internal static bool Reroute(Settlement kolony, string id, List<Vector3> route, out string said)
    {
        if (!ColonyCommands.MustAsk) return ExpeditionRun.Reroute(kolony.State, id, route, out said);

        bool sent = !kolony.Id.IsNone() && ColonyCommands.Send(Command.Expedition, kolony.Id.ToString(), "reroute", id, ExpeditionWire.Points(ExpeditionRecord.Flat(route)));
        said = sent ? "Sending the new route..." : NoServer;
        return sent;
    }

    internal static bool ChangeOrder(Settlement kolony, string id, List<RouteGood> goods, out string said)
    {
        if (!ColonyCommands.MustAsk) return ExpeditionRun.ChangeOrder(kolony.State, id, goods, out said);

        // The keep-there amount is always sent as 0, and the "order" branch of Heard drops that
        // field anyway.
        List<(string Item, int Amount, int KeepThere)> orders = new(goods.Count);

        foreach (RouteGood good in goods) orders.Add((good.Item, good.Amount, 0));

        bool sent = !kolony.Id.IsNone() && ColonyCommands.Send(Command.Expedition, kolony.Id.ToString(), "order", id, ExpeditionWire.Goods(orders));
        said = sent ? "Sending the new order..." : NoServer;
        return sent;
    }

    internal static bool SetPickUp(Settlement kolony, string id, bool all, out string said)
    {
        if (!ColonyCommands.MustAsk) return ExpeditionRun.SetPickUp(kolony.State, id, all, out said);

        bool sent = !kolony.Id.IsNone() && ColonyCommands.Send(Command.Expedition, kolony.Id.ToString(),
            "pickup", id, all ? "all" : "listed");
        said = sent ? "Sending..." : NoServer;
        return sent;
    }

    /// <summary>A captain on another machine: the words to act on, and the words to say back.</summary>
    internal static void Heard(Colony home, List<string> args, out string said)
    {
        // This message stays as the answer whenever the arguments are too short or fail to parse.
        said = "That order could not be read.";

        if (home == null || args is null || args.Count < 3) return;

        // Index 0 is the colony id, index 1 the verb, and index 2 the party or band id.
        switch (args[1])
        {
            case "recall":
                ExpeditionRun.Recall(home.State, args[2], out said);
                return;

            case "reroute":
                if (args.Count >= 4 && TryRoute(args[3], out List<Vector3> changed)) ExpeditionRun.Reroute(home.State, args[2], changed, out said);
                return;

            case "send":
                // Nine entries are required; the tenth, mostDays, is optional.
                if (args.Count >= 9) HeardSend(home, args, ref said);
                return;

            case "order":
                // Goods arrive as (item, amount, keep-there) triples, read with a limit of 16
                // passed to TryGoods.
                if (args.Count >= 4 && ExpeditionWire.TryGoods(args[3], 16, out List<(string Item, int Amount, int KeepThere)> orders))
                {
                    List<RouteGood> goods = new(orders.Count);

                    foreach ((string Item, int Amount, int _) in orders) goods.Add(new RouteGood { Item = Item, Amount = Amount });

                    ExpeditionRun.ChangeOrder(home.State, args[2], goods, out said);
                }
                return;

            case "pickup":
                if (args.Count >= 4) ExpeditionRun.SetPickUp(home.State, args[2], args[3] == "all", out said);
                return;

            default:
                // A captain on a server that predates a new order: said so, rather than read as something else.
                said = "The server runs an older Jalnolor and does not know that order - update the server's mod.";
                return;
        }
    }

    private static void HeardSend(Colony home, List<string> args, ref string said)
    {
        BandRecord band = BandRoster.Find(home, args[2]);

        if (band is null) { said = "That party is gone."; return; }

        // Any failure here returns with the "could not be read" answer. Enum.IsDefined rejects
        // goal numbers outside ExpeditionGoal, and a NaN radius is refused.
        if (!int.TryParse(args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int goal)
            || !Enum.IsDefined(typeof(ExpeditionGoal), goal)
            || !float.TryParse(args[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float radius) || float.IsNaN(radius)
            || !TryRoute(args[6], out List<Vector3> route)
            || !ExpeditionWire.TryGoods(args[8], 16, out List<(string Item, int Amount, int KeepThere)> wares)) return;

        List<RouteGood> goods = new();

        foreach ((string item, int amount, int keepThere) in wares)
        {
            // Items the scene has no prefab for are skipped silently. With no ZNetScene at all,
            // every item is skipped and the party goes with no goods.
            if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(item) == null) continue;

            goods.Add(new RouteGood { Item = item, Amount = amount, KeepThere = keepThere });
        }

        ZDO to = string.IsNullOrEmpty(args[7]) ? null : Records.Zdo(ColonyMirror.Parse(args[7]));
        float mostDays = 0f;

        // A failed parse leaves mostDays at 0, and a NaN becomes 0 below, matching the local
        // default.
        if (args.Count >= 10) float.TryParse(args[9], NumberStyles.Float, CultureInfo.InvariantCulture, out mostDays);

        ExpeditionRun.Send(home, band, route, (ExpeditionGoal)goal, radius, args[5] == "1", out said, to, goods,
            float.IsNaN(mostDays) ? 0f : mostDays);
    }

    /// <summary>The route named by the captain, kept short enough to send.</summary>
    private static bool TryRoute(string text, out List<Vector3> route)
    {
        route = new List<Vector3>();

        // The limit of 32 is passed to TryPoints; if it fails, route is left as an empty list.
        if (!ExpeditionWire.TryPoints(text, 32, out List<float> flat)) return false;

        // Values are read as x,z pairs, and an odd trailing value is ignored: [10, 20, 30, 40]
        // gives two points, (10, 20) and (30, 40).
        for (int i = 0; i + 1 < flat.Count; i += 2) route.Add(OnTheGround(flat[i], flat[i + 1]));

        return true;
    }

    /// <summary>
    /// The height comes from the world generator's terrain at x,z, or is 0 when no generator exists
    /// yet.
    /// </summary>
    internal static Vector3 OnTheGround(float x, float z) => new(x, WorldGenerator.instance is not null ? WorldGenerator.instance.GetHeight(x, z) : 0f, z);
}

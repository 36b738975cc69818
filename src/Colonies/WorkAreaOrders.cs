using System;
using System.Collections.Generic;
using System.Globalization;
using Jalnolor.Net;
using UnityEngine;

namespace Jalnolor.Colonies
{
    // The one road by which work areas get drawn, kept, and taken away - the desk's parcels, the
    // builder's boxes, the farmer's fields. On a server that has this mod the Kolony those live in
    // belongs to someone, so the list lives on their server and every draw or kept colour is an order
    // to it; dictated to it, a client built the same list in its own memory and the server never saw
    // a box, so the builders never learned about them. Against a server that does not have it, or not
    // yet, everything is as it always was.
    internal static class WorkAreaOrders
    {
        /// <summary>
        /// These strings travel in orders and are matched by Apply on the receiving side. Changing
        /// one makes a peer without the change answer that it does not know the order.
        /// </summary>
        internal const string AddVerb = "add", RenameVerb = "rename", RadiusVerb = "radius",
            MoveVerb = "move", PauseVerb = "pause", RemoveVerb = "remove";
        // The colours of a work area the order regular is not in. Farming's fields are these, given a
        // name as well; a field and a parcel are the same record.
        internal const string SowVerb = "sow", ReapVerb = "reap", CropsVerb = "crops", FieldVerb = "field";

        private const string NoServer = "The server cannot be reached right now.";

        // The name is given by whoever adds the area and travels with the order.
        internal static bool Add(Settlement colony, Vector3 centre, float radius, string name, out string said) =>
            Act(colony, AddVerb, string.Empty, Point(centre), Number(radius), name ?? string.Empty, out said);

        // One of a farmer's fields. Its colours are set separately.
        internal static bool AddField(Settlement colony, Vector3 centre, float radius, out string said) =>
            Act(colony, FieldVerb, string.Empty, Point(centre), Number(radius), string.Empty, out said);

        /// <summary>
        /// On and off travel as '1' and '0'; Apply treats anything but '1' as off.
        /// </summary>
        internal static bool Sow(Settlement colony, string id, bool on, out string said) =>
            Act(colony, SowVerb, id, on ? "1" : "0", string.Empty, string.Empty, out said);

        internal static bool Reap(Settlement colony, string id, bool on, out string said) =>
            Act(colony, ReapVerb, id, on ? "1" : "0", string.Empty, string.Empty, out said);

        // The crops a field grows, by prefab name.
        internal static bool Crops(Settlement colony, string id, List<string> crops, out string said) =>
            Act(colony, CropsVerb, id, string.Join(",", crops ?? new List<string>()),
                string.Empty, string.Empty, out said);

        internal static bool Rename(Settlement colony, string id, string name, out string said) =>
            Act(colony, RenameVerb, id, name ?? string.Empty, string.Empty, string.Empty, out said);

        internal static bool Resize(Settlement colony, string id, float radius, out string said) =>
            Act(colony, RadiusVerb, id, Number(radius), string.Empty, string.Empty, out said);

        internal static bool Move(Settlement colony, string id, Vector3 centre, out string said) =>
            Act(colony, MoveVerb, id, Point(centre), string.Empty, string.Empty, out said);

        /// <summary>
        /// Paused travels as '1', and Apply turns it round into InService false.
        /// </summary>
        internal static bool Pause(Settlement colony, string id, bool paused, out string said) =>
            Act(colony, PauseVerb, id, paused ? "1" : "0", string.Empty, string.Empty, out said);

        internal static bool Remove(Settlement colony, string id, out string said) =>
            Act(colony, RemoveVerb, id, string.Empty, string.Empty, string.Empty, out said);

        private static bool Act(Settlement colony, string verb, string id, string a, string b, string c, out string said)
        {
            if (!colony.IsValid) { said = "No Kolony here."; return false; }
            // Here true means only that the order was sent, before the server has applied
            // anything.
            if (ColonyCommands.MustAsk)
            {
                bool sent = ColonyCommands.Send(Command.WorkArea,
                    colony.Id.ToString(), verb, id, a, b, c);
                said = sent ? "Asking..." : NoServer;
                return sent;
            }
            // The local path builds the same argument list the server receives, so both go through
            // Apply with one layout: Kolony id, verb, id, then a, b, c.
            return Apply(colony, new List<string>
            {
                colony.Id.ToString(), verb, id, a, b, c
            }, out said);
        }

        // The server's hand on the work area order the arguments carry.
        internal static void Heard(Settlement colony, List<string> args, out string said) => Apply(colony, args, out said);

        // Every change writes the whole list back, so orders are applied one at a time.
        private static bool Apply(Settlement colony, List<string> args, out string said)
        {
            said = "That order could not be read.";
            // Fewer than three arguments carry no verb or id. Any of a, b, c that is missing reads
            // as empty.
            if (!colony.IsValid || args == null || args.Count < 3) return false;
            string verb = args[1], id = args[2];
            string a = args.Count > 3 ? args[3] : string.Empty;
            string b = args.Count > 4 ? args[4] : string.Empty;
            string c = args.Count > 5 ? args[5] : string.Empty;

            ColonyState state = colony.State;
            switch (verb)
            {
                case AddVerb:
                    Vector3 at; float reach;
                    // For add, a is the point, b the reach and c the name; the id argument is
                    // unused.
                    if (!TryPoint(a, out at) || !TryNumber(b, out reach)) return false;
                    return WorkAreas.Add(state, at, reach, c, out said, true, WorkAreaKind.Area, null).Length > 0;
                case RenameVerb: return WorkAreas.Rename(state, id, a, out said);
                case RadiusVerb: float newReach; return TryNumber(a, out newReach) && WorkAreas.SetRadius(state, id, newReach, out said);
                case MoveVerb: Vector3 newHome; return TryPoint(a, out newHome) && WorkAreas.Move(state, id, newHome, out said);
                case PauseVerb: return WorkAreas.SetInService(state, id, a != "1", out said);
                case RemoveVerb: return WorkAreas.Remove(state, id, out said);
                case FieldVerb:
                    Vector3 ground; float spread;
                    if (!TryPoint(a, out ground) || !TryNumber(b, out spread)) return false;
                    // A new field is refused when its centre lies within an existing field's reach
                    // on the ground plane. Fields that only overlap are still allowed.
                    WorkAreaRecord under = WorkAreas.FieldAt(state, ground);
                    if (under != null)
                    {
                        said = under.Name + " is already registered there.";
                        return false;
                    }
                    return WorkAreas.Add(state, ground, spread, string.Empty, out said, true, WorkAreaKind.Field, null).Length > 0;
                case SowVerb: return WorkAreas.SetSow(state, id, a == "1", out said);
                case ReapVerb: return WorkAreas.SetReap(state, id, a == "1", out said);
                case CropsVerb:
                    // An empty crop text gives an empty list, which means any crop the job lists.
                    return WorkAreas.SetCrops(state, id, a.Length == 0
                        ? new List<string>()
                        : new List<string>(a.Split(',')), out said);
            }
            // Any verb not matched above ends here.
            said = "The server runs an older Jalnolor and does not know that order - update the server's mod.";
            return false;
        }

        /// <summary>
        /// At most one decimal, in the invariant culture so a comma decimal separator cannot split
        /// a point: 12.34 gives '12.3', 32 gives '32'.
        /// </summary>
        private static string Number(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);
        /// <summary>
        /// For example, (10.24, 3, -7.06) goes as '10.2,3,-7.1'.
        /// </summary>
        private static string Point(Vector3 p) => Number(p.x) + "," + Number(p.y) + "," + Number(p.z);
        /// <summary>
        /// NaN is refused, so an order cannot carry one into a radius or a point.
        /// </summary>
        private static bool TryNumber(string s, out float value) => float.TryParse(s,
            NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value);
        private static bool TryPoint(string s, out Vector3 point)
        {
            point = default(Vector3);
            string[] parts = (s ?? string.Empty).Split(',');
            float x, y, z;
            // Exactly three parts, each a number, or the whole point is rejected.
            if (parts.Length != 3 || !TryNumber(parts[0], out x) || !TryNumber(parts[1], out y) || !TryNumber(parts[2], out z)) return false;
            point = new Vector3(x, y, z);
            return true;
        }
    }
}

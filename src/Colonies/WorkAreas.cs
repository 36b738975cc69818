using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// One work area or field as the rest of the mod sees it. The stored form is the text line
    /// WorkAreaRules.Encode writes.
    /// </summary>
    internal sealed class WorkAreaRecord
    {
        internal string Id = string.Empty;
        internal string Name = string.Empty;
        internal float X, Y, Z;

        /// <summary>
        /// A record built without setting Radius starts at 32 m, the box default.
        /// </summary>
        internal float Radius = WorkAreaRules.DefaultRadius;
        internal bool InService = true;
        /// <summary>
        /// Built from Id each time, as 'wa:' followed by the id.
        /// </summary>
        internal string Token { get { return WorkAreaRules.Token(Id); } }

        // An area is a box someone put down to be named on the board and have its roads built to it. A
        // field is one of a farmer's, which is never offered as a parcel - it is the farmer's to work.
        internal bool IsField { get { return Kind == WorkAreaKind.Field; } }

        // What the colony does on one of a farmer's fields: what is sown, what is harvested, and what
        // grows there. None of these mean anything on a box.
        internal WorkAreaKind Kind = WorkAreaKind.Area;
        /// <summary>
        /// Both default to true, matching Decode, where a line without these columns reads as sown
        /// and reaped.
        /// </summary>
        internal bool Sow = true, Reap = true;
        internal List<string> Crops = new List<string>();
    }

    internal static class WorkAreaRules
    {
        /// <summary>
        /// Limits for boxes; fields use FieldMinRadius and FieldMaxRadius instead.
        /// </summary>
        internal const float MinRadius = 8f;
        internal const float MaxRadius = 256f;
        internal const float DefaultRadius = 32f;
        internal const string TokenPrefix = "wa:";

        // The most work areas one collective keeps.
        internal const int MostAreas = 256;

        // A farmer's field is smaller than an area and has limits of its own.
        internal const float FieldMinRadius = 4f, FieldMaxRadius = 32f;

        internal const string KolonyPlace = "Kolony";

        /// <summary>
        /// NaN becomes the 32 m default; 4 becomes 8 and 300 becomes 256.
        /// </summary>
        internal static float ClampRadius(float radius) =>
            float.IsNaN(radius) ? DefaultRadius : radius < MinRadius ? MinRadius : radius > MaxRadius ? MaxRadius : radius;

        // A field is held to its own limits; one with no usable reach gets 12 m.
        internal static float ClampRadius(WorkAreaKind kind, float radius)
        {
            // For a field, 2 becomes 4 and 50 becomes 32.
            if (kind != WorkAreaKind.Field) return ClampRadius(radius);
            return float.IsNaN(radius) ? 12f
                : radius < FieldMinRadius ? FieldMinRadius : radius > FieldMaxRadius ? FieldMaxRadius : radius;
        }

        // What a new field is called when nobody has typed a name for it. The lowest free number is
        // taken, so 'Field 2' is free again once the old one is deleted.
        internal static string NextFieldName(IEnumerable<WorkAreaRecord> existing)
        {
            // Names compare without case, so a typed 'field 1' also takes 'Field 1'. The loop
            // always ends: with n names taken, some number up to n + 1 is free.
            HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (existing != null) foreach (WorkAreaRecord r in existing) taken.Add(r.Name ?? string.Empty);
            for (int n = 1; ; n++)
            {
                string candidate = "Field " + n.ToString(CultureInfo.InvariantCulture);
                if (!taken.Contains(candidate)) return candidate;
            }
        }

        internal static string Token(string id) => TokenPrefix + id;

        /// <summary>
        /// The prefix alone is not a token; something has to follow it.
        /// </summary>
        internal static bool IsToken(string token) =>
            token != null && token.Length > TokenPrefix.Length && token.StartsWith(TokenPrefix, StringComparison.Ordinal);

        /// <summary>
        /// Anything that is not a token gives an empty id.
        /// </summary>
        internal static string IdOf(string token) => IsToken(token) ? token.Substring(TokenPrefix.Length) : string.Empty;

        /// <summary>
        /// This follows the same rule as NextFieldName, with 'Work area N'. Add passes fields and
        /// boxes together, so a name held by either kind counts as taken.
        /// </summary>
        internal static string NextName(IEnumerable<WorkAreaRecord> existing)
        {
            HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (existing != null) foreach (WorkAreaRecord r in existing) taken.Add(r.Name ?? string.Empty);
            for (int n = 1; ; n++)
            {
                string candidate = "Work area " + n.ToString(CultureInfo.InvariantCulture);
                if (!taken.Contains(candidate)) return candidate;
            }
        }

        // Where a spot is: the Kolony if a hearth reaches it, else the name of an area in service that
        // holds it, else nothing.
        internal static string PlaceOf(float x, float z, IReadOnlyList<(float X, float Z, float Radius)> hearths,
                                       IReadOnlyList<WorkAreaRecord> areas)
        {
            // Hearths are checked first, so a spot inside both a hearth and an area reports the
            // Kolony. Among overlapping areas, the first in list order wins.
            if (hearths != null)
                foreach ((float X, float Z, float Radius) hearth in hearths)
                    if (Within(x, z, hearth.X, hearth.Z, hearth.Radius)) return KolonyPlace;
            // Fields and paused boxes never name a place.
            if (areas != null)
                foreach (WorkAreaRecord area in areas)
                    if (!area.IsField && area.InService && Within(x, z, area.X, area.Z, area.Radius)) return area.Name;
            return string.Empty;
        }

        /// <summary>
        /// Distance is measured on X and Z only, with height ignored and the edge included. A spot
        /// 3 and 4 away from a centre of reach 5 gives 25 &lt;= 25, so it is inside.
        /// </summary>
        private static bool Within(float x, float z, float cx, float cz, float radius)
        {
            float dx = x - cx, dz = z - cz;
            return dx * dx + dz * dz <= radius * radius;
        }

        // One line per area, its fields split by '|'.
        internal static string Encode(IEnumerable<WorkAreaRecord> list)
        {
            // A null list is stored as empty text, which Decode reads as no areas.
            if (list == null) return string.Empty;
            StringBuilder text = new StringBuilder();
            foreach (WorkAreaRecord area in list)
            {
                // Crop names lose '|' and newlines, and commas become spaces, so one name cannot
                // split a column or the crop list.
                List<string> crops = (area.Crops ?? new List<string>()).ConvertAll<string>(Clean)
                    .ConvertAll<string>(delegate(string crop) { return crop.Replace(',', ' '); });
                // Column order is the format, and Decode reads it by position: id, name, x, y, z,
                // radius, in service, kind, sow, reap, crops. Coordinates keep two decimals and
                // radius one: x 10.257 is stored as '10.26'.
                text.Append(Clean(area.Id)).Append('|')
                    .Append(Clean(area.Name)).Append('|')
                    .Append(area.X.ToString("0.##", CultureInfo.InvariantCulture)).Append('|')
                    .Append(area.Y.ToString("0.##", CultureInfo.InvariantCulture)).Append('|')
                    .Append(area.Z.ToString("0.##", CultureInfo.InvariantCulture)).Append('|')
                    .Append(area.Radius.ToString("0.#", CultureInfo.InvariantCulture)).Append('|')
                    .Append(area.InService ? '1' : '0').Append('|')
                    .Append((int)area.Kind).Append('|')
                    .Append(area.Sow ? '1' : '0').Append('|')
                    .Append(area.Reap ? '1' : '0').Append('|')
                    .Append(string.Join(",", crops)).Append('\n');
            }
            return text.ToString();
        }

        // Lines written before kinds, colours or crops existed read as areas that do everything.
        internal static List<WorkAreaRecord> Decode(string text)
        {
            List<WorkAreaRecord> list = new List<WorkAreaRecord>();
            // Null or empty text gives an empty list.
            if (string.IsNullOrEmpty(text)) return list;
            foreach (string line in text.Split('\n'))
            {
                // At most MostAreas records are read. Lines beyond that are dropped, while skipped
                // lines do not count toward the cap.
                if (list.Count >= MostAreas) break;
                string[] parts = line.Split('|');
                // A line needs at least seven columns and an id. The empty piece after a trailing
                // newline fails here and is skipped.
                if (parts.Length < 7 || parts[0].Length == 0) continue;
                float x, y, z, radius;
                // A line with any unreadable number is skipped whole.
                if (!Float(parts[2], out x) || !Float(parts[3], out y) || !Float(parts[4], out z) || !Float(parts[5], out radius)) continue;
                // The kind column makes a field only when it is exactly '1'; anything else reads
                // as a box.
                WorkAreaKind kind = parts.Length > 7 && parts[7] == "1" ? WorkAreaKind.Field : WorkAreaKind.Area;
                List<string> crops = new List<string>();
                if (parts.Length > 10 && parts[10].Length > 0) crops.AddRange(parts[10].Split(','));
                // Radius is clamped on read to the limits of its kind. Only '0' turns service,
                // sowing or reaping off.
                list.Add(new WorkAreaRecord
                {
                    Id = parts[0], Name = parts[1], X = x, Y = y, Z = z,
                    Radius = ClampRadius(kind, radius),
                    InService = parts[6] != "0", Kind = kind,
                    Sow = parts.Length <= 8 || parts[8] != "0",
                    Reap = parts.Length <= 9 || parts[9] != "0",
                    Crops = crops
                });
            }
            return list;
        }

        private static bool Float(string s, out float value) =>
            float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// Separators become spaces so free text cannot break the line format.
        /// </summary>
        private static string Clean(string s) => (s ?? string.Empty).Replace('|', ' ').Replace('\n', ' ');
    }

    // Where work areas are kept and how they are asked about. Kept in the collective's text, so
    // removing Jalnolor leaves the world readable, and the areas live on every player's Kolony.
    internal static class WorkAreas
    {
        /// <summary>
        /// Keyed by the Kolony's id, this holds the revision the list was decoded at and the list
        /// it gave.
        /// </summary>
        private static readonly Dictionary<ZDOID, KeyValuePair<int, List<WorkAreaRecord>>> Memo =
            new Dictionary<ZDOID, KeyValuePair<int, List<WorkAreaRecord>>>();

        static WorkAreas()
        {
            // Cleared when the world resets, so one world's lists are not served in another.
            WorldScoped.OnReset(Memo.Clear);
        }

        // Every board refreshed costs a decode of the list each tick, so the decode keys on the
        // revision the state holds and rereads only when it changes. The memo goes with the world.
        internal static List<WorkAreaRecord> Of(ColonyState kolony)
        {
            // An invalid state gets a fresh empty list that is not remembered.
            if (!kolony.IsValid) return new List<WorkAreaRecord>();
            int revision = kolony.WorkAreasRevision;
            ZDOID never = kolony.KolonyId;
            KeyValuePair<int, List<WorkAreaRecord>> knew;
            // On a hit, the same list instance goes to every caller. Edits need a copy first, as
            // Add, Change and Remove make.
            if (Memo.TryGetValue(never, out knew) && knew.Key == revision) return knew.Value;
            List<WorkAreaRecord> decoded = WorkAreaRules.Decode(kolony.WorkAreasText);
            Memo[never] = new KeyValuePair<int, List<WorkAreaRecord>>(revision, decoded);
            return decoded;
        }

        /// <summary>
        /// A null or empty id never matches.
        /// </summary>
        internal static WorkAreaRecord Find(ColonyState kolony, string id) =>
            string.IsNullOrEmpty(id) ? null : Of(kolony).Find(delegate(WorkAreaRecord a) { return a.Id == id; });

        internal static WorkAreaRecord FindByToken(ColonyState kolony, string token) =>
            WorkAreaRules.IsToken(token) ? Find(kolony, WorkAreaRules.IdOf(token)) : null;

        internal static Vector3 CentreOf(WorkAreaRecord area) => new Vector3(area.X, area.Y, area.Z);
        internal static Circle CircleOf(WorkAreaRecord area) => new Circle(CentreOf(area), area.Radius);

        // The areas in service. A box that is paused stops being an area at all, and a field has no
        // road to pin a token onto, so it is never offered as a parcel.
        internal static void Circles(ColonyState kolony, List<Circle> into)
        {
            foreach (WorkAreaRecord a in Of(kolony)) if (a.InService && !a.IsField) into.Add(CircleOf(a));
        }

        internal static void Tokens(ColonyState kolony, HashSet<string> into)
        {
            // Unlike Circles, this keeps the tokens of paused boxes; only fields are left out.
            foreach (WorkAreaRecord a in Of(kolony)) if (!a.IsField) into.Add(a.Token);
        }

        // The boxes and the fields, each on their own.
        internal static List<WorkAreaRecord> Areas(ColonyState kolony) =>
            Of(kolony).FindAll(delegate(WorkAreaRecord a) { return !a.IsField; });

        internal static List<WorkAreaRecord> Fields(ColonyState kolony) =>
            Of(kolony).FindAll(delegate(WorkAreaRecord a) { return a.IsField; });

        // Work areas are not objects in the world; their ids are made under a user of their own so
        // they cannot be taken for one.
        private const long RecordUser = 1263488079L;   // "KUKO"

        /// <summary>
        /// The id is the hash of the record's Id. If two Ids hash alike, ById returns the first in
        /// list order.
        /// </summary>
        internal static ZDOID IdOf(WorkAreaRecord area) => area == null
            ? ZDOID.None : new ZDOID(RecordUser, (uint)area.Id.GetStableHashCode());

        internal static WorkAreaRecord ById(ColonyState kolony, ZDOID id)
        {
            // Ids under any other user are rejected at once, so an object in the world never finds
            // a record.
            if (id.IsNone() || id.UserID != RecordUser) return null;
            foreach (WorkAreaRecord area in Of(kolony)) if (IdOf(area) == id) return area;
            return null;
        }

        // The field a spot falls inside, if any.
        internal static WorkAreaRecord FieldAt(ColonyState kolony, Vector3 point)
        {
            // Returns the first field in list order whose reach holds the point on the ground
            // plane, edge included.
            foreach (WorkAreaRecord area in Of(kolony)) if (area.IsField && Utils.DistanceXZ(CentreOf(area), point) <= area.Radius) return area;
            return null;
        }

        internal static string Add(ColonyState kolony, Vector3 centre, float radius, string name, out string said,
                                   bool inService = true, WorkAreaKind kind = WorkAreaKind.Area, List<string> crops = null)
        {
            // Copied so the shared list from Of is not changed.
            List<WorkAreaRecord> list = new List<WorkAreaRecord>(Of(kolony));
            // This is the same cap as Decode, so an added area is not lost on the next read.
            if (list.Count >= WorkAreaRules.MostAreas) { said = "The Kolony has as many work areas as it can keep."; return string.Empty; }
            // The Id is the first 12 hex characters of a new GUID. A blank name takes the next
            // free default, and a typed one is trimmed.
            WorkAreaRecord area = new WorkAreaRecord
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 12),
                Name = !string.IsNullOrWhiteSpace(name) ? name.Trim()
                    : kind == WorkAreaKind.Field ? WorkAreaRules.NextFieldName(list) : WorkAreaRules.NextName(list),
                X = centre.x, Y = centre.y, Z = centre.z,
                Radius = WorkAreaRules.ClampRadius(kind, radius),
                InService = inService, Kind = kind,
                Crops = crops != null ? new List<string>(crops) : new List<string>()
            };
            list.Add(area);
            // The encoded text is the only store. Of rereads it when the state's revision differs
            // from the memo's.
            kolony.SetWorkAreasText(WorkAreaRules.Encode(list));
            Log.Info(String.Format("[areas] {0} drawn at ({1:0}, {2:0}), reach {3:0} m", area.Name, area.X, area.Z, area.Radius));
            // The field report rounds the reach: 12.4 m reads as '12 m'.
            said = kind == WorkAreaKind.Field
                ? string.Format("{0} registered - {1} m. Villagers sow and reap it.", area.Name, Mathf.RoundToInt(area.Radius))
                : area.Name + " added.";
            return area.Id;
        }

        /// <summary>
        /// A blank name keeps the old one.
        /// </summary>
        internal static bool Rename(ColonyState kolony, string id, string name, out string said) =>
            Change(kolony, id, delegate(WorkAreaRecord area) { area.Name = string.IsNullOrWhiteSpace(name) ? area.Name : name.Trim(); }, out said, "renamed");

        internal static bool SetRadius(ColonyState kolony, string id, float radius, out string said) =>
            Change(kolony, id, delegate(WorkAreaRecord area) { area.Radius = WorkAreaRules.ClampRadius(area.Kind, radius); }, out said, "resized");

        internal static bool SetSow(ColonyState kolony, string id, bool on, out string said) =>
            Change(kolony, id, delegate(WorkAreaRecord area) { area.Sow = on; }, out said, on ? "is sown by villagers" : "is not sown by villagers");

        internal static bool SetReap(ColonyState kolony, string id, bool on, out string said) =>
            Change(kolony, id, delegate(WorkAreaRecord area) { area.Reap = on; }, out said, on ? "is reaped by villagers" : "is not reaped by villagers");

        // Empty means the list is not in use: every crop a job carries.
        internal static bool SetCrops(ColonyState kolony, string id, List<string> crops, out string said) =>
            Change(kolony, id, delegate(WorkAreaRecord area) { area.Crops = crops != null ? new List<string>(crops) : new List<string>(); }, out said,
                crops != null && crops.Count > 0 ? "grows only the crops chosen" : "grows any crop its job lists");

        internal static bool Move(ColonyState kolony, string id, Vector3 centre, out string said) =>
            Change(kolony, id, delegate(WorkAreaRecord area) { area.X = centre.x; area.Y = centre.y; area.Z = centre.z; }, out said, "moved");

        internal static bool SetInService(ColonyState kolony, string id, bool on, out string said) =>
            Change(kolony, id, delegate(WorkAreaRecord area) { area.InService = on; }, out said, on ? "worked again" : "paused");

        internal static bool Remove(ColonyState kolony, string id, out string said)
        {
            // An unknown id returns false and writes nothing. Once an area is removed, its name's
            // number is free for the next default name.
            List<WorkAreaRecord> list = new List<WorkAreaRecord>(Of(kolony));
            WorkAreaRecord area = list.Find(delegate(WorkAreaRecord a) { return a.Id == id; });
            if (area == null) { said = "That work area is gone."; return false; }
            list.Remove(area);
            kolony.SetWorkAreasText(WorkAreaRules.Encode(list));
            Log.Info("[areas] " + area.Name + " removed");
            said = area.Name + " removed.";
            return true;
        }

        private static bool Change(ColonyState kolony, string id, Action<WorkAreaRecord> edit, out string said, string done)
        {
            // The decoded list is this mod's per-frame copy and is shared; edit a fresh copy, or the
            // change lands in a list nothing writes back and never reaches the disk.
            List<WorkAreaRecord> copy = new List<WorkAreaRecord>();
            WorkAreaRecord target = null;
            foreach (WorkAreaRecord area in Of(kolony))
            {
                WorkAreaRecord fresh = Copy(area);
                if (fresh.Id == id) { edit(fresh); target = fresh; }
                copy.Add(fresh);
            }
            // Nothing is written when no record has the id.
            if (target == null) { said = "That work area is gone."; return false; }
            kolony.SetWorkAreasText(WorkAreaRules.Encode(copy));
            said = target.Name + " " + done + ".";
            return true;
        }

        /// <summary>
        /// Crops gets a new list, so an edit to the copy does not reach the shared one.
        /// </summary>
        private static WorkAreaRecord Copy(WorkAreaRecord area) => new WorkAreaRecord
        {
            Id = area.Id, Name = area.Name, X = area.X, Y = area.Y, Z = area.Z,
            Radius = area.Radius, InService = area.InService, Kind = area.Kind,
            Sow = area.Sow, Reap = area.Reap, Crops = new List<string>(area.Crops ?? new List<string>())
        };
    }

    // A pole left standing to claim the ground around it for a Kolony.
    internal sealed class WorkFlag : MarkerPiece
    {
        /// <summary>
        /// These are the same limits as boxes, kept as the flag's own constants.
        /// </summary>
        internal const float MinRadius = 8f, MaxRadius = 256f;
        internal const string UnnamedToken = "$jalnolor_flag";
        internal static string UnnamedLabel { get { return MarkerPiece.Localised(UnnamedToken, "Kolony Flag"); } }

        /// <summary>
        /// Stored values live under hashes of these strings. Changing the text leaves the radius
        /// and name of existing flags unread.
        /// </summary>
        private static readonly int FlagRadiusKey = "jalnolor.flag.radius.v1".GetStableHashCode();
        private static readonly int FlagNameKey = "jalnolor.flag.name.v1".GetStableHashCode();

        protected override int RadiusKey { get { return FlagRadiusKey; } }
        protected override int NameKey { get { return FlagNameKey; } }
        protected override string Token { get { return UnnamedToken; } }
        protected override string Unnamed { get { return UnnamedLabel; } }
        protected override float FallbackRadius { get { return ModConfig.FlagRadius.Value; } }
        protected override float LeastRadius { get { return MinRadius; } }
        protected override float MostRadius { get { return MaxRadius; } }
        protected override string NobodysLine { get { return "claimed by nobody"; } }
        protected override string ReachLine(float radius) { return string.Format("reaches {0:0} m", radius); }
        protected override string PromptVerb { get { return "assign"; } }

        /// <summary>
        /// The editor opens only when MayChange allows it.
        /// </summary>
        protected override void Open() { if (MayChange()) {
            global::Jalnolor.Gui.FlagApp.Open(this); } }

        internal static float RadiusOf(ZDO zdo) => MarkerPiece.RadiusOf(zdo, FlagRadiusKey, ModConfig.FlagRadius.Value, MinRadius, MaxRadius);
        internal static string GivenNameOf(ZDO zdo) => MarkerPiece.GivenNameOf(zdo, FlagNameKey);
        internal static string NameOf(ZDO zdo) => MarkerPiece.NameOf(zdo, FlagNameKey, UnnamedLabel);
        internal static void WriteName(ZDOID id, string name) => MarkerPiece.WriteName(id, FlagNameKey, UnnamedLabel, name);

        // The name of the Kolony a flag belongs to.
        internal static string OwnerName(ZDOID owner)
        {
            ZDO kolony = Records.Zdo(owner);
            // An owner whose record is not found here is reported as gone.
            if (kolony == null) return "a Kolony that is gone";
            string name = new ColonyState(kolony).Name;
            return string.IsNullOrEmpty(name) ? "Unnamed Kolony" : name;
        }
    }
}

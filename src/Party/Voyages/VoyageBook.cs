using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;

namespace Jalnolor.Party.Voyages
{
    // The server's record of which ships are out and what they carry. Each ship's last command is entered
    // here, written through to her colony's ZDO, and sent to whoever holds her. The record carries a number
    // per change, and one for the course. Server only.
    internal sealed class BookEntry
    {
        internal ZDOID Ship;
        internal ZDOID Kolony;
        // The command's own number.
        internal int Revision;
        // The course's own number, so "remain where you are" is a different word from "no voyage".
        internal int CourseRevision;
        // The ship's stable key, so she is found again after a restart. Empty until she is persisted.
        internal string ShipToken = string.Empty;
        internal VoyageRecord Voyage = new VoyageRecord();
        // When her holder was last sent the word; not written to the book.
        internal float Sent = -1000f;
    }

    internal static class VoyageBook
    {
        private const int Format = 1;
        private static readonly Dictionary<ZDOID, BookEntry> Entries = new Dictionary<ZDOID, BookEntry>();
        private static readonly Dictionary<ZDOID, HelmOrder> Courses = new Dictionary<ZDOID, HelmOrder>();
        private static bool _loaded;

        // The course word that asks a ship to keep the one she has - compared by identity, not content.
        internal static readonly HelmOrder Keep = new HelmOrder();
        /// <summary>
        /// The Keep object is kept across resets; only the entries, courses and load flag are
        /// cleared.
        /// </summary>
        static VoyageBook() => WorldScoped.OnReset(() => { Entries.Clear(); Courses.Clear(); _loaded = false; });

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        internal static List<BookEntry> All()
        {
            Load();
            return new List<BookEntry>(Entries.Values);
        }

        internal static BookEntry Find(ZDOID ship)
        {
            Load();
            return Entries.TryGetValue(ship, out BookEntry entry) ? entry : null;
        }

        // What the authority holds for a ship; an empty voyage when there is no entry.
        internal static VoyageRecord Read(ZDO ship)
        {
            BookEntry entry = ship != null ? Find(ship.m_uid) : null;
            // A copy by encode and decode, so callers cannot change the book's record through it.
            return entry != null ? Copy(entry.Voyage) : new VoyageRecord();
        }

        // Record a new voyage state on the authority's behalf, persist it with her colony, and send it to
        // her holder under a new number.
        internal static bool Write(ZDO ship, VoyageRecord voyage)
        {
            if (ship == null || !IsServer) return false;
            BookEntry entry = Entry(ship);
            entry.Voyage = Copy(voyage);
            // A voyage with no colony keeps the colony already entered, so persistence still finds
            // her colony.
            if (!voyage.Kolony.IsNone()) entry.Kolony = voyage.Kolony;
            entry.Revision = ShipRules.Next(entry.Revision, ShipCommands.Carried(ship));
            Persist(entry.Kolony);
            ShipCommands.Send(ship, entry, CourseOf(entry));
            return true;
        }

        // The course is kept beside the voyage under a number of its own; setting it renumbers the
        // command too, so the word is sent again.
        internal static void SetCourse(ZDO ship, HelmOrder order)
        {
            if (ship == null || !IsServer) return;
            BookEntry entry = Entry(ship);
            entry.CourseRevision = ShipRules.Next(entry.CourseRevision, ShipCommands.CarriedCourse(ship));
            // The command number also moves on, because a ship drops any command at or below what
            // she carries, course and all.
            entry.Revision = ShipRules.Next(entry.Revision, ShipCommands.Carried(ship));
            Courses[ship.m_uid] = order;
            Persist(entry.Kolony);
            ShipCommands.Send(ship, entry, CourseOf(entry));
        }

        // Whether the ship carries the book's course; a ship with no entry is in step.
        internal static bool InStep(ZDO ship)
        {
            BookEntry entry = ship != null ? Find(ship.m_uid) : null;
            return entry == null || ShipRules.InStep(entry.CourseRevision, ShipCommands.CarriedCourse(ship));
        }

        internal static bool HasCourse(ZDOID ship) => Courses.ContainsKey(ship);

        // One pass of the duty cycle: re-send while the ship's holder has not yet taken a command, and
        // drop entries whose ship has caught up and returned.
        internal static void Reconcile()
        {
            if (!IsServer) return;
            Load();
            List<ZDOID> returned = null;
            foreach (BookEntry entry in Entries.Values)
            {
                ZDO ship = Records.Zdo(entry.Ship);
                if (ship == null) continue;               // not loaded here right now
                if (entry.ShipToken.Length == 0)
                    entry.ShipToken = PersistentZdoReference.Get(ship) ?? string.Empty;
                // Called on every pass, so a ship whose holder left is taken back while she is on
                // a voyage.
                TakeOrphan(ship, entry.Voyage.Phase != VoyagePhase.Idle);
                int carried = ShipCommands.Carried(ship);
                // Caught up is judged on the command number alone; the course is dropped only when
                // its number matches too.
                if (carried >= entry.Revision)
                {
                    // Caught up: the course is confirmed once it is in step, and nothing is re-sent.
                    if (ShipRules.InStep(entry.CourseRevision, ShipCommands.CarriedCourse(ship))) Courses.Remove(entry.Ship);
                    // An idle ship that has caught up is removed from the book below.
                    if (entry.Voyage.Phase == VoyagePhase.Idle) (returned ?? (returned = new List<ZDOID>())).Add(entry.Ship);
                    continue;
                }
                if (!ShipRules.Resend(entry.Revision, carried, UnityEngine.Time.time - entry.Sent)) continue;
                Log.Info("[sail-diag] " + ship.m_uid.ID + " command " + entry.Revision + " sent again - she carries " + carried + " (holder " + Holder(ship) + ")");
                ShipCommands.Send(ship, entry, CourseOf(entry));
            }

            // Removed only after the walk, so the dictionary is not changed under its own enumerator.
            if (returned == null) return;
            HashSet<ZDOID> dirtied = new HashSet<ZDOID>();
            foreach (ZDOID name in returned)
            {
                if (!Entries.TryGetValue(name, out BookEntry entry)) continue;
                Entries.Remove(name);
                Courses.Remove(name);
                dirtied.Add(entry.Kolony);
            }
            foreach (ZDOID colony in dirtied) Persist(colony);
        }

        // Who holds the ship, for the log.
        internal static string Holder(ZDO ship)
            => ship.GetOwner() == 0L ? "nobody" : ship.GetOwner() == ZDOMan.GetSessionID() ? "server" : ship.GetOwner().ToString();

        // Takes a ship whose holder is absent or no longer simulates her, when she is on a voyage.
        internal static void TakeOrphan(ZDO ship, bool voyage)
        {
            long holder = ship.GetOwner();
            bool live = Ownership.SimulatesShip(ship);
            // Server, nobody aboard: the server takes her only when her holder does not simulate
            // her and she is on a voyage.
            if (ShipRules.Hand(ship.IsOwner(), true, false, false, live, voyage) != ShipHand.ToServer) return;
            Ownership.TakeOrphanShip(ship);
            Log.Info("[sail-diag] " + ship.m_uid.ID + " held by "
                + (holder == 0L ? "nobody"
                    : ZNet.instance.GetPeer(holder) == null ? "a game that left (" + holder + ")"
                    : "a game whose area does not reach her (" + holder + ")") + " - the server takes her");
        }

        // A ship with no course asked for keeps the one she has.
        private static HelmOrder CourseOf(BookEntry entry)
            => Courses.TryGetValue(entry.Ship, out HelmOrder order) ? order : Keep;

        private static BookEntry Entry(ZDO ship)
        {
            Load();
            if (Entries.TryGetValue(ship.m_uid, out BookEntry entry)) return entry;
            entry = new BookEntry { Ship = ship.m_uid, ShipToken = PersistentZdoReference.Get(ship) ?? string.Empty,
                Revision = ShipCommands.Carried(ship), CourseRevision = ShipCommands.CarriedCourse(ship) };
            Entries[ship.m_uid] = entry;
            return entry;
        }

        private static VoyageRecord Copy(VoyageRecord voyage) => Voyages.Decode(Voyages.Encode(voyage));

        // The book is read back from every colony's ZDO at the server's first use - per colony rather
        // than one blob.
        private static void Load()
        {
            if (_loaded || !IsServer || ZDOMan.instance == null) return;
            _loaded = true;
            int restored = 0;
            foreach (ZDO ship in ColonyRegistry.ValidColonies())
            {
                string text = new ColonyState(ship).VoyageBookText;
                if (text.Length == 0) continue;
                foreach (BookEntry entry in Decode(text))
                {
                    // The first colony that lists a ship keeps her; later duplicates are skipped.
                    if (entry.Ship.IsNone() || Entries.ContainsKey(entry.Ship)) continue;
                    Entries[entry.Ship] = entry;
                    restored++;
                }
            }
            if (restored > 0) Log.Info("[sail-diag] voyage book: " + restored + " voyage(s) read back");
        }

        // Every voyage of one colony is written to that colony's ZDO.
        private static void Persist(ZDOID kolony)
        {
            // A colony not loaded here is not written; its saved text stays as it was until a
            // later Persist.
            ZDO ship = kolony.IsNone() ? null : Records.Zdo(kolony);
            if (ship == null) return;   // not loaded here
            List<BookEntry> mine = new List<BookEntry>();
            foreach (BookEntry entry in Entries.Values) if (entry.Kolony == kolony) mine.Add(entry);
            new ColonyState(ship).SetVoyageBookText(Encode(mine));
        }

        private static string Encode(List<BookEntry> entries)
        {
            // A colony with no voyages gets an empty text, which Load skips.
            if (entries.Count == 0) return string.Empty;
            ZPackage package = new ZPackage();
            package.Write(Format);
            package.Write(entries.Count);
            foreach (BookEntry entry in entries)
            {
                package.Write(entry.ShipToken ?? string.Empty);
                package.Write(entry.Ship);
                Voyages.WriteRef(package, entry.Kolony);
                package.Write(entry.Revision);
                package.Write(entry.CourseRevision);
                package.Write(Voyages.Encode(entry.Voyage));
            }
            return Convert.ToBase64String(package.GetArray());
        }

        private static List<BookEntry> Decode(string text)
        {
            List<BookEntry> entries = new List<BookEntry>();
            try
            {
                ZPackage package = new ZPackage(Convert.FromBase64String(text));
                // Another format returns no entries, and that colony's voyages are lost from the
                // book.
                if (package.ReadInt() != Format) return entries;
                int count = package.ReadInt();
                for (int n = 0; n < count; n++)
                {
                    string token = package.ReadString();
                    BookEntry entry = new BookEntry
                    {
                        ShipToken = token,
                        // token first; a voyage entered without one still finds her by the id it read back.
                        Ship = token.Length > 0 ? PersistentZdoReference.Resolve(token, package.ReadZDOID())
                            : package.ReadZDOID(),
                        Kolony = Voyages.ReadRef(package),
                        Revision = package.ReadInt(),
                        CourseRevision = package.ReadInt(),
                        Voyage = Voyages.Decode(package.ReadByteArray())
                    };
                    entries.Add(entry);
                }
            }
            catch (Exception e) { Log.Warning("[sail-diag] voyage book unreadable, dropped: " + e.Message); }
            return entries;
        }
    }
}

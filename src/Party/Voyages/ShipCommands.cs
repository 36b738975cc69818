using System.Collections;
using Jotunn.Entities;
using Jotunn.Managers;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Party.Voyages
{
    // How a ship's voyage gets onto her ZDO: the server sends the command to whichever game holds the
    // ship, and the holder applies it.
    internal static class ShipCommands
    {
        internal const string Rpc = "kk_ship";

        private static CustomRPC _rpc;
        /// <summary>
        /// A stable hash, so every game agrees on the ZDO key.
        /// </summary>
        private static readonly int CarriedKey = "jalnolor.ship.revision".GetStableHashCode();

        private const byte StandDown = 0, NewCourse = 1, KeepCourse = 2;

        internal static void Register() => _rpc = NetworkManager.Instance.AddRPC(Rpc, Receive, Receive);

        internal static int Carried(ZDO ship) => ship?.GetInt(CarriedKey, 0) ?? 0;

        internal static void Send(ZDO ship, BookEntry entry, HelmOrder course)
        {
            if (ship == null || entry == null) return;
            entry.Sent = Time.time;
            ZPackage package = new ZPackage();
            package.Write(ship.m_uid);
            package.Write(ShipRules.Format);
            package.Write(entry.Revision);
            package.Write(Voyages.Encode(entry.Voyage));
            package.Write((int)entry.Voyage.Phase);
            package.Write(entry.CourseRevision);
            // Keep is compared by identity, so only the shared VoyageBook.Keep object means keep;
            // any other order is a new course, even an empty one.
            if (ReferenceEquals(course, VoyageBook.Keep)) package.Write(KeepCourse);
            else if (course == null) package.Write(StandDown);
            else { package.Write(NewCourse); package.Write(HelmOrders.EncodeOrder(course)); }

            // A ship nobody holds is taken by the server first, so the ownership checks below can
            // apply or send the command.
            if (ship.GetOwner() == 0L) VoyageBook.TakeOrphan(ship, entry.Voyage.Phase != VoyagePhase.Idle);
            // Applied on the spot: a copy read past the ship's id, as the receiver reads it.
            if (ship.IsOwner()) { ZPackage again = new ZPackage(package.GetArray()); again.ReadZDOID(); Apply(ship, again, ZDOMan.GetSessionID()); }
            else if (_rpc != null && ship.GetOwner() != 0L) _rpc.SendPackage(ship.GetOwner(), package);
            // else: the word is sent again when the ship has a holder.
        }

        private static IEnumerator Receive(long sender, ZPackage package)
        {
            if (package == null || ZDOMan.instance == null) yield break;
            ZDOID id;
            // A packet too short to name a ship is dropped without a log line.
            try { id = package.ReadZDOID(); } catch (System.Exception) { yield break; }  // a command with no word in it
            Heard(ZDOMan.instance.GetZDO(id), id, sender, package);
            yield break;
        }

        // Only words from the server are taken, and only while this game holds the ship.
        private static void Heard(ZDO ship, ZDOID id, long sender, ZPackage package)
        {
            // A command from the local session also counts as the server's, for a host whose
            // server and game are the same.
            if (ZRoutedRpc.instance != null && sender != ZRoutedRpc.instance.GetServerPeerID()
                && sender != ZDOMan.GetSessionID())
                Log.Warning("[sail-diag] " + id.ID + " a ship command from " + sender + ", who is not the server - ignored");
            else if (ship == null || !ship.IsOwner())
                // Left for the resend, not taken.
                Log.Info("[sail-diag] " + id.ID + " a ship command reached a game that does not hold her (holder "
                    + (ship != null ? ship.GetOwner().ToString() : "unknown here") + ") - left for the resend");
            else Apply(ship, package, sender);
        }

        // The same handling whether the word arrived by packet or was applied on the spot. A stale number
        // changes nothing, not even the course; an unknown format is refused aloud.
        private static void Apply(ZDO ship, ZPackage package, long sender)
        {
            if (ship == null || !ship.IsOwner()) return;
            try
            {
                int format = package.ReadInt();
                // In an unknown format the rest cannot be trusted, so the revision is not read.
                int revision = format == ShipRules.Format ? package.ReadInt() : 0;
                switch (ShipRules.Accept(format, revision, Carried(ship)))
                {
                    case ShipApply.UnknownFormat:
                        // Nothing taken, and the line tells which rule stopped it.
                        Chatter.Warn("[ship] format", "[sail-diag] " + ship.m_uid.ID + " a ship command in format " + format
                            + " (this build speaks " + ShipRules.Format + ") - refused; the server and this game run different builds of the mod");
                        return;
                    case ShipApply.Stale:
                        return;
                }
                // The voyage is replaced only by a newer word; the course word beside it says stand down,
                // keep, or a new course.
                byte[] bytes = package.ReadByteArray();
                int phase = package.ReadInt();
                int course = package.ReadInt();
                byte word = package.ReadByte();
                Voyages.Carry(ship, bytes, (VoyagePhase)phase);
                // The course number is checked separately; a newer command with an unchanged
                // course leaves the helm alone.
                if (ShipRules.NewCourse(course, CarriedCourse(ship)) && word != KeepCourse)
                {
                    // The order bytes follow only a NewCourse word; StandDown carries null to
                    // clear the course.
                    HelmOrders.Carry(ship, word == NewCourse ? package.ReadByteArray() : null);
                    ship.Set(CarriedCourseKey, course, false);
                }
                // The revision is stored last, so a throw while reading leaves the old number and
                // the server sends the command again.
                ship.Set(CarriedKey, revision, false);
                PersistentZdoReference.Ensure(ship);
                Log.Info("[sail-diag] " + ship.m_uid.ID + " carries command " + revision + ": "
                    + (VoyagePhase)phase + ", course " + CarriedCourse(ship)
                    + (sender == ZDOMan.GetSessionID() ? " (held by the server)" : " (held here, sent by the server)"));
            }
            catch (System.Exception e)
            {
                Log.Warning("[sail-diag] " + ship.m_uid.ID + " a ship command could not be read: " + e.Message);
            }
        }

        internal static int CarriedCourse(ZDO ship) => ship?.GetInt(CarriedCourseKey, 0) ?? 0;
        // A separate ZDO number from the command's own.
        private static readonly int CarriedCourseKey = "jalnolor.ship.course".GetStableHashCode();
    }
}

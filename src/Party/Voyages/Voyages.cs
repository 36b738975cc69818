using UnityEngine;

namespace Jalnolor.Party.Voyages
{
    internal static class Voyages
    {
        // The record is versioned, so changing it again is a decode that
        // fails rather than bytes read as something else.
        private const int Format = 2;

        /// <summary>
        /// The name still ends in v1 while Format is 2; changing this string orphans every record
        /// already stored on boats.
        /// </summary>
        private static readonly int RecordKey = StringExtensionMethods.GetStableHashCode("jalnolor.voyage.v1");
        private static readonly int OnKey = StringExtensionMethods.GetStableHashCode("jalnolor.voyage.on");

        internal static VoyageRecord Read(ZDO boat)
        {
            return Decode(boat?.GetByteArray(RecordKey, null));
        }

        // A ZPackage, because it is the format a game blob already travels in.
        internal static VoyageRecord Decode(byte[] blob)
        {
            // No record, or an empty one from Carry given null, reads as a fresh record rather
            // than an error.
            if (blob == null || blob.Length == 0)
            {
                return new VoyageRecord();
            }

            // A blob that will not parse reads as nothing.
            try
            {
                ZPackage package = new ZPackage(blob);
                // A record from another format is dropped whole, never partly read.
                if (package.ReadInt() != Format)
                {
                    return new VoyageRecord();
                }

                VoyageRecord record = new VoyageRecord
                {
                    Kind = (VoyageKind)package.ReadInt(),
                    Leader = package.ReadLong(),
                    Mooring = package.ReadString(),
                    Phase = (VoyagePhase)package.ReadInt(),
                    Leg = (VoyageLeg)package.ReadInt(),
                    Target = package.ReadVector3(),
                    Home = package.ReadVector3(),
                    Kolony = ReadRef(package),
                    Helmsman = ReadRef(package),
                    Problem = package.ReadString(),
                    Since = package.ReadDouble(),
                };

                // Fields are read in exactly the order Encode writes them; a change to one must be
                // made in the other.
                int crew = package.ReadInt();
                for (int i = 0; i < crew; i++)
                {
                    record.Crew.Add(ReadRef(package));
                }

                return record;
            }
            catch (System.Exception)
            {
                return new VoyageRecord();
            }
        }

        // Which phase, read without parsing the whole record.
        internal static VoyagePhase QuickPhase(ZDO boat)
        {
            // Missing boats and boats never written both read as phase 0.
            return (VoyagePhase)(boat == null ? 0 : boat.GetInt(OnKey, 0));
        }

        internal static bool On(ZDO boat)
        {
            return QuickPhase(boat) != VoyagePhase.Idle;
        }

        // A reference is written as the persistent name of its object beside
        // its id.
        internal static void WriteRef(ZPackage package, ZDOID id)
        {
            // The name is written even when empty, so the reader always finds two fields per
            // reference.
            ZDO zdo = id.IsNone() ? null : global::Jalnolor.Core.Records.Zdo(id);
            package.Write(
                zdo != null
                    ? global::Jalnolor.Core.PersistentZdoReference.Ensure(zdo)
                    : string.Empty);
            package.Write(id);
        }

        internal static ZDOID ReadRef(ZPackage package)
        {
            string profile = package.ReadString();
            ZDOID id = package.ReadZDOID();
            // The persistent name is tried before the stored id.
            return global::Jalnolor.Core.PersistentZdoReference.Resolve(profile, id);
        }

        // Write the record and, with it, the phase that is read without
        // parsing it.  One place does both, so the two can never disagree.
        internal static void Carry(ZDO boat, byte[] blob, VoyagePhase phase)
        {
            // Only the owner writes, so a call from any other peer is dropped without notice.
            if (boat == null || !boat.IsOwner())
            {
                return;
            }

            boat.Set(RecordKey, blob ?? new byte[0]);
            // The phase is kept apart from the blob so QuickPhase and On can answer without a
            // decode.
            boat.Set(OnKey, (int)phase, false);
        }

        internal static byte[] Encode(VoyageRecord record)
        {
            ZPackage package = new ZPackage();
            package.Write(Format);
            package.Write((int)record.Kind);
            package.Write(record.Leader);
            package.Write(record.Mooring ?? string.Empty);
            package.Write((int)record.Phase);
            package.Write((int)record.Leg);
            package.Write(record.Target);
            package.Write(record.Home);
            // Kolony, then Helmsman, then each crew member, in the order Decode reads them.
            WriteRef(package, record.Kolony);
            WriteRef(package, record.Helmsman);
            package.Write(record.Problem ?? string.Empty);
            package.Write(record.Since);
            package.Write(record.Crew.Count);
            foreach (ZDOID id in record.Crew)
            {
                WriteRef(package, id);
            }

            return package.GetArray();
        }

        // What a player is shown, in their words.
        internal static string Status(ZDO boat)
        {
            VoyageRecord record = Read(boat);
            // A boat sailing at next to no speed is drifting.
            bool drifting = Mathf.Abs(HelmOrders.SpeedOf(boat)) <= 1.25f
                            && record.Phase == VoyagePhase.Sailing;
            // A boat with no helm plan passes 0 metres to go.
            return VoyageRules.Words(record.Phase, record.Leg, record.Problem, MetresToGo(boat), drifting);
        }

        // The distance still to steer, along every point not yet reached - on
        // a survey or a run ashore, where the rest of a tour may be longer
        // than the hop now being made.
        internal static float MetresToGo(ZDO boat)
        {
            HelmOrder plan = HelmOrders.Read(boat);
            // No plan means nothing left to steer, and that reads as 0.
            if (plan == null)
            {
                return 0f;
            }

            float total = 0f;
            // Points before this index are already passed and are not counted.
            int from = HelmOrders.IndexOf(boat);
            for (int i = from; i < plan.Points.Count; i++)
            {
                // From the boat itself to the point now being steered to, then
                // point to point for the rest - not from each to the next.
                total += Utils.DistanceXZ(i == from ? boat.GetPosition() : plan.Points[i - 1], plan.Points[i]);
            }

            return total;
        }

        // The boat a passenger is on, and its record.
        internal static Ship ShipOf(global::Jalnolor.Villagers.VillagerState state, out VoyageRecord voyage)
        {
            voyage = null;
            ZDOID id = state.VoyageShip;
            // A villager not on a voyage gets null and a null record.
            if (id.IsNone())
            {
                return null;
            }

            ZDO zdo = global::Jalnolor.Core.Records.Zdo(id);
            if (zdo == null)
            {
                // A voyage read from a ZDO that is known here comes back even when no Ship object
                // is loaded; then the ship is null and the record is not.
                return null;
            }

            voyage = Read(zdo);
            GameObject go = global::Jalnolor.Core.Records.Instance(id);
            return go != null ? go.GetComponent<Ship>() : null;
        }
    }
}

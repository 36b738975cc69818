/*
 * Keeps a colony's dead villagers as one base64 ZPackage string under a single key on the colony's
 * replicated state, so any machine that can see that state can read it. Read and Write handle the
 * whole ledger: a format number, a count, then each record in a fixed field order shared by
 * ReadOne and WriteOne. Append reads the list, adds one record, trims it through LedgerRules and
 * writes it back. Encode and Decode carry a single record with only a format header and no count.
 * HomeOf and Forget reach a colony either through its live component or, failing that, through its
 * stored state.
 */
using System;
using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>The plain record of a villager's passing, bag and all.</summary>
    internal sealed class DeathRecord
    {
        internal string Name = string.Empty;
        internal double DiedAt;
        internal double WakeAt;
        internal Vector3 Where;
        internal string Killer = string.Empty;
        /// <summary>
        /// Together with DiedAt, this is the only input Trimmed gives LedgerRules when it picks a
        /// record to drop.
        /// </summary>
        internal bool Woken;
        internal Vector3 Home;
        internal int Stance;
        internal int Roles;
        internal string Queue = string.Empty;
        internal string PartyQueue = string.Empty;
        internal bool AppearanceRolled;
        internal int Model;
        internal Vector3 SkinColour;
        internal Vector3 HairColour;
        internal int Hair;
        internal int Beard;
        /// <summary>
        /// Always written and read as exactly seven ints, so changing the length changes the
        /// encoding of every stored ledger.
        /// </summary>
        internal readonly int[] Worn = new int[7];

        internal ZDOID OldId = ZDOID.None;
        internal string Bag = string.Empty;
        internal string Gear = string.Empty;
        internal string Token = string.Empty;

        internal string Skills = string.Empty;
        /// <summary>A persistent reference to the colony the dead belonged to.</summary>
        internal string HomeBase = string.Empty;
        internal string Life = string.Empty;
        /// <summary>
        /// Only records written with format 7 or later carry this; older ones read back as 0.
        /// </summary>
        internal int Closeness;
    }

    /// <summary>The ledger of one colony's dead, held with the settlement as a count
    /// prefixed package.</summary>
    internal static class DeathLedger
    {
        /// <summary>
        /// Written at the head of every ledger and every encoded record. ReadOne reads the trailing
        /// fields only up to this number. A new field has to be appended at the end of WriteOne,
        /// this number raised, and a matching guarded read added.
        /// </summary>
        private const int Format = 7;
        /// <summary>
        /// Trimmed drops records until no more than this many remain, unless LedgerRules declines
        /// to name one.
        /// </summary>
        private const int MaxRecords = 20;

        internal static List<DeathRecord> Read(Settlement colony) => Read(Record(colony));

        private static ZDO Record(Settlement colony)
        {
            // The colony's own replicated state carries the ledger — readable over the
            // network, on the client too.
            ColonyState state = colony.State;
            // Prefers Wide and uses Raw only when Wide is null.
            return state.Wide ?? state.Raw;
        }

        internal static List<DeathRecord> Read(ZDO zdo)
        {
            List<DeathRecord> records = new();
            if (zdo == null)
            {
                return records;
            }

            // An empty string means no ledger, which is also what Write stores when the list is
            // empty.
            string raw = zdo.GetString(DeathsKey, string.Empty);
            if (string.IsNullOrEmpty(raw))
            {
                return records;
            }

            try
            {
                ZPackage package = new(raw);
                // Not range-checked here, unlike Decode; it goes straight to ReadOne to decide
                // which trailing fields are present.
                int format = package.ReadInt();
                int count = package.ReadInt();
                // A ledger this badly damaged is not one the game wrote.
                if (count < 0 || count > 40)
                {
                    Log.Warning($"[deaths] refusing a ledger claiming {count} entries");
                    return records;
                }

                for (int index = 0; index < count; ++index)
                {
                    // A truncated package throws partway through, and the catch below then empties
                    // the whole list rather than keeping the records already read.
                    records.Add(ReadOne(package, format));
                }
            }
            catch (Exception exception)
            {
                Log.Warning($"[deaths] could not read a colony's ledger: {exception.Message}");
                // A ledger we cannot read is not evidence of anything; do not carry garbage forward.
                records.Clear();
            }

            return records;
        }

        internal static void Write(Settlement colony, List<DeathRecord> records)
            => Write(Record(colony), records);

        internal static void Write(ZDO zdo, List<DeathRecord> records)
        {
            if (zdo == null)
            {
                return;
            }

            // Takes ownership before any Set, including the empty-list case.
            Ownership.Edit(zdo);
            if (records.Count == 0)
            {
                // Clears the key rather than writing a package that holds a count of 0.
                zdo.Set(DeathsKey, string.Empty);
                return;
            }

            ZPackage package = new();
            package.Write(Format);
            package.Write(records.Count);
            foreach (DeathRecord record in records)
            {
                WriteOne(package, record);
            }

            // A single record of any format can be rewritten in the current format here, because
            // every record is written with all of its fields.
            zdo.Set(DeathsKey, package.GetBase64());
        }

        /// <summary>One death, in the same encoding the ledger keeps.</summary>
        internal static string Encode(DeathRecord record)
        {
            ZPackage package = new();
            package.Write(Format);
            WriteOne(package, record);
            // Holds the format and one record with no count, the shape Decode expects.
            return package.GetBase64();
        }

        internal static DeathRecord Decode(string encoded)
        {
            if (string.IsNullOrEmpty(encoded))
            {
                return null;
            }

            try
            {
                ZPackage package = new(encoded);
                int format = package.ReadInt();
                // A format outside 1 to 7 gives null. Format 3, for example, reads up to Token,
                // leaves Skills, HomeBase and Life empty, and leaves Closeness at 0.
                return format < 1 || format > Format ? null : ReadOne(package, format);
            }
            catch (Exception exception)
            {
                Log.Warning($"[deaths] an unreadable death was sent: {exception.Message}");
                return null;
            }
        }

        // A remote colony's stone lives on another client, so `Colony.ById` is null
        // there; fall back to the ZDO so it can still be reached.
        internal static Settlement HomeOf(ZDOID home)
        {
            // A missing id gives the default Settlement, the same result as an id whose ZDO cannot
            // be found.
            if (home.IsNone())
            {
                return default;
            }

            Colony live = Colony.ById(home);
            if (live != null)
            {
                return live;
            }

            ZDO colony = Records.Zdo(home);
            // Builds a Settlement from the stored state alone, with no live component, using the
            // ZDO's position.
            return colony is not null ? new Settlement(new ColonyState(colony), home, colony.GetPosition()) : default;
        }

        /// <summary>Take a villager out of the colony's living list without recording them as
        /// dead.</summary>
        internal static void Forget(Settlement colony, ZDOID villager)
        {
            // A live colony handles the removal itself; the path below edits the stored state
            // directly.
            if (colony.Live != null)
            {
                colony.Live.Unregister(ColonyMemberKind.Villager, villager);
                return;
            }

            ZDO colonyZdo = colony.State.Raw;
            if (colonyZdo == null)
            {
                return;
            }

            Ownership.Edit(colonyZdo);
            // Removes the member from the colony's list first; the villager's own link is cleared
            // afterwards, and only when it still names this colony.
            colony.State.RemoveMember(ColonyMemberKind.Villager, villager);

            ZDO body = Records.Zdo(villager);
            // Only clear the villager's link while it still names this colony.
            if (body != null && Kolony.Holds(colony.Id, body))
            {
                Ownership.Edit(body);
                ColonyMembership.SetColony(body, ZDOID.None);
            }
        }

        internal static void Append(Settlement colony, DeathRecord record)
        {
            // Where the dead belonged, in the same terms the object stamps name: the dead
            // look up a colony that may have been destroyed before they are ever asked.
            if (string.IsNullOrEmpty(record.HomeBase))
            {
                // Stores an empty string when no reference comes back, so WriteOne never sees null
                // here.
                record.HomeBase = PersistentZdoReference.Get(Records.Zdo(colony.Id)) ?? string.Empty;
            }

            // This is a read, add and write of the whole ledger, so the new record always lands at
            // the end before trimming.
            List<DeathRecord> records = Read(colony);
            records.Add(record);
            Write(colony, Trimmed(records));
        }

        /// <summary>Drop records until the ledger is small enough to carry. Which one goes is
        /// decided by `LedgerRules`.</summary>
        internal static List<DeathRecord> Trimmed(List<DeathRecord> records)
        {
            // With 21 records, one pass removes the index chosen by EvictIndex and leaves 20. A
            // negative index ends the loop early, which can leave more than MaxRecords.
            while (records.Count > MaxRecords)
            {
                // Both lists are rebuilt on every pass because removing a record shifts the
                // indices of all the records after it.
                List<bool> woken = new(records.Count);
                List<double> diedAt = new(records.Count);
                foreach (DeathRecord record in records)
                {
                    woken.Add(record.Woken);
                    diedAt.Add(record.DiedAt);
                }

                int victim = LedgerRules.EvictIndex(woken, diedAt);
                if (victim < 0)
                {
                    break;
                }

                records.RemoveAt(victim);
            }

            return records;
        }

        /// <summary>
        /// The reads must follow WriteOne field for field; a single swapped or missing read shifts
        /// every value after it.
        /// </summary>
        private static DeathRecord ReadOne(ZPackage package, int format)
        {
            DeathRecord record = new()
            {
                Name = package.ReadString(),
                DiedAt = package.ReadDouble(),
                WakeAt = package.ReadDouble(),
                Where = package.ReadVector3(),
                Killer = package.ReadString(),
                Woken = package.ReadBool(),
                Home = package.ReadVector3(),
                Stance = package.ReadInt(),
                Roles = package.ReadInt(),
                Queue = package.ReadString(),
                PartyQueue = package.ReadString(),
                AppearanceRolled = package.ReadBool(),
                Model = package.ReadInt(),
                SkinColour = package.ReadVector3(),
                HairColour = package.ReadVector3(),
                Hair = package.ReadInt(),
                Beard = package.ReadInt(),
            };
            for (int index = 0; index < record.Worn.Length; ++index)
            {
                record.Worn[index] = package.ReadInt();
            }
            // OldId is the last field every format has; everything below it depends on the format.
            record.OldId = package.ReadZDOID();
            // Later fields came with later formats; records written before them leave them empty.
            if (format >= 2)
            {
                record.Bag = package.ReadString();
                record.Gear = package.ReadString();
            }

            if (format >= 3)
            {
                record.Token = package.ReadString();
            }

            if (format >= 4)
            {
                record.Skills = package.ReadString();
            }

            if (format >= 5)
            {
                record.HomeBase = package.ReadString();
            }

            if (format >= 6)
            {
                record.Life = package.ReadString();
            }

            if (format >= 7)
            {
                record.Closeness = package.ReadInt();
            }

            return record;
        }

        /// <summary>
        /// Every field of the current format is always written, and nulls become empty strings, so
        /// a record that is read back has empty strings where it had nulls.
        /// </summary>
        private static void WriteOne(ZPackage package, DeathRecord record)
        {
            package.Write(record.Name ?? string.Empty);
            package.Write(record.DiedAt);
            package.Write(record.WakeAt);
            package.Write(record.Where);
            package.Write(record.Killer ?? string.Empty);
            package.Write(record.Woken);
            package.Write(record.Home);
            package.Write(record.Stance);
            package.Write(record.Roles);
            package.Write(record.Queue ?? string.Empty);
            package.Write(record.PartyQueue ?? string.Empty);
            package.Write(record.AppearanceRolled);
            package.Write(record.Model);
            package.Write(record.SkinColour);
            package.Write(record.HairColour);
            package.Write(record.Hair);
            package.Write(record.Beard);
            foreach (int slot in record.Worn)
            {
                package.Write(slot);
            }

            package.Write(record.OldId);
            package.Write(record.Bag ?? string.Empty);
            package.Write(record.Gear ?? string.Empty);
            package.Write(record.Token ?? string.Empty);
            package.Write(record.Skills ?? string.Empty);
            package.Write(record.HomeBase ?? string.Empty);
            package.Write(record.Life ?? string.Empty);
            package.Write(record.Closeness);
        }

        private static ZDO ZdoOf(Colony colony) =>
            colony != null && colony.TryGetComponent(out ZNetView view) && view.IsValid() ? view.GetZDO() : null;

        /// <summary>
        /// GetStableHashCode gives the same key on every machine and every run, which the
        /// replicated ZDO lookup needs.
        /// </summary>
        private static readonly int DeathsKey = "jalnolor.colony.deaths.v1".GetStableHashCode();
    }
}

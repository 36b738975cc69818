using System.Collections.Generic;
using System.IO;
using Jalnolor.Core;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// What the Kolony was told about one registered structure: whether it is in use, what a chest
    /// holds, what a station is fed, what a bench is asked for, what a field grows and who sleeps
    /// in a bed. Each kind of structure reads only its own part.
    /// </summary>
    internal sealed class StructureSettings
    {
        /// <summary>A paused structure is still registered, but nobody works it.</summary>
        internal bool InService = true;

        /// <summary>
        /// What a chest holds. The lists name item categories; each is kept whatever the mode, so
        /// switching modes back finds the old choice.
        /// </summary>
        internal StorageFilterMode StorageMode = StorageFilterMode.Anything;
        internal List<int> AcceptsKinds = new List<int>();
        internal List<int> ExcludesKinds = new List<int>();

        /// <summary>Whether villagers may take from the chest, and not only put into it.</summary>
        internal bool MayTakeFrom = true;

        /// <summary>What a station is fed, by prefab name, and which half of its work is done.</summary>
        internal List<string> Input = new List<string>();
        internal StationWork Work = StationWork.Both;

        /// <summary>What a fire is kept burning on, and whether only after dark.</summary>
        internal List<string> Fuel = new List<string>();
        internal bool FuelAtNight;

        /// <summary>What a bench is asked to keep made, and whether it makes parts and mends.</summary>
        internal List<StructureOrder> Orders = new List<StructureOrder>();
        internal bool CraftParts;
        internal bool Repairs;

        /// <summary>What a field grows, in the order it was given, and whether new ground may be hoed.</summary>
        internal List<FieldOrder> Sowing = new List<FieldOrder>();
        internal bool MayCultivate;

        /// <summary>
        /// Who sleeps in a bed: the id as last seen, and the lasting name that finds them again
        /// once the ids have changed.
        /// </summary>
        internal ZDOID Sleeper = ZDOID.None;
        internal string SleeperToken = string.Empty;

        internal bool HasSleeper => !Sleeper.IsNone();

        /// <summary>The chest keeps only these categories.</summary>
        internal void HoldOnlyKinds(params int[] kinds)
        {
            StorageMode = StorageFilterMode.Only;
            AcceptsKinds = new List<int>(kinds ?? new int[0]);
        }

        /// <summary>
        /// The field order here has to match Read. Every list carries its count first.
        /// </summary>
        internal void Write(ZPackage pkg)
        {
            pkg.Write(InService);
            pkg.Write((int)StorageMode);
            WriteInts(pkg, AcceptsKinds);
            WriteInts(pkg, ExcludesKinds);
            pkg.Write(MayTakeFrom);
            WriteNames(pkg, Input);
            pkg.Write((int)Work);
            WriteNames(pkg, Fuel);
            pkg.Write(FuelAtNight);
            List<StructureOrder> orders = Orders ?? new List<StructureOrder>();
            pkg.Write(orders.Count);
            foreach (StructureOrder order in orders)
            {
                pkg.Write(order.Item ?? string.Empty);
                pkg.Write(order.Count);
                pkg.Write((int)order.Mode);
                pkg.Write(order.Done);
            }
            pkg.Write(CraftParts);
            pkg.Write(Repairs);
            List<FieldOrder> sowing = Sowing ?? new List<FieldOrder>();
            pkg.Write(sowing.Count);
            foreach (FieldOrder order in sowing)
            {
                pkg.Write(order.Plant ?? string.Empty);
                pkg.Write((int)order.Mode);
                pkg.Write(order.Count);
                pkg.Write(order.Sown);
            }
            pkg.Write(MayCultivate);
            pkg.Write(Sleeper);
            pkg.Write(SleeperToken ?? string.Empty);
        }

        /// <summary>
        /// Only the current format is read. How the older ones were laid out is not known any
        /// more, so they throw, and the structure list they sit in reads as unreadable rather than
        /// as wrong.
        /// </summary>
        internal static StructureSettings Read(ZPackage pkg, int format)
        {
            if (format != ColonyState.StructureFormat)
            {
                throw new InvalidDataException("structure settings of format " + format + " can no longer be read");
            }

            StructureSettings settings = new StructureSettings
            {
                InService = pkg.ReadBool(),
                StorageMode = (StorageFilterMode)pkg.ReadInt(),
                AcceptsKinds = ReadInts(pkg),
                ExcludesKinds = ReadInts(pkg),
                MayTakeFrom = pkg.ReadBool(),
                Input = ReadNames(pkg),
                Work = (StationWork)pkg.ReadInt(),
                Fuel = ReadNames(pkg),
                FuelAtNight = pkg.ReadBool(),
            };
            int orders = Count(pkg);
            for (int i = 0; i < orders; i++)
            {
                settings.Orders.Add(new StructureOrder
                {
                    Item = pkg.ReadString(),
                    Count = pkg.ReadInt(),
                    Mode = (OrderMode)pkg.ReadInt(),
                    Done = pkg.ReadBool(),
                });
            }
            settings.CraftParts = pkg.ReadBool();
            settings.Repairs = pkg.ReadBool();
            int sowing = Count(pkg);
            for (int i = 0; i < sowing; i++)
            {
                settings.Sowing.Add(new FieldOrder
                {
                    Plant = pkg.ReadString(),
                    Mode = (SowMode)pkg.ReadInt(),
                    Count = pkg.ReadInt(),
                    Sown = pkg.ReadInt(),
                });
            }
            settings.MayCultivate = pkg.ReadBool();
            ZDOID sleeper = pkg.ReadZDOID();
            settings.SleeperToken = pkg.ReadString();
            // The sleeper is found again by name; a name found nowhere leaves the id as it was
            // written, which is what a bed of the fallen is matched by.
            settings.Sleeper = settings.SleeperToken.Length > 0
                ? PersistentZdoReference.Resolve(settings.SleeperToken, sleeper) : sleeper;
            return settings;
        }

        /// <summary>The same bound every list on a colony record is held to.</summary>
        private static int Count(ZPackage pkg)
        {
            int count = pkg.ReadInt();
            if (count < 0 || count > ColonyState.MostJobs) throw new InvalidDataException("list count " + count);
            return count;
        }

        private static void WriteInts(ZPackage pkg, List<int> numbers)
        {
            List<int> list = numbers ?? new List<int>();
            pkg.Write(list.Count);
            foreach (int number in list) pkg.Write(number);
        }

        private static List<int> ReadInts(ZPackage pkg)
        {
            int count = Count(pkg);
            List<int> list = new List<int>(count);
            for (int i = 0; i < count; i++) list.Add(pkg.ReadInt());
            return list;
        }

        private static void WriteNames(ZPackage pkg, List<string> names)
        {
            List<string> list = names ?? new List<string>();
            pkg.Write(list.Count);
            foreach (string name in list) pkg.Write(name ?? string.Empty);
        }

        /// <summary>Empty names are dropped on the way in.</summary>
        private static List<string> ReadNames(ZPackage pkg)
        {
            int count = Count(pkg);
            List<string> list = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                string name = pkg.ReadString();
                if (name.Length > 0) list.Add(name);
            }
            return list;
        }
    }
}

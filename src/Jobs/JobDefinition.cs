using System.Collections.Generic;
using System.IO;
using Jalnolor.Colonies;
using Jalnolor.Jobs.Haul;
using Jalnolor.Jobs.Lines;
using Jalnolor.Jobs.Tend;
using Jalnolor.Villagers;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// One job of a Kolony's list: its kind, where it works, what it works on and how. Saved with
    /// the Kolony's jobs (<see cref="ColonyState.SetJobs"/>); every field here goes into the save
    /// and comes back out of it.
    /// </summary>
    internal sealed class JobDefinition
    {
        /// <summary>
        /// The most entries one list of a job may come back with; more is a broken save.
        /// </summary>
        private const int MostInList = ColonyState.MostJobs;

        internal string Id = string.Empty;
        internal string Name = string.Empty;
        internal JobKind Kind;
        internal int Repeat = 1;

        /// <summary>What the job works on, one line an item, in the order the player put them.</summary>
        internal List<JobLine> Lines = new List<JobLine>();

        /// <summary>
        /// Where it works: an empty token is the whole Kolony around its hearth, any other a work
        /// area's token or a structure's persistent id. No places at all is the whole Kolony.
        /// </summary>
        internal List<string> Areas = new List<string>();

        /// <summary>The job's own reach over each of its places; 0 leaves each place its own.</summary>
        internal float WorkRadius;

        internal GearPreset Gear = new GearPreset();

        /// <summary>Tools named by an older save, read into the gear until a preset is chosen.</summary>
        internal List<string> Kit = new List<string>();

        /// <summary>The <see cref="GatherSource"/> bits a job saved before it was a list still has to turn into lines.</summary>
        internal int GatherFrom;

        /// <summary>A job made for an order, which brings what the order asks whatever the Kolony's limits.</summary>
        internal bool ForOrder;
        internal List<string> OrderFor = new List<string>();

        // Gather.
        internal bool PickUpAll;
        internal bool GatherHunts;
        internal bool HuntGathers;
        internal bool ClearScenery;
        internal int LeaveStanding;
        internal bool ForageRegrowingOnly;

        // What a single way takes: mining, felling, picking and hunting.
        internal List<string> Ores = new List<string>();
        internal bool MineBoulders;
        internal List<string> Species = new List<string>();
        internal bool ChopTrees = true;
        internal bool ChopLogs = true;
        internal bool ChopUndergrowth;
        internal bool ChopBushes;
        internal List<string> Harvest = new List<string>();
        internal List<string> HuntFor = new List<string>();

        // Haul.
        internal List<string> Items = new List<string>();
        internal List<int> Kinds = new List<int>();
        internal List<string> Excludes = new List<string>();
        internal List<int> ExcludesKinds = new List<int>();
        internal bool HaulGround = true;
        internal bool TidyContainers = true;
        internal bool FillBagFirst;
        internal bool HaulExcess;
        internal bool HaulForage;

        /// <summary>The pick-up and tidy flags as the one choice the card shows.</summary>
        internal HaulMode HaulMode => HaulChoiceRules.ModeOf(HaulGround, TidyContainers);

        // Stops a job once carried; they move onto the Kolony's stock list (see JobStock).
        internal string StockItem = string.Empty;
        internal int StockTarget;
        internal List<JobStop> MoreStops = new List<JobStop>();
        internal int FuelReserve;

        // Farm, Tend, Make, Herd and Repair.
        internal bool BreakGround;
        internal FireMode KeepFires;
        internal bool MakeCooks = true;
        internal bool MakeParts;
        internal bool MakeMends;
        internal bool CullExtras;

        /// <summary>The condition below which worn pieces are mended, as a fraction; 0 or less reads as 90%.</summary>
        internal float RepairBelow;

        /// <summary>The job in the list with this id, or null.</summary>
        internal static JobDefinition ById(List<JobDefinition> jobs, string id)
        {
            if (jobs == null || id == null) return null;
            foreach (JobDefinition job in jobs)
                if (job != null && job.Id == id) return job;
            return null;
        }

        /// <summary>What a kind of job is called on the board; empty for a kind the table does not know.</summary>
        internal static string Describe(JobKind kind)
            => JobKindTable.Known(kind) ? JobKindTable.Of(kind).Name : string.Empty;

        /// <summary>
        /// Adds a line for the item. A job lists an item once: a second add leaves the line there
        /// as it is.
        /// </summary>
        internal void AddLine(string item, int target)
        {
            if (Lists(item)) return;
            Lines.Add(new JobLine { Item = item ?? string.Empty, Target = target });
        }

        /// <summary>Where the item's line is in the list, or -1.</summary>
        internal int LineOf(string item) => Lines.FindIndex(line => line.Item == item);

        internal bool Lists(string item) => LineOf(item) >= 0;

        /// <summary>The items of the lines, in order.</summary>
        internal List<string> LineItems() => Lines.ConvertAll(line => line.Item);

        /// <summary>
        /// Whether what the job works on includes this item: a line of it, or, for a job made for
        /// one way or one order, the item it was made for.
        /// </summary>
        internal bool Gathers(string item)
            => Lists(item) || OrderFor.Contains(item) || Ores.Contains(item) || Harvest.Contains(item)
               || HuntFor.Contains(item);

        /// <summary>The whole job again under another id and name: its own lists, lines and gear.</summary>
        internal JobDefinition Copy(string id, string name)
        {
            JobDefinition copy = (JobDefinition)MemberwiseClone();
            copy.Id = id;
            copy.Name = name;
            copy.Lines = Lines.ConvertAll(line => line.Copy());
            copy.Areas = Own(Areas);
            copy.Gear = Gear != null ? Gear.Copy() : new GearPreset();
            copy.Kit = Own(Kit);
            copy.OrderFor = Own(OrderFor);
            copy.Ores = Own(Ores);
            copy.Species = Own(Species);
            copy.Harvest = Own(Harvest);
            copy.HuntFor = Own(HuntFor);
            copy.Items = Own(Items);
            copy.Kinds = Own(Kinds);
            copy.Excludes = Own(Excludes);
            copy.ExcludesKinds = Own(ExcludesKinds);
            copy.MoreStops = Own(MoreStops);
            return copy;
        }

        /// <summary>
        /// One job in the <see cref="ColonyState.JobFormat"/> layout. The field order here has to
        /// match Read.
        /// </summary>
        internal void Write(ZPackage pkg)
        {
            pkg.Write(Id ?? string.Empty);
            pkg.Write(Name ?? string.Empty);
            pkg.Write((int)Kind);
            pkg.Write(Repeat);
            pkg.Write(Lines.Count);
            foreach (JobLine line in Lines)
            {
                pkg.Write(line.Item ?? string.Empty);
                pkg.Write(line.Target);
            }

            WriteList(pkg, Areas);
            pkg.Write(WorkRadius);
            ColonyState.WritePreset(pkg, Gear);
            WriteList(pkg, Kit);
            pkg.Write(GatherFrom);
            pkg.Write(ForOrder);
            WriteList(pkg, OrderFor);

            pkg.Write(PickUpAll);
            pkg.Write(GatherHunts);
            pkg.Write(HuntGathers);
            pkg.Write(ClearScenery);
            pkg.Write(LeaveStanding);
            pkg.Write(ForageRegrowingOnly);

            WriteList(pkg, Ores);
            pkg.Write(MineBoulders);
            WriteList(pkg, Species);
            pkg.Write(ChopTrees);
            pkg.Write(ChopLogs);
            pkg.Write(ChopUndergrowth);
            pkg.Write(ChopBushes);
            WriteList(pkg, Harvest);
            WriteList(pkg, HuntFor);

            WriteList(pkg, Items);
            WriteInts(pkg, Kinds);
            WriteList(pkg, Excludes);
            WriteInts(pkg, ExcludesKinds);
            pkg.Write(HaulGround);
            pkg.Write(TidyContainers);
            pkg.Write(FillBagFirst);
            pkg.Write(HaulExcess);
            pkg.Write(HaulForage);

            pkg.Write(StockItem ?? string.Empty);
            pkg.Write(StockTarget);
            List<JobStop> stops = MoreStops ?? new List<JobStop>();
            pkg.Write(stops.Count);
            foreach (JobStop stop in stops)
            {
                pkg.Write(stop.Item ?? string.Empty);
                pkg.Write(stop.Target);
            }
            pkg.Write(FuelReserve);

            pkg.Write(BreakGround);
            pkg.Write((int)KeepFires);
            pkg.Write(MakeCooks);
            pkg.Write(MakeParts);
            pkg.Write(MakeMends);
            pkg.Write(CullExtras);
            pkg.Write(RepairBelow);
        }

        /// <summary>
        /// One job as Write put it. A list from an older format has a layout nothing here knows any
        /// more: it is refused whole, so the Kolony keeps its saved text rather than a guess at it.
        /// </summary>
        internal static JobDefinition Read(ZPackage pkg, int format)
        {
            if (format != ColonyState.JobFormat)
            {
                throw new InvalidDataException("job list format " + format + " is older than this build reads");
            }

            JobDefinition job = new JobDefinition
            {
                Id = pkg.ReadString(),
                Name = pkg.ReadString(),
                Kind = (JobKind)pkg.ReadInt(),
                Repeat = pkg.ReadInt(),
            };
            int lines = Count(pkg, "lines");
            for (int i = 0; i < lines; i++)
            {
                job.Lines.Add(new JobLine { Item = pkg.ReadString(), Target = pkg.ReadInt() });
            }

            job.Areas = ReadList(pkg, "places");
            job.WorkRadius = pkg.ReadSingle();
            if (!ColonyState.ReadPreset(pkg, job.Gear))
            {
                throw new InvalidDataException("job '" + job.Name + "' has a broken gear preset");
            }
            job.Kit = ReadList(pkg, "kit");
            job.GatherFrom = pkg.ReadInt();
            job.ForOrder = pkg.ReadBool();
            job.OrderFor = ReadList(pkg, "order items");

            job.PickUpAll = pkg.ReadBool();
            job.GatherHunts = pkg.ReadBool();
            job.HuntGathers = pkg.ReadBool();
            job.ClearScenery = pkg.ReadBool();
            job.LeaveStanding = pkg.ReadInt();
            job.ForageRegrowingOnly = pkg.ReadBool();

            job.Ores = ReadList(pkg, "ores");
            job.MineBoulders = pkg.ReadBool();
            job.Species = ReadList(pkg, "species");
            job.ChopTrees = pkg.ReadBool();
            job.ChopLogs = pkg.ReadBool();
            job.ChopUndergrowth = pkg.ReadBool();
            job.ChopBushes = pkg.ReadBool();
            job.Harvest = ReadList(pkg, "harvest");
            job.HuntFor = ReadList(pkg, "game");

            job.Items = ReadList(pkg, "items");
            job.Kinds = ReadInts(pkg, "kinds");
            job.Excludes = ReadList(pkg, "excluded items");
            job.ExcludesKinds = ReadInts(pkg, "excluded kinds");
            job.HaulGround = pkg.ReadBool();
            job.TidyContainers = pkg.ReadBool();
            job.FillBagFirst = pkg.ReadBool();
            job.HaulExcess = pkg.ReadBool();
            job.HaulForage = pkg.ReadBool();

            job.StockItem = pkg.ReadString();
            job.StockTarget = pkg.ReadInt();
            int stops = Count(pkg, "stops");
            for (int i = 0; i < stops; i++)
            {
                job.MoreStops.Add(new JobStop { Item = pkg.ReadString(), Target = pkg.ReadInt() });
            }
            job.FuelReserve = pkg.ReadInt();

            job.BreakGround = pkg.ReadBool();
            job.KeepFires = (FireMode)pkg.ReadInt();
            job.MakeCooks = pkg.ReadBool();
            job.MakeParts = pkg.ReadBool();
            job.MakeMends = pkg.ReadBool();
            job.CullExtras = pkg.ReadBool();
            job.RepairBelow = pkg.ReadSingle();
            return job;
        }

        /// <summary>A list of the copy's own; a list left null comes back empty.</summary>
        private static List<T> Own<T>(List<T> list) => list != null ? new List<T>(list) : new List<T>();

        private static void WriteList(ZPackage pkg, List<string> items)
        {
            // A list left null is written as an empty one, and so comes back empty.
            pkg.Write(items?.Count ?? 0);
            if (items == null) return;
            foreach (string item in items) pkg.Write(item ?? string.Empty);
        }

        private static void WriteInts(ZPackage pkg, List<int> numbers)
        {
            pkg.Write(numbers?.Count ?? 0);
            if (numbers == null) return;
            foreach (int number in numbers) pkg.Write(number);
        }

        /// <summary>
        /// The entries of a list as written. An empty string is kept: in the places it stands for
        /// the whole Kolony.
        /// </summary>
        private static List<string> ReadList(ZPackage pkg, string what)
        {
            int count = Count(pkg, what);
            List<string> items = new List<string>(count);
            for (int i = 0; i < count; i++) items.Add(pkg.ReadString());
            return items;
        }

        private static List<int> ReadInts(ZPackage pkg, string what)
        {
            int count = Count(pkg, what);
            List<int> numbers = new List<int>(count);
            for (int i = 0; i < count; i++) numbers.Add(pkg.ReadInt());
            return numbers;
        }

        private static int Count(ZPackage pkg, string what)
        {
            int count = pkg.ReadInt();
            // A count outside 0..MostInList is a broken save, refused before it is walked.
            if (count < 0 || count > MostInList)
            {
                throw new InvalidDataException("a job claims " + count + " " + what);
            }
            return count;
        }
    }
}

using System.Collections.Generic;

namespace Jalnolor.Net
{
	/// A villager as a client sees them. Plain data, exactly what the server sent.
	internal sealed class VillagerGlimpse
	{
		internal string Id = string.Empty;
		internal string Name = string.Empty;
		internal string Doing = string.Empty;
		internal string Token = string.Empty;
		internal string Energy = string.Empty;
		internal string Food = string.Empty;
		internal bool Starving;
		internal long Follows;
		internal string FollowsName = string.Empty;
		internal string Expedition = string.Empty;
		internal UnityEngine.Vector3 Where;
	}

	/// A worked structure as a client sees it - where it is, and the job it serves.
	internal sealed class StructureGlimpse
	{
		internal string Name = string.Empty;
		internal string ForJob = string.Empty;
		internal UnityEngine.Vector3 Where;
	}

	/// A job nobody can do, and why - so a client can say what a villager is lacking.
	internal sealed class WantGlimpse
	{
		internal string Job = string.Empty;
		internal string Reason = string.Empty;
		internal List<string> Waiting = new List<string>();
	}

	/// A Kolony as a client saw it - its members and the bases that belong to it.
	internal sealed class KolonyGlimpse
	{
		internal ZDOID Id;
		internal string Members = string.Empty;
		internal readonly List<KeyValuePair<ZDOID, UnityEngine.Vector3>> Bases =
			new List<KeyValuePair<ZDOID, UnityEngine.Vector3>>();

		/// <summary>
		/// Built on first use from Members and kept after that. If Members is set later, this set
		/// does not change.
		/// </summary>
		private System.Collections.Generic.HashSet<long> _players;
		internal bool Has(long player)
		{
			if (_players == null)
			{
				_players = new System.Collections.Generic.HashSet<long>();
				bool corrupt;
				// A corrupt flag is ignored here. Whatever members decode are still counted.
				foreach (Colonies.KolonyMember m in Colonies.Membership.Decode(Members, out corrupt))
					_players.Add(m.Player);
			}

			return _players.Contains(player);
		}
	}

	/// A Colony as a client sees it: everything read off its own copy of the world.
	internal sealed class ColonyGlimpse
	{
		internal string Id = string.Empty;

		/// The Colony's state, read off its record.
		internal Colonies.ColonyState State
			=> new Colonies.ColonyState(Record);

		internal string Capital = string.Empty;

		private string _uidOf;
		private ZDOID _uid;

		internal ZDOID Uid
		{
			get
			{
				// This compares by reference, not by text, so the id is parsed again only when a
				// different string is assigned to Id.
				if (!ReferenceEquals(_uidOf, Id))
				{
					_uidOf = Id;
					_uid = ColonyMirror.Parse(Id);
				}

				return _uid;
			}
		}

		/// The Kolony this Colony sits in - its own uid when it names no capital.
		/// Derived, so it needs no extra bytes on the wire.
		internal ZDOID KolonyUid
			=> string.IsNullOrEmpty(Capital) ? Uid : ColonyMirror.Parse(Capital);

		internal string Name = string.Empty;
		internal UnityEngine.Vector3 Where;
		internal List<VillagerGlimpse> People = new List<VillagerGlimpse>();
		/// <summary>
		/// -1 means the payload carried no living count, which is different from a colony with
		/// nobody left.
		/// </summary>
		internal int Living = -1;
		internal int Population;
		internal int Structures;
		internal int Jobs;
		internal List<StructureGlimpse> Places = new List<StructureGlimpse>();
		internal List<WantGlimpse> Wants = new List<WantGlimpse>();
		internal Dictionary<string, int> Held;
		internal Dictionary<string, int> Chests;

		internal Colonies.ColonyState.Reflection Record = new Colonies.ColonyState.Reflection();

		internal Dictionary<string, UnityEngine.Vector3> Seekable = new Dictionary<string, UnityEngine.Vector3>();

		/// Its worked structures, as it last reported them.
		internal Dictionary<string, Colonies.StructureStatus> Statuses =
			new Dictionary<string, Colonies.StructureStatus>();
	}

	/// The Colonies a player's client has been told about - what the menu reads.
	///
	/// Seen, not known: it can be a moment out of date.
	internal static class ColonyMirror
	{
		private static readonly List<KolonyGlimpse> Known = new List<KolonyGlimpse>();

		static ColonyMirror()
		{
			Core.WorldScoped.OnReset(Clear);
		}

		internal static System.Collections.Generic.IReadOnlyList<KolonyGlimpse> World => Known;

		internal static ZDOID KolonyOf(ZDOID hearth)
		{
			foreach (KolonyGlimpse Kolony in Known)
			foreach (KeyValuePair<ZDOID, UnityEngine.Vector3> pair in Kolony.Bases)
				if (pair.Key == hearth) return Kolony.Id;

			return ZDOID.None;
		}

		/// <summary>
		/// -1 means no count has been told yet. Both Accept's default and Clear set it to -1.
		/// </summary>
		internal static int KolonyCount { get; private set; } = -1;
		internal static int Sequence { get; private set; }
		internal static double At { get; private set; }

		private static readonly List<ColonyGlimpse> Seen = new List<ColonyGlimpse>();
		private static readonly Dictionary<string, Received> LastWord =
			new Dictionary<string, Received>();

		/// What was last heard about a colony, kept by id. Null when nothing has been
		/// heard about that colony.
		internal static Received Heard(string colonyId)
			=> colonyId != null && LastWord.TryGetValue(colonyId, out Received heard) ? heard : null;

		/// <summary>
		/// Only a connected client reads this mirror. A server or host has the world itself.
		/// </summary>
		internal static bool InUse => ZNet.instance != null && !ZNet.instance.IsServer();

		internal static System.Collections.Generic.IReadOnlyList<ColonyGlimpse> Colonies => Seen;

		internal static ColonyGlimpse Colony(ZDOID id)
		{
			if (id.IsNone()) return null;

			foreach (ColonyGlimpse c in Seen)
				if (c.Uid == id) return c;

			return null;
		}

		internal static ColonyGlimpse Colony(string id)
		{
			if (string.IsNullOrEmpty(id)) return null;

			foreach (ColonyGlimpse c in Seen)
				if (c.Id == id) return c;

			return null;
		}

		internal static double StaleSince = -1;

		/// A thing the server did forces its copy to be read again at once. The
		/// Colony's own revisions and those of its Kolony's head are taken back.
		internal static void MarkStale(string colonyId)
		{
			Jalnolor.Colonies.ColonyState.ForgetSent(colonyId);
			ColonyGlimpse c = Colony(colonyId);
			if (c == null) return;

			Jalnolor.Colonies.ColonyState.ForgetSent(c.KolonyUid.ToString());
			// Any revision this colony's record holds is set to -1. The next edit then sees
			// nothing newer to write against, so a fresh read has to happen first.
			foreach (int key in Jalnolor.Colonies.ColonyState.RevisionKeys)
			{
				Dictionary<int, int> ints = c.Record.For(key).Ints;
				if (ints.ContainsKey(key)) ints[key] = -1;
			}

			StaleSince = Core.WorldClock.Now;
		}

		/// What a worked structure said it was last seen looking like, on this
		/// Colony - false when none of it has been heard.
		internal static bool StatusOf(ZDOID colony, string structureKey, out Jalnolor.Colonies.StructureStatus said)
		{
			said = Jalnolor.Colonies.StructureStatus.NotFound;
			// The lookup is by the text form of the id, so it must match Id exactly as it came
			// over the wire.
			ColonyGlimpse c = Colony(colony.ToString());
			return c != null
				&& !string.IsNullOrEmpty(structureKey)
				&& c.Statuses.TryGetValue(structureKey, out said);
		}

		internal static VillagerGlimpse Villager(string id)
		{
			if (string.IsNullOrEmpty(id)) return null;

			foreach (ColonyGlimpse Colony in Seen)
			foreach (VillagerGlimpse v in Colony.People)
				if (v.Id == id) return v;

			return null;
		}

		/// Every villager any Colony of this Kolony has reported.
		internal static IEnumerable<VillagerGlimpse> PeopleOf(ZDOID kolony)
		{
			if (kolony.IsNone()) yield break;
			foreach (ColonyGlimpse Colony in Seen)
			{
				if (Colony.KolonyUid != kolony) continue;
				foreach (VillagerGlimpse v in Colony.People) yield return v;
			}
		}

		/// The Colony a villager serves, so their status can be read from it.
		internal static ColonyGlimpse HomeOf(string villagerId)
		{
			if (string.IsNullOrEmpty(villagerId)) return null;

			foreach (ColonyGlimpse Colony in Seen)
			foreach (VillagerGlimpse v in Colony.People)
				if (v.Id == villagerId) return Colony;

			return null;
		}

		/// The colony a player is standing among, so a click can be tried against it.
		internal static ColonyGlimpse Standing(UnityEngine.Vector3 where, float within)
		{
			ColonyGlimpse nearest = null;
			// Squared distances are compared so no square root is needed. For example, within 10
			// gives a best of 100, and a colony at 9 m scores 81 and is kept. A colony exactly at
			// the limit is excluded.
			float best = within * within;
			foreach (ColonyGlimpse Colony in Seen)
			{
				float d = (Colony.Where - where).sqrMagnitude;
				if (d >= best) continue;
				best = d;
				nearest = Colony;
			}

			return nearest;
		}

		/// The wire carries the id as text; a bad value falls back to none rather
		/// than pretending to be one.
		internal static ZDOID Parse(string id)
		{
			if (string.IsNullOrEmpty(id)) return ZDOID.None;

			int split = id.IndexOf(':');
			// A colon must have text on both sides. ":5" and "7:" both give none.
			if (split <= 0 || split >= id.Length - 1) return ZDOID.None;

			return long.TryParse(id.Substring(0, split), out long user)
				&& uint.TryParse(id.Substring(split + 1), out uint serial)
				? new ZDOID(user, serial)
				: ZDOID.None;
		}

		/// kolonies defaults to -1, the untold count, for a payload that came
		/// without it.
		internal static void Accept(List<ColonyGlimpse> colonies, int kolonies = -1, int sequence = 0, List<KolonyGlimpse> world = null)
		{
			// Each payload replaces everything. Lists are not merged, so a colony missing from it
			// disappears.
			Sequence = sequence;
			Known.Clear();
			if (world != null) Known.AddRange(world);
			Seen.Clear();
			if (colonies != null) Seen.AddRange(colonies);

			// A colony reads the wider fields off the colony its kolony
			// calls its capital.
			foreach (ColonyGlimpse c in Seen)
			{
				// Every colony must already be in Seen before any capital is looked up. A colony
				// that names itself, or no capital, reads only its own record.
				ColonyGlimpse wide = string.IsNullOrEmpty(c.Capital) || c.Capital == c.Id ? null : Colony(c.Capital);
				c.Record.Wide = wide != null ? wide.Record : null;
			}

			// What was last put down for each colony, kept whole.
			LastWord.Clear();
			foreach (ColonyGlimpse one in Seen)
			{
				// Lists and dictionaries are shared with the glimpse, not copied. Only Strings
				// gets its own copy.
				Received heard = new Received { Places = one.Places, Statuses = one.Statuses,
					Held = one.Held, Chests = one.Chests, People = one.People };
				foreach (KeyValuePair<int, string> word in one.Record.Strings) heard.Strings[word.Key] = word.Value;
				LastWord[one.Id] = heard;
			}

			// The count and time are set last, so At reads as heard only once the rest is in
			// place.
			KolonyCount = kolonies;
			At = Core.WorldClock.Now;
		}

		internal static void Clear()
		{
			Known.Clear();
			Seen.Clear();
			LastWord.Clear();
			KolonyCount = -1;
			Sequence = 0;
			At = 0;
			StaleSince = -1;
		}

		/// What was last put down for a colony - kept whole.
		internal sealed class Received
		{
			internal readonly Dictionary<int, string> Strings = new Dictionary<int, string>();
			internal List<StructureGlimpse> Places;
			internal Dictionary<string, Jalnolor.Colonies.StructureStatus> Statuses;
			internal Dictionary<string, int> Held, Chests;
			internal List<VillagerGlimpse> People;
		}
	}
}

/*
 * Keeps the bands a Kolony has out on ventures as one Base64 ZPackage string on the hearth ZDO,
 * with a separate revision counter raised on each write. Of rebuilds the list, returning it empty
 * when the value is missing, of unknown format, too long or unreadable. Write stores the list back
 * when this peer may edit the hearth. On the server, VentureRecall checks every colony every ten
 * seconds. It stands the villagers of unsettled ventures beside the hearth through
 * VillagerSnapshot.Restore, then writes an empty list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;

namespace Jalnolor.Party
{
    // one band on the road, as the hearth keeps it
    internal sealed class VentureRecord
    {
        /// <summary>
        /// Ventures.Write stores these fields in declaration order and Read takes them back in the
        /// same order, so adding one means changing both at the same place.
        /// </summary>
        internal string Id = string.Empty;
        internal string BandId = string.Empty;
        internal string BandName = string.Empty;
        internal VentureGoal Goal = VentureGoal.Scout;
        internal double Departed;
        internal Vector3 From;
        internal Vector3 To;
        internal float OutboundSeconds;
        internal int Danger;
        internal string Country = string.Empty;
        internal int Seed;
        internal int Food;
        internal bool Settled;
        internal int Legs;
        internal bool Looked;
        /// <summary>
        /// Each villager's full snapshot, which VentureRecall restores at the hearth.
        /// </summary>
        internal List<VillagerSnapshot.Snapshot> Who = new List<VillagerSnapshot.Snapshot>();
        internal List<string> Journal = new List<string>();
        /// <summary>
        /// Each find pairs a world point with a text, written one after the other.
        /// </summary>
        internal List<KeyValuePair<Vector3, string>> Found = new List<KeyValuePair<Vector3, string>>();
    }

    // the records themselves: one hearth-level string and a revision counter
    internal static class Ventures
    {
        /// <summary>
        /// Of rejects any stored version outside 1 to Format and returns an empty list.
        /// </summary>
        internal const int Format = 1;

        // how many bands a hearth may have out at once
        internal const int MaxOut = 8;

        internal static List<VentureRecord> Of(Settlement colony) => Of(colony.State.Raw);

        internal static List<VentureRecord> Of(ZDO hearth)
        {
            List<VentureRecord> ventures = new List<VentureRecord>();
            // A null hearth or a missing key gives an empty string, and so an empty list.
            string data = hearth?.GetString(Key, string.Empty) ?? string.Empty;
            if (string.IsNullOrEmpty(data)) return ventures;
            try
            {
                ZPackage p = new ZPackage(data);
                int format = p.ReadInt();
                if (format < 1 || format > Format) return ventures;
                int count = p.ReadInt();
                // A stored list longer than MaxOut reads back empty, as does a negative count.
                if (count < 0 || count > MaxOut) return ventures;
                for (int i = 0; i < count; i++) ventures.Add(Read(p));
            }
            catch (Exception ex)
            {
                Log.Warning("[venture] unreadable venture list: " + ex.Message);
                // A partly read list is discarded rather than returned half built.
                ventures.Clear();
            }
            return ventures;
        }

        internal static void Write(Settlement colony, List<VentureRecord> ventures)
        {
            if (!colony.IsValid || ventures == null) return;
            ZDO hearth = colony.State.Raw;
            // When Ownership.Edit refuses, nothing is stored and the revision stays.
            if (hearth == null || !Ownership.Edit(hearth)) return;
            ZPackage p = new ZPackage();
            p.Write(Format);
            p.Write(ventures.Count);
            foreach (VentureRecord v in ventures) Write(p, v);
            hearth.Set(Key, p.GetBase64());
            // The revision is raised after the data is set, so a reader that sees it change finds
            // the new list. Example: 4 becomes 5.
            hearth.Set(RevisionKey, Revision(colony) + 1);
        }

        /// <summary>
        /// 0 when the hearth is missing or has never been written.
        /// </summary>
        internal static int Revision(Settlement colony) => colony.State.Raw?.GetInt(RevisionKey, 0) ?? 0;

        internal static VentureRecord Find(Settlement colony, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Each call deserialises the whole list again; Find and IsOut keep nothing between
            // calls.
            foreach (VentureRecord v in Of(colony))
            {
                if (v.Id == id) return v;
            }
            return null;
        }

        internal static bool IsOut(Settlement colony, string bandId)
        {
            if (string.IsNullOrEmpty(bandId)) return false;
            foreach (VentureRecord v in Of(colony))
            {
                // A settled venture no longer counts its band as out.
                if (v.BandId == bandId && !v.Settled) return true;
            }
            return false;
        }

        /// <summary>
        /// Stable hashes of fixed strings, so every peer computes the same keys.
        /// </summary>
        private static readonly int Key = "jalnolor.colony.ventures.v1".GetStableHashCode();
        private static readonly int RevisionKey = "jalnolor.colony.ventures.revision".GetStableHashCode();

        private static void Write(ZPackage p, VentureRecord v)
        {
            // Strings go out as empty rather than null so each slot reads back as a string, and
            // each list below is written after its count.
            p.Write(v.Id ?? string.Empty);
            p.Write(v.BandId ?? string.Empty);
            p.Write(v.BandName ?? string.Empty);
            p.Write((int)v.Goal);
            p.Write(v.Departed);
            p.Write(v.From);
            p.Write(v.To);
            p.Write(v.OutboundSeconds);
            p.Write(v.Danger);
            p.Write(v.Country ?? string.Empty);
            p.Write(v.Seed);
            p.Write(v.Food);
            p.Write(v.Settled);
            p.Write(v.Legs);
            p.Write(v.Looked);
            p.Write(v.Who.Count);
            foreach (VillagerSnapshot.Snapshot who in v.Who) WriteWho(p, who);
            p.Write(v.Journal.Count);
            foreach (string line in v.Journal) p.Write(line ?? string.Empty);
            p.Write(v.Found.Count);
            foreach (KeyValuePair<Vector3, string> find in v.Found)
            {
                p.Write(find.Key);
                p.Write(find.Value ?? string.Empty);
            }
        }

        private static VentureRecord Read(ZPackage p)
        {
            // Object-initializer members are evaluated top to bottom, matching the order Write
            // used.
            VentureRecord v = new VentureRecord
            {
                Id = p.ReadString(),
                BandId = p.ReadString(),
                BandName = p.ReadString(),
                Goal = (VentureGoal)p.ReadInt(),
                Departed = p.ReadDouble(),
                From = p.ReadVector3(),
                To = p.ReadVector3(),
                OutboundSeconds = p.ReadSingle(),
                Danger = p.ReadInt(),
                Country = p.ReadString(),
                Seed = p.ReadInt(),
                Food = p.ReadInt(),
                Settled = p.ReadBool(),
                Legs = p.ReadInt(),
                Looked = p.ReadBool()
            };
            int crew = p.ReadInt();
            for (int i = 0; i < crew; i++) v.Who.Add(ReadWho(p));
            int lines = p.ReadInt();
            for (int i = 0; i < lines; i++) v.Journal.Add(p.ReadString());
            int finds = p.ReadInt();
            for (int i = 0; i < finds; i++)
            {
                // The point is read before its text, as Write wrote them.
                Vector3 point = p.ReadVector3();
                v.Found.Add(new KeyValuePair<Vector3, string>(point, p.ReadString()));
            }
            return v;
        }

        // one villager, kept in full
        private static void WriteWho(ZPackage p, VillagerSnapshot.Snapshot who)
        {
            p.Write(who.Name ?? string.Empty);
            p.Write(who.Home);
            p.Write(who.Stance);
            p.Write(who.Roles);
            p.Write(who.Closeness);
            p.Write(who.Queue ?? string.Empty);
            p.Write(who.PartyQueue ?? string.Empty);
            p.Write(who.AppearanceRolled);
            p.Write(who.Model);
            p.Write(who.SkinColour);
            p.Write(who.HairColour);
            p.Write(who.Hair);
            p.Write(who.Beard);
            // Worn goes out as its length followed by each hash.
            p.Write(who.Worn.Length);
            foreach (int hash in who.Worn) p.Write(hash);
            p.Write(who.Bag ?? string.Empty);
            p.Write(who.Gear ?? string.Empty);
        }

        private static VillagerSnapshot.Snapshot ReadWho(ZPackage p)
        {
            VillagerSnapshot.Snapshot who = new VillagerSnapshot.Snapshot
            {
                Name = p.ReadString(),
                Home = p.ReadVector3(),
                Stance = p.ReadInt(),
                Roles = p.ReadInt(),
                Closeness = p.ReadInt(),
                Queue = p.ReadString(),
                PartyQueue = p.ReadString(),
                AppearanceRolled = p.ReadBool(),
                Model = p.ReadInt(),
                SkinColour = p.ReadVector3(),
                HairColour = p.ReadVector3(),
                Hair = p.ReadInt(),
                Beard = p.ReadInt()
            };
            // Every stored hash is read to keep the stream aligned, but only as many as this
            // snapshot's Worn array holds are kept.
            int worn = p.ReadInt();
            for (int i = 0; i < worn; i++)
            {
                int hash = p.ReadInt();
                if (i < who.Worn.Length) who.Worn[i] = hash;
            }
            who.Bag = p.ReadString();
            who.Gear = p.ReadString();
            return who;
        }
    }

    // carries home the villagers of bands that came back: each is restored beside the hearth,
    // then the hearth's venture records are cleared
    internal sealed class VentureRecall : MonoBehaviour
    {
        /// <summary>
        /// Adds the component to a host object, whose Update then polls on its own.
        /// </summary>
        internal static void Register(GameObject host) => host.AddComponent<VentureRecall>();

        private const float IntervalSeconds = 10f;

        private const float BesideMeters = 10f;

        // passes with no built ground by the hearth before the villagers are stood anyway
        private const int PassesForGround = 6;

        /// <summary>
        /// Time.time of the next pass.
        /// </summary>
        private float _next;
        /// <summary>
        /// Passes spent waiting for ground, per colony id; the entry is dropped once that colony's
        /// villagers are stood.
        /// </summary>
        private readonly Dictionary<ZDOID, int> _waited = new Dictionary<ZDOID, int>();

        private void Update()
        {
            // Only the server runs the recall.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (Time.time < _next) return;
            _next = Time.time + IntervalSeconds;

            foreach (Colony colony in Colony.Instances)
            {
                if (colony == null || !colony.State.IsValid) continue;
                List<VentureRecord> ventures = Ventures.Of(colony);
                if (ventures.Count == 0) continue;

                ZNetView marker = Records.View(colony);
                // Without edit rights on the colony's record view, this colony is skipped until
                // the next pass.
                if (marker == null || !Ownership.Edit(marker)) continue;

                Vector3 hearth = colony.transform.position;
                ZDOID id = colony.Id;
                // Ground is checked within a ten-metre circle, the radius taken from
                // IntervalSeconds.
                if (!Journey.GroundBuilt(new Circle(hearth, IntervalSeconds), VillagerNav.Agent))
                {
                    _waited.TryGetValue(id, out int waited);
                    // Counts 0 to 5 skip the pass, about a minute at ten seconds each. At 6 the
                    // wait is logged and the villagers are stood anyway.
                    if (waited < PassesForGround)
                    {
                        _waited[id] = waited + 1;
                        continue;
                    }
                    Log.Info($"[party] {colony.State.Name}: no ground by the hearth after {waited} passes - " +
                             "standing the venture's villagers unchecked");
                }
                _waited.Remove(id);

                int restored = 0;
                foreach (VentureRecord v in ventures)
                {
                    // Settled ventures restore no one, yet the write below drops their records
                    // too.
                    if (v == null || v.Settled) continue;
                    foreach (VillagerSnapshot.Snapshot who in v.Who)
                    {
                        // restored grows only on success, so a failed restore leaves no gap in the
                        // spiral.
                        if (VillagerSnapshot.Restore(colony, Beside(hearth, restored), who) != null) restored++;
                    }
                }
                // Every record is cleared after this pass, whatever Restore returned.
                Ventures.Write(colony, new List<VentureRecord>());
                Log.Info($"[party] {colony.State.Name}: {restored} villager(s) back from a venture");
                if (restored > 0) Report.Say($"{restored} of {colony.State.Name}'s villagers are home.");
            }
        }

        // a spiral of spots around the hearth, each moved to safe ground where one is found
        private static Vector3 Beside(Vector3 hearth, int n)
        {
            // Each spot turns 47 degrees and steps 0.6 m farther out. Example: n = 0 is 2 m
            // straight ahead; n = 3 is at 141 degrees, 3.8 m out.
            float angle = n * 47f;
            Vector3 dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
            Vector3 wanted = hearth + dir * (2f + n * 0.6f);
            // When no safe spot is found in the circle, the raw spiral point is used.
            return Journey.SafeSpotIn(new Circle(hearth, IntervalSeconds), wanted, VillagerNav.Agent,
                Journey.Body.Standard, out Vector3 spot)
                ? spot : wanted;
        }
    }
}

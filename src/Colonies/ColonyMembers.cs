using System;
using System.Collections.Generic;
using Jalnolor.Core;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// The stored form of a colony's villager list. Each entry keeps the villager's id beside
    /// their lasting name, so the list still finds them after the ids have changed.
    /// </summary>
    internal static class ColonyMembers
    {
        private const int Format = 1;

        /// <summary>The same bound the sorter holds a merged Kolony to.</summary>
        private const int Most = 4096;

        internal static string Encode(List<ZDOID> members)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(members.Count);
            foreach (ZDOID id in members)
            {
                pkg.Write(id);
                pkg.Write(PersistentZdoReference.Get(Records.Zdo(id)) ?? string.Empty);
            }
            return pkg.GetBase64();
        }

        /// <summary>
        /// An empty text, an unknown format, a count out of bounds or a read error all give an
        /// empty list, never part of one.
        /// </summary>
        internal static List<ZDOID> Decode(string encoded)
        {
            List<ZDOID> members = new List<ZDOID>();
            if (string.IsNullOrEmpty(encoded)) return members;
            try
            {
                ZPackage pkg = new ZPackage(encoded);
                int format = pkg.ReadInt();
                if (format < 1 || format > Format) return members;
                int count = pkg.ReadInt();
                if (count < 0 || count > Most) return members;
                HashSet<ZDOID> seen = new HashSet<ZDOID>();
                for (int i = 0; i < count; i++)
                {
                    ZDOID id = pkg.ReadZDOID();
                    string token = pkg.ReadString();
                    // With no lasting name the written id is all there is to go on.
                    ZDOID now = token.Length > 0 ? PersistentZdoReference.Resolve(token, id) : id;
                    if (!now.IsNone() && seen.Add(now)) members.Add(now);
                }
            }
            catch (Exception e)
            {
                Log.Warning("[colony] unreadable villager list: " + e.Message);
                members.Clear();
            }
            return members;
        }
    }
}

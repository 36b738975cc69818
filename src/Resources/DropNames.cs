using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Resources;

/// <summary>
/// <para>The names a creature can be killed for, read from its own drop table:
/// never from a list kept here, so hunting keeps working with whatever the
/// game and other mods add.</para>
/// </summary>
internal static class DropNames
{
    /// <summary>
    /// <para>Appends every drop in the table that the list does not already
    /// hold. Every drop is listed, including rare and quest drops.</para>
    /// </summary>
    internal static void Add(List<string> into, DropTable table)
    {
        // A null list, table or drop list adds nothing.
        if (into == null || table?.m_drops == null) return;
        foreach (DropTable.DropData drop in table.m_drops)
        {
            // A drop with no item is skipped rather than failing the table.
            if (drop.m_item == null) continue;
            string name = drop.m_item.name;
            // The item's object name; empty names are skipped, and each name is added once, in the
            // order first met.
            if (name.Length > 0 && !into.Contains(name)) into.Add(name);
        }
    }
}

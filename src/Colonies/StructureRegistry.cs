using System.Collections.Generic;
using Jalnolor.Colonies.Stations;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Make;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// What a built thing is to a Kolony - a chest, a station, a bench, a bed, a flag, a field or
    /// a boat - and what it is called, read from the thing itself.
    /// </summary>
    internal static class StructureRegistry
    {
        /// <summary>
        /// The name a player knows it by: a flag's or field's own name, else the piece's or item's
        /// name as the game shows it, else the prefab's name.
        /// </summary>
        internal static string DisplayName(GameObject thing)
        {
            if (thing == null) return "something";
            MarkerPiece marker = thing.GetComponent<MarkerPiece>();
            // A prefab has no record to carry a given name, so only a placed marker names itself.
            if (marker != null && Records.View(thing) != null) return marker.Name;
            string token = null;
            if (thing.TryGetComponent(out Piece piece)) token = piece.m_name;
            else if (thing.TryGetComponent(out ItemDrop drop)) token = drop.m_itemData?.m_shared?.m_name;
            if (string.IsNullOrEmpty(token)) return Utils.GetPrefabName(thing);
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        /// <summary>
        /// Everything the thing can be to a Kolony. False for what it cannot be anything to, and
        /// for a hearth, a character or a loose item.
        /// </summary>
        internal static bool TryCapabilities(GameObject thing, out StructureCapability capabilities)
        {
            capabilities = StructureCapability.None;
            if (thing == null || thing.GetComponent<Colony>() != null
                || thing.GetComponent<Character>() != null || thing.GetComponent<ItemDrop>() != null) return false;

            // A boat is a boat: the chest on its deck goes with it and is not registered apart.
            if (thing.GetComponent<Ship>() != null)
            {
                capabilities = StructureCapability.Boat;
                return true;
            }
            if (thing.GetComponent<WorkFlag>() != null) capabilities |= StructureCapability.WorkArea;
            if (thing.GetComponent<Field>() != null) capabilities |= StructureCapability.Field;
            if (thing.GetComponent<Container>() != null) capabilities |= StructureCapability.Storage;
            if (thing.GetComponent<Bed>() != null) capabilities |= StructureCapability.Rest;
            if (CraftProbe.TryFind(thing, out _)) capabilities |= StructureCapability.Crafting;
            if (StationProbe.Is(thing)) capabilities |= StructureCapability.Processing;
            return capabilities != StructureCapability.None;
        }

        /// <summary>
        /// What stands within the base's reach that it could register and has not: each loaded
        /// thing it can use, once. Whether another Kolony holds it is left to the caller.
        /// </summary>
        internal static List<StructureRecord> FindRegisterable(Settlement colony)
        {
            List<StructureRecord> found = new List<StructureRecord>();
            if (!colony.IsValid) return found;

            List<Circle> reach = new List<Circle> { new Circle(colony.Where, colony.Radius) };
            if (colony.State.Raw != null) KolonyReach.CollectFlagAreas(colony.State.Raw, reach);
            HashSet<ZDOID> registered = new HashSet<ZDOID>();
            foreach (StructureRecord record in colony.State.GetStructures()) registered.Add(record.Id);

            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            foreach (Circle circle in reach)
            {
                foreach (Collider collider in Physics.OverlapSphere(circle.Centre, circle.Radius))
                {
                    ZNetView view = collider != null ? collider.GetComponentInParent<ZNetView>() : null;
                    // A building has many colliders; each networked thing is looked at once.
                    if (view == null || !view.IsValid() || !seen.Add(view.GetZDO().m_uid)) continue;
                    ZDO zdo = view.GetZDO();
                    if (zdo.m_uid == colony.Id || registered.Contains(zdo.m_uid)) continue;
                    if (!TryCapabilities(view.gameObject, out StructureCapability capabilities)) continue;
                    found.Add(new StructureRecord
                    {
                        Id = zdo.m_uid,
                        PersistentId = PersistentZdoReference.Get(zdo),
                        Name = DisplayName(view.gameObject),
                        Prefab = Utils.GetPrefabName(view.gameObject),
                        Capabilities = capabilities,
                    });
                }
            }
            return found;
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

using BepInEx.Bootstrap;

using UnityEngine;

using Jalnolor.Core;

namespace Jalnolor.Colonies.Stations
{
    /// <summary>
    /// Feeding an unfinished plan. PlanBuild builds nothing until someone carries in
    /// everything the plan asks for.
    ///
    /// The totem is a component of PlanBuild's, so it is found and read by reflection: the
    /// missing amounts live in a field, and items are handed over through the totem's container.
    ///
    /// Reflection, and self-contained.  Without PlanBuild the totem type is never found and
    /// this class does nothing at all.
    /// </summary>
    internal static class PlanTotemBridge
    {
        internal const string PluginId = "marcopogo.PlanBuild";
        private const string TotemType = "PlanBuild.Plans.PlanTotem";
        private const string RemainingField = "m_remainingRequirements";

        private static bool _asked;
        private static bool _present;
        private static bool _shapeReported;

        // The field, once found - found once, against the type rather than the object.
        private static Type _known;
        private static FieldInfo _remaining;

        internal static bool Present
        {
            get
            {
                // Asked once per Forget; a failed or throwing lookup is cached as absent and not
                // retried until then.
                if (_asked)
                {
                    return _present;
                }
                _asked = true;
                try
                {
                    _present = Chainloader.PluginInfos.ContainsKey(PluginId);
                }
                catch (Exception)
                {
                    _present = false;
                }
                if (_present)
                {
                    Log.Info("[plantotem] PlanBuild is installed; plan totems can be tended");
                }
                return _present;
            }
        }

        /// <summary>Clears the cached presence check and reflection lookups.</summary>
        internal static void Forget()
        {
            _asked = false;
            _present = false;
            _shapeReported = false;
            _known = null;
            _remaining = null;
        }

        /// <summary>The plan totem on this object or any of its children, inactive ones
        /// included, or null.  Found by type name, because the totem is a component of
        /// PlanBuild's rather than ours.</summary>
        internal static Component Totem(GameObject candidate)
        {
            if (candidate == null || !Present)
            {
                return null;
            }
            // The inactive flag is true so that a totem on a disabled child is still found; the
            // first match by full type name wins.
            foreach (Component component in candidate.GetComponentsInChildren<Component>(true))
            {
                if (component == null)
                {
                    continue;
                }
                // The comparison is on the exact full name, so a subclass of the totem type does
                // not match.
                if (component.GetType().FullName == TotemType)
                {
                    return component;
                }
            }
            return null;
        }

        /// <summary>What the plan still asks for, by prefab name.  Empty when it is built or
        /// when the shape is one this code does not recognise - because a colony feeding the
        /// wrong thing into a plan is worse than one that leaves the plan for a human.</summary>
        internal static List<string> Missing(Component totem)
        {
            var missing = new List<string>();
            if (totem == null)
            {
                return missing;
            }
            object requirements;
            try
            {
                Type type = totem.GetType();
                // The field is cached against the last totem type seen, so a second lookup happens
                // only when the component's type changes; a failed lookup is cached as null too,
                // and every later call ends at the null check below.
                if (type != _known)
                {
                    _known = type;
                    _remaining = type.GetField(RemainingField, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
                if (_remaining == null)
                {
                    ReportShape("no field called " + RemainingField);
                    return missing;
                }
                requirements = _remaining.GetValue(totem);
            }
            catch (Exception e)
            {
                ReportShape("reading it threw: " + e.Message);
                return missing;
            }
            if (requirements == null)
            {
                return missing;
            }
            // Read as a mapping from item to amount, or as a plain list of requirements.
            if (requirements is IDictionary dictionary)
            {
                foreach (DictionaryEntry pair in dictionary)
                {
                    string name = NameOf(pair.Key);
                    // Dictionary keys are named through NameOf, so an ItemDrop key gives its
                    // GameObject's name; entries whose amount is zero or negative are skipped.
                    if (name.Length > 0 && Wanted(pair.Value) == true)
                    {
                        missing.Add(name);
                    }
                }
                return missing;
            }
            if (requirements is IEnumerable enumerable)
            {
                foreach (object one in enumerable)
                {
                    string name = RequirementName(one);
                    if (name.Length > 0)
                    {
                        missing.Add(name);
                    }
                }
                // An enumerable that yields no readable name is indistinguishable from an unknown
                // entry shape, so it is reported; a truly empty list is reported the same way,
                // though only once per Forget.
                if (missing.Count == 0)
                {
                    ReportShape("a list this version cannot read: " + requirements.GetType().FullName);
                }
                return missing;
            }
            ReportShape("an unknown shape: " + requirements.GetType().FullName);
            return missing;
        }

        private static bool Wanted(object amount)
        {
            if (amount == null)
            {
                return false;
            }
            try
            {
                // A boxed amount that cannot be converted (a non-numeric type, or a value outside
                // Int32) counts as still wanted, so the item is kept rather than dropped.
                return Convert.ToInt32(amount) > 0;
            }
            catch (Exception)
            {
                return true;
            }
        }

        private static string RequirementName(object entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }
            if (entry is string text)
            {
                return text;
            }
            Type type = entry.GetType();
            // Names are tried in this order, and on each name a field wins over a property; the
            // first member found decides the result even when its value is null, and no later name
            // is then tried.
            foreach (string candidate in new[] { "m_resItem", "resItem", "Item", "m_item", "Prefab", "Name" })
            {
                FieldInfo field = type.GetField(candidate, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null)
                {
                    return NameOf(field.GetValue(entry));
                }
                PropertyInfo property = type.GetProperty(candidate, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (property != null)
                {
                    return NameOf(property.GetValue(entry, null));
                }
            }
            return string.Empty;
        }

        private static string NameOf(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            if (value is string text)
            {
                return text;
            }
            if (value is Component component)
            {
                return component.gameObject == null ? string.Empty : component.gameObject.name;
            }
            if (value is GameObject gameObject)
            {
                return gameObject.name;
            }
            // Any other value falls back to ToString, so an unknown key type yields a non-empty
            // name, and that name can still be asked for.
            return value.ToString();
        }

        private static void ReportShape(string what)
        {
            // Only the first shape problem is logged per Forget, so a totem that is polled every
            // tick does not flood the log.
            if (_shapeReported)
            {
                return;
            }
            _shapeReported = true;
            Log.Info("[plantotem] cannot read what the plan needs - " + what + ". " +
                "Plan totems will be left alone; this is safe, and worth reporting.");
        }
    }

    /// <summary>
    /// Feeding a PlanBuild plan totem.
    ///
    /// The colony works it as a player does - puts an item into the totem's container - and
    /// leaves the rest to the totem's own code.
    ///
    /// Routed is off: items go straight into the container's inventory.
    /// </summary>
    internal sealed class PlanTotemProtocol : StationProtocol
    {
        private readonly Component _totem;
        private readonly Container _store;

        /// <summary>Never - see the note above.</summary>
        internal override bool Routed => false;

        internal PlanTotemProtocol(ZNetView view, Component totem, Container store) : base(view)
        {
            _totem = totem;
            _store = store;
        }

        internal override StationKind Kind => StationKind.PlanTotem;

        /// <summary>Exactly one thing, and only while the plan is still short of it.  An item
        /// the plan no longer asks for is simply left out.</summary>
        internal override StationWant WhatItWants(StructureSettings settings, string carrying, System.Func<string, bool> available = null)
        {
            List<string> missing = PlanTotemBridge.Missing(_totem);
            string want = PlanTotemRules.Wanted(missing, carrying);
            // Asks for a single unit; the false marks the item as not fuel, matching WouldTake,
            // which refuses fuel.
            return want.Length == 0 ? StationWant.Nothing : new StationWant(want, false, 1);
        }

        /// <summary>A plan has no output, so there is nothing for the colony to take.</summary>
        internal override bool HasOutput() => false;

        internal override bool TakeOutput() => false;

        internal override FeedResult WouldTake(string prefab, bool asFuel)
        {
            if (asFuel)
            {
                return FeedResult.Refused;
            }
            if (_store == null || _totem == null)
            {
                return FeedResult.Unavailable;
            }
            Inventory inventory = _store.GetInventory();
            if (inventory == null)
            {
                return FeedResult.Unavailable;
            }
            // The missing list is read again here rather than taken from WhatItWants, so an item
            // that the plan stopped asking for in the meantime is refused.
            if (PlanTotemRules.Wanted(PlanTotemBridge.Missing(_totem), prefab).Length == 0)
            {
                return FeedResult.Refused;
            }
            // Without a network scene, or for a prefab name it does not know, the item is refused
            // rather than reported as unavailable.
            GameObject prefabObject = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (prefabObject == null)
            {
                return FeedResult.Refused;
            }
            // Full means the plan still wants the item but the box has no room for one more, which
            // is a different result from a refusal.
            return inventory.CanAddItem(prefabObject, 1) ? FeedResult.Fed : FeedResult.Full;
        }

        protected override double Progress(bool asFuel)
        {
            // The weight of the totem's box stands in for progress: it moves every time
            // something is carried in or out.
            Inventory inventory = _store != null ? _store.GetInventory() : null;
            // With no store or inventory the progress stays at 0, so a feed into it can never be
            // seen as having moved anything.
            return inventory != null ? inventory.GetTotalWeight() : 0d;
        }

        /// <summary>
        /// One item into the totem's own box.
        /// </summary>
        protected override void Submit(string prefab, bool asFuel)
        {
            Inventory inventory = _store != null ? _store.GetInventory() : null;
            if (inventory == null)
            {
                return;
            }
            // Adds exactly one item at stack size 1 and quality 1; the totem's own code notices
            // the change in the container and takes it from there.
            inventory.AddItem(prefab, 1, 1, 0, 0L, string.Empty, false, false);
        }
    }

    /// <summary>
    /// The rules behind plan totems, apart from Valheim - the same job StationRules and
    /// FuelRules do for the furnaces.
    /// </summary>
    internal static class PlanTotemRules
    {
        /// <summary>
        /// What to put in next.  The item in hand when the plan still asks for it, otherwise
        /// the first name the plan still asks for.  Empty when the plan has nothing left to
        /// ask, or when the item in hand is not one it asks for.
        /// </summary>
        internal static string Wanted(IReadOnlyList<string> needed, string carrying)
        {
            if (needed == null || needed.Count == 0)
            {
                return string.Empty;
            }
            // With an item in hand, only that item can be the answer; the list is never fallen
            // back on, so the carrier does not drop it and go fetch something else.
            if (!string.IsNullOrEmpty(carrying))
            {
                foreach (string name in needed)
                {
                    // The match is ordinal and case-sensitive, so the carried prefab name has to
                    // match the name taken from the plan exactly.
                    if (name == carrying)
                    {
                        return carrying;
                    }
                }
                // Carrying a piece the plan does not ask for: put down nothing.
                return string.Empty;
            }
            // Empty names are skipped, so a list of only blanks gives an empty result, the same as
            // a finished plan.
            foreach (string name in needed)
            {
                if (!string.IsNullOrEmpty(name))
                {
                    return name;
                }
            }
            return string.Empty;
        }
    }
}

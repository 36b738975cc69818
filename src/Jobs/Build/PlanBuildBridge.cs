using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Jobs.Build
{
    // PlanBuild's shape. Its plan piece starts at zero hull and visibly grows; it,
    // and its totem, are plain domain classes, so the villager works them by
    // reflection rather than by referencing a dll that need not be installed.
    //
    //   PlanTotem        : Container   - "piece_plan_totem"
    //     Container.GetInventory() is its chest
    //     Enabled -> ZDO "enabled" (default true)
    //     InRange(GameObject)
    //     m_remainingRequirements : Dictionary<SHARED NAME, int>
    //   PlanPiece
    //     GetRemaining() -> Dictionary<SHARED NAME, int>
    //     AddAllMaterials(PlanPiece+StandardInventory)
    //     HasSupport() ; HasAllResources() ; HasRequiredCraftingStationInRange()
    //     m_maxSupport, originalPiece
    //     Build(long)
    //   StandardInventory: wraps a real Inventory
    //
    // Every keyed total in it is a shared name ("Wood"), so the mapping back to
    // prefabs is built from this game's ObjectDB.
    internal static class PlanBuildBridge
    {
        internal const string PluginId = "marcopogo.PlanBuild";
        internal const string TotemPrefab = "piece_plan_totem";
        const string TotemType = "PlanBuild.Plans.PlanTotem";
        const string PlanType = "PlanBuild.Plans.PlanPiece";
        const string InventoryType = "PlanBuild.Plans.PlanPiece+StandardInventory";
        const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
        static bool _asked, _present;
        static readonly HashSet<string> Reported = new HashSet<string>();

        internal static readonly int TotemHash = TotemPrefab.GetStableHashCode();

        // Which prefabs are plan pieces at all: every "_planned" prefab that
        // carries a PlanPiece.
        static readonly HashSet<int> PlanPrefabs = new HashSet<int>();

        static PlanBuildBridge()
        {
            // On a world reset the prefab set, the name map and its count go back to empty and
            // zero, so the next Ready or PrefabOf rebuilds them against the new world.
            WorldScoped.OnReset(() => { PlanPrefabs.Clear(); Shared.Clear(); _sharedFrom = 0; });
        }

        // Asked once and kept: PluginInfos is fixed at preload, and this runs for
        // every task, every few seconds.
        internal static bool Present
        {
            get
            {
                if (_asked) return _present;
                _asked = true;
                try { _present = Chainloader.PluginInfos.ContainsKey(PluginId); }
                catch (Exception) { _present = false; }
                if (_present) Log.Info("[build] PlanBuild is installed: the Build job is offered");
                return _present;
            }
        }

        // For the console's rescan: the answer is cached after the first ask, so a
        // rescan that meant to notice PlanBuild being installed would disable and
        // re-enable everyone and still say it is not there.
        internal static void Forget()
        {
            _asked = false;
            _present = false;
            Reported.Clear();
        }

        // True once ZNetScene is up and has yielded at least one plan piece; the
        // first call in a world pays for the prefab walk, every later one is free.
        internal static bool Ready
        {
            get
            {
                if (!Present || ZNetScene.instance == null) return false;
                // An empty set rescans on every call, so a world with no plan prefabs pays for the
                // walk each time Ready is asked.
                if (PlanPrefabs.Count == 0) ScanPlans();
                return PlanPrefabs.Count > 0;
            }
        }

        internal static bool IsPlan(int prefab) { return PlanPrefabs.Contains(prefab); }

        static void ScanPlans()
        {
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                // Ordinal comparison keeps the suffix test independent of the current culture.
                if (prefab == null || !prefab.name.EndsWith("_planned", StringComparison.Ordinal)) continue;
                if (Named(prefab, PlanType) != null) PlanPrefabs.Add(prefab.name.GetStableHashCode());
            }
            if (PlanPrefabs.Count > 0) Log.Info("[build] " + PlanPrefabs.Count + " PlanBuild plan pieces known");
        }

        // Null when PlanBuild is absent, which is the warranty: nothing about
        // PlanBuild runs, and "no plans" behaves exactly as it always has.
        internal static Component Totem(GameObject candidate) { return Present ? Named(candidate, TotemType) : null; }
        internal static Component Plan(GameObject candidate) { return Present ? Named(candidate, PlanType) : null; }

        static Component Named(GameObject candidate, string type)
        {
            if (candidate == null) return null;
            foreach (Component behaviour in candidate.GetComponents<Component>())
            {
                // Matching on the full type name keeps this assembly free of any reference to the
                // plugin's types.
                if (behaviour != null && behaviour.GetType().FullName == type) return behaviour;
            }
            return null;
        }

        internal static bool Enabled(Component totem)
        {
            ZNetView view = totem != null ? totem.GetComponent<ZNetView>() : null;
            // A missing ZDO entry reads as true, so a totem counts as enabled unless it was
            // explicitly switched off; an invalid view counts as disabled.
            return view != null && view.IsValid() && view.GetZDO().GetBool("enabled", true);
        }

        internal static bool InReach(Component totem, GameObject plan)
        {
            object value = Call(totem, "InRange", plan);
            // Anything but a real true, including a failed or missing call, reads as false, so a
            // fault always leaves the villager out.
            return value is bool && (bool)value;
        }

        // What a totem still wants: its remaining requirements, less what the
        // totem's own chest already holds.
        internal static void Needs(Component totem, List<BuildNeed> into)
        {
            into.Clear();
            if (totem == null) return;
            Container container = totem as Container;
            Inventory chest = container != null ? container.GetInventory() : null;
            IDictionary remaining = Field(totem, "m_remainingRequirements") as IDictionary;
            if (remaining == null) return;
            foreach (DictionaryEntry entry in remaining)
            {
                string shared = entry.Key as string;
                int amount = entry.Value is int ? (int)entry.Value : 0;
                // Only string keys with positive int counts are used; any other entry is skipped
                // silently rather than warned about.
                if (shared == null || amount <= 0) continue;
                // The chest's stock is taken off per shared name, so a totem asking 10 "Wood" with
                // 4 in its chest yields a need of 6; a chest holding more drives it to zero or
                // below, and Add drops it.
                if (chest != null) amount -= chest.CountItems(shared, -1, true);
                Add(into, shared, amount);
            }
        }

        // What one plan still wants.
        internal static void PlanNeeds(Component plan, List<BuildNeed> into)
        {
            into.Clear();
            IDictionary remaining = Call(plan, "GetRemaining") as IDictionary;
            if (remaining == null) return;
            foreach (DictionaryEntry entry in remaining)
            {
                string shared = entry.Key as string;
                int amount = entry.Value is int ? (int)entry.Value : 0;
                // Counts of zero or below reach Add and are dropped there, so an empty or finished
                // plan yields an empty list.
                if (shared != null) Add(into, shared, amount);
            }
        }

        internal static bool Supported(Component plan)
        {
            object value = Call(plan, "HasSupport");
            return value is bool && (bool)value;
        }

        internal static bool Complete(Component plan)
        {
            object value = Call(plan, "HasAllResources");
            return value is bool && (bool)value;
        }

        internal static bool StationInRange(Component plan)
        {
            object value = Call(plan, "HasRequiredCraftingStationInRange");
            return value is bool && (bool)value;
        }

        internal static float MaxSupport(Component plan)
        {
            object value = Field(plan, "m_maxSupport");
            // A missing or non-float field gives 0.
            return value is float ? (float)value : 0f;
        }

        internal static Piece Original(Component plan)
        {
            return Field(plan, "originalPiece") as Piece;
        }

        internal static bool Feed(Component plan, Inventory bag)
        {
            object wrapped = Wrap(bag);
            // When the inventory cannot be wrapped the plan is never called and the result is
            // false.
            object value = wrapped != null ? Call(plan, "AddAllMaterials", wrapped) : null;
            return value is bool && (bool)value;
        }

        // Build(creator) is void, so success is whether the call went through. The
        // creator is read rather than invented, because a piece restored without a
        // builder is one a builder cannot touch until it collapses.
        internal static bool Raise(Component plan)
        {
            Piece completed = plan != null ? plan.GetComponent<Piece>() : null;
            // A plan without a Piece passes creator 0.
            long creator = completed != null ? completed.GetCreator() : 0L;
            // Called is read straight after this call; any reflection call placed between them
            // would overwrite it.
            Call(plan, "Build", creator);
            return Called;
        }

        // Shared name -> prefab, from this game's ObjectDB. Rebuilt whenever the
        // number of items in ObjectDB changes, and only when something asks.
        static readonly Dictionary<string, string> Shared = new Dictionary<string, string>();
        static int _sharedFrom;

        internal static string PrefabOf(string shared)
        {
            ObjectDB odb = ObjectDB.instance;
            if (odb == null || string.IsNullOrEmpty(shared)) return string.Empty;
            // The item count is the only staleness test: an ObjectDB that swaps items without
            // changing its size keeps the old mapping. Zero after a world reset forces a rebuild
            // on the next ask.
            if (_sharedFrom != odb.m_items.Count)
            {
                Shared.Clear();
                foreach (GameObject obj in odb.m_items)
                {
                    ItemDrop drop = obj != null ? obj.GetComponent<ItemDrop>() : null;
                    string name = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                        ? drop.m_itemData.m_shared.m_name : null;
                    // When two items share a display name the first prefab in ObjectDB order keeps
                    // it, so the mapping does not flip between rebuilds.
                    if (!string.IsNullOrEmpty(name) && !Shared.ContainsKey(name)) Shared[name] = obj.name;
                }
                _sharedFrom = odb.m_items.Count;
            }
            string prefab;
            return Shared.TryGetValue(shared, out prefab) ? prefab : string.Empty;
        }

        static void Add(List<BuildNeed> into, string shared, int amount)
        {
            // Nothing at or below zero is ever listed, so every BuildNeed has a positive amount.
            if (amount <= 0) return;
            string prefab = PrefabOf(shared);
            // An unmapped shared name is left out of the list rather than failing the whole call,
            // and is warned about once per name.
            if (prefab.Length == 0) { Once("no item is called " + shared); return; }
            into.Add(new BuildNeed(prefab, amount));
        }

        // How the last invocation ended, apart from its value: a void method
        // returns null whether it ran or not, so the success has to be told here.
        static bool Called;
        static readonly Dictionary<string, System.Reflection.MethodInfo> Methods = new Dictionary<string, System.Reflection.MethodInfo>();
        static readonly Dictionary<string, System.Reflection.FieldInfo> Fields = new Dictionary<string, System.Reflection.FieldInfo>();
        static Type _inventory;

        /// <summary>
        /// Every call clears Called first, so a caller reading it afterwards sees only this call's
        /// outcome; a null target, a missing method or a throw all leave it false.
        /// </summary>
        static object Call(Component on, string method, params object[] args)
        {
            Called = false;
            if (on == null) return null;
            Type type = on.GetType();
            string key = type.FullName + "." + method;
            System.Reflection.MethodInfo found;
            if (!Methods.TryGetValue(key, out found))
            {
                // The first public or non-public instance method with the right name and argument
                // count wins; argument types are not compared, so overloads of equal arity are not
                // told apart.
                foreach (var candidate in type.GetMethods(Any))
                {
                    if (candidate.Name == method && candidate.GetParameters().Length == args.Length) { found = candidate; break; }
                }
                // A miss is cached as null too, so a method that is not there is looked up once
                // per type and reported once rather than searched for on every task.
                Methods[key] = found;
            }
            if (found == null) { Once(type.FullName + " has no " + method + " taking " + args.Length); return null; }
            try
            {
                object value = found.Invoke(on, args);
                Called = true;
                return value;
            }
            catch (Exception e)
            {
                // Invoke wraps the target's exception, so the inner message is the one worth
                // logging.
                Once(method + " threw: " + (e.InnerException ?? e).Message);
                return null;
            }
        }

        static object Field(Component on, string field)
        {
            if (on == null) return null;
            Type type = on.GetType();
            string key = type.FullName + "." + field;
            System.Reflection.FieldInfo found;
            if (!Fields.TryGetValue(key, out found))
            {
                found = type.GetField(field, Any);
                Fields[key] = found;
            }
            if (found == null) { Once(type.FullName + " has no field " + field); return null; }
            try { return found.GetValue(on); }
            catch (Exception e) { Once("reading " + field + " threw: " + e.Message); return null; }
        }

        // StandardInventory is PlanBuild's adapter onto a real Inventory; found by
        // name because it lives in the plugin, not the game.
        static object Wrap(Inventory inventory)
        {
            if (inventory == null) return null;
            if (_inventory == null)
            {
                // Assemblies are searched in load order and the first match is kept for the rest
                // of the session; a failed search is retried on the next call.
                foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    _inventory = assembly.GetType(InventoryType, false);
                    if (_inventory != null) break;
                }
            }
            if (_inventory == null) { Once("no PlanBuild.Plans.PlanPiece+StandardInventory"); return null; }
            // The constructor taking one Inventory is chosen, public or not, matching the binder
            // flags used for members.
            try { return Activator.CreateInstance(_inventory, Any, null, new object[] { inventory }, null); }
            catch (Exception e) { Once("wrapping an inventory threw: " + (e.InnerException ?? e).Message); return null; }
        }

        static void Once(string what)
        {
            // HashSet.Add is false for a text already seen, so each distinct message is logged
            // once until Forget clears the set.
            if (!Reported.Add(what)) return;
            Log.Warning("[build] PlanBuild: " + what + " - villagers leave its plans and totems alone; this is safe, and worth reporting.");
        }
    }
}

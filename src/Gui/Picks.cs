/*
 * Builds the option lists, names and summaries that the panel's pickers show, and draws a gear-set
 * editor. OneOf puts a button on a row that opens a PickerView over a fixed option list and passes
 * the first chosen id back. Match is the case-insensitive text filter that every list builder
 * applies to the picker's query. Describe and the Summary overloads turn stored ids back into
 * readable names. GearView reads the preset through a delegate on each draw, and on commit writes
 * back a changed copy through another delegate.
 */
using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Ui;
using Jalnolor.Ui.Kit;
using Jalnolor.Ui.Rules;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>Shared picks the panel offers, so each page only names what it wants.</summary>
    internal static class Picks
    {
        /// <summary>
        /// With no width, the row gets the current value as a filling label plus a medium "Change
        /// ›" button. With a width, there is only a button that shows the current value and a
        /// dropdown mark. The resolver falls back to Option(id, id) for an id that is no longer in
        /// options. Commit ignores an empty selection, so picked is never called without a value.
        /// </summary>
        internal static void OneOf(Draw d, Row row, string title, string key, string current,
            List<Option> options, Action<string> picked, W? width = null)
        {
            if (width == null) row.Label(current,  W.Fill, Tone.Body);

            row.Button(width == null ? "Change ›" : current + " ▾",
                       width ?? W.Of(Size.M),
                       () => d.Open(new PickerView(title, key,
                           q => options.FindAll(o => Match(q, o.Label)),
                           id => options.Find(o => o.Id == id) ?? new Option(id, id),
                           null, multiple: false,
                           commit: chosen => { if (chosen.Count > 0) picked(chosen[0]); }, searchName: "All")),
                       Look.Secondary, true, null, key);
        }

        /// <summary>
        /// A null or empty query matches everything. Otherwise a text matches when it contains the
        /// query, compared ordinally and ignoring case, so "ore" matches "Copper Ore". Null or
        /// empty texts are skipped, and with no texts a non-empty query fails.
        /// </summary>
        internal static bool Match(string query, params string[] texts)
        {
            if (string.IsNullOrEmpty(query)) return true;
            foreach (var t in texts)
                if (!string.IsNullOrEmpty(t) && t.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>Item categories whose name matches the query.</summary>
        internal static List<Option> Categories(string query)
        {
            var found = new List<Option>();
            foreach (var category in ItemCategories.All())
            {
                // Categories with an empty name are left out even when the query is empty.
                if (category.Name.Length == 0 || !Match(query, category.Name)) continue;
                // The id comes from KindOptions.IdOf, so Describe can later recognise it with
                // KindOptions.TryParse and tell it apart from an item prefab name.
                found.Add(new Option(KindOptions.IdOf(category.Id), category.Name, "Categories", null,
                    ItemCategories.CountIn(category.Id) + " items"));
            }
            return found;
        }

        internal static List<Option> ItemsAndCategories(string query)
        {
            // Categories come before items. Items returns nothing for an empty query, so an empty
            // query lists only categories.
            var found = Categories(query);
            found.AddRange(Items(query));
            return found;
        }

        internal static List<Option> Items(string query)
        {
            var found = new List<Option>();
            // An empty query returns no items instead of the whole catalogue.
            if (string.IsNullOrEmpty(query)) return found;
            foreach (var entry in ItemCatalogue.Search(query, 40))
                found.Add(new Option(entry.PrefabName, entry.DisplayName, "Items", entry.PrefabName, null));
            return found;
        }

        /// <summary>Name a remembered pick, which might be gone by now.</summary>
        internal static Option Describe(string id)
        {
            int kind;
            // An id that parses as a category kind is named from ItemCategories. Any other id is
            // treated as a prefab name, which also serves as its icon.
            if (KindOptions.TryParse(id, out kind))
                return new Option(id, ItemCategories.Label(kind), null, null, null);
            return new Option(id, ItemCatalogue.Label(id), null, id, null);
        }

        internal static string Summary(List<string> items, List<int> kinds, string none)
        {
            var words = new List<string>();
            // Null lists count as empty. Category names come first, then item names, joined by ",
            // ", and none is returned when both lists are empty.
            if (kinds != null)
                foreach (var kind in kinds) words.Add(ItemCategories.Label(kind));
            if (items != null)
                foreach (var item in items) words.Add(ItemCatalogue.Label(item));
            return words.Count == 0 ? none : string.Join(", ", words);
        }

        internal static string Summary(List<string> items, string none)
        {
            // Item-only form of Summary: a null or empty list gives none.
            if (items == null || items.Count == 0) return none;
            var words = new List<string>();
            foreach (var item in items) words.Add(ItemCatalogue.Label(item));
            return string.Join(", ", words);
        }

        internal static List<Option> FromList(List<string> ids, string query, Func<string, string> label,
                                              bool icons = true)
        {
            var found = new List<Option>();
            foreach (var id in ids)
            {
                var name = label(id);
                // The query is checked against both the label and the raw id, so typing a prefab
                // name also finds the entry.
                if (!Match(query, name, id)) continue;
                found.Add(new Option(id, name, icon: icons ? id : null));
            }
            return found;
        }

        /// <summary>Everyone in this colony, with what they are doing now.</summary>
        internal static List<Option> Villagers(Settlement colony, string query,
                                               Func<ZDOID, bool> include = null)
        {
            var found = new List<Option>();
            foreach (var id in Jobs.Assignment.Everyone(colony))
            {
                // The include filter runs before the name check, and the option's detail shows
                // what the villager is doing now.
                if (include != null && !include(id)) continue;
                var name = VillagerRoster.Name(id);
                if (!Match(query, name)) continue;
                found.Add(new Option(id.ToString(), name, detail: VillagerViews.Doing(id)));
            }
            return found;
        }

        internal static List<ZDOID> Ids(IEnumerable<string> texts)
        {
            var ids = new List<ZDOID>();
            foreach (var text in texts)
            {
                ZDOID id;
                // Texts that KolonyPick.TryId cannot read are dropped without notice, so the
                // result can be shorter than the input. Input order is kept.
                if (KolonyPick.TryId(text, out id)) ids.Add(id);
            }
            return ids;
        }

        /// <summary>One gear slot, read in the words a villager wears them.</summary>
        internal static string SlotName(GearCategory slot)
        {
            switch (slot)
            {
                case GearCategory.Head:   return "Helmet";
                case GearCategory.Chest:  return "Chest";
                case GearCategory.Legs:   return "Legs";
                case GearCategory.Cape:   return "Cape";
                case GearCategory.Belt:   return "Utility";
                case GearCategory.Weapon: return "Melee";
                case GearCategory.Ranged: return "Ranged";
                case GearCategory.Shield: return "Shield";
                case GearCategory.Torch:  return "Torch";
                case GearCategory.Tool:   return "Tool";
            }
            // A slot without a fixed word above is shown as its enum name, spaced by Words.Spaced.
            return Rules.Words.Spaced(slot.ToString());
        }

        /// <summary>What the set amounts to; automatic when it describes nothing.</summary>
        internal static string GearSummary(GearPreset preset)
        {
            var described = GearPresets.Describe(preset);
            // A null or empty description falls back to the automatic wording.
            return string.IsNullOrEmpty(described) ? "Automatic - the best they can find" : described;
        }

        /// <summary>
        /// A gear set, one row per offered slot: Automatic or a known item, chosen through the shared picker.
        /// </summary>
        internal sealed class GearView : View
        {
            private readonly string _title;
            private readonly string _key;
            /// <summary>
            /// The view does not hold the preset itself; _read is called again on every draw and at
            /// every commit, and _write receives the new preset.
            /// </summary>
            private readonly Func<GearPreset> _read;
            private readonly Action<GearPreset> _write;

            internal GearView(string title, string key, Func<GearPreset> read, Action<GearPreset> write)
            {
                _title = title;
                _key = key;
                _read = read;
                _write = write;
            }

            internal override string Title    { get { return _title; } }
            /// <summary>
            /// The "Gear:" prefix keeps this view's key apart from other views that share the same
            /// _key.
            /// </summary>
            internal override string Key      { get { return "Gear:" + _key; } }

            internal override string Subtitle(Draw d)
            {
                return "Automatic takes the best they can find";
            }

            internal override void Draw(Draw d, Pane pane)
            {
                // A missing preset is drawn as if every slot were Automatic.
                var set = _read() ?? new GearPreset();
                foreach (var slot in GearPreset.Offered)
                {
                    var pick = set.For(slot);
                    // A slot counts as holding an item only when its pick is Item and the item
                    // name is non-empty; otherwise it shows the muted "Automatic".
                    var item = pick.Pick == GearPick.Item && !string.IsNullOrEmpty(pick.Item);

                    var chosen = slot;
                    Row r;
                    // A slot whose row TryRow declines is skipped for this draw.
                    if (!pane.TryRow(out r, "slot:" + slot, 1)) continue;

                    r.Caption(Picks.SlotName(slot));
                    if (item) r.Icon(ItemIcons.For(pick.Item), null, true);
                    r.Label(item ? ItemCatalogue.Label(pick.Item) : "Automatic",
                            W.Fill, item ? Tone.Body : Tone.Muted);
                    r.Button("Change ›", W.Of(Size.M), () =>
                    {
                        // Each slot's picker gets its own key from _key and the slot. The current
                        // item is preselected only when one is set. The resolver names an empty id
                        // "Automatic".
                        d.Open(new PickerView(Picks.SlotName(chosen), "gear:" + _key + ":" + chosen,
                            q => Options(chosen, pick.Item).FindAll(o => Picks.Match(q, o.Label, o.Id)),
                            id => string.IsNullOrEmpty(id)   ? new Option(id, "Automatic")
                                : new Option(id, ItemCatalogue.Label(id), icon: id),
                            item ? new[] { pick.Item } : null,
                            multiple: false,
                            commit: picked =>
                            {
                                // Picking nothing, or the empty Automatic entry, stores
                                // GearPick.Leave with an empty id.
                                var chosenId = picked.Count > 0 ? picked[0] : string.Empty;
                                // The preset is read again at commit time rather than reusing the
                                // one from the draw. Only the result of Copy() is changed before
                                // it goes to _write.
                                var next = (_read() ?? new GearPreset()).Copy();
                                next.Set(chosen, string.IsNullOrEmpty(chosenId) ? GearPick.Leave : GearPick.Item,
                                         chosenId);
                                _write(next);
                            }, searchName: "Known"));
                    }, Look.Secondary, true, null, "pick");
                }
            }

            /// <summary>What the game says fits this slot (an empty entry is Automatic), always with the one in use.</summary>
            private static List<Option> Options(GearCategory slot, string current)
            {
                // The Automatic entry has an empty id, and the sort below keeps it first.
                var options = new List<Option>
                {
                    new Option(string.Empty, "Automatic", detail: "the best they can find"),
                };
                // Before ObjectDB exists, the list holds only Automatic.
                if (ObjectDB.instance == null) return options;

                // When there is a local player, only items whose material that player knows are
                // offered. With no local player, every item that fits the slot is offered.
                var headed = Player.m_localPlayer;
                var seen = new HashSet<string>();
                foreach (var go in ObjectDB.instance.m_items)
                {
                    var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    var shared = drop != null ? drop.m_itemData?.m_shared : null;
                    if (shared == null || GearReader.Classify(drop.m_itemData) != slot) continue;
                    if (headed != null && !headed.IsMaterialKnown(shared.m_name)) continue;
                    // Items are de-duplicated by object name, so the first with a given name wins.
                    if (!seen.Add(go.name)) continue;
                    options.Add(new Option(go.name, ItemCatalogue.Label(go.name), icon: go.name));
                }
                // The item in use is added when the scan did not list it, for example because it
                // is not known, so the picker can still show it.
                if (!string.IsNullOrEmpty(current) && seen.Add(current))
                    options.Add(new Option(current, ItemCatalogue.Label(current), icon: current));
                // Every other entry is sorted by label with an ordinal, case-sensitive comparison.
                options.Sort((a, b) => a.Id.Length == 0 ? -1 : b.Id.Length == 0 ? 1
                    : string.CompareOrdinal(a.Label, b.Label));
                return options;
            }
        }
    }
}

using System.Text;
using Jalnolor.Colonies;
using Jalnolor.Colonies.Stations;
using Jalnolor.Core;
using Jalnolor.Villagers;
using Jalnolor.Ui;
using KeyGlyphs = Jalnolor.Ui.Rules.KeyGlyphs;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>
    /// The "look at something and do something" menu - the parts that know what a Kolony IS. The open/register/exempt
    /// mechanics live in Jalnolor.Ui.LookActions/HoverHints; this file adds the actions behind Jalnolor's own
    /// components and the structure hover lines.
    /// </summary>
    internal static class KolonyLook
    {
        internal static void Register()
        {
            // Clearing first keeps a repeat Register from doubling every action.
            LookActions.Clear();

            // Their card, opened by looking at them.
            LookActions.Add(new LookAction
            {
                Name = "villager",
                Claims = (go, zdo) => go.GetComponent<Villager>() != null,
                Refuses = (go, zdo) =>
                {
                    var colony = KolonyPick.OwnerOf(zdo);
                    string who = VillagerRoster.Name(zdo.m_uid);
                    if (!colony.IsValid) return who + " has no Kolony to manage them from.";
                    return Access.CanOpenDetail(colony.State) ? null : who + " answers to " + colony.State.Name + ", not to you.";
                },
                Open = (go, zdo) => KolonyApp.OpenVillager(zdo.m_uid, VillagerRoster.Name(zdo.m_uid)),
                Verb = (go, zdo) => "their card",
            });

            // Their hearth: the Kolony's home screen.
            LookActions.Add(new LookAction
            {
                Name = "hearth",
                Claims = (go, zdo) => go.GetComponent<Colony>() != null,
                Refuses = (go, zdo) =>
                {
                    var c = go.GetComponent<Colony>();
                    return Access.CanManage(c.State) ? null : "This is " + c.State.Name + ". You are not a member of it.";
                },
                Open = (go, zdo) => KolonyApp.Open(go.GetComponent<Colony>(), "home", null, go, null),
                Verb = (go, zdo) => "manage",
            });

            // Settings for a piece registered to a Kolony.
            LookActions.Add(new LookAction
            {
                Name = "registered",
                Claims = (go, zdo) =>
                {
                    Settlement _owner;
                    StructureRecord _;
                    // Discard names are declared up front because only the return value decides
                    // the claim.
                    return Registered(zdo, out _owner, out _);
                },
                Refuses = (go, zdo) =>
                {
                    // Refuses runs only after Claims matched, so the record exists here and colony
                    // is valid.
                    Registered(zdo, out var colony, out _);
                    return Access.CanManage(colony.State) ? null
                        : StructureRegistry.DisplayName(go) + " belongs to " + colony.State.Name + ", and " + colony.State.Name + " is not yours.";
                },
                Open = (go, zdo) =>
                {
                    Registered(zdo, out var colony, out var record);
                    KolonyApp.Open(colony, "structures", StructureViews.KeyOf(record), go, "All");
                },
                Verb = (go, zdo) => "settings",
            });

            // Registration for a Kolony-capable piece: refused when it belongs to a Kolony that is not yours, or when no
            // Kolony of yours reaches it.
            LookActions.Add(new LookAction
            {
                Name = "registerable",
                Claims = (go, zdo) => StructureRegistry.TryCapabilities(go, out _),
                Refuses = (go, zdo) =>
                {
                    var owner = KolonyPick.OwnerOf(zdo);
                    string thing = StructureRegistry.DisplayName(go);
                    if (owner.IsValid && !Access.CanManage(owner.State)) return thing + " belongs to " + owner.State.Name + ", and " + owner.State.Name + " is not yours.";
                    // Kinds that ignore reach pass anyReach, so any manageable Kolony may take
                    // them, not just one whose reach covers the point.
                    return KolonyPick.KolonyFor(go.transform.position, out _, AnyReach(go))
                        ? null
                        : thing + " is not registered, and no Kolony of yours reaches here.";
                },
                Open = (go, zdo) =>
                {
                    // The return value is unused; Open follows a null refusal, which already
                    // showed a Kolony was found.
                    KolonyPick.KolonyFor(go.transform.position, out var colony, AnyReach(go));
                    KolonyApp.Open(colony, "structures", StructureViews.NearbyKey(zdo.m_uid), go, "Nearby, not registered");
                },
                Verb = (go, zdo) => null,
            });

            // The empty last argument is passed as the hint's extra text as it stands.
            HoverHints.Add("kolony.structure", 10, StructureLines, "");
        }

        /// <summary>Does this piece's kind register without a Kolony's reach?</summary>
        private static bool AnyReach(GameObject go)
        {
            return StructureRegistry.TryCapabilities(go, out var capability) && StructureCapabilities.IgnoresReach(capability);
        }

        /// <summary>Is this ZDO one that is registered to a Kolony? Out: its owner and its record.</summary>
        private static bool Registered(ZDO zdo, out Settlement owner, out StructureRecord record)
        {
            owner = KolonyPick.OwnerOf(zdo);
            record = owner.IsValid ? owner.State.GetStructures().Find(r => r.Id == zdo.m_uid) : null;
            return record != null;
        }

        /// <summary>A key glyph, friendlier than the enum's own name.</summary>
        internal static string KeyName(KeyCode key) => KeyGlyphs.Friendly(key.ToString());

        /// <summary>The Kolony hover lines for a piece: whose it is, its record's name, state and roles, why its fire is
        /// not lit, and the key that acts on it.</summary>
        private static string StructureLines(ZDO zdo, GameObject instance)
        {
            // Villagers and hearths have their own cards; no structure lines over them.
            if (instance != null && (instance.GetComponent<Villager>() != null || instance.GetComponent<Colony>() != null)) return string.Empty;

            var owner = KolonyPick.OwnerOf(zdo);
            // An unowned piece gets the registration hint instead of structure lines.
            if (!owner.IsValid) return KolonyApp.RegisterHint(zdo);

            // Someone else's colony's property: one line, nothing to open.
            if (!Access.CanManage(owner.State)) return "\n<color=grey>" + owner.State.Name + "'s - not yours to open</color>";

            var record = owner.State.GetStructures().Find(r => r.Id == zdo.m_uid);
            // Owned but without a record of its own: it is shown as registered, with no name,
            // state or roles.
            if (record == null) return "\n<color=grey>Registered to " + owner.State.Label + "</color>";

            var sb = new StringBuilder();
            sb.Append("\n<color=grey>\"" + record.Name + "\" of " + owner.State.Label + "</color>");
            if (!record.Settings.InService) sb.Append("\n<color=yellow>Paused - villagers leave it alone</color>");
            foreach (var role in StructureViews.Roles(record.Capabilities))
            {
                string summary = StructureViews.Summary(record, role);
                // Roles with no summary add no line, so empty roles leave no blank entries.
                if (!string.IsNullOrEmpty(summary)) sb.Append("\n<color=grey>" + StructureViews.RoleName(role) + ": " + summary + "</color>");
            }

            var cooking = instance != null ? instance.GetComponentInChildren<CookingStation>(true) : null;
            // Owner.Live must be set because the fire under the station is looked up on the loaded
            // colony; far colonies show no fire line.
            if (cooking != null && owner.Live != null && Cookfire.NeedsFire((FireNeed)cooking) && !Cookfire.Lit((FireNeed)cooking))
            {
                Fireplace fire = Cookfire.FireUnder((FireNeed)cooking, owner.Live);
                sb.Append("\n<color=yellow>Not lit: " + Cookfire.WhyUnlit((FireNeed)cooking, fire) + "</color>");
            }

            // Picking mode replaces the usual action hint with pick or unpick on the structure
            // key.
            if (instance != null && StructurePicks.Active)
            {
                bool picked = StructurePicks.IsPicked(zdo.m_uid);
                if (picked) sb.Append("\n<color=#8cf>Picked</color>");
                sb.Append("\n" + KeyGlyphs.Hint(KeyName(ModConfig.StructureScreenHotkey.Value), picked ? "unpick" : "pick"));
            }
            else if (instance != null)
            {
                sb.Append(LookActions.Hint(instance, zdo, KeyName(ModConfig.StructureScreenHotkey.Value)));
            }
            return sb.ToString();
        }
    }
}

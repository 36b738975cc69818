using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Hunt;
using Jalnolor.Party;
using Jalnolor.Party.Voyages;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Debug;

/// <summary>
///  <c>jalnolor_fight_probe</c> - the measurement the whole fighting series
///  still lacks (<c>scripts/fighting-research/ground-truth.md</c> predictions 1-5,
///  the acceptance surface of <c>queued_phase_fights</c>): a vanilla combat
///  state machine driving a villager for ten unsupervised minutes, met with
///  <b>zero</b> framework exceptions.
///
/// <para>
///  It arms a real wielded weapon pulled out of the villager's own bag, hands
///  the villager to <see cref="MonsterAI.SetFollowTarget"/> aimed at the
///  probing player, and changes <b>nothing else</b> - state, identity, tier,
///  rig are all as the runtime made them. The mana vanilla AI costs is the
///  product's existing cost, paid deliberately for the rest of the session.
/// </para>
///
/// <para>
///  Run it a second time to take it back: the villager is tamed again, the
///  probe weapon comes out of its hand and off its body, and the
///  target/alert state the run left behind is reported once.
/// </para>
///
/// <para>
///  This is a probe, not a feature:
///  it grants a villager's own inventory nothing, arms nothing the player
///  wasn't given, and survives a respawned villager by refusing to act unless
///  the probed object is still alive - the same rule
///  <see cref="StructureReaper"/> learned from colony 28's death.
/// </para>
/// </summary>
internal static class FightProbe
{
    /// <summary>
    /// The one villager currently handed to vanilla AI; null means no probe is running, and a
    /// second run of the command takes this one back.
    /// </summary>
    private static Villager? _released;
    /// <summary>
    /// The clone drawn for the probe, kept so the handback can unequip and remove exactly that item
    /// and nothing else from the villager's own bag.
    /// </summary>
    private static ItemDrop.ItemData? _armed;

    /// <summary>
    ///  Read by <c>TamingApply</c>: the probed villager must come back
    ///  <b>tamed</b> (<c>ground-truth.md#8</c>), so the start-of-combat
    ///  <c>SetAlerted(true)</c> it is about to observe cannot write the
    ///  world. Refuses an untrusted object the same way the command does.
    /// </summary>
    internal static bool Released(Villager villager) =>
        _released is not null && ReferenceEquals(villager, _released);

    /// <summary>
    /// Registers both console commands; the status command only reads state and never arms or
    /// releases anything.
    /// </summary>
    internal static void Register()
    {
        new Terminal.ConsoleCommand(
            "jalnolor_fight_probe",
            "hands the villager under the crosshair (or the nearest) to vanilla combat AI, armed; run again to take it back",
            args => Toggle(args.Context));

        new Terminal.ConsoleCommand(
            "jalnolor_fight_status",
            "reports what the probed villager's vanilla AI is doing right now",
            args => Status(args.Context));
    }

    private static void Toggle(Terminal? console)
    {
        // A probe is already running, so this run is the handback rather than a second release.
        if (_released != null)
        {
            TakeBack(console);
            return;
        }

        var player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        // Looking at a villager wins; otherwise the closest loaded one is taken, whatever the
        // distance.
        var villager = UnderCrosshair(player) ?? Nearest(player.transform.position);
        if (villager == null)
        {
            Tell(console, "no villager to probe - stand near one or look at one");
            return;
        }

        // All three components are required before anything changes, so an aborted probe leaves
        // the villager untouched.
        if (!villager.TryGetComponent<Humanoid>(out var humanoid)
            || !villager.TryGetComponent<MonsterAI>(out var monsterAi)
            || !villager.TryGetComponent<Character>(out var character))
        {
            Tell(console, "that villager is missing its combat rig - probe aborted");
            return;
        }

        var bag = villager.Bag;
        // Only the villager's bag is searched; a villager without a weapon in its bag is refused
        // rather than given one.
        var weapon = FirstWeapon(bag);
        if (weapon is null)
        {
            Tell(console, "give it a weapon first (crouch+use, hand over a sword or a bow) - an unarmed probe measures nothing");
            return;
        }

        // A clone comes out of the villager's own inventory; the clone is what
        // gets drawn, so handing it back later can never duplicate the weapon.
        var clone = weapon.Clone();
        // The clone has to be in the humanoid's own inventory before EquipItem, which equips from
        // that inventory.
        humanoid.GetInventory().AddItem(clone);
        humanoid.EquipItem(clone);

        // Following the player means the leash and alert range are measured from the player, not
        // from the colony.
        monsterAi.SetFollowTarget(player.gameObject);

        // Set only after arming succeeded, so Released and TakeBack never see a half-armed
        // villager.
        _armed = clone;
        _released = villager;

        Tell(console, "probing " + villager.DisplayName() + " - vanilla AI is driving it now");
        Tell(console, "  weapon: " + Localization.instance.Localize(clone.m_shared.m_name));
        Tell(console, $"  m_regenAllHPTime={character.m_regenAllHPTime:0}s  " +
                      $"m_fleeIfLowHealth={monsterAi.m_fleeIfLowHealth:0.##}  " +
                      $"m_alertRange={monsterAi.m_alertRange:0}  m_viewRange={monsterAi.m_viewRange:0}");
        // Figure 2 of scripts/fighting-research/route-deck.md: #1 decides
        // whether the probe has anything to say about water at all, #2 is
        // the depth gate a dark-water leash would have to clear.
        Tell(console, $"  m_canSwim={character.m_canSwim}  m_swimSpeed={character.m_swimSpeed:0.##}  " +
                      $"m_swimDepth={character.m_swimDepth:0.##}   (unknowns.md #3)");
        // The checklist is printed in the order the behaviours are expected to appear during a
        // run.
        Tell(console, "watch for, in order (spawn a greydwarf or boar nearby):");
        Tell(console, "  1. acquisition: takes the hostile as its target within ~5s");
        Tell(console, "  2. engagement: closes, faces, lands swings (fires, with a bow)");
        Tell(console, "  3. leash: drops targets beyond alert range of YOU (it follows you)");
        Tell(console, "  4. flee/wander: low-health flight, circling, drifting off");
        Tell(console, "  5. handback: run the command again - anything stuck afterwards?");
        Tell(console, "  6. regen: health climbing while released");
        Tell(console, "  7. log: zero exceptions all session");
    }

    private static void TakeBack(Terminal? console)
    {
        var villager = _released;
        // Cleared first, so Released stops answering true before the reset below runs.
        _released = null;

        if (villager == null)
        {
            return;
        }

        // What the repurposed AI left on it - reported, never carried. Whether
        // the next task branches on (a) or (b) is this branch's decision, and
        // "they differ" is the probe's finding either way.
        var stuck = "nothing";
        // Without a MonsterAI the stuck state stays "nothing" and no tame or follow reset is
        // possible.
        if (villager.TryGetComponent<MonsterAI>(out var monsterAi))
        {
            var target = monsterAi.GetTargetCreature();
            var alerted = monsterAi.IsAlerted();
            if (target != null || alerted)
            {
                // Captured before SetFollowTarget and MakeTame, so it reports what the run left
                // rather than what the reset produced.
                stuck = $"target={(target != null ? target.name : "none")} alerted={alerted}";
            }

            // The handback: following the player is repurposed behaviour in a
            // colony, so it is cancelled; tamed is what SaveApply and the
            // next stray-hunt pass look at.
            monsterAi.SetFollowTarget(null);
            monsterAi.MakeTame();
        }

        // Skipped when the probe never armed; the clone is taken out of both the hand and the
        // inventory so it does not stay in the bag.
        if (_armed is not null && villager.TryGetComponent<Humanoid>(out var humanoid))
        {
            humanoid.UnequipItem(_armed);
            humanoid.GetInventory().RemoveItem(_armed);
        }

        _armed = null;

        Tell(console, "took " + villager.DisplayName() + " back - before the reset, stuck state: " + stuck);
        Tell(console, "if that said anything but 'nothing', branch (b) just won the argument");
    }

    private static void Status(Terminal? console)
    {
        if (_released == null)
        {
            Tell(console, "nothing is being probed");
            return;
        }

        // A villager whose components are gone is treated as ended, and the probe state is dropped
        // without a handback.
        if (!_released.TryGetComponent<MonsterAI>(out var monsterAi)
            || !_released.TryGetComponent<Character>(out var character))
        {
            Tell(console, "the probed villager is gone");
            // The armed clone reference is left set here; the next release overwrites it.
            _released = null;
            return;
        }

        var target = monsterAi.GetTargetCreature();
        Tell(
            console,
            _released.DisplayName() + ": " +
            $"target={(target != null ? target.m_name : "none")} " +
            $"alerted={monsterAi.IsAlerted()} " +
            $"health={character.GetHealth():0}/{character.GetMaxHealth():0} " +
            $"following={(monsterAi.GetFollowTarget() != null ? "you" : "nobody")}"
        );
    }

    /// <summary>
    /// Returns the first item in bag order that is a one-handed, two-handed or bow weapon; shields
    /// and tools do not count.
    /// </summary>
    private static ItemDrop.ItemData? FirstWeapon(Container? bag)
    {
        if (bag == null)
        {
            return null;
        }

        foreach (var item in bag.GetInventory().GetAllItems())
        {
            var type = item?.m_shared?.m_itemType;
            if (type is ItemDrop.ItemData.ItemType.OneHandedWeapon
                or ItemDrop.ItemData.ItemType.Bow
                or ItemDrop.ItemData.ItemType.TwoHandedWeapon
                or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
            {
                return item;
            }
        }

        return null;
    }

    private static Villager? UnderCrosshair(Player player)
    {
        var target = Core.PlayerLook.Target(player);
        // The parent search lets a look at any child collider of the villager count.
        return target != null ? target.GetComponentInParent<Villager>() : null;
    }

    private static Villager? Nearest(Vector3 to)
    {
        Villager? nearest = null;
        var best = float.MaxValue;
        // Null entries are skipped; a tie keeps the earlier villager because only a strictly
        // smaller distance replaces it.
        foreach (var villager in Villager.Instances)
        {
            if (villager == null)
            {
                continue;
            }

            var distance = Vector3.Distance(villager.transform.position, to);
            if (distance < best)
            {
                nearest = villager;
                best = distance;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Every line also goes to the log, so a probe run with no console still leaves a record.
    /// </summary>
    private static void Tell(Terminal? console, string what)
    {
        if (console != null)
        {
            console.AddString(what);
        }

        Log.Info("[fightprobe] " + what);
    }
}

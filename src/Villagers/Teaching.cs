/*
 * Teach runs for the local player: it either sends the give on as a request or checks the
 * villager, the trophy and colony access itself, then calls Learn and takes the trophy only if
 * experience was gained. Learn clamps the stack count and turns the amount VillagerSkills.Study
 * returns into the message shown.
 */
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Net;
using UnityEngine;

namespace Jalnolor.Villagers;

/// <summary>
/// Putting a carried trophy in a villager's hands, and what that is worth.
/// </summary>
internal static class Teaching
{
    /// <summary>
    /// Has <paramref name="villagerId"/> study <paramref name="trophy"/>.
    /// </summary>
    internal static void Teach(ZDOID villagerId, Skill skill, ItemDrop.ItemData trophy)
    {
        Player player = Player.m_localPlayer;
        if (player == null || trophy == null) return;
        if (ColonyCommands.MustAsk)
        {
            // The skill travels as its integer value after "teach:", and the trophy stays in the
            // inventory on this path.
            VillagerRequests.RequestGive(
                villagerId, "teach:" + (int)skill, trophy, false);
            return;
        }

        Villager villager = Villager.ById(villagerId);
        ZNetView view = Records.View(villager);
        if (view == null) { Report.Say("That villager is not here to teach."); return; }

        string prefab = trophy.m_dropPrefab != null ? PrefabNames.Of(trophy.m_dropPrefab) : null;
        if (!TrophyTable.IsTrophy(prefab)) { Report.Say("Only a trophy can be studied."); return; }
        Colony colony = Colony.FindFor(view.GetZDO());
        if (colony != null && !Access.CanTransfer(colony.State))
        { Report.Say(villager.DisplayName() + " does not study with strangers."); return; }

        // Ownership is noted before Ownership.Edit, so a villager this peer did not already own
        // rereads its record before learning.
        bool owner = view.IsOwner();
        Ownership.Edit(view);
        if (!owner) villager.ReadRecord();

        double given = Learn(villager, skill, prefab, trophy.m_stack, trophy.m_shared,
            out string said);

        // A failed study keeps the trophy.
        if (given > 0d) player.GetInventory().RemoveItem(trophy); // our own inventory, no authority needed
        Report.Say(said);
    }
    internal static double Learn(
        Villager villager, Skill skill, string trophy, int count,
        ItemDrop.ItemData.SharedData shared, out string said)
    {
        // With no shared data or a non-positive stack size the cap is 1, so a count of 0 becomes
        // 1, and a count of 50 with a cap of 20 becomes 20.
        int max = shared != null && shared.m_maxStackSize > 0 ? shared.m_maxStackSize : 1;
        count = Mathf.Clamp(count, 1, max);
        double given = VillagerSkills.Study(
            Records.ZdoOf(villager), villager.DisplayName(), skill, trophy, count);
        said = given > 0d
            ? string.Format("{0} studied {1} and learned {2:N0} {3}.",
                villager.DisplayName(), ItemCatalogue.Label(trophy), given, skill)
            : villager.DisplayName() + " could not learn from that just now.";
        return given;
    }
}

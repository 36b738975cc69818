/*
 * Picks the single role a member shows from his role flags, checked in a fixed order, and gives
 * each shown role its display word.
 */
using Jotunn.Managers;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Party;

/// <summary>Which role a member shows in the party, and what that role is called.</summary>
internal static class BandLook
{
    internal static Showing Of(PartyRole roles)
    {
        // Gleaner is tested first, so a member who is also a PackMule shows as a gatherer.
        if (PartyRoles.Has(roles, PartyRole.Gleaner)) return Showing.Gleaner;
        if (PartyRoles.Has(roles, PartyRole.PackMule)) return Showing.Porter;
        if (PartyRoles.Has(roles, PartyRole.SupplyRunner)) return Showing.Runner;
        return Showing.Nothing;
    }

    /// <summary>
    /// Nothing, and any other value, reads "with you".
    /// </summary>
    internal static string Label(Showing showing) => showing switch
    {
        Showing.Runner => "runner",
        Showing.Gleaner => "gatherer",
        Showing.Porter => "porter",
        _ => "with you",
    };
}

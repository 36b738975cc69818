using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Net;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Party;

/// <summary>Reading and writing the bands, where the state server is asked rather than written over.</summary>
internal static class BandRoster
{
    /// <summary>
    /// An invalid colony gives an empty list rather than reading its state.
    /// </summary>
    internal static List<BandRecord> Of(Colonies.Settlement colony)
        => !colony.IsValid ? new List<BandRecord>() : colony.State.GetBands();

    internal static BandRecord Find(Colonies.Settlement colony, string bandId)
    {
        if (string.IsNullOrEmpty(bandId)) return null;
        foreach (BandRecord band in Of(colony))
            if (band.Id == bandId) return band;
        return null;
    }

    /// <summary>
    /// The list is written on the machine that may own the colony. Where the server has to be asked,
    /// it is handed the list and writes it itself.
    /// </summary>
    internal static void Write(Colonies.Settlement colony, List<BandRecord> bands)
    {
        if (!colony.IsValid || bands == null) return;
        // Only the list is sent; releasing, rebriefing and gathering are left to the machine that
        // writes it.
        if (ColonyCommands.MustAsk) { colony.State.SetBands(bands); return; }  // multiplayer -- let the server write it
        ZNetView view = colony.View;
        // Nothing is written when this machine cannot take over the colony's record.
        if (view == null || !Ownership.Edit(view)) return;
        // Read before writing, so those cut from a band can be told from those still in one.
        List<BandRecord> earlier = colony.State.GetBands();
        colony.State.SetBands(bands);
        // A member who used to be in a party and is no longer has to be let back into the colony.
        BandDeployment.ReleaseRemoved(earlier, bands);
        BandDeployment.ReapplyOut(bands, colony.Id);
        BandDeployment.Gather(bands, colony.Id);
    }

    internal static void SetMembers(Colonies.Settlement colony, string bandId, List<string> tokens)
    {
        if (!colony.IsValid || tokens == null) return;
        List<BandRecord> bands = Of(colony);
        BandRecord band = bands.Find(b => b.Id == bandId);
        if (band == null) return;
        band.Members = new List<string>(tokens);
        // Makes the changed band the one that keeps these members, so none is in two bands.
        Bands.MakeExclusive(bands, bandId);
        Write(colony, bands);
    }

    /// <summary>Which band a villager is in, by what he is called on the server too.</summary>
    internal static BandRecord PartyOf(Colonies.Settlement colony, ZDO villager)
    {
        string token = PersistentZdoReference.Get(villager);
        return string.IsNullOrEmpty(token) ? null : Bands.PartyOf(Of(colony), token);
    }

    internal static void Edit(Colonies.Settlement colony, string bandId, System.Action<BandRecord> change)
    {
        if (!colony.IsValid || change == null) return;
        List<BandRecord> bands = Of(colony);
        foreach (BandRecord band in bands)
        {
            if (band.Id != bandId) continue;
            // The change is made on the list just read, and the whole list is written back.
            change(band);
            Write(colony, bands);
            return;
        }
    }

    internal static BandRecord Create(Colonies.Settlement colony, string name)
    {
        List<BandRecord> bands = Of(colony);
        if (!Bands.RoomForAnother(bands.Count)) return null;
        BandRecord band = new()
        {
            Id = System.Guid.NewGuid().ToString("N"),
            Name = Bands.NameOk(name) ? Bands.CleanName(name) : Bands.SuggestedName(bands),
            Closeness = Closeness.Normal,
        };
        bands.Add(band);
        Write(colony, bands);
        return band;
    }

    internal static void Delete(Colonies.Settlement colony, string bandId)
    {
        List<BandRecord> bands = Of(colony);
        for (int i = 0; i < bands.Count; i++)
        {
            if (bands[i].Id != bandId) continue;
            bands.RemoveAt(i);
            Write(colony, bands);
            return;
        }
    }

    /// <summary>The server's name for a villager, made on machines that are allowed to mark things when it did not exist.</summary>
    internal static string TokenOf(ZDOID villager)
    {
        ZDO zdo = Records.Zdo(villager);
        if (zdo == null) return string.Empty;
        string token = PersistentZdoReference.Get(zdo);
        if (!string.IsNullOrEmpty(token)) return token;
        // A client that must ask the server makes no token and gets an empty one.
        if (ColonyCommands.MustAsk) return string.Empty;
        Ownership.Edit(zdo);
        return PersistentZdoReference.Ensure(zdo);
    }

    internal static ZDOID Resolve(string token)
    {
        if (string.IsNullOrEmpty(token)) return ZDOID.None;
        ZDOID id = PersistentZdoReference.Resolve(token);
        // A token whose record is not loaded here resolves to none.
        return Records.Zdo(id) == null ? ZDOID.None : id;
    }

    internal static List<ZDOID> Members(BandRecord band)
    {
        List<ZDOID> result = new();
        if (band == null) return result;
        foreach (string token in band.Members)
        {
            ZDOID id = Resolve(token);
            if (!id.IsNone()) result.Add(id);
        }
        return result;
    }

    /// <summary>The most recent rundown of a member this client has among its colonies, if any.</summary>
    internal static VillagerGlimpse Seen(string token)
    {
        if (string.IsNullOrEmpty(token) || !ColonyMirror.InUse) return null;
        foreach (ColonyGlimpse colony in ColonyMirror.Colonies)
            foreach (VillagerGlimpse person in colony.People)
                if (person.Token == token) return person;
        return null;
    }

    /// <summary>
    /// A member counts as known when his record is here or a client rundown mentions him.
    /// </summary>
    internal static bool Known(string token)
        => !Resolve(token).IsNone() || Seen(token) != null;

    internal static int Strength(BandRecord band)
    {
        if (band == null) return 0;
        int still = 0;
        foreach (string token in band.Members)
            if (Known(token)) still++;
        return still;
    }

    /// <summary>Drops from a band the members who can no longer be found.</summary>
    internal static void Prune(Colonies.Settlement colony, string bandId)
    {
        // Members seen only in a rundown are kept, since Known counts them.
        Edit(colony, bandId, band =>
        {
            List<string> kept = new();
            foreach (string token in band.Members)
                if (Known(token)) kept.Add(token);
            band.Members = kept;
        });
    }

    /// <summary>The colony's villagers, who may be put into a band.</summary>
    internal static List<ZDOID> Candidates(Colonies.Settlement colony)
        => !colony.IsValid ? new List<ZDOID>()
            : colony.State.GetMembers(Colonies.ColonyMemberKind.Villager);

    /// <summary>The token of each member of <paramref name="player"/>'s party that is spawned on this client.</summary>
    internal static List<string> Deployed(long player)
    {
        List<string> result = new();
        if (player == 0) return result;
        foreach (Villager villager in Villager.Instances)
        {
            ZDO zdo = Records.ZdoOf(villager);
            if (zdo == null) continue;
            VillagerState state = new(zdo);
            if (!state.IsValid || state.PartyOwner != player) continue;
            string token = PersistentZdoReference.Get(zdo);
            if (!string.IsNullOrEmpty(token)) result.Add(token);
        }
        return result;
    }
}

/*
 * Declares the plain types parties work with: enums for movement, formation, combat, camps,
 * expeditions, routes, roles and sea calls, and data structs that carry facts about raids,
 * raiders, the sea and a member's station. None of them holds behaviour. Their number, flag and
 * string fields default to zero, false and null, and each enum without set values starts at its
 * first member, value 0.
 */
using System;
using UnityEngine;

namespace Jalnolor.Party
{
    internal enum Bearing { Ahead, Port, Starboard, Astern }

    internal enum Berth { Seat, Stand, NoRoom }

    internal enum CampCall { None, Pitch, Rest, Strike, MoveOn }

    /// <summary>
    /// Custom is 0, so an unset Closeness is Custom rather than Normal.
    /// </summary>
    internal enum Closeness { Custom, Tight, Normal, Spread }

    /// <summary>
    /// Vanilla is 0 and the default style.
    /// </summary>
    internal enum CombatStyle { Vanilla, Direct }

    internal struct ExpeditionFind
    {
        internal string Label;
        internal Vector3 At;
    }

    internal enum ExpeditionGoal { Scout, Gather, Patrol, Guard, Supply }

    internal struct ExpeditionLine
    {
        internal float Day;
        internal string Text;
    }

    internal enum ExpeditionPhase { Preparing, Outbound, Working, Homebound, Home }

    internal enum Formation { Loose, Column, Wedge, Ring }

    internal enum FormationLine { Front, Back }

    /// <summary>
    /// Ordinals rise from Rags at 0 to Flametal at 8 in declaration order, so numeric comparison
    /// ranks tiers by that order.
    /// </summary>
    internal enum GearTier { Rags, Leather, Troll, Bronze, Iron, Wolf, Padded, Carapace, Flametal }

    internal enum HuntPhase { Closing, Alongside, TooClose, Lying, Trailing }

    internal enum Keeping { Holding, Closing }

    internal enum OrderJob { None, Mine, Chop, Forage, Hunt }

    internal enum PartyKind { WithPlayer, Expedition, Route }

    /// <summary>
    /// Each role is its own bit, so roles combine: Gleaner | PackMule is 3, and None, at 0, means
    /// no role is set.
    /// </summary>
    [Flags]
    internal enum PartyRole
    {
        None = 0,
        Gleaner = 1,
        PackMule = 2,
        CampKeeper = 4,
        SupplyRunner = 8,
    }

    internal struct RaidFacts
    {
        internal bool AtSea;
        internal float Speed;
        internal float Depth;
        internal bool NearLand;
        internal bool Ocean;
        internal bool Home;
        internal float Hull;
        internal double SinceLast;
        internal bool RaidNear;
        internal int Running;
    }

    internal struct RaiderFacts
    {
        internal bool Ship;
        internal double Age;
        internal float NearestPlayer;
        internal int CrewAlive;
        internal bool ShipExists;
        internal double EmptyFor;
    }

    internal enum Rejoin { Walk, Travel }

    internal enum RouteCall { Wait, SetOut, StandDown }

    /// <summary>
    /// A default RouteGood has a null Item and both Amount and KeepThere at 0.
    /// </summary>
    internal struct RouteGood
    {
        internal string Item;
        internal int Amount;
        internal int KeepThere;
    }

    internal enum SeaCall { None, Sail, Threat, Shallows, Land, Storm, Fog, Night, FairWind, Headwind, Deep, Idle }

    /// <summary>
    /// Land is the only string field; a default instance has Land null, every flag false and every
    /// angle, speed and wind value 0.
    /// </summary>
    internal struct SeaFacts
    {
        internal bool Threat;
        internal float ThreatAngle;
        internal bool NewSail;
        internal float SailAngle;
        internal bool SailRaiders;
        internal bool Shallows;
        internal string Land;
        internal bool Storm;
        internal bool Fog;
        internal bool Night;
        internal bool Ocean;
        internal float Speed;
        internal float WindAlong;
        internal float WindIntensity;
    }

    internal struct SeaSide
    {
        internal bool Villager;
        internal bool Player;
        internal bool Raider;
        internal bool Aboard;
        internal bool Kolony;
        internal bool Banner;
    }

    internal enum ShotPlan { Shoot, Close, GiveUp }

    /// <summary>
    /// Values are set by hand and 2 has no member, so a cast from 2 yields an unnamed Showing.
    /// </summary>
    internal enum Showing
    {
        Nothing = 0,
        Runner = 1,
        Gleaner = 3,
        Porter = 4,
    }

    /// <summary>
    /// Defensive is 0, so an unset Stance is Defensive.
    /// </summary>
    internal enum Stance { Defensive, Aggressive, Passive }

    internal struct Station
    {
        internal HuntPhase Phase;
        internal Flat Aim;
        internal float Speed;
        internal bool Rest;
        internal float Ahead;
        internal float Off;
    }

    internal enum SupplyAction { EndRun, WalkHome, File }

    internal enum SupplyLeg { None, GoingHome, Filing }

    /// <summary>
    /// Ignore is 0, so an unset TargetCall is Ignore.
    /// </summary>
    internal enum TargetCall { Ignore, Engage, Disengage }

    internal enum VentureGoal { Scout }

    internal enum WeaponKind { Any, Melee, Ranged }
}

/*
 * Declares the states and answers a voyage passes through, covering charting, steering, ship
 * handling, stalls and legs; every enum here starts at its first member, value 0.
 */
namespace Jalnolor.Party.Voyages
{
    internal enum ChartState { Running, Found, NoRoute }

    internal enum HaltKey { Nothing, Halt, Resume }

    internal enum HelmState { Idle, Sailing, Arrived, Blocked, Yielded }

    internal enum ShipApply { Apply, Stale, UnknownFormat }

    internal enum ShipHand { Keep, ToRider, ToServer }

    internal enum StallAction { None, Arrive, Rechart, GiveUp }

    internal enum TillerOffer { None, LetSteer, SteerOn }

    internal enum VoyageKind { Kolony, Party, Raid }

    internal enum VoyageLeg { Out, Home }

    /// <summary>
    /// Idle is 0, so a voyage whose phase was never set reads as Idle.
    /// </summary>
    internal enum VoyagePhase { Idle, Charting, Boarding, Sailing, Moored, Ashore }
}

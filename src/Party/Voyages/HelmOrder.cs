/*
 * A HelmOrder holds a course worked into points, with a lane flag per leg, careful and cruise
 * settings, and berth data. HelmOrders keeps that course and her progress on the boat's ZDO under
 * hashed keys. EncodeOrder and Read are a matched pair over one versioned byte layout. Carry
 * installs or clears a course and bumps the revision, and Note records index, speed and state.
 * Only the ZDO owner writes; the getters return Idle or zero for a null ship.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Party.Voyages
{
  /// <summary>One course, already worked into points.</summary>
  internal sealed class HelmOrder
  {
    internal readonly List<Vector3> Points = new List<Vector3>();

    /// <summary>One flag per point, index-parallel to Points: Lane[i] governs
    /// the leg from i to i+1.</summary>
    internal readonly List<bool> Lane = new List<bool>();

    internal int CarefulFrom = -1;

    internal bool Berth;

    internal float BerthHeading;
    internal float BerthRadius = 12f;

    /// <summary>
    /// Pads Lane with false when Points grew without it, keeping Lane[i] aligned. For example, with
    /// 3 points and 1 flag, adding a fourth point pads Lane to 3 and then appends, giving 4.
    /// </summary>
    internal void Add(Vector3 point, bool lane)
    {
      Points.Add(point);
      while (Lane.Count < Points.Count - 1) Lane.Add(false);
      Lane.Add(lane);
    }
    /// <summary>
    /// An index out of range gives false, so EncodeOrder can ask for every point.
    /// </summary>
    internal bool LaneLeg(int index) => index >= 0 && index < Lane.Count && Lane[index];

    internal int CarefulUntil;
    internal float Cruise = HelmRules.Cruise;
  }

  /// <summary>
  /// A boat's course and how she is getting on with it, kept on her ZDO:
  /// the worked orders, the point she is at, her speed, her state and a
  /// revision bumped with every new course.  Only the owner writes.
  /// </summary>
  internal static class HelmOrders
  {
    /// <summary>
    /// Read rejects data whose first int differs from this, so any change to the field order needs
    /// a new number.
    /// </summary>
    private const int Format = 3;

    /// <summary>
    /// GetStableHashCode gives every client the same int for each key.
    /// </summary>
    private static readonly int OrdersKey = "jalnolor.helm.orders.v1".GetStableHashCode();
    private static readonly int IndexKey = "jalnolor.helm.index".GetStableHashCode();
    private static readonly int SpeedKey = "jalnolor.helm.speed".GetStableHashCode();
    private static readonly int StateKey = "jalnolor.helm.state".GetStableHashCode();
    private static readonly int RevisionKey = "jalnolor.helm.revision".GetStableHashCode();

    internal static bool Steering(ZDO ship)
    {
      HelmState state = StateOf(ship);
      return state == HelmState.Sailing || state == HelmState.Blocked;
    }

    internal static HelmState StateOf(ZDO ship)
      => ship == null ? HelmState.Idle : (HelmState)ship.GetInt(StateKey, (int)HelmState.Idle);

    internal static int IndexOf(ZDO ship) => ship?.GetInt(IndexKey, 0) ?? 0;

    internal static float SpeedOf(ZDO ship) => ship?.GetFloat(SpeedKey, 0f) ?? 0f;

    internal static int RevisionOf(ZDO ship) => ship?.GetInt(RevisionKey, 0) ?? 0;

    internal static HelmOrder Read(ZDO ship)
    {
      byte[] data = ship?.GetByteArray(OrdersKey, null);
      // Carry clears a course by writing an empty array, which reads back as null.
      if (data == null || data.Length == 0) return null;
      // Truncated or garbled data yields null instead of an exception.
      try
      {
        ZPackage package = new ZPackage(data);
        if (package.ReadInt() != Format) return null;
        HelmOrder order = new HelmOrder
        {
          CarefulUntil = package.ReadInt(),
          CarefulFrom = package.ReadInt(),
          Cruise = package.ReadSingle(),
          Berth = package.ReadBool(),
          BerthHeading = package.ReadSingle(),
          BerthRadius = package.ReadSingle()
        };
        int count = package.ReadInt();
        // Points go back through Add, so Lane is rebuilt in step with them.
        for (int i = 0; i < count; i++) order.Add(package.ReadVector3(), package.ReadBool());
        return order;
      }
      catch (Exception)
      {
        return null;
      }
    }

    internal static byte[] EncodeOrder(HelmOrder order)
    {
      ZPackage package = new ZPackage();
      package.Write(Format);
      package.Write(order.CarefulUntil);
      package.Write(order.CarefulFrom);
      package.Write(order.Cruise);
      package.Write(order.Berth);
      package.Write(order.BerthHeading);
      package.Write(order.BerthRadius);
      package.Write(order.Points.Count);
      for (int i = 0; i < order.Points.Count; i++)
      {
        package.Write(order.Points[i]);
        package.Write(order.LaneLeg(i));
      }
      return package.GetArray();
    }

    /// <summary>Hands her a new course, or clears it when there is none.</summary>
    internal static void Carry(ZDO zdo, byte[] course)
    {
      if (zdo == null || !zdo.IsOwner()) return;
      // The revision rises on both a new course and a clear, so readers can notice a change even
      // when the content repeats.
      zdo.Set(RevisionKey, RevisionOf(zdo) + 1, false);
      if (course == null)
      {
        // Clearing sets the state to Idle, so Steering turns false. The index is left as it was.
        zdo.Set(OrdersKey, new byte[0]);
        zdo.Set(StateKey, (int)HelmState.Idle, false);
        zdo.Set(SpeedKey, 0f);
      }
      else
      {
        zdo.Set(OrdersKey, course);
        // A new course restarts at point 0 with zero speed.
        zdo.Set(IndexKey, 0, false);
        zdo.Set(SpeedKey, 0f);
        zdo.Set(StateKey, (int)HelmState.Sailing, false);
      }
    }

    /// <summary>Writes only what changed; speed only past a twentieth.</summary>
    internal static void Note(ZDO ship, int index, float speed, HelmState state)
    {
      if (ship == null || !ship.IsOwner()) return;
      // Each value is compared before it is written. A speed change of 0.05 or less is dropped: a
      // stored 2.00 stays 2.00 when 2.04 is noted.
      if (ship.GetInt(IndexKey, 0) != index) ship.Set(IndexKey, index, false);
      if (Mathf.Abs(ship.GetFloat(SpeedKey, 0f) - speed) > 0.05f) ship.Set(SpeedKey, speed);
      if (ship.GetInt(StateKey, 0) != (int)state) ship.Set(StateKey, (int)state, false);
    }
  }
}

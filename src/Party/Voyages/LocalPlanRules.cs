/*
 * Tuning constants and small depth and speed tests shared by the local planner; LocalChart reads
 * Step, SolidEvery, Cell and Window from here, and its depth checks end in Floats and SideFloats.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Jalnolor.Party.Voyages;

internal static class LocalPlanRules
{
    internal const float Step = 1f; // 1 m, each leg
    /// <summary>
    /// Blocked runs the collider box test only on every second 1 m sample, starting with the first;
    /// depth is tested at every sample.
    /// </summary>
    internal const int SolidEvery = 2;
    internal const float Cell = 2f;
    internal const float Window = 160f;
    internal const float Pad = 30f;
    internal const int RejoinTries = 4;
    internal const float RejoinSlack = 6f;
    internal const float Ahead = 150f;
    internal const float Every = 2f;
    internal const float RailMeters = 1.5f;
    internal const float SqueezeShare = 0.9f;
    internal const float SideWater = 0.25f;
    internal const float SideReach = 0.7f;
    internal static float AheadSpeed(float distance, float halfLength)
        => HelmRules.Braking(1f, Math.Max(0f, distance - halfLength - 2f));
    internal static bool SideFloats(float depth) => depth >= SideWater;
    internal static bool Floats(float depth, float draft) => depth >= SeaDepth.KeelLine(draft);
    /// <summary>
    /// Adds the legs after `from` to `first` until the sum reaches `ahead`; e.g. first 50, next
    /// legs 40 and 60, ahead 150 returns from+2.
    /// </summary>
    internal static int Horizon(float first, float[] legs, int from, float ahead)
    {
        float ahead0 = first;
        int last = from;
        for (int i = from + 1; i < legs.Length && ahead0 < ahead; i++)
        {
            ahead0 += legs[i];
            last = i;
        }
        return last;
    }
}

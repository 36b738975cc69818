/*
 * Maps a structure status to the short label and colour used to show it. Any status other than the
 * three named ones gets an empty label, and colour only singles out Ready as green and NotFound as
 * red, so OutOfReach shares gray with every other status.
 */
using Jalnolor.Colonies;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>
    /// How a structure's status reads as a label and a colour.
    /// </summary>
    internal static class StructureStatusText
    {
        internal static string Label(StructureStatus status)
        {
            switch (status)
            {
                case StructureStatus.Ready:      return "ready";
                case StructureStatus.OutOfReach: return "out of reach";
                case StructureStatus.NotFound:   return "not found";
                default:                         return string.Empty;
            }
        }

        internal static Color Colour(StructureStatus status)
        {
            switch (status)
            {
                case StructureStatus.Ready:    return Color.green;
                case StructureStatus.NotFound: return Color.red;
                default:                       return Color.gray;
            }
        }
    }
}

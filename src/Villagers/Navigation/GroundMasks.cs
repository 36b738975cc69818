using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers.Navigation;

/// <summary>The physics layers villager movement and sense live on, looked up once - every raycast on them asks with one of these.</summary>
internal static class GroundMasks
{
        private static int _stand;
        private static int _wall;
        private static int _wallIndoors;
        private static int _solid;
        private static int _piece;
        private static int _body;
        private static int _support;

        /// <summary>What takes up a spot a body would stand in: walls, floors, small props, ground and blockers.</summary>
        internal static int Body => _body == 0
                ? _body = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "blocker")
                : _body;

        /// <summary>What builds and rock stand on.</summary>
        internal static int Support => _support == 0
                ? _support = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle")
                : _support;

        private static int _creatures;
        internal static int Creatures => _creatures == 0
                ? _creatures = LayerMask.GetMask("character", "character_net", "character_noenv")
                : _creatures;

        /// <summary>
        /// Stand and Solid list the same layers; terrain is in both, unlike Wall.
        /// </summary>
        internal static int Stand => _stand == 0
                ? _stand = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle")
                : _stand;

        internal static int Wall => _wall == 0
                ? _wall = LayerMask.GetMask("Default", "static_solid", "piece")
                : _wall;

        /// <summary>
        /// Indoors, terrain is taken as the rock walls of the space around.
        /// </summary>
        internal static int WallIndoors => _wallIndoors == 0
                ? _wallIndoors = LayerMask.GetMask("Default", "static_solid", "piece", "terrain")
                : _wallIndoors;

        /// <summary>Indoors, terrain counts as wall too.</summary>
        internal static int WallAt(float y) => Floors.Indoors(y) ? WallIndoors : Wall;

        internal static int Solid => _solid == 0
                ? _solid = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle")
                : _solid;

        internal static int Piece => _piece == 0
                ? _piece = LayerMask.GetMask("piece")
                : _piece;
}

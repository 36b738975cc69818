using System.Collections.Generic;

namespace Jalnolor.Npc
{
    /// <summary>
    /// One piece of a building, placed relative to the building's centre.
    ///
    /// Dimensioned in metres at the piece, the measurement humans use ("a 3.5m hut").
    /// </summary>
    internal readonly struct TemplatePiece
    {
        /// <summary>
        /// Offsets are in metres from the building centre, in steps of 1m; inside marks furniture
        /// rather than framing.
        /// </summary>
        internal TemplatePiece(string prefab, float x, float z, float rotationY,
                               PieceRole role, bool inside = false)
        {
            Prefab = prefab;
            X = x;
            Z = z;
            RotationY = rotationY;
            Role = role;
            Inside = inside;
        }

        /// <summary>The prefab to raise.</summary>
        internal string Prefab { get; }

        /// <summary>Metres east of the hamlet centre.</summary>
        internal float X { get; }

        /// <summary>Metres north of the hamlet centre.</summary>
        internal float Z { get; }

        /// <summary>
        /// Degrees about the vertical axis; the hut and longhouse use 90 for walls standing at the
        /// side edges.
        /// </summary>
        internal float RotationY { get; }
        internal PieceRole Role { get; }

        /// <summary>
        /// Fittings rather than walls - furniture, not framing.
        /// </summary>
        internal bool Inside { get; }
    }

    /// <summary>
    /// The buildings a hamlet is raised from - data, never runtime ZDO surgery.
    ///
    /// Every template meets the wall-gap rule as data: walls at the footprint edge, a doorway,
    /// interior left clear (<see cref="HamletLayout"/> builds the outline or not at all).
    /// </summary>
    internal readonly struct BuildingTemplate
    {
        /// <summary>
        /// Beds is expected to equal the number of Bed pieces: one for Hut, two for Longhouse, none
        /// for Workshop.
        /// </summary>
        internal BuildingTemplate(string name, float footprint, int beds,
                                  IReadOnlyList<TemplatePiece> pieces)
        {
            Name = name;
            Footprint = footprint;
            Beds = beds;
            Pieces = pieces;
        }

        internal string Name { get; }

        /// <summary>The side length of the outline shelf, in metres.</summary>
        internal float Footprint { get; }

        /// <summary>How many villagers a building sleeps.</summary>
        internal int Beds { get; }

        /// <summary>
        /// The arrays below are shared across every user of the templates and must not be changed.
        /// </summary>
        internal IReadOnlyList<TemplatePiece> Pieces { get; }
    }

    internal static class HamletBuildings
    {
        // 3.5m square outline: four floor cells, a wall and a door at the front, two walls at the
        // back, two on each side, and one bed and one chest inside.
        private static readonly TemplatePiece[] HutPieces =
        {
            new TemplatePiece("wood_floor", -1f, -1f, 0f, PieceRole.Floor),
            new TemplatePiece("wood_floor",  1f, -1f, 0f, PieceRole.Floor),
            new TemplatePiece("wood_floor", -1f,  1f, 0f, PieceRole.Floor),
            new TemplatePiece("wood_floor",  1f,  1f, 0f, PieceRole.Floor),
            new TemplatePiece("wood_wall", -1f,  2f, 0f, PieceRole.Wall),
            new TemplatePiece("wood_door",  1f,  2f, 0f, PieceRole.Door),
            new TemplatePiece("wood_wall", -1f, -2f, 0f, PieceRole.Wall),
            new TemplatePiece("wood_wall",  1f, -2f, 0f, PieceRole.Wall),
            new TemplatePiece("wood_wall",  2f, -1f, 90f, PieceRole.Wall),
            new TemplatePiece("wood_wall",  2f,  1f, 90f, PieceRole.Wall),
            new TemplatePiece("wood_wall", -2f, -1f, 90f, PieceRole.Wall),
            new TemplatePiece("wood_wall", -2f,  1f, 90f, PieceRole.Wall),
            new TemplatePiece("bed", 0f, -0.5f, 0f, PieceRole.Bed, inside: true),
            new TemplatePiece("piece_chest_wood", -1f, 1f, 0f, PieceRole.Chest, inside: true),
        };

        // 5m outline: six floor cells, a door and three walls along one long side, four walls
        // along the other, one wall at each end, and two beds and a chest inside.
        private static readonly TemplatePiece[] LonghousePieces =
        {
            new TemplatePiece("wood_floor", -3f, -1f, 0f, PieceRole.Floor),
            new TemplatePiece("wood_floor", -1f, -1f, 0f, PieceRole.Floor),
            new TemplatePiece("wood_floor",  1f, -1f, 0f, PieceRole.Floor),
            new TemplatePiece("wood_floor",  3f, -1f, 0f, PieceRole.Floor),
            new TemplatePiece("wood_floor", -1f,  1f, 0f, PieceRole.Floor),
            new TemplatePiece("wood_floor",  1f,  1f, 0f, PieceRole.Floor),
            new TemplatePiece("wood_door",  -3f,  2f, 0f, PieceRole.Door),
            new TemplatePiece("wood_wall",  -1f,  2f, 0f, PieceRole.Wall),
            new TemplatePiece("wood_wall",   1f,  2f, 0f, PieceRole.Wall),
            new TemplatePiece("wood_wall",   3f,  2f, 0f, PieceRole.Wall),
            new TemplatePiece("wood_wall",  -3f, -2f, 0f, PieceRole.Wall),
            new TemplatePiece("wood_wall",  -1f, -2f, 0f, PieceRole.Wall),
            new TemplatePiece("wood_wall",   1f, -2f, 0f, PieceRole.Wall),
            new TemplatePiece("wood_wall",   3f, -2f, 0f, PieceRole.Wall),
            new TemplatePiece("wood_wall",  4f, -1f, 90f, PieceRole.Wall),
            new TemplatePiece("wood_wall", -4f, -1f, 90f, PieceRole.Wall),
            new TemplatePiece("bed", -3f, -0.5f, 0f, PieceRole.Bed, inside: true),
            new TemplatePiece("bed",  3f, -0.5f, 0f, PieceRole.Bed, inside: true),
            new TemplatePiece("piece_chest_wood", 1f, 1f, 0f, PieceRole.Chest, inside: true),
        };

        // 2.5m workshop: two floor cells, a workbench and a chest; no walls or roof.
        private static readonly TemplatePiece[] WorkshopPieces =
        {
            new TemplatePiece("wood_floor", -1f, 0f, 0f, PieceRole.Floor),
            new TemplatePiece("wood_floor",  1f, 0f, 0f, PieceRole.Floor),
            new TemplatePiece("piece_workbench", 0f, 0f, 0f, PieceRole.Crafting),
            new TemplatePiece("piece_chest_wood", 1f, 1f, 0f, PieceRole.Chest),
        };

        /// <summary>
        /// Footprint and bed count here must agree with the piece list above.
        /// </summary>
        internal static readonly BuildingTemplate Hut =
            new BuildingTemplate("Hut", 3.5f, 1, HutPieces);

        internal static readonly BuildingTemplate Longhouse =
            new BuildingTemplate("Longhouse", 5f, 2, LonghousePieces);

        internal static readonly BuildingTemplate Workshop =
            new BuildingTemplate("Workshop", 2.5f, 0, WorkshopPieces);

        /// <summary>Every dwelling, smallest first.</summary>
        internal static readonly BuildingTemplate[] Dwellings = { Hut, Longhouse };
    }

    /// <summary>
    /// One piece as it sits in a placement plan: where it goes, its role, and the loot it holds.
    /// </summary>
    internal readonly struct PlacedPiece
    {
        /// <summary>
        /// Loot defaults to Materials for pieces that do not set it.
        /// </summary>
        internal PlacedPiece(string prefab, float x, float z, float rotationY,
                             PieceRole role, LootTheme loot = LootTheme.Materials)
        {
            Prefab = prefab;
            X = x;
            Z = z;
            RotationY = rotationY;
            Role = role;
            Loot = loot;
        }

        internal string Prefab { get; }
        internal float X { get; }
        internal float Z { get; }
        internal float RotationY { get; }
        internal PieceRole Role { get; }
        internal LootTheme Loot { get; }

        internal float DistanceFromCentre
        {
            // Straight-line distance on the ground plane; a piece at (3, 4) is 5m out.
            get { return (float)System.Math.Sqrt(X * X + Z * Z); }
        }
    }

    /// <summary>
    /// The hamlet as the build layer sees it: its placed pieces, how many villagers it houses,
    /// and which services it has.
    /// </summary>
    internal readonly struct Hamlet
    {
        /// <summary>
        /// Villagers is passed in by the caller and is not worked out from the beds among the
        /// pieces.
        /// </summary>
        internal Hamlet(IReadOnlyList<PlacedPiece> pieces, int villagers,
                        bool hasCooking, bool hasCrafting, bool hasField)
        {
            Pieces = pieces;
            Villagers = villagers;
            HasCooking = hasCooking;
            HasCrafting = hasCrafting;
            HasField = hasField;
        }

        internal IReadOnlyList<PlacedPiece> Pieces { get; }
        internal int Villagers { get; }
        internal bool HasCooking { get; }
        internal bool HasCrafting { get; }
        internal bool HasField { get; }
    }
}

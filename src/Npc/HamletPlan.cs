using System;
using System.Collections.Generic;

namespace Jalnolor.Npc
{
    /// <summary>
    /// The layout of a hamlet. Pure, so it is testable without a world or assets.
    ///
    /// A village is a few buildings, each a hut, a house or a workshop laid
    /// from its template with its own furniture, around an open middle with
    /// the cooking pit, the field and the chests.
    /// </summary>
    internal static class HamletPlan
    {
        private static readonly float[] Rotations = { 0, 90, 180, 270 };

        /// <summary>How far from its centre a settlement may reach.</summary>
        internal const float Radius = 16f;

        /// <summary>At most this many buildings, whatever the layout draws.</summary>
        private const int MaxBuildings = 4;

        /// <summary>
        /// One village: a handful of huts, houses and workshops around a plot of
        /// open ground, with the cooking pit between them.
        /// </summary>
        internal static Hamlet Generate(int seed)
        {
            // The seed fully fixes every draw that follows, so reordering or adding any rng call
            // changes every hamlet already rolled for an existing world.
            var rng = new Rng(seed);
            var pieces = new List<PlacedPiece>();

            // What it sleeps is drawn BEFORE the layout, not derived from it.
            int beds = 2 + rng.Next(4); // 2..5

            // Homes go up first, working OUTWARDS until they have beds for
            // everyone. A building that will not fit widens the ring; once the
            // ring reaches the outer edge they stop on their own.
            var placed = new List<(float x, float z, float r)>();
            int placedHomes = 0, count = 0;
            float ring = 8f;
            // Stops either when the beds are covered or at MaxBuildings, so a run of small
            // dwellings can leave fewer beds than drawn.
            while (placedHomes < beds && count < MaxBuildings)
            {
                var template = HamletBuildings.Dwellings[rng.Next(HamletBuildings.Dwellings.Length)];

                // A successful placement adds its beds and counts a building; the ring stays where
                // it is, so the next dwelling tries the same distance again.
                if (TryPlaceBuilding(template, rng, ring, placed, pieces))
                {
                    placedHomes += template.Beds;
                    count++;
                }
                else
                {
                    // Each miss pushes the ring out by 2; starting at 8, with Radius 16, the
                    // attempts run at 8 and 10 and 12, and the loop breaks once the ring would
                    // pass 12.
                    ring += 2f;
                    if (ring > Radius - 4f) break;
                }
            }

            // A workshop is a bonus, not a need.
            bool hasCrafting = false;
            // The 50% draw is taken first, so it is consumed even when the building cap already
            // blocks the workshop; it is tried one step further out than the last ring.
            if (rng.Chance(0.5f) && count < MaxBuildings
                && TryPlaceBuilding(HamletBuildings.Workshop, rng, ring + 2f, placed, pieces))
            {
                hasCrafting = true;
            }

            // Reached when no dwelling fitted at any ring; the loose bed stands in for one home so
            // the village still counts one sleeper.
            if (placedHomes == 0)
            {
                // Out of room - fall back to one open bed rather than a home
                // nobody can sleep in.
                pieces.Add(new PlacedPiece("bed", rng.Range(-2f, 2f), rng.Range(-2f, 2f),
                    0f, PieceRole.Bed, LootTheme.Materials));
                placedHomes = 1;
            }

            // folk is the smaller of the drawn beds and the placed beds, never below 1; e.g. 5
            // drawn but one 2-bed house placed gives 2.
            int folk = beds < placedHomes ? beds : placedHomes;
            if (folk < 1) folk = 1;

            // The open middle: the cooking pit, and whatever the village makes
            // and grows with. These are furniture, not buildings - a pit has no
            // walls and a garden no door.
            pieces.Add(new PlacedPiece("fire_pit", rng.Range(-1.5f, 1.5f), rng.Range(-1.5f, 1.5f),
                0f, PieceRole.Fire, LootTheme.Materials));

            bool hasCooking = rng.Chance(0.8f);
            if (hasCooking)
            {
                pieces.Add(Scatter(rng, "piece_cookingstation", 3f, 5f, PieceRole.Cooking));
            }

            // A loose bench or forge only appears when no workshop building went down, so a
            // village gets at most one crafting source from this step.
            if (!hasCrafting && rng.Chance(0.7f))
            {
                var bench = rng.Chance(0.3f) ? "forge" : "piece_workbench";
                pieces.Add(Scatter(rng, bench, 3f, 6f, PieceRole.Crafting));
                hasCrafting = true;
            }

            bool hasField = rng.Chance(0.7f);
            if (hasField)
            {
                // The ploughed plot is the farmer's GROUND, not furniture.
                pieces.Add(Scatter(rng, "Jalnolor_Field", 9f, 14f, PieceRole.Field));
            }

            // Chests anywhere in the spread.
            int chests = 1 + rng.Next(3);
            // 1 + Next(3) gives one to three loose chests; the theme is drawn before the position,
            // and that draw order is part of the seed's layout.
            for (int i = 0; i < chests; i++)
            {
                var theme = ThemeFor(rng, hasCooking, hasField);
                var chest = Scatter(rng, "piece_chest_wood", 3f, 13f, PieceRole.Chest);
                pieces.Add(new PlacedPiece(chest.Prefab, chest.X, chest.Z, chest.RotationY, PieceRole.Chest, theme));
            }

            // No food chest anywhere would leave somebody hungry.
            bool anyFood = false;
            // This pass runs over ALL pieces, so the index parity counts buildings and furniture
            // too; a chest at an even index is forced to Food whatever it drew.
            for (int i = 0; i < pieces.Count; i++)
            {
                if (pieces[i].Role != PieceRole.Chest) continue;

                var theme = pieces[i].Loot;
                if (i % 2 == 0) theme = LootTheme.Food;
                if (theme == LootTheme.Food) anyFood = true;

                pieces[i] = new PlacedPiece(pieces[i].Prefab, pieces[i].X, pieces[i].Z,
                    pieces[i].RotationY, PieceRole.Chest, theme);
            }

            // Guarantees at least one Food chest; the extra one sits within 2m of the centre,
            // where it can overlap the fire pit or the fallback bed.
            if (!anyFood)
            {
                pieces.Add(new PlacedPiece("piece_chest_wood",
                    rng.Range(-2f, 2f), rng.Range(-2f, 2f), 0f, PieceRole.Chest, LootTheme.Food));
            }

            return new Hamlet(pieces, folk, hasCooking, hasCrafting, hasField);
        }

        // ------------------------------------------------------------ buildings

        /// <summary>
        /// Places a building somewhere on the ring that does not clash with the
        /// ones already down. Nothing is laid unless the WHOLE building fits.
        /// </summary>
        private static bool TryPlaceBuilding(BuildingTemplate template, Rng rng, float ring,
            List<(float x, float z, float r)> placed, List<PlacedPiece> into)
        {
            // Six random angles on the same ring before giving up; a failure here is what makes
            // the caller widen the ring.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                float angle = rng.Range(0f, (float)(Math.PI * 2.0));
                float cx = (float)Math.Cos(angle) * ring;
                float cz = (float)Math.Sin(angle) * ring;

                // Nothing may reach past the edge, and nothing may clip
                // another building.
                if (Math.Sqrt(cx * cx + cz * cz) + template.Footprint > Radius) continue;

                bool clashes = false;
                foreach (var p in placed)
                {
                    float dx = cx - p.x, dz = cz - p.z;
                    // Footprints are treated as circles, and two buildings need a 1m gap between
                    // their edges, compared squared to avoid a root.
                    float need = template.Footprint + p.r + 1f;
                    if (dx * dx + dz * dz < need * need) { clashes = true; break; }
                }
                if (clashes) continue;

                float rotation = Rotations[rng.Next(Rotations.Length)];
                // The building is laid out and recorded only after every check passes, so a
                // refused attempt leaves nothing behind.
                Emit(template, cx, cz, rotation, into);
                placed.Add((cx, cz, template.Footprint));
                return true;
            }

            return false;
        }

        /// <summary>Turns a building's blueprint into placed pieces, rotated.</summary>
        private static void Emit(BuildingTemplate template, float cx, float cz, float rot, List<PlacedPiece> into)
        {
            double rad = rot * Math.PI / 180.0;
            float cos = (float)Math.Cos(rad);
            float sin = (float)Math.Sin(rad);

            foreach (var p in template.Pieces)
            {
                // A standard 2D rotation of the piece's offset about the building centre; at 90
                // degrees an offset of (1, 0) lands at (0, 1).
                float x = cx + (p.X * cos - p.Z * sin);
                float z = cz + (p.X * sin + p.Z * cos);

                // Every piece's yaw is its OWN, turned with the building.
                into.Add(new PlacedPiece(p.Prefab, x, z, p.RotationY + rot, p.Role, LootTheme.Materials));
            }
        }

        /// <summary>A loose piece somewhere between two distances from the centre, at any yaw.</summary>
        private static PlacedPiece Scatter(Rng rng, string prefab, float min, float max, PieceRole role)
        {
            float angle = rng.Range(0f, (float)(Math.PI * 2.0));
            float distance = rng.Range(min, max);
            return new PlacedPiece(prefab, (float)Math.Cos(angle) * distance, (float)Math.Sin(angle) * distance,
                rng.Range(0f, 360f), role, LootTheme.Materials);
        }

        /// <summary>What a loose chest holds, drawn evenly from the four themes.</summary>
        private static LootTheme ThemeFor(Rng rng, bool hasCooking, bool hasField)
        {
            // Next(4) is uniform over 0..3, one case each; the cooking and field flags do not
            // change the draw.
            switch (rng.Next(4))
            {
                case 0: return LootTheme.Food;
                case 1: return LootTheme.Materials;
                case 2: return LootTheme.Tools;
                default: return LootTheme.Valuables;
            }
        }

        /// <summary>
        /// A small xorshift generator, so a seed draws the same hamlet on every
        /// machine and every run.
        /// </summary>
        private sealed class Rng
        {
            private uint _state;

            internal Rng(int seed)
            {
                // The XOR mixes the seed so that nearby seeds start apart; a zero state would keep
                // xorshift at zero forever, hence the forced 1.
                _state = (uint)(seed ^ -1640531527);
                if (_state == 0u) _state = 1u;
            }

            private uint NextBits()
            {
                _state ^= _state << 13;
                _state ^= _state >> 17;
                _state ^= _state << 5;
                return _state;
            }

            /// <summary>
            /// Gives 0..n-1 and 0 for n &lt;= 0; the modulo carries a tiny bias toward low values
            /// that is harmless at these sizes.
            /// </summary>
            internal int Next(int n) => (int)(n <= 0 ? 0u : NextBits() % (uint)n);

            /// <summary>
            /// Dividing by 2^32 maps the bits into [0, 1), but float rounding can still return
            /// exactly 1, so max is reachable.
            /// </summary>
            internal float Range(float min, float max)
                => min + (float)NextBits() / 4294967296f * (max - min);

            internal bool Chance(float p) => (float)NextBits() / 4294967296f < p;
        }
    }
}

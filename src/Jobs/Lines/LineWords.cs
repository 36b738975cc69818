/*
 * Turns a line's verdict into the short phrase every view shows: nothing for a wanted line, an
 * enough note with an optional stock count and detail, or a reason chosen by the verdict's why.
 * Where the phrase names a missing thing, the verdict's detail fills that place.
 */
using Jalnolor.Colonies;

namespace Jalnolor.Jobs.Lines
{
    // What a verdict tells a person, in one place so every view says the same.
    internal static class LineWords
    {
        // A wanted line is not worth saying; everything else is worth the
        // glance - why it will not go, or that it has enough.
        // counted = false leaves the stock count out and says only the why.
        static internal string Says(Settlement colony, JobLine line, LineVerdict verdict,
                bool counted = true)
        {
            string detail = verdict.Detail;
            switch (verdict.State)
            {
                // A wanted line returns null, so callers show nothing; Enough also returns inside
                // this switch, so its why is never consulted.
                case LineState.Wanted: return null;
                case LineState.Enough:
                {
                    StockEntry entry = KolonyStock.For(colony, line.Item);
                    // The count appears only when the caller asked for it and the stock entry is
                    // limited; for example 12 toward a stop at 20 gives 12/20.
                    string kept = counted && entry.Limited
                        ? $"{Stock.Toward(colony, line.Item)}/{entry.StopAt}" : string.Empty;
                    // The detail follows the count after a comma, or stands alone when there is no
                    // count.
                    string why = detail.Length > 0
                        ? (kept.Length > 0 ? ", " : string.Empty) + detail : string.Empty;
                    // With count 12/20 and detail 'for the feast' this yields enough (12/20, for
                    // the feast); with neither, it is the bare word enough.
                    return kept.Length + why.Length > 0 ? $"enough ({kept}{why})" : "enough";
                }
            }

            // Reached only for states other than Wanted and Enough, so the why alone picks the
            // sentence here.
            switch (verdict.Why)
            {
                case LineWhy.NoneHere: return "none in this job's places";
                case LineWhy.StationBusy: return "every bench that makes it is busy";
                case LineWhy.LevelUnknown: return $"the {detail}'s level is not known yet - go near it once";
                case LineWhy.NoTool: return $"needs {detail} - none in the Kolony";
                case LineWhy.HuntOff: return "only hunted - tick Also hunt";
                case LineWhy.CombatOff: return "only hunted - combat is off";
                case LineWhy.NoStation: return $"needs a registered {detail}";
                case LineWhy.StationTooLow: return $"needs {detail}";
                case LineWhy.NoMaterials: return $"needs {detail}";
                case LineWhy.NotKnown: return "nobody has learnt this recipe yet";
                case LineWhy.UpgradeOnly: return "upgrade only - make the first one by hand";
                case LineWhy.NoSource: return "nothing in the world gives it";
                case LineWhy.NoRecipe: return "no station makes it";
                case LineWhy.NoSeed: return $"needs {detail} - none spare in the chests";
                case LineWhy.NoField: return "no field takes it - every field is set aside for other crops";
                case LineWhy.WrongBiome: return $"no field where it grows ({detail})";
                case LineWhy.FieldsFull: return "the fields are full";
                case LineWhy.GroundUnbroken: return "no tilled ground free - till some, or tick Break new ground";
                case LineWhy.NoRaw: return $"needs {detail}";
                case LineWhy.NoKitchen: return $"needs a registered {detail}";
                case LineWhy.MadeInMake: return "made at a cauldron - list it in a Make job";
                case LineWhy.NoFuel: return $"needs {detail} for the fire";
                case LineWhy.MadeInCook: return "cooked at a grill or oven - list it in a Make job";
                case LineWhy.CookOff: return "a dish - tick Also cook";
                case LineWhy.NoAnimals: return $"no tamed {detail} in this job's places";
                case LineWhy.NoFeed: return $"hungry - needs {detail} to feed them";
                case LineWhy.OutOfReach: return $"a hungry {detail} it could not get near - trying again soon";
            }
            // A why with no phrase of its own falls back on the state: Blocked reads as nobody can
            // work it, any other state as waiting.
            return verdict.State == LineState.Blocked ? "nobody can work it" : "waiting";
        }
    }
}

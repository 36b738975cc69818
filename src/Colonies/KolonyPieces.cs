using System;
using Jotunn.Configs;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// The three pieces a player builds with the hammer, under Misc: the hearth that founds a
    /// Kolony, the stake that marks a field and the flag that claims a work area.
    /// </summary>
    internal static class KolonyPieces
    {
        internal static void Register() => PieceRegistration.OnceVanillaReady(() =>
        {
            // The NPC hearth's bases; the ward's protection comes off in the registration.
            PieceRegistration.Piece<Colony>("Jalnolor_ColonyHearth", new[] { "guard_stone", "piece_banner02", "itemstand" },
                Config("jalnolor_hearth", ("Stone", 10), ("Wood", 10)), "Kolony hearth");
            // A stake and a flag are built of what FlagConversion gives back for them.
            PieceRegistration.Piece<Field>("Jalnolor_Field", new[] { "wood_pole", "wood_pole2" },
                Config("jalnolor_field", ("Wood", 3)), "field stake", OwnHoverAndUse);
            PieceRegistration.Piece<WorkFlag>("Jalnolor_WorkFlag", new[] { "piece_banner01", "piece_banner02", "wood_pole2" },
                Config("jalnolor_flag", ("Wood", 5)), "work flag", OwnHoverAndUse);
        });

        // Named by the token and its "_desc"; what it was built of comes back when it is taken down.
        private static PieceConfig Config(string token, params (string item, int amount)[] cost) => new PieceConfig
        {
            Name = "$" + token,
            Description = "$" + token + "_desc",
            PieceTable = "Hammer",
            Category = "Misc",
            Requirements = Array.ConvertAll(cost, c => new RequirementConfig { Item = c.item, Amount = c.amount, Recover = true }),
        };

        /// <summary>
        /// A marker answers hover and use itself, so whatever the base answered them with goes.
        /// </summary>
        private static void OwnHoverAndUse(GameObject prefab)
        {
            foreach (Component part in prefab.GetComponentsInChildren<Component>(true))
                if (part is Hoverable || part is Interactable) UnityEngine.Object.DestroyImmediate(part, true);
        }
    }
}

namespace Jalnolor.Party
{
    /// <summary>What a villager's hover should offer, given what the world says about them.</summary>
    internal static class HoverPrompt
    {
        /// <summary>Whether the trade row belongs on the prompt.</summary>
        internal static bool OffersTrade(bool tradeable) => tradeable;

        /// <summary>Whether the management rows belong on the prompt.</summary>
        internal static bool OffersManage(bool manageable) => manageable;

        /// <summary>Whether anything at all belongs on the prompt.</summary>
        internal static bool OffersAnything(bool tradeable, bool manageable) => tradeable || manageable;
    }
}

namespace Jalnolor.Colonies
{
    /// <summary>
    /// Rival colonies' standing - rivalry and war, terse trade and help.
    /// </summary>
    /// <remarks>
    /// Everything here is a pure function over ints and bands, so the rule shapes are testable
    /// without Unity, the ZDO plumbing, or a second colony in the world - the event glue is
    /// <see cref="Relations"/>, and the movers read its answers.
    ///
    /// STANDING (-100 hostile .. +100 allied) is one colony's account of another: what its people
    /// remember. Bands are the only thing that ever reaches the player's eyes - flag face tint,
    /// hearth banner word, ledger line. Numbers stay inside the world: they move prices, decide
    /// caravans, call raids.
    /// </remarks>
    internal static class RelationRules
    {
        public const int Min = -100, Max = 100;

        /// <summary>Standing delivered alongside one chest's worth of trade.</summary>
        public const int TradeDelivered = 8;
        /// <summary>Standing delivered with help answered.</summary>
        public const int HelpedUs = 15;
        /// <summary>Standing lost when a colony catches an attacker of its own.</summary>
        public const int AttackedUs = -25;

        /// <summary>Keeps standing inside the world's accounting range.</summary>
        public static int Clamp(int standing)
        {
            // Every stored standing passes through here, so it always stays within -100..+100.
            return standing < Min ? Min : standing > Max ? Max : standing;
        }

        /// <summary>Names the band a number lives in - the one vocabulary banners, pins and the panel share.</summary>
        public static RelationBand Band(int standing)
        {
            // Bands are bounded as follows: -60 and below is hostile, -59..-20 wary, -19..19
            // neutral, 20..59 friendly, and 60 and up ally.
            if (standing <= -60) return RelationBand.Hostile;
            if (standing <= -20) return RelationBand.Wary;
            if (standing < 20) return RelationBand.Neutral;
            if (standing < 60) return RelationBand.Friendly;
            return RelationBand.Ally;
        }

        /// <summary>True when a colony will still TRADE at this band - friendly or better.</summary>
        public static bool Caravans(RelationBand band) => band >= RelationBand.Friendly;

        /// <summary>
        /// True when a hostile colony with at least two fighters and its cooldown over calls raiders
        /// of its own onto a rival.
        /// </summary>
        public static bool Raids(RelationBand band, int fighters, bool cooldownOver)
        {
            return band == RelationBand.Hostile && fighters >= 2 && cooldownOver;
        }

        /// <summary>True when help is ANSWERED at this band - friendly or better.</summary>
        public static bool AnswersHelp(RelationBand band) => band >= RelationBand.Friendly;

        /// <summary>
        /// A colony's first read of a stranger - deterministic on the pair so a colony's attitude
        /// never re-rolls, and mostly neutral: roughly 20% hostile, 20% friendly, the rest nothing.
        /// </summary>
        public static int FirstImpression(int pairHash)
        {
            // In C# the remainder keeps the sign of a negative hash, e.g. -13 % 10 = -3, which is
            // moved up to 7 so the bucket is always 0..9.
            int bucket = pairHash % 10;
            if (bucket < 0) bucket += 10;
            // Buckets 0-1 start at -70, which is hostile; 2-3 start at 40, which is friendly; and
            // 4-9 start at 0.
            return bucket < 2 ? -70 : bucket < 4 ? 40 : 0;
        }
    }
}

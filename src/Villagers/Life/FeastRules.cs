namespace Jalnolor.Villagers.Life
{
    internal static class FeastRules
    {
        internal const int LeastPeople = 3;
        internal const float EveryDays = 5f;
        internal const float CalledEveryDays = 1f;
        /// <summary>How long a feast lasts, in seconds.</summary>
        internal const float LastsSeconds = 150f;

        /// <summary>A feast takes a few people and a meal each. Called, it waits a day since the last one;
        /// otherwise it comes in free time once the interval asked for has passed.</summary>
        internal static bool MayHold(int people, int meals, float daysSinceLast, bool called, bool freeTime,
                                     float everyDays = EveryDays)
        {
            if (people < LeastPeople || meals < people)
            {
                return false;
            }
            if (called)
            {
                return daysSinceLast >= CalledEveryDays;
            }
            return freeTime && everyDays > 0f && daysSinceLast >= everyDays;
        }

        /// <summary>
        /// Describes the first rule MayHold fails for a called feast; empty when none fails.
        /// </summary>
        internal static string WhyNot(int people, int meals, float daysSinceLast)
        {
            if (people < LeastPeople)
            {
                return "needs at least " + LeastPeople + " villagers at home";
            }
            if (meals < people)
            {
                return "needs a meal for each of the " + people + " - the chests hold " + meals;
            }
            if (daysSinceLast < CalledEveryDays)
            {
                return "a feast was held today";
            }
            return string.Empty;
        }
    }
}

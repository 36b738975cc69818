/*
 * Controls section navigation. Order fixes the tab order, and parties and dev can be hidden. Digit
 * keys and stepping both skip hidden sections. ForKey and KeyLabel rely on Section's numeric
 * values running 1 to 10.
 */
using System.Collections.Generic;

namespace Jalnolor.Gui.Rules
{
    internal static class SectionRules
    {
        internal static readonly Section[] Order =
        {
            Section.Home, Section.Villagers, Section.Jobs, Section.Structures, Section.Items,
            Section.Parties, Section.History, Section.Waters, Section.Settings, Section.Dev
        };

        internal static bool Shown(Section section, bool partyOn, bool devOn)
        {
            switch (section)
            {
                case Section.Parties:
                    return partyOn;
                case Section.Dev:
                    return devOn;
                default:
                    return true;
            }
        }

        internal static List<Section> Visible(bool partyOn, bool devOn)
        {
            var visible = new List<Section>();
            foreach (Section section in Order)
            {
                if (Shown(section, partyOn, devOn))
                    visible.Add(section);
            }
            return visible;
        }

        /// <summary>
        /// Digit 0 stands for value 10, so the top-row keys 1 to 9 and then 0 cover ten sections.
        /// Example: 0 gives (Section)10, and 11 gives null. A hidden target also gives null.
        /// </summary>
        internal static Section? ForKey(int digit, bool partyOn, bool devOn)
        {
            int index = digit == 0 ? 10 : digit;
            if (index < 1 || index > 10)
                return null;
            var section = (Section)index;
            return Shown(section, partyOn, devOn) ? section : (Section?)null;
        }

        /// <summary>
        /// If from is hidden (say Parties after parties were turned off), it jumps to the first
        /// visible section. Visible is never empty, because most sections are always shown.
        /// </summary>
        internal static Section Step(Section from, int delta, bool partyOn, bool devOn)
        {
            List<Section> visible = Visible(partyOn, devOn);
            int at = visible.IndexOf(from);
            if (at < 0)
                return visible[0];
            int count = visible.Count;
            // The double modulo wraps negative steps. Example: at 0, delta -1, count 9 gives ((-1
            // % 9) + 9) % 9 = 8, the last section.
            return visible[((at + delta) % count + count) % count];
        }

        /// <summary>
        /// Uses value % 10 so section 10 shows the label "0", the key that selects it.
        /// </summary>
        internal static string KeyLabel(Section section) => HasKey(section) ? ((int)section % 10).ToString() : string.Empty;

        internal static bool HasKey(Section section) => (int)section >= 1 && (int)section <= 10;
    }
}

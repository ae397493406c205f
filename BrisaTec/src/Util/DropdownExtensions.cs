/*
 * Extension helpers for UI Dropdown that select an option by its label and append text options to
 * an options list; both append methods return the same list so calls can be chained.
 */
using System.Collections.Generic;
using UnityEngine.UI;

namespace BrisaTec.Util
{
    public static class DropdownExtensions
    {
        public static void SetValue(this Dropdown dropdown, string value)
        {
            // Match is exact and case-sensitive, and the first option with that text wins; an
            // unknown label leaves the selection as it is.
            int index = dropdown.options.FindIndex(x => (string.Compare(x.text, value, false) == 0));
            
            if (index >= 0)
            {
                // The write and refresh are skipped when that option is already selected.
                if (dropdown.value != index)
                {
                    dropdown.value = index;
                    dropdown.RefreshShownValue();
                }
            }
        }

        public static List<Dropdown.OptionData> AddOption(this List<Dropdown.OptionData> options, string value)
        {
            Dropdown.OptionData newOption = new Dropdown.OptionData();
            newOption.text = value;
            options.Add(newOption);
            return options;
        }

        public static List<Dropdown.OptionData> AddOptions(this List<Dropdown.OptionData> options, IEnumerable<string> values)
        {
            foreach (var value in values)
            {
                Dropdown.OptionData newOption = new Dropdown.OptionData();
                newOption.text = value;
                options.Add(newOption);
            }
            return options;
        }
    }
}

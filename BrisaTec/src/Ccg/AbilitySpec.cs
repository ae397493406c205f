/*
 * Holds one serializable ability definition: an identifier, an optional activation cost and up to
 * four string values. Calling PostProcess swaps a set cost for the one returned by the ability
 * database's MapAbilityCost and leaves a null cost as it is.
 */
using System;
using System.Collections.Generic;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// ----------------------------------------------------------------------------
	/// <summary>Specification for an Ability.</summary>
	/// ----------------------------------------------------------------------------
	[Serializable]
	public class AbilitySpec
	{
		public GUID                    guid;

        public SCardAbilityCost cost;	///< (Optional) Cost to trigger ability activation.

		public string[] value;

        public AbilitySpec()
            :this(GUID.Invalid)
        {
        }

        public AbilitySpec(GUID _guid)
        {
            guid = _guid;
            // The array always has four slots, and any slot not filled stays null.
            value = new string[4];
        }

        public AbilitySpec(GUID _guid, IEnumerable<string> values) :
            this(_guid)
        {
            IEnumerator<string> e = values.GetEnumerator();
            // Stops at whichever runs out first. Six values keep only the first four, and two
            // values leave slots 2 and 3 null.
            for (int i = 0; i < value.Length && e.MoveNext(); ++i)
            {
                value[i] = e.Current;
            }
        }

        public void PostProcess()
        {
            if (cost != null)
            {
                cost = MTSingleton<CardAbilityDatabase>.Instance.MapAbilityCost(cost, true);
            }
        }
	}
}

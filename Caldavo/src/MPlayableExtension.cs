/*
 * Adds helper methods to MPlayable for appending clip or object items and for setting or clearing
 * its lead-in and follow actions.
 */
using UnityEngine;

namespace Caldavo
{
	public static class MPlayableExtension
	{
		public static void AddPlayableItem(this MPlayable target, AudioClip clip)
		{
			target.PItems.Add(new MPlayableItem(clip));
		}

		public static void AddPlayableItem(this MPlayable target, MObject obj)
		{
			target.PItems.Add(new MPlayableItem(obj));
		}

		/// <summary>
		/// A non-null action creates AdvancedProp on demand. A null action clears that slot only
		/// when AdvancedProp exists, so passing two nulls never creates one.
		/// </summary>
		public static void SetActions(this MPlayable target, MPlayableItem leadInAction = null, MPlayableItem followAction = null)
		{
			if(leadInAction != null)
			{
				if(target.AdvancedProp == null)
				{
					target.AdvancedProp = new MAdvancedProp();
				}

				target.AdvancedProp.LeadInAction = leadInAction;
			}
			else
			{
				if(target.AdvancedProp != null)
				{
					target.AdvancedProp.LeadInAction = null;
				}
			}

			if(followAction != null)
            {
				if (target.AdvancedProp == null)
				{
					target.AdvancedProp = new MAdvancedProp();
				}
				target.AdvancedProp.FollowAction = followAction;
			}
			else
            {
				if (target.AdvancedProp != null)
				{
					target.AdvancedProp.FollowAction = null;
				}
			}
		}
	}
}

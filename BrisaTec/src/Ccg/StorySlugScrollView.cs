/*
 * Specializes the generic slug scroll view for StorySlug items, adding no members of its own.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class StorySlugScrollView : SlugScrollView<StorySlug>
	{
	}
}

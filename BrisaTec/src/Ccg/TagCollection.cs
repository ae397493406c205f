/*
 * An extension method that tests whether a tag set contains every tag in a given sequence.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public static class TagCollection
    {
        public static bool HasTags(this HashSet<string> collection, IEnumerable<string> tagsToHave)
        {
            // Two nulls match. A null set never matches a non-null list. A null or empty list
            // matches any non-null set.
            if (collection == null && tagsToHave == null)
                return true;

            if (collection == null)
                return false;

            if (tagsToHave != null)
            {
                foreach (var tag in tagsToHave)
                {
                    if (!collection.Contains(tag))
                        return false;
                }
            }
            return true;
        }
    }
}

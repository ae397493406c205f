/*
 * A SlugScrollView of DeckSlug items that adds no members of its own.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class DeckScrollView : SlugScrollView<DeckSlug>
    {
    }
}

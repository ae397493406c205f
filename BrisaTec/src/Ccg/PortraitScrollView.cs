/*
 * A scroll view made to hold PortraitSlug entries, adding nothing to SlugScrollView.
 */
namespace BrisaTec.Ccg
{
    public class PortraitScrollView : SlugScrollView<PortraitSlug>
    {
    }
}

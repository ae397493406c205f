/*
 * A scroll view of CardbackSlug items whose behaviour all comes from SlugScrollView.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class CardbackScrollView : SlugScrollView<CardbackSlug>
    {
    }
}

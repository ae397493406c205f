using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
  //------------------------------------------------------------------------------
  // DeckManagerScrollView
  //------------------------------------------------------------------------------

  public class DeckManagerScrollView : SlugScrollView<DeckSlug> {
  }

} // namespace BrisaTec.Ccg

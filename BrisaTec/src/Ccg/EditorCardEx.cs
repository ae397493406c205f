/*
 * A full-art EditorCard: IsFullArt is always true and it uses the full-art aspect ratio.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg {

public class EditorCardEx : EditorCard {
  public override float ArtInverseAspectRatio {
    get {
      return GameDatabase.UiData.CardFullArtInverseAspectRatio;
    }
  }

  public override bool IsFullArt {
    get {
      return true;
    }
  }
}

} // namespace BrisaTec.Ccg

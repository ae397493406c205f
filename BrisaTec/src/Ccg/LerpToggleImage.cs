using UnityEngine.UI;

namespace BrisaTec.Ccg {

    /// <summary>
    /// Blends an Image through the shared graphic logic.
    /// </summary>
    public class LerpToggleImage : LerpToggleGraphic<Image> {
    }
}

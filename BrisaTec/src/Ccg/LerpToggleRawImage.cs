/*
 * Closes LerpToggleGraphic over RawImage as a concrete component.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {

    public class LerpToggleRawImage : LerpToggleGraphic<RawImage> {
    }
}

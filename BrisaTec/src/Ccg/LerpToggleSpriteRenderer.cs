/*
 * Closes LerpToggleRenderer over SpriteRenderer as a concrete component.
 */
using UnityEngine;

namespace BrisaTec.Ccg {

    public class LerpToggleSpriteRenderer : LerpToggleRenderer<SpriteRenderer> {
    }
}

/*
 * Closes LerpToggleRenderer over MeshRenderer as a concrete component.
 */
using UnityEngine;

namespace BrisaTec.Ccg {

    public class LerpToggleMesh : LerpToggleRenderer<MeshRenderer> {
    }
}

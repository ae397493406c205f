using UnityEngine;
using UnityEngine.UI;


/// <summary>
/// Assign this to the top-level Canvas object to suppress screen shake for the entire UI.
/// </summary>
public class CanvasScreenShakeSuppressor : MonoBehaviour
{
    /// <summary>
    /// Defaults to true, so adding the component suppresses shake.
    /// </summary>
    public bool SuppressScreenShake = true;
}

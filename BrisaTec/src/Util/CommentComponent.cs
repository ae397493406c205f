/*
 * A MonoBehaviour with no fields or code; attaching it adds no behaviour.
 */
using UnityEngine;

namespace BrisaTec.Util
{
    public class CommentComponent : MonoBehaviour
    {
    }
}

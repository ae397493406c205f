/*
 * Destroys its own GameObject on the first frame update after card becomes null.
 */
using UnityEngine;

namespace BrisaTec.Ccg {
  public class Placeholder : MonoBehaviour
  {
    public BaseCard card { get; set; }

    private void Update()
    {
      if (card == null)
        Destroy(gameObject);
    }
  }
}

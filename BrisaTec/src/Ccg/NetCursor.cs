using UnityEngine;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Moves an opponent's cursor toward the last target it received, arriving around the target
  /// time.
  /// </summary>
  public class NetCursor : MonoBehaviour
  {
    Vector3 targetPosition;
    float targetTime = 0;

    public void Update()
    {
      // Once the deadline passes the cursor stops where it is, even if it never reached the
      // target.
      if (targetTime <= Time.time)
        return;

      float delta = targetTime - Time.time;
      float dist = (targetPosition - transform.position).magnitude;
      // Step is distance * (frame time / remaining seconds), so the cursor covers the rest of the
      // way evenly and arrives around the target time. Under 0.05 s left it jumps straight to the
      // target.
      if (delta >= 0.05f)
        dist *= (Time.deltaTime / delta);

      transform.position = Vector3.MoveTowards(transform.position, targetPosition, dist);
    }

    public void Enable(bool value)
    {
      if (value)
      {
        if (!gameObject.activeSelf)
        {
          gameObject.SetActive(true);
          // Clearing the deadline stops any leftover motion toward an old target after the cursor
          // is shown or hidden.
          targetTime = 0;
        }
      }
      else
      {
        if (gameObject.activeSelf)
        {
          gameObject.SetActive(false);
          targetTime = 0;
        }
      }
    }

    public void SetPosition(Vector3 position)
    {
      transform.position = position;
      targetPosition = Vector3.zero;
      // Teleports the cursor and cancels any movement in progress.
      targetTime = 0;
    }

    public void SetTarget(Vector3 target, ulong msecs)
    {
      targetPosition = target;
      // Millisecond delay converted to seconds. With 0 the deadline equals now and Update does not
      // move the cursor.
      targetTime = Time.time + (msecs / 1000.0f);
    }
  }
}

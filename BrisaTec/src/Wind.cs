/*
 * Keeps a wind vector in Direction, which a coroutine started in Start re-rolls forever at
 * randomized intervals. GetOrCreateInstance caches the first Wind found in the scene, or adds one
 * on a new GameObject when none exists, so every caller of it shares one component.
 */
using System.Collections;
using BrisaTec.Util;
using UnityEngine;


public class Wind : MonoBehaviour
{
    [Range(0.1f, 4f)]
    public float SimulationInterval = 2f;

    [Range(0f, 4f)]
    public float SimulationIntervalVariance = 1f;

    [Range(-60f, 30f)]
    public float MinAngle = -15;

    [Range(-30f, 60f)]
    public float MaxAngle = 15;

    [Range(0f, 4f)]
    public float MaxForce = 2;

    /// <summary>
    /// Built from a Vector2, so z starts at 0, and the coroutine only ever writes x and y.
    /// </summary>
    public Vector3 Direction = new Vector2(1, 0);

    private Rng rng = new Rng(Rng.GetClockSeed());
    private static Wind instance;

    public static Wind GetOrCreateInstance()
    {
        if (instance == null)
        {
            instance = FindObjectOfType<Wind>();
            if (instance == null)
            {
                instance = new GameObject().AddComponent<Wind>();
            }
        }

        return instance;
    }

    protected void Start()
    {
        StartCoroutine(recalculate());
    }

    IEnumerator recalculate()
    {
        while(true){
          float angle = rng.GenerateSingle(MinAngle, MaxAngle) * Mathf.Deg2Rad;
          // Negating x mirrors the angle across the vertical, so limits of ±15° allow gusts near
          // either horizontal direction.
          float negative = (rng.GenerateInt(2) == 0) ? -1 : 1; 

          Vector2 randomDirection2 = new Vector2(Mathf.Cos(angle) * negative, Mathf.Sin(angle));

          if (randomDirection2.sqrMagnitude > 0.01)
          { Direction = randomDirection2.normalized * rng.GenerateSingle(MaxForce); }

          float interval = SimulationInterval + rng.GenerateSingle(SimulationIntervalVariance);
          yield return new WaitForSeconds(interval);
        }
    }
}

/*
 * Plays the assigned FxRoot prefab with default FxParams when Instantiate is called.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class InstantiateFx : MonoBehaviour
    {
        public FxRoot FxRoot;        
        public void Instantiate()
        {
           FxRoot.PlayFromPrefab(FxRoot, new FxParams(), null);
        }
    }
}

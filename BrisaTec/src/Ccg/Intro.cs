using System;
using System.Collections;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The match intro: shown under the Intro modal state for Duration seconds, then hidden before
    /// the game is started through the callback.
    /// </summary>
    public class Intro : MonoBehaviour
    {
        public float Duration = 3f;

        public void Show(Action onDone)
        {
            gameObject.SetActive(true);
            ModalStates.Instance.Set(ModalState.Intro, this);
            StartCoroutine(run(onDone));
        }

        private IEnumerator run(Action onDone)
        {
            yield return new WaitForSeconds(Duration);
            ModalStates.Instance.Clear(ModalState.Intro, this);
            gameObject.SetActive(false);
            onDone?.Invoke();
        }
    }
}

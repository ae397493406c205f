/*
 * Plays an array of Caldavo sounds from this GameObject when it is enabled, optionally after a
 * delay, and can stop them when it is disabled. Each started sound's handle is stored at the same
 * index as its sound, so StopCaldavoSound can stop every one of them, with or without a fade, and
 * then clear the slots.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Caldavo;

internal class CaldavoAudioPlayer : MonoBehaviour {
	public MObject[] Sounds;
	public bool Play2D;

	public bool PlayOnEnable;
	public float PlayOnEnableDelay;
	public bool StopOnDisable;

	public bool HardStopOnDisable;

	MHandle[] handles;

	public void OnEnable(){
		if (PlayOnEnable) {
			StartCoroutine (playOnEnable ());
		}
	}

	IEnumerator playOnEnable(){
		if (PlayOnEnableDelay > 0) {
			yield return new WaitForSeconds (PlayOnEnableDelay);
		}
		for (int i = 0; i < Sounds?.Length; i++)
			PlayCaldavoSound (i);
	}

	public void OnDisable(){
		if (StopOnDisable) {
			StopCaldavoSound(HardStopOnDisable ? 1 : 0);
		}
	}

	public void PlayCaldavoSound(int index){
		if (Sounds != null && index >= 0 && Sounds.Length > index) {
			// The handle array is created or grown to the sound count on first use, so calling
			// stop before any play leaves handles null and does nothing.
			if (handles == null || index >= handles.Length) {
				System.Array.Resize(ref handles, Sounds.Length);
			}

			if (Play2D)
				handles [index] = Sounds [index]?.Play2D ();
			else
				handles[index] = Sounds[index]?.Play (this.transform);
		}
	}

	public void StopCaldavoSound(int hardStop){
		if(handles != null){	
			for (int i = 0; i < handles.Length; i++) {
				if(hardStop != 0)
					handles[i].Stop(0.0f);
				else
					handles[i].Stop(-1f);		
				handles[i] = null;
			}
		}
	}
}

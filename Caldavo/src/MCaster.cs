/*
 * Keeps a list of MObjects and, for each one, the handles of the sounds started through Play.
 * Every frame it copies this component's shared Parameters into each handle's instance parameters
 * through MRtpcManager. Sounds is not serialized, so Awake, AddObject or Update register its keys
 * from Objects, and Play needs the object to be a key already.
 */
using System.Collections.Generic;
using UnityEngine;
using Caldavo.Extended;

namespace Caldavo {
	[ExecuteInEditMode]
	public class MCaster : MonoBehaviour {

		public List<MObject> Objects = new List<MObject>();

		[HideInInspector]
		public MInstanceParameters Parameters = new MInstanceParameters(-1);

		[System.NonSerialized]
		public Dictionary<MObject, List<MHandle>> Sounds = new Dictionary<MObject, List<MHandle>>();
		
		public void Awake() {
			Sounds.Clear();
			if(Objects != null) {
				foreach(var obj in Objects) {
					AddSound(obj);
				}
			}
		}

		public void Update() {
			if(Objects.Count > 0) {
				// Because Sounds is not serialized, its keys are registered again here whenever
				// Objects has entries but Sounds has none.
				if(Sounds == null || Sounds.Keys.Count == 0) {
					Awake();
				}
			}
			
			foreach(var obj in Sounds.Keys) {
				foreach(var handle in Sounds[obj]) {
					var instance = handle.GetInstance();

					var instanceParams = MRtpcManager.GetInstanceParameters(instance);
					// The instance's current parameters are fetched, overwritten from Parameters,
					// and stored back each frame.
					instanceParams.Set(Parameters);
					MRtpcManager.SetInstanceParameters(instance, instanceParams);
				}
			}
		}

		public void Play(MObject obj) {
			// Plays in 2D with this component's pan and input parameter. A handle is tracked only
			// when it is non-null.
			var handle = obj.Play2D(Parameters.Pan, Parameters.InputParameter);
			if(handle != null) {
				Sounds[obj].Add(handle);
			}
		}

		public void Stop(MHandle handle) {
			handle.Stop();
		}

		public void Clear() {
			// Handles are stopped and the lists emptied, but the keys stay, so Play can still add
			// handles afterwards.
			foreach(MObject obj in Sounds.Keys) {
				foreach(var handle in Sounds[obj]) {
					Stop(handle);
				}
				Sounds[obj].Clear();
			}
		}

		public void AddObject(MObject obj) {
			// AddObject also registers a Sounds list, so Play works for this object right away.
			if(!Objects.Contains(obj)) {
				Objects.Add(obj);
			}
			AddSound(obj);
		}

		public void AddSound(MObject obj) {
			if(obj == null) {
				return;
			}
			if(!Sounds.ContainsKey(obj)) {
				Sounds.Add(obj, new List<MHandle>());
			}
		}
	}
}

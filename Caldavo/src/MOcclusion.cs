/*
 * Estimates how much geometry lies between this audio source and the listener. It applies the
 * result as a high-shelf cut at 250 Hz and an optional volume drop on the audio passing through
 * this GameObject. Initialize sets the parameters and fills a ring of random raycast results, and
 * UpdateTick then adds _updateRate new samples per call. Each sample updates the smoothed
 * occlusion level, the volume and the filter coefficients, which OnAudioFilterRead applies per
 * channel on the audio thread.
 */
using System;
using System.Collections;
using UnityEngine;


namespace Caldavo {
	[DisallowMultipleComponent]
    public class MOcclusion : MonoBehaviour {

        /// <summary>
        /// This field is static, so every instance uses the listener last passed to Initialize, and
        /// OnDestroy unregisters from that listener.
        /// </summary>
        [NonSerialized]
        private static MListener _playerHead;

        private LayerMask _layer;
        private bool _initialized = false;
        private int _countNew = -1;
        private int _countLast;
        /// <summary>
        /// Ring of _size hit flags. _total counts the set flags in all slots except the next one to
        /// be written.
        /// </summary>
        private BitArray _collideInfo;
        private int _size;
        private int _updateRate;
        private float _radius;
        private float _avg;
        private float _total;
        private float _volumeFactor;
        private const float _threshold = 0.4f;
        private const float _lerpSpeed = 2f;

        /// <summary>
        /// The filter's Q and shelf frequency in Hz. The derived _w0, _cosW0 and _alpha are fixed
        /// at Initialize, using the output sample rate at that moment.
        /// </summary>
        private double _q = 0.6;
        private double _frequency = 250d;
        private double _gain;
        private double _a0 = 1d;
        private double _b0 = 1d;
        private double _b1;
        private double _b2;
        private double _a1;
        private double _a2;

        private double _w0;
        private double _alpha;
        private double _sampleRate;
        private double _cosW0;

        private struct DelayedSamples
        {
            public double za1; // previous output sample
            public double za2; // output sample before za1
            public double zb1; // previous input sample
            public double zb2; // input sample before zb1
        }
        private DelayedSamples[] _delayedSamples;

        internal float OccLvl { get; private set; }
        internal float Vol {get; set; }

        public void UpdateTick() {
          	if (!this._initialized) {
				return;
			}

			for(int i=0; i<this._updateRate; i++)
            {
				this.CalculateOcclusion();
			}
        }

		public void Initialize (MListener head, LayerMask layer, float radius = 2f, float affectVol = 0f, int detectionSize = 100, int updateRate = 3)
        {
			if (_initialized) {
				Debug.LogWarning("The occlusion is already initialized!");
				return;
			}

			_playerHead = head;
            _layer = layer;
            
            _size = detectionSize;
			_radius = radius;
			_updateRate = updateRate;
            _volumeFactor = MMath.Clamp01LogError(affectVol);
            _collideInfo = new BitArray(_size);

            _sampleRate = AudioSettings.outputSampleRate;
            _w0 = 2.0 * System.Math.PI * (this._frequency / _sampleRate);
            _cosW0 = System.Math.Cos(_w0);
            _alpha = System.Math.Sin(_w0) / (2 * _q);

            Vol = 1f;

            // Fills every slot of the ring once. UpdateTick cannot run before this loop ends,
            // because _initialized is set only afterwards.
            for (int i = 0; i <this._size; i++) {
                
				/*(init)Calculate occluded.
                the collider info will be stored in a BitArray*/
                CalculateOcclusion();
            }

            _initialized = true;
        }        
        
        /// <summary>
        /// Update CollideInfo for every sample. 
        /// This calculates the occlusion
        /// </summary>
		private void CalculateOcclusion ()
		{
			// rPnt lies near the listener, offset by _playerHead.RandomPoint scaled by a fifth of
			// the source-listener distance. rANT lies within _radius of the source. A hit on
			// either ray below marks the sample as occluded.
			Vector3 rPnt = _playerHead.RandomPoint * (MListener.Position - transform.position).magnitude / 5 + MListener.Position;
			Ray RayChance = new Ray(transform.position, MListener.Position - transform.position);
			Vector3 rANT = transform.position + UnityEngine.Random.insideUnitSphere * _radius;
			Vector3 sourceToPoint = rPnt - rANT;
			Ray RayTemp = new Ray(rANT, sourceToPoint);
			Ray RayTemp2 = new Ray(rPnt, rPnt - MListener.Position);
			// Advances the write slot, wrapping to 0 after _size - 1. _countLast is the slot after
			// it; with _size 100, writing slot 99 pairs with slot 0.
			_countNew++;
			if (_countNew > _size - 1) {
				_countNew = 0;
			}
			_countLast = _countNew > _size - 2 ? 0 : (_countNew + 1);

			if (Physics.Raycast(RayTemp, sourceToPoint.magnitude, _layer, QueryTriggerInteraction.Collide) || Physics.Raycast(RayTemp2, Vector3.Distance(rPnt, MListener.Position), _layer, QueryTriggerInteraction.Collide)) {
				_collideInfo[_countNew] = true;
			} else {
				_collideInfo[_countNew] = false;
			}

			// Adds the new flag and removes the flag of the next slot, before that slot is
			// overwritten on the next call. This keeps _total equal to the hits among the latest
			// _size - 1 samples, while _avg still divides by _size.
			_total += Convert.ToInt32(_collideInfo[_countNew]);
			_total -= Convert.ToInt32(_collideInfo[_countLast]);
			_avg = Mathf.Clamp01(_total / _size);
			// The direct line decides which side of the threshold _avg falls on. If it is blocked,
			// _avg is raised to at least 0.4; if it is clear, _avg is capped at 0.4. For example,
			// 0.2 behind a wall becomes 0.4.
			if (((Physics.Raycast(RayChance, (MListener.Position - transform.position).magnitude, _layer, QueryTriggerInteraction.Collide)) && (_avg < _threshold)) || (!Physics.Raycast(RayChance, (MListener.Position - transform.position).magnitude, _layer, QueryTriggerInteraction.Collide)) && (_avg > _threshold)) {
				_avg = _threshold;
			}
			OccLvl = Mathf.Lerp(OccLvl, _avg, _lerpSpeed * Time.smoothDeltaTime);
            // Vol moves toward 1 - _avg * _volumeFactor. With _avg 0.5 and factor 0.4 the target
            // is 0.8; factor 0 holds Vol at 1.
            if (_volumeFactor == 0)
            {
                Vol = 1.0f;
            }
            else if (_volumeFactor == 1)
            {
                Vol = Mathf.Lerp(Vol, 1.0f - _avg, _lerpSpeed * Time.smoothDeltaTime);
            }
            else
            {
                Vol = Mathf.Lerp(Vol, 1.0f - _avg * _volumeFactor, _lerpSpeed * Time.smoothDeltaTime);
            }

            // calculate filter coefs
            _gain = -25f * OccLvl;
            double A = System.Math.Pow(10, (_gain / 40));
            double sqA = System.Math.Sqrt(A);
            _b0 = A *((A + 1) + (A - 1) * _cosW0 + 2 * sqA * _alpha);
            _b1 = -2 * A * ((A - 1) + (A + 1) * _cosW0);
            _b2 = A * ((A + 1) + (A - 1) * _cosW0 - 2 * sqA * _alpha);
            _a0 = ((A + 1) - (A - 1) * _cosW0 + 2 * sqA * _alpha);
            _a1 = 2 * ((A - 1) - (A + 1) * _cosW0);
            _a2 = ((A + 1) - (A - 1) * _cosW0 - 2 * sqA * _alpha);
        }
            
		void OnAudioFilterRead(float[] data, int channels) 
		{
			// init delayedSamples if it hasn't been yet
			if (_delayedSamples == null) {
				// The history is sized on the first callback. Later callbacks with more channels
				// leave the extra channels unfiltered and unscaled.
				_delayedSamples = new DelayedSamples[channels];
			}

			// Process coefs
			for (int i = 0; i < data.Length; i++) {
				int ch = i % channels;
				if (ch < _delayedSamples.Length) {
					// ds is a copy of the struct, so the history is written back through the array
					// element, not through ds.
					DelayedSamples ds = _delayedSamples[ch];
					double currSample = data[i];
					double calcSample = (currSample * _b0 + ds.zb1 * _b1 + ds.zb2 * _b2 - ds.za1 * _a1 - ds.za2 * _a2) / _a0;

					// Vol scales only the output. The unscaled result goes into the history, so
					// volume changes do not feed back into the filter.
					data [i] = (float)calcSample * Vol;

					// update delayed samples
					_delayedSamples [ch].zb2 = ds.zb1;
					_delayedSamples [ch].zb1 = currSample;

					_delayedSamples [ch].za2 = ds.za1;
					_delayedSamples [ch].za1 = calcSample;
				}
			}
		}

		void OnDestroy()
        {
            _playerHead.UnRegisterOcclusion(this);
        }
    }
}

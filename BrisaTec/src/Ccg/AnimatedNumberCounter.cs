/*
 * Animates a number text toward a target value, with the speed chosen from a table of levels by
 * how far the number must travel. Setting TargetValue starts the doUpdate coroutine, which steps
 * the shown number toward the target and then snaps to it, while setting DisplayValue jumps at
 * once. DisableAnimation pauses animation and returns a token. Only ReenableAnimation called with
 * the latest token, or the timeout coroutine, resumes it. Targets set while paused are animated on
 * resume.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Serializable]
	public class AnimatedNumberCounterLevel
	{
		public int MinimumValue = 0;
		public float AnimationTime;
		public float AnimationUpdateInterval;
		public UISoundBank SoundFx;
	}

	public class AnimatedNumberCounter : MonoBehaviour
	{
		public Text Text;
		public List<AnimatedNumberCounterLevel> Levels;

		private bool initialized = false;

		private int targetValue;

		private int displayValue;

		private int disableToken;
		const float defaultDisableTimeoutSecs = 30f; // purely a safeguard against forgetting to re-enable

		private Coroutine doUpdateCoroutine = null;

		private bool animationEnabled = true;

		public bool IsAnimationEnabled()
		{
			return animationEnabled;
		}

		public void ForceEnableAnimation(bool enable)
		{
			animationEnabled = enable;

			if (enable)
			{
				MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref doUpdateCoroutine, doUpdate());
			}
			else
			{
				MonoBehaviourUtil.SafeStopCoroutine(this, ref doUpdateCoroutine);
			}
		}

		public int DisableAnimation(TimeSpan? timeout = null)
		{
			animationEnabled = false;

            string stackTrace = null;

            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref doUpdateCoroutine, disableAnimationTimeout(timeout, stackTrace));

			// Each call invalidates earlier tokens, so only the most recent disabler can
			// re-enable.
			return ++disableToken;
		}

		public void ReenableAnimation(ref int token)
		{
			// Stale tokens are ignored, and a matching token is zeroed so calling again with it
			// does nothing.
			if (token == disableToken)
			{
				token = 0;
				animationEnabled = true;
				MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref doUpdateCoroutine, doUpdate());
			}
		}

		public int TargetValue
		{
			get
			{
				return targetValue;
			}
			set
			{
				targetValue = value;

				// While animation is paused only the value is stored, and the change is animated
				// after re-enabling.
				if (animationEnabled)
				{
					MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref doUpdateCoroutine, doUpdate());
				}
			}
		}

		public int DisplayValue
		{
			get
			{
				return displayValue;
			}
			set
			{
				DisplayValueInternal = value;
				if (DisplayValue != TargetValue)
				{
					MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref doUpdateCoroutine, doUpdate());
				}
				else
				{
					MonoBehaviourUtil.SafeStopCoroutine(this, ref doUpdateCoroutine);
				}
			}
		}

		private int DisplayValueInternal
		{
			get
			{
				return DisplayValue;
			}
			set
			{
				displayValue = value;
				UpdateDisplayText();
			}
		}

		private void Start()
		{
			Initialize();
		}


		public void Initialize()
		{
			if (!initialized)
			{
				Levels.Sort(CompareAnimatedNumberCounterLevel);
				UpdateDisplayText();

				initialized = true;
			}
		}

		private void UpdateDisplayText()
		{
			// Formats the number with group separators and no decimals.
			Text.text = string.Format("{0:n0}", displayValue);
		}

		private int CompareAnimatedNumberCounterLevel(AnimatedNumberCounterLevel a, AnimatedNumberCounterLevel b)
		{
			return a.MinimumValue - b.MinimumValue;
		}

		private bool ExceedsTarget(int direction)
		{
			if (direction <= 0)
			{
				return DisplayValue <= TargetValue;
			}
			else
			{
				return DisplayValue >= TargetValue;
			}
		}

		public void DisplayTargetValue()
		{
			DisplayValue = TargetValue;
		}

		private IEnumerator doUpdate()
		{
			float animationStartTime = Time.time;

			int initialDisplayValue = DisplayValue;
			int delta = TargetValue - initialDisplayValue;

			int targetMagnitude = XMath.Abs(delta);
			int direction = Math.Sign(delta);

			if (Levels.Count > 0)
			{
				AnimatedNumberCounterLevel animationLevel = Levels[0];
				// Levels are sorted ascending by Initialize, so this keeps the last level the
				// magnitude reaches. With minimums 0, 100 and 1000, a change of 250 uses the 100
				// level, and if no level qualifies Levels[0] is used.
				foreach (var level in Levels)
				{
					if (targetMagnitude >= level.MinimumValue)
					{
						animationLevel = level;
					}
				}

				while ((Time.time < animationStartTime + animationLevel.AnimationTime) &&
					(direction != 0) &&
					!ExceedsTarget(direction))
				{
					float elapsedTime = Time.time - animationStartTime;
					float weight = elapsedTime / animationLevel.AnimationTime;

					int newValue = DisplayValueInternal;
					// Interpolates by the elapsed fraction of AnimationTime. For example, going
					// from 0 to 200 over 2 seconds gives 50 after 0.5 s.
					newValue = (int)XMath.Round(XMath.Lerp(initialDisplayValue, initialDisplayValue + delta, weight), 1);

					if (direction > 0)
					{
						// Forces at least one unit of progress per tick, so small interpolation
						// steps still move the number.
						DisplayValueInternal = XMath.Max(newValue, DisplayValueInternal + 1);
					}
					else
					{
						DisplayValueInternal = Math.Min(newValue, DisplayValueInternal - 1);
					}

					if (ExceedsTarget(direction))
					{
						break;
					}

					yield return new WaitForSeconds(animationLevel.AnimationUpdateInterval);
				}
			}

			// When the loop finishes, the display is set to the exact target, whether time ran
			// out, the target was reached or there are no levels.
			DisplayValueInternal = TargetValue;
			doUpdateCoroutine = null;
		}

        private IEnumerator disableAnimationTimeout(TimeSpan? timeout, string stackTrace)
		{
            // The default timeout is 30 seconds. When it expires, animation is forced back on
            // regardless of any outstanding tokens.
            float timeoutSecs = timeout.HasValue ? (float)timeout.Value.TotalSeconds : defaultDisableTimeoutSecs;

            yield return new WaitForSeconds(timeoutSecs);

			ForceEnableAnimation(true);
		}
	}
}

/*
 * Plays a begin, loop and end clip on a child Animation component as one sequence, crossfading by
 * changing the weights of their AnimationStates. Initialize must run first: it looks up the three
 * states and zeroes their weights. BeginAnimation fades the begin clip in, and Update's state
 * machine then crossfades into the loop near the end of the begin clip. EndAnimation crossfades
 * from the loop to the end clip, which then fades out and disables the component.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    class AnimationLoopFade : MonoBehaviour
    {
        public AnimationClip BeginClip;
        public AnimationClip LoopClip;
        public AnimationClip EndClip;

        public float BeginFadeSeconds;
        public float LoopFadeInSeconds;
        public float LoopFadeOutSeconds;
        public float EndFadeOutSeconds;

        /// <summary>
        /// States advance in the order declared, except that EndAnimation jumps straight to
        /// FadingInEnd.
        /// </summary>
        enum State { Disabled, FadingInBegin, PlayingBegin, FadingInLoop, PlayingLoop, FadingInEnd, PlayingEnd, FadingOutEnd }
        private State state;

        private Animation myAnimation;
        /// <summary>
        /// Cleared by EndAnimation; PlayLoop checks it to leave the loop.
        /// </summary>
        private bool fadingIn;

        AnimationState beginClipState;
        AnimationState loopClipState;
        AnimationState endClipState;

        public void Initialize()
        {
            myAnimation = GetComponentInChildren<Animation>();
            GetAnimationState(BeginClip, ref beginClipState);
            GetAnimationState(LoopClip, ref loopClipState);
            GetAnimationState(EndClip, ref endClipState);

            beginClipState.weight = 0f;
            loopClipState.weight = 0f;
            endClipState.weight = 0f;
        }

        private void GetAnimationState(AnimationClip clip, ref AnimationState state) 
        {
            // States are looked up by clip name, so each clip must be on the Animation under the
            // same name.
            state = myAnimation[clip.name];
            if( !XDebug.Verify( state != null ) ) 
            {
                XDebug.LogWarning( "Failed to find animation clip named: {0} on {1}", clip.name, myAnimation );
            }
        }

        public void BeginAnimation()
        {
            fadingIn = true;
            enabled = true;
            // Calling BeginAnimation while a sequence is running keeps the current state instead
            // of restarting the fade.
            if (state == State.Disabled)
            {
                state = State.FadingInBegin;
            }
            PlayIfNotPlaying(BeginClip);
        }

        public void EndAnimation()
        {
            fadingIn = false;
            state = State.FadingInEnd;
            PlayIfNotPlaying(EndClip);
        }

        private void PlayIfNotPlaying(AnimationClip clip)
        {
            if (!myAnimation.IsPlaying(clip.name))
            {
                myAnimation.Play(clip.name);
            }
        }

        private void Update()
        {
            switch (state) 
            {
                case State.FadingInBegin:
                    // Increment the begin clip's weight over time. If it is done, we'll switch
                    // to playing the begin clip
                    float addToWeight = 1f;
                    // A fade time of 0 or less adds the full weight at once. For example,
                    // BeginFadeSeconds 0.5 at 0.02 s per frame adds 0.04 per frame and reaches 1
                    // after about 25 frames.
                    if (BeginFadeSeconds > 0f)
                    {
                        addToWeight = Time.deltaTime/BeginFadeSeconds;
                    }
                    float newWeight = beginClipState.weight + addToWeight;
                    if( newWeight > 1f )
                    {
                        beginClipState.weight = 1f;
                        state = State.PlayingBegin;
                        PlayBegin();
                    } else
                    {
                        beginClipState.weight = newWeight;
                    }
                    break;
                case State.PlayingBegin:
                    PlayBegin();
                    break;
                case State.FadingInLoop:
                    FadeInLoop();
                    break;
                case State.PlayingLoop:
                    PlayLoop();
                    break;
                case State.FadingInEnd:
                    FadeInEnd();
                    break;
                case State.PlayingEnd:
                    PlayEnd();
                    break;
                case State.FadingOutEnd:
                    FadeOutEnd();
                    break;
            }
        }

        private void PlayBegin() 
        {
            // The loop starts LoopFadeInSeconds before the begin clip ends, so the crossfade can
            // finish as the begin clip runs out.
            if (beginClipState.time > BeginClip.length - LoopFadeInSeconds)
            {
                state = State.FadingInLoop;
                PlayIfNotPlaying(LoopClip);
                FadeInLoop();
            }
        }

        private void FadeInLoop() 
        {
            float addToWeight = 1f;
            if (LoopFadeInSeconds > 0f)
            {
                // This step comes from how far the begin clip's time is into the fade window, not
                // from deltaTime, and is added to the weights each frame; with length 2,
                // LoopFadeInSeconds 0.5 and time 1.6 it is (1.6 - 2 + 0.5) / 0.5 = 0.2.
                addToWeight = (beginClipState.time - BeginClip.length + LoopFadeInSeconds)/LoopFadeInSeconds;
            }

            float newBeginWeight = beginClipState.weight - addToWeight;
            float newLoopWeight = loopClipState.weight + addToWeight;

            if (newBeginWeight < 0f) 
            {
                beginClipState.weight = 0f;
            }
            else
            {
                beginClipState.weight = newBeginWeight;
            }
            if( newLoopWeight > 1f ) 
            {
                loopClipState.weight = 1f;
                // Once the loop is fully in, the begin clip's weight is forced to zero.
                beginClipState.weight = 0f;
                state = State.PlayingLoop;
            } else 
            {
                loopClipState.weight = newLoopWeight;
            }
        }

        private void PlayLoop() 
        {
            if (!fadingIn)
            {
                state = State.FadingInEnd;
                FadeInEnd();
            }
        }

        private void FadeInEnd() 
        {
            // A LoopFadeOutSeconds of 0 or less completes the crossfade to the end clip in a
            // single frame.
            float addToWeight = 1f;
            if (LoopFadeOutSeconds > 0f)
            {                
                addToWeight = Time.deltaTime/LoopFadeOutSeconds;
            }

            float newLoopWeight = loopClipState.weight - addToWeight;
            float newEndWeight = endClipState.weight + addToWeight;

            if (newLoopWeight < 0f) 
            {
                loopClipState.weight = 0f;
            }
            else
            {
                loopClipState.weight = newLoopWeight;
            }
            if (newEndWeight > 1f)
            {
                endClipState.weight = 1f;
                loopClipState.weight = 0f;
                // The loop clip is stopped once the end clip carries full weight.
                myAnimation.Stop(LoopClip.name);
                state = State.PlayingEnd;
            } else 
            {
                endClipState.weight = newEndWeight;
            }
        }

        private void PlayEnd() 
        {
            // The fade-out starts EndFadeOutSeconds before the end clip finishes.
            if (endClipState.time > EndClip.length - EndFadeOutSeconds)
            {
                state = State.FadingOutEnd;
                FadeOutEnd();
            }
        }

        private void FadeOutEnd() 
        {
            // For example, EndFadeOutSeconds 0.25 at 0.05 s per frame removes 0.2 weight per
            // frame.
            float addToWeight = Time.deltaTime/EndFadeOutSeconds;
            float newEndWeight = endClipState.weight - addToWeight;
            if (newEndWeight < 0f)
            {
                endClipState.weight = 0f;
                state = State.Disabled;
                // At zero weight the sequence returns to Disabled and stops updating until
                // BeginAnimation enables it again.
                enabled = false;
            } else 
            {
                endClipState.weight = newEndWeight;
            }
        }
    }
}

/*
 * Plays a timed story sequence as a UI overlay. Show looks up the sequence for a mission and
 * trigger, registers it as a modal state and starts loading the mission's asset bundles; after
 * that, Update advances a sequence clock each frame. UpdateStorySequence creates each item's
 * prefab or audio while the clock is inside the item's start–end window, then positions, scales
 * and fades it against the container, and destroys it once the clock leaves the window. Items
 * flagged Pause hold the clock at the end of their fade-in until the player clicks or presses
 * Space. A short click also jumps to the next item start or fade-in end, while a long press or
 * Escape opens the pause panel. Stop clears the modal state, whose clear handler runs Cleanup and
 * then the completion callback at most once per Show.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;
using Caldavo;
using BrisaTec.Ccg;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg {

    public class StorySequencePlayer : MonoBehaviour, IPointerDownHandler, IPointerClickHandler {
        /// <summary>
        /// Layout values in story data are authored against this size; only the width is used, as
        /// the divisor that turns the live container width into the per-frame canvasReferenceScale.
        /// </summary>
        public static readonly Vector2 ReferenceCanvasSize = new Vector2( 1600, 900 );

        public bool IsPaused { get { return bPaused; } }
        /// <summary>
        /// Playback counts as active from a successful lookup in Show until Cleanup nulls the
        /// sequence, which includes the time spent loading asset bundles.
        /// </summary>
        public bool IsPlaying { get { return StorySequence != null; } }
        public bool ShowTimestamp { get; set; }

        /// <summary>
        /// Mission and trigger of the current sequence, kept so OnReloadStoryData can fetch it
        /// again and the analytics calls can report it.
        /// </summary>
        private StorySequenceId storyId;
        private StorySequence StorySequence;

        private LerpToggleImage ScreenDarkenImage; // black

        /// <summary>
        /// Current playback position in seconds. It is clamped to SequenceLength every frame and
        /// rewritten by the skip and reload methods.
        /// </summary>
        private float SequenceTime;
        private float SequenceLength;
        /// <summary>
        /// Clock value at the end of the previous update. Pause points are only detected when they
        /// lie in the range (PrevSequenceTime, SequenceTime], so a jump backwards never triggers a
        /// pause on that frame.
        /// </summary>
        private float PrevSequenceTime;

        private bool bPaused;
        private bool bCanPause;
        private bool bScreenDarken;
        private bool bAutoStopOnComplete;
        /// <summary>
        /// Caller's completion callback from Show, which also runs when Show returns early with no
        /// playable sequence.
        /// </summary>
        private Action onCompleteAction;
        /// <summary>
        /// Guards CallOnceOnCompleteAction so the callback and onSequenceEnd fire at most once per
        /// Show, even when both the end of playback and the modal clear reach it. Show resets it.
        /// </summary>
        private bool bCalledOnCompleteActions;

        /// <summary>
        /// True while the bundle coroutine runs; Update shows loading feedback instead of advancing
        /// the clock, and SkipStep is ignored.
        /// </summary>
        private bool bLoadingAssetBundles;
        Coroutine TextDisplayCoroutine;
        Coroutine LoadAssetBundlesCoroutine;

        public Text LoadingPercentText;
        public ProgressBar LoadingProgressBar;
        public RectTransform SequenceContainer;
        public RectTransform LoadInParent;
        public TouchableGraphic ScreenTouchable;
        public LerpToggleCanvasGroup PausePanelLerp;
        public Animator Animator;
        public Text TimestampText;

        static readonly int AnimatorParamSkipStep = Animator.StringToHash("SkipStep");

        /// <summary>
        /// One entry per story item that has come into its time window, keyed by the StoryData
        /// reference. When an item leaves its window its entry stays here with instanced reset to
        /// false, so it is created again if the clock returns.
        /// </summary>
        Dictionary<StoryData, InstancedObject> PrefabInstances = new Dictionary<StoryData, InstancedObject>();

        List<string> LoadedAssetBundles = new List<string>();

        /// <summary>
        /// Runtime state for one story item: the spawned prefab or playing audio, plus the layout
        /// values captured when it was created.
        /// </summary>
        private class InstancedObject {
            /// <summary>
            /// Local position and scale read from the freshly instantiated prefab; each frame they
            /// are multiplied by the canvas scale, so the prefab's own offsets and size grow with
            /// the container.
            /// </summary>
            public Vector2 objectLocalPosition;
            public Vector3 objectLocalScale;
            public GameObject objectInstance;
            public CanvasGroup canvasGroup;
            /// <summary>
            /// For PrevRight and PrevBottom anchors this holds the item directly before this one in
            /// the sequence list; null means the position is anchored to the container instead.
            /// </summary>
            public StoryData relativeAnchorObject;
            /// <summary>
            /// Position derived from the previous item's rect. It is refreshed whenever that item
            /// still has a live instance and otherwise keeps its last value, which starts at zero.
            /// </summary>
            public Vector2 relativeAnchorObjectOffset;
            public Caldavo.MPlayable audioObject;
            public MHandle audioHandle;
            /// <summary>
            /// Set after the first attempt to create the item, even when the asset failed to load,
            /// so a failing asset is tried once per visit to its window rather than every frame.
            /// </summary>
            public bool instanced;
        }

        public BaseEventDataEvent onSequenceEnd = new BaseEventDataEvent();

        /// <summary>
        /// Both Stop (through the modal clear handler) and natural completion without auto-stop
        /// come here; the flag makes the second caller a no-op.
        /// </summary>
        void CallOnceOnCompleteAction() {
            if(!bCalledOnCompleteActions) {
                bCalledOnCompleteActions = true;
                if(onCompleteAction != null) {
                    onCompleteAction();
                }
                onSequenceEnd.Invoke(null);
            }
        }

        public void Show(GUID missionGuid, StoryTriggerEvent storyTriggerEvent, Action action = null, bool autoStopOnComplete = true) {
            // Stopping first runs the clear handler of any sequence already playing, so its
            // completion callback fires before the new sequence replaces its state.
            Stop();

            StorySequence = MTSingleton<WorldDatabase>.Instance.storydb.GetStorySequence(missionGuid, storyTriggerEvent);
            // With no sequence for this mission and trigger, the caller's callback runs
            // immediately, so callers can always rely on it.
            if(StorySequence == null) {
                if(action != null) {
                    action();
                }
                return;
            }

            if(!XDebug.Verify(
                SequenceContainer != null
                && LoadInParent != null)) {
                if(action != null) {
                    action();
                }
                return;
            }

            // Playback state is reset here rather than in Cleanup, which leaves bPaused untouched.
            bPaused = false;
            storyId = new StorySequenceId() { Mission = missionGuid, Trigger = storyTriggerEvent };
            SequenceLength = StorySequence.CalcSequenceLength();
            onCompleteAction = action;
            bCalledOnCompleteActions = false;

            SequenceContainer.gameObject.SetActive(true);
            if(ScreenTouchable != null) {
                ScreenTouchable.gameObject.SetActive(true);
            }
            if(SceneSingleton<GameController>.IsInstantiated) {
                SceneSingleton<GameController>.Instance.TopBarPanel.SetGameObjectActive(false);
            }

            // SequenceTime is normally 0 here because Cleanup resets it when a previous sequence
            // ends.
            ClientController.Instance.LogStorySequence(
                storyId.Mission, storyId.Trigger,
                SequenceTime, SequenceLength,
                StorySequenceAction.Start);

            // The clear handler is the single teardown path: Stop, or any other clear of this
            // modal state, runs Cleanup and then the completion callback.
            ModalStates.Instance.Set(ModalState.StorySequence, null, delegate { // onClear
                Cleanup();
                CallOnceOnCompleteAction();
            });
            ModalStates.Instance.SetClickAction(ModalState.StorySequence, delegate { // onClick
                return true;
            });

            // Only the full-screen intro, outro and test sequences darken the screen and allow
            // pausing; every other trigger plays over the game without either.
            switch(storyTriggerEvent) {
                case StoryTriggerEvent.Intro:
                case StoryTriggerEvent.OutroLose:
                case StoryTriggerEvent.OutroWin:
                case StoryTriggerEvent.Test:
                    // dark background
                    bScreenDarken = true;
                    bCanPause = true;
                    break;
                default:
                    // NoDarkening
                    bScreenDarken = false;
                    bCanPause = false;
                    break;
            }
            bAutoStopOnComplete = autoStopOnComplete;

            GlobalSingleton<AudioData>.Instance.MusicController.Stop(-1);
            GameController.ZoomTarget.Unzoom();
            if (SelectionController.FrontPlayer != null && SelectionController.FrontPlayer.CanBeUnzoomed()) {
                SelectionController.FrontPlayer.Unzoom();
            }

            // Playback does not begin until the bundles finish loading; if the mission needs no
            // bundles the flag stays false and Update starts the clock on the next frame.
            this.BeginLoadAssetBundles();
            
        }

        void Awake() {
            // The darkening overlay is expected on this same GameObject. Update snaps it to match
            // bScreenDarken while a sequence plays, and Cleanup turns it off.
            ScreenDarkenImage = GetComponent<LerpToggleImage>();
            XDebug.Verify(ScreenDarkenImage != null);

            // The pause panel, touch catcher and timestamp start hidden; Show and the pause
            // methods turn them on as needed.
            if(XDebug.Verify(PausePanelLerp != null)) {
                PausePanelLerp.gameObject.SetActive(false);
            }

            if(XDebug.Verify(ScreenTouchable != null)) {
                ScreenTouchable.gameObject.SetActive(false);
            }

            if(TimestampText != null) {
                TimestampText.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Releases everything a sequence owns and returns the UI to its idle state. It is reached
        /// from the modal clear handler and from OnDestroy, and its steps are guarded so it does
        /// nothing harmful when no sequence is playing.
        /// </summary>
        void Cleanup() {

            TriggerAbilities(SequenceLength);

            if(ScreenDarkenImage != null) {
                ScreenDarkenImage.IsOn = false;
                bScreenDarken = false;
            }

            foreach(var kvp in PrefabInstances) {

                GameObjectUtil.SafeDestroy(ref kvp.Value.objectInstance);

                // Audio gets a 0.2 s fade-out instead of a hard cut.
                UtilCaldavo.SafeStop(kvp.Value.audioHandle, 0.2f);
            }
            PrefabInstances.Clear();

            hidePausePanel();

            if(SequenceContainer != null) {
                SequenceContainer.gameObject.SetActive(false);
            }
            if(LoadingPercentText != null) {
                LoadingPercentText.gameObject.SetActive(false);
            }
            if(LoadingProgressBar != null) {
                LoadingProgressBar.gameObject.SetActive(false);
            }


            MonoBehaviourUtil.SafeStopCoroutine(this, ref TextDisplayCoroutine);
            
            if(ScreenTouchable != null) {
                ScreenTouchable.gameObject.SetActive(false);
            }
            if(SceneSingleton<GameController>.IsInstantiated) {
                SceneSingleton<GameController>.Instance.TopBarPanel.SetGameObjectActive(true);
            }

            // The Finish event is logged and the clock reset only when a sequence was actually
            // playing, so a repeated Cleanup logs nothing.
            if(StorySequence != null) {
                if(GlobalSingleton<ClientController>.IsInstantiated) {
                    ClientController.Instance.LogStorySequence(
                        storyId.Mission, storyId.Trigger,
                        SequenceTime, SequenceLength,
                        StorySequenceAction.Finish);
                }

                StorySequence = null;
                SequenceTime = 0;
                SequenceLength = 0;
                PrevSequenceTime = 0;
            }

            // Runs last so loaded bundles are released after the instances created from them are
            // destroyed above.
            UnloadAssetBundles();
        }

        /// <summary>
        /// Ends playback indirectly: Show registered Cleanup and the completion callback as this
        /// modal state's clear handler.
        /// </summary>
        public void Stop() {
            ModalStates.Instance.Clear(ModalState.StorySequence);
        }

        void OnDestroy() {
            Cleanup();
        }

        /// <summary>
        /// Returns no bundles when the mission is unknown or names no bundle; otherwise it returns
        /// the shared story bundle plus the mission's own, for example "dynamic/storycommon" and
        /// "dynamic/X" for a mission bundle named X.
        /// </summary>
        static List<string> GetRequiredAssetBundles(GUID missionGuid) {

            var ret = new List<string>();

            var mission = MTSingleton<WorldDatabase>.Instance.GetMission(missionGuid);
            if(mission != null && !String.IsNullOrEmpty(mission.AssetBundle)) {
                ret.Add("dynamic/storycommon");
                ret.Add("dynamic/" + mission.AssetBundle);
            }

            return ret;
        }

        void BeginLoadAssetBundles() {
            // Releases any bundles from an earlier sequence before the list is replaced, so their
            // names are not lost.
            UnloadAssetBundles();
            LoadedAssetBundles = GetRequiredAssetBundles(storyId.Mission);
            bLoadingAssetBundles = LoadedAssetBundles.Count > 0;
            if(bLoadingAssetBundles) {
                // The list set just above is what the coroutine iterates and what
                // UnloadAssetBundles later releases, even if loading is interrupted partway.
                MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref LoadAssetBundlesCoroutine, LoadAssetBundlesAsync());
            }
        }

        IEnumerator DisplayLoadingText() {
            // The two-second delay means loads that finish quickly never show the loading text or
            // progress bar.
            yield return new WaitForSeconds(2);

            if(LoadingPercentText != null) {
                LoadingPercentText.gameObject.SetActive(true);
            }

            if(LoadingProgressBar != null) {
                LoadingProgressBar.gameObject.SetActive(true);
                LoadingProgressBar.MaximumValue = 1;
                LoadingProgressBar.CurrentValue = 0;
            }
        }

        /// <summary>
        /// Loads the required bundles one after another. When all are done it hides the loading UI,
        /// cancels a pending DisplayLoadingText, and clears the loading flag so Update starts
        /// playback.
        /// </summary>
        IEnumerator LoadAssetBundlesAsync() {
            
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref TextDisplayCoroutine, DisplayLoadingText());

            foreach(var bundle in LoadedAssetBundles) {
                yield return AssetBundleLoader.Instance.LoadAssetBundleAsync(bundle);
            }
            if(LoadingPercentText != null) {
                LoadingPercentText.gameObject.SetActive(false);
            }
            if(LoadingProgressBar != null) {
                LoadingProgressBar.gameObject.SetActive(false);
            }
            MonoBehaviourUtil.SafeStopCoroutine(this, ref TextDisplayCoroutine);
            bLoadingAssetBundles = false;
        }

        void UnloadAssetBundles() {
            // Stopping the load coroutine first keeps a half-finished load from clearing
            // bLoadingAssetBundles after the bundles have been unloaded.
            MonoBehaviourUtil.SafeStopCoroutine(this, ref LoadAssetBundlesCoroutine);
            if(AssetBundleLoader.IsInstantiated) {
                foreach(var bundle in LoadedAssetBundles) {
                    AssetBundleLoader.Instance.UnloadAssetBundle(bundle);
                }
            }
            LoadedAssetBundles.Clear();
        }

        /// <summary>
        /// Rebuilds the current sequence after the story database changes. Instances are destroyed
        /// so they are recreated from the new data on the next update, and the clock is clamped
        /// into the new length so playback continues from about the same point.
        /// </summary>
        public void OnReloadStoryData() {
            if(StorySequence != null) {

                foreach(var kvp in PrefabInstances) {
                    GameObjectUtil.SafeDestroy(ref kvp.Value.objectInstance);
                }
                PrefabInstances.Clear();

                // reload the current sequence being played from the new database
                StorySequence = MTSingleton<WorldDatabase>.Instance.storydb.GetStorySequence(storyId.Mission, storyId.Trigger);
                if(StorySequence != null) {
                    SequenceLength = StorySequence.CalcSequenceLength();
                    SequenceTime = Mathf.Min(SequenceTime, SequenceLength);
                }
                else {
                    // stop playing if sequence was deleted
                    Stop();
                }
            }
        }

        /// <summary>
        /// Maps 0..1 onto a sine ease: 0 gives (sin(-π/2)+1)/2 = 0, 0.5 gives 0.5, and 1 gives 1.
        /// Inputs outside 0..1 are not clamped here.
        /// </summary>
        static float CalcEaseInOutSine(float t) {
            return (Mathf.Sin((t - 0.5f) * Mathf.PI) + 1) * 0.5f;
        }

        /// <summary>
        /// Returns seconds since the item started and its clamped 0..1 progress. For example,
        /// TimeStart 2 and TimeEnd 6 at sequence time 3 give instanceTime 1 and progress 0.25; a
        /// zero-length item reports progress 1.
        /// </summary>
        static void CalcLerpInstanceSequenceTime(StoryData storyData, float sequenceTime, out float instanceTime, out float instanceProgress) {
            var storyDuration = (storyData.TimeEnd - storyData.TimeStart);
            instanceTime = sequenceTime - storyData.TimeStart;
            instanceProgress = Mathf.Clamp01(storyDuration > 0 ? (instanceTime / storyDuration) : 1.0f);
        }

        /// <summary>
        /// Picks text alignment from the anchor's column (left, centre or right). The Prev anchors
        /// and any other value fall back to Left.
        /// </summary>
        TextAlignment GetDesiredTextJustification(StoryData storyData) {
            switch(storyData.Anchor) {
                case StoryData.AnchorType.TopLeft:
                    return TextAlignment.Left;
                case StoryData.AnchorType.MiddleLeft:
                    return TextAlignment.Left;
                case StoryData.AnchorType.BottomLeft:
                    return TextAlignment.Left;
                case StoryData.AnchorType.TopCenter:
                    return TextAlignment.Center;
                case StoryData.AnchorType.MiddleCenter:
                    return TextAlignment.Center;
                case StoryData.AnchorType.BottomCenter:
                    return TextAlignment.Center;
                case StoryData.AnchorType.TopRight:
                    return TextAlignment.Right;
                case StoryData.AnchorType.MiddleRight:
                    return TextAlignment.Right;
                case StoryData.AnchorType.BottomRight:
                    return TextAlignment.Right;
                default:
                    return TextAlignment.Left;
            }
        }

        /// <summary>
        /// Builds an anchoredPosition from four parts: the screen or previous-item anchor, a push
        /// inward by half the object's scaled size, the eased start-to-end motion plus constant
        /// velocity, and the prefab's own local position. The last two are scaled by the canvas
        /// scale.
        /// </summary>
        Vector2 CalcPositionOffset(InstancedObject instancedObject, StoryData storyData, float instanceTime, float instanceProgress, RectTransform objRectT, float canvasReferenceScale) {
            var easing = CalcEaseInOutSine(instanceProgress);
            var containerRect = SequenceContainer.rect;
            var objRect = objRectT.rect;
            var screenAnchor = Vector2.zero;
            // screenAnchor picks the container edge as -1, 0 or 1 on each axis; the Prev anchors
            // use the top-left values (-1, 1).
            switch(storyData.Anchor) {
                case StoryData.AnchorType.TopLeft:
                    screenAnchor.x = -1;
                    screenAnchor.y = 1;
                    break;
                case StoryData.AnchorType.MiddleLeft:
                    screenAnchor.x = -1;
                    screenAnchor.y = 0;
                    break;
                case StoryData.AnchorType.BottomLeft:
                    screenAnchor.x = -1;
                    screenAnchor.y = -1;
                    break;
                case StoryData.AnchorType.TopCenter:
                    screenAnchor.x = 0;
                    screenAnchor.y = 1;
                    break;
                case StoryData.AnchorType.MiddleCenter:
                    screenAnchor.x = 0;
                    screenAnchor.y = 0;
                    break;
                case StoryData.AnchorType.BottomCenter:
                    screenAnchor.x = 0;
                    screenAnchor.y = -1;
                    break;
                case StoryData.AnchorType.TopRight:
                    screenAnchor.x = 1;
                    screenAnchor.y = 1;
                    break;
                case StoryData.AnchorType.MiddleRight:
                    screenAnchor.x = 1;
                    screenAnchor.y = 0;
                    break;
                case StoryData.AnchorType.BottomRight:
                    screenAnchor.x = 1;
                    screenAnchor.y = -1;
                    break;
                case StoryData.AnchorType.PrevRight:
                    screenAnchor.x = -1;
                    screenAnchor.y = 1;
                    break;
                case StoryData.AnchorType.PrevBottom:
                    screenAnchor.x = -1;
                    screenAnchor.y = 1;
                    break;
            }

            var pivotAdjust = Vector2.zero;
            // pivotAdjust flips the sign of authored positions so positive values move away from
            // the anchored edge. For example, TopRight uses (-1,-1), so a PositionStart of (50,20)
            // moves left and down.
            switch(storyData.Anchor) {
                case StoryData.AnchorType.TopLeft:
                    pivotAdjust.x = 1;
                    pivotAdjust.y = -1;
                    break;
                case StoryData.AnchorType.MiddleLeft:
                    pivotAdjust.x = 1;
                    pivotAdjust.y = -1;
                    break;
                case StoryData.AnchorType.BottomLeft:
                    pivotAdjust.x = 1;
                    pivotAdjust.y = 1;
                    break;
                case StoryData.AnchorType.TopCenter:
                    pivotAdjust.x = 1;
                    pivotAdjust.y = -1;
                    break;
                case StoryData.AnchorType.MiddleCenter:
                    pivotAdjust.x = 1;
                    pivotAdjust.y = -1;
                    break;
                case StoryData.AnchorType.BottomCenter:
                    pivotAdjust.x = 1;
                    pivotAdjust.y = 1;
                    break;
                case StoryData.AnchorType.TopRight:
                    pivotAdjust.x = -1;
                    pivotAdjust.y = -1;
                    break;
                case StoryData.AnchorType.MiddleRight:
                    pivotAdjust.x = -1;
                    pivotAdjust.y = -1;
                    break;
                case StoryData.AnchorType.BottomRight:
                    pivotAdjust.x = -1;
                    pivotAdjust.y = 1;
                    break;
                case StoryData.AnchorType.PrevRight:
                    pivotAdjust.x = 1;
                    pivotAdjust.y = -1;
                    break;
                case StoryData.AnchorType.PrevBottom:
                    pivotAdjust.x = 1;
                    pivotAdjust.y = -1;
                    break;
            }


            // re-calc and cache prev relative offsets
            InstancedObject prevRelativeInstancedObject;
            // The relative offset is recomputed every frame while the previous item's instance
            // exists, so it follows that item as it moves. Once that instance is gone, the last
            // cached offset is used.
            if(instancedObject.relativeAnchorObject != null
                && PrefabInstances.TryGetValue(instancedObject.relativeAnchorObject, out prevRelativeInstancedObject)
                && prevRelativeInstancedObject.objectInstance != null) {

                var prevObjRectT = prevRelativeInstancedObject.objectInstance.GetComponent<RectTransform>();
                if(prevObjRectT != null) {

                    if(storyData.Anchor == StoryData.AnchorType.PrevRight) {
                        // PrevRight adds half the previous item's scaled size. A previous item at
                        // (100,0) sized 200x100 with scale 1 gives (200,50); PrevBottom below
                        // subtracts it instead, giving (0,-50).
                        instancedObject.relativeAnchorObjectOffset = prevObjRectT.anchoredPosition;
                        instancedObject.relativeAnchorObjectOffset += Vector2.Scale(prevObjRectT.rect.size, prevObjRectT.localScale / 2.0f);
                    }
                    else if(storyData.Anchor == StoryData.AnchorType.PrevBottom) {
                        instancedObject.relativeAnchorObjectOffset = prevObjRectT.anchoredPosition;
                        instancedObject.relativeAnchorObjectOffset += Vector2.Scale(prevObjRectT.rect.size, -prevObjRectT.localScale / 2.0f);
                    }
                }
            }

            // Container anchoring places the point at half the container size times screenAnchor.
            // For example, a 1600x900 container with TopRight gives (800,450).
            var anchorOffset = (instancedObject.relativeAnchorObject == null)
                ? Vector2.Scale(containerRect.size / 2f, screenAnchor)
                : instancedObject.relativeAnchorObjectOffset;
            // Moves the object back inside by half its scaled size against the anchor direction. A
            // 200x100 object at TopRight gets (-100,-50), so with the anchor above it lands at
            // (700,400).
            var containerOffset = Vector2.Scale(Vector2.Scale(objRect.size, objRectT.localScale / 2f), -screenAnchor);
            var lerpOffset = (Vector2.Scale(Vector2.Lerp(storyData.PositionStart, storyData.PositionEnd, easing), pivotAdjust) + (storyData.Velocity * instanceTime)) * canvasReferenceScale;

            return anchorOffset + containerOffset + lerpOffset + (instancedObject.objectLocalPosition * canvasReferenceScale);
        }

        /// <summary>
        /// Advances playback by one frame. It moves the clock and applies pause points, detects the
        /// end, creates items that entered their window, positions and fades the live ones, and
        /// tears down those that left. Finally it stops or reports completion.
        /// </summary>
        void UpdateStorySequence(float deltaTime) {

            var triggerSkipSequence = false;
            if(!bPaused) {
                SequenceTime += deltaTime;
            }

            // For each Pause item, if the end of its fade-in was crossed this frame, the clock is
            // pulled back to that point and paused. For example, Prev 4.9 and now 5.1 with
            // TimeStart 3 and FadeIn 2 sets the clock to 5. When several are crossed, the earliest
            // one wins whatever the list order, because each clamp lowers the bound for later
            // checks.
            if(PrevSequenceTime < SequenceTime) {
                for(int i = 0; i < StorySequence.Sequence.Count; ++i) {
                    var storyData = StorySequence.Sequence[i];
                    if(storyData.Pause) {
                        var fadeInTime = storyData.TimeStart + storyData.FadeIn;
                        if((fadeInTime > PrevSequenceTime) && (fadeInTime <= SequenceTime)) {
                            SequenceTime = fadeInTime;
                            bPaused = true;
                        }
                    }
                }
            }

            // The end is only detected on an unpaused frame where the clock went strictly past the
            // length. A clock already clamped to the length ends on the next unpaused frame, and a
            // paused clock never ends.
            if(!bPaused) {
                triggerSkipSequence = SequenceTime > SequenceLength;
            }
            SequenceTime = Mathf.Min(SequenceTime, SequenceLength);

            TriggerAbilities(SequenceTime);

            // Container width over the 1600 reference width; an 800-wide container gives 0.5. The
            // same factor scales every item's size and offsets this frame.
            var canvasReferenceScale = SequenceContainer.rect.width / ReferenceCanvasSize.x;
            for(int i = 0; i < StorySequence.Sequence.Count; ++i) {
                var storyData = StorySequence.Sequence[i];

                // Both bounds are inclusive, so an item is alive at exactly TimeStart and TimeEnd.
                // The teardown pass below uses the same test.
                if(SequenceTime >= storyData.TimeStart
                    && SequenceTime <= storyData.TimeEnd) {

                    InstancedObject instancedObject;
                    if(!PrefabInstances.TryGetValue(storyData, out instancedObject)) {
                        instancedObject = new InstancedObject();
                        PrefabInstances.Add(storyData, instancedObject);
                    }

                    if(!instancedObject.instanced) {
                        // instance prefab
                        var asset = AssetBundleLoader.Instance.Load<UnityEngine.Object>(storyData.Asset);
                        // Audio assets play in 2D at once. When the item is entered more than 0.1
                        // s after its start, for example after a skip, the audio is sought forward
                        // to match the clock.
                        if(asset is Caldavo.MPlayable) {
                            instancedObject.audioObject = asset as Caldavo.MPlayable;
                            instancedObject.audioHandle = instancedObject.audioObject?.Play2D();
                            var offset = SequenceTime - storyData.TimeStart;
                            if(offset > 0.1f) {
                                seekAudioClip(instancedObject.audioObject, instancedObject.audioHandle, offset);
                            }
                        } else if(asset is GameObject) {
                            var prefab = asset as GameObject;
                            // Prefabs are parented under LoadInParent. Their initial local scale
                            // and position are captured before this class starts overwriting the
                            // transform each frame.
                            instancedObject.objectInstance = GameObject.Instantiate<GameObject>(prefab, LoadInParent);
                            if(XDebug.Verify(instancedObject.objectInstance != null)) {
                                instancedObject.objectLocalScale = instancedObject.objectInstance.transform.localScale;
                                instancedObject.objectLocalPosition = new Vector2(instancedObject.objectInstance.transform.localPosition.x, instancedObject.objectInstance.transform.localPosition.y);
                                // The first item in the list can never be relative; a Prev anchor
                                // there falls back to container anchoring with the top-left axes
                                // set above.
                                if((i > 0)
                                && ((storyData.Anchor == StoryData.AnchorType.PrevBottom)
                                    || (storyData.Anchor == StoryData.AnchorType.PrevRight))) {
                                    instancedObject.relativeAnchorObject = StorySequence.Sequence[i - 1];
                                }
                                else {
                                    instancedObject.relativeAnchorObject = null;
                                }

                                // Only the first Text and the first TypogenicText found in the
                                // prefab's hierarchy receive the localized string and alignment.
                                var textComponent = instancedObject.objectInstance.GetComponentInChildren<Text>();
                                if(textComponent != null) {
                                    textComponent.text = Localization.Get(storyData.Text);
                                    switch(GetDesiredTextJustification(storyData)) {
                                        case TextAlignment.Left:
                                            textComponent.alignment = TextAnchor.MiddleLeft;
                                            break;
                                        case TextAlignment.Center:
                                            textComponent.alignment = TextAnchor.MiddleCenter;
                                            break;
                                        case TextAlignment.Right:
                                            textComponent.alignment = TextAnchor.MiddleRight;
                                            break;
                                    }
                                }
                                var textMeshComponent = instancedObject.objectInstance.GetComponentInChildren<TypogenicText>();
                                if(textMeshComponent != null) {
                                    textMeshComponent.Text = Localization.Get(storyData.Text);
                                    switch(GetDesiredTextJustification(storyData)) {
                                        case TextAlignment.Left:
                                            textMeshComponent.Alignment = TTextAlignment.Left;
                                            break;
                                        case TextAlignment.Center:
                                            textMeshComponent.Alignment = TTextAlignment.Center;
                                            break;
                                        case TextAlignment.Right:
                                            textMeshComponent.Alignment = TTextAlignment.Right;
                                            break;
                                    }
                                }

                                // A CanvasGroup is found or added only for items that fade; items
                                // without fades have a null group, so their alpha is never
                                // touched.
                                if(storyData.FadeIn > 0.0f || storyData.FadeOut > 0.0f) {
                                    instancedObject.canvasGroup = instancedObject.objectInstance.GetComponent<CanvasGroup>();
                                    if(instancedObject.canvasGroup == null) {
                                        instancedObject.canvasGroup = instancedObject.objectInstance.AddComponent<CanvasGroup>();
                                    }
                                    XDebug.Verify(instancedObject.canvasGroup != null);
                                }
                                else {
                                    instancedObject.canvasGroup = null;
                                }

                                var instanceRectT = instancedObject.objectInstance.GetComponent<RectTransform>();
                                if(instanceRectT != null) {
                                    // Rebuilding the layout now gives the rect its final size
                                    // before CalcPositionOffset reads it in the same frame,
                                    // instead of using the size from before layout.
                                    LayoutRebuilder.ForceRebuildLayoutImmediate(instanceRectT);
                                }

                                // Only TextDialogLine components on the instance's root object are
                                // configured; they are switched off when the item disables dialog
                                // lines.
                                foreach(var dialogLine in instancedObject.objectInstance.GetComponents<TextDialogLine>()) {
                                    dialogLine.enabled = storyData.EnableDialogLines;
                                    if(storyData.EnableDialogLines) {
                                        dialogLine.TargetPosition = storyData.DialogLineTargetCoord;
                                        dialogLine.Color = XColor.FromRgba(storyData.DialogLineColor);
                                        dialogLine.ColorGlow = XColor.FromRgba(storyData.DialogLineGlowColor);
                                        dialogLine.Anchor = storyData.DialogLineAnchor;
                                    }
                                }
                            }
                        }
                        else {
                            XDebug.LogWarning("Story sequence failed to load asset '{0}'", storyData.Asset);
                        }
                        instancedObject.instanced = true;
                    }
                }
            }

            // lerp xforms for instanced objects
            List<StoryData> deadStoriesBuffer = null;
            foreach(var kvp in PrefabInstances) {
                var storyData = kvp.Key;
                var instancedObject = kvp.Value;

                if(SequenceTime >= storyData.TimeStart
                && SequenceTime <= storyData.TimeEnd) {

                    var objGO = instancedObject.objectInstance;
                    if(objGO != null) {

                        float instanceTime;
                        float instanceProgress;
                        CalcLerpInstanceSequenceTime(storyData, SequenceTime, out instanceTime, out instanceProgress);

                        // Fade-in takes priority when both ranges overlap. For example, TimeStart
                        // 2 and FadeIn 1 at time 2.5 gives progress 0.5 and alpha 0.5; TimeEnd 10
                        // and FadeOut 2 at 9.5 gives progress 0.25 and alpha about 0.15.
                        if(instancedObject.canvasGroup != null) {
                            if(storyData.FadeIn > 0.0f && (SequenceTime - storyData.TimeStart) < storyData.FadeIn) {
                                var prog = (SequenceTime - storyData.TimeStart) / storyData.FadeIn;
                                instancedObject.canvasGroup.alpha = CalcEaseInOutSine(prog);
                            }
                            else if(storyData.FadeOut > 0.0f && (storyData.TimeEnd - SequenceTime) < storyData.FadeOut) {
                                var prog = (storyData.TimeEnd - SequenceTime) / storyData.FadeOut;
                                instancedObject.canvasGroup.alpha = CalcEaseInOutSine(prog);
                            }
                            else {
                                instancedObject.canvasGroup.alpha = 1.0f;
                            }
                        }

                        // Scale is reapplied from the captured prefab scale each frame, so
                        // resizing the container or changing the item's Scale takes effect
                        // immediately.
                        objGO.transform.localScale = instancedObject.objectLocalScale * canvasReferenceScale * storyData.Scale;
                        var objRectT = objGO.GetComponent<RectTransform>();
                        if(objRectT != null) {
                            var pos = CalcPositionOffset(instancedObject, storyData, instanceTime, instanceProgress, objRectT, canvasReferenceScale);
                            objRectT.anchoredPosition = pos;
                        }
                    }
                }
                else {
                    // The buffer is only allocated on frames where some tracked item is outside
                    // its window.
                    if(deadStoriesBuffer == null) {
                        deadStoriesBuffer = new List<StoryData>();
                    }
                    deadStoriesBuffer.Add(kvp.Key);
                }
            }
            if(deadStoriesBuffer != null) {
                // Out-of-window entries stay in the dictionary with instanced cleared, so going
                // back in time recreates them. Their audio handles remain on the entry, where
                // PauseAudio and SyncAudio only act on handles that report playing.
                foreach(var deadStory in deadStoriesBuffer) {
                    var deadInstance = PrefabInstances[deadStory];
                    GameObjectUtil.SafeDestroy(ref deadInstance.objectInstance);
                    UtilCaldavo.SafeStop(deadInstance.audioHandle);
                    deadInstance.instanced = false;
                }
            }

            // Recorded after any pause clamp, so the next frame scans for pause points starting
            // from the final position of this one.
            PrevSequenceTime = SequenceTime;

            // Completion runs after this frame's teardown. With auto-stop the whole sequence is
            // cleared; without it the last frame stays on screen and only the callback fires.
            if(triggerSkipSequence) {
                if(bAutoStopOnComplete) {
                    Stop();
                }
                else {
                    CallOnceOnCompleteAction();
                }
            }
        }

        void SkipNextCheckpoint() {
            SequenceTime = SequenceLength;
        }

        void SkipPrevCheckpoint() {
            SequenceTime = 0;
        }

        void SkipToEnd() {
            SequenceTime = SequenceLength;
        }

        /// <summary>
        /// Logs a Skip event, then either ends the sequence at once or, when auto-stop is off,
        /// jumps to the end and unpauses so the next update can detect completion.
        /// </summary>
        public void Skip() {

            ClientController.Instance.LogStorySequence(
                storyId.Mission, storyId.Trigger,
                SequenceTime, SequenceLength,
                StorySequenceAction.Skip);


            if(bAutoStopOnComplete) {
                Stop();
            }
            else {
                SequenceTime = SequenceLength;
                if(IsPaused) {
                    Resume();
                }
            }
        }

        /// <summary>
        /// Advances to the nearest upcoming moment: the end of a fade-in in progress or the start
        /// of an item not yet shown. For example, at time 3 with one item fading in until 4 and
        /// another starting at 5, the clock jumps to 4. When no such moment exists it does nothing.
        /// </summary>
        public void SkipStep() {

            if(StorySequence != null && !bLoadingAssetBundles) {

                var nextTimeInstanceAppear = float.MaxValue;
                var nextTimeInstanceFadeIn = float.MaxValue;
                foreach(var sd in StorySequence.Sequence) {
                    // skip to when fadein is done
                    if(SequenceTime >= sd.TimeStart
                    && SequenceTime < (sd.TimeStart + sd.FadeIn)) {
                        nextTimeInstanceFadeIn = Mathf.Min(nextTimeInstanceFadeIn, sd.TimeStart + sd.FadeIn);
                    }

                    // skip to when instance previously hasn't appeared
                    if(SequenceTime < sd.TimeStart) {
                        nextTimeInstanceAppear = Mathf.Min(nextTimeInstanceAppear, sd.TimeStart);
                    }
                }

                var nextTime = Mathf.Min(nextTimeInstanceAppear, nextTimeInstanceFadeIn);
                if(nextTime != float.MaxValue) {
                    // The jump lands exactly on a fade-in end, so a Pause item at that point still
                    // pauses on the next update because its time lies in (Prev, new].
                    if(SequenceTime != nextTime) {
                        SequenceTime = nextTime;
                        // Audio that is already playing is sought to the new clock value; items
                        // that start at the new time get their audio when the next update creates
                        // them.
                        SyncAudio(SequenceTime);

                        if(XDebug.Verify(Animator != null)) {
                            Animator.SetTrigger(AnimatorParamSkipStep);
                        }
                    }
                }
            }
        }

        public void TogglePause() {
            if(IsPaused) {
                Resume();
            }
            else {
                Pause();
            }
        }

        /// <summary>
        /// While paused the game's top bar is shown again, and Resume hides it, matching its hidden
        /// state during playback.
        /// </summary>
        public void Pause() {
            if(!IsPaused) {
                bPaused = true;
                PauseAudio(true);
                showPausePanel();
                if(SceneSingleton<GameController>.IsInstantiated) {
                    SceneSingleton<GameController>.Instance.TopBarPanel.SetGameObjectActive(true);
                }
            }
        }

        public void Resume() {
            if(IsPaused) {
                bPaused = false;
                PauseAudio(false);
                hidePausePanel();
                if(SceneSingleton<GameController>.IsInstantiated) {
                    SceneSingleton<GameController>.Instance.TopBarPanel.SetGameObjectActive(false);
                }
            }
        }

        int pointerDownId = -1;
        float pointerDownTime;
        /// <summary>
        /// Records which pointer went down and when, so OnPointerClick can tell a short tap from a
        /// long press. A left press also starts the long-press timer.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData) {

            pointerDownId = eventData.pointerId;
            pointerDownTime = Time.time;
            if(eventData.button == PointerEventData.InputButton.Left) {
                MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref delayPauseClickCoroutine, onLockClickPause());
            }
        }

        Coroutine delayPauseClickCoroutine;
        /// <summary>
        /// Pauses only if the press is held for the full long-press time; OnPointerClick stops this
        /// coroutine when the press ends sooner.
        /// </summary>
        IEnumerator onLockClickPause() {
            yield return new WaitForSeconds(InputNormalizer.LongPressSeconds);
            if(bCanPause) {
                Pause();
            }
        }

        /// <summary>
        /// Stopping the long-press timer first means a release before the threshold never pauses.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) {
            
            MonoBehaviourUtil.SafeStopCoroutine(this, ref delayPauseClickCoroutine);
            
            // An alternate-button click toggles pause and skips the tap handling below.
            if(bCanPause && InputNormalizer.IsAltMouseButtonClicked(eventData)) {
                TogglePause();
                return;
            }

            // Only a short left tap from the same pointer acts: it resumes when paused and
            // otherwise skips a step. A release after a long press is too late and so does nothing
            // here.
            if(eventData.button == PointerEventData.InputButton.Left
                && pointerDownId == eventData.pointerId
                && (Time.time - pointerDownTime) < InputNormalizer.LongPressSeconds) {

                if(bPaused) {
                        Resume();
                }
                else {
                    SkipStep();
                }
            }
        }

        /// <summary>
        /// While bundles load, the frame only animates the loading text and bar and returns early,
        /// which also skips the timestamp update.
        /// </summary>
        public void Update() {

            if(StorySequence != null) {
                if(ScreenDarkenImage != null) {
                    if(ScreenDarkenImage.IsOn != bScreenDarken) {
                        ScreenDarkenImage.SnapTo(bScreenDarken ? 1 : 0);
                    }
                }
                if(bLoadingAssetBundles) {

                    if(LoadingPercentText != null) {
                        LoadingPercentText.text = Localization.Get("StoryLoading");
                        var t = Time.time * 0.5f;
                        // Cycles from 0 to 3 trailing dots every two seconds. For example, at
                        // Time.time 3.4, t is 1.7 and the fraction 0.7 times 3 rounds to 2 dots.
                        var dotCount = Mathf.RoundToInt(((t - Mathf.Floor(t)) * 3));
                        LoadingPercentText.text = LoadingPercentText.text.PadRight(LoadingPercentText.text.Length + dotCount, '.');
                    }
                    if(LoadingProgressBar != null) {
                        LoadingProgressBar.CurrentValue = AssetBundleLoader.Instance.CompletionPercent;
                    }
                    return;
                }
                else {
                    // smoothDeltaTime gives a smoothed frame time, so single slow frames move the
                    // clock less abruptly.
                    UpdateStorySequence(Time.smoothDeltaTime);

                    // Keyboard shortcuts are read only while the application has focus. Space
                    // mirrors a short tap, and Escape toggles pause only where pausing is allowed.
                    if(Application.isFocused) {
                        if(Input.GetKeyDown(KeyCode.Space)) {
                            if(bPaused) {
                                Resume();
                            }
                            else {
                                SkipStep();
                            }
                        }
                        if(bCanPause && Input.GetKeyDown(KeyCode.Escape)) {
                            TogglePause();
                        }
                    }
                }
            }

            // The timestamp shows minutes, seconds and milliseconds. For example, 75.25 s shows as
            // 01:15:250, and any hours are dropped.
            if(TimestampText != null) {
                if(TimestampText.gameObject.activeSelf != ShowTimestamp) {
                    TimestampText.gameObject.SetActive(ShowTimestamp);
                }
                if(ShowTimestamp) {
                    var storyTime = TimeSpan.FromSeconds(SequenceTime);
                    TimestampText.text = String.Format("{0}:{1}:{2}", storyTime.Minutes.ToString("D2"), storyTime.Seconds.ToString("D2"), storyTime.Milliseconds.ToString("D3"));
                }
            }
        }

        /// <summary>
        /// Clearing pending completion handlers first stops an earlier hide from deactivating the
        /// panel after this show. The panel then snaps to hidden and lerps in.
        /// </summary>
        void showPausePanel() {
            
            if(XDebug.Verify(PausePanelLerp != null)) {
                PausePanelLerp.ClearOnLerpComplete();
                PausePanelLerp.gameObject.SetActive(true);
                PausePanelLerp.SnapTo(0);
                PausePanelLerp.LerpTo(1);
            }
        }

        /// <summary>
        /// The panel lerps out and is deactivated only when that lerp completes.
        /// </summary>
        void hidePausePanel() {

            if(XDebug.Verify(PausePanelLerp != null)) {
                PausePanelLerp.ClearOnLerpComplete();
                PausePanelLerp.SetIsOnWithComplete(false, delegate(System.Object s, LerpCompleteArgs a) {
                    PausePanelLerp.gameObject.SetActive(false);
                });
            }
        }

        /// <summary>
        /// Pauses with a 0.2 s fade or resumes with a 0.1 s fade. Only entries with an audio object
        /// and a handle that currently reports playing are touched.
        /// </summary>
        void PauseAudio(bool value) {
            foreach(var kvp in PrefabInstances) {
                var go = kvp.Value.audioObject;
                var au = kvp.Value.audioHandle;
                if(go != null && au != null && au.IsPlaying()) {
                    if(value) {
                        au.Pause(0.2f);
                    } else {
                        au.Play(0.1f);
                    }
                }
            }
        }

        /// <summary>
        /// Looping clips wrap the offset into the clip; for example, offset 10 on a 4 s loop seeks
        /// to 2. One-shot clips are sought to the raw offset.
        /// </summary>
        void seekAudioClip(Caldavo.MPlayable audioObject, MHandle audioHandle, float seekOffset) {
            if(audioObject.IsLooping) {
                Caldavo.MHandleExtension.SeekTo(audioHandle, seekOffset % audioObject.Length);
            }
            else {
                Caldavo.MHandleExtension.SeekTo(audioHandle, seekOffset);
            }
        }

        /// <summary>
        /// Brings playing audio in line with a new clock value after a jump. Clips still in range
        /// are paused, sought and restarted with a 0.1 s fade, and one-shot clips already past
        /// their length are stopped. Handles whose item has not started yet (negative offset) are
        /// left as they are.
        /// </summary>
        void SyncAudio(float sequenceTime) {
            foreach(var kvp in PrefabInstances) {
                var go = kvp.Value.audioObject;
                var au = kvp.Value.audioHandle;
                if(go != null && au != null && au.IsPlaying()) {
                    var offset = sequenceTime - kvp.Key.TimeStart;
                    if(offset >= 0) {
                        if(go.IsLooping || offset < go.Length) {
                            au.Pause(-1);
                            seekAudioClip(go, au, offset);
                            au.Play(0.1f);
                        }
                        else {
                            UtilCaldavo.SafeStop(au, 0.1f);
                        }
                    }
                }
            }
        }

        void TriggerAbilities(float sequenceTime) {
        }
    }
}

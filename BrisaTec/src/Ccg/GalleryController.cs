/*
 * Zooms a card's art from its place in the scene to a full-screen view in front of the overlay
 * camera, framed by a border, and streams a higher-resolution copy of the art over it. Enable
 * records the card, swaps the art material, computes a scale that fits the art to the screen with
 * a pixel border, animates art mesh and frame there and starts GalleryFullArt. That coroutine
 * checks the server with a HEAD request, loads the image from a disk cache or downloads and saves
 * it, then fades it in while GalleryArtMatchArtMeshUV keeps its UVs in step. OnGalleryEnd, the
 * callback handed to ModalStates with the Gallery state, cancels the download and animates
 * everything back through restoreArtMeshPosition, whose finish clears CurrentCard.
 */
#region using

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BrisaTec.Util;
using Caldavo;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Profiling;
using UnityEngine.UI;

#endregion

namespace BrisaTec.Ccg
{
    public class GalleryController : SceneSingleton<GalleryController>
    {
        /// <summary>
        /// Set in Enable and cleared only in finishedRestoreArtMeshPosition, so IsActive stays true
        /// through the whole return animation, not just while the art is zoomed.
        /// </summary>
        public IGalleryCard CurrentCard { get; private set; }
        public bool IsActive { get { return CurrentCard != null; } }

        public LerpToggle GalleryFrame;
        public MeshRenderer GalleryArt;
        public Canvas Canvas;
        public TextMeshProUGUI ArtistName;
        public TextMeshProUGUI Title;
        public Camera overlayCamera;
        public Button LeftButton;
        public Button RightButton;

        /// <summary>
        /// Handles for the download coroutine and the UV-sync coroutine, kept so a new Enable or
        /// OnGalleryEnd can stop them.
        /// </summary>
        private Coroutine GalleryFullArtCoroutine;
        private Coroutine GalleryArtMatchArtMeshUVCoroutine;
        /// <summary>
        /// The in-flight requests live in fields rather than locals so
        /// CancelGalleryFullArtCoroutine can abort them from outside the coroutine.
        /// </summary>
        private UnityWebRequest GalleryArtHeadRequest;
        private UnityWebRequest GalleryArtGetRequest;
        /// <summary>
        /// State captured in Enable and restored in OnGalleryEnd: the art mesh's layer and whether
        /// each collider was on before being turned off.
        /// </summary>
        private int OriginalArtMeshLayer;
        private bool ColliderEnabled;
        private bool GalleryButtonColliderEnabled;
        /// <summary>
        /// The art mesh's own material while a copy of uiData.ArtMaterial stands in for it; null
        /// when no swap happened, and then revertArtMaterial does nothing.
        /// </summary>
        private Material oldMaterial = null;
        /// <summary>
        /// Chooses zero-length transitions; set by Enable for the zoom and by GalleryEnd(bool) for
        /// the way back.
        /// </summary>
        private bool animImmediate;
        private System.Action onGalleryPrev = null;
        private System.Action onGalleryNext = null;

        public Action OnEnabledCallback { get; set; }
        public Action OnDisabledCallback { get; set; }
        public Action OnGalleryEndFinished { get; set; }
        /// <summary>
        /// Assigning a handler shows the left button and assigning null hides it, so the button is
        /// visible only while a previous-card action exists.
        /// </summary>
        public Action OnGalleryPrev
        {
            get { return onGalleryPrev; }
            set
            {
                onGalleryPrev = value;
                LeftButton.SetGameObjectActive(onGalleryPrev != null);
            }
        }
        /// <summary>
        /// Same rule for the right button and the next-card action.
        /// </summary>
        public Action OnGalleryNext
        {
            get { return onGalleryNext; }
            set
            {
                onGalleryNext = value;
                RightButton.SetGameObjectActive(onGalleryNext != null);
            }
        }

        /// <summary>
        /// Hooks the lerp-complete events of the high-res art and the frame, hides the frame until
        /// the first Enable, and falls back to a scene-wide name search when no overlay camera was
        /// assigned.
        /// </summary>
        void Start()
        {
            if (XDebug.Verify(GalleryArt != null))
            {
                LerpToggle galleryArtLerp = GalleryArt.GetComponent<LerpToggle>();
                if (XDebug.Verify(galleryArtLerp != null))
                {
                    galleryArtLerp.OnLerpComplete += OnGalleryMeshLerp;
                }
            }

            if (XDebug.Verify(GalleryFrame != null))
            {
                GalleryFrame.gameObject.SetActive(false);

                GalleryFrame.OnLerpComplete += OnGalleryFrameLerp;
            }

            if (overlayCamera == null)
            {
                GameObject go = GameObjectUtil.SlowFindByNameIncludeInactive("OverlayCamera");
                overlayCamera = go != null ? go.GetComponent<Camera>() : null;
                XDebug.VerifyWarn(overlayCamera != null, "GalleryController could not find OverlayCamera");
            }
            // The setters only act on assignment, so this hides the buttons when no handler was
            // ever assigned.
            LeftButton.SetGameObjectActive(onGalleryPrev != null);
            RightButton.SetGameObjectActive(onGalleryNext != null);
        }

        void Update()
        {
            if (Application.isFocused && ModalStates.Instance.IsActive(ModalState.Gallery) && CurrentCard != null)
            {
                handleInput();
            }
        }

        public void ClickGalleryPrev()
        {
            OnGalleryPrev?.Invoke();
        }

        public void ClickGalleryNext()
        {
            OnGalleryNext?.Invoke();
        }

        /// <summary>
        /// Scrolling the wheel down (negative axis) or pressing Space ends the gallery by clearing
        /// the Gallery modal state.
        /// </summary>
        private void handleInput()
        {
            bool click = false;
            if (Input.GetAxis("Mouse ScrollWheel") < 0) click = true;
            if (Input.GetKeyDown(KeyCode.Space)) click = true;
            if (click)
            {
                ModalStates.Instance.Clear(ModalState.Gallery, null);
            }
        }

        /// <summary>
        /// Removes the handler Start added to the high-res art's LerpToggle before the base
        /// singleton teardown.
        /// </summary>
        public override void OnDestroy()
        {
            if (GalleryArt != null)
            {
                LerpToggle galleryArtLerp = GalleryArt.GetComponent<LerpToggle>();
                if (XDebug.Verify(galleryArtLerp != null))
                {
                    galleryArtLerp.OnLerpComplete -= OnGalleryMeshLerp;
                }
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Both card overloads wrap the card in the matching IGalleryCard adapter and funnel into
        /// the IGalleryCard overload.
        /// </summary>
        public void Enable(BaseEditorCard card, string title = null, bool immediate = false)
        {
            Enable(new EditorGalleryCard(card), title, immediate);
        }

        public void Enable(BaseCard card, string title = null, bool immediate = false)
        {
            Enable(new GalleryCard(card), title, immediate);
        }

        public void Enable(IGalleryCard card, string title = null, bool immediate = false)
        {
            // Only one card can be shown at a time; a call while CurrentCard is still set,
            // including during the return animation, is rejected.
            if (!XDebug.Verify(!IsActive))
            {
                return;
            }

            MSound zoomSound = GlobalSingleton<AudioData>.Instance.GameplayCardZoom;
            if (zoomSound != null)
            {
                zoomSound.Play2D(0f, -1f, 1f, 0f);
            }

            // Stops any running path on the art mesh and frame so the new zoom starts from their
            // current transforms.
            AnimPath.Cancel(card.ArtMesh.gameObject);
            AnimPath.Cancel(GalleryFrame.gameObject);

            GameDatabase.UIData uiData = GlobalSingleton<GameDatabase>.Instance.uiData;

            // OnGalleryEnd is handed to ModalStates as the callback for this state; GalleryEnd and
            // handleInput clear the same state.
            ModalStates.Instance.Set(ModalState.Gallery, null, OnGalleryEnd);

            card.OnGalleryShow(true);
            CurrentCard = card;

            GUID framingGuid = card.Framing;
            MeshRenderer artMesh = card.ArtMesh;

            // The framing's ArtData supplies fullw and fullh, which give the aspect ratio used for
            // fitting below, plus the artist name.
            ArtData artData = ArtDatabase.Instance.GetArtDataFromFraming(framingGuid, card.Name);
            if (!XDebug.Verify(artData != null))
            {
                return;
            }

            animImmediate = immediate;

            // Reparenting with world position kept leaves the art where it is on screen while
            // letting it move in camera space; the old layer is saved for OnGalleryEnd.
            artMesh.transform.SetParent(overlayCamera.transform, true);
            OriginalArtMeshLayer = artMesh.gameObject.layer;
            artMesh.gameObject.layer = Layers.AboveOverlay;

            // Colliders are turned off so the zoomed art cannot be clicked; only those that were
            // on are remembered, and OnGalleryEnd turns only those back on.
            ColliderEnabled = card.Collider != null ? card.Collider.enabled : false;
            if (ColliderEnabled)
            {
                card.Collider.enabled = false;
            }

            GalleryButtonColliderEnabled = card.GalleryButtonCollider != null ? card.GalleryButtonCollider.enabled : false;
            if (GalleryButtonColliderEnabled)
            {
                card.GalleryButtonCollider.enabled = false;
            }

            setArtMaterial(artMesh, card);

            // The frame starts aligned with the art, offset 0.1 along the art's forward axis, with
            // its rotation and world scale.
            float galleryFrameBackOffset = 0.1f;
            Vector3 gameFrameMeshForward = artMesh.transform.rotation * Vector3.forward;

            GalleryFrame.transform.position = artMesh.transform.position + gameFrameMeshForward * galleryFrameBackOffset;
            GalleryFrame.transform.rotation = artMesh.transform.rotation;
            GalleryFrame.transform.localScale = artMesh.transform.lossyScale;

            // With immediate, TransitionSec 0 makes the frame's LerpTo(1) finish at once.
            GalleryFrame.TransitionSec = animImmediate ? 0 : uiData.GalleryZoomSec;
            GalleryFrame.gameObject.SetActive(true);
            GalleryFrame.LerpTo(1);

            // Two planes through the card facing along the art's forward axis, one and two offsets
            // back; their distances to the camera become the depths of frame (frameZ) and art
            // (meshZ), so the two keep their spacing in the zoomed view.
            Plane framePlane = new Plane(gameFrameMeshForward, card.Transform.position + gameFrameMeshForward * -galleryFrameBackOffset);
            Plane plane = new Plane(gameFrameMeshForward, card.Transform.position + gameFrameMeshForward * -galleryFrameBackOffset * 2);

            float frameZ = Mathf.Abs(framePlane.GetDistanceToPoint(overlayCamera.transform.position));
            float meshZ = Mathf.Abs(plane.GetDistanceToPoint(overlayCamera.transform.position));

            // Both destinations lie straight ahead of the camera at those depths, so the zoomed
            // art is centered on screen.
            Vector3 frameDestination = overlayCamera.transform.position + overlayCamera.transform.rotation * Vector3.forward * frameZ;
            Vector3 localDestination = overlayCamera.transform.position + overlayCamera.transform.rotation * Vector3.forward * meshZ;

            // fitWidth picks the limiting edge: e.g. 2:1 art on a 16:9 screen (2.0 > 1.78) fills
            // the width, while 3:4 art (0.75) fills the height.
            float spriteAspect = artData.fullw / artData.fullh;
            float screenAspect = (float)Screen.width / Screen.height;
            // Visible height at depth meshZ from the frustum formula 2·d·tan(fov/2); e.g. fov 60
            // at d 10 gives 2·10·tan 30° ≈ 11.55. frameHeight is the same at frameZ.
            float height = 2f * meshZ * Mathf.Tan(overlayCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float frameHeight = 2f * frameZ * Mathf.Tan(overlayCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);

            bool fitWidth = spriteAspect > screenAspect;
            Vector3 targetScale;
            Vector3 frameScale;
            if (fitWidth)
            {
                // layer and art will be limited by screen width (spriteAspect > screenAspect)
                float localDestinationWidth = height * screenAspect;
                // Width fills the screen and height follows from the art's aspect; continuing the
                // example, 11.55·1.78 ≈ 20.5 wide and 20.5/2.0 ≈ 10.3 high.
                float localDestinationHeight = height * screenAspect / spriteAspect;

                // horizontal proportion of meshZ dimension after screen:
                Vector3 perpendicularToScreenMeshPointWithinArtWidth = localDestination + overlayCamera.transform.rotation * Vector3.right * localDestinationWidth / 2;
                // scaleFactor leaves room for the frame border: the right-edge point is moved left
                // by GalleryFrameBorderPixels on screen and re-projected onto the art plane, and
                // the ratio of its distance from center to the unshrunk half-width scales both
                // axes.
                float scaleFactor = (GetArtRightFromFrameRight(perpendicularToScreenMeshPointWithinArtWidth, plane) - (localDestination)).magnitude /
                                    ((perpendicularToScreenMeshPointWithinArtWidth) - (localDestination)).magnitude;

                targetScale = new Vector3(localDestinationWidth, localDestinationHeight, 1) * scaleFactor;
                // The frame fills the full visible area at its own depth with the art's aspect and
                // no border reduction, so the border shows as the gap between frame and art.
                frameScale = new Vector3(frameHeight * screenAspect, frameHeight * screenAspect / spriteAspect);
            }
            else
            {
                // layer and art will be limited by screen height (spriteAspect <= screenAspect)
                float localDestinationHeight = height;
                float localDestinationWidth = height * spriteAspect;

                Vector3 perpendicularToScreenMeshPointWithinArtHeight = localDestination + overlayCamera.transform.rotation * Vector3.up * localDestinationHeight / 2;
                // Same border shrink as the width case, applied along the vertical edge using a
                // point moved down by the border.
                float scaleFactor = (GetArtTopFromFrameTop(perpendicularToScreenMeshPointWithinArtHeight, plane) - (localDestination)).magnitude /
                                    ((perpendicularToScreenMeshPointWithinArtHeight) - (localDestination)).magnitude;

                targetScale = new Vector3(localDestinationWidth, localDestinationHeight, 1) * scaleFactor;
                frameScale = new Vector3(frameHeight * spriteAspect, frameHeight);
            }

            // A running download for an earlier card is stopped and its requests aborted before
            // the new one starts.
            CancelGalleryFullArtCoroutine();
            // isFullArtTouchingSides passes the fit case so the download picks its resolution from
            // the screen dimension the art fills.
            this.SafeStartCoroutine(
                ref GalleryFullArtCoroutine, 
                GalleryFullArt(framingGuid: framingGuid, 
                               artMesh: artMesh,
                               isFullArtTouchingSides: fitWidth));

            if (XDebug.Verify(ArtistName != null))
            {
                // The artist is a localization key; null or empty leaves the label blank.
                ArtistName.text = !string.IsNullOrEmpty(artData.artist) ? Localization.Get(artData.artist) : string.Empty;
            }

            if (XDebug.Verify(Title != null))
            {
                Title.text = title ?? string.Empty;
            }

            // The art's UVs animate to the full texture (offset 0, scale 1) alongside the move,
            // undoing the crop the card framing used.
            Vector2 targetMaterialOffset = Vector2.zero;
            Vector2 targetMaterialScale = Vector2.one;

            Transform origParent = artMesh.transform;
            Material mat = artMesh.material;

            // Two-node path from the art's current world pose and UVs to the camera-facing
            // destination; when it ends the Canvas is shown and the card gets ShowCard(0, true).
            AnimPath.Animate(
                artMesh.gameObject,
                new List<AnimPath.Node>
                {
                    new AnimPath.Node(
                        origParent.position,
                        origParent.rotation,
                        origParent.lossyScale,
                        mat.mainTextureOffset,
                        mat.mainTextureScale,
                        0),
                    new AnimPath.Node(
                        localDestination,
                        overlayCamera.transform.rotation,
                        targetScale,
                        targetMaterialOffset,
                        targetMaterialScale,
                        animImmediate ? 0 : uiData.GalleryZoomSec)
                },
                () =>
                {
                    // Reads CurrentCard when the animation finishes, not when it started; if it
                    // has been cleared by then, only the Canvas is shown.
                    IGalleryCard storedCard = CurrentCard;
                    if (Canvas != null)
                    {
                        Canvas.SetGameObjectActive(true);
                    }

                    if (storedCard != null)
                    {
                        storedCard.ShowCard(0, true);
                    }
                });

            // zoom GalleryFrame to target too
            AnimPath.Animate(
                GalleryFrame.gameObject,
                new List<AnimPath.Node>
                {
                    new AnimPath.Node(
                        frameDestination,
                        overlayCamera.transform.rotation,
                        frameScale,
                        animImmediate ? 0 : uiData.GalleryZoomSec
                        )
                });
            // Runs as soon as the zoom starts, not when it finishes.
            if (OnEnabledCallback != null)
            {
                OnEnabledCallback();
            }
        }

        /// <summary>
        /// Swaps in a fresh copy of uiData.ArtMaterial when the renderer's shader differs from it,
        /// carrying over texture, offset and scale, and keeps the original for revertArtMaterial;
        /// when the shader already matches nothing is swapped.
        /// </summary>
        private void setArtMaterial(MeshRenderer renderer, IGalleryCard card)
        {
            if (!XDebug.Verify(renderer.material != null))
            {
                return;
            }

            if (!XDebug.Verify(GlobalSingleton<GameDatabase>.Instance.uiData.ArtMaterial != null))
            {
                return;
            }

            Material artMaterial = null;

            if (renderer.material.shader != GlobalSingleton<GameDatabase>.Instance.uiData.ArtMaterial.shader)
            {
                artMaterial = UnityEngine.Object.Instantiate(GlobalSingleton<GameDatabase>.Instance.uiData.ArtMaterial);
            }
            

            // Reset first so a material left from a previous card is never restored onto this one.
            oldMaterial = null;
            if (artMaterial != null)
            {
                oldMaterial = renderer.material;

                artMaterial.mainTexture = oldMaterial.mainTexture;
                artMaterial.mainTextureOffset = oldMaterial.mainTextureOffset;
                artMaterial.mainTextureScale = oldMaterial.mainTextureScale;

                renderer.material = artMaterial;
            }
        }

        private void revertArtMaterial(MeshRenderer renderer)
        {
            if (oldMaterial != null)
            {
                renderer.material = oldMaterial;
            }
        }

        /// <summary>
        /// Border width is configured in points and converted to screen pixels for the projection
        /// helpers.
        /// </summary>
        private float GalleryFrameBorderPixels
        {
            get { return InputNormalizer.PointsToPixels(GlobalSingleton<GameDatabase>.Instance.uiData.GalleryBorderPoints); }
        }

        /// <summary>
        /// Each helper moves a world point by the border in screen pixels and projects it back onto
        /// the given plane; screen y grows upward, so a negative y moves the art top down inside
        /// the frame top.
        /// </summary>
        private Vector3 GetArtTopFromFrameTop(Vector3 frameTop, Plane artPlane)
        {
            Vector2 pixelOffset = new Vector2(0, -GalleryFrameBorderPixels);
            Vector3 artTop;
            OffsetByCameraPixels(overlayCamera, artPlane, frameTop, pixelOffset, out artTop);
            return artTop;
        }

        private Vector3 GetFrameTopFromArtTop(Vector3 artTop, Plane artPlane)
        {
            Vector2 pixelOffset = new Vector2(0, GalleryFrameBorderPixels);
            Vector3 frameTop;
            OffsetByCameraPixels(overlayCamera, artPlane, artTop, pixelOffset, out frameTop);
            return frameTop;
        }

        private Vector3 GetFrameRightFromArtRight(Vector3 artRight, Plane artPlane)
        {
            Vector2 pixelOffset = new Vector2(GalleryFrameBorderPixels, 0);
            Vector3 frameRight;
            OffsetByCameraPixels(overlayCamera, artPlane, artRight, pixelOffset, out frameRight);
            return frameRight;
        }

        /// <summary>
        /// Moves left by the border, so the art's right edge sits that many pixels inside the
        /// frame's right edge.
        /// </summary>
        private Vector3 GetArtRightFromFrameRight(Vector3 frameRight, Plane artPlane)
        {
            Vector2 pixelOffset = new Vector2(-GalleryFrameBorderPixels, 0);
            Vector3 artRight;
            OffsetByCameraPixels(overlayCamera, artPlane, frameRight, pixelOffset, out artRight);
            return artRight;
        }

        /// <summary>
        /// Projects to screen, adds the pixel offset, casts a camera ray through the new screen
        /// point and intersects the plane; returns false when the ray misses, with the out point
        /// then Vector3.zero.
        /// </summary>
        private static bool OffsetByCameraPixels(Camera camera, Plane plane, Vector3 worldPoint, Vector2 screenPixels, out Vector3 offsettedWorldPoint)
        {
            Vector3 screenPoint = camera.WorldToScreenPoint(worldPoint);
            screenPoint += (Vector3)screenPixels;
            Ray ray = camera.ScreenPointToRay(screenPoint);
            return Raycast(plane, ray, out offsettedWorldPoint);
        }

        /// <summary>
        /// Plane.Raycast fails for rays parallel to or pointing away from the plane, and intercept
        /// is then default.
        /// </summary>
        private static bool Raycast(Plane plane, Ray ray, out Vector3 intercept)
        {
            float distance;
            if (plane.Raycast(ray, out distance))
            {
                intercept = ray.GetPoint(distance);
                return true;
            }
            intercept = default(Vector3);
            return false;
        }

        /// <summary>
        /// When the high-res art's lerp completes, in either direction, UV syncing stops.
        /// </summary>
        void OnGalleryMeshLerp(object sender, LerpCompleteArgs args)
        {
            this.SafeStopCoroutine(
                ref GalleryArtMatchArtMeshUVCoroutine);
        }

        /// <summary>
        /// Hides the frame only when the finished lerp targeted 0, which is the fade started in
        /// restoreArtMeshPosition.
        /// </summary>
        void OnGalleryFrameLerp(object sender, LerpCompleteArgs args)
        {
            if (GalleryFrame.TargetConversion == 0)
            {
                GalleryFrame.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Each frame copies the art mesh's _MainTex offset and scale onto the high-res GalleryArt
        /// material, so the overlay crops exactly like the animating art beneath it. It ends when
        /// the art mesh is destroyed, after 10 seconds with a warning, at the loop condition, or
        /// when OnGalleryMeshLerp stops it.
        /// </summary>
        IEnumerator GalleryArtMatchArtMeshUV(MeshRenderer artMesh, Vector2 targetOffset, Vector2 targetScale)
        {
            float startTime = Time.time;
            Vector2 textureOffset;
            Vector2 textureScale;
            do
            {
                if (artMesh == null)
                {
                    break;
                }

                textureOffset = artMesh.material.GetTextureOffset("_MainTex");
                textureScale = artMesh.material.GetTextureScale("_MainTex");

                GalleryArt.material.SetTextureOffset("_MainTex", textureOffset);
                GalleryArt.material.SetTextureScale("_MainTex", textureScale);

                if (Time.time > startTime + 10)
                {
                    XDebug.LogWarning("Gallery zoom didn't reach expected uv: {0} and scale: {1} actual uv: {2} actual scale: {3}", targetOffset, targetScale, textureOffset, textureScale);
                    break;
                }

                yield return null;
            } while (textureOffset != targetOffset && textureScale != targetScale);
        }

        private static string GetArtFilename(GUID framingGuid)
        {
            FramingData framingData;
            if (ArtDatabase.Instance.FramingByGuid.TryGetValue(framingGuid, out framingData))
            {
                ArtData artData = ArtDatabase.Instance.GetArtData(framingData.art);
                if (artData != null)
                {
                    // Gallery path appends .jpg
                    return artData.@file + ".jpg";
                }
            }
            return null;
        }

        IEnumerator GalleryFullArt(GUID framingGuid, MeshRenderer artMesh, bool isFullArtTouchingSides)
        {
            // In the format, {0} receives the resolution and {1} the art filename; a null setting
            // falls back to a built-in format.
            string galleryUrlFormat = GlobalSingleton<ClientController>.Instance.GameSettings.GalleryUrlFormat ?? "http://10.1.10.100/gallery/{1}.jpg";

            // gallery resolution in pixels of the long dimension of the image, supports choosing a larger image for better quality
            int[] validResolutions = new int[] { 1024, 2048 };

            const float downloadRetinaFactor = 1.15f;    // providing larger image gives better quality but too large might waste network and decompression resources
            int resolution = validResolutions[0];
            int screenDimension = isFullArtTouchingSides ? Screen.width : Screen.height;
            // Walks from largest to smallest, keeping the smallest resolution whose 1.15× size
            // exceeds the screen dimension: 1080 gives 1024 (1080 < 1177.6), 1920 gives 2048 (1920
            // < 2355.2 but not < 1177.6); if none qualifies the first entry stays.
            for (int i = (validResolutions.Length - 1); i >= 0; --i)
            {
                if (screenDimension < validResolutions[i] * downloadRetinaFactor)
                {
                    resolution = validResolutions[i];
                }
            }

            // Without framing or art data there is nothing to fetch and the coroutine ends
            // quietly.
            string filename = GetArtFilename(framingGuid);
            if (filename == null)
            {
                yield break;
            }

            string url;
            try
            {
                // A malformed format string throws FormatException, which is logged and ends the
                // download.
                url = string.Format(galleryUrlFormat, resolution, filename);
            }
            catch (FormatException exception)
            {
                XDebug.LogWarning("Failed to format Gallery URL {0} {1} {2}: {3}", galleryUrlFormat, resolution, filename, exception);
                yield break;
            }

            // The finally block disposes both requests and nulls their fields on every exit inside
            // the coroutine, including the early yield breaks.
            try
            {
                // HEAD fetches only headers, used to decide whether the cached file is current
                // before paying for the full download.
                GalleryArtHeadRequest = UnityWebRequest.Head(url);
                yield return GalleryArtHeadRequest.SendWebRequest();

                // A network failure or non-2xx status leaves the low-res art in place; the cache
                // is not consulted in that case.
                if (GalleryArtHeadRequest.isNetworkError)
                {
                    XDebug.LogWarning("Failed to send HTTP HEAD to {0}: {1}", url, GalleryArtHeadRequest.error);
                    yield break;
                }
                if (GalleryArtHeadRequest.responseCode < 200 || GalleryArtHeadRequest.responseCode >= 300)
                {
                    XDebug.LogWarning("HTTP HEAD to {0} returned status code: {1} headers: {2}", url, GalleryArtHeadRequest.responseCode, FormatHeaders(GalleryArtHeadRequest.GetResponseHeaders()));
                    yield break;
                }

                Texture2D texture = null;

                // Cache files are kept per resolution under
                // PersistentDataPath/Gallery/<resolution>/<filename>, so 1024 and 2048 copies
                // never overwrite each other.
                string localPath = GetGalleryPath(framingGuid, resolution);

                if (!IsCachedGalleryArtCurrent(localPath, GalleryArtHeadRequest))
                {
                    GalleryArtGetRequest = UnityWebRequestTexture.GetTexture(url);
                    yield return GalleryArtGetRequest.SendWebRequest();

                    DownloadHandlerTexture downloadHandler = GalleryArtGetRequest.downloadHandler as DownloadHandlerTexture;
                    if (XDebug.Verify(downloadHandler != null))
                    {
                        // Last-Modified is read from the GET response so the cached file can be
                        // stamped with it; the next HEAD check then compares equal and counts the
                        // file as current.
                        bool hasLastModifiedTime;
                        DateTime lastModifiedTime;
                        {
                            hasLastModifiedTime = TryGetLastModified(GalleryArtGetRequest, out lastModifiedTime);
                        }

                        while (!downloadHandler.isDone && !GalleryArtGetRequest.isDone)
                        {
                            XDebug.Log("Waiting for downloader to finish downloading {0}", url);
                            yield return null;
                        }

                        // HTTP errors and non-2xx codes end without touching GalleryArt or the
                        // cache.
                        if (GalleryArtGetRequest.isHttpError)
                        {
                            XDebug.LogWarning("Failed to send HTTP GET to {0}: {1}, code: {2}", url, GalleryArtGetRequest.error, GalleryArtGetRequest.responseCode);
                            yield break;
                        }

                        if (GalleryArtGetRequest.responseCode < 200 || GalleryArtGetRequest.responseCode >= 300)
                        {
                            XDebug.LogWarning("HTTP GET to {0} returned status code: {1} headers: {2}", url, GalleryArtGetRequest.responseCode, FormatHeaders(GalleryArtGetRequest.GetResponseHeaders()));
                            yield break;
                        }

                        texture = downloadHandler.texture;

                        // Save to disk cache
                        FileSystem.VerifyDirectoryExists(FileSystem.GetDirectoryFromFilePath(localPath));

                        byte[] bytes = downloadHandler.data;
                        // The file is written asynchronously; the callback closes the stream and
                        // then, only if a Last-Modified was parsed, sets its write time, while the
                        // coroutine goes on to show the texture without waiting.
                        BufferedStream writer = new BufferedStream(new FileStream(localPath, FileMode.Create, FileAccess.Write));
                        writer.BeginWrite(bytes, 0, bytes.Length, delegate (IAsyncResult asyncResult)
                        {
                            writer.EndWrite(asyncResult);
                            writer.Close();
                            if (hasLastModifiedTime)
                            {
                                FileSystem.GetFileInfo(localPath).LastWriteTimeUtc = lastModifiedTime;
                            }
                        }, null);
                    }
                }
                else // if !IsCachedGalleryArtCurrent
                {
                    WWW fileLoader = new WWW(string.Format("file://{0}", localPath));
                    yield return fileLoader;
                    texture = fileLoader.textureNonReadable;
                }

                if (texture != null)
                {
                    // The previous high-res texture is destroyed before being replaced so textures
                    // from earlier views do not accumulate.
                    if (GalleryArt.material.mainTexture != null)
                    {
                        UnityEngine.Object.Destroy(GalleryArt.material.mainTexture);
                    }
                    // Clamp keeps edge pixels from wrapping when UVs reach 0 or 1.
                    texture.wrapMode = TextureWrapMode.Clamp;
                    GalleryArt.material.mainTexture = texture;

                    // GalleryArt takes the art mesh's layer and becomes its child with its local
                    // transform kept, so it sits on the art and moves with it, then fades from 0
                    // to 1.
                    GalleryArt.gameObject.layer = artMesh.gameObject.layer;
                    GalleryArt.transform.SetParent(artMesh.transform, false);
                    GalleryArt.gameObject.SetActive(true);
                    LerpToggle artToggle = GalleryArt.GetComponent<LerpToggle>();
                    artToggle.ConversionProportion = 0;
                    artToggle.LerpTo(1);

                    // UV syncing heads for the full texture (offset 0, scale 1), the same target
                    // the zoom animates the art mesh toward.
                    this.SafeStartSingleCoroutine(
                        ref GalleryArtMatchArtMeshUVCoroutine,
                        GalleryArtMatchArtMeshUV(
                            artMesh,
                            Vector2.zero,
                            Vector2.one));
                }
            }
            finally
            {
                if (GalleryArtHeadRequest != null)
                {
                    GalleryArtHeadRequest.Dispose();
                    GalleryArtHeadRequest = null;
                }
                if (GalleryArtGetRequest != null)
                {
                    GalleryArtGetRequest.Dispose();
                    GalleryArtGetRequest = null;
                }
            }
            // Cleared at the natural end so a later CancelGalleryFullArtCoroutine finds no
            // coroutine to stop.
            GalleryFullArtCoroutine = null;
        }

        /// <summary>
        /// Current only when the HEAD gives a parsable Content-Length and Last-Modified, the file
        /// exists, its length matches and the server time is not later than the file's write time;
        /// a missing or unparsable header always means a fresh download.
        /// </summary>
        private bool IsCachedGalleryArtCurrent(string localPath, UnityWebRequest headRequest)
        {
            string contentLength = headRequest.GetResponseHeader("content-length");
            int byteSize;
            if (!int.TryParse(contentLength, out byteSize))
            {
                XDebug.LogWarning("Failed to parse content-length {0} as int in HTTP HEAD to {1}", contentLength, headRequest.url);
                return false;
            }

            DateTime lastModifiedTime;
            if (!TryGetLastModified(headRequest, out lastModifiedTime))
            {
                return false;
            }

            if (FileSystem.FileExists(localPath))
            {
                FileInfo localFile = FileSystem.GetFileInfo(localPath);
                if ((byteSize == localFile.Length) &&
                    lastModifiedTime.ToUniversalTime() <= localFile.LastWriteTimeUtc)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null when the framing has no art, matching GetArtFilename.
        /// </summary>
        private string GetGalleryPath(GUID framingGuid, int resolution)
        {
            string filename = GetArtFilename(framingGuid);
            if (filename != null)
            {
                return FileSystem.PathCombine(FileSystem.PersistentDataPath, "Gallery", resolution.ToString(), filename);
            }
            return null;
        }

        /// <summary>
        /// A missing or empty header returns false quietly; a present but unparsable one also logs
        /// a warning. The out value is default(DateTime) on failure.
        /// </summary>
        private static bool TryGetLastModified(UnityWebRequest request, out DateTime lastModifiedTime)
        {
            lastModifiedTime = default(DateTime);
            String lastModified = request.GetResponseHeader("last-modified");
            if (!String.IsNullOrEmpty(lastModified))
            {
                if (DateTime.TryParse(lastModified, out lastModifiedTime))
                {
                    return true;
                }
                XDebug.LogWarning("Failed to parse last-modified: {0} as DateTime in HTTP {1} to {2}",
                    lastModified,
                    request.method,
                    request.url);
            }
            return false;
        }

        /// <summary>
        /// Builds a one-line log string like "a": "1", "b": "2" from the headers sorted with
        /// Algorithm.KeyValueCompare; null headers give an empty string after a failed Verify.
        /// </summary>
        private string FormatHeaders(Dictionary<string, string> headers)
        {
            StringBuilder sb = new StringBuilder();
            if (XDebug.Verify(headers != null))
            {
                var headerPairs = new List<KeyValuePair<string, string>>(headers);
                headerPairs.Sort(Algorithm.KeyValueCompare);
                bool isFirstPair = true;
                foreach (KeyValuePair<string, string> pair in headerPairs)
                {
                    if (!isFirstPair)
                    {
                        sb.Append(", ");
                    }
                    sb.AppendFormat("\"{0}\": \"{1}\"", pair.Key, pair.Value);
                    isFirstPair = false;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Stops the download coroutine and aborts and disposes any request it left open, since
        /// stopping mid-way leaves them in the fields.
        /// </summary>
        private void CancelGalleryFullArtCoroutine()
        {
            this.SafeStopCoroutine(ref GalleryFullArtCoroutine);
            SafeAbort(ref GalleryArtHeadRequest);
            SafeAbort(ref GalleryArtGetRequest);
        }

        /// <summary>
        /// Aborts only an unfinished request, always disposes it, and nulls the caller's field
        /// through ref so GalleryFullArt's finally block will not dispose it again.
        /// </summary>
        private void SafeAbort(ref UnityWebRequest request)
        {
            if (request != null)
            {
                if (!request.isDone)
                {
                    request.Abort();
                }
                request.Dispose();
                request = null;
            }
        }

        /// <summary>
        /// Both overloads close the gallery by clearing the modal state; the bool overload first
        /// sets whether the return animation takes zero time.
        /// </summary>
        public void GalleryEnd()
        {
            ModalStates.Instance.Clear(ModalState.Gallery, null);
        }

        public void GalleryEnd(bool immediate)
        {
            animImmediate = immediate;
            ModalStates.Instance.Clear(ModalState.Gallery, null);
        }

        /// <summary>
        /// Undoes Enable: stops the download and frame path, hides the Canvas, restores layer and
        /// colliders, shows the card and animates the art home. If the card's GameObject is gone
        /// there is nothing to animate, so the high-res art is detached and the finish runs at
        /// once. With no current card it returns, so a repeated call does nothing.
        /// </summary>
        public void OnGalleryEnd()
        {
            if (CurrentCard == null)
            {
                return;
            }

            CancelGalleryFullArtCoroutine();
            AnimPath.Cancel(GalleryFrame.gameObject);

            if (Canvas != null)
            {
                Canvas.SetGameObjectActive(false);
            }

            if (CurrentCard.GameObject != null)
            {
                AnimPath.Cancel(CurrentCard.ArtMesh.gameObject);
                CurrentCard.ArtMesh.gameObject.layer = OriginalArtMeshLayer;
                if (ColliderEnabled)
                {
                    CurrentCard.Collider.enabled = true;
                }
                if (GalleryButtonColliderEnabled)
                {
                    CurrentCard.GalleryButtonCollider.enabled = true;
                }
                CurrentCard.ShowCard(1.0f, true);
                restoreArtMeshPosition(CurrentCard, animImmediate ? 0 : GlobalSingleton<GameDatabase>.Instance.uiData.GalleryZoomSec);
            }
            else
            {
                // unparent - CurrentCard was destroyed.
                GalleryArt.transform.SetParent(overlayCamera.transform, false);
                finishedRestoreArtMeshPosition();
            }
            // The unzoom sound and OnDisabledCallback fire when the return starts, before
            // finishedRestoreArtMeshPosition clears CurrentCard.
            GlobalSingleton<AudioData>.Instance.GameplayCardUnzoom.Play2D(0f, -1f, 1f, 0f);

            if (OnDisabledCallback != null)
            {
                OnDisabledCallback();
            }
        }

        /// <summary>
        /// The destination comes from the card prefab's layout rather than the pose saved before
        /// the zoom, so the art lands in its default place under ArtMeshParent even if that parent
        /// moved meanwhile.
        /// </summary>
        void restoreArtMeshPosition(IGalleryCard card, float transitionSec)
        {
            MeshRenderer artMesh = card.ArtMesh;
            Transform artMeshParent = card.ArtMeshParent;

            // とりあえずギャラリー用 ArtMesh の親を置き変える.
            artMesh.transform.SetParent(artMeshParent, true);

            // Prefab からレイアウト用パラメーターを求める.
            IGalleryCard prefab = card.Prefab;
            Vector3 artpos = prefab.ArtMesh.transform.localPosition;
            Vector3 artsca = prefab.ArtMesh.transform.localScale;
            Quaternion artrot = prefab.ArtMesh.transform.localRotation;

            // 移動時補間の終点を求める.
            Vector3 destinationPosition = artMeshParent.TransformPoint(artpos);
            Quaternion destinationRotation = artMeshParent.rotation * artrot;
            Vector3 destinationScale = Vector3.Scale(artMeshParent.lossyScale, artsca);

            // マテリアルの補間終点も求めておく.
            Vector2 materialOffset;
            Vector2 materialScale;
            Texture2D portraitTexture = (Texture2D)artMesh.material.mainTexture;
            GUID framingGuid = card.Framing;
            // The return UVs are recomputed from the texture, framing and the card's
            // ArtInverseAspectRatio, so the art regains its card crop as it shrinks.
            ArtDatabase.Instance.GetMaterialOffsetScale(portraitTexture, framingGuid, card.ArtInverseAspectRatio, out materialOffset, out materialScale);

            // 移動開始.
            AnimPath.Animate(
                artMesh.gameObject,
                new List<AnimPath.Node>
                {
                    new AnimPath.Node(
                        artpos,
                        artrot,
                        artsca,
                        materialOffset, 
                        materialScale,
                        transitionSec)
                },
                () =>
                {
                    // 補間終了後は、その値の setter で座標を確定しておく.
                    artMesh.transform.localRotation = artrot;
                    artMesh.transform.localScale    = artsca;
                    artMesh.transform.localPosition = artpos;

                    // unparent - CurrentCard resumes at the end of the gallery zoom
                    GalleryArt.transform.SetParent(overlayCamera.transform, false);

                    revertArtMaterial(artMesh);
                    finishedRestoreArtMeshPosition();
                },
                // needed so card isn't destroyed when card is re-shown and AnimPath gameobject re-enabled
                AnimPath.PathFlags.CallFinishOnDestroy |
                AnimPath.PathFlags.CallFinishOnDisable |
                AnimPath.PathFlags.CallFinishOnCancel |
                AnimPath.PathFlags.CallFinishOnAppend  |
                AnimPath.PathFlags.DisallowAppend      |
                AnimPath.PathFlags.DestroyOnDisable    |   // remove AnimPath after to prevent card restore from reverting
                                                           // current state between onGalleryEnd and final lerping non-zero conversion
                AnimPath.PathFlags.PositionLocal       |   // position in local coordinates
                AnimPath.PathFlags.RotationLocal           // rotation in local coordinates
                );
            // The high-res art fades out while UV syncing runs toward the card crop, so it keeps
            // matching the art beneath as it disappears.
            GalleryArt.GetComponent<LerpToggle>().LerpTo(0);
            this.SafeStartSingleCoroutine(
                ref GalleryArtMatchArtMeshUVCoroutine,
                GalleryArtMatchArtMeshUV(
                    artMesh,
                    materialOffset,
                    materialScale));

            // The frame's target world scale is divided per axis by its parent's world scale to
            // give a local scale; e.g. 2×3×1 under a parent scaled 0.5 gives 4×6×2.
            Vector3 GalleryScaleUsingParentScale = new Vector3( destinationScale.x / GalleryFrame.transform.parent.lossyScale.x
                                                                , destinationScale.y / GalleryFrame.transform.parent.lossyScale.y
                                                                , destinationScale.z / GalleryFrame.transform.parent.lossyScale.z);

            // The frame path gets a world position 0.001 along world z from the art's destination,
            // while the art path uses local coordinates.
            Vector3 galleryDestinationPosition = destinationPosition 
                                                    + new Vector3( 0f, 0f, 0.001f );

            // OnGalleryFrameLerp hides the frame once this fade to 0 completes.
            GalleryFrame.LerpTo(0);
            AnimPath.Animate(
                GalleryFrame.gameObject,
                new List<AnimPath.Node>
                {
                    new AnimPath.Node(
                        galleryDestinationPosition,
                        destinationRotation,
                        GalleryScaleUsingParentScale,
                        transitionSec)
                });
        }

        /// <summary>
        /// Clearing CurrentCard makes IsActive false and lets Enable accept the next card;
        /// OnGalleryEndFinished then reports that the return is complete.
        /// </summary>
        private void finishedRestoreArtMeshPosition()
        {
            if (CurrentCard != null)
            {
                CurrentCard.OnGalleryShow(false);
                CurrentCard = null;
            }

            if (OnGalleryEndFinished != null)
            {
                OnGalleryEndFinished();
            }
        }
    }   // class GalleryController
}   // namespace BrisaTec.Ccg

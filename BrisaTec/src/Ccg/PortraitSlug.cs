/*
 * A selectable portrait tile. Init loads the art texture into a fresh copy of either the normal or
 * the locked material and shows or hides the lock icon. The State, Selected and Invalid setters
 * each run onUpdateState again, which picks one animator trigger and one border color from those
 * flags, each with its own priority order. The color goes to the border and both glows, while each
 * keeps its own alpha. The material copy belongs to the slug and is destroyed on the next Init and
 * in OnDestroy.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class PortraitSlug : MonoBehaviour, IPointerClickHandler, ISlug
    {
        public Animator animator;
        public SliceMaskedImage ArtImage;
        public Graphic Border;
        public Graphic BorderGlow;
        public Graphic BorderGlowInner;
        public Material ArtMaterial;
        public Material InvalidArtMaterial;
        public GameObject Lock;
        /// <summary>
        /// Set by Init from the unlocked flag. The border color reads it directly, and the animator
        /// sees it only through the Disabled state that Init sets alongside.
        /// </summary>
        public bool IsLocked = false;

        private GUID portraitArt;
        /// <summary>
        /// Per-slug copy of ArtMaterial or InvalidArtMaterial, so setting its texture does not
        /// change the shared material asset.
        /// </summary>
        private Material ArtMaterialInstance;


        public GameObject GameObject { get { return this.gameObject; } }
        public Transform Transform { get { return this.transform; } }

        public GUID Art { get { return this.portraitArt; } }

        private void OnDestroy()
        {
            MonoBehaviourUtil.SafeDestroyObject(ref this.ArtMaterialInstance);
        }

        public void Init(PortraitSelectionUi container, GUID art, bool unlocked) 
        {
            this.IsLocked = !unlocked;
            // The State setter runs onUpdateState at once. IsLocked is already assigned above it,
            // so the border picks the locked color right away.
            this.State = unlocked ? SlugState.Normal : SlugState.Disabled;

            this.portraitArt = art;

            if (XDebug.Verify(this.ArtImage != null))
            {
                Texture2D texture2D = CardUtil.LoadTexture(this.portraitArt, ArtTextureQuality.Default);
                
                // Destroys any copy from an earlier Init before making a new one, so calling Init
                // again does not leak materials.
                MonoBehaviourUtil.SafeDestroyObject(ref this.ArtMaterialInstance);
                if (this.IsLocked)
                {
                    this.ArtMaterialInstance = Object.Instantiate<Material>(this.InvalidArtMaterial);
                }
                else
                {
                    this.ArtMaterialInstance = Object.Instantiate<Material>(this.ArtMaterial);
                }

                // Valid art goes through ArtDatabase, which sets the texture together with an
                // offset and scale. GUID.Invalid only puts the texture on _BackTex.
                if (this.portraitArt != GUID.Invalid)
                {
                    ArtDatabase.Instance.SetMaterialTextureOffsetScale(
                            sliceMaskedImage_BackTexID, 
                            this.ArtMaterialInstance,
                            texture2D, 
                            this.portraitArt, 
                            1f);
                }
                else
                {
                    this.ArtMaterialInstance.SetTexture(sliceMaskedImage_BackTexID, texture2D);
                }

                this.ArtImage.material = this.ArtMaterialInstance;
            }

            if (XDebug.Verify(this.Lock != null))
            {
                this.Lock.SetActive(this.IsLocked);
            }
        }

        /// <summary>
        /// Highlighted is not a flag of its own but one value of State.
        /// </summary>
        private bool Highlighted
        {
            get { return this._State == SlugState.Highlighted; }
        }

        private SlugState _State = SlugState.Normal;
        public SlugState State
        {
            get { return this._State; }

            set
            {
                this._State = value;
                this.onUpdateState();
            }
        }

        /// <summary>
        /// All default to fully transparent black. Only their RGB is ever used, because
        /// onUpdateState keeps each graphic's existing alpha.
        /// </summary>
        public UnityEngine.Color BorderColorSelected = new UnityEngine.Color(0.0f, 0.0f, 0.0f, 0.0f);
        public UnityEngine.Color BorderColorHighlight = new UnityEngine.Color(0.0f, 0.0f, 0.0f, 0.0f);
        public UnityEngine.Color BorderColorNormal = new UnityEngine.Color(0.0f, 0.0f, 0.0f, 0.0f);
        public UnityEngine.Color BorderColorInvalid = new UnityEngine.Color(0.0f, 0.0f, 0.0f, 0.0f);
        public UnityEngine.Color BorderColorLocked = new UnityEngine.Color(0.0f, 0.0f, 0.0f, 0.0f);

        private static readonly int AnimatorTriggerSelected = Animator.StringToHash("Selected");
        private static readonly int AnimatorTriggerInvalid = Animator.StringToHash("Invalid");
        private static readonly int AnimatorTriggerHighlighted = Animator.StringToHash("Highlighted");
        private static readonly int AnimatorTriggerNormal = Animator.StringToHash("Normal");
        private static readonly int AnimatorTriggerDisabled = Animator.StringToHash("Disabled");
        /// <summary>
        /// Shader property id of the slice-masked image's back texture, which receives the portrait
        /// art.
        /// </summary>
        private static int sliceMaskedImage_BackTexID = Shader.PropertyToID("_BackTex");

        public bool Selected
        {
            get
            {
                return this._Selected;
            }

            set
            {
                this._Selected = value;
                this.onUpdateState();
            }
        }

        private bool _Selected = false;

        public bool Invalid
        {
            get
            {
                return this._Invalid;
            }

            set
            {
                this._Invalid = value;
                this.onUpdateState();
            }
        }

        private bool _Invalid = false;

        /// <summary>
        /// Resets all five triggers first, so one left over from an earlier change cannot fire
        /// after a newer one. It then sets exactly one, in this order: Selected, Highlighted,
        /// Invalid, then Disabled or Normal from State. Nothing happens while the animator is
        /// inactive, and OnEnable catches up later.
        /// </summary>
        private void updateAnimationState()
        {
            if (this.animator != null && this.animator.isActiveAndEnabled == true)
            {
                this.animator.ResetTrigger(AnimatorTriggerSelected);
                this.animator.ResetTrigger(AnimatorTriggerInvalid);
                this.animator.ResetTrigger(AnimatorTriggerDisabled);
                this.animator.ResetTrigger(AnimatorTriggerNormal);
                this.animator.ResetTrigger(AnimatorTriggerHighlighted);

                if (this.Selected == true)
                {
                    this.animator.SetTrigger(AnimatorTriggerSelected);
                }
                else if (this.Highlighted == true)
                {
                    this.animator.SetTrigger(AnimatorTriggerHighlighted);
                }
                else if (this.Invalid == true)
                {
                    this.animator.SetTrigger(AnimatorTriggerInvalid);
                }
                else
                {
                    // State Highlighted is already handled above and never reaches this switch, so
                    // it shares the Normal case here.
                    switch (this._State)
                    {
                        case SlugState.Disabled:
                            this.animator.SetTrigger(AnimatorTriggerDisabled);
                            break;
                        case SlugState.Highlighted:
                        case SlugState.Normal:
                            this.animator.SetTrigger(AnimatorTriggerNormal);
                            break;
                    } 
                }
            }
        }

        protected virtual void onUpdateState()
        {
            this.updateAnimationState();

            // The border uses a different priority from the animator: Invalid, then locked, then
            // Selected, then Highlighted, otherwise Normal. E.g. a locked slug that is also
            // selected gets the locked border but the Selected trigger.
            Color color = this.BorderColorNormal;
            if (this.Invalid)
            {
                color = this.BorderColorInvalid;
            }
            else if (this.IsLocked)
            {
                color = this.BorderColorLocked;
            } 
            else if (this.Selected)
            {
                color = this.BorderColorSelected;
            }
            else if (this.Highlighted)
            {
                color = this.BorderColorHighlight;
            }

            if (XDebug.Verify(this.Border != null))
            {
                // Only RGB comes from the chosen color; each graphic keeps its current alpha.
                this.Border.color = new Color(color.r, color.g, color.b, this.Border.color.a);
            }
            if (XDebug.Verify(this.BorderGlow != null))
            {
                this.BorderGlow.color = new Color(color.r, color.g, color.b, this.BorderGlow.color.a);
            }
            if (XDebug.Verify(this.BorderGlowInner != null))
            {
                this.BorderGlowInner.color = new Color(color.r, color.g, color.b, this.BorderGlowInner.color.a);
            }
        }

        private void OnEnable()
        {
            // Refresh the state when the slug becomes enabled, so that its animation trigger
            // matches the current state even if it changed while the slug was disabled.
            this.onUpdateState();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
        }
    }
}

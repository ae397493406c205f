/*
 * Shows one puzzle entry in a scrollable list. Init stores the owning panel and the puzzle data,
 * loads the art texture into the raw image, sets the localized title and shows a lock icon, a
 * check icon or no status icon. The visual state is an enum whose integer value goes to the
 * Animator's "State" parameter whenever State is set and again on enable. Pointer enter and exit
 * events are passed to the owning panel.
 */
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class PuzzleSlug : XScrollListItem
    {
        #region Fields

        /// <summary>
        /// Hashed once and shared by all slugs, so each state change skips the string-to-id
        /// conversion.
        /// </summary>
        private static int AnimatorParamState = Animator.StringToHash("State");
        private SlugState _State = SlugState.Normal;

        #endregion

        #region Public Properties

        public PuzzlePanel Panel { get; private set; }
        public bool IsComplete { get; set; }
        public bool IsLocked { get; set; }

        public PuzzleData Data { get; private set; }
        public GUID Guid { get { return Data.guid; } }
        public GUID Art { get { return Data.art; } }
        public string Title { get { return Localization.Get(Data.name); } }

        private bool Selected { get { return _State == SlugState.Highlighted; } }

        public void Init(PuzzlePanel panel, PuzzleData data, bool unlocked, bool complete)
        {
            Panel = panel;
            Data = data;
            IsLocked = !unlocked;
            IsComplete = complete;

            // Locked puzzles use the panel's invalid-art material; a null material leaves the
            // image's current material in place.
            var material = IsLocked ? panel.InvalidArtMaterial : panel.ArtMaterial;
            // The slug and all its children take the layer of the object it was parented under.
            CcgUtil.SetLayerRecursively(gameObject, transform.parent.gameObject.layer);
            Texture2D artTexture = CardUtil.LoadTexture(Art, ArtTextureQuality.Default);
            if (XDebug.Verify(ArtImage != null))
            {
                ArtImage.texture = artTexture;
                ArtImage.uvRect = ArtDatabase.Instance.GetUVRect(Art, artTexture);
                ArtImage.color = Color.white;
                if (material != null)
                {
                    ArtImage.material = material;
                }
            }
            if (XDebug.Verify(TitleText != null))
            {
                TitleText.text = Title;
            }
            if (XDebug.Verify(Status != null))
            {
                // Locked takes precedence, so a puzzle that is both locked and complete shows the
                // lock.
                if (IsLocked)
                {
                    Status.gameObject.SetActive(true);
                    Status.sprite = Panel.LockImage;
                }
                else if (IsComplete)
                {
                    Status.gameObject.SetActive(true);
                    Status.sprite = Panel.CheckImage;
                }
                else
                {
                    Status.gameObject.SetActive(false);
                }
            }
            // Unlocked slugs start in Normal, locked ones in Disabled.
            State = unlocked ? SlugState.Normal : SlugState.Disabled;
        }

        public SlugState State
        {
            get
            {
                return _State;
            }
            set
            {
                _State = value;
                onUpdateState();
            }
        }

        /// <summary>
        /// Sends the enum's integer value, but skips it when there is no Animator or the object is
        /// inactive; OnEnable sends it again for that reason.
        /// </summary>
        protected virtual void onUpdateState()
        {
            if (Animator != null && this.gameObject.activeSelf)
            {
                Animator.SetInteger(AnimatorParamState, (int)State);
            }
        }

        #endregion

        #region Fields

        public Image Status;
        public Text TitleText;
        public RawImage ArtImage;
        public Animator Animator;

        #endregion

        #region Unity Interface

        protected override void OnEnable()
        {
            onUpdateState();
        }

        /// <summary>
        /// Hover handling belongs to the panel, which receives this slug; without a panel nothing
        /// happens.
        /// </summary>
        public override void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (XDebug.Verify(Panel != null))
                Panel.OnPointerEnter(this);
        }

        public override void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (XDebug.Verify(Panel != null))
                Panel.OnPointerExit(this);
        }

        #endregion
    }
}

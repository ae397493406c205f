/*
 * Shows one card back entry in the picker: its art on a renderer and a lock marker when the entry
 * is not unlocked. Init sets the card back and the lock state together. SetCardback changes only
 * the card back and leaves the lock as it is, which is how the picker's preview is updated.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class CardbackSlug : MonoBehaviour, ISlug
    {
        private SlugState _State = SlugState.Normal;

        public DeckCardback Cardback;
        public Renderer Art;

        public GameObject Lock;

        public bool IsLocked;

        private bool _Selected;

        private bool _Invalid;

        public GameObject GameObject
        {
            get { return gameObject; }
        }

        public Transform Transform
        {
            get { return transform; }
        }

        /// <summary>
        /// The setters for State, Selected and Invalid only store their value and call
        /// onUpdateState, which returns without doing anything.
        /// </summary>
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

        public bool Selected
        {
            get
            {
                return _Selected;
            }

            set
            {
                _Selected = value;
                onUpdateState();
            }
        }

        public bool Invalid
        {
            get
            {
                return _Invalid;
            }

            set
            {
                _Invalid = value;

                onUpdateState();
            }
        }

        private void onUpdateState()
        {
            return;
        }

        public void Start()
        {
            // This applies IsLocked again at startup, so a value set before Start is reflected on
            // the lock marker.
            if (Lock != null)
            {
                Lock.SetActive(IsLocked);
            }
        }

        public void Init(DeckCardback cardback, bool unlocked)
        {
            Cardback = cardback;
            IsLocked = !unlocked;

            if (Art == null)
            {
                // Without an assigned Art, the renderer on the same object is used instead.
                Art = GetComponent<Renderer>();
            }

            CardUtil.SetupCardback(cardback, Art);

            if (XDebug.Verify(Lock != null))
            {
                Lock.SetActive(IsLocked);
            }
        }

        public void SetCardback(DeckCardback cardback)
        {
            Cardback = cardback;
            CardUtil.SetupCardback(cardback, Art);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
        }
    }
}

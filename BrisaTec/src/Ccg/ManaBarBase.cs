/*
 * Base behaviour for one player's mana bar UI. Init binds the player and its mana bubble and
 * tooltip. It also borrows the drop zone, hit zone and animator from the player's burn indicator
 * when they are not set. UpdateMana pushes counts to the bubble and stores the latest gems, unused
 * and temp counts per mana type, which subclasses read as the previous state before calling it.
 * Play-phase and burn events drive animator triggers and refresh the bubble's burn state, and
 * UpdateDragDrop switches raycasts while a card is dragged.
 */
using BrisaTec.Util;
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public class ManaBarBase : MonoBehaviour, IBeginPlayPhaseHandler, IEventSystemHandler, IEndPlayPhaseHandler
    {
        /// <summary>
        /// Passed on to the bubble and gems to choose effects; ManaBar suppresses unused-gem flares
        /// on Burn.
        /// </summary>
        public enum RefreshCause
        {
            PredictiveBurn,
            Burn,
            AddGems,
            Refresh,
            PayCost,
            Destroy,
        }

        protected Player player;
        public ManaBubble ManaBubble { get; private set; }
        public RectTransform HitZone;
        public ManaBarDropZone dropZone;
        public Animator Animator;
        public ManaBarTooltip ManaBarTooltipZone;
        public Color[] FlareColors = new Color[ManaTypes.TotalManaTypes];
        public ManaBarGem GemPrefab;
        public Sprite FlareSprite;
        public Sprite GlowSprite;

        /// <summary>
        /// Indexed by (int)ManaType and written only in UpdateMana; gems is the total and mana the
        /// unused part, so gems minus mana is used.
        /// </summary>
        protected readonly int[] gems = new int[ManaTypes.TotalManaTypes];
        protected readonly int[] mana = new int[ManaTypes.TotalManaTypes];
        /// <summary>
        /// Zeroed whenever UpdateMana receives no temp array.
        /// </summary>
        protected readonly int[] temp = new int[ManaTypes.TotalManaTypes];

        /// <summary>
        /// Parameter hashes are computed once so animator calls avoid string lookups.
        /// </summary>
        private static readonly int AnimatorParamBeginTurn = Animator.StringToHash("BeginTurn");
        private static readonly int AnimatorParamCanBurn = Animator.StringToHash("CanBurn");
        private static readonly int AnimatorParamUnthreatenBurn = Animator.StringToHash("UnthreatenBurn");
        private static readonly int AnimatorParamThreatenBurn = Animator.StringToHash("ThreatenBurn");
        private static readonly int AnimatorParamBeginBurn = Animator.StringToHash("BeginBurn");
        private static readonly int AnimatorParamEndTurn = Animator.StringToHash("EndTurn");

        public bool HasDropZone
        {
            get { return dropZone != null; }
        }

        public bool IsDragging
        {
            get
            {
                // True while the drop zone holds the id of a card captured on pointer enter.
                return dropZone != null && dropZone.CapturedCardIid != IID.Invalid;
            }
        }

        /// <summary>
        /// Owner and Controller both return the bound player.
        /// </summary>
        public Player Owner
        {
            get { return player; }
        }

        public Player Controller
        {
            get { return player; }
        }

        public void Awake()
        {
        }

        /// <summary>
        /// Inspector-assigned references win, because the burn indicator only fills fields that are
        /// still null. The drop zone is initialised after that fallback so a borrowed zone also
        /// learns the team. The final UpdateDragDrop(false) resets raycasts to the not-dragging
        /// state.
        /// </summary>
        public virtual void Init(Player player)
        {
            this.player = player;
            this.ManaBubble = player.ManaBubble;
            if (XDebug.Verify(ManaBubble != null))
            {
                ManaBubble.Init(this);
            }

            if (ManaBarTooltipZone != null)
            {
                ManaBarTooltipZone.Init(this);
            }

            if (player.BurnHealthIndicator != null)
            {
                if (dropZone == null)
                {
                    dropZone = player.BurnHealthIndicator.DropZone;
                }

                if (HitZone == null)
                {
                    HitZone = player.BurnHealthIndicator.HitZone;
                }

                if (Animator == null)
                {
                    Animator = player.BurnHealthIndicator.Animator;
                }
            }

            if (dropZone != null)
            {
                dropZone.Init(player);
            }

            UpdateDragDrop(false);
        }

        public void Show(bool visible)
        {
            gameObject.SetActive(visible);
        }

        /// <summary>
        /// Static and lazily built, so it is shared by all bars and filled from the display order
        /// on first use.
        /// </summary>
        private static int[] manaDisplayOrder;

        /// <summary>
        /// Gets the correct sort order for drawing mana symbols on and off the UI.
        /// </summary>
        /// <param name="manaType">The mana symbol for which to get the sort order.</param>
        /// <returns>The sort order of the mana type.</returns>
        /// <remarks>I hope to get rid of colorless anyways, so I'm just making this an array.</remarks>
        public static int GetManaDisplayOrder(ManaType manaType)
        {
            // Reverse lookup from type index to display position: if the order lists type 3 then
            // type 1, the table holds [3] = 0 and [1] = 1. Types not listed keep the default 0.
            if (manaDisplayOrder == null)
            {
                // Init display order reverse lookup table.
                manaDisplayOrder = new int[ManaTypes.TotalManaTypes];
                for (int order = 0; order < GameDatabase.UiData.ManaDisplayOrder.Length; ++order)
                {
                    ManaType manaTypeI = GameDatabase.UiData.ManaDisplayOrder[order];
                    manaDisplayOrder[(int)manaTypeI] = order;
                }
            }

            // Types past the table return -1, which sorts before every listed type.
            if ((int)manaType >= manaDisplayOrder.Length)
            {
                return -1;
            }

            return manaDisplayOrder[(int)manaType];
        }

        /// <summary>
        /// Pending threaten triggers are reset first so they do not play after the burn animation
        /// starts. Drag state is reset only when a card is given.
        /// </summary>
        public void OnBurned(Card card)
        {
            if (Animator != null)
            {
                Animator.ResetTrigger(AnimatorParamUnthreatenBurn);
                Animator.ResetTrigger(AnimatorParamThreatenBurn);
                Animator.SetTrigger(AnimatorParamBeginBurn);
            }

            if (card != null)
            {
                UpdateDragDrop(false);
            }

            if (XDebug.Verify(ManaBubble != null))
            {
                ManaBubble.UpdateCanBurn();
            }
        }

        /// <summary>
        /// Each request resets the opposite trigger so only the latest threaten state stays queued.
        /// </summary>
        public void ThreatenBurn(bool value)
        {
            if (Animator != null)
            {
                if (value)
                {
                    Animator.ResetTrigger(AnimatorParamUnthreatenBurn);
                    Animator.SetTrigger(AnimatorParamThreatenBurn);
                }
                else
                {
                    Animator.ResetTrigger(AnimatorParamThreatenBurn);
                    Animator.SetTrigger(AnimatorParamUnthreatenBurn);
                }
            }
        }

        /// <summary>
        /// The animator changes only on this player's turn, but the bubble's burn state is
        /// refreshed every time.
        /// </summary>
        public void OnBeginPlayPhase(bool resume)
        {
            if (player.IsCurrentTurn && Animator != null)
            {
                Animator.ResetTrigger(AnimatorParamEndTurn);
                Animator.ResetTrigger(AnimatorParamThreatenBurn);
                Animator.ResetTrigger(AnimatorParamUnthreatenBurn);
                Animator.SetTrigger(AnimatorParamBeginTurn);
                Animator.SetBool(AnimatorParamCanBurn, player.IsCurrentTurn && player.CanBurn);
            }

            if (XDebug.Verify(ManaBubble != null))
            {
                ManaBubble.UpdateCanBurn();
            }
        }

        /// <summary>
        /// Turns the drop zone off, clears start-of-turn and burn triggers, then plays unthreaten
        /// and end-turn.
        /// </summary>
        public void OnEndPlayPhase()
        {
            UpdateDragDrop(false);

            if (Animator != null)
            {
                Animator.ResetTrigger(AnimatorParamBeginTurn);
                Animator.ResetTrigger(AnimatorParamThreatenBurn);
                Animator.ResetTrigger(AnimatorParamBeginBurn);
                Animator.SetTrigger(AnimatorParamUnthreatenBurn);
                Animator.SetTrigger(AnimatorParamEndTurn);
                Animator.SetBool(AnimatorParamCanBurn, player.IsCurrentTurn && player.CanBurn);
            }

            if (XDebug.Verify(ManaBubble != null))
            {
                ManaBubble.UpdateCanBurn();
            }
        }

        public void OnAddCardToHand()
        {
            if (ManaBubble != null)
            {
                ManaBubble.UpdateCanBurn();
            }
        }

        /// <summary>
        /// Hit-tests the mouse against HitZone using the main camera, and returns false when there
        /// is no hit zone.
        /// </summary>
        public bool IsPointerInside()
        {
            if (HitZone == null)
            {
                return false;
            }

            return RectTransformUtility.RectangleContainsScreenPoint(HitZone, Input.mousePosition, Camera.main);
        }

        /// <summary>
        /// While a card is dragged, the drop zone is told to accept it and raycasts on the tooltip,
        /// bubble and power display are switched off; the reverse happens when dragCard is false.
        /// </summary>
        public void UpdateDragDrop(bool dragCard)
        {
            dropZone?.UpdateDragDrop(dragCard);
			ManaBarTooltipZone?.EnableRaycast(!dragCard);
			ManaBubble?.EnableRaycast(!dragCard);
			Controller?.Power?.EnableRaycast(!dragCard);
        }

        /// <summary>
        /// Only cards whose owner's mana bar is this one qualify.
        /// </summary>
        public bool CanReactToCard(Card card)
        {
            return card != null && card.Owner.ManaBar == this;
        }

        public bool CanBeSelected()
        {
            return !ModalStates.Instance.IsSelectionDisabled() && !SceneSingleton<TargetingController>.Instance.IsTargeting && player.IsUiEnabled;
        }

        /// <summary>
        /// The bubble shows unused plus temp Clear mana against total Clear gems. Example: mana 2,
        /// temp 1 and gems 4 gives SetCount(cause, 3, 4). This happens before the arrays are copied
        /// into the fields.
        /// </summary>
        public virtual void UpdateMana(RefreshCause refreshCause, int[] gems, int[] mana, int[] temp)
        {
            if (XDebug.Verify(ManaBubble != null))
            {
                int displayCountValue = mana[(int)ManaType.Clear];

                if (temp != null)
                {
                    displayCountValue += temp[(int)ManaType.Clear];
                }

                ManaBubble.SetCount(refreshCause, displayCountValue, gems[(int)ManaType.Clear]);
            }

            gems.CopyTo(this.gems, 0);
            mana.CopyTo(this.mana, 0);

            if (temp != null)
            {
                temp.CopyTo(this.temp, 0);
            }
            else
            {
                this.temp.Fill(0);
            }

            if (player.IsCurrentTurn && Animator != null)
            {
                // CanBurn is refreshed only on the owner's turn, when the animator shows burn
                // state.
                Animator.SetBool(AnimatorParamCanBurn, player.IsCurrentTurn && player.CanBurn);
            }

            if (XDebug.Verify(ManaBubble != null))
            {
                ManaBubble.UpdateCanBurn();
            }
        }

        public virtual void InitGlows(Card card)
        {

        }

        public virtual void ClearGlows()
        {

        }

        /// <summary>
        /// Falls back to a placeholder when there is no player or name.
        /// </summary>
        public override string ToString()
        {
            string playerName = "UnknownPlayer";
            if (player != null && player.Name != null)
            {
                playerName = player.Name;
            }

            return string.Format("ManaBar({0})", playerName);
        }
    }
}

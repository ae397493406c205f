/*
 * Drives one player's end-turn button. Init binds the player and sets the label, Start caches the
 * Animator and XButton on this object, and Update polls the game controller every frame to set
 * interactability, timer visuals and animator parameters. During the owner's turn, the ring, bonus
 * fill and clock hand follow elapsed and remaining turn time. Otherwise they show a full ring and
 * the whole bonus. Clicks pass the same enabled check before ending the turn, or, in a Puzzle
 * match, handing the click to Puzzle. Update does nothing until Init has bound a player.
 */
using BrisaTec.Util;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class EndTurnButton : MonoBehaviour
    {
        // internal
        private Player player;
        public Transform ClockRotationTransform;
        public Image BonusFillImage;
        public TMPro.TextMeshProUGUI Text;
        public Image TimerRing;

        // local
        private Animator animator;
        private XButton button;

        // static
        private static readonly int AnimatorParamTimeRemaining = Animator.StringToHash("Time Remaining");
        private static readonly int AnimatorParamOwnersTurn = Animator.StringToHash("Owners Turn");
        private static readonly int AnimatorParamVisible = Animator.StringToHash("Visible");
        private static readonly int AnimatorParamSoftEndTurn = Animator.StringToHash("Soft EndTurn");
        private static readonly int AnimatorParamHasTurnTimer = Animator.StringToHash("Has Turn Timer");

        //
        // public accessors

        public Player Player
        {
            get { return player; }
        }

        //
        // public functions

        public void Init(Player player)
        {
            this.player = player;

            // verify required fields
            if (XDebug.Verify(Text != null))
            {
                // The label key is chosen by match type, which lines up with OnButtonClick
                // restarting the puzzle instead of ending the turn.
                string localStr = (GameController.Instance.MatchType == MatchType.Puzzle ? "RETRY" : "END TURN");
                Text.text = Localization.Get(localStr);
            }
        }

        //
        // MonoBehaviour functions

        public void Start()
        {
            animator = GetComponent<Animator>();
            button = GetComponent<XButton>();
        }

        public void Update()
        {
            if (GameController.IsGameValid == false || this.Player == null)
                return;

            // Interactability is recomputed every frame, so it follows turn, tutorial and
            // end-turn-stage changes without any events.
            button.interactable = shouldAppearEnabled();

            bool visible = shouldBeVisible();
            bool hasTurnTimer = GameController.Instance.GetTurnTimeInfo(player.PlayerIdx, out float totalTime, out float bonusTime, out var timerId);
            // maxTime is the whole budget of base time plus bonus; for example, 60 s of turn time
            // and 15 s of bonus give 75.
            float maxTime = totalTime + bonusTime;

            if (visible && hasTurnTimer)
            {
                if (player.IsCurrentTurn)
                {
                    var elapsed = GameController.Instance.GetTurnTimeElapsed();
                    var remaining = GameController.Instance.GetTurnTimeRemaining();

                    // Bonus only drains once elapsed passes the base time. With totalTime 60,
                    // bonusTime 15 and elapsed 66, bonusElapsed is 6 and bonusRemaining is 9.
                    // Before 60 s it stays 0, and the clamp stops it at 15.
                    float bonusElapsed = Mathf.Clamp(elapsed - totalTime, 0, bonusTime);
                    float bonusRemaining = Mathf.Max(0, bonusTime - bonusElapsed);

                    if (TimerRing != null)
                        TimerRing.fillAmount = XMath.LerpRef(1, 0, elapsed, 0, maxTime);

                    if (BonusFillImage != null)
                        BonusFillImage.fillAmount = XMath.LerpRef(0, 1, bonusRemaining, 0, maxTime);

                    if (ClockRotationTransform != null)
                    {
                        var zRot = XMath.LerpRef(0, 360, remaining, 0, maxTime);
                        ClockRotationTransform.localEulerAngles = new Vector3(ClockRotationTransform.localEulerAngles.x,
                                                                              ClockRotationTransform.localEulerAngles.y,
                                                                              zRot);
                    }

                    animator.SetFloat(AnimatorParamTimeRemaining, remaining);
                }
                else // show remaining bonus on opponents end turn button
                {
                    // On the opponent's turn nothing drains for this player, so the ring is full
                    // and the bonus fill is computed from the whole bonusTime.
                    if (TimerRing != null)
                        TimerRing.fillAmount = 1.0f;

                    if (BonusFillImage != null)
                        BonusFillImage.fillAmount = XMath.LerpRef(0, 1, bonusTime, 0, maxTime);

                    // A fixed 1000 goes to Time Remaining whenever this player's countdown is not
                    // running.
                    animator.SetFloat(AnimatorParamTimeRemaining, 1000);
                }
            }
            else
            {
                // With no visible timer the visuals are reset: a full ring, an empty bonus fill,
                // and the clock hand at zero rotation.
                if (TimerRing != null)
                    TimerRing.fillAmount = 1.0f;

                if (BonusFillImage != null)
                    BonusFillImage.fillAmount = 0;

                if (ClockRotationTransform != null)
                    ClockRotationTransform.localEulerAngles = new Vector3(ClockRotationTransform.localEulerAngles.x, ClockRotationTransform.localEulerAngles.y, 0);

                animator.SetFloat(AnimatorParamTimeRemaining, 1000);
            }

            animator.SetBool(AnimatorParamVisible, visible);
            // Has Turn Timer is set only when the button is also visible, so a hidden button never
            // reports timer state.
            animator.SetBool(AnimatorParamHasTurnTimer, visible && hasTurnTimer);
            animator.SetBool(AnimatorParamOwnersTurn, player.IsCurrentTurn);
            animator.SetBool(AnimatorParamSoftEndTurn, player.EndTurnReady);
        }

        public void OnButtonClick()
        {
            // The enabled check is repeated here instead of relying on the interactable flag that
            // Update set.
            if (shouldAppearEnabled())
            {
                if (GameController.Instance.CanEndTurn())
                {
                    // If the tutorial shows an end-turn reminder, that consumes the click and the
                    // turn does not end.
                    if (TutorialController.ShowEndTurnReminder())
                        return;

                    // In a Puzzle, the button turns RETRY and RESTARTS the Puzzle
                    if (GameController.Instance.MatchType == MatchType.Puzzle)
                        Puzzle.OnClickEndTurn(player.PlayerIdx);
                    else
                        GameController.Instance.EndTurn(player.PlayerIdx);
                }
            }
        }

        private bool shouldBeVisible()
        {
            // Visible when a player is bound and any of these holds: the player has a turn timer,
            // the player's UI is enabled, or a valid four-player game is running.
            return (player != null &&
                   (GameController.Instance.HasTurnTimer(player.Index) ||            // turn timer
                    player.IsUiEnabled ||
                   (GameController.IsGameValid && GameController.Instance.IsFourPlayer)));  // 4P stream;
        }

        private bool shouldAppearEnabled()
        {
            // Each failed check returns false at once. The button is enabled only when both game
            // and tutorial allow ending, the turn has begun, it is this player's turn with UI
            // enabled, and EndTurnStage is still None.
            if (player == null || GameController.Instance.CanEndTurn() == false || TutorialController.CanEndTurn() == false)
                return false;

            if (!GameController.Instance.HasTurnBegun)
                return false;

            if (!player.IsCurrentTurn || !player.IsUiEnabled)
                return false;

            if (player.EndTurnStage != EndTurnStage.None)
                return false;

            return true;
        }
    }
}

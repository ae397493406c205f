/*
 * Lets a player act outside their own turn. The card effect pushes a PlayCardOutOfTurnPhaseState
 * for the acting player onto the game's phase-state stack, and the static methods then drive that
 * phase. ActivatePhaseState starts the state once while it is still pending and, in a presented
 * game, shows the Skip panel and decision timer through Present. ApplyAction validates each
 * incoming out-of-turn action against the top phase state, applies the cast, summon or lane
 * enchant if one was chosen, and pops the state, which ends the phase. View work is queued as
 * sequenced callbacks that look players up by index.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class PlayCardOutOfTurnEffect : CardEffect
    {
        /// <summary>
        /// The target only has to be a player, because the phase state records the acting player,
        /// not the targeted one.
        /// </summary>
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyPlayer;

        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            return InternalActivate(ref context, ability, effectIndex, perform: false).Error == null;
        }

        public override ActivationResult Activate(ref SActivationContext context,  SCardAbility ability, int effectIndex)
        {
            return InternalActivate(ref context, ability, effectIndex, perform:true);
        }
        
        /// <summary>
        /// Shared by CanTarget and Activate. With perform false it returns Success at the first
        /// player target, before anything changes. With perform true it pushes one phase state per
        /// player target. An empty target list falls through and returns the NoTargets result
        /// unchanged.
        /// </summary>
        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
        {
            // A missing or finished game ends the activation early with a GameOver result and no
            // message.
            if(context.sgame == null || context.sgame.IsGameOver)
            {
                return new ActivationResult(ActivationResultType.GameOver, null);
            }
            
            // The result starts as NoTargets and becomes Success only after a phase state has been
            // pushed. Stealth fields are filled from the actor before any target is examined.
            var result = new ActivationResult(ActivationResultType.NoTargets);
            CardEffect.InitializeActivationResultStealth(ref result, context.sactor, ability);
            var targets = context.GetTargets();
            foreach(var target in targets)
            {
                if (target is SPlayer splayer)
                {
                    // The phase is opened for the player acting in the context, whichever player
                    // was targeted.
                    var actingPlayer = context.ActingPlayer;
                    if (actingPlayer == null)
                    {
                        return new ActivationResult(ActivationResultType.Error, $"simulate {nameof(PlayCardOutOfTurnEffect)}: invalid acting splayer");
                    }
                        
                    if (!perform)
                    {
                        return new ActivationResult(ActivationResultType.Success);
                    }
                
                    CardEffect.TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);

                    // A fresh IID identifies this phase state. Pushing it makes it the current
                    // phase state, which ApplyAction and ActivatePhaseState both require to be of
                    // this type.
                    var phaseState = new PlayCardOutOfTurnPhaseState(context.sgame.GenerateIID(), actingPlayer);
                    context.sgame.PushPhaseState(phaseState);
                     
                    result.NoTargets = false;
                    result.Success = true;
                }
                else
                {
                    return new ActivationResult(ActivationResultType.Error, $"simulate {nameof(PlayCardOutOfTurnEffect)}: invalid target splayer");
                }
            }

            return result;
        }
        
        /// <summary>
        /// Runs only when the presentation is active and the game is not over, and the player at
        /// the recorded index must exist in the simulation.
        /// </summary>
        public static void Present(SGame sgame, Presentation presentation,PlayCardOutOfTurnPhaseState phaseState, bool isReload)
        {
            if (!XDebug.Verify(presentation != null && phaseState != null)) return;
        
            if (presentation.IsActive)
            {
                if (sgame.IsGameOver)
                {
                    return;
                }

                if (!XDebug.Verify(sgame.GetPlayer(phaseState.actingPlayerIndex) != null)) return;
                        
                // The index is copied into a local, so the queued callback finds the view-side
                // player when it plays instead of holding a simulation object.
                int actingPlayerIndex = phaseState.actingPlayerIndex;
                const float delay = 0.0f;
                        
                presentation.Sequence(phaseState.actingPlayerIID, PresentationChannel.All, 0, delay, () =>
                {
                    var actingPlayer = GameController.GetPlayer(actingPlayerIndex);
                            
                    if (!XDebug.Verify(actingPlayer != null)) return;
                            
                    // Only a local human player gets the Skip panel. Remote and AI players only
                    // get the timer and highlight updates below.
                    if (actingPlayer.IsLocal && !actingPlayer.IsAi)
                    {
                        // The panel is created once per phase state, from the database prefab
                        // under the controller's target transform. A missing prefab or target
                        // returns from the whole callback, before the timer is set.
                        if (phaseState.DeclineActionPanel == null)
                        {
                            var declineActionPanelPrefab = GlobalSingleton<GameDatabase>.Instance?.prefabs?.DeclineActionPanel;
                            var targetRT = SceneSingleton<GameController>.Instance.DeclineActionPanelTarget;
                                    
                            if (!XDebug.Verify(declineActionPanelPrefab != null && targetRT != null)) return;
                                    
                            phaseState.DeclineActionPanel = UnityEngine.Object.Instantiate(declineActionPanelPrefab, targetRT);
                        }

                        // Social notifications stay suspended while the panel is up. The queued
                        // teardown in ApplyAction resumes them.
                        SceneSingleton<GameController>.Instance.SocialNotification.Suspend(true);
                        
                        phaseState.DeclineActionPanel.Show(false); 
                            
                        if (XDebug.Verify(phaseState.DeclineActionPanel.Button != null && phaseState.DeclineActionPanel.Button.Instance != null))
                        {
                            phaseState.DeclineActionPanel.Button.Instance.Interactable = true;
                            phaseState.DeclineActionPanel.Button.Text = "Skip";
                            phaseState.DeclineActionPanel.Button.LocalizeText = true;
                            // Clicking Skip calls the phase state's decline handler.
                            phaseState.DeclineActionPanel.Button.Instance.SetClickAction(phaseState.OnClickDeclineButton);
                        }
                    }
                            
                    // The out-of-turn decision limit applies only when it is not this player's
                    // turn and the turn timer is running. The TimeSpan setting is converted to
                    // seconds.
                    if (!actingPlayer.IsCurrentTurn && SceneSingleton<GameController>.Instance.IsTurnTimerActive())
                    {
                        actingPlayer.SetDecisionTimer((float)GlobalSingleton<ClientController>.Instance.GameSettings.OutOfTurnDecisionTimeLimit.TotalSeconds);
                    }

                    if (actingPlayer.IsUiVisible)
                    {
                        actingPlayer.Hand.UpdateCastableHighlights();
                    }
                });
            }
        }
        
        /// <summary>
        /// Returns null on success, or an error message. The checks run in this order: game phase,
        /// top phase state type, actor entity exists, the game's acting player and the actor's
        /// player both equal the phase state's player, and the turn check. Any failing check
        /// returns before anything is presented or changed.
        /// </summary>
        public static string ApplyAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            if (presentation.IsActive)
            {
                presentation.DebugDesc = "ApplyPlayCardOutOfTurn";
            }
                    
            if (sgame.GamePhase != GamePhaseT.PlayCardOutOfTurn)
            {
                return $"{nameof(GamePhaseT.PlayCardOutOfTurn)} action not allowed in GamePhase {sgame.GamePhase}.";
            }
            var phaseBase = sgame.CurrentPhaseState;
            if (phaseBase == null)
            {
                return "PhaseStates is null or empty.";
            }
            if(!(phaseBase is PlayCardOutOfTurnPhaseState phaseState))
            {
                var sb = new StringBuilder();
                phaseBase.Print(sb);
                return $"Expected play card out of turn state, but got {sb}";
            }
            if(sgame.GetEntity(action.actor.iid) == null)
            {
                return $"invalid {nameof(GamePhaseT.PlayCardOutOfTurn)} action: invalid actor";
            }
            if (sgame.ActingPlayer != phaseState.actingPlayerIndex)
            {
                return $"invalid {nameof(GamePhaseT.PlayCardOutOfTurn)} action: acting player doesn't match phase state";
            }
            if(action.actor.PlayerIdx != phaseState.actingPlayerIndex)
            {
                return $"invalid {nameof(GamePhaseT.PlayCardOutOfTurn)} action: actor's player doesn't match phase state";
            }

            var actingSPlayer = GameSimulator.GetActingPlayerAndCheckTurn(sgame, action);
            if (actingSPlayer == null)
            {
                return $"invalid {nameof(GamePhaseT.PlayCardOutOfTurn)} action: invalid acting player";
            }
            
            // Teardown of the out-of-turn UI is queued before the action is applied. It hides the
            // panel and destroys it after its fade, resumes notifications, cancels the timer and
            // refreshes highlights.
            if (presentation.IsActive)
            {
                phaseState.PresentPreEndPhaseState(presentation);

                presentation.Sequence(actingSPlayer.iid, PresentationChannel.All, 0, 0.1f,
                    () =>
                    {
                        if (phaseState.DeclineActionPanel != null)
                        {
                            // Destruction waits for the hide fade to finish, and the field is
                            // passed by ref to the destroy helper.
                            phaseState.DeclineActionPanel.OnFadeEndAction = () =>
                            {
                                MonoBehaviourUtil.SafeDestroyGameObject(ref phaseState.DeclineActionPanel);
                            };
                            phaseState.DeclineActionPanel.Hide(false); 
                        }
                        SceneSingleton<GameController>.Instance.SocialNotification.Suspend(false);
                    
                        var actingPlayer = GameController.GetPlayer(phaseState.actingPlayerIndex);
                        if (XDebug.Verify(actingPlayer != null))
                        {
                            actingPlayer.CancelDecisionTimer();
                            if (XDebug.Verify(actingPlayer.Hand != null))
                            {
                                actingPlayer.Hand.UpdateCastableHighlights();
                            }
                        }
                    });
            }

            string errMsg = null;
            // Each play type applies its action and then jumps into the NoActionOutOfTurn case. So
            // every accepted action, including a skip, cancels the timer and pops the phase state,
            // even when the apply call returned an error message, which is then returned. Unknown
            // types return before popping, which leaves the phase open.
            switch (action.type)
            {
                case GameAction.Type.CastArtifactOutOfTurn:
                    errMsg = GameSimulator.ApplyCastArtifactOutOfTurn(sgame, actingSPlayer, action, presentation, isLocalUIAction);
                    goto case GameAction.Type.NoActionOutOfTurn;
                case GameAction.Type.CastSpellOutOfTurn:
                    errMsg = GameSimulator.ApplyCastSpellOutOfTurn(sgame, actingSPlayer,  action, presentation, isLocalUIAction);
                    goto case GameAction.Type.NoActionOutOfTurn;
                case GameAction.Type.SummonOutOfTurn:
                    errMsg = GameSimulator.ApplySummonOutOfTurn(sgame, actingSPlayer,  action, presentation, isLocalUIAction);
                    goto case GameAction.Type.NoActionOutOfTurn;
                case GameAction.Type.EnchantLaneOutOfTurn:
                    errMsg = GameSimulator.ApplyEnchantLaneOutOfTurn(sgame, actingSPlayer,  action, presentation, isLocalUIAction);
                    goto case GameAction.Type.NoActionOutOfTurn;
                case GameAction.Type.NoActionOutOfTurn:
                    if (presentation.IsActive)
                    {
                        var actingPlayer = GameController.GetPlayer(actingSPlayer.Index);
                        if (XDebug.Verify(actingPlayer != null))
                        {
                            actingPlayer.CancelDecisionTimer();
                        }
                    }
                    sgame.PopPhaseState();
                    break;
                default:
                    return $"invalid {nameof(GamePhaseT.PlayCardOutOfTurn)} action: invalid action type";
            }

            return errMsg;
        }
        
        /// <summary>
        /// Starts the phase state on top of the stack. It must be this state type and still
        /// pending, and its acting player's IID must match the one recorded when the state was
        /// pushed.
        /// </summary>
        public static string ActivatePhaseState(SGame sgame)
        {
            if (sgame.GamePhase != GamePhaseT.PlayCardOutOfTurn)
            {
                return $"Expected game phase to be {nameof(GamePhaseT.PlayCardOutOfTurn)}";
            }
            if (!(sgame.CurrentPhaseState is PlayCardOutOfTurnPhaseState phaseState))
            {
                return $"Null {nameof(GamePhaseT.PlayCardOutOfTurn)}";
            }
            if (!phaseState.Pending)
            {
                return $"Expected {nameof(GamePhaseT.PlayCardOutOfTurn)} to be pending";
            }
            var actingPlayer = sgame.GetPlayer(phaseState.actingPlayerIndex);
            if (actingPlayer == null || actingPlayer.Iid != phaseState.actingPlayerIID)
            {
                return "Unable to get acting player";
            }
            // Pending is cleared before presenting, so a second call returns the pending error
            // instead of showing the panel again.
            phaseState.Pending = false;
            if (sgame.IsPresentation)
            {
                using (var presentation = Presentation.Build(sgame, "PlayCardOutOfTurn.ActivatePhaseState"))
                {
                    phaseState.Present(sgame, presentation, false);
                }
            }
            return null;
        }
    }
}

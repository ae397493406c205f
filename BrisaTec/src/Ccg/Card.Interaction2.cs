/*
 * Runs the pickers for spells that target cards in a player's hand or graveyard. When no player is
 * fixed, beginSpellTargetingPlayer first asks the targeting controller for a player of an allowed
 * relation who has cards in that zone. The chosen player then opens the CardWheel, with the number
 * of picks taken from the spell's abilities. The wheel's close handlers cast the spell on the
 * selected cards or cancel, and both paths clear the TargetingPlayerCard modal state.
 * cancelCasting is the common exit for the cast flows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    using Db = GameDatabase;

    public partial class Card
    {
        /// <summary>
        /// Merges the target flags of every ability on the cast trigger. A card with no cast
        /// trigger reports null to onPlayerSelected at once.
        /// </summary>
        private void beginSpellTargetingPlayer(Predicate<SPlayer> canTarget, Action<Player> onPlayerSelected)
        {
            if (XDebug.Verify(CardData.TryGetCastSpellOrItemTrigger(out var outtrigger)))
            {
                TargetFlagSet targetFlags = TargetFlagPreset.None;
                SCardAbility[] abilitiesForTrigger = Abilities.GetAbilitiesForTrigger(CardData, outtrigger);
                foreach (SCardAbility sCardAbility in abilitiesForTrigger)
                {
                    targetFlags |= sCardAbility.Data.targetFlags;
                }

                // Only the relation bits of the target flags are kept; they decide which players,
                // for example own or opposing, can be chosen.
                targetFlags &= TargetFlagPreset.AnyRelation;
                SGame sgame = SceneSingleton<GameController>.Instance.SGame;
                SceneSingleton<TargetingController>.Instance.StartTargeting(OwnerIndex, this, TargetingStyle.SpellAbility,
                    delegate (IEntity e)
                    {
                        // Only player targets pass, and only when the relation from the owner to
                        // that player is allowed and the player exists in the game.
                        if (e != null && e.ActionTargetType == ActionTarget.Type.Player)
                        {
                            var relation = SceneSingleton<GameController>.Instance.GetRelation(OwnerIndex, e.PlayerIdx);
                            if (targetFlags.CanTargetRelation(relation))
                            {
                                SPlayer sPlayer = sgame.GetEntity<SPlayer>(e.Iid);
                                if (sPlayer != null)
                                {
                                    // A null predicate accepts every player of an allowed
                                    // relation.
                                    return canTarget?.Invoke(sPlayer) ?? true;
                                }
                            }
                        }

                        return false;
                    },
                    delegate (TargetingController.TargetingEndParams e)
                    {
                        // A target that is not a Player reaches onPlayerSelected as null, which
                        // the callers treat as a cancel.
                        Player selectedPlayer = e.target as Player;
                        onPlayerSelected?.Invoke(selectedPlayer);
                    });
            }
            else
            {
                onPlayerSelected?.Invoke(null);
            }
        }

        /// <summary>
        /// Opens the hand picker for the given player, or first asks for a player who holds at
        /// least one card. Does nothing while the wheel is already open.
        /// </summary>
        private void beginSpellCardTargeting(Player player)
        {
            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            SCard sCard = sgame.GetEntity<SCard>(Iid);
            if (!XDebug.Verify(sCard != null))
            {
                return;
            }

            CardWheel cardWheel = SceneSingleton<GameController>.Instance.CardWheel;
            if (XDebug.Verify(cardWheel != null) && !cardWheel.IsActive)
            {
                if (player != null)
                {
                    // The card goes back to the hand visually while the wheel shows the target
                    // player's hand.
                    SnapBackToHand();
                    ModalStates.Instance.Set(ModalState.TargetingPlayerCard);
                    SPlayer targetSPlayer = sgame.GetPlayer(player.Index);
                    sgame.ActingPlayer = Owner.Index;
                    // The pick counts always come from the CastSpell trigger here.
                    CardAbilities.GetPlayerCardTargetCounts(sgame, sCard, Trigger.CastSpell, targetSPlayer, out var minCount, out var maxCount);
                    cardWheel.Cancel();
                    cardWheel.ClearValues();
                    cardWheel.ControlFlags = CardWheelControlFlags.Ok;
                    cardWheel.OverlayClickCancels = false;
                    // Only the owner's own hand choice can be cancelled. Choices in another
                    // player's hand must be confirmed.
                    if (Owner == player)
                    {
                        cardWheel.ControlFlags |= CardWheelControlFlags.Cancel;
                        cardWheel.OverlayClickCancels = true;
                    }

                    // Any maximum other than 1 uses multi-target mode; for example, a minimum of 0
                    // and a maximum of 2 lets the player pick up to two cards.
                    cardWheel.TargetingMode = ((maxCount != 1) ? TargetingMode.Multitarget : TargetingMode.SingleTarget);
                    // The wheel's Ok is valid whenever the validator says so, and each change in
                    // that answer refreshes the wheel's Ok state.
                    SelectionCountValidator validator = new SelectionCountValidator(cardWheel, minCount, maxCount);
                    cardWheel.SetInstructions(GetWheelTitle(Trigger.CastSpell), sCard.CardGuid, minCount, maxCount);
                    cardWheel.IsOkayValid = () => validator.IsValid;
                    validator.IsValidChanged += delegate
                    {
                        cardWheel.OnOkayValidatorChanged();
                    };
                    cardWheel.OnClose += delegate (object sender, CardWheel.SelectionEventArgs args)
                    {
                        OnEndSpellCardTargeting(cardWheel, player, args);
                    };
                    // Disposes the validator when the wheel closes, so it stops reacting to later
                    // selections.
                    cardWheel.OnClose += delegate
                    {
                        validator.Dispose();
                    };
                    cardWheel.Show(CardWheelType.HandTargeting, player.Hand, player.Hand);
                }
                else
                {
                    beginSpellTargetingPlayer((SPlayer p) => p.HandCount > 0, delegate (Player selectedPlayer)
                    {
                        if (selectedPlayer != null)
                        {
                            beginSpellCardTargeting(selectedPlayer);
                        }
                        else
                        {
                            cancelCasting();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Runs when the hand picker closes.
        /// </summary>
        private void OnEndSpellCardTargeting(CardWheel cardWheel, Player player, CardWheel.SelectionEventArgs args)
        {
            bool isOk = args.SelectionControlFlags == CardWheelControlFlags.Ok;
            // Cards go back to IdleInHand; whether they count as selected depends on an exact Ok
            // result.
            cardWheel.RemoveAll(CardState.IdleInHand, isOk, true);
            // A close that carries the Cancel bit cancels the cast; any other close casts the
            // spell on the wheel's selected cards.
            if ((args.SelectionControlFlags & CardWheelControlFlags.Cancel) != 0)
            {
                cancelCasting();
            }
            else
            {
                performCastSpell(cardWheel.SelectedCards.Cast<IEntity>().ToActionTargetArray());
            }

            // The modal is cleared last, after the cast or cancel has run.
            ModalStates.Instance.Clear(ModalState.TargetingPlayerCard);
        }

        /// <summary>
        /// Lists the graveyard cards the spell can target, stops their animations, and opens the
        /// wheel on them; an empty list cancels. Without a target player it first asks for a player
        /// whose graveyard is not empty.
        /// </summary>
        private void beginSpellGraveyardTargeting(Player actingPlayer, Player targetPlayer, string wheelTitle)
        {
            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            SCard sCard = sgame.GetEntity<SCard>(Iid);
            if (!XDebug.Verify(sCard != null && actingPlayer.Index == sCard.owner))
            {
                return;
            }

            CardWheel cardWheel = SceneSingleton<GameController>.Instance.CardWheel;
            if (XDebug.Verify(cardWheel != null) && !cardWheel.IsActive && CardData.TryGetCastSpellOrItemTrigger(out var outtrigger))
            {
                SetState(CardState.Targeting);
                if (targetPlayer != null)
                {
                    SnapBackToHand();
                    ModalStates.Instance.Set(ModalState.TargetingPlayerCard);
                    SPlayer targetSPlayer = sgame.GetPlayer(targetPlayer.Index);
                    sgame.ActingPlayer = actingPlayer.Index;
                    CardAbilities.GetPlayerCardTargetCounts(sgame, sCard, outtrigger, targetSPlayer, out var minCount, out var maxCount);
                    List<Card> list = new List<Card>();
                    foreach (Card card in targetPlayer.Graveyard.Cards)
                    {
                        ISEntity entity = sgame.GetEntity(card.Iid);
                        if (entity != null && sCard.CanTarget(sgame, entity))
                        {
                            AnimPath.Cancel(card.gameObject);
                            list.Add(card);
                        }
                    }

                    if (list.Count > 0)
                    {
                        // Reversed so the wheel lists the graveyard starting from its top.
                        list.Reverse();
                        AnimatePlayCard(actingPlayer.CastTarget, Db.UiData.PlayCardAnimateTime);
                        cardWheel.Cancel();
                        cardWheel.ClearValues();
                        cardWheel.ControlFlags = CardWheelControlFlags.Ok | CardWheelControlFlags.Cancel;
                        // Single-target mode is used only when exactly one card must be chosen: a
                        // minimum and maximum of 1 is single, while a minimum of 0 and a maximum
                        // of 1 is multi-target.
                        cardWheel.TargetingMode = ((minCount == maxCount && maxCount == 1) ? TargetingMode.SingleTarget : TargetingMode.Multitarget);
                        cardWheel.SetInstructions(wheelTitle, CardGuid, minCount, maxCount);
                        SelectionCountValidator validator = new SelectionCountValidator(cardWheel, minCount, maxCount);
                        cardWheel.IsOkayValid = () => validator.IsValid;
                        validator.IsValidChanged += delegate
                        {
                            cardWheel.OnOkayValidatorChanged();
                        };
                        cardWheel.OnClose += delegate (object sender, CardWheel.SelectionEventArgs args)
                        {
                            onEndSpellGraveyardTargeting(cardWheel, args);
                        };
                        cardWheel.OnClose += delegate
                        {
                            validator.Dispose();
                        };
                        cardWheel.SetLeftRightLabels(Localization.Get("GraveyardTop"));
                        // The iid is captured instead of the SCard, so each check finds the spell
                        // in the current game. A spell that no longer exists makes every card
                        // unselectable.
                        IID spellIid = sCard.Iid;
                        cardWheel.Show(CardWheelType.GraveyardTargeting, targetPlayer.Graveyard, list, delegate (Card candidate)
                        {
                            SGame currentGame = SceneSingleton<GameController>.Instance.SGame;
                            SCard spell = currentGame.GetEntity<SCard>(spellIid);
                            if (spell == null)
                            {
                                return false;
                            }

                            ISEntity candidateEntity = currentGame.GetEntity(candidate.Iid);
                            return candidateEntity != null && spell.CanTarget(currentGame, candidateEntity);
                        });
                    }
                    else
                    {
                        cancelCasting();
                        ModalStates.Instance.Clear(ModalState.TargetingPlayerCard);
                    }
                }
                else
                {
                    beginSpellTargetingPlayer((SPlayer p) => p.Graveyard.Count > 0, delegate (Player selectedPlayer)
                    {
                        if (selectedPlayer != null)
                        {
                            beginSpellGraveyardTargeting(actingPlayer, selectedPlayer, wheelTitle);
                        }
                        else
                        {
                            cancelCasting();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Runs when the graveyard picker closes and puts each wheel card back or sets it aside as
        /// a target before casting or cancelling.
        /// </summary>
        private void onEndSpellGraveyardTargeting(CardWheel cardWheel, CardWheel.SelectionEventArgs args)
        {
            bool isOk = args.SelectionControlFlags == CardWheelControlFlags.Ok;
            foreach (Card card in cardWheel.Cards)
            {
                // A card whose visual container is no longer the wheel triggers an unzoom before
                // it is handled.
                if (!XDebug.Verify(card.VisualContainer == cardWheel))
                {
                    GameController.ZoomTarget.Unzoom();
                }

                if (!isOk || !cardWheel.IsSelected(card))
                {
                    // Cards not chosen, or all cards after a cancel, go back to the graveyard;
                    // chosen ones leave their container and become targets.
                    card.Owner.AddCardToGraveyard(card, false);
                }
                else
                {
                    card.SetVisualContainer(null);
                }
            }

            if ((args.SelectionControlFlags & CardWheelControlFlags.Cancel) != 0)
            {
                cancelCasting();
            }
            else
            {
                performCastSpell(cardWheel.SelectedCards.Cast<IEntity>().ToActionTargetArray());
            }

            ModalStates.Instance.Clear(ModalState.TargetingPlayerCard);
        }

        /// <summary>
        /// Clears both cast modal states; their end handlers release hooks and highlights.
        /// Targeting or a pending player-card choice then sends the card back to the hand.
        /// </summary>
        private void cancelCasting()
        {
            ModalStates.Instance.Clear(ModalState.OneStageCast);
            ModalStates.Instance.Clear(ModalState.TwoStageCast);
            // A drag still running is ended through the hand before the card is snapped back.
            if (Dragging)
            {
                Owner.Hand.CancelDragCard();
            }

            if (Targeting || ModalStates.Instance.IsActive(ModalState.TargetingPlayerCard))
            {
                SnapBackToHand();
            }
        }
    }
}

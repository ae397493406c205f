/*
 * Moves targeted cards from a player's library into that player's hand. CanTarget and Activate
 * share InternalActivate. With perform false it only validates each target and returns an Error
 * for the first bad one. With perform true it rebuilds each library card as an in-hand card and
 * draws it. During presentation, library cards that the player view had singled out are animated
 * straight from the card wheel into the hand, and any left over are shuffled back into the library
 * view afterwards.
 */
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class FetchEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags
        {
            get
            {
                return TargetFlagPreset.Owner | TargetFlag.InLibrary;
            }
        }

        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool scheduleLogic)
        {
            // This is a dry run with perform false: the target is acceptable whenever no error
            // comes back, even if the result still reports NoTargets. Effect index 0 is passed
            // because effect data is only read when perform is true.
            return InternalActivate(ref context, ability, 0, false).Error == null;
        }

        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
        {
            int fetchedCount = 0;
            // Starts as NoTargets; only a performed fetch clears that and sets Success, while a
            // None target sets Success but leaves NoTargets set.
            ActivationResult result = new ActivationResult(ActivationResultType.NoTargets, null);
            InitializeActivationResultStealth(ref result, context.sactor, ability);
            foreach (ISEntity item in context.GetTargets())
            {
                // A None target ends the loop at once, so any targets after it are not fetched.
                if (item.ActionTargetType == ActionTarget.Type.None)
                {
                    result.Success = true;
                    break;
                }
                SLibCardEntity sLibCardEntity = item as SLibCardEntity;
                if (sLibCardEntity == null)
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate FetchEffect: invalid library card");
                }
                SPlayer player = context.sgame.GetPlayer(sLibCardEntity.GetPlayerIdx(context.sgame));
                if (player == null)
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate FetchEffect: invalid target player");
                }
                // The card is looked up by iid and then its guid is compared, so an entity whose
                // iid now holds a different card is rejected instead of fetching the wrong one.
                int libraryIndex = player.library.FindIndex((SLibCard jj) => jj.iid == sLibCardEntity.Iid);
                if (libraryIndex < 0)
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate FetchEffect: libary card not found");
                }
                SLibCard sLibCard = player.library[libraryIndex];
                if (sLibCard.Guid != sLibCardEntity.CardGuid)
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate FetchEffect: SLibCard vs SLibCardEntity guid mismatch");
                }
                // This runs in the dry run as well, with the perform flag passed through.
                TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);
                if (perform)
                {
                    // Abilities stored for this card while it sat in the library are taken out
                    // before the entry is removed and are reattached to the new SCard, which also
                    // keeps the library card's flags and burn state.
                    SCardAbility[] abilities = player.library.Recall(sLibCard.iid);
                    player.library.RemoveAt(libraryIndex);
                    SCard sCard = new SCard(context.sgame, sLibCard.iid, sLibCard.Guid, player.Index, sLibCard.Flags);
                    sCard.AddPersistOutOfPlayAbilities(abilities);
                    // The fetched card is revealed to the owning player's team.
                    sCard.RevealCardFaceAndStealthToTeam(context.sgame, player.Index);
                    sCard.BurnState = sLibCard.BurnState;
                    string vfx = ability.Data.effects[effectIndex].secondaryEffectVfx2;
                    IID actorIid = context.sactor.Iid;
                    if (context.sgame.IsPresentation)
                    {
                        using (Presentation presentation = Presentation.Build(context.sgame))
                        {
                            Player playerObject = GameController.GetPlayer(player.Index);
                            if (XDebug.Verify(playerObject != null))
                            {
                                Card card = null;
                                // LibraryCardTargets pairs view cards with the library targets
                                // they stand for; the matching card is removed here so the
                                // clean-up after the loop does not shuffle it back.
                                if (playerObject.LibraryCardTargets != null)
                                {
                                    foreach (KeyValuePair<Card, ActionTarget> libraryCardTarget in playerObject.LibraryCardTargets)
                                    {
                                        if (libraryCardTarget.Value.iid == sLibCardEntity.Iid)
                                        {
                                            card = libraryCardTarget.Key;
                                            break;
                                        }
                                    }
                                    if (card != null)
                                    {
                                        playerObject.LibraryCardTargets.Remove(card);
                                    }
                                }
                                uint revealed = sCard.revealed;
                                uint revealedStealth = sCard.revealedStealth;
                                if (card != null)
                                {
                                    // With a matching view card, the draw is done step by step:
                                    // the card goes to the end of the hand, the wheel animation
                                    // plays, and the Draw and AddCardToHand triggers fire here.
                                    // Each later card starts one wheel delay after the previous
                                    // one; for example, the third fetched card waits 2 ×
                                    // AnimateBetweenCardDelay.
                                    player.AddCardToHand(sCard, player.HandCount);
                                    float animateBetweenCardDelay = GameController.Instance.CardWheel.AnimateBetweenCardDelay;
                                    playerObject.Hand.PresentDrawCardFromWheel(card.Iid, revealed, revealedStealth, presentation, fetchedCount * animateBetweenCardDelay);
                                    SAbilities.TriggerAbilities(new SActivationContext(context.sgame, player, Trigger.Draw, sCard));
                                    SAbilities.TriggerAbilities(new SActivationContext(context.sgame, sCard, Trigger.AddCardToHand, NullSEntity.Instance));
                                }
                                else
                                {
                                    // With no matching view card, the ordinary specific-draw path
                                    // is used, the same as outside presentation.
                                    player.DrawCardSpecific(context.sgame, sCard, vfx, actorIid);
                                }
                            }
                        }
                    }
                    else
                    {
                        player.DrawCardSpecific(context.sgame, sCard, vfx, actorIid);
                    }
                    result.NoTargets = false;
                    result.Success = true;
                }
                // Counts every processed target, in the dry run too; the count sets the staggered
                // animation delay.
                fetchedCount++;
            }
            // The & is the non-short-circuit operator on two bools; the clean-up runs only for a
            // performed activation under presentation.
            if (context.sgame.IsPresentation & perform)
            {
                using (Presentation.Build(context.sgame))
                {
                    foreach (ISEntity target in context.GetTargets())
                    {
                        SLibCardEntity targetLibCardEntity = target as SLibCardEntity;
                        if (targetLibCardEntity != null)
                        {
                            SPlayer targetPlayer = context.sgame.GetPlayer(targetLibCardEntity.GetPlayerIdx(context.sgame));
                            if (targetPlayer != null)
                            {
                                Player targetPlayerObject = GameController.GetPlayer(targetPlayer.Index);
                                if (XDebug.Verify(targetPlayerObject != null) && targetPlayerObject.LibraryCardTargets != null)
                                {
                                    // Every view card still listed was not fetched and is animated
                                    // back into its owner's library as a shuffle.
                                    foreach (Card key in targetPlayerObject.LibraryCardTargets.Keys)
                                    {
                                        key.Owner.Library.AnimateAddCardShuffled(key, GlobalSingleton<GameDatabase>.Instance.uiData.DrawZoomStart);
                                    }
                                    // Once the dictionary is null, later targets of the same
                                    // player skip this block through the null check above.
                                    targetPlayerObject.LibraryCardTargets = null;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return InternalActivate(ref context, ability, effectIndex, true);
        }
    }
}

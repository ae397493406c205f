/*
 * Runs a card effect that shows the acting player cards from the top of a target player's library
 * and then places them, in three phases. Activation pushes a pending DivinationPhaseState sized by
 * the ability's value. ActivatePhaseState draws that many cards into the state's Candidates and
 * starts the presentation. PresentDivinationChoices drives a card wheel whose close handler sends
 * a DivinationChoice game action. ApplyDivinationChoiceAction checks that action and puts the
 * chosen cards on top or into hand, puts the rest on the bottom or shuffles them in, then pops the
 * phase state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
    public class DivinationEffect : CardEffect {
        /// <summary>
        /// Peek returns every candidate with no pick. Bottom puts the picked cards on top (or into
        /// hand) and the rest, shuffled, on the bottom. Shuffle does the same but shuffles the rest
        /// into the library.
        /// </summary>
        public enum Style {  Peek, Bottom, Shuffle, }
        /// <summary>
        /// Copy of one candidate's fields, taken when the presentation is scheduled, so the
        /// deferred wheel sequence can find or build the client Card later without reading
        /// simulation state again.
        /// </summary>
        public class PresentationCardInfo {
            public IID Iid;
            public GUID Guid;
            public BurnState BurnState;
            public int PlayerIndex;
            public uint Revealed;
            public uint RevealedStealth;
            public CardFlags Flags;

            public PresentationCardInfo(IID iid, int playerIndex, GUID guid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags) {
                Iid = iid;
                PlayerIndex = playerIndex;
                Guid = guid;
                BurnState = burnState;
                Revealed = revealed;
                RevealedStealth = revealedStealth;
                Flags = flags;
            }
        }

        /// <summary>
        /// Decides placement in ApplyDivinationChoiceAction and the pick counts in
        /// GetDivinationEffect.
        /// </summary>
        private Style style;
        /// <summary>
        /// When set, the pushed phase is DivinationAndDraw, so picked cards go to hand in
        /// drawOrPutOnLibrary instead of onto the library.
        /// </summary>
        private bool andDraw;
        /// <summary>
        /// Enables tag-filtered multi-pick: min and max come from the effect's Values, and
        /// untaggable cards are grayed out and refused by ExtendedValidator.
        /// </summary>
        private bool extended;

        public DivinationEffect(Style style, bool andDraw, bool extended = false) {
            this.andDraw = andDraw;
            this.style = style;
            this.extended = extended;
        }

        /// <summary>
        /// InternalActivate also accepts an SLibrary target and resolves it to its owning player.
        /// </summary>
        public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyPlayer; } }

        /// <summary>
        /// Dry run of InternalActivate with perform false: it stops at the first target that
        /// resolves to a player and has an acting player, without evaluating the count or pushing
        /// any state.
        /// </summary>
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling) {
            return InternalActivate(ref context, ability, effectIndex, perform: false).Error == null;
        }

        /// <summary>
        /// Shared tag test used to cap counts, to gray out wheel cards and to validate wheel picks.
        /// Any failed precondition, such as a null card or an index out of range, gives false.
        /// </summary>
        private static bool canTarget(CardAbilityData abilityData, int effectIndex, SCard card) {
            if (XDebug.Verify(card != null && abilityData != null && abilityData.effects != null && effectIndex >= 0 && effectIndex < abilityData.effects.Length)) {
                if (!card.HasTags(abilityData.effects[effectIndex].secondaryEffectTargetTags)) { return false; }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counts the candidates that pass canTarget and caps maxCount by that number. Example:
        /// maxCount 3 with two taggable candidates gives 2. With zero taggable candidates it gives
        /// 0.
        /// </summary>
        private static int getRestrictedMaxCount(int maxCount, DivinationPhaseState divinationState, CardAbilityData abilityData, int effectIndex) {
            int targetMaxCount = 0;
            if (XDebug.Verify(abilityData != null && effectIndex >= 0 && effectIndex < abilityData.effects.Length)) {
                foreach (SCard scard in divinationState.Candidates) {
                    if (canTarget(abilityData, effectIndex, scard)) { targetMaxCount++; }
                }
            }
            return XMath.Min(targetMaxCount, maxCount);
        }

        /// <summary>
        /// Rebuilds the pick limits for the current state on every call instead of storing them. It
        /// returns null with both counts at 0 if the ability, the effect, either player or the
        /// candidates are missing. On that path abilityData and effectIndex may already be set.
        /// </summary>
        public static DivinationEffect GetDivinationEffect(SGame sgame, DivinationPhaseState divinationState, out int minCount, out int maxCount, out CardAbilityData abilityData, out int effectIndex) {
            effectIndex = -1;
            abilityData = MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData(divinationState.abilityGuid);
            if (XDebug.Verify(abilityData != null)) {
                DivinationEffect divinationEffect = abilityData.FindEffectAndIndex<DivinationEffect>(out effectIndex);
                if (XDebug.Verify(effectIndex >= 0 && divinationEffect != null)) {
                    SPlayer actingPlayer = sgame.GetPlayer(divinationState.actingPlayerIndex);
                    SPlayer targetPlayer = sgame.GetPlayer(divinationState.targetPlayerIndex);
                    if (XDebug.Verify(actingPlayer != null && targetPlayer != null)) {
                        // An empty candidate list drops through to the failure path below and
                        // yields null.
                        if (divinationState.Candidates == null || divinationState.Candidates.Count <= 0) {
                            XDebug.Log("DivinationEffect.GetDivinationEffect() no candidates");
                        } else {
                            // By default exactly one card must be picked.
                            minCount = 1;
                            maxCount = 1;
                            // Peek allows no pick at all, which later makes the wheel
                            // non-targeting.
                            if (divinationEffect.style == Style.Peek) {
                                minCount = 0;
                                maxCount = 0;
                            } else if (divinationEffect.extended) {
                                // Without Values, an extended effect keeps the 1/1 default.
                                if (abilityData.effects[effectIndex].Values != null) {
                                    // The values are evaluated against the acting player with no
                                    // trigger and a null source entity. Example: Values giving 2
                                    // and 3 with only one taggable candidate become max 1, then
                                    // min 1.
                                    SActivationContext local = new SActivationContext(sgame, actingPlayer, TriggerSet.None, NullSEntity.Instance);
                                    minCount = abilityData.effects[effectIndex].Values[0].EvaluateInteger(ref local);
                                    maxCount = abilityData.effects[effectIndex].Values[1].EvaluateInteger(ref local);
                                    // The minimum is lowered to the capped maximum when few
                                    // candidates carry the tags.
                                    maxCount = getRestrictedMaxCount(maxCount, divinationState, abilityData, effectIndex);
                                    minCount = XMath.Min(minCount, maxCount);
                                }
                            }
                            return divinationEffect;
                        }
                    }
                }
            }
            minCount = 0;
            maxCount = 0;
            return null;
        }

        /// <summary>
        /// Only does work with an active presentation and a running game. It blocks each candidate
        /// card until the wheel spawn delay has passed, then schedules a sequence on the acting
        /// player that builds client cards and, if that player's UI is visible, configures and
        /// shows the wheel.
        /// </summary>
        public static void PresentDivinationChoices(SGame sgame, Presentation presentation, DivinationPhaseState divinationState, bool isReload) {
            if (XDebug.Verify(presentation != null && divinationState != null)) {
                if (presentation.IsActive) {
                    if (sgame.IsGameOver) { return; }

                    CardAbilityData abilityData;
                    int minCount, maxCount, effectIndex;
                    var effect = GetDivinationEffect(sgame, divinationState, out minCount, out maxCount, out abilityData, out effectIndex);
                    if (effect == null) { return; }

                    // Taken from the candidates' owner. The Verify expects every candidate to
                    // share one owner, and that owner is the library the wheel shows.
                    int targetPlayerIndex = -1;
                    float wheelSpawnDelay = GlobalSingleton<GameDatabase>.Instance.uiData.DrawZoomStart;
                    var presentationCards = new PresentationCardInfo[divinationState.Candidates.Count];
                    for (int i = 0; i < divinationState.Candidates.Count; ++i) {
                        SCard card = divinationState.Candidates[i];
                        XDebug.Verify(targetPlayerIndex == -1 || targetPlayerIndex == card.owner);
                        targetPlayerIndex = card.owner;
                        presentationCards[i] = new PresentationCardInfo(card.Iid, card.owner, card.CardGuid, card.BurnState, card.revealed, card.revealedStealth, card.Flags);
                        presentation.Block(card.Iid, PresentationChannel.All, 0f, wheelSpawnDelay);
                    }

                    // Copied into a local so the deferred closure captures the index rather than
                    // the state object.
                    int actingPlayerIndex = divinationState.actingPlayerIndex;
                    presentation.Sequence(divinationState.actingPlayerIID, PresentationChannel.All, 0, wheelSpawnDelay, () => {
                        Player actingPlayer = GameController.GetPlayer(actingPlayerIndex);
                        if (!XDebug.Verify(actingPlayer != null)) { return; }
                        Player targetPlayer = GameController.GetPlayer(targetPlayerIndex);
                        if (!XDebug.Verify(targetPlayer != null)) { return; }

                        List<Card> cards = new List<Card>();
                        foreach (PresentationCardInfo pcard in presentationCards) {
                            // On a reload, cards are created without the spawn flag.
                            bool spawned = !isReload;
                            Card card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(pcard.Iid);
                            // Reuses an existing client card for this IID and otherwise
                            // instantiates one at the top of the target library.
                            if (card == null) { card = targetPlayer.Library.InstantiateCardAtTop(pcard.Iid, pcard.Guid, pcard.BurnState, pcard.Revealed, pcard.RevealedStealth, pcard.Flags, CardTracker.TrackedZone.NoChange, addToGame: true, spawned); }
                            // Inserting at the front reverses the order. Candidates A,B,C give
                            // cards C,B,A. oldCardMaterials below is filled in this same order, so
                            // its indices match cards.
                            cards.Insert(0, card);
                        }

                        // The out-of-turn decision limit is applied only when it is not the acting
                        // player's turn and a turn timer is running.
                        if (!actingPlayer.IsCurrentTurn && SceneSingleton<GameController>.Instance.IsTurnTimerActive()) {
                            actingPlayer.SetDecisionTimer((float)GlobalSingleton<ClientController>.Instance.GameSettings.OutOfTurnDecisionTimeLimit.TotalSeconds);
                        }

                        if (actingPlayer.IsUiVisible) {
                            var cardWheel = SceneSingleton<GameController>.Instance.CardWheel;
                            // Clears any earlier wheel session before it is set up again.
                            cardWheel.Cancel();
                            cardWheel.ClearValues();
                            cardWheel.ControlFlags = CardWheelControlFlags.Ok;
                            cardWheel.OverlayClickCancels = false;

                            // Default localization key. A missing WheelTitle only logs a warning
                            // and keeps this default.
                            string wheelTitle = "PickDivination";
                            if (divinationState.abilityGuid != GUID.Invalid) {
                                if (!string.IsNullOrEmpty(abilityData.WheelTitle)) {
                                    wheelTitle = abilityData.WheelTitle;
                                    // "PeekDeck" becomes a your-deck or opponent-deck key
                                    // depending on whether the target is the front player. It
                                    // hides the Ok control and lets a click on the overlay close
                                    // the wheel.
                                    if (string.Compare(wheelTitle, "PeekDeck") == 0) {
                                        wheelTitle = targetPlayerIndex == SceneSingleton<GameController>.Instance.FrontPlayerIdx ? "PeekYourDeck" : "PeekOpponentDeck";
                                        cardWheel.ControlFlags = CardWheelControlFlags.None;
                                        cardWheel.OverlayClickCancels = true;
                                        cardWheel.TargetingMode = TargetingMode.None;
                                    }
                                } else {
                                    XDebug.LogWarning("{0}[{1}] is missing WheelTitle", abilityData.name, abilityData.guid);
                                }
                            }
                            cardWheel.SetInstructions(wheelTitle, divinationState.cardGuid, minCount, maxCount);

                            // This choice runs after the PeekDeck branch and sets the final
                            // targeting mode. Max 0 gives none, exactly 1/1 gives a single pick,
                            // and any other range gives toggling.
                            if (maxCount == 0) {
                                cardWheel.TargetingMode = TargetingMode.None;
                            } else if (minCount == 1 && maxCount == 1) {
                                cardWheel.TargetingMode = TargetingMode.Single;
                            } else {
                                cardWheel.TargetingMode = TargetingMode.Toggle;
                            }
                            cardWheel.SetLeftRightLabels(null, Localization.Get("LibraryTop"));
                            cardWheel.ControllingPlayer = actingPlayer;

                            // Selection handlers are attached only in a live game. Otherwise the
                            // wheel is shown without a close handler, so no choice action is sent
                            // from here.
                            if (effect.extended) {
                                if (SceneSingleton<GameController>.Instance.IsLive) {
                                    // The error key is the wheel title with "Error" added, and
                                    // ExtendedValidator.CanTarget localizes it for refused cards.
                                    var validator = new ExtendedValidator(cardWheel, abilityData, effectIndex, minCount, maxCount, wheelTitle + "Error");
                                    var oldCardMaterials = new List<UnityEngine.Material>();
                                    var candidates = new Dictionary<IID, SCard>();
                                    foreach (SCard scard in divinationState.Candidates) { candidates[scard.Iid] = scard; }
                                    // Cards that are not candidates or fail the tag test get a
                                    // grayed material that keeps their texture, offset and scale.
                                    // A null entry marks a card whose material was left unchanged.
                                    foreach (Card card in cards) {
                                        SCard scard = null;
                                        if (candidates.TryGetValue(card.Iid, out scard) && canTarget(abilityData, effectIndex, scard)) {
                                            oldCardMaterials.Add(null);
                                        } else {
                                            var material = card.ArtMesh.material;
                                            oldCardMaterials.Add(material);
                                            card.ArtMesh.material = CardUtil.GetMeshArtMaterial(grayedOut: true, transparent: false);
                                            card.ArtMesh.material.mainTexture = material.mainTexture;
                                            card.ArtMesh.material.mainTextureOffset = material.mainTextureOffset;
                                            card.ArtMesh.material.mainTextureScale = material.mainTextureScale;
                                        }
                                    }

                                    // Declared as null first so the lambda can refer to itself and
                                    // unsubscribe after running once.
                                    EventHandler<CardWheel.SelectionEventArgs> restoreCardArtOnCloseHandler = null;
                                    restoreCardArtOnCloseHandler = (object sender, CardWheel.SelectionEventArgs args) => {
                                        cardWheel.OnClose -= restoreCardArtOnCloseHandler;
                                        // Restores each swapped material and destroys the
                                        // temporary grayed one.
                                        for (int i = 0; i < cards.Count; ++i) {
                                            if (oldCardMaterials[i] != null) {
                                                UnityEngine.Material temporaryMaterial = cards[i].ArtMesh.material;
                                                cards[i].ArtMesh.material = oldCardMaterials[i];
                                                UnityEngine.Object.Destroy(temporaryMaterial);
                                            }
                                        }
                                    };
                                    cardWheel.OnClose += restoreCardArtOnCloseHandler;

                                    cardWheel.CanTarget = validator.CanTarget;
                                    cardWheel.IsOkayValid = () => validator.IsValid;
                                    validator.IsValidChanged += (object sender, EventArgs args) => cardWheel.OnOkayValidatorChanged();
                                    // OnClose handlers were added in this order: restore art, then
                                    // send the choice, then dispose the validator, which stops its
                                    // selection tracking.
                                    cardWheel.OnClose += (object sender, CardWheel.SelectionEventArgs args) => effect.onCardSelected(cardWheel, actingPlayer, args, validator);
                                    cardWheel.OnClose += (object sender, CardWheel.SelectionEventArgs args) => validator.Dispose();
                                }
                            } else {
                                if (SceneSingleton<GameController>.Instance.IsLive) {
                                    var validator = new SelectionCountValidator(cardWheel, minCount, maxCount);
                                    cardWheel.IsOkayValid = () => validator.IsValid;
                                    validator.IsValidChanged += (object sender, EventArgs args) => cardWheel.OnOkayValidatorChanged();
                                    cardWheel.OnClose += (object sender, CardWheel.SelectionEventArgs args) => effect.onCardSelected(cardWheel, actingPlayer, args);
                                    cardWheel.OnClose += (object sender, CardWheel.SelectionEventArgs args) => validator.Dispose();
                                }
                            }
                            // The last argument is a predicate that returns false for every card.
                            cardWheel.Show(CardWheelType.Divination, targetPlayer.Library, cards, (Card cc) => false);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Counts wheel selections from SelectionChanged events and reports validity against the
        /// [SelectionMin, SelectionMax] range. It raises IsValidChanged only when validity flips.
        /// </summary>
        private class ExtendedValidator : IDisposable {
            public event EventHandler IsValidChanged;

            public readonly CardAbilityData AbilityData;
            public readonly int EffectIndex;
            public readonly int SelectionMin, SelectionMax;
            public readonly string ErrorKey;

            public int SelectionCount { get; private set; }
            public bool IsValid { get { return SelectionCount >= SelectionMin && SelectionCount <= SelectionMax; } }
            public bool CanAdd { get { return SelectionCount < SelectionMax; } }
            public bool CanRemove { get { return SelectionCount > SelectionMin; } }

            /// <summary>
            /// Returns null when the card may be picked, or the localized ErrorKey text when it
            /// fails canTarget.
            /// </summary>
            public string CanTarget(Card card) {
                SCard scard = SceneSingleton<GameController>.Instance.SGame.GetEntity<SCard>(card.Iid);
                if (DivinationEffect.canTarget(AbilityData, EffectIndex, scard)) { return null; }
                return Localization.Get(ErrorKey);
            }

            private readonly CardWheel cardWheel;
            /// <summary>
            /// Subscribes to the wheel at once, so Dispose must be called to detach it, which the
            /// wheel's close handler does.
            /// </summary>
            public ExtendedValidator(CardWheel cardWheel, CardAbilityData abilityData, int effectIndex, int selectionMin, int selectionMax, string errorKey) {
                this.cardWheel = cardWheel;
                AbilityData = abilityData;
                EffectIndex = effectIndex;
                SelectionMin = selectionMin;
                SelectionMax = selectionMax;
                ErrorKey = errorKey;
                cardWheel.SelectionChanged += OnSelectionChanged;
            }

            /// <summary>
            /// Unsubscribes from the wheel and drops all IsValidChanged listeners.
            /// </summary>
            public void Dispose() {
                cardWheel.SelectionChanged -= OnSelectionChanged;
                IsValidChanged = null;
            }

            /// <summary>
            /// Add and Remove adjust the count by one. Reset and unknown change types copy the
            /// wheel's SelectedCardCount. Example with min 1, max 2: adding from 0 to 1 fires, 1 to
            /// 2 does not, and 2 to 3 fires again.
            /// </summary>
            private void OnSelectionChanged(object sender, CardWheelSelectionChangedArgs args) {
                bool wasValid = IsValid;
                switch (args.ChangeType) {
                    case CardWheelSelectionChangedType.Add:
                        SelectionCount += 1;
                        break;
                    case CardWheelSelectionChangedType.Remove:
                        // Guard that keeps the count from going negative.
                        if (XDebug.Verify(SelectionCount > 0)) { SelectionCount -= 1; }
                        break;
                    case CardWheelSelectionChangedType.Reset:
                        SelectionCount = cardWheel.SelectedCardCount;
                        break;
                    default:
                        SelectionCount = cardWheel.SelectedCardCount;
                        break;
                }
                if (IsValid != wasValid) { OnIsValidChanged(); }
            }

            protected void OnIsValidChanged() {
                IsValidChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Close handler for non-extended wheels. A hard close only cancels the decision timer and
        /// empties the wheel, and no action is sent.
        /// </summary>
        private void onCardSelected(CardWheel cardWheel, Player player, CardWheel.SelectionEventArgs args) {
            if ((args.SelectionControlFlags & CardWheelControlFlags.HardClose) != 0) {
                player.CancelDecisionTimer();
                cardWheel.RemoveAll(CardState.None, true, true);
            } else {
                Card toLibraryTop = null;
                // Peek always sends a null card. When the wheel holds a single card, that card is
                // sent without Ok. Otherwise only a close whose flags equal Ok exactly sends the
                // first selected card, and anything else sends null.
                if (style != Style.Peek) {
                    if (cardWheel.Cards.Count() == 1) {
                        toLibraryTop = cardWheel.Cards.First();
                    } else if (args.SelectionControlFlags == CardWheelControlFlags.Ok) {
                        toLibraryTop = cardWheel.SelectedCardFirst;
                    }
                }
            
                cardWheel.RemoveAll(CardState.None, true, true);
                GameAction action = GameAction.BuildDivinationChoice(player, toLibraryTop);
                GamePerformer.Instance.Perform(player, action);
            }
        }

        /// <summary>
        /// Close handler for extended wheels. It builds a list and sends one DivinationChoice
        /// action, and a hard close sends nothing.
        /// </summary>
        private void onCardSelected(CardWheel cardWheel, Player player, CardWheel.SelectionEventArgs args, ExtendedValidator validator) {
            if ((args.SelectionControlFlags & CardWheelControlFlags.HardClose) != 0) {
                player.CancelDecisionTimer();
                cardWheel.RemoveAll(CardState.None, true, true);
            } else {
                List<Card> selection = new List<Card>();
                // When the wheel holds no more cards than the minimum, every card is forced into
                // the selection. Example: min 2 with two cards on the wheel sends both, whatever
                // the flags are.
                if (cardWheel.Cards.Count() <= validator.SelectionMin) {
                    selection.AddRange(cardWheel.Cards);
                } else if (args.SelectionControlFlags == CardWheelControlFlags.Ok) {
                    // On Ok, takes selected cards in wheel order up to SelectionMax, skipping
                    // nulls and duplicates. Any other close sends an empty list.
                    int i = 0;
                    foreach (Card card in cardWheel.SelectedCards) {
                        if (i >= validator.SelectionMax) { break; }
                        if (card != null) {
                            if (XDebug.Verify(selection.Find((Card cc) => cc == card) == null)) {
                                selection.Add(card);
                                ++i;
                            }
                        }
                    }
                }
                
                cardWheel.RemoveAll(CardState.None, true, true);
                GameAction action = GameAction.BuildDivinationChoice(player, selection);
                GamePerformer.Instance.Perform(player, action);
            }
        }

        /// <summary>
        /// Applies a DivinationChoice action and returns an error string, or null on success. The
        /// checks run in order: phase, phase state type, actor exists and matches the state, turn,
        /// owner of the first candidate, ability and effect index. At least one candidate must
        /// exist, because the target player is read from Candidates[0].
        /// </summary>
        public static string ApplyDivinationChoiceAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction) {
            if (presentation.IsActive) { presentation.DebugDesc = "ApplyDivinationChoiceAction"; }

            if (sgame.GamePhase != GamePhaseT.Divination && sgame.GamePhase != GamePhaseT.DivinationAndDraw) {
                return $"DivinationChoice action not allowed in GamePhase {sgame.GamePhase}.";
            }

            var phaseState = sgame.CurrentPhaseState;
            if (phaseState == null) {
                return "PhaseStates is null or empty.";
            }

            var divinationState = phaseState as DivinationPhaseState;
            if (divinationState == null) { return "Expected divination state."; }

            if (sgame.GetEntity(action.actor.iid) == null) {
                return "invalid DivinationChoice action: invalid actor";
            }
            if (action.actor.iid != divinationState.actingPlayerIID) {
                return "invalid DivinationChoice action: actor doesn't match divination state";
            }

            SPlayer splayer = GameSimulator.GetActingPlayerAndCheckTurn(sgame, action);
            if (splayer == null) { return "invalid DivinationChoice action: invalid acting player"; }

            SPlayer targetSplayer = sgame.players[divinationState.Candidates[0].owner];
            if (targetSplayer == null) { return "invalid target player"; }

            CardAbilityData abilityData = MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData(divinationState.abilityGuid);
            if (!XDebug.Verify(abilityData != null)) { return "invalid ability guid in state"; }

            int index = -1;
            var divinationEffect = abilityData.FindEffectAndIndex<DivinationEffect>(out index);
            if (!XDebug.Verify(index >= 0 && divinationEffect != null)) { return "couldn't find divination effect index"; }

            int candidatesCount = divinationState.Candidates != null ? divinationState.Candidates.Count : 0;
            // Peek moves every candidate to the top. The other styles move as many as the action
            // has targets, and this count sets how long the top moves take to animate.
            int toLibraryTopCount = (divinationEffect.style == Style.Peek) ? candidatesCount : action.TargetCount;

            float wheelToLibraryBottomTime = 0f;
            float presentationAnimateBetweenCardDelay = 0f;
            float totalStuffToDoTime = 0f;
            float senderLifeTime = 0f;
            // The timings stay 0 when no presentation is active. Example: 3 candidates, a 0.2 card
            // delay and a 0.5 wheel-to-library time give senderLifeTime 0.9, and each card is
            // blocked for 1.0.
            if (presentation.IsActive) {
                phaseState.PresentPreEndPhaseState(presentation);
                wheelToLibraryBottomTime = GameDatabase.UiData.WheelToLibraryTime;
                presentationAnimateBetweenCardDelay = SceneSingleton<GameController>.Instance.CardWheel.AnimateBetweenCardDelay;
                totalStuffToDoTime = toLibraryTopCount * presentationAnimateBetweenCardDelay;
                senderLifeTime = (XMath.Max(0, candidatesCount - 1) * presentationAnimateBetweenCardDelay) + wheelToLibraryBottomTime;
                foreach (SCard card in divinationState.Candidates) {
                    presentation.Block(card.Iid, PresentationChannel.All, 0f, senderLifeTime + 0.1f);
                }

                int actingPlayerIndex = splayer.Index;
                // After one card delay, closes the acting player's wheel if it is still controlled
                // by that player.
                presentation.Sequence(splayer.Iid, PresentationChannel.All, 0f, presentationAnimateBetweenCardDelay, () => {
                    if (GameController.GetPlayer(actingPlayerIndex).IsUiVisible) {
                        var cardWheel = SceneSingleton<GameController>.Instance.CardWheel;
                        if (XDebug.Verify(cardWheel != null) && cardWheel.ControllingPlayer.Index == actingPlayerIndex) {
                            cardWheel.RemoveAll(CardState.None, true, true);
                            cardWheel.HardClose();
                        }
                    }
                });
            }

            switch (divinationEffect.style) {
                case Style.Peek:
                    // Goes from the last candidate to the first while j counts up for the stagger.
                    // With candidates A,B,C, the order is C, B, A, so A, the first one drawn, is
                    // the last one placed.
                    for (int i = divinationState.Candidates.Count - 1, j = 0; i >= 0; --i, ++j) {
                        SCard scard = divinationState.Candidates[i];
                        if (scard == null || scard.owner != targetSplayer.Index) { return "unexpected target player"; }
                        divinationState.Candidates.RemoveAt(i);
                        drawOrPutOnLibrary(sgame, presentation, splayer, targetSplayer, scard, j, presentationAnimateBetweenCardDelay, wheelToLibraryBottomTime);
                    }
                    break;
                case Style.Bottom:
                    // Picked cards leave Candidates first, so only the unpicked ones are shuffled
                    // onto the bottom. A target that is not a candidate aborts with an error.
                    if (action.targets != null) {
                        for (int i = 0; i < action.targets.Length; ++i) {
                            // Each lookup uses targets[i].
                            int candidateIndex = divinationState.Candidates.FindIndex(x => x.iid == action.targets[i].iid);
                            if (candidateIndex == -1) { return "invalid DivinationChoice action: failed to find target in candidates"; }
                            SCard scard = divinationState.Candidates[candidateIndex];
                            if (scard == null || scard.owner != targetSplayer.Index) { return "unexpected target player"; }
                            divinationState.Candidates.RemoveAt(candidateIndex);
                            drawOrPutOnLibrary(sgame, presentation, splayer, targetSplayer, scard, i, presentationAnimateBetweenCardDelay, wheelToLibraryBottomTime);
                        }
                    }
                    // Uses the game's own rng, so the bottom order comes from the simulation's
                    // random source.
                    BrisaTec.Util.Algorithm.Shuffle(divinationState.Candidates, sgame.rng);
                    for (int i = 0; i < divinationState.Candidates.Count; ++i) {
                        SCard scard = divinationState.Candidates[i];
                        if (scard.owner != targetSplayer.Index) { return "unexpected target player"; }
                        // A single card going to the bottom keeps its reveal mask. With two or
                        // more, the shuffle hides which is which, so each one's reveal is cleared.
                        if (divinationState.Candidates.Count > 1) { scard.revealed = 0; }
                        targetSplayer.library.AddCardToBottom(scard);
                        sgame.RemoveEntity(scard.Iid);
                        // Bottom animations start after all top moves have been staggered, and are
                        // then staggered per card.
                        Library.SendCardToBottom(presentation, targetSplayer, scard, totalStuffToDoTime + (i * presentationAnimateBetweenCardDelay), wheelToLibraryBottomTime);
                    }
                    break;
                case Style.Shuffle: {
                        var toLibraryTopCards = new List<SCard>();
                        // Picked cards are only collected here. They are placed after the shuffle,
                        // so the shuffle can't bury them.
                        if (action.targets != null) {
                            for (int i = 0; i < action.targets.Length; ++i) {
                                int candidateIndex = divinationState.Candidates.FindIndex(x => x.iid == action.targets[i].iid);
                                if (candidateIndex == -1) { return "invalid DivinationChoice action: failed to find target in candidates"; }
                                SCard scard = divinationState.Candidates[candidateIndex];
                                if (scard == null || scard.owner != targetSplayer.Index) { return "unexpected target player"; }
                                divinationState.Candidates.RemoveAt(candidateIndex);
                                toLibraryTopCards.Add(scard);
                            }
                        }

                        // Computed before the loop because the library grows during it. A lone
                        // leftover going into an empty library stays revealed, and otherwise
                        // reveals are cleared.
                        bool hadAnyKnownList = divinationState.Candidates.Count > 1 || targetSplayer.library.Count > 0;
                        for (int i = 0; i < divinationState.Candidates.Count; ++i) {
                            SCard scard = divinationState.Candidates[i];
                            if (scard.owner != targetSplayer.Index) { return "unexpected target player"; }
                            if (hadAnyKnownList) { scard.revealed = 0; }
                            targetSplayer.library.AddCardShuffled(sgame.rng, scard);
                            sgame.RemoveEntity(scard.Iid);
                            Library.SendCardToDeckShuffled(presentation, targetSplayer, scard, totalStuffToDoTime + (i * presentationAnimateBetweenCardDelay), wheelToLibraryBottomTime);
                        }

                        // Picked cards go to the top (or hand) in action target order after the
                        // shuffle, with index i setting their animation stagger.
                        for (int i = 0; i < toLibraryTopCards.Count; ++i) {
                            SCard scard = toLibraryTopCards[i];
                            drawOrPutOnLibrary(sgame, presentation, splayer, targetSplayer, scard, i, presentationAnimateBetweenCardDelay, wheelToLibraryBottomTime);
                        }
                    }
                    break;
                default: XDebug.LogWarning("Unhandled divination style"); break;
            }
            // Runs for every style. An unhandled style only logs a warning, and the phase state is
            // still popped.
            Library.PresentKnownList(presentation, targetSplayer, senderLifeTime);

            if (presentation.IsActive) {
                var actingPlayer = GameController.GetPlayer(splayer.Index);
                if (XDebug.Verify(actingPlayer != null)) {
                    actingPlayer.CancelDecisionTimer();
                }
            }

            // Ends the divination phase only after all cards have been placed. Error returns above
            // leave the state on the stack.
            sgame.PopPhaseState();
            return null;
        }

        /// <summary>
        /// Places one chosen card. In DivinationAndDraw it fires Draw, reveals the card to the
        /// acting team, adds it to hand and fires AddCardToHand. Otherwise it reveals the card,
        /// adds it to the library top with its reveal mask and removes its entity. Each path then
        /// animates, offset by index × animInterval, or tracks the card when the game is
        /// repopulated on reload.
        /// </summary>
        private static void drawOrPutOnLibrary(SGame sgame, Presentation presentation, SPlayer actingSplayer, SPlayer targetSplayer, SCard scard, int index, float animInterval, float animLength) {
            if (sgame.GamePhase == GamePhaseT.DivinationAndDraw) {
                SAbilities.TriggerAbilities(new SActivationContext(sgame, targetSplayer, Trigger.Draw, scard));
                scard.RevealCardFaceAndStealthToTeam(sgame, actingSplayer.Index);
                targetSplayer.AddCardToHand(scard);
                SAbilities.TriggerAbilities(new SActivationContext(sgame, scard, Trigger.AddCardToHand, NullSEntity.Instance));

                if (presentation.IsActive) {
                    var player = GameController.GetPlayer(targetSplayer.GetPlayerIdx(sgame));
                    uint cardRevealed = scard.revealed;
                    uint cardRevealedStealth = scard.revealedStealth;
                    // The reveal masks are read after the reveal call so the hand shows the
                    // updated values.
                    if (XDebug.Verify(player != null)) { player.Hand.PresentDrawCardFromWheel(scard.Iid, cardRevealed, cardRevealedStealth, presentation, (index * animInterval)); }
                } else if (sgame.IsPopulateOnReload) {
                    GameController.TrackCard(scard.owner, targetSplayer.Index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.Hand);
                }
            } else {
                scard.RevealCardFaceAndStealthToTeam(sgame, actingSplayer.Index);
                targetSplayer.library.AddCardToTop(scard, scard.revealed);
                // The card now lives only as a library entry, so its game entity is removed.
                sgame.RemoveEntity(scard.iid);
                if (presentation.IsActive) {
                    Library.SendCardToTop(presentation, targetSplayer, scard, index * animInterval, animLength);
                } else if (sgame.IsPopulateOnReload) {
                    GameController.TrackCard(scard.owner, targetSplayer.Index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.Library);
                }
            }
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex) {
            return InternalActivate(ref context, ability, effectIndex, perform: true);
        }

        /// <summary>
        /// Shared by CanTarget (perform false) and Activate. Each target must resolve to a player,
        /// directly or through a library. A missing target player or acting player returns an Error
        /// result.
        /// </summary>
        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform) {
            if (context.sgame == null || context.sgame.IsGameOver) {
                return new ActivationResult(ActivationResultType.GameOver);
            }
            var result = new ActivationResult(ActivationResultType.NoTargets);
            CardEffect.InitializeActivationResultStealth(ref result, context.sactor, ability);

            var targets = context.GetTargets();
            foreach (ISEntity target in targets) {
                SPlayer targetSplayer = null;
                var player = target as SPlayer;
                if (player != null) { targetSplayer = player; } else {
                    var library = target as SLibrary;
                    if (library != null) { targetSplayer = library.SPlayer; }
                }
                if (targetSplayer == null) { return new ActivationResult(ActivationResultType.Error, "simulate DivinationEffect: invalid target splayer"); }
                SPlayer actingSplayer = context.ActingPlayer;
                if (actingSplayer == null) { return new ActivationResult(ActivationResultType.Error, "simulate DivinationEffect: invalid acting splayer"); }

                // Dry runs stop here with success and do not touch game state.
                if (!perform) { return new ActivationResult(ActivationResultType.Success); }

                int count = ability.Values[effectIndex].EvaluateInteger(ref context);

                // Capped by the target library's size. Example: a value of 5 with 3 library cards
                // gives 3, and an empty library gives 0. A count of 0 returns NoTargets and skips
                // any remaining targets.
                count = XMath.Clamp(count, 0, targetSplayer.library.Count);
                if (count == 0) { return new ActivationResult(ActivationResultType.NoTargets); }
                TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);

                GamePhaseT phaseT = andDraw ? GamePhaseT.DivinationAndDraw : GamePhaseT.Divination;
                // The state is pushed pending with no candidates. ActivatePhaseState draws the
                // cards later.
                var divinationState = new DivinationPhaseState(context.sgame.GenerateIID(), phaseT, actingSplayer, targetSplayer, ability.CardGuid, ability.Data.guid, count);
                context.sgame.PushPhaseState(divinationState);
                result.NoTargets = false;
                result.Success = true;
            }

            return result;
        }

        /// <summary>
        /// Second phase: fills the pending state's Candidates and starts the wheel presentation. It
        /// returns an error string when the phase, the pending flag, the player index/IID pairs,
        /// empty candidates or a non-negative count don't hold, and null otherwise.
        /// </summary>
        public static string ActivatePhaseState(SGame sgame) {
            if (sgame.GamePhase != GamePhaseT.Divination && sgame.GamePhase != GamePhaseT.DivinationAndDraw) {
                return "Expected game phase to be Divination or DivinationAndDraw";
            }
            var phaseState = sgame.CurrentPhaseState;
            var divinationState = phaseState as DivinationPhaseState;
            if (divinationState == null) { return "Null DivinationPhaseState"; }
            if (!divinationState.Pending) { return "Expected DivinationPhaseState to be pending"; }
            SPlayer actingSplayer = sgame.GetPlayer(divinationState.actingPlayerIndex);
            if (actingSplayer == null || actingSplayer.Iid != divinationState.actingPlayerIID) { return "Unable to get acting player"; }
            SPlayer targetSplayer = sgame.GetPlayer(divinationState.targetPlayerIndex);
            if (targetSplayer == null || targetSplayer.Iid != divinationState.targetPlayerIID) { return "Unable to get target player"; }
            if (divinationState.Candidates != null && divinationState.Candidates.Count != 0) { return "Expected null or empty candidates"; }
            if (divinationState.count < 0) { return "Expected count >= 0"; }

            // Cleared before drawing, so the state can't be activated a second time.
            divinationState.Pending = false;
            divinationState.Candidates = new List<SCard>(divinationState.count);

            // Draws up to count cards, stopping early when the library runs out. Example: count 3
            // with 2 library cards gives 2 candidates.
            for (int i = 0; i < divinationState.count && targetSplayer.library.Count > 0; ++i) {
                SLibCard sLibCard = targetSplayer.library.Draw();
                // Persisted out-of-play abilities are read, forgotten in the library and attached
                // to the new SCard, so they travel with the card.
                var abilities = targetSplayer.library.Recall(sLibCard.Iid);
                targetSplayer.library.Forget(sLibCard.Iid);
                // In a non-omniscient game the card gets a stealth IID.
                bool stealthIid = sgame.IsNonOmniscient;
                SCard sCard = new SCard(sgame, sLibCard.iid, sLibCard.Guid, targetSplayer.Index, sLibCard.Flags, stealthIid, true);
                sCard.AddPersistOutOfPlayAbilities(abilities);
                sCard.RevealCardFaceAndStealthToTeam(sgame, actingSplayer.Index);
                sCard.BurnState = sLibCard.BurnState;
                divinationState.Candidates.Add(sCard);
            }

            // If no card could be drawn, the state is cancelled instead of being presented.
            if (divinationState.Candidates.Count <= 0) {
                divinationState.Cancel(sgame);
            } else {
                if (sgame.IsPresentation) {
                    // The presentation object is disposed when the using block ends.
                    using (var presentation = Presentation.Build(sgame, "DivinationEffect.InternalActivate")) {
                        divinationState.Present(sgame, presentation, false);
                    }
                }
            }

            return null;
        }
    }
}

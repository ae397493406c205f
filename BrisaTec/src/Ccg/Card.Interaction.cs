/*
 * Lets a player drag a card out of the hand, burn it for mana, or cast it as a spell, item,
 * artifact, creature or lane enchantment, and plays the board animations for each result. A drag
 * holds the CardDragging modal state. On each frame of the drag, updateDragDropFunctions either
 * starts a one-stage cast or sets a drop action that reports why the card cannot be cast, and
 * OnEndDrag runs whichever drop action is set. UI casts build a GameAction and validate it with
 * GamePerformer; a rejected action snaps the card back to the hand, and an accepted one animates
 * the card and is then performed. Two-stage casts, lane picks and target picks go through the
 * TargetingController and the TwoStageCast modal state, whose end handler restores the layer,
 * hooks and highlight. Summon, Enchant, CastSpell and CastArtifact animate a played card to the
 * board and report its zone to the card tracker.
 */
using System;
using System.Collections;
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
        /// Checks whether the card can be played before allowing the drag to happen.
        /// </summary>
        public bool OnBeginDrag()
        {
            // Returns false without changing any state when the card may not be dragged.
            if (!IsDraggable)
            {
                return false;
            }

            // Cancels any hand path still running first, so an adjust or snap-back in flight no
            // longer pulls the card away from the pointer once the drag owns its position.
            AnimPath.Cancel(gameObject);
            SetState(CardState.Dragging);
            ModalStates.Instance.Set(ModalState.CardDragging, this);
            // Unsubscribed in OnEndDrag; any path that leaves Dragging without calling it keeps
            // the handler attached.
            ModalStates.Instance.Changed += OnModalStateChangeDuringDrag;
            // Records the card's current slot in the hand, so SnapBackToHand can return it to the
            // same index if the drop does not play it.
            restoreCardIdx = Owner.GetVisualIndexInHand(this);
            SetCastsShadows(true);
            // The dangly is created fresh for each drag and follows the card's transform. OnDrag
            // feeds it the drag direction as gravity, and OnEndDrag destroys it.
            dangly = Instantiate(GlobalSingleton<Db>.Instance.prefabs.Dangly);
            dangly.Init(transform);
            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            // The using block disposes the presentation right after the BeginDrag scenario event
            // has been fired with it, so anything the event presents is bound to this drag start.
            using (Presentation presentation = Presentation.Build(sgame, "Card.BeginDrag"))
            {
                SPlayer sPlayer = sgame.GetPlayer(Owner.Index);
                ISEntity entity = sgame.GetEntity(Iid);
                ScenarioScript.FireEvent(GameScriptContext.BeginDrag(sgame, sPlayer, entity, presentation));
            }

            return true;
        }

        public void OnDrag(Vector3 pointerPosition)
        {
            // The verify's result is not used, so the card is still moved even if this runs
            // outside a drag.
            XDebug.Verify(Dragging);
            // Converts the pointer's screen position into a world position, using the card's
            // current position as a reference, and also gives a normalized vector that becomes the
            // dangly's gravity.
            SceneSingleton<GameController>.Instance.DragScreenPosToWorldPos(pointerPosition, transform.position, out var pos, out var normalized);
            SetPosition(pos);
            if (dangly != null)
            {
                dangly.GravityNormal = normalized;
            }

            // Runs on every drag frame, so the cast mode and drop action follow the pointer as it
            // moves in and out of the hand and the mana bar.
            updateDragDropFunctions();
        }

        /// <summary>
        /// OnEndDrag calls the action once with this card and then clears it. A null action makes
        /// OnEndDrag snap the card back to the hand instead.
        /// </summary>
        public void SetDropAction(Action<Card> action)
        {
            DropAction = action;
        }

        public void OnEndDrag()
        {
            // Does nothing unless the card is in the Dragging state, so Burn, Summon, Enchant, the
            // cast methods and OnDestroy can call it whether or not a drag is running.
            if (Dragging)
            {
                DestroyPlaceholder();
                AnimPath.Cancel(gameObject);
                ModalStates.Instance.Changed -= OnModalStateChangeDuringDrag;
                ModalStates.Instance.Clear(ModalState.CardDragging);
                // Goes back to IdleInHand before the drop action, so the drop action starts from
                // the idle state and can move the card on.
                SetState(CardState.IdleInHand);
                // The dangly's object is destroyed and the reference cleared, so OnDrag's null
                // check skips it until the next drag creates a new one.
                if (dangly != null)
                {
                    Destroy(dangly.gameObject);
                    dangly = null;
                }

                SGame sgame = SceneSingleton<GameController>.Instance.SGame;
                using (Presentation presentation = Presentation.Build(sgame, "Card.EndDrag"))
                {
                    SPlayer sPlayer = sgame.GetPlayer(Owner.Index);
                    ISEntity entity = sgame.GetEntity(Iid);
                    ScenarioScript.FireEvent(GameScriptContext.EndDrag(sgame, sPlayer, entity, presentation));
                }

                // updateDragDropFunctions sets a drop action only while the pointer is outside the
                // hand and the mana bar, so a drop over the hand normally lands here and returns
                // the card to its slot.
                if (DropAction == null)
                {
                    SnapBackToHand();
                }
                else
                {
                    DropAction(this);
                    // The drop action is used once and then cleared, so a later drag begins with
                    // none.
                    DropAction = null;
                }

                // If the drop action left a one-stage cast started by this card still active, it
                // is cleared here, so its end handler restores the hand canvas, the highlight and
                // the targeting.
                if (ModalStates.Instance.GetActorForState(ModalState.OneStageCast) == this)
                {
                    ModalStates.Instance.Clear(ModalState.OneStageCast);
                }

                // Turns off the mana bar's drag feedback, which updateDragDropFunctions switched
                // on while the drag could react to the bar.
                Owner.ManaBar.UpdateDragDrop(false);
            }
        }

        private void OnModalStateChangeDuringDrag(object sender, ModalStateChangedArgs args)
        {
            // A new modal state from the list cancels an ongoing drag, such as opening settings or
            // losing focus.
            if (Dragging && GetDraggingCard() == this && args.Set && cancelDragModalStates.Contains(args.State))
            {
                Owner.Hand.CancelDragCard();
            }
        }

        /// <summary>
        /// The card that the front player is currently dragging, if any.
        /// </summary>
        public static Card GetDraggingCard()
        {
            if (SelectionController.FrontPlayer != null
                && SelectionController.FrontPlayer.SelectedObject is Card card
                && card.Dragging)
            {
                return card;
            }

            return null;
        }

        private bool isPointerInScreen()
        {
            // Unity's mouse position is in pixels from the bottom-left corner, so the pointer
            // counts as inside when 0 <= x < width and 0 <= y < height. For example, x equal to
            // Screen.width is already outside.
            return Input.mousePosition.x >= 0f && Input.mousePosition.x < Screen.width
                && Input.mousePosition.y >= 0f && Input.mousePosition.y < Screen.height;
        }

        private void updateDragDropFunctions()
        {
            // The mana bar shows drag feedback only while a drag is running and the bar can react
            // to this card; OnEndDrag switches it off again.
            Owner.ManaBar.UpdateDragDrop(Dragging && Owner.ManaBar.CanReactToCard(this));
            bool pointerInHand = Owner.Hand.IsPointerInside();
            bool pointerInManaBar = Owner.ManaBar.IsPointerInside();
            // The branches are tried in order and only one runs per frame: an active one-stage
            // cast, then an active two-stage cast, then starting a cast from a drag that has left
            // the hand.
            if (ModalStates.Instance.IsActive(ModalState.OneStageCast))
            {
                // A one-stage cast ends when the drag stops, the card can no longer be cast, or
                // the pointer comes back over the hand or the mana bar; clearing the modal runs
                // its end handler.
                if (!Dragging || !CanBeCast() || pointerInHand || pointerInManaBar)
                {
                    ModalStates.Instance.Clear(ModalState.OneStageCast);
                }
            }
            else if (ModalStates.Instance.IsActive(ModalState.TwoStageCast))
            {
                // A two-stage cast is ended here only when the card stops being castable; pointer
                // position does not matter for it.
                if (!CanBeCast())
                {
                    ModalStates.Instance.Clear(ModalState.TwoStageCast);
                }
            }
            else if (Dragging && Owner.IsUiEnabled)
            {
                // Leaving the hand and the mana bar while staying on screen arms the drop: a
                // castable card begins a one-stage cast, and any other card gets a drop action
                // that reports the cast error.
                if (!pointerInHand && !pointerInManaBar && isPointerInScreen())
                {
                    if (CanBeCast())
                    {
                        beginOneStageCasting();
                    }
                    else
                    {
                        SetDropAction(displayCardDropError);
                    }
                }
                else if (DropAction == new Action<Card>(displayCardDropError) || DropAction == new Action<Card>(onOneStageCastDrop))
                {
                    // Back over the hand or mana bar, only the two drop actions set in this method
                    // are removed. Delegates compare by target and method, so a new delegate for
                    // the same method on this card matches the stored one; other drop actions are
                    // kept.
                    SetDropAction(null);
                }
            }
        }

        private void displayCardDropError(Card card)
        {
            // A drop over the hand is not an error; nothing is shown and the card is left for the
            // hand.
            if (card.Owner.Hand.IsPointerInside())
            {
                return;
            }

            // The tutorial and then the hints get the first chance to handle the failed drop. If
            // either reports that it handled it, no message is shown and the card is not snapped
            // back here.
            if (TutorialController.HandleCardDropError(card))
            {
                return;
            }

            if (SceneSingleton<GameController>.IsInstantiated && SceneSingleton<GameController>.Instance.Hints.HandleOnDropError(card))
            {
                return;
            }

            // GetCastError returns a localization key. A null or empty key shows no message, but
            // the snap-back below still runs.
            string castError = card.GetCastError();
            if (!string.IsNullOrEmpty(castError))
            {
                string error = Localization.Get(castError);
                SceneSingleton<GameController>.Instance.DisplayError(error);
            }

            // The card is snapped back only if its logical container is still its owner's hand.
            if (XDebug.Verify(card.LogicalContainer == card.Owner.Hand))
            {
                card.SnapBackToHand();
            }
        }

        /// <summary>
        /// Switches the burning highlight and the threaten effect together. The effect is created
        /// only when none exists, so repeated calls with true do not stack effects.
        /// </summary>
        public void ThreatenBurn(bool threaten)
        {
            HighlightSelector.EnableFlags(HighlightStyleFlags.Burning, threaten);
            if (!threaten)
            {
                stopBurnThreatenFx();
            }
            else if (burnThreatenFx == null)
            {
                burnThreatenFx = PlayFxFromPrefab(GlobalSingleton<Db>.Instance.prefabs.CardBurnThreaten, this, 0);
            }
        }

        /// <summary>
        /// Clearing the reference lets a later ThreatenBurn(true) start a new effect. OnDestroy
        /// also calls this so the effect is stopped with the card.
        /// </summary>
        private void stopBurnThreatenFx()
        {
            if (burnThreatenFx != null)
            {
                burnThreatenFx.StopFx(false);
                burnThreatenFx = null;
            }
        }

        /// <summary>
        /// Does nothing when CanBeBurned is false. Otherwise it closes a zoom held by this card,
        /// removes the placeholder, cancels animations and unselects the card before building the
        /// burn action.
        /// </summary>
        public void BurnFromUi()
        {
            if (CanBeBurned())
            {
                if (ModalStates.Instance.GetActorForState(ModalState.CardZoom) == this)
                {
                    ModalStates.Instance.Clear(ModalState.CardZoom);
                }

                DestroyPlaceholder();
                AnimPath.Cancel(gameObject);
                SelectionController.AllPlayersUnselect(this);
                GameAction gameAction = GameAction.BuildBurn(this);
                // Validated before any animation, so a rejected burn just snaps back to the hand.
                string error = GamePerformer.Instance.ValidateAction(Owner, gameAction);
                if (error != null)
                {
                    SnapBackToHand();
                    return;
                }

                // The card starts animating to the burn target before Perform runs. An error from
                // Perform is only logged, and the animation already started is left running.
                AnimatePlayCard(Owner.BurnTarget, Db.UiData.PlayCardAnimateTime);
                error = GamePerformer.Instance.Perform(Owner, gameAction);
                if (error != null)
                {
                    XDebug.LogWarning(error);
                }
            }
        }

        public static float GetBurnContactTimeEstimate(IID cardIid)
        {
            // The contact time is measured once from a temporary effect instance and then cached
            // for all cards. If no card or effect is available, a fixed estimate is returned and
            // nothing is cached.
            if (!burnContactTime.HasValue)
            {
                Card card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(cardIid);
                FxRoot burnFx = FxRoot.CreateFromPrefab(GlobalSingleton<Db>.Instance.prefabs.CardBurnFx);
                if (card == null || burnFx == null)
                {
                    return Db.UiData.PlayCardAnimateTime + Db.UiData.ShowPlayedCardTime;
                }

                burnFx.Initialize(new FxParams(card, card.Owner, (int)card.CardData.burn));
                // Adds 0.1 after the effect's contact time; for example, a contact time of 0.8
                // gives 0.9, and that value is then returned for every later card.
                burnContactTime = burnFx.ContactTime + 0.1f;
                // The temporary effect was created only to read its contact time and is destroyed
                // at once.
                Destroy(burnFx.gameObject);
            }

            return burnContactTime.Value;
        }

        /// <summary>
        /// Static, so it is shared by every card; it stays null until the first successful
        /// measurement in GetBurnContactTimeEstimate.
        /// </summary>
        private static float? burnContactTime = null;

        /// <summary>
        /// Plays a burn on the board: ends any drag, marks the card Burning, sends a mana effect
        /// toward the owner's mana bar, and moves the card to the burn target. At the end of that
        /// path the face becomes a dissolving imposter and burnFinish takes over.
        /// </summary>
        public void Burn(bool isCardEphemeral)
        {
            OnEndDrag();
            SetCastsShadows(false);
            SetState(CardState.Burning);
            HighlightSelector.EnableFlags(HighlightStyleFlags.Burning, true);
            // Added to pending destruction at once, so the game side treats the card as gone while
            // it animates.
            SceneSingleton<GameController>.Instance.PendingDestruction.Add(Iid);
            // Back players use their own effect prefab. Either way the effect targets the owner's
            // mana bar, and the burn mana type is passed as the intensity value.
            FxRoot fxRoot = (Owner.IsBackPlayer ? GlobalSingleton<Db>.Instance.prefabs.CardBurnFxBackPlayer : GlobalSingleton<Db>.Instance.prefabs.CardBurnFx);
            PlayFxFromPrefab(fxRoot, new FxEntity(Owner.PlayerIdx, Owner.ManaBar.transform), (int)CardData.burn);
            // The burn material is picked from the database table by the card's burn mana type,
            // used as an index.
            Material burnMaterial = Db.UiData.CardBurnMaterial[(int)data.burn];
            XDebug.Verify(burnMaterial != null, "Missing burn material in game database for mana type: {0}", data.burn);
            CardTarget burnTarget = Owner.BurnTarget;
            SetVisualContainer(burnTarget);
            // Only the position and rotation of the burn target slot are used; the scale output is
            // discarded.
            burnTarget.GetCardPosition(this, out var pos, out var rot, out var _);
            AnimPath.Node[] nodes = new AnimPath.Node[1]
            {
                new AnimPath.Node(pos, rot, Db.UiData.PlayCardAnimateTime)
            };
            // The reveal flags for all players are read now, so the display copy made in the
            // callback is revealed to every player.
            uint revealed = SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags;
            // CardData is copied into a local so the callback builds the display copy from the
            // data as it was when Burn began.
            CardData cardCarddataCapture = CardData;
            // The finish flags make the callback run even if the path is destroyed, disabled,
            // cancelled or appended to, so the imposter swap and burnFinish still start in those
            // cases.
            AnimPath.Animate(gameObject, nodes, delegate
            {
                // A display-only copy with an invalid iid is created under the card's animation
                // root, so its face can be copied into the dissolving imposter.
                Card card = Instantiate(cardCarddataCapture);
                card.transform.SetParent(AnimationRoot, false);
                card.transform.localPosition = new Vector3(0f, 0f, 0.01f);
                card.transform.localRotation = Quaternion.identity;
                card.Init(IID.Invalid, cardCarddataCapture, BurnState.Burned, OwnerIndex, cardFlags, revealed, revealed, false, false);
                card.SetDisplayOnly();
                card.SetLayer(gameObject.layer);
                card.SetActive(true);
                card.ShowCard(1f, lerp: false);
                // The face is switched to a world-space imposter. Its material is replaced by a
                // new copy of the burn material that carries the imposter's texture, and the old
                // material is destroyed.
                EnableFaceImposter(true, ImposterRenderMode.WorldSpace);
                Material material = new Material(burnMaterial);
                material.mainTexture = FaceImposter.material.mainTexture;
                Destroy(FaceImposter.material);
                FaceImposter.material = material;
                HighlightSelector.ClearFlags();
                StartCoroutine(burnFinish(isCardEphemeral));
            }, AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | AnimPath.PathFlags.CallFinishOnCancel | AnimPath.PathFlags.CallFinishOnAppend | AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable | AnimPath.PathFlags.EaseIn | AnimPath.PathFlags.EaseOut);
            // Tracked as a burned card in the library even for ephemeral cards, which are banished
            // afterward.
            GameController.TrackCard(Owner.Index, PlayerIdx, Iid, CardGuid, 
                BurnState.Burned, CardFlags, RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.Library);
            TutorialController.OnBurnBegin(Owner, this);
            startGameplayCardToPlayTargetAudioClip(pos);
        }

        /// <summary>
        /// Coroutine started at the end of the burn path. It dissolves the imposter over
        /// ShowPlayedCardTime, raises OnBurned, then either banishes an ephemeral card or flies the
        /// card to the library and schedules it for destruction.
        /// </summary>
        private IEnumerator burnFinish(bool isCardEphemeral)
        {
            ThreatenBurn(false);
            float startTime = Time.time;
            float showTime = Db.UiData.ShowPlayedCardTime;
            // Time.time advances only between frames, so each loop step draws one dissolve frame.
            // With a show time of 0 the loop body never runs.
            while (Time.time < startTime + showTime)
            {
                // Runs from 0 toward 1 over ShowPlayedCardTime. For example, halfway through a 1 s
                // show time gives 0.5.
                float sliceAmount = (Time.time - startTime) / showTime;
                FaceImposter.material.SetFloat("_SliceAmount", sliceAmount);
                yield return null;
            }

            SceneSingleton<GameController>.Instance.RaiseOnBurned(Owner, this);
            if (isCardEphemeral)
            {
                BanishFromGame();
                yield break;
            }

            // The card flies to the midpoint between the library's draw and bottom targets. Its
            // rotation is a fixed turn that differs for back and front players, combined with the
            // library's own rotation.
            Vector3 libraryPosition = (Owner.Library.DrawTarget + Owner.Library.BottomTarget) / 2f;
            Quaternion libraryRotation = (Owner.IsBackPlayer ? Quaternion.Euler(180f, 0f, 0f) : Quaternion.Euler(0f, 180f, 0f));
            libraryRotation = Owner.Library.transform.rotation * libraryRotation;
            float time = Db.UiData.BurnToLibraryTime;
            // When the card reaches the library it is marked PendingDestruction and its GameObject
            // is handed to the controller for destruction.
            Action endFn = delegate
            {
                SetState(CardState.PendingDestruction);
                SceneSingleton<GameController>.Instance.ScheduleForDestruction(gameObject);
            };
            AnimPath.Animate(gameObject, libraryPosition, libraryRotation, time, endFn, AnimPath.PathFlags.Default);
            FxRoot fxRoot = null;
            fxRoot = (Owner.IsBackPlayer ? GlobalSingleton<Db>.Instance.prefabs.CardBurnFinishBackPlayer : GlobalSingleton<Db>.Instance.prefabs.CardBurnFinishFrontPlayer);
            // The finish effect is optional; without a prefab for this side, none plays.
            if (fxRoot != null)
            {
                FxParams parameters = new FxParams(this, this, (int)CardData.burn);
                FxRoot.PlayFromPrefab(fxRoot, parameters);
            }
        }

        /// <summary>
        /// Effects played without an explicit intensity use the displayed clear casting cost.
        /// </summary>
        public int DefaultFxIntensity => CastingCostClear;

        public FxRoot PlayFxFromPrefab(FxRoot fxPrefab)
        {
            return PlayFxFromPrefab(fxPrefab, this, DefaultFxIntensity);
        }

        /// <summary>
        /// The card's own casting effect name, when set, takes priority over the default prefab;
        /// with neither, nothing plays.
        /// </summary>
        private void playCastingVfx(Entity target, int intensity, FxRoot defaultFx)
        {
            if (!string.IsNullOrEmpty(data.castingVfx))
            {
                PlayFxFromPrefab(data.castingVfx, target, intensity);
            }
            else if (defaultFx != null)
            {
                PlayFxFromPrefab(defaultFx, target, intensity);
            }
        }

        /// <summary>
        /// Flies the card to a display point, holds it there, then lands it on the lane line. Local
        /// actions use a point in front of the camera and other actions use the shared summon
        /// target. Node times are measured from the start of the path, so each one adds to the one
        /// before.
        /// </summary>
        public void Summon(Lane lane, int laneLine, bool isLocalUIAction)
        {
            OnEndDrag();
            lane.OnCreatureSummoning(this);
            lane.GetCreaturePosition(out var pos, out var quaternion, out var _, laneLine);
            // The rotation from GetCreaturePosition is replaced by one that looks along the lane,
            // with the lane's up as up.
            quaternion = Quaternion.LookRotation(lane.transform.forward, lane.transform.up);
            List<AnimPath.Node> nodes = new List<AnimPath.Node>();
            GameDatabase.UIData uiData = Db.UiData;
            float pauseEndTime;
            if (isLocalUIAction)
            {
                Camera camera = Camera.main;
                Vector3 normalized = (camera.transform.position - pos).normalized;
                // The local display point lies SummonLocalDz along the line from the lane position
                // toward the camera.
                Vector3 displayPosition = pos + normalized * SceneSingleton<GameController>.Instance.SummonLocalDz;
                float creatureSummonLocalToDisplayTargetTime = uiData.CreatureSummonLocalToDisplayTargetTime;
                // Both display nodes share one position; the second node's later time holds the
                // card still for the pause before it moves to the lane.
                pauseEndTime = creatureSummonLocalToDisplayTargetTime + Db.UiData.CreatureSummonLocalDisplayPauseTime;
                nodes.Add(new AnimPath.Node(displayPosition, camera.transform.rotation, creatureSummonLocalToDisplayTargetTime, AnimPath.FieldFlags.CubicPos));
                nodes.Add(new AnimPath.Node(displayPosition, camera.transform.rotation, pauseEndTime, AnimPath.FieldFlags.CubicPos));
            }
            else
            {
                Transform summonTransform = SceneSingleton<GameController>.Instance.summonTarget.transform;
                float creatureSummonToDisplayTargetTime = uiData.CreatureSummonToDisplayTargetTime;
                pauseEndTime = creatureSummonToDisplayTargetTime + uiData.CreatureSummonDisplayPauseTime;
                nodes.Add(new AnimPath.Node(summonTransform.position, summonTransform.rotation, creatureSummonToDisplayTargetTime, AnimPath.FieldFlags.CubicPos));
                nodes.Add(new AnimPath.Node(summonTransform.position, summonTransform.rotation, pauseEndTime, AnimPath.FieldFlags.CubicPos));
            }

            // For example, display, pause and mat times of 0.3, 0.5 and 0.4 put the nodes at 0.3,
            // 0.8 and 1.2.
            float time = pauseEndTime + uiData.CreatureSummonToBattleMat;
            nodes.Add(new AnimPath.Node(pos, quaternion, time, AnimPath.FieldFlags.CubicPos));
            AnimPath.Animate(gameObject, nodes, delegate
            {
                SetState(CardState.InPlay);
                HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, false);
                UpdateCastableHighlight();
                SetActive(false);
                // A card whose stealth hides its identity always uses the default summon effect,
                // so its own contact effect is not shown; otherwise the card's own effect is used
                // when it names one.
                FxRoot fxRoot = ((!HasStealthAndIdentityHidden && !string.IsNullOrEmpty(CardData.SummonBoardContactFx)) ? FxRoot.CreateFromResource(CardData.SummonBoardContactFx) : FxRoot.CreateFromPrefab(GlobalSingleton<Db>.Instance.prefabs.CreatureSummonFxDefault));
                if (XDebug.Verify(fxRoot != null))
                {
                    FxParams parameters = new FxParams(this, lane, CardData.health);
                    fxRoot.StartFx(parameters);
                }

                FxUtil.Play(CardDataOrStealthCardData.EnterSfx, PlayerIdx, lane.transform.position);
            }, AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | AnimPath.PathFlags.CallFinishOnCancel | AnimPath.PathFlags.CallFinishOnAppend | AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable | AnimPath.PathFlags.EaseIn | AnimPath.PathFlags.EaseOut);
            // These steps run right after the path starts, so during the flight the card is
            // Casting with the casting highlight on; the callback later moves it to InPlay and
            // turns the highlight off.
            HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
            SetVisualContainer(SceneSingleton<GameController>.Instance.summonTarget);
            SetState(CardState.Casting);
            GameController.TrackCard(Owner.Index, PlayerIdx, Iid, CardGuid, BurnState, CardFlags,
                RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.InPlay);
            startGameplayCardToPlayTargetAudioClip(pos);
        }

        /// <summary>
        /// Same flight as Summon, but the node times are fractions of animLength rather than
        /// database times, and the landing spot is the lane's enchantment position.
        /// </summary>
        public void Enchant(Lane lane, float animLength, bool isLocalUIAction)
        {
            OnEndDrag();
            lane.OnEnchanting(this);
            SetState(CardState.Casting);
            HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
            SetVisualContainer(SceneSingleton<GameController>.Instance.summonTarget);
            lane.GetEnchantmentPosition(out var pos, out var quaternion, out var _);
            // The enchantment rotation from the lane is combined with the lane's reading
            // orientation.
            quaternion *= lane.GetReadingOrientation();
            Transform summonTransform = SceneSingleton<GameController>.Instance.summonTarget.transform;
            List<AnimPath.Node> list = new List<AnimPath.Node>();
            if (isLocalUIAction)
            {
                Camera camera = Camera.main;
                Vector3 normalized = (camera.transform.position - pos).normalized;
                Vector3 displayPosition = pos + normalized * SceneSingleton<GameController>.Instance.SummonLocalDz;
                // Times are fractions of animLength: it arrives at the display point at 35%, holds
                // until 75%, and lands at 100%.
                list.Add(new AnimPath.Node(displayPosition, camera.transform.rotation, animLength * 0.35f, AnimPath.FieldFlags.CubicPos));
                list.Add(new AnimPath.Node(displayPosition, camera.transform.rotation, animLength * 0.75f, AnimPath.FieldFlags.CubicPos));
            }
            else
            {
                list.Add(new AnimPath.Node(summonTransform.position, summonTransform.rotation, animLength * 0.35f, AnimPath.FieldFlags.CubicPos));
                list.Add(new AnimPath.Node(summonTransform.position, summonTransform.rotation, animLength * 0.75f, AnimPath.FieldFlags.CubicPos));
            }

            list.Add(new AnimPath.Node(pos, quaternion, animLength, AnimPath.FieldFlags.CubicPos));
            AnimPath.Animate(gameObject, list, delegate
            {
                SetState(CardState.InPlay);
                HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, false);
                UpdateCastableHighlight();
                SetActive(false);
                // The enchantment's health value is passed as the effect intensity, and the lane
                // enchantment default is used when the card names no casting effect.
                playCastingVfx(lane, CardData.health, GlobalSingleton<Db>.Instance.prefabs.LaneEnchantmentSummonFxDefault);
            }, AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | AnimPath.PathFlags.CallFinishOnCancel | AnimPath.PathFlags.CallFinishOnAppend | AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable | AnimPath.PathFlags.EaseIn | AnimPath.PathFlags.EaseOut);
            TutorialController.OnCastSpell(lane.Player, this);
            GameController.TrackCard(Owner.Index, PlayerIdx, Iid, CardGuid, BurnState, CardFlags,
                RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.InPlay);
            startGameplayCardToPlayTargetAudioClip(pos);
        }

        /// <summary>
        /// Returns without any change unless the card is a spell or item and a caster is given.
        /// </summary>
        public void CastSpell(Player caster, IEnumerable<ISEntity> targets, bool isLocalUIAction)
        {
            if (!XDebug.Verify((CardData.type == BrisaTec.Ccg.CardType.Spell || CardData.type == BrisaTec.Ccg.CardType.Item) && caster != null))
            {
                return;
            }

            OnEndDrag();
            SetState(CardState.Casting);
            HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
            // Targeting lines are drawn only for remote casts; the local player's own arrows
            // already show the target.
            if (!isLocalUIAction && SceneSingleton<GameController>.Instance.ShowCastingArrows && CardData.TargetingLine)
            {
                ShowTargetingLines(caster, targets);
            }

            // tryAppend asks AnimPath to append this path to one already running. At its end the
            // casting effect plays on each target that has a board object.
            AnimatePlayCard(caster.CastTarget, Db.UiData.PlayCardAnimateTime, 0f, delegate
            {
                HighlightSelector.ClearFlags();
                foreach (ISEntity target in targets)
                {
                    // Targets that have no object on the client side are skipped.
                    Entity entity = SceneSingleton<GameController>.Instance.TryGetObject<Entity>(target.Iid);
                    if (entity != null)
                    {
                        playCastingVfx(entity, CardData.health, null);
                    }
                }
            }, tryAppend: true);
            TutorialController.OnCastSpell(caster, this, targets);
        }

        /// <summary>
        /// Returns the path's total time from castArtifact, or 0 when the card is not an artifact
        /// or the player is null.
        /// </summary>
        public float CastArtifact(Player player, int slotIndex, bool isLocalUIAction)
        {
            if (!XDebug.Verify(CardData.type == BrisaTec.Ccg.CardType.Artifact && player != null))
            {
                return 0f;
            }

            float result = castArtifact(player, slotIndex, isLocalUIAction, delegate
            {
                SetState(CardState.InPlay);
                HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, false);
                UpdateCastableHighlight();
                ShowCard(0f, lerp: true);
            });
            PlayerModifierSlot playerModifierSlot = player.GetPlayerModifierSlot(slotIndex);
            startGameplayCardToPlayTargetAudioClip(playerModifierSlot.transform.position);
            return result;
        }

        /// <summary>
        /// Animates an artifact into the caster's modifier slot and returns the path's total time.
        /// It returns 0 with no animation when the slot is missing. onAnimated runs at the end of
        /// the path after the casting effect.
        /// </summary>
        private float castArtifact(Player caster, int slotIndex, bool isLocalUIAction, Action onAnimated = null)
        {
            OnEndDrag();
            SetState(CardState.Casting);
            HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
            PlayerModifierSlot slot = caster.GetPlayerModifierSlot(slotIndex);
            if (!XDebug.Verify(slot != null))
            {
                return 0f;
            }

            Action onEnd = delegate
            {
                HighlightSelector.ClearFlags();
                playCastingVfx(slot, CardData.health, null);
                if (onAnimated != null)
                {
                    onAnimated();
                }
            };
            float result = 0f;
            // The burn target's position, rotation and scale serve as the hold point for remote
            // casts.
            caster.BurnTarget.GetCardPosition(this, out var pos, out var rot, out var sca);
            List<AnimPath.Node> nodes = new List<AnimPath.Node>();
            if (isLocalUIAction)
            {
                // The local cast flies straight to the slot over twice PlayCardAnimateTime. The
                // remote cast also holds at the burn target for ShowCastArtifactTime, and the
                // returned value matches the path's total time.
                result = Db.UiData.PlayCardAnimateTime * 2f;
                // The card shrinks to a third of its current world scale as it reaches the slot.
                nodes.Add(new AnimPath.Node(slot.transform.position, slot.transform.rotation, transform.lossyScale / 3f, result));
            }
            else
            {
                nodes.Add(new AnimPath.Node(pos, rot, sca, Db.UiData.PlayCardAnimateTime, AnimPath.FieldFlags.CubicPos));
                nodes.Add(new AnimPath.Node(pos, rot, sca, Db.UiData.PlayCardAnimateTime + Db.UiData.ShowCastArtifactTime, AnimPath.FieldFlags.Drift));
                // For example, PlayCardAnimateTime 0.4 and ShowCastArtifactTime 1 put the nodes at
                // 0.4, 1.4 and 1.8, and the returned time is also 1.8.
                nodes.Add(new AnimPath.Node(slot.transform.position, slot.transform.rotation, transform.lossyScale / 3f,
                        Db.UiData.ShowCastArtifactTime + Db.UiData.PlayCardAnimateTime * 2f));
                result = Db.UiData.PlayCardAnimateTime * 2f + Db.UiData.ShowCastArtifactTime;
            }

            AnimPath.Animate(gameObject, nodes, onEnd, AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | AnimPath.PathFlags.CallFinishOnCancel | AnimPath.PathFlags.CallFinishOnAppend | AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable | AnimPath.PathFlags.EaseIn | AnimPath.PathFlags.EaseOut);
            GameController.TrackCard(Owner.Index, PlayerIdx, Iid, CardGuid, BurnState, CardFlags, RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.InPlay);
            return result;
        }

        /// <summary>
        /// Returns the first non-empty wheel title among living abilities that fire on the trigger,
        /// in the order GetAbilities gives them. Returns null when none has one.
        /// </summary>
        public string GetWheelTitle(Trigger trigger)
        {
            SCardAbility[] abilities = Abilities.GetAbilities(CardData);
            foreach (SCardAbility sCardAbility in abilities)
            {
                if (sCardAbility.IsAlive && sCardAbility.Data.IsTriggered(trigger) && !string.IsNullOrEmpty(sCardAbility.Data.WheelTitle))
                {
                    return sCardAbility.Data.WheelTitle;
                }
            }

            return null;
        }

        /// <summary>
        /// Cards with an empty type or an unhandled type do nothing here.
        /// </summary>
        public void CastFromUi()
        {
            if (!XDebug.Verify(CanBeCast()))
            {
                return;
            }

            switch (CardData.type)
            {
                case BrisaTec.Ccg.CardType.Spell:
                case BrisaTec.Ccg.CardType.Item:
                    castSpellFromUi();
                    break;
                case BrisaTec.Ccg.CardType.Artifact:
                    castArtifactFromUi();
                    break;
                // Creatures and lane enchantments choose a lane through the two-stage cast.
                case BrisaTec.Ccg.CardType.Creature:
                case BrisaTec.Ccg.CardType.LaneEnchantment:
                    beginTwoStageCasting();
                    break;
            }
        }

        /// <summary>
        /// Chooses how a spell or item is cast from the targeting style of its cast trigger:
        /// through the targeting controller, a hand or graveyard picker (after picking a player
        /// when none is fixed), or an immediate cast.
        /// </summary>
        private void castSpellFromUi()
        {
            if (!XDebug.Verify((CardData.type == BrisaTec.Ccg.CardType.Spell || CardData.type == BrisaTec.Ccg.CardType.Item) && CanBeCast()))
            {
                return;
            }

            // A spell or item with no cast trigger is left where it is, with no cast and no
            // snap-back.
            if (!CardData.TryGetCastSpellOrItemTrigger(out var outtrigger))
            {
                return;
            }

            CardTargetingStyle targetingStyle = GetTargetingStyle(outtrigger, out var targetPlayer);
            if (targetingStyle == CardTargetingStyle.TargetingController)
            {
                beginTwoStageCasting();
                return;
            }

            if (targetingStyle == CardTargetingStyle.CardInHand)
            {
                if (targetPlayer == null)
                {
                    beginTwoStageCasting();
                    return;
                }

                beginSpellCardTargeting(targetPlayer);
                return;
            }

            if (targetingStyle == CardTargetingStyle.CardInGraveyard)
            {
                if (targetPlayer == null)
                {
                    beginTwoStageCasting();
                    return;
                }

                beginSpellGraveyardTargeting(Owner, targetPlayer, GetWheelTitle(outtrigger));
                return;
            }

            // Cast with no target uses NullEntity unless a player was found to target.
            IEntity item = NullEntity.Instance;
            if (targetPlayer != null)
            {
                item = targetPlayer;
            }

            performCastSpell(new ActionTarget[1] { item.BuildActionTarget() });
        }

        /// <summary>
        /// The targeting controller chooses a slot and calls performCastArtifact, which treats a
        /// null slot as a cancel.
        /// </summary>
        private void castArtifactFromUi()
        {
            SceneSingleton<TargetingController>.Instance.GetArtifactCastTarget(Owner, this, CardData, performCastArtifact);
        }

        /// <summary>
        /// Starts the artifact cast once a slot is chosen. A rejected action snaps the card back; a
        /// valid one animates to the cast target and is performed.
        /// </summary>
        private void performCastArtifact(PlayerModifierSlot target)
        {
            if (target != null)
            {
                AnimPath.Cancel(gameObject);
                // The card is set to PendingCast before validation, so GetCastError reports a
                // pending cast from this point on.
                SetState(CardState.PendingCast);
                HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
                GameAction gameAction = GameAction.BuildCastArtifactOrCastArtifactOutOfTurn(this, target);
                if (GamePerformer.Instance.ValidateAction(Owner, gameAction) != null)
                {
                    SnapBackToHand();
                    return;
                }

                // The hover value of 1 keeps the card at the cast target for 1 more second after
                // it arrives.
                AnimatePlayCard(Owner.CastTarget, Db.UiData.PlayCardAnimateTime, 1f);
                // Perform follows a successful validation; its result is checked only by the
                // verify.
                XDebug.Verify(GamePerformer.Instance.Perform(Owner, gameAction) == null);
            }
            else
            {
                cancelCasting();
            }
        }

        /// <summary>
        /// Expects the chosen target to be a lane the owner controls. Anything else stops here
        /// without changing the card's state.
        /// </summary>
        private void performSummonOrEnchant(IEntity target)
        {
            Lane lane = target as Lane;
            if (!XDebug.Verify(lane != null && lane.IsLaneController(Owner)))
            {
                return;
            }

            SetState(CardState.PendingCast);
            // Any type other than Creature builds a lane enchant action.
            GameAction gameAction = ((CardData.type != BrisaTec.Ccg.CardType.Creature)
                ? GameAction.BuildEnchantLaneOrEnchantLaneOutOfTurn(this, lane)
                : GameAction.BuildSummonOrSummonOutOfTurn(this, lane));
            string error = GamePerformer.Instance.ValidateAction(Owner, gameAction);
            if (error != null)
            {
                // The failure is logged only when the client runs stand-alone; in every case the
                // card snaps back.
                if (GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.IsStandAlone)
                {
                    XDebug.LogWarning($"Failed to apply action: {gameAction}: error: {error}");
                }

                SnapBackToHand();
            }
            else
            {
                // The card flies toward the lane's creature position while the action is
                // performed.
                animatePlayCardBoard(lane, Db.UiData.CreatureSummonToBattleMat);
                XDebug.Verify(GamePerformer.Instance.Perform(Owner, gameAction) == null);
            }
        }

        /// <summary>
        /// Shared last step for spells and items. valueStore carries extra values into the action,
        /// such as the option picked in selectChoice.
        /// </summary>
        private void performCastSpell(ActionTarget[] targets, Dictionary<string, object> valueStore = null)
        {
            AnimPath.Cancel(gameObject);
            SetState(CardState.PendingCast);
            GameAction gameAction = GameAction.BuildCastSpellOrCastSpellOutOfTurn(this, targets, valueStore);
            if (GamePerformer.Instance.ValidateAction(Owner, gameAction) != null)
            {
                SnapBackToHand();
                return;
            }

            AnimatePlayCard(Owner.CastTarget, Db.UiData.PlayCardAnimateTime);
            HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
            XDebug.Verify(GamePerformer.Instance.Perform(Owner, gameAction) == null);
        }

        /// <summary>
        /// secondStage picks the two-stage targeting styles. Spells and items whose cast does not
        /// use single-target control skip the controller entirely, and only spells and items get
        /// the casting preview callbacks.
        /// </summary>
        private void beginTargetingController(bool secondStage = false)
        {
            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            SCard sCard = sgame.GetEntity<SCard>(Iid);
            if (!XDebug.Verify(sCard != null))
            {
                return;
            }

            bool useTargetingController = true;
            TargetingStyle targetingStyle = TargetingStyle.Default;
            Action<IEntity> onStartTargeting = null;
            Action<IEntity> onEndTargeting = null;
            switch (CardData.type)
            {
                case BrisaTec.Ccg.CardType.Spell:
                case BrisaTec.Ccg.CardType.Item:
                {
                    // GetTargets and the targeting checks evaluate from the acting player's side,
                    // so it is set to the card's owner first.
                    sgame.ActingPlayer = sCard.owner;
                    CardData.TryGetCastSpellOrItemTrigger(out var outtrigger);
                    useTargetingController = CardAbilities.UseSingleTargetTargetingController(sgame, sCard, outtrigger);
                    targetingStyle = (secondStage ? TargetingStyle.TwoStageSpellAbility : TargetingStyle.SpellAbility);
                    onStartTargeting = showCastingPreview;
                    onEndTargeting = hideCastingPreview;
                    break;
                }
                case BrisaTec.Ccg.CardType.Creature:
                case BrisaTec.Ccg.CardType.LaneEnchantment:
                    targetingStyle = (secondStage ? TargetingStyle.TwoStageCard : TargetingStyle.Card);
                    break;
            }

            // Artifacts and other types keep the default style and always start the controller
            // here; only spells and items can turn it off.
            if (useTargetingController)
            {
                SceneSingleton<TargetingController>.Instance.StartTargeting(GameController.GetActiveController(this), this, targetingStyle, isValidTargetForTargetingController, delegate(TargetingController.TargetingEndParams args)
                {
                    onEndTargetingController(args.target);
                }, onStartTargeting, onEndTargeting);
            }
        }

        /// <summary>
        /// Checks each candidate the controller offers. The card must exist and belong to its
        /// owner, the tutorial must allow the target, and the target must exist in the game.
        /// Player-card spells then test the library, graveyard or hand the target stands for;
        /// anything else falls back to SCard.CanTarget.
        /// </summary>
        private bool isValidTargetForTargetingController(IEntity target)
        {
            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            SCard sCard = sgame.GetEntity<SCard>(Iid);
            if (!XDebug.Verify(sCard != null))
            {
                return false;
            }

            if (!XDebug.Verify(Owner != null && sCard.owner == Owner.Index))
            {
                return false;
            }

            // The tutorial and target checks below evaluate for the acting player, so it is set to
            // the owner first.
            sgame.ActingPlayer = Owner.Index;
            if (!TutorialController.CanTarget(target))
            {
                return false;
            }

            ISEntity entity = sgame.GetEntity(target.Iid);
            if (entity == null)
            {
                return false;
            }

            if (sCard.CardData.type == BrisaTec.Ccg.CardType.Spell || sCard.CardData.type == BrisaTec.Ccg.CardType.Item)
            {
                if (!sCard.CardData.TryGetCastSpellOrItemTrigger(out var outtrigger))
                {
                    return false;
                }

                TargetFlagSet targetFlagsForTrigger = sCard.Abilities.GetTargetFlagsForTrigger(sCard.CardData, outtrigger);
                if (targetFlagsForTrigger.HasAnyFlags(TargetFlagPreset.PlayerCard) || targetFlagsForTrigger.HasAnyFlags(TargetFlagPreset.CardsOutOfPlay))
                {
                    if (targetFlagsForTrigger.HasAnyFlags(TargetFlag.Library) || targetFlagsForTrigger.HasAnyFlags(TargetFlagPreset.CardsInLibrary))
                    {
                        SLibrary sLibrary = entity as SLibrary;
                        if (sLibrary != null && sLibrary.SPlayer != null)
                        {
                            List<SCard> libraryCards = new List<SCard>();
                            foreach (SLibCard libCard in sLibrary)
                            {
                                // Temporary SCards with an invalid iid are built from the library
                                // guids, so the targeting rules can test cards that have no game
                                // entity.
                                libraryCards.Add(new SCard(sgame, IID.Invalid, libCard.Guid, sLibrary.SPlayer.Index, CardFlags.None, true, false));
                            }

                            // A library target is valid when at least one of its cards could be
                            // targeted by one of the spell's abilities.
                            return canTargetPlayerCard(SceneSingleton<GameController>.Instance.SGame, sCard, sLibrary.SPlayer, outtrigger, libraryCards);
                        }
                    }

                    if (targetFlagsForTrigger.HasAnyFlags(TargetFlag.Graveyard) || targetFlagsForTrigger.HasAnyFlags(TargetFlagPreset.CardsInGraveyard))
                    {
                        SGraveyard sGraveyard = entity as SGraveyard;
                        if (sGraveyard != null && sGraveyard.SPlayer != null)
                        {
                            // A graveyard target is tested against the cards it holds now.
                            return canTargetPlayerCard(SceneSingleton<GameController>.Instance.SGame, sCard, sGraveyard.SPlayer, outtrigger, sGraveyard.Cards);
                        }
                    }

                    SPlayer sPlayer = entity as SPlayer;
                    // A general player-card targeter that names no library or graveyard targets
                    // the player's hand.
                    bool targetsPlayerCard = targetFlagsForTrigger.HasAnyFlags(TargetFlagPreset.PlayerCard) && !targetFlagsForTrigger.HasAnyFlags(TargetFlag.Library, TargetFlag.Graveyard);
                    if (sPlayer != null && (targetsPlayerCard || targetFlagsForTrigger.HasAnyFlags(TargetFlagPreset.CardsInHand)) && canTargetPlayerCard(SceneSingleton<GameController>.Instance.SGame, sCard, sPlayer, outtrigger, sPlayer.hand))
                    {
                        return true;
                    }
                }
            }

            // Reached when no player-card rule accepted the target, including a library or
            // graveyard that has no player.
            return sCard.CanTarget(sgame, entity);
        }

        private int getArtifactCastSlot(SPlayer splayer, SCard scard)
        {
            return splayer.GetCastPlayerModifierSlotIndex(scard);
        }

        /// <summary>
        /// Applies the cast to a preview of the game and shows the result for the hovered target. A
        /// missing card, player, slot or entity, or an error while applying, returns without
        /// showing anything.
        /// </summary>
        private void showCastingPreview(IEntity target)
        {
            SGame sGame = SceneSingleton<GameController>.Instance.SGame;
            SCard sCard = sGame.GetEntity<SCard>(Iid);
            if (!XDebug.Verify(sCard != null))
            {
                return;
            }

            sGame.ActingPlayer = sCard.owner;
            // A null target, or one whose action target type is None, is previewed as a cast with
            // no target.
            ISEntity sEntity = ((target != null && (target.ActionTargetType != ActionTarget.Type.None)) ? sGame.GetEntity(target.Iid) : NullSEntity.Instance);
            if (sEntity == null)
            {
                return;
            }

            // The preview is built around the lane of the target entity.
            GameActionPreview gameActionPreview = new GameActionPreview(sGame, PlayerIdx, sEntity.Lane);
            GameAction action;
            if (CardData.type == BrisaTec.Ccg.CardType.Artifact)
            {
                SPlayer sPlayer = sGame.GetPlayer(sCard.owner);
                if (!XDebug.Verify(sPlayer != null))
                {
                    return;
                }

                // Artifacts are previewed in the slot the player would cast them into, and show
                // nothing when that index is not valid.
                int castPlayerModifierSlotIndex = sPlayer.GetCastPlayerModifierSlotIndex(sCard);
                if (!sPlayer.PlayerModifierSlots.IsValidIdx(castPlayerModifierSlotIndex))
                {
                    return;
                }

                action = GameAction.BuildCastArtifactOrCastArtifactOutOfTurn(sGame, sCard, sPlayer.PlayerModifierSlots[castPlayerModifierSlotIndex]);
            }
            else
            {
                action = GameAction.BuildCastSpellOrCastSpellOutOfTurn(sGame, sCard, new ActionTarget[] { target.BuildActionTarget() });
            }

            string error = gameActionPreview.ApplyAction(PlayerIdx, action);
            if (error != null)
            {
                XDebug.Log("Failed to preview cast: " + error);
                return;
            }

            // Unless the extended combat preview is on, only the chosen target's changes are
            // shown.
            gameActionPreview.SpecificOnly = !GlobalSingleton<ClientController>.Instance.ExtendedCombatPreview;
            gameActionPreview.AddSpecific(target);
            gameActionPreview.Show();
        }

        /// <summary>
        /// Removes every persistent effect whose key starts with the preview prefix, then hides the
        /// preview itself.
        /// </summary>
        private void hideCastingPreview()
        {
            SceneSingleton<GameController>.Instance.RemoveKeyedPersistentFx((string key) => key.StartsWith("$preview_"));
            GameActionPreview.Hide();
        }

        /// <summary>
        /// Matches the targeting controller's end callback type; the target argument is not used.
        /// </summary>
        private void hideCastingPreview(IEntity target)
        {
            hideCastingPreview();
        }

        /// <summary>
        /// True if any living ability that fires on the trigger, is not spent for the turn and
        /// targets player cards can target at least one candidate card. An empty candidate list
        /// gives false.
        /// </summary>
        private bool canTargetPlayerCard(SGame sgame, SCard scard, SPlayer targetPlayer, Trigger trigger, IEnumerable<SCard> candidateCards)
        {
            SCardAbility[] abilities = scard.Abilities.GetAbilities(scard.CardData);
            foreach (SCardAbility sCardAbility in abilities)
            {
                // Skips abilities already used this turn when they are once per turn, and skips
                // abilities with First or Last targeting.
                if (sCardAbility.IsAlive && (!sCardAbility.OncePerTurn || !(sCardAbility.usedOnTurn == sgame.Turn)) && sCardAbility.IsTriggered(trigger)
                    && (sCardAbility.Data.targetFlags.HasAnyFlags(TargetFlagPreset.PlayerCard) || sCardAbility.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsOutOfPlay))
                    && !sCardAbility.Data.targetFlags.HasAnyFlags(TargetFlag.Last, TargetFlag.First))
                {
                    foreach (SCard candidateCard in candidateCards)
                    {
                        if (canTargetPlayerCard(sgame, scard, sCardAbility, candidateCard, trigger))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private bool canTargetPlayerCard(SGame sgame, SCard scard, SCardAbility ability, SCard targetCard, TriggerSet trigger)
        {
            SActivationContext context = new SActivationContext(sgame, scard, trigger, targetCard);
            // A passing trigger condition still needs the ability's own target test; otherwise the
            // ability's own target test decides.
            if (ability.Data.triggerConditionEval != null && ability.Data.triggerConditionEval.Evaluate(ref context) != 0L
                && ability.IsTriggeredOnTarget(context))
            {
                return true;
            }

            return ability.IsTriggeredOnTarget(context);
        }

        /// <summary>
        /// Turns the target chosen in the targeting controller into the next step: a cancel, a
        /// choice panel, a hand or graveyard picker, or the final cast, summon or enchant.
        /// </summary>
        private void onEndTargetingController(IEntity target)
        {
            hideCastingPreview(target);
            if (target == null || (target.ActionTargetType == ActionTarget.Type.None))
            {
                cancelCasting();
                return;
            }

            // For creatures and lane enchantments the trigger stays Trigger.Last, which is the
            // trigger passed when reading target flags below.
            Trigger outtrigger = Trigger.Last;
            if (CardData.type == BrisaTec.Ccg.CardType.Spell || CardData.type == BrisaTec.Ccg.CardType.Item)
            {
                if (CardData.TryGetCastSpellOrItemTrigger(out outtrigger))
                {
                    SCardAbility[] abilitiesForTrigger = Abilities.GetAbilitiesForTrigger(CardData, outtrigger);
                    foreach (SCardAbility sCardAbility in abilitiesForTrigger)
                    {
                        // The first ability with activation choices opens the choice panel and
                        // stops the cast until an option is picked.
                        if (sCardAbility.Data.HasActivationChoices)
                        {
                            presentChoices(sCardAbility, new List<IEntity> { target }.ToActionTargetArray());
                            return;
                        }
                    }
                }
            }

            TargetFlagSet targetFlagsForTrigger = Abilities.GetTargetFlagsForTrigger(CardData, outtrigger);
            if ((targetFlagsForTrigger.HasAnyFlags(TargetFlagPreset.PlayerCard) || targetFlagsForTrigger.HasAnyFlags(TargetFlagPreset.CardsOutOfPlay))
                && !targetFlagsForTrigger.HasAnyFlags(TargetFlag.Last))
            {
                // The player comes from a Player target directly, or from a library or graveyard
                // target when the flags allow that zone.
                Player player = target as Player;
                if (player == null && targetFlagsForTrigger.HasAnyFlags(TargetFlagPreset.CardsInLibrary | TargetFlag.Library) && target is Library library)
                {
                    player = library.Player;
                }

                if (player == null && targetFlagsForTrigger.HasAnyFlags(TargetFlagPreset.CardsInGraveyard | TargetFlag.Graveyard) && target is Graveyard graveyard)
                {
                    player = graveyard.Owner;
                }

                // Graveyard flags are tested before library flags, and a plain player-card spell
                // opens the hand picker.
                if (player != null)
                {
                    if (targetFlagsForTrigger.HasAnyFlags(TargetFlagPreset.CardsInGraveyard | TargetFlag.InGraveyard))
                    {
                        beginSpellGraveyardTargeting(Owner, player, GetWheelTitle(outtrigger));
                        return;
                    }

                    if (targetFlagsForTrigger.HasAnyFlags(TargetFlagPreset.CardsInLibrary | TargetFlag.InLibrary))
                    {
                        XDebug.LogError("Indirect casting of library targeting spell is NYI");
                        return;
                    }

                    beginSpellCardTargeting(player);
                    return;
                }
            }

            if (CardData.type == BrisaTec.Ccg.CardType.Spell || CardData.type == BrisaTec.Ccg.CardType.Item)
            {
                performCastSpell(new List<IEntity> { target }.ToActionTargetArray());
            }
            else if (CardData.type == BrisaTec.Ccg.CardType.Creature || CardData.type == BrisaTec.Ccg.CardType.LaneEnchantment)
            {
                performSummonOrEnchant(target);
            }
        }

        /// <summary>
        /// The panel passes the chosen option to selectChoice. The targets array is held by the
        /// callback until then.
        /// </summary>
        private void presentChoices(SCardAbility ability, ActionTarget[] targets)
        {
            if (!XDebug.Verify(SceneSingleton<GameController>.Instance.CastingChoicePanel != null && targets != null && ability.Data.HasActivationChoices))
            {
                return;
            }

            SceneSingleton<GameController>.Instance.CastingChoicePanel.Show(Localization.Get("ChooseAnOption"), ability.Data.ActivationChoices, delegate (CastingChoice opt)
            {
                selectChoice(ability, targets, opt);
            });
            // Entering PendingCast stops the one-stage drop handler from casting again while the
            // panel is open.
            SetState(CardState.PendingCast);
        }

        private void selectChoice(SCardAbility ability, ActionTarget[] targets, CastingChoice option)
        {
            if (option == CastingChoice.None)
            {
                // Goes to Targeting first so that cancelCasting snaps the card back to the hand.
                SetState(CardState.Targeting);
                cancelCasting();
                return;
            }

            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            // The option is stored as an int under the CastingChoice key for the cast action.
            dictionary["CastingChoice"] = (int)option;
            performCastSpell(targets, dictionary);
        }

        /// <summary>
        /// Starts the cast that completes when the dragged card is dropped. The card gets the
        /// casting highlight, the OneStageCast modal and the drop handler. Cards that need no
        /// target only fade and show a preview; the rest listen for sticky-target changes and start
        /// the targeting controller.
        /// </summary>
        private void beginOneStageCasting()
        {
            if (!XDebug.Verify(SceneSingleton<GameController>.Instance.SGame.GetEntity<SCard>(Iid) != null))
            {
                return;
            }

            updateColliderActive();
            HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
            // endOneStageCastingModalState runs when this modal state ends and undoes each step
            // taken here.
            ModalStates.Instance.Set(ModalState.OneStageCast, this, endOneStageCastingModalState);
            SetDropAction(onOneStageCastDrop);
            // The hand canvas is raised above the overlay while casting and is reset to "Default"
            // when the one-stage cast modal ends.
            Canvas handCanvas = Owner.Hand.gameObject.GetComponentInParent<Canvas>();
            if (XDebug.Verify(handCanvas != null))
            {
                handCanvas.sortingLayerName = "AboveOverlay";
            }

            bool castsWithoutTarget = false;
            switch (CardData.type)
            {
                case BrisaTec.Ccg.CardType.Artifact:
                    castsWithoutTarget = true;
                    break;
                case BrisaTec.Ccg.CardType.Spell:
                case BrisaTec.Ccg.CardType.Item:
                    if (CardData.TryGetCastSpellOrItemTrigger(out var outtrigger))
                    {
                        CardTargetingStyle targetingStyle = GetTargetingStyle(outtrigger, out var targetPlayer);
                        switch (targetingStyle)
                        {
                            case CardTargetingStyle.TargetingController:
                                break;
                            case CardTargetingStyle.None:
                                castsWithoutTarget = true;
                                break;
                            case CardTargetingStyle.CardInHand:
                            case CardTargetingStyle.CardInGraveyard:
                                // Hand or graveyard targeting with a fixed player can be dropped
                                // without picking a target; with no fixed player, the targeting
                                // controller is used.
                                castsWithoutTarget = targetPlayer != null;
                                break;
                            default:
                                XDebug.LogWarning($"Unhandled targeting style: {targetingStyle}");
                                break;
                        }
                    }
                    break;
            }

            if (castsWithoutTarget)
            {
                ThreatenCast(true);
                showCastingPreview(NullEntity.Instance);
                return;
            }

            // Removed again in endOneStageCastingModalState.
            SceneSingleton<TargetingController>.Instance.OnStickyTargetChanged += onOneStageCastTargetCandidateChanged;
            beginTargetingController(false);
        }

        public override void ShowCard(float alpha, bool lerp = true)
        {
            // Spectators do not see fades of cards hidden from them; alpha snaps to 0 or 1 at 0.5.
            if (GameRecorder.IsSpectator && (lerp || (alpha > 0f && alpha < 1f)) && !IsVisible)
            {
                // For example, a hidden card asked for alpha 0.2 snaps to 0, and one asked for 0.7
                // snaps to 1.
                lerp = false;
                alpha = alpha < 0.5f ? 0f : 1f;
            }

            base.ShowCard(alpha, lerp);
        }

        /// <summary>
        /// true fades the card to 0.2 alpha, shows the one-stage effect and turns shadows off while
        /// a cast is threatened; false restores full alpha, hides the effect and turns shadows back
        /// on.
        /// </summary>
        public void ThreatenCast(bool enable)
        {
            if (!XDebug.Verify(gameObject != null))
            {
                return;
            }

            if (enable)
            {
                ShowCard(0.2f, true);
                OneStageCastingEffect.SetActive(true);
                SetCastsShadows(false);
            }
            else
            {
                ShowCard(1f, true);
                OneStageCastingEffect.SetActive(false);
                SetCastsShadows(true);
            }
        }

        /// <summary>
        /// While dragging, losing the sticky target brings the card back to full view, and gaining
        /// one fades it again; a change from one target to another leaves it as it is.
        /// </summary>
        private void onOneStageCastTargetCandidateChanged(object sender, ItemReplaced<TargetableObject> args)
        {
            if (Dragging && args.Old != null && args.New == null)
            {
                ThreatenCast(false);
            }
            else if (Dragging && args.Old == null && args.New != null)
            {
                ThreatenCast(true);
            }
        }

        private void onOneStageCastDrop(Card card)
        {
            // A drop while the casting choice panel is open is ignored.
            if (ModalStates.Instance.IsActive(ModalState.CastingChoice))
            {
                return;
            }

            TargetingController targetingController = SceneSingleton<TargetingController>.Instance;
            if (targetingController.IsTargeting && targetingController.StickyTarget != null)
            {
                // Dropping over the sticky target confirms it as if it had been clicked.
                targetingController.OnPointerClick(targetingController.StickyTarget);
            }

            // Clearing the modal runs endOneStageCastingModalState, which removes this drop action
            // and cancels the targeting.
            ModalStates.Instance.Clear(ModalState.OneStageCast);
            // CastFromUi runs only if confirming the target did not already start the cast or
            // targeting.
            if (!PendingCast && !Casting && !Targeting && !ModalStates.Instance.IsActive(ModalState.TargetingPlayerCard))
            {
                CastFromUi();
            }
        }

        /// <summary>
        /// Undoes beginOneStageCasting: removes the drop action and the sticky-target handler,
        /// resets the hand canvas sorting layer, turns off the highlight and effect, then cancels
        /// targeting and hides the preview.
        /// </summary>
        private void endOneStageCastingModalState()
        {
            SetDropAction(null);
            SceneSingleton<TargetingController>.Instance.OnStickyTargetChanged -= onOneStageCastTargetCandidateChanged;
            Owner.Hand.gameObject.GetComponentInParent<Canvas>().sortingLayerName = "Default";
            HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, false);
            OneStageCastingEffect.SetActive(false);
            if (XDebug.Verify(gameObject != null))
            {
                updateColliderActive();
                ShowCard(1f, true);
            }

            SceneSingleton<TargetingController>.Instance.CancelTargeting(false, true);
            GameActionPreview.Hide();
        }

        /// <summary>
        /// Starts the targeting controller first, then sets the card's layer, registers the
        /// TwoStageCast modal with its cancel hook, and flies the card to the cast target in the
        /// Targeting state.
        /// </summary>
        private void beginTwoStageCasting()
        {
            if (!XDebug.Verify(gameObject != null && Owner != null))
            {
                return;
            }

            beginTargetingController(true);
            // The card goes above the overlay only while the targeting darken modal is active;
            // otherwise it goes to the default layer.
            int layer = ModalStates.Instance.IsActive(ModalState.TargetingDarken) ? Layers.AboveOverlay : Layers.Default;
            if (gameObject.layer != layer)
            {
                CcgUtil.SetLayerRecursively(gameObject, layer);
            }

            ModalStates.Instance.Set(ModalState.TwoStageCast, this, onEndTwoStageCastModalState);
            // Any modal state change after this point cancels the two-stage cast, including ones
            // that occur before it ends.
            ModalStates.Instance.Changed += cancelTwoStageCast;
            AnimatePlayCard(Owner.CastTarget, Db.UiData.PlayCardAnimateTime);
            // cancelCasting checks the Targeting state to decide whether to snap the card back to
            // the hand.
            SetState(CardState.Targeting);
            ShowCard(1f, true);
            HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
        }

        private void cancelTwoStageCast(object sender, ModalStateChangedArgs args)
        {
            cancelCasting();
        }

        /// <summary>
        /// Runs when the TwoStageCast modal ends: resets the layer, removes the cancel hook added
        /// in beginTwoStageCasting, cancels targeting and turns the casting highlight off.
        /// </summary>
        private void onEndTwoStageCastModalState()
        {
            int layer = Layers.Default;
            if (gameObject.layer != layer)
            {
                CcgUtil.SetLayerRecursively(gameObject, layer);
            }

            ModalStates.Instance.Changed -= cancelTwoStageCast;
            SceneSingleton<TargetingController>.Instance.CancelTargeting(false, true);
            HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, false);
            // A card that reached PendingCast stays where it is; anything else goes back to the
            // hand.
            if (!PendingCast)
            {
                SnapBackToHand();
            }
        }
    }
}

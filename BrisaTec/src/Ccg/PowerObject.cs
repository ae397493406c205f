using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Caldavo;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// A relic displayed on the board that can be used to activate an ability of that relic.
	/// </summary>
	public class PowerObject : RelicObject, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IBeginPlayPhaseHandler, IEndPlayPhaseHandler
	{
		/// <summary>
		/// The raycast target for this power object.
		/// </summary>
		public TouchableGraphic touchable;

		/// <summary>
		/// Container for the power object. Defers to this transform if this is null.
		/// </summary>
		public Transform Container;

		public RectTransform Cost;

		/// <summary>
		/// Whether to disable game objects if this power object displays nothing.
		/// </summary>
		public bool HideIfEmpty;

		public RectTransform PointerHitRect { get { return touchable?.rectTransform; } }

		/// <summary>Gets whether the power can be activated</summary>
		public bool CanActivate
		{
			get
			{
				bool canActivate = false;

				// Missing card or controller means there is nothing to evaluate, so the power
				// reads as unusable.
				if (Card == null || Controller == null)	// no card so nothing to eval
				{
					return false;
				}

				if (GameController.CanPerformNormalTurnActions(Controller.Index))	//check turn status
				{
					// Activation is decided from the simulation state for this Iid, not from the
					// view.
					SGame state = SceneSingleton<GameController>.Instance.SGame;
					SRelic activeRelic = state.GetEntity<SRelic>(Iid);
					if (activeRelic != null)
						canActivate = activeRelic.CanActivateAnyAbilities(state);
				}
				return canActivate;
			}
		}
		private static readonly int AnimatorParamCanUse = Animator.StringToHash("CanUse");
		private static readonly int AnimatorParamThreatenUse = Animator.StringToHash("ThreatenUse");
		private static readonly int AnimatorParamUnthreatenUse = Animator.StringToHash("UnthreatenUse");
		private static readonly int AnimatorParamBeginUse = Animator.StringToHash("BeginUse");
		private GameObject powerObject;
		private Animator animator;

		private void OnEnable()
		{
			UpdateActionIndicators();
		}
		protected override void Start()
		{
			base.Start();
		}

		/// <summary>
		/// Creates the power object for the default power.
		/// </summary>
		/// <param name="presentation">The current presentation.</param>
		/// <param name="splayer">The new player.</param>
		public static void CreateDefault(Presentation presentation, SPlayer splayer)
		{
			if (!XDebug.Verify(presentation.IsActive))
			{
				return;
			}
			int playerIndex = splayer.Index;
			// The lookup is deferred into the presentation sequence, so only the player index is
			// captured instead of the SPlayer.
			presentation.Sequence(splayer.Iid, 0f, () => {
				Player player = GameController.GetPlayer(playerIndex);
				if (XDebug.Verify(player.Power != null && MTSingleton<CardDatabase>.Instance.Relics.DefaultPower != null))
				{
					// Spawns the default power's prefab on the player's own power object, then
					// refreshes its cost display.
					player.Power.instancePowerObject(player, MTSingleton<CardDatabase>.Instance.Relics.DefaultPower.guid);
					player.Power.UpdateCost();
				}});
				return;
		}
		
		/// <summary>
		/// Used when the card for this object changes.
		/// </summary>
		/// <param name="player">The owner of the relic.</param>
		/// <param name="iid">The IID for the relic.</param>
		/// <param name="card">The new card.</param>
		/// <param name="tooltipTarget">The new target for tooltips.</param>
		public override void Init(Player player, IID iid, PathCard card, Transform tooltipTarget)
		{
			base.Init(player, iid, card, tooltipTarget);

			// Clears any prefab from a previous card before the new one is spawned.
			destroyPowerObject();
			
			if (XDebug.Verify(Owner != null))
			{
				instancePowerObject(Owner, card.CardGuid);
			}

			UpdateCost();
		}

		/// <summary>
		/// Instances the power object.
		/// </summary>
		/// <param name="player">The owner of the power.</param>
		/// <param name="cardGuid">The GUID of the card to instance.</param>
		private void instancePowerObject(Player player, GUID cardGuid)
		{
			destroyPowerObject();
			RelicData data;
			if (MTSingleton<CardDatabase>.Instance.Relics.ByCardGuid.TryGetValue(cardGuid, out data))
			{
				// The back player uses the back-facing asset and the front player uses the
				// front-facing one.
				string prefabPath = player.IsBackPlayer ? data.assetback : data.assetfront;
				var prefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>(prefabPath);
				if (prefab != null)
				{
					// Parents to Container when it is set, or else to this transform.
					powerObject = Instantiate(prefab, Container ?? transform);

					if (powerObject != null)
					{
						animator = powerObject.GetComponent<Animator>();
					}
				}
			}
			else
			{
				XDebug.LogWarning("Path card {0} missing world asset.", Card != null ? Card.Name : cardGuid.ToHexString());
			}

			// An invalid GUID or the default power counts as empty; with HideIfEmpty the whole
			// object is switched off.
			if (cardGuid == GUID.Invalid || cardGuid == MTSingleton<CardDatabase>.Instance.Relics.DefaultPower.guid)
			{
				if (HideIfEmpty)
				{
					gameObject.SetActive(false);
				}
			}
			else if (HideIfEmpty)
			{
				gameObject.SetActive(true);
			}
		}

		/// <summary>
		/// Destroys anything created by a power object, so that it can be re-instanced if necessary.
		/// </summary>
		private void destroyPowerObject()
		{
			if (powerObject != null)
			{
				Destroy(powerObject);
				powerObject = null;
				animator = null;
			}
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
			destroyPowerObject();
		}

		// IBeginPlayPhaseHandler
		public void OnBeginPlayPhase(bool resume)
		{
			UpdateActionIndicators();
		}

		// IEndPlayPhaseHandler
		public void OnEndPlayPhase()
		{
			UpdateActionIndicators();
		}

		public void UpdateActionIndicators()
		{
			// Inactive objects skip the update; OnEnable runs it again when they come back.
			if (!isActiveAndEnabled)
			{
				return;
			}
			UpdateCost();

			if (animator != null)
			{
				bool canUse = false;
				SGame sgame = SceneSingleton<GameController>.Instance.SGame;
				SRelic activeRelic = sgame.GetEntity<SRelic>(Iid);
				// Usable only on the controller's own turn, in a valid game, after the turn has
				// begun.
				if (Controller.IsCurrentTurn && GameController.IsGameValid && SceneSingleton<GameController>.Instance.HasTurnBegun)
				{
					canUse = activeRelic != null && activeRelic.CanActivateAnyAbilities(sgame);
				}

				if (canUse)
				{
					animator.SetBool(AnimatorParamCanUse, true);
					// Runs on every refresh while the power can be used.
					Hints.OnPowerReady();
				}
				else
				{
					// Pending threaten and unthreaten triggers are cleared so a stale one cannot
					// play once the power is unusable.
					animator.ResetTrigger(AnimatorParamThreatenUse);
					animator.ResetTrigger(AnimatorParamUnthreatenUse);
					animator.SetBool(AnimatorParamCanUse, false);
				}
			}
		}

		/// <summary>
		/// Updates the power object when needed.
		/// </summary>
		/// <param name="hasAction">Whether or not the player who owns the power has an action.</param>
		public override void UpdateHasAction(bool hasAction)
		{
			base.UpdateHasAction(hasAction);
			UpdateActionIndicators();
		}

		public override void UpdateFreeActivations(int freeActivations)
		{
			base.UpdateFreeActivations(freeActivations);
			UpdateActionIndicators();
		}

		/// <summary>Called when the power object is selected</summary>
		/// <param name="controller">The relevant SelectionController</param>
		public override void OnSelected(SelectionController controller)
		{
			ShowCardTooltip(true, true);
		}

		/// <summary>Called when the power object is unselected</summary>
		/// <param name="controller">The relevant SelectionController</param>
		public override void OnUnselected(SelectionController controller)
		{
			ShowCardTooltip(false, true);
		}

		public void EnableRaycast(bool value)
		{
			if (XDebug.Verify(touchable != null))
			{
				touchable.raycastTarget = value;
			}
		}

		#region EventSystem

		public void OnPointerEnter(PointerEventData eventData)
		{
			base.OnPointerEnter(eventData);

			if (Controller.IsUiEnabled && CanActivate && !ModalStates.Instance.IsActive(ModalState.Targeting))
			{
				GlobalSingleton<AudioData>.Instance.GameplayButtonHover?.Play2D();
			}
		}

		Coroutine tooltipLongClickCoroutine;

		public void OnPointerDown(PointerEventData eventData)
		{
			// Starts the long-press timer; releasing the pointer before it ends cancels the
			// tooltip zoom.
			Util.MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref tooltipLongClickCoroutine, ShowCardTooltipDelayed());

			if (eventData.button == PointerEventData.InputButton.Left)
			{
				if (Controller.IsUiEnabled && CanActivate && !ModalStates.Instance.IsActive(ModalState.Targeting))
				{
					GlobalSingleton<AudioData>.Instance.GameplayButtonClick?.Play2D();
				}
			}
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			Util.MonoBehaviourUtil.SafeStopCoroutine(this, ref tooltipLongClickCoroutine);
		}

		IEnumerator ShowCardTooltipDelayed()
		{
			yield return new WaitForSeconds(InputNormalizer.LongPressSeconds);

			// The scene or the front player may be gone by the time the long-press delay ends.
			if (!SceneSingleton<GameController>.IsInstantiated || SelectionController.FrontPlayer == null)
			{
				yield break;
			}

			// allow zoom, but do not allow short zoom into targeting
			if (CanBeZoomed() && !ModalStates.Instance.IsActive(ModalState.Targeting))
			{
				SelectionController.FrontPlayer.TrySelect(this);
				Zoom();
			}
		}

		public override void OnPointerClick(PointerEventData eventData)
		{
			if (!SceneSingleton<GameController>.IsInstantiated ||
			    !XDebug.Verify(Controller != null && Card != null))
			{
				return;
			}

			PointerEventData.InputButton eventButton = eventData.button;

			if (eventButton == PointerEventData.InputButton.Left && Controller.IsUiEnabled && CanActivate && !ModalStates.Instance.IsActive(ModalState.Targeting))
			{
				// Hides the tooltip before targeting or activating.
				ShowCardTooltip(false, true);

				// if this relic needs to target something, put them in targeting mode for its activation
				if (Card.RequiresTargetSelection(Trigger.Activate))
				{
					SceneSingleton<TargetingController>.Instance.StartTargeting(GameController.GetActiveController(this), this, TargetingStyle.Default, IsValidTarget, args => OnEndTargeting(args.target), onEnterTargetFn, onExitTargetFn);
				}
				else	// this relic does not target, so just activate it
				{
					Activate();
				}
			}
		}

		public void OnBeginDrag(PointerEventData eventData)
		{
			if (!XDebug.Verify(Controller != null && Card != null))
			{
				return;
			}

			if (Controller.IsUiEnabled && CanActivate && Card.RequiresTargetSelection(Trigger.Activate))
			{
				// Plays the threaten animation and enters the power-targeting modal state before
				// drag targeting starts; OnEndTargeting clears it.
				BeginActivateAbility(0.1f, null, true);
				ModalStates.Instance.Set(ModalState.PowerActivateTargeting, null, null);
				SceneSingleton<TargetingController>.Instance.StartDragTargeting(GameController.GetActiveController(this), this, TargetingStyle.Default, IsValidTarget, args => OnEndTargeting(args.target), onEnterTargetFn, onExitTargetFn, null);
			}
			else
			{
				// Clearing pointerDrag cancels the drag, so the drag handlers do nothing for
				// unusable powers.
				eventData.pointerDrag = null;
			}
		}

		public void OnDrag(PointerEventData eventData)
		{
		}

		public void OnEndDrag(PointerEventData eventData)
		{
		}

		private bool IsValidTarget(IEntity target)
		{
			SGame game = SceneSingleton<GameController>.Instance.SGame;
			// Sets the acting player on the shared game state so target rules are checked from the
			// owner's side.
			game.ActingPlayer = Owner.Index;
			SRelic srelic = game.GetEntity<SRelic>(Iid);
			if (srelic != null)
			{
				SEntity starget = game.GetEntity<SEntity>(target.Iid);
				if (starget != null)
				{
					return srelic.IsTriggeredOnTarget(game, starget.ISEntity, Trigger.Activate);
				}
			}
			return false;
		}

		private void onEnterTargetFn(IEntity target)
		{
			// The hover preview is only built when extended combat preview is turned on.
			if (!GlobalSingleton<ClientController>.Instance.ExtendedCombatPreview)
			{
				return;
			}

			SGame game = SceneSingleton<GameController>.Instance.SGame;
			SRelic srelic = game.GetEntity<SRelic>(Iid);
			if (!XDebug.Verify(srelic != null))
			{
				return;
			}
			// Targets with no action target type are previewed against NullSEntity instead of
			// being looked up.
			ISEntity starget = target.ActionTargetType == ActionTarget.Type.None ? NullSEntity.Instance : game.GetEntity(target.Iid);
			if (starget == null)
			{
				return;
			}

			game.ActingPlayer = srelic.GetPlayerIdx(game);
			GameActionPreview preview = new GameActionPreview(game, game.ActingPlayer, starget.Lane);
			GameAction action = GameAction.BuildActivateAbility(srelic, starget.BuildActionTarget(), 0);
			preview.SpecificOnly = false; // show relocate motions for cards moved here
			string err = preview.ApplyAction(PlayerIdx, action);
			if (!XDebug.VerifyWarn(err == null, "Failed to preview activate power: {0}", err))
			{
				return;
			}

			preview.Show();
		}

		private void hidePreview()
		{
			GameController gc = SceneSingleton<GameController>.Instance;
			// Removes every persistent effect keyed with the preview prefix, together with the
			// preview itself.
			gc.RemoveKeyedPersistentFx(key => key.StartsWith("$preview_"));
			GameActionPreview.Hide();
		}

		private void onExitTargetFn(IEntity target)
		{
			hidePreview();
		}

		private void OnEndTargeting(IEntity target)
		{
			hidePreview();
			ModalStates.Instance.Clear(ModalState.PowerActivateTargeting);

			// A null target or NullEntity means targeting was cancelled, so the threaten animation
			// is undone instead of activating.
			if (target != null && target != NullEntity.Instance)
			{
				Activate(target);
			}
			else
			{
				EndActivateAbility(0.1f);
			}
		}

		/// <summary>Triggers the animations for the power object if activated</summary>
		/// <param name="animLength">The animation length in seconds</param>
		/// <param name="targets">The targets of the activation</param>
		public void BeginActivateAbility(float animLength, IEnumerable<ISEntity> targets, bool isLocalUIAction)
		{
			if (animator != null)
			{
				animator.SetTrigger(AnimatorParamThreatenUse);
			}
			// Targeting lines only show for actions that do not come from this local UI.
			if (!isLocalUIAction && SceneSingleton<GameController>.Instance.ShowCastingArrows && CardData.TargetingLine)
			{
				ShowTargetingLines(Owner, targets);
			}
		}

		/// <summary>
		/// Clears animations enacted by <see cref="BeginActivateAbility(float, IEnumerable{ISEntity}, bool)"/>
		/// </summary>
		/// <param name="animLength">The animation length in seconds</param>
		public void EndActivateAbility(float animLength)
		{
			if (animator != null)
			{
				animator.SetTrigger(AnimatorParamUnthreatenUse);
			}
			SceneSingleton<TargetingController>.Instance.CancelCastingArrows(Iid);
		}

		/// <summary>Invoke the activate trigger</summary>
		private void Activate()
		{
			Activate(NullEntity.Instance);
		}

		/// <summary>Invoke the activate trigger</summary>
		/// <param name="target">The target, or invalid target</param>
		private void Activate(IEntity target)
		{
			// Checks again at the moment of activation, since the state may have changed after
			// targeting began.
			if (XDebug.Verify(Controller != null && Controller.IsUiEnabled && CanActivate))
			{
				SGame game = SceneSingleton<GameController>.Instance.SGame;
				SRelic srelic = game.GetEntity<SRelic>(Iid);
				if (srelic == null)
				{
					return;
				}
				ISEntity starget = game.GetEntity(target.Iid);
				// A target missing from the game state becomes ActionTarget.None, which is also
				// how untargeted activation works through NullEntity.
				var action = GameAction.BuildActivateAbility(srelic, starget != null ? starget.BuildActionTarget() : ActionTarget.None, 0);
				GamePerformer.Instance.Perform(Controller, action);

				if (animator != null)
				{
					animator.SetTrigger(AnimatorParamBeginUse);
				}
			}
		}

		/// <summary>
		/// Updates the displayed cost with the correct value.
		/// </summary>
		public void UpdateCost()
		{
			if (Cost != null)
			{
				SGame state = SceneSingleton<GameController>.Instance.SGame;
				// Before the game starts or without a state, the cost display is left as it is.
				if (state == null || !state.IsGameStarted)
				{
					return;
				}
				SRelic entity = state.GetEntity<SRelic>(Iid);
				if (entity == null)
				{
					return;
				}
				int mirrorCost;
				int cost = entity.CastingCostClear(state, out mirrorCost);
				// The cost badge only shows when the second cost output is positive.
				if (mirrorCost > 0)
				{
					Cost.gameObject.SetActive(true);
					Player player = GameController.GetPlayer(entity.GetPlayerIdx(state));
					if (!state.IsFourPlayer && player.IsBackPlayer)
					{
						// In two-player games the back player's badge is moved to a positive y,
						// e.g. y = -20 becomes 20.
						Cost.anchoredPosition = new Vector2(Cost.anchoredPosition.x, Mathf.Abs(Cost.anchoredPosition.y));
					}
					Text textInCostChild = Cost.GetComponentInChildren<Text>();
					if (XDebug.Verify(textInCostChild != null))
					{
						// When free activations remain, the badge shows 0 instead of the casting
						// cost.
						int displayedCost = entity.FreeActivations > 0 ? 0 : cost;
						textInCostChild.text = $"{displayedCost}";
					}
				}
				else
				{
					Cost.gameObject.SetActive(false);
				}
			}
		}
		#endregion EventSystem
	}
}

using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Object that represents a relic card in a player's path in the world.
	/// </summary>
	public abstract class RelicObject : Entity, IEntity, ICardContainer, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, ISelectableObject, IZoomableObject
	{
		/// <summary>
		/// Owner of the relic
		/// </summary>
		Player owner;

		/// <summary>
		/// IID of the relic
		/// </summary>
		IID iid = IID.Invalid;

		/// <summary>
		/// The card. Only use this to get card information, do not use its methods
		/// </summary>
		PathCard card;

		/// <summary>
		/// The abstract position for any tooltips to attach to
		/// </summary>
		Transform cardTooltipTarget;

		/// <summary>
		/// Whether the pointer is inside (hovering over) this card
		/// </summary>
		bool pointerInside;

		protected virtual void Start() { }

		/// <summary>
		/// Initialize the relic object with information for this specific instance.
		/// </summary>
		public virtual void Init(Player player, IID iid, PathCard card, Transform tooltipTarget)
		{
			// With a null player or card the relic is left unregistered and inactive, so nothing
			// else in Init runs.
			if (!XDebug.Verify(player != null && card != null))
			{
				return;
			}

			owner = player;
			this.iid = iid;
			// A missing tooltip target is tolerated; tooltips and visual parenting then attach to
			// a null transform.
			if (XDebug.Verify(tooltipTarget != null))
			{
				cardTooltipTarget = tooltipTarget;
			}

			// Registration happens before activation so the entity is findable by its IID as soon
			// as it appears; OnDestroy removes it by the same IID.
			GameController.AddEntity(this);
			gameObject.SetActive(true);
			// Slot 0 matches LogicalIndex and VisualIndex, which report 0 for the held card and -1
			// for any other.
			card.SetContainerZoomAware(this, 0);
		}

		public virtual void OnDestroy ()
		{			
			CardTooltipController.Hide(this, true);
			GameController.RemoveEntity(Iid);
		}

		public override IEntity IEntity => this;

		public IID Iid => iid;

		public string Desc => $"{Name}[{Iid}]";

		public int PlayerIdx => Controller.Index;

		public bool HasCard => true;

		public BaseCard Card => card;

		public GUID CardGuid => (Card != null) ? Card.CardGuid : GUID.Invalid;

		public CardData CardData => Card?.CardData;

		public int Lane => -1;

		public SAbilities Abilities => Card.Abilities;

		/// <summary>
		/// Only a card whose data says Path targets as a path; missing card data falls back to
		/// Power.
		/// </summary>
		public ActionTarget.Type ActionTargetType => (CardData != null && CardData.type == CardType.Path) ? ActionTarget.Type.Path : ActionTarget.Type.Power;

		public ActionTarget BuildActionTarget() => ActionTarget.BuildRelic(this);

		public MonoBehaviour ToMonoBehaviour() => this;

		public Transform Transform => transform;

		Transform ICardContainer.transform => transform;

		public string Name => CardData?.name ?? string.Empty;

		public Player Controller => owner;

		public Player Owner => owner;

		bool Zoomed => Card != null && Card.Zoomed;
		bool Zooming => Card != null && Card.Zooming;
		bool Unzooming => Card != null && Card.Unzooming;
		bool Idle => Card != null && Card.InPlay;

		//
		// ICardContainer methods can mostly NOOP, as this is not a container for their motion.
		//
		public void AddLogical(BaseCard baseCard)
		{
			// Only path cards are accepted; any other card type is rejected and the current card
			// is kept.
			var pathCard = baseCard as PathCard;
			if (!XDebug.Verify(pathCard != null))
			{
				return;
			}

			card = pathCard;
		}

		public void RemoveLogical(BaseCard card) { }

		public void Select(BaseCard card, SelectionController selector) { }

		public void Unselect(BaseCard card, SelectionController selector) { }

		public bool SelectNext(int dir) => false;

		public int LogicalIndex(BaseCard card) => (this.card == card) ? 0 : -1;

		public int VisualIndex(BaseCard card) => (this.card == card) ? 0 : -1;

		public Transform PlaceholderParent => cardTooltipTarget;

		public void AddVisual(BaseCard card, int index)
		{
			if (!XDebug.Verify(card != null && card.VisualContainer == this && Card == card))
			{
				return;
			}

			card.transform.SetParent(cardTooltipTarget);
		}

		public void RemoveVisual(BaseCard card)
		{
			if (!XDebug.Verify(card != null && card.VisualContainer == this && Card == card))
			{
				return;
			}

			// Detaches to the scene root rather than to another container; the caller is expected
			// to re-parent it.
			Card.transform.SetParent(null);
		}

		public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
		{
			CardTooltipController.GetCardPosition(card, cardTooltipTarget, out pos, out rot, out sca);
		}

		public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
		{
			XDebug.Verify(placeholder.card != null);
			GetCardPosition(placeholder.card, out pos, out rot, out sca);
		}

		public void Unzoom(BaseCard card)
		{
			if (XDebug.Verify(card != null && card == Card))
			{
				Unzoom();
			}
		}

		//
		// IZoomableObject methods can mostly NOOP, as this is not a container for their motion.
		//
		public bool IsZoomed => Zoomed;

		public bool CanBeZoomed() => Idle;

		public bool CanBeUnzoomed() => Zooming || Zoomed;

		public bool IsSelectable(SelectionController controller) => true;

		public virtual void OnSelected(SelectionController controller) { }

		public virtual void OnUnselected(SelectionController controller) { }

		/// <summary>
		/// Callback for pointer events
		/// </summary>
		public void OnPointerEnter(PointerEventData eventData)
		{
			if (!GameController.IsInstantiated || SelectionController.FrontPlayer == null)
			{
				return;
			}

			pointerInside = true;
			// Default relics never select or show a tooltip, and hover is ignored while the
			// owner's hand has captured the pointer.
			if (card != null && !CardDatabase.Instance.Relics.IsDefaultRelic(card.CardGuid)
				&& !Owner.Hand.PointerCaptured)
			{
				SelectionController.FrontPlayer.TrySelect(this);
				ShowCardTooltip(true, lerp: true);
			}
		}

		/// <summary>
		/// Callback for pointer events
		/// </summary>
		public void OnPointerExit(PointerEventData eventData)
		{
			if (!GameController.IsGameValid || SelectionController.FrontPlayer == null)
			{
				return;
			}

			if (card != null && !CardDatabase.Instance.Relics.IsDefaultRelic(card.CardGuid))
			{
				// A zoomed relic stays selected when the pointer leaves, so the zoom is not
				// dropped by leaving.
				if (GameController.Instance != null && !Zoomed)
				{
					SelectionController.FrontPlayer.Unselect(this);
				}
				ShowCardTooltip(false, lerp: true);
			}
			// Cleared last, after the tooltip hide, so the delayed-show condition is already
			// false.
			pointerInside = false;
		}

		/// <summary>
		/// Callback for pointer events
		/// </summary>
		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (!GameController.IsInstantiated || SelectionController.FrontPlayer == null)
			{
				return;
			}

			if (card != null && !CardDatabase.Instance.Relics.IsDefaultRelic(card.CardGuid))
			{
				SelectionController.FrontPlayer.TrySelect(this);
				Zoom();
			}
		}

		/// <summary>
		/// Show (with a delay) or hide the card's tooltip.
		/// Tooltips are controlled by the CardTooltipController, so need to register with this the show the tooltip.
		/// </summary>
		protected void ShowCardTooltip(bool show, bool lerp = true)
		{
			if (show)
			{
				// The condition is checked when the delay ends, so leaving or zooming before then
				// cancels the show.
				CardTooltipController.ShowDelayed(this, cardTooltipTarget, card, false, () => pointerInside && !Zoomed, true, true);
			}
			else
			{
				CardTooltipController.Hide(this, lerp: lerp);
			}
		}

		/// <summary>
		/// Zoom the card while hiding the tooltip
		/// </summary>
		public void Zoom()
		{
			// The tooltip is hidden first so it does not stay over the zoomed card.
			ShowCardTooltip(false, lerp: true);
			card.Zoom();
		}

		/// <summary>
		/// Unzoom
		/// </summary>
		public void Unzoom()
		{
			if (XDebug.Verify(card != null))
			{
				card.Unzoom(CardState.InPlay, Layers.Default, false, onUnzoom);
			}
		}

		/// <summary>
		/// On ended unzoom, make sure the correct sized tooltip is shown
		/// </summary>
		void onUnzoom()
		{
			// If the pointer is still over the relic after unzooming, the tooltip comes back
			// instead of a plain idle card.
			if (pointerInside)
			{
				ShowCardTooltip(true, lerp: true);
			}
			// Switch back to being idle scale
			else if (XDebug.Verify(card != null && card.gameObject != null))
			{
				card.ShowCard(0f, lerp: true);
			}
		}

		public virtual void UpdateEnergy(int energy)
		{
			// Assumes a card has been added; called before AddLogical this throws.
			card.Energy = energy;
			card.UpdateText();
		}

		public virtual void UpdateHasAction(bool hasAction) { }

		public virtual void UpdateFreeActivations(int freeActivations) { }

		public void OverwriteAbilities(SAbilities source)
		{
			if (Card != null)
			{
				Card.OverwriteAbilities(source);
			}
		}
	}
}

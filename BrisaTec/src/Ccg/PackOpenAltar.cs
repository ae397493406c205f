/*
 * Runs the pack-opening altar. A dropped or auto-sent pack flies to the socket while the server is
 * asked for its card GUIDs, and the pack opens only after both have finished, whichever comes
 * last. Opening the pack deals one card into each of the six slots from the pack's spawn point,
 * with a delay between cards. The player reveals cards by hovering or pressing, and Update shows
 * the Done and Next Pack toggles once the cards are revealed. Done hides the cards one by one, and
 * OnCardsHidden then destroys them, makes the canvas inert and clears the reveal state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;
using BrisaTec.Ccg;
using Caldavo;

namespace BrisaTec.Ccg
{
	public class PackOpenAltar : MonoBehaviour, IEditorCardContainer
	{		
		/// <summary>
		/// Parameter IDs are hashed once, so the Animator calls below skip a string lookup on every
		/// set.
		/// </summary>
		private static readonly int animatorParamPackDragging = Animator.StringToHash("PackDragging");
		private static readonly int animatorParamThreatenOpen = Animator.StringToHash("ThreatenOpen");
		private static readonly int animatorParamOpen = Animator.StringToHash("Open");
		private static readonly int animatorParamRevealingCards = Animator.StringToHash("RevealingCards");
		private static readonly int animatorParamHidingCards = Animator.StringToHash("HidingCards");
	
		public Transform PackSocket;
		/// <summary>
		/// The six slot fields are gathered into packOpenCards in Start, and their order there sets
		/// the slot index used for dealing, reveal checks and prev/next navigation.
		/// </summary>
		public PackOpenCard   PackOpenCard0;
		public PackOpenCard   PackOpenCard1;
		public PackOpenCard   PackOpenCard2;
		public PackOpenCard   PackOpenCard3;
		public PackOpenCard   PackOpenCard4;
		public PackOpenCard   PackOpenCard5;
		public Canvas         PackOpenCardCanvas;
		public CanvasGroup    PackOpenCardCanvasGroup;
		public ProxyButton    DoneButton;
		public LerpToggleBase DoneLerpToggle;
		public ProxyButton    NextPackButton;
		public LerpToggleBase NextPackLerpToggle;
		public Animator       Animator;
		public Transform      zoomTarget;
	
		/// <summary>
		/// Null while a server request is pending or after it failed, and set only by
		/// OnPackDataReceived; both the pack-opening rendezvous and the card spawning depend on it
		/// being non-null.
		/// </summary>
		private List<GUID> cardGuids;
		/// <summary>
		/// Every EditorCard made by InstantiateEditorCard is appended here in deal order, and
		/// ClearCards destroys and empties them.
		/// </summary>
		private readonly List<EditorCard> cards = new List<EditorCard>();
		private PackOpenCard[] packOpenCards;
		private BaseEditorCard selectedCard;
		/// <summary>
		/// This is the slot count (six), not a number of packs; OnRevealing compares revealingCount
		/// against it.
		/// </summary>
		private int ExpectedPackCount { get { return packOpenCards.Length; } }
		/// <summary>
		/// Reset to zero when dealing starts and raised once per OnRevealing call.
		/// </summary>
		private int revealingCount;
		/// <summary>
		/// Non-null only while the two-second Done-button watchdog is pending; when it fires, the
		/// callback sets showDoneButtonSafety and clears this handle.
		/// </summary>
		private Coroutine doneButtonVisibleWatchDogCoroutine;
		private bool showDoneButtonSafety;

		public BaseEditorCard SelectedCard
		{
			get => selectedCard;
			set
			{
				// Only null or an EditorCard is expected; any other BaseEditorCard fails the check
				// and, because of the cast below, is stored as null.
				XDebug.Verify(value == null || value as EditorCard != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 53);
				if (selectedCard != value)
				{
					// The previous selection is kept only on a real change, so setting the same
					// card twice leaves LastSelectedCard as it was.
					LastSelectedCard = selectedCard;
					selectedCard = value as EditorCard;
				}
			}
		}

		public BaseEditorCard LastSelectedCard { get; private set; }

		/// <summary>
		/// Drives the Next Pack button: true only when the controller's last stack exists and still
		/// has quantity left.
		/// </summary>
		private bool hasAnotherPackOfSameType()
		{
			var toTheMallKitten = PackOpeningController.Instance.LastPackOpeningStack;
			return toTheMallKitten != null && toTheMallKitten.Quantity > 0; 
		}

		private void Start()
		{
			// packOpenCards exists only from Start onward, so every method that walks the slots
			// relies on Start having run.
			packOpenCards = new PackOpenCard[] {PackOpenCard0, PackOpenCard1, PackOpenCard2, PackOpenCard3, PackOpenCard4, PackOpenCard5};
			// The toggles are snapped, not lerped, so both buttons start hidden without playing an
			// animation.
			if (XDebug.Verify(DoneLerpToggle != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 81))
			{
				DoneLerpToggle.SnapTo(0f);
			}

			if (XDebug.Verify(NextPackLerpToggle != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 85))
			{
				NextPackLerpToggle.SnapTo(0f);
			}
	
			if (XDebug.Verify(PackOpenCardCanvas != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 89))
			{
				// The card canvas is active from the start but stays invisible and ignores clicks
				// until a pack actually opens.
				PackOpenCardCanvas.gameObject.SetActive(true);
			}
	
			if (XDebug.Verify(PackOpenCardCanvasGroup != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 93))
			{
				PackOpenCardCanvasGroup.interactable   = false;
				PackOpenCardCanvasGroup.blocksRaycasts = false;
				PackOpenCardCanvasGroup.alpha          = 0f;
			}
		}
		
		private void Update()
		{
			// Hidden while a card is zoomed; otherwise shown when every slot is revealed or the
			// watchdog has set the safety flag. Example: with five of six revealed and no safety
			// flag the button is hidden, and two seconds after all six are revealing it shows.
			var visible = ModalStates.Instance.IsActive(ModalState.CardZoom) || (!showDoneButtonSafety && !IsAllCardsRevealed()) ? false : true;
			// IsOn is written only when it differs, so the toggle is not re-triggered every frame.
			if (XDebug.Verify(DoneLerpToggle != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 105) && DoneLerpToggle.IsOn != visible)
			{
				DoneLerpToggle.IsOn = visible;
			}
			
			// Next Pack can appear only together with Done and only while the last stack has packs
			// left.
			var nextPackVisible = visible && hasAnotherPackOfSameType();
			if (XDebug.Verify(NextPackLerpToggle != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 110) && NextPackLerpToggle.IsOn != nextPackVisible)
			{
				NextPackLerpToggle.IsOn = nextPackVisible;
			}
		}

		public void OnDropTargetDrop(PointerEventData eventData)
		{
			// This reacts only when a stack is the actor of the dragging state; storing it as the
			// last stack lets Next Pack and hasAnotherPackOfSameType refer to it later.
			var toTheMallKitten = ModalStates.Instance.GetActorForState<PackOpeningStack>(ModalState.CardPackDragging);
			if (toTheMallKitten != null)
			{
				PackOpeningController.Instance.LastPackOpeningStack = toTheMallKitten;
				AnimatePackToSocketAndOpen(toTheMallKitten.DraggingPack, PackOpeningController.Instance.PackToSocketTimeDragDrop); 
			}
		}

		public void AnimatePackToSocketAndOpen(CardPack pack, float animateToSocketTime)
		{
			// The server request and the flight to the socket start together, and neither waits
			// for the other here.
			if (XDebug.Verify(pack != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 128))
			{
				pack.gameObject.SetLayerRecursively(Layers.AboveOverlay);
				Animator.SetTrigger (animatorParamOpen);
				Animator.SetBool (animatorParamRevealingCards, true);
				// Clearing the GUIDs first keeps AnimatePackToCenterFinished from treating the
				// previous pack's data as this pack's reply.
				cardGuids = null;
				// The lambda captures pack so the reply is matched to the pack that was sent; its
				// cardGuids parameter shadows the field.
				ClientController.Instance.OpenPack(pack.ItemTypeGuid, delegate(List<GUID> cardGuids, string error) { OnPackDataReceived(pack, cardGuids, error);}, PackOpeningController.Instance.DebugCardFetchDelay);
				pack.Opened = true;
				ModalStates.Instance.Set(ModalState.PackOpening, null, null);
				// Every slot is reset before the new deal so no state carries over from the last
				// pack.
				foreach (var packOpenCard in packOpenCards)
					packOpenCard.Reset();
				var path = new AnimPath.Node (PackSocket.position, PackSocket.rotation, animateToSocketTime, AnimPath.FieldFlags.None);
				// The finish callback also fires on destroy, disable, cancel or append, so the
				// pack is marked as in the socket even if its flight is cut short.
				AnimPath.Animate (pack.gameObject, new[] {path}, delegate { AnimatePackToCenterFinished(pack); }, AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | AnimPath.PathFlags.CallFinishOnCancel | AnimPath.PathFlags.CallFinishOnAppend | AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable | AnimPath.PathFlags.EaseIn);	
			}
		}
		
		private void AnimatePackToCenterFinished(CardPack pack)
		{
			// This is one half of a rendezvous with OnPackDataReceived: whichever runs second
			// opens the pack. Example: reply at 0.3 s and flight done at 0.5 s opens it here;
			// reply at 0.8 s opens it there.
			pack.MovedToSocket = true;
			if (cardGuids != null)
				OpenPackAtAlterCenter(pack);
		}
	
		/// <summary>
		/// Opens the pack visually and resets the altar UI; dealing waits until the pack raises
		/// OnOpenedEvent.
		/// </summary>
		private void OpenPackAtAlterCenter(CardPack pack)
		{
			if (XDebug.Verify(pack != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 165))
			{
				AudioData.Instance.PackOpeningDropPack?.Play2D();
				AudioData.Instance.PackOpeningOpenPack?.Play2D();

				Animator.SetBool(animatorParamThreatenOpen, false);
				// The handler is removed in SpawnCardsAndMoveToPositionCoroutine as soon as it
				// fires, so a pack triggers only one deal.
				pack.OnOpenedEvent += OnPackOpened;
				pack.AnimateOpen();
				if (XDebug.Verify(PackOpenCardCanvasGroup != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 174))
				{
					PackOpenCardCanvasGroup.interactable   = true;
					PackOpenCardCanvasGroup.blocksRaycasts = true;
					PackOpenCardCanvasGroup.alpha          = 1f;
				}
				// Cards left from the previous pack are destroyed before the new ones are dealt.
				ClearCards();
				
				// The safety flag and watchdog are reset so the Done button from the last pack
				// can't show early for this one.
				showDoneButtonSafety = false;

				this.SafeStopCoroutine(ref doneButtonVisibleWatchDogCoroutine);
				if (XDebug.Verify(DoneButton != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 184))
				{
					DoneButton.Instance.Interactable   = true;
				}
				
				if(DoneLerpToggle != null)
				{
					DoneLerpToggle.SnapTo(0f);
				}

				if (XDebug.Verify(NextPackButton != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 192))
				{
					NextPackButton.Instance.Interactable   = true;
					NextPackButton.gameObject.SetActive(hasAnotherPackOfSameType()); //this code needed in case the "next pack" is of a different type, we want to instantly hide the button because this method does not use the animation system
				}

				if(NextPackLerpToggle != null)
				{
					NextPackLerpToggle.SnapTo(0f);
				}
			}
		}
		
		private void OnPackDataReceived(CardPack pack, List<GUID> cardGuids, string error)
		{
			// On an error or a missing list, the reveal animation and PackOpening state are
			// cleared and nothing is dealt, although the pack is already flagged Opened.
			if (!string.IsNullOrEmpty(error) || cardGuids == null)
			{
				Animator.SetBool(animatorParamRevealingCards, false);
				ModalStates.Instance.Clear(ModalState.PackOpening, null);
				return;
			}
			this.cardGuids = cardGuids;
			// A clock-seeded shuffle makes the deal order differ from the order the server
			// returned.
			cardGuids.Shuffle(new Rng(Rng.GetClockSeed()));
			for (int ii = 0; ii < cardGuids.Count; ii++)
			{
				if (cards.IsValidIdx(ii))
				{
					packOpenCards[ii].Initialize(this, cards[ii]);
				}
			}
		
			if (pack.MovedToSocket) //pack might beat the server,  in normal play
			{
				OpenPackAtAlterCenter(pack);
			}
		}

		private void OnPackOpened(object sender, EventArgs args)
		{
			// If sender is not a CardPack, the coroutine gets null and deals from Vector3.zero.
			StartCoroutine(SpawnCardsAndMoveToPositionCoroutine(sender as CardPack));
		}

		private IEnumerator SpawnCardsAndMoveToPositionCoroutine(CardPack pack)
		{
			revealingCount = 0;
			Vector3 cardSpawnTarget = Vector3.zero;
			if (XDebug.Verify(pack != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 233))
			{
				cardSpawnTarget = pack.CardSpawnTarget.position;
				pack.OnOpenedEvent -= OnPackOpened;
				// The pack object is destroyed on its own timer while dealing goes on.
				StartCoroutine(DestroyPackDelayed(pack));
			}
			// The modal state moves from PackOpening to PackOpenRevealCards here, before any card
			// is dealt.
			ModalStates.Instance.Set(ModalState.PackOpenRevealCards, null, null);
			ModalStates.Instance.Clear(ModalState.PackOpening, null);
			// One card per slot. Slot 0 waits PackCardDelayBeforeDeal and later slots wait
			// PackCardDelayBetweenDealtCards; the same delay both holds the card at the spawn
			// point and spaces the next spawn.
			for (int ii = 0; ii < packOpenCards.Length; ++ii)
			{
				float dealDelay = (ii == 0) ? PackOpeningController.Instance.PackCardDelayBeforeDeal : PackOpeningController.Instance.PackCardDelayBetweenDealtCards;
				SpawnCardAndMoveToPosition(cardSpawnTarget, ii, dealDelay);
				yield return new WaitForSeconds(dealDelay);
			}
		}
		
		private void SpawnCardAndMoveToPosition(Vector3 cardSpawnTarget, int ii, float dealDelay)
		{
			var packOpenCard = GetPackOpenCard(ii);
			// A slot is filled only if it exists and the GUID list has an entry at ii, so a reply
			// with fewer than six GUIDs leaves the extra slots unfilled.
			if (XDebug.Verify(packOpenCard != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 254) && XDebug.Verify(cardGuids != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 259) && XDebug.Verify(cardGuids.IsValidIdx(ii), ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 260))
			{
				var cardData = CardDatabase.Instance.GetCardData(cardGuids[ii]);
				if (XDebug.Verify(cardData != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 266))
				{
					var editorCard = InstantiateEditorCard(cardData, cardSpawnTarget, packOpenCard);
					editorCard.info = new EditorCardInfo(cardGuids[ii], 1, true, false, false);
					editorCard.Setup();
					editorCard.HideCount();
					packOpenCard.SetActive(true);
					packOpenCard.Initialize(this, editorCard);
					packOpenCard.SetIsAnimatingOutOfPack(true);
					// The card sits at its slot's origin, and the slot's root motion is moved to
					// the spawn point's world position, so dropPos below is that point in local
					// space.
					editorCard.transform.localPosition = Vector3.zero;
					packOpenCard.CardRootMotion.position = cardSpawnTarget;
                    var dropPos = packOpenCard.CardRootMotion.localPosition;
					var rot = packOpenCard.CardRootMotion.transform.rotation;
					var dropSca = Vector3.one * PackOpeningController.Instance.PackOpenCardScaleStart;
					var flySca = packOpenCard.CardRootMotion.transform.localScale;
					var packOpeningController = PackOpeningController.Instance;
					// Travel time is distance over speed. Example: a local drop position 300 units
					// from the origin at a speed of 1000 gives 0.3 s.
					float animToCenterTime = Vector3.Distance(dropPos, Vector3.zero) / packOpeningController.PackCardsTravelSpeed;
					// The card holds at the spawn point at the start scale for dealDelay, then
					// flies to the slot origin and grows back to the slot's own scale.
					AnimPath.Node[] animPath =
					{
						new AnimPath.Node(dropPos, rot, dropSca, 0f, AnimPath.FieldFlags.None),
						new AnimPath.Node(dropPos, rot, dropSca, dealDelay, AnimPath.FieldFlags.None),
						new AnimPath.Node(Vector3.zero, rot, flySca, dealDelay + animToCenterTime, AnimPath.FieldFlags.None)
					};

					AnimPath.Animate( packOpenCard.CardRootMotion.gameObject, animPath, packOpenCard.OnAnimatedOutOfPack, AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | AnimPath.PathFlags.CallFinishOnCancel | AnimPath.PathFlags.CallFinishOnAppend | AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable | AnimPath.PathFlags.PositionLocal | AnimPath.PathFlags.EaseIn);	

					// The deal sound is timed from the end of the hold, shifted by the
					// controller's offset.
					this.DoAfterDelay(dealDelay + packOpeningController.PackCardDealCardSoundOffset, ()=>
						GlobalSingleton<AudioData>.Instance.PackOpeningDealCard?.Play2D());
				}
			}
		}

		private IEnumerator DestroyPackDelayed(CardPack pack)
		{
			// The pack is kept alive for DestroyPackAfterOpenDelay so it can finish its open
			// animation before it is removed.
			yield return new WaitForSeconds(PackOpeningController.Instance.DestroyPackAfterOpenDelay);
			if (XDebug.Verify(pack != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 304))
				UnityEngine.Object.Destroy(pack.gameObject);

		}

		private EditorCard InstantiateEditorCard(CardData cardData, Vector3 spawnTarget, PackOpenCard packOpenCard)
		{
			EditorCard editorCard;
			// Full-art cards use the extended prefab, and both prefabs are parented to the slot's
			// CardParent in local space.
			if (cardData.IsFullArt)
			{
				editorCard = UnityEngine.Object.Instantiate(GameDatabase.Instance.prefabs.EditorCardEx, packOpenCard.CardParent, false);
		
			}
			else
			{
				editorCard = UnityEngine.Object.Instantiate(GameDatabase.Instance.prefabs.EditorCard, packOpenCard.CardParent, false);
			}

			editorCard.transform.localScale = Vector3.one;
			// Setting container to this routes the card's pointer, zoom and navigation callbacks
			// to this altar's interface members below.
			editorCard.container = this;
			editorCard.SetActive(true);
			editorCard.gameObject.SetLayerRecursively(Layers.AboveOverlay);
            editorCard.HideCount();
            editorCard.SetupCardback(ClientController.Instance.FavoriteCardback);
            // Recording the card here is what lets ClearCards destroy it later.
            cards.Add(editorCard);
			return editorCard;
		}

		/// <summary>
		/// Strict check: every slot must report IsRevealed.
		/// </summary>
		private bool IsAllCardsRevealed()
		{
			foreach (var packOpenCard in packOpenCards)
			{
				if (!packOpenCard.IsRevealed)
					return false;
			}

			return true;
		}

		/// <summary>
		/// Looser check used to arm the watchdog: a slot counts once its reveal has started.
		/// </summary>
		private bool IsAllCardsRevealedOrRevealing()
		{
			foreach (var packOpenCard in packOpenCards)
			{
				if (packOpenCard.IsRevealing || packOpenCard.IsRevealed)
					continue;

				return false;
			}

			return true;
		}

		/// <summary>
		/// Counts reveal starts; from the sixth call on it tries to arm the watchdog. The counter
		/// is reset only when dealing starts, so repeated calls for the same card also count.
		/// </summary>
		public void OnRevealing(PackOpenCard revealedCard)
		{
			++revealingCount;
			if (revealingCount >= ExpectedPackCount)
			{
				TrySetDoneButtonVisableSafety();
			}
		}
		
		public void OnRevealed(PackOpenCard revealedCard)
		{
        }

        private void ClearCards()
		{
			// Destroys every card instantiated for the current pack and empties the list, so the
			// next deal starts with none.
			foreach (var editorCard in cards)
				UnityEngine.Object.Destroy(editorCard.gameObject);
			cards.Clear();
		}
		
		private PackOpenCard GetPackOpenCard(int index)
		{
			PackOpenCard packOpenCard = null;
			// An out-of-range index fails the check and returns null instead of throwing.
			if (XDebug.Verify(index >= 0, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 379) && XDebug.Verify(index < packOpenCards.Length, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 380))
			{
				packOpenCard = packOpenCards[index];
			}
			return packOpenCard;
		}		


		public void OnDonePressed(bool nextPack)
		{
			// Ignored while a card is zoomed, so Done can't pull cards away from under the zoom.
			if(ModalStates.Instance.IsActive(ModalState.CardZoom))
				return;
			if (XDebug.Verify(DoneButton != null, ParamGuard.Fail,
				"D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs",
				394))
			{
				// Both buttons are disabled right away so a second press can't start another hide
				// sequence.
				DoneButton.Instance.interactable = false;
			}

			if (XDebug.Verify(NextPackButton != null, ParamGuard.Fail,
				"D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs",
				398))
			{
				NextPackButton.Instance.interactable = false;
			}

			if (XDebug.Verify(Animator != null, ParamGuard.Fail,
				"D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs",
				402))
			{
				Animator.SetBool(animatorParamHidingCards, true);
				Animator.SetBool(animatorParamRevealingCards, false); //if you turn the cards back over they don't count as revealing anymore
			}

			// The safety flag and watchdog are cleared so Update stops showing the buttons while
			// the cards are being hidden.
			showDoneButtonSafety = false;
			this.SafeStopCoroutine(ref doneButtonVisibleWatchDogCoroutine);
			StartCoroutine(HideCardsCoroutine(nextPack));
		}

		private IEnumerator HideCardsCoroutine(bool nextPack)
		{
			// Slots are hidden one at a time, HideDelayBetweenCards apart.
			foreach (var packOpenCard in packOpenCards)
			{
				packOpenCard.Hide();
				yield return new WaitForSeconds(PackOpeningController.Instance.HideDelayBetweenCards);				
			}

			if (nextPack)
			{
				yield return new WaitForSeconds(PackOpeningController.Instance.NextPackDelay); //wait a little longer before starting the next pack
				// The null-conditional means nothing is re-opened when there is no last stack.
				PackOpeningController.Instance.LastPackOpeningStack?.AutoDragAndOpenPack();
			}
		}

		/// <summary>
		/// Ends a pack: the toggles lerp out (unlike the snaps used when opening), the canvas is
		/// made inert, the reveal state is cleared and the controller drops empty stacks.
		/// </summary>
		public void OnCardsHidden()
		{
			Animator.SetBool(animatorParamHidingCards, false);
			ClearCards();

			if (XDebug.Verify(DoneLerpToggle != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 430))
			{
				DoneLerpToggle.LerpTo(0f);
			}

			if (XDebug.Verify(NextPackLerpToggle != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 434))
			{
				NextPackLerpToggle.LerpTo(0f);
			}

			if (XDebug.Verify(PackOpenCardCanvasGroup != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 438))
			{
				PackOpenCardCanvasGroup.interactable   = false;
				PackOpenCardCanvasGroup.blocksRaycasts = false;
				PackOpenCardCanvasGroup.alpha          = 0f;
			}

			ModalStates.Instance.Clear(ModalState.PackOpenRevealCards);
			PackOpeningController.Instance.CleanupEmptyStacks();
		}

		public void OnPackDragBegin()
		{
			// All slots are hidden while a pack is being dragged.
			foreach (var packOpenCard in packOpenCards)
			{
				packOpenCard.SetActive(false);
			}

			Animator.SetBool(animatorParamPackDragging, true );
		}

		public void OnPackDragEnd()
		{
			Animator.SetBool(animatorParamPackDragging, false );
		}

		public void OnDropTargetPointerEnter(PointerEventData eventData)
		{
			// Hovering a dragged pack over the altar puts both the pack and the altar into the
			// threatened-open look; OnDropTargetPointerExit undoes this.
			var toTheMallKitten = ModalStates.Instance.GetActorForState<PackOpeningStack>(ModalState.CardPackDragging);
			if (toTheMallKitten != null)
			{
				var pack = toTheMallKitten.DraggingPack;
				if (XDebug.Verify(pack != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 469))
				{
					pack.ThreatenOpen(true);
					OnThreatenOpen(true);
				}
			}
		}

		public void OnDropTargetPointerExit(PointerEventData eventData)
		{
			var toTheMallKitten = ModalStates.Instance.GetActorForState<PackOpeningStack>(ModalState.CardPackDragging);
			if (toTheMallKitten != null)
			{
				var pack = toTheMallKitten.DraggingPack;
				if (XDebug.Verify(pack != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 483))
				{
					pack.ThreatenOpen(false);
					OnThreatenOpen(false);
				}
			}			
		}

		public void OnThreatenOpen(bool isThreatenOpen)
		{
			Animator.SetBool(animatorParamThreatenOpen, isThreatenOpen);
		}

		public void Select(BaseEditorCard card)
		{
			SelectedCard = card;
		}

		public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card)
		{

		}

		public void OnPointerExit(PointerEventData eventData, BaseEditorCard card)
		{

		}

        public void OnPointerClick(PointerEventData eventData, BaseEditorCard card)
        {

        }

        public void OnPackOpenCardPointerEnter(PointerEventData data, PackOpenCard packOpenCard)
		{
			// Hover is ignored while a card is zoomed and while the card is still flying out of
			// the pack.
			if (ModalStates.Instance.IsActive(ModalState.CardZoom) || packOpenCard == null || packOpenCard.IsAnimatingOutOfPack)
			{
				return; 
			}
			Select(packOpenCard.EditorCard); //this will highlight the card
			// A hover reveal needs a card set up with a valid GUID that is not already revealing
			// or revealed.
			if (!packOpenCard.IsRevealing && !packOpenCard.IsRevealed && packOpenCard.EditorCard != null && packOpenCard.EditorCard.setupAsGuid.IsValid)
			{
				// Below Rare, hover alone reveals the card; Rare or higher only threatens, so the
				// player must press to reveal it.
				if (packOpenCard.EditorCard.Rarity < CardRarity.Rare)
				{
					var left = true;
					// If the point can't be mapped into the slot's rectangle, left stays true;
					// otherwise a pointer on the right half (x > 0) gives true.
					if (RectTransformUtility.ScreenPointToLocalPointInRectangle(packOpenCard.GetComponent<RectTransform>(), data.position, Camera.main, out var local))
					{
						left = (local.x > 0);
					}
						
					packOpenCard.Reveal(left);
					TrySetDoneButtonVisableSafety();
				} else
				{
					packOpenCard.ThreatenReveal(true);
				}
			}
		}

		private void TrySetDoneButtonVisableSafety()
		{
			// Arms the watchdog at most once at a time, and only when every slot is revealing or
			// revealed; two seconds later the Done button may show even if some reveals have not
			// finished.
			if (doneButtonVisibleWatchDogCoroutine == null)
				if (IsAllCardsRevealedOrRevealing())
					doneButtonVisibleWatchDogCoroutine = this.DoAfterDelay(2f, DoneButtonVisableSafetyCo);
		}
		private void DoneButtonVisableSafetyCo()
		{
			showDoneButtonSafety       = true;
			// Clearing the handle lets a later TrySetDoneButtonVisableSafety call arm the watchdog
			// again.
			doneButtonVisibleWatchDogCoroutine = null;
		}

		public void OnPackOpenCardPointerExit(PointerEventData data, PackOpenCard packOpenCard)
		{
			// While a card is zoomed, leaving a slot changes nothing.
			if (!ModalStates.Instance.IsActive(ModalState.CardZoom))
			{
				// Only unrevealed cards lose their threatened state, and the selection is cleared
				// either way.
				if (packOpenCard != null && !packOpenCard.IsRevealing && !packOpenCard.IsRevealed)
					packOpenCard.ThreatenReveal(false);
				Select(null);
			}
		}		

		public void OnPackOpenCardPointerDown(PointerEventData data, PackOpenCard packOpenCard)
		{
			// A press reveals an unrevealed card of any rarity, always with Reveal(false), but not
			// while it is still flying out of the pack.
			if (!ModalStates.Instance.IsActive(ModalState.CardZoom) && packOpenCard != null && packOpenCard.EditorCard != null)
			{
				if(packOpenCard.EditorCard.Guid.IsValid && !packOpenCard.IsAnimatingOutOfPack && !packOpenCard.IsRevealing && !packOpenCard.IsRevealed)
				{
					packOpenCard.Reveal(false);
					TrySetDoneButtonVisableSafety();
				}
			}
		}

		public void OnPackOpenCardPointerClick(PointerEventData data, PackOpenCard packOpenCard)
		{
			// A click while zoomed only closes the zoom; otherwise it zooms a revealed card.
			if (ModalStates.Instance.IsActive(ModalState.CardZoom))
			{
				ModalStates.Instance.Clear(ModalState.CardZoom);
			}
			else
			{
				if (packOpenCard.IsRevealed)
				{
					if (XDebug.Verify(packOpenCard.EditorCard != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 591))
					{
						// The world pose and parent are saved before the card is reparented to
						// zoomTarget, so the callback given with the zoom state can return it to
						// exactly that pose.
						var pos    = packOpenCard.EditorCard.transform.position;
						var rot    = packOpenCard.EditorCard.transform.rotation;
						var sca    = packOpenCard.EditorCard.transform.lossyScale;
						var cardParent = packOpenCard.EditorCard.transform.parent;
						packOpenCard.EditorCard.transform.SetParent(zoomTarget, true);
						// Runs after the unzoom finishes: it drops the highlight and restores the
						// effects hidden just before zooming.
						System.Action<bool> action = (bool b) =>
						{
							packOpenCard.EditorCard.DisableInteractableHighlight();
							packOpenCard.SetHideEffects(false);
						};

                        ModalStates.Instance.Set(ModalState.CardZoom, packOpenCard, () =>
						{
							packOpenCard.EditorCard.transform.SetParent(cardParent, true);
							packOpenCard.EditorCard.Unzoom(pos, rot, sca, GlobalSingleton<GameDatabase>.Instance.uiData.EditorUnzoomSpeed, action);
						});
						packOpenCard.SetHideEffects(true);
						packOpenCard.EditorCard.Zoom(zoomTarget, null, GlobalSingleton<GameDatabase>.Instance.uiData.EditorZoomSpeed, null);
					}
				}
			}
		}

		/// <summary>
		/// These container callbacks do nothing here, so altar cards ignore drag and plain pointer
		/// events.
		/// </summary>
		public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card)
		{
		}
		public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card)
		{
		}
		public void OnDrag(PointerEventData eventData, BaseEditorCard card)
		{
		}
		public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
		{
		}
		
		public void OnPointerDown(PointerEventData eventData, BaseEditorCard card)
		{
		}
		public void OnPointerUp(PointerEventData eventData, BaseEditorCard card)
		{
		}
		
		/// <summary>
		/// No card on the altar ever counts as dragging, and there is no new-card effect.
		/// </summary>
		public bool IsDraggingCard { get { return false; } }
		public ParticleSystem NewCardVfx { get { return null; } }
	
		public void OnUnzoomed(BaseEditorCard card)
		{
			// After unzoom the card is snapped back to its parent's origin with no rotation and
			// returned to the overlay layer.
			if (XDebug.Verify(card != null, ParamGuard.Fail, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\PackOpening\\PackOpenAltar.cs", 627))
			{
				card.transform.localPosition = new Vector3(0, 0, 0);
				card.transform.localRotation = Quaternion.identity;
				card.gameObject.SetLayerRecursively(Layers.AboveOverlay);
			}
		}
		public bool IsFullyInView(BaseEditorCard card)
		{
			return true;
		}
		public void ScrollToTarget(BaseEditorCard card, bool instant)
		{
		}
		public void SetLastSelectedCard(BaseEditorCard card)
		{
			LastSelectedCard = card;
		}
		
		/// <summary>
		/// row and wrap are ignored, and navigation always wraps across the six slots.
		/// </summary>
		public BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap)
		{
			return GetCardWithOffset(card, -1);
		}
		public BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap)
		{
			return GetCardWithOffset(card, 1);
		}
		private BaseEditorCard GetCardWithOffset(BaseEditorCard card, int delta)
		{
			var idx = IndexOf(card);
			if (idx != -1)
			{
				// Example: idx 0 with delta -1 gives (0 - 1 + 6) % 6 = 5; cards[5] is returned
				// only when at least six cards exist.
				var newIdx     = (idx + delta + packOpenCards.Length) % packOpenCards.Length;
				if (newIdx < cards.Count) //some returns here will be out of bounds so ignore them
					return cards[newIdx];
			}

			return null;
		}
		/// <summary>
		/// Linear search over the slots; returns -1 for null or for a card in no slot.
		/// </summary>
		private int IndexOf(BaseEditorCard card)
		{
			if(card != null)
			{
				for (int ii = 0; ii < packOpenCards.Length; ++ii)
				{
					if (packOpenCards[ii].EditorCard == card)
					{
						return ii;
					}
				}
			}			
			return -1;
		}			
	
	    /// <summary>
	    /// Maps a card to its slot, or returns null when the card is in no slot.
	    /// </summary>
	    private PackOpenCard GetPackOpenCard(BaseEditorCard card)
	    {
		    var idx = IndexOf(card);
		    return idx >= 0 && idx < packOpenCards.Length ? packOpenCards[idx] : null;
	    }

	    /// <summary>
	    /// The altar always reports a fixed scale factor of 1.
	    /// </summary>
	    public float GetCanvasScaleFactor()
	    {
			return 1f;
	    }
    }
}

/*
 * Runs the draft scene. ShowDraft puts the draft state, title and done callback in static fields
 * and loads the scene, and Start reads them back, building a fresh draft from loaded parameters
 * when none was handed over. Cards already collected are rebuilt into the picks container and
 * histogram. Each pick is sent as a network request, and its response updates the round, options
 * and picks. Once a response reports the draft done, the done callback is passed on at most once,
 * after in-flight pick animations finish.
 */
using UnityEngine;
using UnityEngine.Events;
using Collections = System.Collections.Generic;
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class Draft : MonoBehaviour
	{
		#region Members

		public DraftOptionContainer DraftOptionContainer;
		public DraftPicksContainer DraftPicksContainer;
		public DraftPicksContainerResizer StatsToggle;
		public Transform ZoomTarget;
		public IZoomableObject ZoomCandidate;
		public CardHistogram CardHistogram;
		/// <summary>
		/// Raised once per request sent in SendPick and lowered once per response in
		/// handleDraftResponse, whether or not that response carries an error.
		/// </summary>
		public int NetworkPendingDraftPickRequests = 0;

		/// <summary>
		/// Set only by a response that reports DraftDone; CheckDraftDone does nothing until then.
		/// </summary>
		private bool Done = false;
		/// <summary>
		/// These fields are static so the values set by ShowDraft are still there when the loaded
		/// scene runs Start; OnDestroy clears them.
		/// </summary>
		private static string s_title;

		internal static SDraft s_draftState;
		private static Action<Draft> s_doneAction;
		public float HistogramWidth = 300;
		public float HistogramMargin = 4;
		#endregion

		#region Properties

		/// <summary>
		/// Unlike the properties below, Round and TargetRounds read s_draftState with no null
		/// check, so a draft must already be set.
		/// </summary>
		public int Round
		{
			get { return s_draftState.Round; }
		}

		public int TargetRounds
		{
			get { return s_draftState.TargetRounds; }
		}

		public bool CanPick
		{
			get { return s_draftState != null && s_draftState.CanPick; }
		}

		public int ConcurrentPicks
		{
			get 
			{ 
				if (s_draftState == null)
					return 0;
				
				return s_draftState.ConcurrentPicks;
			}
		}

		public uint CurrentPicks
		{
			get 
			{ 
				if (s_draftState == null)
					return 0;
				
				return s_draftState.CurrentPicks;
			}
		}

		public CardList Collection
		{
			get 
			{ 
				if (s_draftState == null)
					return null;
				
				return s_draftState.Collection;
			}
		}

		#endregion

		#region Public methods

		/// <summary>
		/// A null draftState fails verification, and then no state is stored and no scene is
		/// loaded.
		/// </summary>
		public static void ShowDraft(SDraft draftState, string title, Action pickAction, Action<Draft> doneAction)
		{
			if (!XDebug.Verify(draftState != null))
				return;

			s_draftState = draftState;
			s_draftState.OnPickAction = pickAction;
			s_title = title;
			s_doneAction = doneAction;
			ClientController.Instance.LoadScene("Draft");
		}

		private void Start()
		{
			ClientController.ApplicationInitialize();

			SDraftParameters draftParameters = SDraftParameters.GetOrLoadFromResource("DraftParameters");
			XDebug.Verify(draftParameters != null);
			XDebug.Verify(draftParameters.CardSets != null);


			if (XDebug.Verify(CardHistogram != null))
				CardHistogram.Init(StatsToggle, false, EnableStats, true);


			if (s_title == null)
				s_title = "Title_Draft";
			TopBar.Init(s_title, false, NavButtonType.Back, OnBackButtonPressed, EscapeKeyHandler);

			// Reached when the scene opens without ShowDraft. The loop adds every ManaType from
			// Blue up to Clear, counting on those enum values being in ascending order.
			if (s_draftState == null)
			{
				Collections.HashSet<ManaType> colors = new Collections.HashSet<ManaType>();
				for (ManaType mana = ManaType.Blue; mana <= ManaType.Clear; ++mana)
					colors.Add(mana);

				s_draftState = new SDraft(ClientController.Instance.CreateRng(), draftParameters, new Collections.HashSet<GUID>(), new CardList(), colors, 0);
			}

			startOrContinue();
			// Runs the same safe-area update that OnRectTransformDimensionsChange restarts
			// whenever the size changes.
			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateSafeAreaCoroutine, updateSafeArea());
			InputNormalizer.Normalize();
			SceneSingleton<FullScreenOverlay>.Instance.FadeInScene();
		}

		private void startOrContinue()
		{
			DraftOptionContainer.Show(s_draftState.CurrentOptions, s_draftState.CurrentPicks, s_draftState.ConcurrentPicks);
			DraftPicksContainer.ShowCardCountText(true);

			if (s_draftState.Relics != null)
			{
				// Each relic is added as a single copy.
				foreach (GUID relic in s_draftState.Relics)
					initCard(relic, 1);
			}

			if (s_draftState.Collection != null)
			{
				foreach (Collections.KeyValuePair<GUID, CardList.CardInfo> cardInfo in s_draftState.Collection)
					initCard(cardInfo.Key, cardInfo.Value.Count);
			}
		}

		private BaseEditorCard instantiatePathCard(GUID guid) 
		{
			return GameObject.Instantiate(GameDatabase.Instance.prefabs.EditorPathCard, DraftPicksContainer.transform, false);
		}
		private BaseEditorCard instantiateEditorCard(GUID guid, uint count) 
		{
			var normCard = GameObject.Instantiate(GameDatabase.Instance.prefabs.EditorCard, DraftPicksContainer.transform, false); 
			normCard.HideCount();
			if (ClientController.IsInstantiated)
				normCard.SetupCardback(ClientController.Instance.FavoriteCardback);
			return normCard;
		}
		
		/// <summary>
		/// An invalid GUID or a zero count is rejected before anything is created. The card counts
		/// as owned only when ClientController exists and its collection holds at least one copy;
		/// otherwise it is false.
		/// </summary>
		private void initCard(GUID guid, uint count)
		{
			if (!XDebug.Verify(guid != GUID.Invalid && count != 0))
				return;

			if (!XDebug.Verify(DraftPicksContainer != null && DraftOptionContainer != null))
				return;

			bool owned = ClientController.IsInstantiated && ClientController.Instance.Collection != null && ClientController.Instance.Collection.GetCardCount(guid) != 0;
			EditorCardInfo cardInfo = new EditorCardInfo(guid, count, true, owned, false);
			BaseEditorCard card = null;

			// Instantiate proper card type
			if (cardInfo.Data.UsePathCard)
				card = instantiatePathCard(guid);
			else
				card = instantiateEditorCard(guid, count);

			//Ensure that card is instantiated before proceeding.
			if (!XDebug.Verify(card != null))
				return;

			card.transform.localPosition = Vector3.zero;
			card.transform.localScale = DraftOptionContainer.CardScale;

			card.InteractableHighlight.sortingOrder = 1;
			card.info = cardInfo;

			card.Setup(false, true);

			DraftPicksContainer.Add(card);

			CardHistogram.Add(card);
			GameObject.Destroy(card.gameObject);
		}

		/// <summary>
		/// Unlike Pick, this does not check for completion right away. CheckDraftDone runs from
		/// OnAnimatePickFinish once the card has landed.
		/// </summary>
		public void AnimatePick(BaseEditorCard card, int index)
		{
			SendPick(card.Guid, index);

			DraftPicksContainer.AnimateAndAdd(card, () => OnAnimatePickFinish(card));

			CardHistogram.Add(card);
		}

		public void Pick(BaseEditorCard card, int index)
		{
			SendPick(card.Guid, index);

			DraftPicksContainer.Add(card);

			CardHistogram.Add(card);

			CheckDraftDone();
		}

		/// <summary>
		/// The round, options and pick count are copied before the error check, so they change even
		/// when the pick failed.
		/// </summary>
		internal void handleDraftResponse(DraftResponse response)
		{
			NetworkPendingDraftPickRequests--;
			
			s_draftState.Round = response.Round;
			s_draftState.CurrentOptions = new Collections.List<GUID>(response.CurrentOptions);
			s_draftState.CurrentPicks = response.CurrentPicks;
			if (XDebug.Verify(response.Error == null, "Pick failed: " + response.Error))
			{
				if (!ClientController.Instance.IsStandAlone)
					s_draftState.HandlePickResponse(response);
				
				if (response.DraftDone)
				{
					Done = true;
					// Done is already set, so the callback is not lost. The animation callback
					// calls CheckDraftDone when the flying cards arrive.
					if (DraftPicksContainer.HasCardsInFlight)
						return;

					CheckDraftDone();
				}
				else if (response.PickRoundDone)
				{
					// New options are shown only when a pick round ends, not after every pick.
					DraftOptionContainer.Show(response.CurrentOptions, response.CurrentPicks, response.ConcurrentPicks);
				}
			}
		}

		/// <summary>
		/// Nothing is sent unless the client is logged in, and then the pending counter stays
		/// unchanged. The handler registered here ignores any reply that is not a
		/// DraftResponse_FeCl carrying a Response. The returned requestID goes into the message so
		/// the reply can be routed back to that handler.
		/// </summary>
		private void SendPick(GUID cardGuid, int index)
		{
			if (XDebug.Verify(ClientController.Instance.IsLoggedIn))
			{
				++NetworkPendingDraftPickRequests;
			
				ulong requestID = ClientController.Instance.RegisterMessageHandler(this, (NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext) => 
				{
					DraftResponse_FeCl response = untypedResponse as DraftResponse_FeCl;
					if (XDebug.Verify(response != null && response.Response != null))
					{
						handleDraftResponse(response.Response);
					}
				});
			
				ClientController.Instance.Send(new DraftPick_ClFe(requestID, s_draftState.Round, cardGuid, index));
			}
		}

		private void OnAnimatePickFinish(BaseEditorCard card)
		{
			DraftOptionContainer.OnAnimatePickFinish(card);
			CheckDraftDone();
		}

		/// <summary>
		/// Setting s_doneAction to null after handing it to Clear means that, even when both Pick
		/// and the animation path call this method, the callback is passed on only once.
		/// </summary>
		private void CheckDraftDone()
		{
			if (Done)
			{
				if (s_doneAction != null)
				{
					DraftPicksContainer.CancelPendingAnimations();
					
					DraftOptionContainer.Clear(s_doneAction);
					s_doneAction = null;
				}
			}
		}

		public void EnableStats(bool enabled)
		{
			StatsToggle.IsOn = enabled;
		}

		/// <summary>
		/// A negative scroll-wheel delta unzooms the current candidate and a positive one zooms it;
		/// each happens only if the candidate allows it and the application has focus.
		/// </summary>
		private void Update()
		{
			if (Application.isFocused && ZoomCandidate != null)
			{
				float deltaZoom = Input.GetAxis("Mouse ScrollWheel");
				if (deltaZoom < 0 && ZoomCandidate.CanBeUnzoomed())
				{
					ZoomCandidate.Unzoom();
				}
				else if (deltaZoom > 0 && ZoomCandidate.CanBeZoomed())
				{
					ZoomCandidate.Zoom();
				}
			}
		}

		public void OnBackButtonPressed()
		{
			ClientController.Instance.LoadLastScene();
		}

		/// <summary>
		/// Escape first lets any open modal state handle it, and only returns to the previous scene
		/// when no modal state does.
		/// </summary>
		public void EscapeKeyHandler()
		{
			if (Application.isFocused)
			{
				if (ModalStates.TryEscape())
					return;
				OnBackButtonPressed();
			}
		}

		public void OnDestroy()
		{
			// In case we weren't done, don't hold onto the state
			s_draftState = null;
			s_doneAction = null;
			s_title = null;
		}

		#endregion

		#region SafeStart

		/// <summary>
		/// Passing the field by ref lets SafeStartSingleCoroutine track and replace the running
		/// update instead of stacking more copies.
		/// </summary>
		protected void OnRectTransformDimensionsChange()
		{
			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateSafeAreaCoroutine, updateSafeArea());
		}

		private System.Collections.IEnumerator updateSafeArea()
		{
			// wait until gameobject is active to give layout time to properly update and track content size
			yield return null;

			// adjust safe area in all non zoomed card list scroll rects
			if (XDebug.Verify(CardHistogram != null))
			{
				// The offsets are in the coordinates of this object's Canvas, which the histogram
				// needs for fitting itself to the safe area.
				Margin offsets = SafeAreaFitter.GetOffsetsInCanvasCoordinates(transform.GetComponent<Canvas>());

				CardHistogram.UpdateSafeArea(offsets);
			}
		}

		private Coroutine updateSafeAreaCoroutine = null;

		#endregion
	}
}

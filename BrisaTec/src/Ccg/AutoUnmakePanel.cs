/*
 * Handles the panel that turns surplus cards into essence: each copy a player owns beyond the deck
 * maximum for its rarity. Show marks ModalState.Crafting, with Hide as that state's callback, and
 * starts retrieveUnmakeInfo. That fills the card and essence totals, from the server or, in
 * stand-alone mode, from getValues, while Update animates a dot placeholder. OK runs
 * autoUnmakeClient, which asks the server to unmake, updates essence and counts locally, and plays
 * effects card by card. Every path out of the panel clears ModalState.Crafting.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;
using System;

namespace BrisaTec.Ccg
{
	public class AutoUnmakePanel : XPanel
	{
		CardCollectionUi collection;

		public Text CardCount;
		public Text Essence;

		public ProxyButton OKButton;
		public ProxyButton CancelButton;

		/// <summary>
		/// Seconds waited after each unmake effect starts, which sets the pace of the animation.
		/// </summary>
		public float PerTime = 0.1f;
		/// <summary>
		/// Caps how many effects play for cards outside the visible area. Cards in view always get
		/// an effect.
		/// </summary>
		public int MaxOffScreenFx = 20;

		/// <summary>
		/// These handles let SafeStartSingleCoroutine keep one copy of each coroutine running.
		/// </summary>
		Coroutine retrieveInfo;
		Coroutine unmakeCoroutine;

		public void Show(CardCollectionUi collection, bool immediate = false)
		{
			if(!XDebug.Verify(null != collection))
				return;

			this.collection = collection;

			if(XDebug.Verify(null != CardCount))
				CardCount.text = "...";

			if(XDebug.Verify(null != Essence))
				Essence.text = "...";

			ProxyButton.VerifySetButtonInteractable(OKButton, false);
			
			ProxyButton.VerifySetButtonClickHandler(CancelButton, clickCancel);
			ProxyButton.VerifySetButtonInteractable(CancelButton, true);

			this.collection = collection;

			ModalStates.Instance.Set(ModalState.Crafting, null, () => {
				Hide();
			});

			base.Show(immediate);

			this.SafeStartSingleCoroutine(ref retrieveInfo, retrieveUnmakeInfo());
		}

		/// <summary>
		/// Starts at 0, so the first Update after loading advances the dots at once.
		/// </summary>
		float lastUpdate;
		public void Update()
		{
			// The placeholder cycles "..." → "." → ".." → "..." once per second. Once the totals
			// are written, no branch matches and the texts stay as they are.
			if(Time.time - lastUpdate < 1f)
				return;

			if(XDebug.Verify(null != CardCount && null != Essence))
			{
				if(CardCount.text == "...")
				{
					CardCount.text = ".";
					Essence.text = ".";
				}
				else if(CardCount.text == "..")
				{
					CardCount.text = "...";
					Essence.text = "...";
				}
				else if(CardCount.text == ".")
				{
					CardCount.text = "..";
					Essence.text = "..";
				}
			}

			lastUpdate = Time.time;
		}

		public override void Hide(bool immediate = false)
		{
			// even if retrieveinfo is done.
			this.SafeStopCoroutine(ref retrieveInfo);

			base.Hide(immediate);

			// Undoes the top bar lock set in autoUnmakeClient.
			TopBar.Instance.SetInteractable(true);
			
			collection?.UpdateCardCount();			
		}

		IEnumerator retrieveUnmakeInfo()
		{
			int cards = 0;
			int essence = 0;

			if(ClientController.Instance.IsStandAlone)
			{
				// With no server, the totals are worked out from the local collection.
				getValues(out cards, out essence);
			}
			else
			{
				bool gotResponse = false;

				var token = ClientController.Instance.RegisterMessageHandler(this, (NetMessage umsg, ResponseTable.CallbackContext tok) =>
				{
					switch(umsg.EMessage)
					{
						case EMessage.AutoUnmake:
						{
							// even on error we'll get called, but the params can be different. 
							var cl = umsg as AutoUnmake_FeCl;
							if(XDebug.Verify(null != cl))
							{
								cards = cl.Count;
								essence = cl.Essence;
							}
							break;
						}
					}
					// Set for any reply, so the wait below ends even on an unexpected message. The
					// totals then stay 0.
					gotResponse = true;
				});

				// The second argument is true for this totals request and false for the real
				// unmake in autoUnmakeClient.
				ClientController.Instance.Send(new AutoUnmake_ClFe(token, true));
				yield return new WaitUntil(()=>{ return gotResponse; } );

				// unlikely but possible
				if(cards == 0)
				{
					ModalStates.Instance.Clear(ModalState.Crafting);
					yield break;
				}
			}

			// ui update
			if(XDebug.Verify(null != CardCount))
				CardCount.text = cards.ToString();

			if(XDebug.Verify(null != Essence))
				Essence.text = string.Format("{0:n0}", essence);

			// OK gets its handler only now, after the totals are known.
			ProxyButton.VerifySetButtonClickHandler(OKButton, clickOk);
			ProxyButton.VerifySetButtonInteractable(OKButton, true);

			yield return null;
		}

		void clickCancel()
		{
			// auto unmake isn't a spend anything so set it here.
			ModalStates.Instance.Clear(ModalState.Crafting);
		}
		void clickOk()
		{
			this.SafeStartSingleCoroutine(ref unmakeCoroutine, autoUnmakeClient());
		}

		IEnumerator autoUnmakeClient()
		{
			NetMessage response;
			if(!XDebug.Verify(null != collection))
				yield break;

			// In stand-alone mode there is no server to perform the trade, so the panel just closes.
			if(ClientController.Instance.IsStandAlone)
			{
				ModalStates.Instance.Clear(ModalState.Crafting);
				yield break;
			}

			// buttons are one time clicks enough to lock these.
			ProxyButton.VerifySetButtonInteractable(OKButton, false);
			ProxyButton.VerifySetButtonInteractable(CancelButton, false);
			TopBar.Instance.SetInteractable(false); // also disables redrop

			response = null;

			var token = ClientController.Instance.RegisterMessageHandler(this, (NetMessage umsg, ResponseTable.CallbackContext tok) =>
			{
				response = umsg;
			});

			ClientController.Instance.Send(new AutoUnmake_ClFe(token, false));
			yield return new WaitUntil(()=>{ return response != null; } );

			if(!XDebug.Verify(response.EMessage == EMessage.AutoUnmake))
			{
				ModalStates.Instance.Clear(ModalState.Crafting);
				yield break;	
			}
			var unmake = response as AutoUnmake_FeCl;

			if(!XDebug.Verify(null != unmake && null != unmake.Cards))
			{
				ModalStates.Instance.Clear(ModalState.Crafting);
				yield break;
			}

			int offScreenFxCount = 0;
			// The reply's Essence is the base, and each card's essence is added to it in turn.
			// With a base of 100 and cards worth 5 and 10, the values passed are 100, 105 and 115.
			int essenceEarned = unmake.Essence;
			ClientController.Instance.LocalUpdateEssence(essenceEarned);

			// yes we could do this all at once, and leave the floating essence hopping around.
			// rate is kept lower for low card numbers.
			// or force unmake immediately to limit 20 but then there isn't any animation.

			foreach(var card in unmake.Cards)
			{
				var guid = card.guid;
				var data = MTSingleton<CardDatabase>.Instance.GetCardData(guid);
				if(XDebug.Verify(null != data))
				{
					// The count is forced to the rarity maximum, which is what remains after the
					// surplus copies are removed.
					var maxCount = GameDatabase.GetMaxCountInDeckByRarity(data.rarity);

					essenceEarned += card.essence;
					ClientController.Instance.LocalUpdateEssence(essenceEarned);

					// wrong but can be wrong for a few seconds, we will confirm
					ClientController.Instance.Collection.SetCardCount(guid, maxCount);
					collection.Cards.SetCardCount(guid, maxCount);
					ClientController.Instance.Collection.SetCardIsNew(guid, false);

					var ecard = collection.FindCard(guid) as EditorCard;
					if(null != ecard)
					{
						var shouldFx = collection.IsInView(ecard);
						// Off-screen cards get effects until MaxOffScreenFx have played. After
						// that they update at once with no wait, so large unmakes finish quickly.
						if(shouldFx || offScreenFxCount < MaxOffScreenFx)
						{
							var fxInfo = new FxParams(ecard.gameObject, TopBar.Instance.EssenceIcon);
							var createdFx = FxRoot.PlayFromPrefab(GameDatabase.Instance.prefabs.UnmakeFx, fxInfo);
							// The card's display updates around the moment the effect reaches the
							// essence icon.
							StartCoroutine(delayedUpdateCardAfterUnmake(ecard, createdFx.ContactTime));

							if(!shouldFx)
								offScreenFxCount+=1;

							yield return new WaitForSeconds(PerTime);
						}
						else
						{
							StartCoroutine(delayedUpdateCardAfterUnmake(ecard, 0f));
						}
					}
				}
			}
			
			// Gives the last effects and delayed card updates time to finish before the panel
			// closes.
			yield return new WaitForSeconds(2f);
			ModalStates.Instance.Clear(ModalState.Crafting);
		}

		IEnumerator delayedUpdateCardAfterUnmake(EditorCard card, float wait)
		{
			yield return new WaitForSeconds(wait/2f); // try to update after FX contact, as the FX startup blocks the main thread
			uint count; bool isNew;
			// Reads the count back from the client collection, so the card shows whatever value is
			// stored there by then.
			ClientController.Instance.Collection.GetCardInfo(card.Guid, out count, out isNew);
			card.SetupCount(count);

			// With a wait of 0, both waits take no time and the card updates almost at once.
			yield return new WaitForSeconds(wait/2f);
			card.IsNew = isNew;
			card.SetupNewVfx();
			card.IsOwned = (count != 0);
			card.AllowGallery = card.IsOwned;
			card.SetupGalleryButton();
		}

		void getValues(out int cards, out int essence)
		{
			cards = 0;
			essence = 0;

			if(!XDebug.Verify(null != collection && collection.Cards != null))
				return;

			foreach(var kvp in collection.Cards)
			{
				var info = kvp.Value;
				var data = MTSingleton<CardDatabase>.Instance.GetCardData(info.CardGuid);
				if(XDebug.Verify(null != data))
				{
					var maxCount = GameDatabase.GetMaxCountInDeckByRarity(data.rarity);
					// Only copies above the rarity maximum count. For example, 5 owned with a
					// maximum of 3 gives 2 extra, worth 2 times the unmake amount.
					if(info.Count > maxCount)
					{
						int extra = (int)(info.Count - maxCount);
						cards += extra;
						essence += ClientController.Instance.GetUnmakeAmount(data) * extra;
					}
				}
			}
		}

	}
}

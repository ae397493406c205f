/*
 * Builds the pack-opening screen's scrolling list of booster stacks from the client inventory, and
 * opens and closes the store over it. Start waits two fixed-update steps, registers for
 * GetInventory messages, and then uses the cached inventory or requests it. OnGetInventory then
 * replaces the stacks and lays them out. Rebuilds happen on the first inventory and later only
 * while the store background is active. OnDestroy removes the message registration.
 */
namespace BrisaTec.Ccg
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using UnityEngine;
	using UnityEngine.UI;
	using UnityEngine.EventSystems;
	using BrisaTec.Util;

	public class PackOpeningController : SceneSingleton<PackOpeningController>
	{
		#region Public/Editor
		public float PackOpenCardScaleStart = 1f;

		[Header("Settings")]
		public float StorePadding = 28f;
		public float PackDragHeight = 500f;
		public float InvalidDropFlyBackSpeed = 0.25f;
		public float PackOpeningStackInitialOffsetY = 300;
		public float PackToSocketTimeDragDrop = 0.5f;
		public float PackToSocketTimeClick = 0.75f;
		public float PackCardDelayBeforeDeal = 0.5f;
		public float PackCardDelayBetweenDealtCards = 0.25f;
		public float PackCardDealCardSoundOffset = 0.5f;
		public float PackCardsTravelSpeed = 10f;
		public float HideDelayBetweenCards = 0.2f;
		public float DestroyPackAfterOpenDelay = 0.5f;
		public float NextPackDelay = 1f;
		public float DebugCardFetchDelay = 0.1f;

		[Header("Components")]
		public ScrollRect PacksGutter;
		public XPanel PacksGutterPanel;
		public RectTransform PacksGutterMoveTarget;
		public PackOpenAltar PackOpenAltar;
		public Button StoreButton;
		public RectTransform StoreContainer;
		public Button StoreBackground;
		public RectTransform NoPacksMessage;

		public PackOpeningStack LastPackOpeningStack { get; set; }

		/// <summary>
		/// Uses the store background's own active flag as the store-open state; OnStoreButton and
		/// CloseStore toggle it.
		/// </summary>
		private bool isStoreActive => XDebug.Verify(this.StoreBackground != null) && this.StoreBackground.gameObject.activeSelf;
		#endregion
		#region Private
		private List<PackOpeningStack> packOpeningStacks = new List<PackOpeningStack>();
		/// <summary>
		/// Set after the first rebuild; after that, inventory updates are applied only while the
		/// store is open.
		/// </summary>
		private bool hasShown;
		#endregion

		#region Setup/Update
		private void Start()
		{
			ClientController.ApplicationInitialize();

			// Registration and the first inventory fetch are deferred to the coroutine below, not
			// done in Start.
			this.StartCoroutine(this.GetInventoryDelayed());

			TopBar.Init("MainMenu_PacksTitle", true, NavButtonType.Back, this.OnBackButtonPressed, this.EscapeKeyHandler);
			FullScreenOverlay.Instance.FadeInScene();

			if(XDebug.Verify(this.StoreBackground != null))
			{
				this.StoreBackground.onClick.AddListener(() =>
				{
					this.OnBackgroundClick();
				});
				// The background stays hidden until OnStoreButton opens the store.
				this.StoreBackground.gameObject.SetActive(false);
			}
		}

		public override void OnDestroy()
		{
			if(GlobalSingleton<ClientController>.IsInstantiated)
				GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.GetInventory,
																					 this.onGetInventory);
			base.OnDestroy();
		}

		private IEnumerator GetInventoryDelayed()
		{
			// Wait 2 frames to make sure both ClientController and PackOpeningController are activate.
			yield return TempObject.WaitForFixedUpdate;
			yield return TempObject.WaitForFixedUpdate;

			GlobalSingleton<ClientController>.Instance.MessageHandler.Register(
				EMessage.GetInventory,
				this.onGetInventory);

			// A cached inventory is applied directly; otherwise a request is sent, and its
			// response arrives through onGetInventory.
			if(GlobalSingleton<ClientController>.Instance.HasInventory)
				this.OnGetInventory(GlobalSingleton<ClientController>.Instance.Inventory, null);
			else
				GlobalSingleton<ClientController>.Instance.GetInventory(false);
		}
		#endregion
		#region Server/State
		/// <summary>
		/// Ignores the message payload beyond its type check and rebuilds from the client's cached
		/// Inventory.
		/// </summary>
		private void onGetInventory(NetMessage untypedMessage)
		{
			if(XDebug.Verify(untypedMessage is InventoryGetResponse_FeCl))
			{
				this.OnGetInventory(
					GlobalSingleton<ClientController>.Instance.Inventory,
					null);
			}
		}

		/// <summary>
		/// Called directly and from the MessageHandler
		/// </summary>
		private void OnGetInventory(Inventory inventory, string error)
		{
			// On error, a localized dialog is shown and closing it leaves the scene; nothing is
			// rebuilt.
			if(!XDebug.Verify(error == null))
			{
				var description = Localization.Get(error);
				var close = Localization.Get("OK");

				GameDialog.Show(description, close, (tok) => { this.OnBackButtonPressed(); });
				return;
			}

			if(!this.hasShown || this.isStoreActive)
			{
				// For each Item in the Inventory, create a matching PackOpeningStack GameObject
				// and initialize it.
				Dictionary<GUID, PackOpeningStack> packOpeningStackDict
					= new Dictionary<GUID, PackOpeningStack>();

				int count = 0;
				// Only CoreBoosterPack items make stacks. The first one creates the stack, and
				// later ones find it through TryGetValue, so two items with quantities 3 and 2
				// give one stack of 5; other item types leave packOpeningStack null and are
				// skipped.
				foreach(var item in inventory.Items)
				{
					PackOpeningStack packOpeningStack = null;
					if(item.ItemTypeGuid == Item.CoreBoosterPack &&
					   !packOpeningStackDict.TryGetValue(Item.CoreBoosterPack, out packOpeningStack))
					{
						packOpeningStack
							= UnityEngine.Object.Instantiate(
									GlobalSingleton<GameDatabase>.Instance.prefabs.PackOpeningStack,
									this.PacksGutter.content.transform,
									false);
						packOpeningStack.Initialize(item.ItemTypeGuid);
						packOpeningStackDict.Add(packOpeningStack.ItemTypeGuid, packOpeningStack);
					}

					if(packOpeningStack != null)
					{
						packOpeningStack.Quantity += item.Quantity;
						count += item.Quantity;
					}
				}

				// Destroy all existing PackOpeningStack GameObjects
				// The purpose of this is to find (and possibly destroy) outdated
				// stacks that are in the scene.
				// If we didn't do this, it would be hard to find duplicates because
				// they are referred to by GUID and not by value!
				foreach(var stack in this.packOpeningStacks)
				{
					if(stack.ExistsInScene())
						GameObject.Destroy(stack.gameObject);
				}
				this.packOpeningStacks.Clear();

				// Add/Replace the valid PackOpeningStack GameObjects
				this.packOpeningStacks.AddRange(packOpeningStackDict.Values);

				// Sort by item type.
				this.packOpeningStacks.Sort(PackOpeningController.Compare);

				// Make sure the viewport covers the whole content area.
				var vrt = this.PacksGutter.viewport.GetComponent<RectTransform>();
				vrt.anchorMin = Vector2.zero;
				vrt.anchorMax = Vector2.one;

				// Calculate the total content height
				float height = this.PackOpeningStackInitialOffsetY
							 + this.StorePadding
							 + StoreButton.GetComponent<RectTransform>().rect.height;
				var hasPacks = this.packOpeningStacks.Count > 0;
				if(!hasPacks)
					height += this.NoPacksMessage.rect.height;
				foreach(var stack in this.packOpeningStacks)
					height += stack.GetComponent<RectTransform>().rect.height;

				var crt = this.PacksGutter.content.GetComponent<RectTransform>();
				crt.sizeDelta = new Vector2(0, height);

				// Reorganize stacks in correct (new) order and positions
				float y = this.PackOpeningStackInitialOffsetY;
				// Stacks are centered top-down. With offset 300 and heights of 200, the first
				// center is at -400 and the second at -600, leaving y at 700.
				for(int k = 0; k < this.packOpeningStacks.Count; ++k)
				{
					var stack = this.packOpeningStacks[k];

					stack.UpdateLabel();
					stack.transform.SetSiblingIndex(k);
					float h = stack.GetComponent<RectTransform>().rect.height;
					stack.transform.localPosition = new Vector3(
						stack.transform.localPosition.x,
						-y - h*0.5f,
						stack.transform.localPosition.z);
					y += h;
				}

				this.NoPacksMessage.gameObject.SetActive(!hasPacks);

				// With no stacks, y is still the initial offset, so the message sits just under
				// it, shifted down by StorePadding and aligned to the store button's x.
				if(!hasPacks)
				{
					this.NoPacksMessage.gameObject.SetActive(true);
					float hnp = this.NoPacksMessage.rect.height;
					this.NoPacksMessage.transform.localPosition = new Vector3(
						this.StoreButton.transform.localPosition.x,
						-y - hnp*0.5f - this.StorePadding,
						this.NoPacksMessage.transform.localPosition.z);
					y += hnp;
				}

				float h1 = this.StoreButton.GetComponent<RectTransform>().rect.height;
				// Continuing the example, an 80-high button is centered at -700-40-28 = -768.
				this.StoreButton.transform.localPosition = new Vector3(
					this.StoreButton.transform.localPosition.x,
					-y - h1*0.5f - this.StorePadding,
					this.StoreButton.transform.localPosition.z);

				// Set the Content initial y position.
				crt.localPosition = Vector3.zero;

				this.hasShown = true;
			}
		}

		/// <summary>
		/// Orders stacks by comparing the GUID values, so the order is stable across rebuilds.
		/// </summary>
		private static int Compare(PackOpeningStack a, PackOpeningStack b)
		{
			// Currently only one type of booster can be used
			return a.ItemTypeGuid.value.CompareTo(b.ItemTypeGuid.value);
		}
		#endregion
		#region Button/Input Helpers
		public void OnBackButtonPressed()
		{
			ClientController.Instance.LoadLastScene();
		}
		/// <summary>
		/// Ignored while the application is unfocused; an open modal gets first chance to consume
		/// Escape before the scene is left.
		/// </summary>
		public void EscapeKeyHandler()
		{
			if(!Application.isFocused)
				return;

			if(ModalStates.TryEscape())
				return;

			this.OnBackButtonPressed();
		}
		#endregion
		#region Button/Events
		/// <summary>
		/// Slides the pack list to PacksGutterMoveTarget over 0.5 seconds and shows the background
		/// so that clicks outside the store reach OnBackgroundClick.
		/// </summary>
		public void OnStoreButton()
		{
			if(XDebug.Verify(this.StoreContainer != null))
			{
				if(XDebug.Verify(this.PacksGutterPanel != null))
					this.PacksGutterPanel.MoveTo(this.PacksGutterMoveTarget.anchoredPosition, Vector2.zero, 0.5f);
				if(XDebug.Verify(this.StoreBackground != null))
					this.StoreBackground.gameObject.SetActive(true);
				StorePanel.InstantiateAndShow(this.StoreContainer, true);
			}
		}
		public void OnBackgroundClick()
		{
			// While a confirmation is processing, clicks are ignored; an open confirmation is
			// dismissed first; only otherwise is the store closed.
			if(ModalStates.Instance.IsActive(ModalState.StoreConfirmationProcessing))
			{ }
			else if(ModalStates.Instance.IsActive(ModalState.StoreConfirmation))
			{
				ModalStates.Instance.Clear(ModalState.StoreConfirmation);
			}
			else
			{
				this.CloseStore();
			}
		}
		#endregion
		#region Cleanup
		/// <summary>
		/// Stacks already destroyed are skipped; each remaining stack decides for itself whether to
		/// destroy itself.
		/// </summary>
		public void CleanupEmptyStacks()
		{
			foreach(var stack in this.packOpeningStacks)
			{
				if(stack.ExistsInScene())
				{
					stack.DestroyIfEmpty();
				}
			}
		}
		/// <summary>
		/// Reverses OnStoreButton: closes the panel if it exists, hides the background, which also
		/// makes isStoreActive false, and slides the list back to zero.
		/// </summary>
		public void CloseStore()
		{
			if(StorePanel.IsInstantiated)
				StorePanel.Instance.Close(true);
			if(XDebug.Verify(this.StoreBackground != null))
				this.StoreBackground.gameObject.SetActive(false);
			if(XDebug.Verify(this.PacksGutterPanel != null))
				this.PacksGutterPanel.MoveTo(Vector2.zero, this.PacksGutterMoveTarget.anchoredPosition, 0.5f);
		}
		#endregion
	}
}

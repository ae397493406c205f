/*
 * Runs the deck art and card style screen that sits on top of the deck editor. Show hides the
 * editor, fills the scroll view with a default art slug plus one slug per card in the deck that
 * carries deck art, loads the deck name, and selects the deck's current cardback. Three toggles
 * switch between the art scroll view and the cardback picker for Background or Trim. Scroll
 * selection updates CurrentDeckArtSelection and the preview image. OK copies any changed art,
 * valid name and cardback into the deck, marking the editor modified for each change; OK, Cancel
 * and Back all hide this screen and reopen the editor.
 */
using UnityEngine;
using BrisaTec.Util;
using UnityEngine.UI;
using System.Linq;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	public class ArtSelectorUi : MonoBehaviour
	{
		public DeckEditorUi         DeckEditorUi;
		public GameObject           TopBarOverlay;
		public GameObject           LayoutParent;
		public GameObject           NamePanel;
		public DeckSlug             DeckSlugPrefab;
		public DeckManagerScrollView ScrollView;
		public ProxyInputField      NameField;
		public ProxyButton          OKButton;
		public ProxyButton          CancelButton;
		public ProxyToggle          SelectDeckArtButton;
		public ProxyToggle          SelectCardBackButton;
		public ProxyToggle          SelectCardTrimButton;
		public CardbackSelectionUi  CardbackSelection;
		public RawImage             DeckArtPreview;
		public Color                DeckNameColor = Color.white;
		/// <summary>
		/// Written by onScrollViewSelect and read by OnClickOk; GUID.Invalid means no art has been
		/// picked, and the deck's art is then kept.
		/// </summary>
		public GUID                 CurrentDeckArtSelection;

		/// <summary>
		/// Given to ScrollView.Init in Start; initSlugs searches this list to find the slug to
		/// preselect.
		/// </summary>
		List<DeckSlug>              artslugs = new List<DeckSlug>();
		Deck                        deck;
		/// <summary>
		/// Guards the one-time wiring in Start, so the repeated calls from Show add no second set
		/// of handlers.
		/// </summary>
		bool                        started;
		/// <summary>
		/// True when at least one visible Background cardback exists, locked or unlocked; it
		/// decides whether the card material toggle can be used.
		/// </summary>
		bool                        hasShownCardMaterials;
		bool                        hasShownCardTrims;
		Canvas                      canvas;

		/// <summary>
		/// Treats 500 units of canvas height as scale 1: a canvas 1000 high gives 2, and 250 gives
		/// 0.5. With no parent Canvas the result is 1.
		/// </summary>
		public float GetCanvasScaleFactor()
		{
			float scaleFactor = 1f;
			if (canvas != null)
				scaleFactor = canvas.gameObject.GetComponent<RectTransform>().rect.height / 500f;
			return scaleFactor;
		}

		void Start()
		{
			// Show calls Start directly, so this block must run only once. The interactable
			// refresh below it runs on every call.
			if (!started)
			{
				XDebug.Verify(null != (canvas = gameObject.GetComponentInParent<Canvas>()));

				if (XDebug.Verify(null != ScrollView))
				{
					// Scrolling selects a slug by itself, so onScrollViewSelect also fires while
					// the user scrolls.
					ScrollView.AutoSelectOnScroll = true;
					ScrollView.Init(artslugs);
					ScrollView.OnSelect += onScrollViewSelect;
				}

				if (XDebug.Verify(null != NameField))
				{
					// Caps names at 40 characters. onDeckNameValidateInput then filters each typed
					// character.
					NameField.Instance.characterLimit = 40;

					NameField.Instance.onValidateInput = onDeckNameValidateInput;
					NameField.Instance.onValueChanged.AddListener(onNameChanged);
				}

				ProxyButton.VerifySetButtonClickHandler(OKButton, OnClickOk);
				ProxyButton.VerifySetButtonClickHandler(CancelButton, OnClickCancel);
				ProxyToggle.VerifySetValueChangedAction(SelectDeckArtButton,
					(bool value) => { if (value) OnSelectDeckArtButton(); });
				ProxyToggle.VerifySetValueChangedAction(SelectCardBackButton,
					(bool value) => { if (value) OnSelectCardMaterialButton(); });
				// Counts are taken once, so cardbacks that become visible later do not enable the
				// toggles until a new instance starts.
				hasShownCardMaterials = (CardbackSelectionUi.GetVisibleUnlockedCardbacks(CardbackType.Background).Count > 0 ||
					CardbackSelectionUi.GetVisibleLockedCardbacks(CardbackType.Background).Count > 0);

				ProxyToggle.VerifySetValueChangedAction(SelectCardTrimButton,
					(bool value) => { if (value) OnSelectCardTrimButton(); });
				hasShownCardTrims = (CardbackSelectionUi.GetVisibleUnlockedCardbacks(CardbackType.Trim).Count > 0 ||
					CardbackSelectionUi.GetVisibleLockedCardbacks(CardbackType.Trim).Count > 0);

				started = true;
			}

			ProxyToggle.VerifySetInteractable(SelectDeckArtButton, true);
			ProxyToggle.VerifySetInteractable(SelectCardBackButton, hasShownCardMaterials);
			ProxyToggle.VerifySetInteractable(SelectCardTrimButton, hasShownCardTrims);
		}

		public void Show(Deck deck)
		{
			if (XDebug.Verify(null != LayoutParent))
				LayoutParent.SetActive(true);

			// Makes sure the handlers are wired before the slugs are built and the toggle is set,
			// even when Show runs before Unity's own Start.
			Start();

			this.deck = deck;
			if (XDebug.Verify(null != DeckEditorUi))
				DeckEditorUi.Hide();

			initSlugs();

			if (XDebug.Verify(null != NameField && null != deck))
				NameField.Instance.text = deck.Name;

			gameObject.SetActive(true);

			if (XDebug.Verify(null != NamePanel))
				NamePanel.SetActive(true);

			TopBar.SetNavButton(NavButtonType.Back, OnBackButtonPressed);

			if (XDebug.Verify(TopBar.IsInstantiated && null != TopBar.Instance.BackButton))
				TopBar.Instance.BackButton.Tooltip = "Cancel";

			TooltipManager<UITooltip>.Clear();

			if (XDebug.Verify(null != TopBarOverlay))
				TopBarOverlay.SetActive(true);

			if (XDebug.Verify(null != CardbackSelection) && null != deck)
				CardbackSelection.SetSelectedCardback(deck.Cardback);

			// Turning this toggle on makes its handler open the art scroll view and hide the
			// cardback picker, so every visit starts on deck art.
			if (XDebug.Verify(null != SelectDeckArtButton))
				SelectDeckArtButton.isOn = true;
		}

		public void Hide()
		{
			gameObject.SetActive(false);

			if (XDebug.Verify(null != NamePanel))
				NamePanel.SetActive(false);

			if (XDebug.Verify(null != TopBarOverlay))
				TopBarOverlay.SetActive(false);

			if (XDebug.Verify(null != CardbackSelection))
				CardbackSelection.Hide();

			TooltipManager<UITooltip>.Clear();

			if (XDebug.Verify(null != LayoutParent))
				LayoutParent.SetActive(false);
		}

		void initSlugs()
		{
			// clear
			ScrollView.Clear();
			// Falls back to Globals.NewDeckArt when the deck has no art, so the default slug is
			// the one preselected.
			GUID currentArt = GUID.Invalid;

			if (XDebug.Verify(null != deck))
				currentArt = deck.Art;

			if (currentArt == GUID.Invalid)
				currentArt = Globals.NewDeckArt;

			// add default
			if (null != deck)
			{
				var newDefaultSlug = ScrollView.AddSlug(DeckSlugPrefab);
				newDefaultSlug.Init(null, DBID.Invalid, deck.Name, Color.white, Globals.NewDeckArt, null, deck.PathPlayerModifier, deck.PowerPlayerModifier, deck.CardColorFlags);

				// find deck art cards
				var cdb = MTSingleton<CardDatabase>.Instance;
				foreach (var kvp in cdb.byguid)
				{
					// if we have a card in the deck that has deck art.
					if ((deck.GetCardCount(kvp.Key) > 0) && (kvp.Value.deckArt != GUID.Invalid))
					{
						var newSlug = ScrollView.AddSlug(DeckSlugPrefab);
						newSlug.Init(null, DBID.Invalid, deck.Name, Color.white, kvp.Value.deckArt, null, deck.PathPlayerModifier, deck.PowerPlayerModifier, deck.CardColorFlags);
					}
				} // kvp in dictionary
			}
			ScrollView.Show();
			// If no slug's art matches, cs is -1 and nothing is preselected.
			int cs = artslugs.FindIndex((ii) => ii.DeckArt == currentArt);
			if (cs >= 0) 
				ScrollView.Select(cs);
		}

		/// <summary>
		/// Each of the three changes is checked on its own, and each one found calls SetModified.
		/// </summary>
		void OnClickOk()
		{
			// The art is written only when a valid selection exists and it differs from the deck's
			// current art.
			if (XDebug.Verify(null != deck) &&
				deck.Art != CurrentDeckArtSelection && CurrentDeckArtSelection != GUID.Invalid)
			{
				DeckEditorUi.SetModified();
				deck.Art = CurrentDeckArtSelection;
			}

			if (XDebug.Verify(null != deck) &&
				Deck.ValidateDeckName(NameField.Instance.text) && string.Compare(deck.Name, NameField.Instance.text) != 0)
			{
				DeckEditorUi.SetModified();
				deck.Name = NameField.Instance.text;
			}

			if (XDebug.Verify(null != deck) &&
				!deck.Cardback.Equals(CardbackSelection.SelectedCardback))
			{
				DeckEditorUi.SetModified();
				deck.Cardback = CardbackSelection.SelectedCardback;
			}

			Hide();

			if (XDebug.Verify(null != DeckEditorUi))
				DeckEditorUi.Show();
		}

		/// <summary>
		/// Writes nothing to the deck, so all edits made on this screen are discarded.
		/// </summary>
		void OnClickCancel()
		{
			Hide();

			if (XDebug.Verify(null != DeckEditorUi))
				DeckEditorUi.Show();
		}
		void OnBackButtonPressed()
		{
			OnClickCancel();
		}

		void OnSelectDeckArtButton()
		{
			ScrollView.gameObject.SetActive(true);
			// The view was hidden by the cardback buttons, so it is reactivated before
			// Show(false).
			ScrollView.Show(false);
			CardbackSelection.Hide();
		}

		void OnSelectCardMaterialButton()
		{
			ScrollView.gameObject.SetActive(false);
			CardbackSelection.Show(CardbackType.Background);
		}
		void OnSelectCardTrimButton()
		{
			ScrollView.gameObject.SetActive(false);
			CardbackSelection.Show(CardbackType.Trim);
		}

		// Allow only letters, digits, space and a few symbols
		char onDeckNameValidateInput(string text, int charIndex, char ch)
		{
			const string deckNameValidCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 !@#$%^&*()-_+<>?";
			// Returning '\0' makes the InputField drop the character. For example, 'é' and '.' are
			// rejected, while 'A' and '#' are kept.
			if (deckNameValidCharacters.IndexOf(ch) < 0)
				return '\0';
			else
				return ch;
		}

		/// <summary>
		/// Reads the field text, not str, and enables the top bar nav button only while the name
		/// passes Deck.ValidateDeckName.
		/// </summary>
		void onNameChanged(string str)
		{
			if (XDebug.Verify(null != NameField))
				TopBar.SetNavButtonInteractable(Deck.ValidateDeckName(NameField.Instance.text));
		}

		void onScrollViewSelect()
		{
			var currentSlug = ScrollView.CurrentSlug;
			if (null != currentSlug)
			{
				CurrentDeckArtSelection = currentSlug.DeckArt;

				if (XDebug.Verify(null != DeckArtPreview))
				{
					// The UV rect is computed from the loaded texture, so the preview shows the
					// art database's crop of that art.
					var cover = CardUtil.LoadTexture(currentSlug.DeckArt);
					DeckArtPreview.texture = cover;
					DeckArtPreview.uvRect = ArtDatabase.Instance.GetUVRect(currentSlug.DeckArt, cover);
				}
			}
		}
	}
}

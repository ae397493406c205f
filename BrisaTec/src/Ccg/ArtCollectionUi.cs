/*
 * Drives the art gallery screen: it lists every card with a valid gallery unlock, sorted by
 * localized name, and lays them out as rows of ArtCollectionSlug tiles inside a scroll view. Start
 * fetches the collection, decides which art is revealed and builds the rows; later resolution or
 * size changes only set slugsDirty, and Update rebuilds once. Rows start inactive and are switched
 * on only while they overlap the viewport. Clicking a revealed tile opens GalleryController, whose
 * prev/next hooks and the arrow keys step to neighbouring revealed tiles by closing and reopening
 * the viewer.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;

using BrisaTec.Util;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	public class ArtCollectionUi : BaseScrollView, IResolutionChangeHandler
	{
		public ArtCollectionSlug ArtCollectionSlugPrefab;

		public IGalleryCard DefaultGalleryCardPrefab { get; private set; }

        public RectTransform FilterBarContainer;
        public RectTransform TopBarOverlay;
        public Text CompletionText;

		public static void ShowArtCollection()
		{
            GlobalSingleton<CollectionSceneParameters>.Instance.Mode = CollectionSceneParameters.CollectionMode.ArtCollection;
            ClientController.Instance.LoadScene("CardCollection");
		}

		public override void Awake()
		{
			base.Awake();

			// Built before the mode check, so the prefab wrapper exists even when this object
			// switches itself off.
			DefaultGalleryCardPrefab = new ArtCollectionGalleryCard(ArtCollectionSlugPrefab);

			if (GlobalSingleton<CollectionSceneParameters>.Instance.Mode != CollectionSceneParameters.CollectionMode.ArtCollection)
			{
				// User navigated here from a different mode (such as deck editor).
				gameObject.SetActive(false);
                return;
			}

            if (XDebug.Verify(FilterBarContainer != null))
            {
                MonoBehaviourUtil.SetGameObjectActive(this.FilterBarContainer, false);
            }

            if (XDebug.Verify(TopBarOverlay != null))
            {
                MonoBehaviourUtil.SetGameObjectActive(this.TopBarOverlay, false);
            }

            if (XDebug.Verify(CompletionText != null))
            {
                MonoBehaviourUtil.SetGameObjectActive(this.CompletionText, true);
            }

			InputNormalizer.Normalize(ScrollRect, 5f);
		}

		public void Start()
		{
            TopBar.Init("Title_Gallery", false, NavButtonType.Back, OnBackButtonPressed, EscapeKeyHandler);

			ClientController.Instance.RetrieveCollection((CardList collection) => {
				if (XDebug.Verify(ClientController.Instance.HasCollection))
				{
    				cards = new List<CardData>(from cardData in MTSingleton<CardDatabase>.Instance.byguid.Values where filterCardCollection(cardData) select cardData);
					cards.Sort((CardData a, CardData b) => {
                        return sortCardCollection(a, b);
					});

					// Art counts as revealed if the player owns a card with that art, or if the
					// card's galleryUnlock is an owned card or an unlocked relic.
					revealedArt = new HashSet<GUID>(from cardInfo in ClientController.Instance.Collection.Cards.Values select cardInfo.CardData.art);
					foreach (CardData c in cards) {
						if (ClientController.Instance.Collection.Cards.ContainsKey(c.galleryUnlock) || ClientController.Instance.UnlockedRelics.Contains(c.galleryUnlock))
							revealedArt.Add(c.art);
					}

					refreshSlugs();
				}
			});
		}

        int sortCardCollection(CardData a, CardData b)
        {
            string sa = Localization.Get(a.name);
            string sb = Localization.Get(b.name);

            // Case-sensitive comparison of the localized names under the localization culture, so
            // the order follows the displayed language.
            int order = string.Compare(sa, sb, false, Localization.CultureInfo);
            return order;
        }

        private bool filterCardCollection(CardData cardData)
        {
            if (!cardData.galleryUnlock.IsValid)
            {
                return false;
            }
            return true;
        }

        public void OnBackButtonPressed()
        {
            ClientController.Instance.LoadLastScene();
        }

        public void EscapeKeyHandler()
        {
            if (Application.isFocused)
            {
                // If TryEscape reports that an open modal took the key, the scene is not left.
                if (ModalStates.TryEscape())
                    return;
                OnBackButtonPressed();
            }
        }

		/// <summary>
		/// Last seen screen size; both fields start at zero, so the first Update always sees a
		/// change and marks the slugs dirty.
		/// </summary>
		int resolutionWidth;
		int resolutionHeight;

		void detectResolutionChange()
		{
			if (Screen.width != resolutionWidth ||
				Screen.height != resolutionHeight)
			{
				OnResolutionChange();
				resolutionWidth = Screen.width;
				resolutionHeight = Screen.height;
			}
		}

		public void Update()
		{
			detectResolutionChange();

			if (slugsDirty)
			{
				refreshSlugs();
				slugsDirty = false;
			}

			// Arrow-key stepping works only while the gallery viewer exists and its modal state is
			// active.
			if (SceneSingleton<GalleryController>.IsInstantiated && ModalStates.Instance.IsActive(ModalState.Gallery))
			{
				handleInput();
			}
		}

		private void handleInput()
		{
			if (Input.GetKeyDown(KeyCode.LeftArrow))
			{
				selectGalleryInDirection(-1);
			}

			if (Input.GetKeyDown(KeyCode.RightArrow))
			{
				selectGalleryInDirection(1);
			}
		}

		void scrollToSlug(int slugIndex)
		{
			if (XDebug.Verify(slugIndex >= 0 && slugIndex < slugs.Count)) {
				int slugsPerRow = SlugsPerRow;

				int row = slugIndex / slugsPerRow;
				// Maps the row to a normalized position where 1 is the top: with 10 rows, row 3
				// gives 1 - 3/9 ≈ 0.667, and a single row gives 0. The clamp keeps the value just
				// inside 0..1.
				float scroll = groups.Count > 1 ? 1f - row / (float)(groups.Count - 1) : 0;
				ScrollRect.verticalNormalizedPosition = Mathf.Clamp(scroll, 0.0001f, 0.9999f);
			}
		}

		void selectGalleryInDirection(int dir)
		{
			if (SceneSingleton<GalleryController>.Instance.CurrentCard != null)
			{
				ArtCollectionGalleryCard gallerCard = SceneSingleton<GalleryController>.Instance.CurrentCard as ArtCollectionGalleryCard;
				if (gallerCard != null)
				{
					ArtCollectionSlug art = gallerCard.Card;
					int slugIndex = slugs.IndexOf(art);
					int slugNextIndex = getSelectGalleryInDirectionIndex(dir, slugIndex);
					if (slugNextIndex >= 0)
					{
						// The viewer is closed first and the next tile is opened from its end
						// callback; the callback clears itself, so it runs only once.
						SceneSingleton<GalleryController>.Instance.OnGalleryEndFinished = () => {
							SceneSingleton<GalleryController>.Instance.OnGalleryEndFinished = null;
							finishSelectGalleryInDirection(slugNextIndex);
						};
						SceneSingleton<GalleryController>.Instance.GalleryEnd(true);
					}
				}
			}
		}

		int getSelectGalleryInDirectionIndex(int dir, int slugIndex)
		{
			// Returns -1 when no revealed tile with valid framing lies in that direction; forward
			// searches run from the next index to the end, backward searches from the previous
			// index to the start.
			int slugNextIndex = -1;
			if (dir > 0)
			{
				if (XDebug.Verify(slugIndex >= 0) && slugIndex + 1 < slugs.Count) {
					slugNextIndex = slugs.FindIndex(slugIndex + 1, (slug) => { return slug.Framing.IsValid && !slug.Hidden; });
				}
			}
			else
			{
				if (XDebug.Verify(slugIndex >= 0) && slugIndex > 0) {
					slugNextIndex = slugs.FindLastIndex(slugIndex - 1, (slug) => { return slug.Framing.IsValid && !slug.Hidden; });
				}
			}
			return slugNextIndex;
		}

		void finishSelectGalleryInDirection(int slugIndex)
		{
			if (XDebug.Verify(slugIndex >= 0 && slugIndex < slugs.Count)) {
				// Scrolls first so the grid behind the viewer shows the new tile's row.
				scrollToSlug(slugIndex);

				ArtCollectionSlug slug = slugs[slugIndex];
				SceneSingleton<GalleryController>.Instance.Enable(new ArtCollectionGalleryCard(slug), Localization.Get(slug.Name), true);
			}
		}

		public void OnResolutionChange()
		{
			slugsDirty = true;
		}

		void OnRectTransformDimensionsChange()
		{
			slugsDirty = true;
		}

		public void OnPointerClick(ArtCollectionSlug slug)
		{
			// Hidden tiles ignore clicks; for a revealed tile, the prev/next hooks are rewired on
			// each open before the viewer is enabled.
			if (!slug.Hidden)
			{
				SceneSingleton<GalleryController>.Instance.OnGalleryPrev = () => {
					selectGalleryInDirection(-1);
				};
				SceneSingleton<GalleryController>.Instance.OnGalleryNext = () => {
					selectGalleryInDirection(1);
				};
				SceneSingleton<GalleryController>.Instance.Enable(new ArtCollectionGalleryCard(slug), Localization.Get(slug.Name), false);
			}
		}

		bool slugsDirty = false;
		public float CardSpacing = 10f;

		HashSet<GUID> revealedArt = new HashSet<GUID>();
		List<CardData> cards = new List<CardData>();
		List<HorizontalLayoutGroup> groups = new List<HorizontalLayoutGroup>();
		List<ArtCollectionSlug> slugs = new List<ArtCollectionSlug>();

		/// <summary>
		/// Tile size comes from the prefab's RectTransform, not from the instances.
		/// </summary>
		float SlugWidth => ((ArtCollectionSlugPrefab.transform as RectTransform).rect).width;

		float SlugHeight => ((ArtCollectionSlugPrefab.transform as RectTransform).rect).height;

		int SlugsPerRow
		{
			get
			{
				float slugWidth = SlugWidth;
				// The number of whole tiles that fit with spacing, at least 1: content 1000 wide
				// with tiles 150 wide and spacing 10 gives floor(1000/160) = 6.
				return Math.Max(1, Mathf.FloorToInt(Content.rect.width / (slugWidth + CardSpacing)));
			}
		}

		void refreshSlugs()
		{
			// The viewer is closed because the slug it may be showing is about to be destroyed.
			if (SceneSingleton<GalleryController>.Instance.IsActive)
			{
				SceneSingleton<GalleryController>.Instance.GalleryEnd(true);
			}

			foreach (HorizontalLayoutGroup group in groups)
			{
				// Each layout group sits in a Row object; destroying the Row also removes the
				// layout and its slugs.
				Transform groupTransform = group.transform.parent;
				MonoBehaviourUtil.SafeDestroyGameObject(ref groupTransform);
			}
			groups.Clear();
			slugs.Clear();

			int revealedTotal = 0;
			int revealedCount = 0;

			float groupHeight = SlugHeight;
			int slugsPerRow = SlugsPerRow;

			// index advances only in the inner loop, so each pass fills one row with up to
			// slugsPerRow tiles.
			for (int index = 0; index < cards.Count;) {
				GameObject rowGo = new GameObject("Row", typeof(RectTransform));
				rowGo.transform.SetParent(Content, false);
				// The Row gets the tile height, and the Layout child is stretched to fill it by
				// its zero-to-one anchors and zero sizeDelta.
				rowGo.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, groupHeight);
				GameObject layoutGo = new GameObject("Layout", typeof(RectTransform), typeof(HorizontalLayoutGroup));
				RectTransform rectTransform = layoutGo.GetComponent<RectTransform>();
				rectTransform.anchorMin = Vector2.zero;
				rectTransform.anchorMax = Vector2.one;
				rectTransform.sizeDelta = Vector2.zero;
				rectTransform.SetParent(rowGo.transform, false);

				HorizontalLayoutGroup hlg = layoutGo.GetComponent<HorizontalLayoutGroup>();
				hlg.childControlHeight = false;
				hlg.childForceExpandHeight = false;
				hlg.childControlWidth = false;
				hlg.childForceExpandWidth = false;
				hlg.spacing = CardSpacing;
				hlg.childAlignment = TextAnchor.UpperCenter;
				// Rows are built inactive; refreshGroupVisibility turns on the ones in view.
				MonoBehaviourUtil.SetGameObjectActive(hlg, false);

				for (int offset = 0; offset < slugsPerRow && index < cards.Count; offset++, index++)
				{
					ArtCollectionSlug card = GameObject.Instantiate<ArtCollectionSlug>(ArtCollectionSlugPrefab, hlg.transform);
					CardData cardData = cards[index];
					bool revealed = revealedArt.Contains(cardData.art);
					// Unrevealed cards become hidden tiles, which use the hidden material and
					// ignore clicks.
					card.Init(this, cardData.deckArt, !revealed, cardData.name);
					slugs.Add(card);
					revealedTotal += revealed ? 1 : 0;
					revealedCount++;
				}
				groups.Add(hlg);
			}

			if (CompletionText != null)
			{
				// Shows revealed tiles over all tiles, for example 12/80.
				CompletionText.text = $"{revealedTotal}/{revealedCount}";
			}

			// Deferred to the end of the frame so the new rows have their positions before their
			// screen rects are compared with the viewport.
			this.DoAtEndOfFrame(refreshGroupVisibility);
		}

		public override void OnScroll(Vector2 delta)
		{
			base.OnScroll(delta);
			refreshGroupVisibility();
		}

		void refreshGroupVisibility()
		{
			Rect scrollRect = Geometry.RectTransformToScreenSpace(ScrollRect.viewport);
			foreach (HorizontalLayoutGroup group in groups)
			{
				Rect groupRect = Geometry.RectTransformToScreenSpace(group.transform as RectTransform);
				// Overlaps is called with allowInverse set, so rects with a negative width or
				// height still compare correctly.
				bool isVisible = groupRect.Overlaps(scrollRect, true);
				if (isVisible != group.gameObject.activeSelf)
				{
					group.gameObject.SetActive(isVisible);
				}
			}
		}
	}
}

/*
 * Keeps a per-card record of which cards each player holds and in which zone, and shows it as a
 * sliding panel listing cards for one chosen player. InitLibrary and TrackCard fill the record
 * keyed by IID, filtering through shouldTrackCard, and they set slugsDirty only when a change
 * touches the player being viewed. Update rebuilds the list on the next frame while the panel is
 * shown and dirty, grouping cards by GUID either per zone under section headers or as one
 * owned-card list. Rebuilds reuse slug objects whose GUID matches, create the rest and destroy
 * leftovers, then sort them and order them as siblings in the scroll content. Sort style, zoning,
 * player choice, tooltips and page-scroll buttons are wired in Start and saved sort settings come
 * from PlayerPrefs.
 */
using BrisaTec.Util;
using Caldavo;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  public class CardTracker : XPanel
  {
    /// <summary>
    /// Distance in content units from either end of the scroll range within which the matching
    /// scroll button is switched off.
    /// </summary>
    public float ScrollButtonFadeThreshold = 30f;
    /// <summary>
    /// Base page-scroll speed for a 500-unit-high viewport; pageScrollVelocity scales it by the
    /// real viewport height.
    /// </summary>
    public float PageScrollVelocity = 2000f;
    /// <summary>
    /// Upper bound on the size of the velocity that repeated page clicks can build up.
    /// </summary>
    public float MaxPageScrollVelocity = 10000f;
    public RectTransform SubPanel;
    public ScrollRect ScrollRect;
    /// <summary>
    /// Parent of every section header and card slug; their sibling order inside it is the on-screen
    /// order.
    /// </summary>
    public RectTransform Content
    {
      get
      {
        return this.ScrollRect.content;
      }
    }
    public LerpToggleBase ScrollUpButtonLerpToggle;
    public LerpToggleBase ScrollDownButtonLerpToggle;
    public Text Name;
    public XUIEventHandler LeftButton;
    public XUIEventHandler RightButton;
    public Text Sort;
    public XUIEventHandler SortButton;
    public Text DeckCount;
    public XButton SideButton;
    public CardTrackerCardSlug CardTrackerCardSlugPrefab;
    public CardTrackerSectionHeader SectionHeaderPrefab;
    /// <summary>
    /// Multiplies the prefab's local scale of each newly created slug.
    /// </summary>
    public float SlugScale = 1f;
    public Transform CardTooltipTarget;
    /// <summary>
    /// Slugs currently shown, one per card GUID per zone; rebuilt by the update methods.
    /// </summary>
    private List<CardTrackerCardSlug> slugs = new List<CardTrackerCardSlug>();
    /// <summary>
    /// Filled once by initHeaders in TrackedZone order, so headers[(int)zone] is the header for
    /// that zone.
    /// </summary>
    private List<CardTrackerSectionHeader> headers = new List<CardTrackerSectionHeader>();
    /// <summary>
    /// Set when tracked data for the viewed player changes; cleared only by Update while the panel
    /// is shown, so changes made while hidden wait for the next showing.
    /// </summary>
    private bool slugsDirty;
    /// <summary>
    /// Player whose cards are listed; stays -1 until Start finds a valid game or a name button is
    /// clicked.
    /// </summary>
    private int currentPlayerIndex = -1;
    private CardTracker.SortingStyle sort = CardTracker.SortingStyle.Default;
    private bool zones = true;
    /// <summary>
    /// One entry per tracked card instance, keyed by IID; entries are updated in place because
    /// CardStatus is a class.
    /// </summary>
    private Dictionary<IID, CardTracker.CardStatus> data = new Dictionary<IID, CardTracker.CardStatus>();
    private bool panelShown;

    /// <summary>
    /// Seeds the record with one player's library, each card owned and controlled by that player
    /// and placed in the Library zone; the deck argument is not read here.
    /// </summary>
    public void InitLibrary(int playerIndex, List<SLibCard> library, List<CardCount> deck)
    {
      using (List<SLibCard>.Enumerator enumerator = library.GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          SLibCard current = enumerator.Current;
          // A card that fails the filter is skipped, and the loop moves on to the next card.
          if (!shouldTrackCard(playerIndex, current.iid, current.Guid, 0U, CardTracker.TrackedZone.Library))
            continue;
          CardTracker.CardStatus cardStatus;
          // An IID already present keeps its existing entry; the new one is only added when the
          // lookup misses.
          if (XDebug.Verify(!this.data.TryGetValue(current.iid, out cardStatus), new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 97))
          {
            cardStatus = new CardTracker.CardStatus(current.iid, current.Guid, playerIndex, playerIndex, current.BurnState, current.Flags, CardTracker.TrackedZone.Library);
            this.data.Add(current.iid, cardStatus);
          }
        }
      }
      // Marks the list for rebuild only if the seeded library belongs to the player currently
      // viewed.
      this.slugsDirty |= this.currentPlayerIndex == playerIndex;
    }

    /// <summary>
    /// Records a card's latest owner, controller, burn state, flags and zone, where NoChange keeps
    /// the stored zone; cards the local player cannot see are ignored.
    /// </summary>
    public void TrackCard(int ownerIndex, int controllerIndex, IID iid, GUID cardGuid, BurnState burnState, CardFlags flags, uint revealed, CardTracker.TrackedZone zone = CardTracker.TrackedZone.NoChange)
    {
      if (!shouldTrackCard(controllerIndex, iid, cardGuid, revealed, zone))
        return;
      CardTracker.CardStatus cardStatus;
      if (!this.data.TryGetValue(iid, out cardStatus))
      {
        // An unknown card with no zone given has nowhere to be listed, and a generated card
        // arriving as banished is not worth adding, so both are dropped.
        if (zone == CardTracker.TrackedZone.NoChange || zone == CardTracker.TrackedZone.Banished && (flags & CardFlags.Generated) != CardFlags.None)
          return;
        cardStatus = new CardTracker.CardStatus(iid, cardGuid, ownerIndex, controllerIndex, burnState, flags, zone);
        this.data.Add(iid, cardStatus);
        this.slugsDirty |= this.currentPlayerIndex == ownerIndex || this.currentPlayerIndex == controllerIndex;
      }
      else if (zone == CardTracker.TrackedZone.Banished && (flags & CardFlags.Generated) != CardFlags.None)
      {
        this.slugsDirty |= this.currentPlayerIndex == cardStatus.Owner || this.currentPlayerIndex == cardStatus.Controller;
        this.data.Remove(iid);
      }
      else
      {
        bool statusChanged = false;
        if (cardStatus.CardGuid != cardGuid)
        {
          cardStatus.CardGuid = cardGuid;
          statusChanged = true;
        }
        // When owner or controller changes, the old player's view is marked dirty here; the new
        // player's view is covered by the final check, since statusChanged is then true.
        if (cardStatus.Owner != ownerIndex)
        {
          this.slugsDirty |= this.currentPlayerIndex == cardStatus.Owner;
          cardStatus.Owner = ownerIndex;
          statusChanged = true;
        }
        if (cardStatus.Controller != controllerIndex)
        {
          this.slugsDirty |= this.currentPlayerIndex == cardStatus.Controller;
          cardStatus.Controller = controllerIndex;
          statusChanged = true;
        }
        if (cardStatus.BurnState != burnState)
        {
          cardStatus.BurnState = burnState;
          statusChanged = true;
        }
        if (cardStatus.Flags != flags)
        {
          cardStatus.Flags = flags;
          statusChanged = true;
        }
        if (zone != CardTracker.TrackedZone.NoChange && cardStatus.Zone != zone)
        {
          cardStatus.Zone = zone;
          statusChanged = true;
        }
        // Example: the viewed player is 0 and a card moves from controller 0 to 1 while owner
        // stays 0; the controller branch and this line both mark the list dirty.
        this.slugsDirty |= statusChanged && (this.currentPlayerIndex == ownerIndex || this.currentPlayerIndex == controllerIndex);
      }
    }

    /// <summary>
    /// Rejects invalid ids, unknown cards and card types ordered after Artifact, then asks whether
    /// the card is revealed to the local player.
    /// </summary>
    private static bool shouldTrackCard(int controllerIndex, IID iid, GUID cardGuid, uint revealed, CardTracker.TrackedZone zone)
    {
      if (iid == IID.Invalid || cardGuid == GUID.Invalid)
        return false;
      CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid, "");
      if (cardData == null || cardData.type > CardType.Artifact)
        return false;
      // Library cards count as revealed to their controller: with controllerIndex 2 the bit value
      // 4 is added to the revealed mask.
      if (zone == CardTracker.TrackedZone.Library)
        revealed |= (uint) (1 << controllerIndex);
      return Player.IsRevealedToLocalPlayer(revealed);
    }

    /// <summary>
    /// Slides the panel in from, or out to, one panel width left of its rest position over 0.3
    /// seconds and flips the side button image to match.
    /// </summary>
    public void ToggleShow()
    {
      Vector2 from = new Vector2(-this.RectTransform.rect.width, 0.0f);
      Vector2 to = Vector2.zero;
      this.panelShown = !this.panelShown;
      if (this.panelShown)
      {
        // SubPanel is activated before the slide in begins and deactivated by OnMoveEnd only after
        // the slide out ends, so its content stays visible during both moves.
        if (XDebug.Verify(this.SubPanel != null, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 209))
          this.SubPanel.gameObject.SetActive(true);
        this.MoveTo(from, to, 0.3f);
        // Forces a rebuild so changes that arrived while hidden appear at once.
        this.slugsDirty = true;
      }
      else
        this.MoveTo(to, from, 0.3f);
      if (XDebug.Verify(this.SideButton != null, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 220))
        this.SideButton.image.transform.localScale = new Vector3(Mathf.Abs(this.SideButton.image.transform.localScale.x) * (this.panelShown ? 1 : -1), this.SideButton.image.transform.localScale.y, this.SideButton.image.transform.localScale.z);
    }

    public override void OnMoveBegin()
    {
      base.OnMoveBegin();
      // Plays the transition sound only when one is configured.
      MSound uiPanelTransitionMinor = GlobalSingleton<AudioData>.Instance.UiPanelTransitionMinor;
      if ((object) uiPanelTransitionMinor == null)
        return;
      uiPanelTransitionMinor.Play2D();
    }

    public override void OnMoveEnd()
    {
      base.OnMoveEnd();
      // Nothing is hidden at the end of a slide in, or when SubPanel is missing.
      if (this.panelShown || !XDebug.Verify(this.SubPanel != null, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 244))
        return;
      this.SubPanel.gameObject.SetActive(false);
    }

    /// <summary>
    /// Picks the front player when a game exists, wires the name, sort and scroll buttons, loads
    /// saved sort settings and syncs SubPanel with the shown state.
    /// </summary>
    protected override void Start()
    {
      base.Start();
      if (GameController.IsGameValid)
        this.currentPlayerIndex = SceneSingleton<GameController>.Instance.FrontPlayerIdx;
      if (XDebug.Verify(this.LeftButton != null, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 262))
        this.LeftButton.OnClick = new System.Action(this.onClickNameLeft);
      if (XDebug.Verify(this.RightButton != null, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 266))
        this.RightButton.OnClick = new System.Action(this.onClickNameRight);
      this.sort = this.PlayerPrefsSortOrder;
      this.zones = this.PlayerPrefsSortZones;
      if (XDebug.Verify(this.SortButton != null, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 273))
        this.SortButton.OnClick = new System.Action(this.onClickSort);
      if (XDebug.Verify(this.ScrollUpButtonLerpToggle != null && this.ScrollDownButtonLerpToggle != null, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 278))
      {
        Button scrollUpButton = this.ScrollUpButtonLerpToggle.GetComponentInChildren<Button>();
        Button scrollDownButton = this.ScrollDownButtonLerpToggle.GetComponentInChildren<Button>();
        if (XDebug.Verify(scrollUpButton != null && scrollDownButton != null, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 282))
        {
          // Existing listeners are removed first so each click runs only the paging handler.
          scrollUpButton.onClick.RemoveAllListeners();
          scrollUpButton.onClick.AddListener(() => this.pageUp());
          scrollDownButton.onClick.RemoveAllListeners();
          scrollDownButton.onClick.AddListener(() => this.pageDown());
        }
      }
      if (XDebug.Verify(this.SubPanel != null, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 291))
        this.SubPanel.gameObject.SetActive(this.panelShown);
      // Ensures the first frame the panel is shown builds the list.
      this.slugsDirty = true;
    }

    /// <summary>
    /// Moves the view to the next player, wrapping to 0 after the last; from -1 it goes to 0.
    /// </summary>
    private void onClickNameRight()
    {
      if (!SceneSingleton<GameController>.IsInstantiated || SceneSingleton<GameController>.Instance.Players.Count <= 0)
        return;
      this.currentPlayerIndex = (this.currentPlayerIndex + 1) % SceneSingleton<GameController>.Instance.Players.Count;
      // Existing slugs are destroyed rather than reused so the new player's list is built from
      // fresh objects.
      this.clearSlugs();
      this.slugsDirty = true;
    }

    private void onClickNameLeft()
    {
      if (!SceneSingleton<GameController>.IsInstantiated || SceneSingleton<GameController>.Instance.Players.Count <= 0)
        return;
      // Adds the player count before subtracting so the modulo never sees a negative value: with 3
      // players, index 0 becomes 2.
      this.currentPlayerIndex = (this.currentPlayerIndex + SceneSingleton<GameController>.Instance.Players.Count - 1) % SceneSingleton<GameController>.Instance.Players.Count;
      this.clearSlugs();
      this.slugsDirty = true;
    }

    /// <summary>
    /// Steps Default, Cost, Alpha, then back to Default with zoning flipped, giving a cycle of six
    /// combinations, and saves both settings.
    /// </summary>
    private void onClickSort()
    {
      if ((int) (this.sort + 1) >= (int) CardTracker.SortingStyle.Last)
      {
        this.sort = CardTracker.SortingStyle.Default;
        this.zones = !this.zones;
      }
      else
        this.sort = (CardTracker.SortingStyle) ((int) (this.sort + 1) % (int) CardTracker.SortingStyle.Last);
      this.PlayerPrefsSortOrder = this.sort;
      this.PlayerPrefsSortZones = this.zones;
      this.slugsDirty = true;
    }

    /// <summary>
    /// The rebuild runs at most once per frame no matter how many changes arrived; F2 toggles the
    /// panel from the keyboard.
    /// </summary>
    public void Update()
    {
      if (this.panelShown && this.slugsDirty)
      {
        this.slugsDirty = false;
        this.updateSlugs();
      }
      if (!Input.GetKeyDown(KeyCode.F2))
        return;
      this.ToggleShow();
    }

    protected override void OnDestroy()
    {
      base.OnDestroy();
      // Closes any tooltip this panel opened so none remains after the panel is gone.
      CardTooltipController.Hide(this, true);
    }

    /// <summary>
    /// Always hides the current tooltip first, then, when asked and a slug is given, shows that
    /// slug's card either after a delay or immediately for the viewed player.
    /// </summary>
    private void ShowCardTooltip(CardTrackerCardSlug slug, bool show, bool delay = true, bool lerp = true)
    {
      CardTooltipController.Hide(this, lerp);
      if (!show || !(slug != null))
        return;
      int playerIdx = this.currentPlayerIndex;
      bool showLifeAfterHealing = true;
      if (delay)
        CardTooltipController.ShowDelayed(this, this.CardTooltipTarget, slug.CardData, playerIdx, null, true, showLifeAfterHealing);
      else
        CardTooltipController.Show(this, this.CardTooltipTarget, slug.CardData, playerIdx, showLifeAfterHealing);
    }

    /// <summary>
    /// Points an open tooltip at the slug's card, or hides it when there is no card or no viewed
    /// player.
    /// </summary>
    private void setTooltipCard(CardTrackerCardSlug slug)
    {
      if (slug == null || slug.CardData == null || this.currentPlayerIndex < 0)
      {
        this.ShowCardTooltip(null, false, true, true);
      }
      else
      {
        CardTooltipController.UpdateCard(this, this.CardTooltipTarget, slug.CardData, this.currentPlayerIndex);
      }
    }

    private void showCardTooltip(CardTrackerCardSlug slug, bool delay)
    {
      if (XDebug.Verify(slug != null, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 395))
        this.setTooltipCard(slug);
      this.ShowCardTooltip(slug, true, delay, true);
    }

    private void hideCardTooltip(CardTrackerCardSlug slug)
    {
      this.ShowCardTooltip(null, false, true, true);
    }

    public void OnPointerEnter(CardTrackerCardSlug slug)
    {
      this.showCardTooltip(slug, true);
    }

    /// <summary>
    /// While the tracker zoom modal state is active, the tooltip stays open when the pointer leaves
    /// a slug.
    /// </summary>
    public void OnPointerExit(CardTrackerCardSlug slug)
    {
      if (!ModalStates.Instance.IsActive(ModalState.CardTrackerZoom))
        this.hideCardTooltip(slug);
    }

    public void OnPointerClick(CardTrackerCardSlug slug)
    {
    }

    /// <summary>
    /// Destroys every shown slug and empties the list; headers are kept.
    /// </summary>
    private void clearSlugs()
    {
      foreach (CardTrackerCardSlug slug in this.slugs)
      {
        CardTrackerCardSlug slugToDestroy = slug;
        GameObjectUtil.SafeDestroy<CardTrackerCardSlug>(ref slugToDestroy);
      }
      this.slugs.Clear();
    }

    /// <summary>
    /// Shows the viewed player's name and library size, and a localized label for the current sort
    /// style and zoning.
    /// </summary>
    private void updateHeader()
    {
      if (XDebug.Verify(GameController.GetPlayer(this.currentPlayerIndex) != null, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 452))
      {
        if (XDebug.Verify(this.Name != null, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 454))
          this.Name.text = GameController.GetPlayer(this.currentPlayerIndex).Name;
        if (XDebug.Verify(this.DeckCount != null && GameController.GetPlayer(this.currentPlayerIndex).Library != null, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 458))
          this.DeckCount.text = GameController.GetPlayer(this.currentPlayerIndex).Library.Count.ToString();
      }
      if (!XDebug.Verify(this.Sort != null, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 464))
        return;
      switch (this.sort)
      {
        case CardTracker.SortingStyle.Default:
          this.Sort.text = Localization.Get(this.zones ? "DeckTrackerSort_Zf" : "DeckTrackerSort_F1");
          break;
        case CardTracker.SortingStyle.Cost:
          this.Sort.text = Localization.Get(this.zones ? "DeckTrackerSort_Z1" : "DeckTrackerSort_1");
          break;
        case CardTracker.SortingStyle.Alpha:
          this.Sort.text = Localization.Get(this.zones ? "DeckTrackerSort_Za" : "DeckTrackerSort_A");
          break;
      }
    }

    /// <summary>
    /// Refreshes the header, then rebuilds the list grouped by zone or as one owned-card list
    /// depending on the zoning setting.
    /// </summary>
    private void updateSlugs()
    {
      this.updateHeader();
      if (this.zones)
        this.updateSlugsZoned();
      else
        this.updateSlugsUnzoned();
    }

    /// <summary>
    /// Creates headers once; the order of these calls must follow TrackedZone because headers is
    /// indexed by the zone's value.
    /// </summary>
    private void initHeaders()
    {
      if (this.headers.Count != 0)
        return;
      this.initHeader(CardTracker.TrackedZone.Library, "DeckTrackerZone_Library");
      this.initHeader(CardTracker.TrackedZone.Hand, "DeckTrackerZone_Hand");
      this.initHeader(CardTracker.TrackedZone.InPlay, "DeckTrackerZone_InPlay");
      this.initHeader(CardTracker.TrackedZone.Graveyard, "DeckTrackerZone_Graveyard");
      this.initHeader(CardTracker.TrackedZone.Stolen, "DeckTrackerZone_Stolen");
      this.initHeader(CardTracker.TrackedZone.Banished, "DeckTrackerZone_Banished");
    }

    private void initHeader(CardTracker.TrackedZone zone, string key)
    {
      CardTrackerSectionHeader trackerSectionHeader = Object.Instantiate<CardTrackerSectionHeader>(this.SectionHeaderPrefab, this.Content);
      trackerSectionHeader.Init(zone, key);
      this.headers.Add(trackerSectionHeader);
    }

    /// <summary>
    /// Groups cards by GUID for one zone and counts copies and burned copies.
    /// </summary>
    private Dictionary<GUID, CardTracker.CardInZone> getCardsInZone(CardTracker.TrackedZone zone)
    {
      Dictionary<GUID, CardTracker.CardInZone> dictionary = new Dictionary<GUID, CardTracker.CardInZone>();
      SGame sgame = SceneSingleton<GameController>.Instance.SGame;
      using (Dictionary<IID, CardTracker.CardStatus>.ValueCollection.Enumerator enumerator = this.data.Values.GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          CardTracker.CardStatus current = enumerator.Current;
          if (zone != CardTracker.TrackedZone.Stolen)
          {
            // A card is listed in a normal zone when it is there and the viewed player controls
            // it; in play, cards controlled by an ally also count.
            if (current.Zone != zone || current.Controller != this.currentPlayerIndex && (zone != CardTracker.TrackedZone.InPlay || sgame.GetRelation(current.Controller, this.currentPlayerIndex) != Relation.Ally))
              continue;
          }
          else if (current.Owner != this.currentPlayerIndex || current.Controller == this.currentPlayerIndex || sgame.GetRelation(current.Controller, this.currentPlayerIndex) == Relation.Ally)
            continue;
          CardTracker.CardInZone cardInZone;
          // CardInZone is a struct, so an existing count is replaced by a new value; example: two
          // copies of one GUID, one burned, gives burnedCount 1 and totalCount 2.
          if (dictionary.TryGetValue(current.CardGuid, out cardInZone))
            dictionary[current.CardGuid] = new CardTracker.CardInZone(cardInZone.burnedCount + (current.BurnState == BurnState.Burned ? 1U : 0U), cardInZone.totalCount + 1U);
          else
            dictionary.Add(current.CardGuid, new CardTracker.CardInZone(current.BurnState == BurnState.Burned ? 1U : 0U, 1U));
        }
      }
      return dictionary;
    }

    /// <summary>
    /// Builds one sorted slug list per zone, then orders headers and slugs in Content so each
    /// visible header is followed by its slugs.
    /// </summary>
    private void updateSlugsZoned()
    {
      this.initHeaders();
      // Old slugs go into a store that getOrCreateSlug draws from by GUID; the same GUID in two
      // zones takes the stored slug first and a new one second.
      List<CardTrackerCardSlug> store = this.slugs;
      this.slugs = new List<CardTrackerCardSlug>();
      // NoChange is the last zone value, so it doubles as the count of real zones, six here.
      List<CardTrackerCardSlug>[] slugsByZone = new List<CardTrackerCardSlug>[(int) CardTracker.TrackedZone.NoChange];
      for (CardTracker.TrackedZone trackedZone = CardTracker.TrackedZone.Library; trackedZone < CardTracker.TrackedZone.NoChange; ++trackedZone)
      {
        List<CardTrackerCardSlug> zoneSlugs = new List<CardTrackerCardSlug>();
        using (Dictionary<GUID, CardTracker.CardInZone>.Enumerator enumerator = this.getCardsInZone(trackedZone).GetEnumerator())
        {
          while (enumerator.MoveNext())
          {
            KeyValuePair<GUID, CardTracker.CardInZone> current = enumerator.Current;
            if (XDebug.Verify(current.Value.totalCount != 0U, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 591))
            {
              CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(current.Key, "");
              if (XDebug.Verify(cardData != null, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 594))
              {
                CardTrackerCardSlug slug = this.getOrCreateSlug(store, this.slugs, current.Key);
                slug.UpdateData(cardData, false, current.Value.totalCount, current.Value.burnedCount, current.Value.totalCount);
                zoneSlugs.Add(slug);
              }
            }
          }
        }
        slugsByZone[(int) trackedZone] = zoneSlugs;
        this.sortSlugs(zoneSlugs);
      }
      // Any old slug not claimed by a current GUID is destroyed.
      this.destroyStore(store);
      // Running sibling index; each visible header takes the next slot and its slugs the slots
      // after it.
      int index = 0;
      for (CardTracker.TrackedZone trackedZone = CardTracker.TrackedZone.Library; trackedZone < CardTracker.TrackedZone.NoChange; ++trackedZone)
      {
        CardTrackerSectionHeader header = this.headers[(int) trackedZone];
        List<CardTrackerCardSlug> sluglist = slugsByZone[(int) trackedZone];
        // Zones with no cards hide their header and take no slots.
        if (sluglist.Count == 0)
        {
          MonoBehaviourUtil.SetGameObjectActive(header, false);
        }
        else
        {
          MonoBehaviourUtil.SetGameObjectActive(header, true);
          header.transform.SetSiblingIndex(index++);
          index = this.setSiblingIndeces(sluglist, index);
        }
      }
    }

    /// <summary>
    /// Counts, per GUID, every non-generated card the viewed player owns, and how many of them are
    /// in the viewed player's library and burned there.
    /// </summary>
    private Dictionary<GUID, CardTracker.CardUnzoned> getCardsUnzoned()
    {
      Dictionary<GUID, CardTracker.CardUnzoned> dictionary = new Dictionary<GUID, CardTracker.CardUnzoned>();
      SGame sgame = SceneSingleton<GameController>.Instance.SGame;
      using (Dictionary<IID, CardTracker.CardStatus>.ValueCollection.Enumerator enumerator = this.data.Values.GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          CardTracker.CardStatus current = enumerator.Current;
          if (current.Owner == this.currentPlayerIndex && (current.Flags & CardFlags.Generated) == CardFlags.None)
          {
            // Example: three owned copies, two in the player's own library with one burned, and
            // one in hand give deckCount 2, burnedCount 1, totalCount 3.
            uint deckCount = current.Controller == this.currentPlayerIndex && current.Zone == CardTracker.TrackedZone.Library ? 1U : 0U;
            uint burnedCount = deckCount == 0U || current.BurnState != BurnState.Burned ? 0U : 1U;
            CardTracker.CardUnzoned cardUnzoned;
            if (dictionary.TryGetValue(current.CardGuid, out cardUnzoned))
              dictionary[current.CardGuid] = new CardTracker.CardUnzoned(cardUnzoned.deckCount + deckCount, cardUnzoned.burnedCount + burnedCount, cardUnzoned.totalCount + 1U);
            else
              dictionary.Add(current.CardGuid, new CardTracker.CardUnzoned(deckCount, burnedCount, 1U));
          }
        }
      }
      return dictionary;
    }

    /// <summary>
    /// Hides every header, rebuilds one flat list from the owned-card counts, then sorts it and
    /// places it at the start of Content.
    /// </summary>
    private void updateSlugsUnzoned()
    {
      using (List<CardTrackerSectionHeader>.Enumerator enumerator = this.headers.GetEnumerator())
      {
        while (enumerator.MoveNext())
          MonoBehaviourUtil.SetGameObjectActive(enumerator.Current, false);
      }
      List<CardTrackerCardSlug> store = this.slugs;
      this.slugs = new List<CardTrackerCardSlug>();
      using (Dictionary<GUID, CardTracker.CardUnzoned>.Enumerator enumerator = this.getCardsUnzoned().GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          KeyValuePair<GUID, CardTracker.CardUnzoned> current = enumerator.Current;
          if (XDebug.Verify(current.Value.totalCount != 0U, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 676))
          {
            CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(current.Key, "");
            if (XDebug.Verify(cardData != null, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 679))
            {
              // Tells the slug whether no copy remains in the deck; the deck count is passed as
              // the shown count.
              bool noneInDeck = current.Value.deckCount == 0U;
              this.getOrCreateSlug(store, this.slugs, current.Key).UpdateData(cardData, noneInDeck, current.Value.deckCount, current.Value.burnedCount, current.Value.totalCount);
            }
          }
        }
      }
      this.destroyStore(store);
      this.sortSlugs(this.slugs);
      this.setSiblingIndeces(this.slugs, 0);
    }

    /// <summary>
    /// Default uses the card data's own ordering; Cost sorts by ascending cost then by shown name;
    /// Alpha sorts by shown name with ordinal comparison.
    /// </summary>
    private void sortSlugs(List<CardTrackerCardSlug> sluglist)
    {
      switch (this.sort)
      {
        case CardTracker.SortingStyle.Default:
          sluglist.Sort((a, b) => CardData.Sort(a.CardData, b.CardData));
          break;
        case CardTracker.SortingStyle.Cost:
          sluglist.Sort((a, b) =>
          {
            int costA = a.CardData.ClearCost;
            int costB = b.CardData.ClearCost;
            if (costA != costB)
              return costA >= costB ? 1 : -1;
            return string.CompareOrdinal(a.Name.text, b.Name.text);
          });
          break;
        case CardTracker.SortingStyle.Alpha:
          sluglist.Sort((a, b) => string.CompareOrdinal(a.Name.text, b.Name.text));
          break;
      }
    }

    /// <summary>
    /// Gives the slugs consecutive sibling indices from index and returns the next free index; if
    /// they would not fit among Content's children, nothing moves and index is returned unchanged.
    /// </summary>
    private int setSiblingIndeces(List<CardTrackerCardSlug> sluglist, int index)
    {
      if (!XDebug.Verify(index + sluglist.Count <= this.Content.childCount, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 721))
        return index;
      for (int i = 0; i < sluglist.Count; ++i)
      {
        sluglist[i].transform.SetSiblingIndex(index);
        ++index;
      }
      return index;
    }

    /// <summary>
    /// Reuses the first stored slug whose card GUID matches, removing it from the store so it
    /// cannot be claimed twice, or makes a new one; either way it is added to slugs.
    /// </summary>
    private CardTrackerCardSlug getOrCreateSlug(List<CardTrackerCardSlug> store, List<CardTrackerCardSlug> slugs, GUID cardguid)
    {
      int index = store.FindIndex(ii => ii.CardData.guid == cardguid);
      if (index == -1)
      {
        CardTrackerCardSlug trackerCardSlug = Object.Instantiate<CardTrackerCardSlug>(this.CardTrackerCardSlugPrefab, this.Content);
        trackerCardSlug.Init(this);
        // Scaling multiplies the prefab's scale, and it is applied only at creation so reused
        // slugs are not scaled again.
        trackerCardSlug.transform.localScale *= this.SlugScale;
        slugs.Add(trackerCardSlug);
        return trackerCardSlug;
      }
      CardTrackerCardSlug slug = store[index];
      store.RemoveAt(index);
      slugs.Add(slug);
      return slug;
    }

    /// <summary>
    /// Destroys the game objects of every slug left in the store and empties it.
    /// </summary>
    private void destroyStore(List<CardTrackerCardSlug> store)
    {
      using (List<CardTrackerCardSlug>.Enumerator enumerator = store.GetEnumerator())
      {
        while (enumerator.MoveNext())
          Object.Destroy(enumerator.Current.gameObject);
      }
      store.Clear();
    }

    public void OnScroll(Vector2 delta)
    {
      this.updateScrollButtonVisibility();
    }

    /// <summary>
    /// Up button shows once the content has moved past the threshold from the top; down button
    /// shows while more than the threshold remains below.
    /// </summary>
    private void updateScrollButtonVisibility()
    {
      if (!ModalStates.Instance.IsActive(ModalState.CardZoom) && XDebug.Verify(this.ScrollUpButtonLerpToggle != null && this.ScrollDownButtonLerpToggle != null, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 775))
      {
        this.ScrollUpButtonLerpToggle.IsOn = this.Content.localPosition.y > (double) this.ScrollButtonFadeThreshold;
        // Example: content 1000 high, viewport 400 and threshold 30 keep the down button on while
        // the position is below 570.
        this.ScrollDownButtonLerpToggle.IsOn = this.Content.localPosition.y < (double) this.Content.rect.height - (double) this.ScrollRect.viewport.rect.height - this.ScrollButtonFadeThreshold;
      }
    }

    /// <summary>
    /// Keeps the normalized position just inside 0 to 1, then sets a purely vertical velocity.
    /// </summary>
    private void setScrollRectVelocity(float velocity)
    {
      if (!XDebug.Verify(this.ScrollRect != null, new ParamGuard(), "Assets/Scripts/GameUi/CardTracker.cs", 786))
        return;
      this.ScrollRect.verticalNormalizedPosition = Mathf.Clamp(this.ScrollRect.verticalNormalizedPosition, 0.001f, 0.999f);
      this.ScrollRect.velocity = new Vector2(0.0f, velocity);
    }

    private float pageScrollVelocity
    {
      get
      {
        // Example: a 250-unit viewport with the default 2000 gives 1000, so a page push scales
        // with visible height.
        return this.PageScrollVelocity * this.ScrollRect.viewport.rect.height / 500f;
      }
    }

    private void pageUp()
    {
      // Any downward velocity is dropped before subtracting, so repeated clicks build upward
      // speed: -1500 becomes -3500, capped at -MaxPageScrollVelocity.
      this.setScrollRectVelocity(XMath.Clamp<float>(XMath.Min<float>(0.0f, this.ScrollRect.velocity.y) - this.pageScrollVelocity, -this.MaxPageScrollVelocity, 0.0f));
    }

    private void pageDown()
    {
      // Mirror of pageUp: upward velocity is dropped to 0, the page speed is added and the total
      // is capped at MaxPageScrollVelocity.
      this.setScrollRectVelocity(XMath.Clamp<float>(XMath.Max<float>(0.0f, this.ScrollRect.velocity.y) + this.pageScrollVelocity, 0.0f, this.MaxPageScrollVelocity));
    }

    private CardTracker.SortingStyle PlayerPrefsSortOrder
    {
      get
      {
        // Saved values are clamped to 0..2 so Last is never loaded as a style; an unset key gives
        // Default.
        return (CardTracker.SortingStyle) XMath.Clamp<int>(PlayerPrefs.GetInt("DeckTrackerSort", 0), 0, 2);
      }
      set
      {
        PlayerPrefs.SetInt("DeckTrackerSort", (int) value);
      }
    }

    private bool PlayerPrefsSortZones
    {
      get
      {
        // An unset key reads as 1, so zoned view is the default.
        return PlayerPrefs.GetInt("DeckTrackerZoned", 1) != 0;
      }
      set
      {
        PlayerPrefs.SetInt("DeckTrackerZoned", value ? 1 : 0);
      }
    }

    /// <summary>
    /// Last is a count marker used for wrapping in onClickSort, not a selectable style.
    /// </summary>
    private enum SortingStyle
    {
      Default,
      Cost,
      Alpha,
      Last,
    }

    /// <summary>
    /// Order matters: zoned lists and headers follow it, and NoChange is both the keep-the-zone
    /// marker for TrackCard and the count of real zones.
    /// </summary>
    public enum TrackedZone
    {
      Library,
      Hand,
      InPlay,
      Graveyard,
      Stolen,
      Banished,
      NoChange,
    }

    /// <summary>
    /// Mutable record of one card instance; being a class, a reference fetched from data updates
    /// the stored entry directly.
    /// </summary>
    private class CardStatus
    {
      public IID Iid;
      public GUID CardGuid;
      public int Owner;
      public int Controller;
      public BurnState BurnState;
      public CardFlags Flags;
      public CardTracker.TrackedZone Zone;

      public CardStatus(IID iid, GUID cardguid, int owner, int controller, BurnState burnState, CardFlags flags, CardTracker.TrackedZone zone)
      {
        this.Iid = iid;
        this.CardGuid = cardguid;
        this.Owner = owner;
        this.Controller = controller;
        this.BurnState = burnState;
        this.Flags = flags;
        this.Zone = zone;
      }
    }

    /// <summary>
    /// Per-GUID totals for one zone: copies listed and how many of them are burned.
    /// </summary>
    private struct CardInZone
    {
      public uint burnedCount;
      public uint totalCount;

      public CardInZone(uint burnedCount, uint totalCount)
      {
        this.burnedCount = burnedCount;
        this.totalCount = totalCount;
      }
    }

    /// <summary>
    /// Per-GUID totals for the flat list: copies in the own library, burned ones among those, and
    /// all owned copies.
    /// </summary>
    private struct CardUnzoned
    {
      public uint deckCount;
      public uint burnedCount;
      public uint totalCount;

      public CardUnzoned(uint deckCount, uint burnedCount, uint totalCount)
      {
        this.deckCount = deckCount;
        this.burnedCount = burnedCount;
        this.totalCount = totalCount;
      }
    }
  }
}

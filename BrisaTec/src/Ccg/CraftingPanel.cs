/*
 * Shows make and unmake buttons for one EditorCard, so the player can spend essence or an
 * applicable wild card to make a copy, or unmake a copy for essence. Init and Show call
 * updateInfo, which reads essence, wild count and make and unmake prices from the ClientController
 * to set button states, labels and counters; the Essence and Wild toggles switch the mode and
 * refresh. A make or unmake sets pendingCraft and the Crafting modal state, then sends the
 * request; on success it plays an fx and, at the fx contact time, resets the card's new flag,
 * calls updateFn, clears pendingCraft and refreshes. The static UndoCard and UndoCount keep a
 * signed running total for one card and swap the make and unmake prices when the next craft
 * reverses it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;
using System;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Overrides Show, Hide and Interactable from XPanel; fading goes through LerpToggle and input
    /// gating through the CanvasGroup.
    /// </summary>
    public class CraftingPanel : XPanel
    {
        /// <summary>
        /// Picks the currency the make button spends: Essence charges the make price, Wild consumes
        /// one applicable wild card.
        /// </summary>
        private enum Mode
        {
            Essence,
            Wild
        }

        // Undo can only be performed based on the last craft
        public static GUID UndoCard { get; set; }
        /// <summary>
        /// Signed total recorded for UndoCard; its sign decides whether GetMakeAmount or
        /// GetUnmakeAmount swaps prices.
        /// </summary>
        public static int UndoCount { get; set; }
        /// <summary>
        /// With GUID.Invalid no card matches, so both price getters fall back to the plain
        /// ClientController prices.
        /// </summary>
        public static void ResetUndo()
        {
            UndoCard = GUID.Invalid;
            UndoCount = 0;
        }

        public GameObject MakeButtonPanel;
        public ProxyButton MakeButton;
        public int DetailTextSize = 20;
        public Color MakeAmountColor = Color.red;
        public Color UnmakeAmountColor = Color.green;
        public GameObject UnmakeButtonPanel;
        public ProxyButton UnmakeButton;
        public LerpToggleBase LerpToggle;
        public CanvasGroup CanvasGroup;
        public float Spacing;
        public XPanel CraftingTooltipsButtonPanel;
        public ProxyButton CraftingTooltipsToggleButton;
        public XToggle EssenceButton;
        public XToggle WildButton;
        public AnimatedNumberCounter EssenceNumberCounter;
        public Image EssenceIcon;
        public AnimatedNumberCounter WildCounter;
        public Image WildIcon;

        /// <summary>
        /// Init and updateInfo(true) overwrite this default, choosing Wild only when the card has
        /// an applicable wild.
        /// </summary>
        private Mode mode = Mode.Wild;

        // this used be a call back to have this class modify the current card (i.e.
        // if setting isNew to false should remove the gem in the dock side panel
        // correctly in EditorView)
        private Action<EditorCard> updateFn;

        /// <summary>
        /// Hide stops this, ending a deck check that has not yet reached its unmake or dialog step.
        /// </summary>
        private Coroutine confirmUnmakeCoroutine;
        /// <summary>
        /// Non-null only between a successful make's fx start and its card refresh;
        /// updateCardAfterMake treats it as a flag, so Hide or OnDisable can run the refresh early
        /// and the later delayed call then returns at once.
        /// </summary>
        private Coroutine updateCardAfterMakeCoroutine;

        public EditorCard Card { get; set; }
        public bool OverlapsTooltips { get; set; }
        public bool Enabled { get; set; }
        public CardInfoPanel InfoPanel { get; set; }

        /// <summary>
        /// Gates the Interactable setter and both buttons' interactable state.
        /// </summary>
        private bool visible;
        /// <summary>
        /// While set, Hide's fade-out completion leaves the GameObject active; clearPendingCraft
        /// deactivates it later.
        /// </summary>
        private bool pendingCraft;
        /// <summary>
        /// initialized and prevData together detect a first display or a changed card, so
        /// updateInfo can snap counters instead of animating them.
        /// </summary>
        private bool initialized;
        private int essenceCounterToken;
        private CardData prevData;

        protected override void Awake()
        {
            if (XDebug.Verify(EssenceButton != null))
            {
                // Only the toggle turning on acts, so switching from one toggle to the other
                // changes the mode once, not twice.
                EssenceButton.onValueChanged.AddListener((value) =>
                {
                    if (value)
                        onClickCost(Mode.Essence);
                });
            }

            if (XDebug.Verify(WildButton != null))
            {
                WildButton.onValueChanged.AddListener((value) =>
                {
                    if (value)
                        onClickCost(Mode.Wild);
                });
            }
        }

        protected override void Start()
        {
            base.Start();

            // The assignment inside Verify both caches the component and checks it exists,
            // replacing any CanvasGroup set in the inspector; Interactable reads it.
            XDebug.Verify(CanvasGroup = GetComponent<CanvasGroup>());
        }

        protected override void OnDisable()
        {
            // Runs a post-make refresh that is still waiting on its fx delay, so the card's state
            // is updated even when the panel is disabled first.
            updateCardAfterMake(Card);

            if (SceneSingleton<TopBar>.Instance != null)
                SceneSingleton<TopBar>.Instance.EssenceCounter.ReenableAnimation(ref essenceCounterToken);
        }

        /// <summary>
        /// Only drops the reference; updateInfo and onClickCost return early until a card is set
        /// again.
        /// </summary>
        public void ClearCard()
        {
            Card = null;
        }

        /// <summary>
        /// Drops any pending lerp callback, snaps the fade to zero and deactivates at once, where
        /// Hide may fade out first.
        /// </summary>
        public void Clear()
        {
            if (XDebug.Verify(LerpToggle != null))
            {
                LerpToggle.ClearOnLerpComplete();
                LerpToggle.SnapTo(0.0f);
            }

            gameObject.SetActive(false);

            if (XDebug.Verify(CraftingTooltipsButtonPanel != null))
                CraftingTooltipsButtonPanel.Hide(true);
        }

        /// <summary>
        /// updateInfo runs before initialized is set, so firstTime is true and the counters snap to
        /// current values; the mode is rechosen from wild availability.
        /// </summary>
        public void Init(CardInfoPanel infoPanel, EditorCard card, Action<EditorCard> updateFn)
        {
            InfoPanel = infoPanel;
            Card = card;
            visible = true;
            this.mode = Mode.Wild;
            updateInfo(true);
            this.updateFn = updateFn;
            this.initialized = true;     
        }
        
        /// <summary>
        /// Puts the tooltip toggle panel at the card's lower edge: half the collider height times
        /// the world y scale, along the card's rotated down direction, then converted to canvas
        /// space. Example: collider height 2 and lossy y scale 0.5 give a point 0.5 world units
        /// below the card centre.
        /// </summary>
        private void position()
        {
            if (!XDebug.Verify(InfoPanel.Canvas != null))
                return;

            if (XDebug.Verify(CraftingTooltipsButtonPanel != null))
            {
                Vector3 offset = Card.transform.rotation * (-Vector3.up) * Card.transform.lossyScale.y *
                                 (Card.Collider.size.y) * 0.5f;
                CraftingTooltipsButtonPanel.AnchoredPosition =
                    XPanel.WorldToCanvasPosition(Card.transform.position + offset, InfoPanel.Canvas);
            }
        }

        /// <summary>
        /// Enabled selects one of two states: crafting shown, with the toggle reading show tooltips
        /// and tooltips hidden; or crafting faded out, with the toggle reading show crafting and
        /// tooltips shown. OverlapsTooltips decides whether the toggle panel appears.
        /// </summary>
        public override void Show(bool immediate = false)
        {
            position();

            if (Enabled)
            {
                visible = true;
                gameObject.SetActive(true);
                updateInfo(true);
                
                LerpToggle.ClearOnLerpComplete();
                LerpToggle.IsOn = true;

                if (OverlapsTooltips)
                {
                    if (XDebug.Verify(CraftingTooltipsButtonPanel != null && Card != null))
                    {
                        CraftingTooltipsButtonPanel.Show(immediate);
                        CraftingTooltipsToggleButton.Text = "Crafting_ShowTooltips";
                        ProxyButton.VerifySetButtonClickHandler(CraftingTooltipsToggleButton, onTooltipsButtonClicked);
                        Card.ShowTooltipCollection(false, false);
                        // Returning skips the hide below, which only runs when no toggle panel is
                        // wanted.
                        return;
                    }
                }

                if (CraftingTooltipsButtonPanel.IsActive())
                {
                    CraftingTooltipsButtonPanel.Hide(immediate);
                }
            }
            else
            {
                visible = false;

                LerpToggle.ClearOnLerpComplete();
                // ClearOnLerpComplete drops any earlier callback first, so only this fade-out's
                // completion deactivates the GameObject.
                LerpToggle.SetIsOnWithComplete(false,
                    delegate
                    {
                        gameObject.SetActive(false);
                    });

                if (OverlapsTooltips)
                {
                    if (XDebug.Verify(CraftingTooltipsButtonPanel != null && Card != null))
                    {
                        CraftingTooltipsButtonPanel.Show(immediate);
                        CraftingTooltipsToggleButton.Text = "Crafting_ShowCrafting";
                        ProxyButton.VerifySetButtonClickHandler(CraftingTooltipsToggleButton, onCraftingButtonClicked);
                        Card.ShowTooltipCollection(true, true);
                    }
                }
            }
        }

        /// <summary>
        /// Turns crafting back on for this panel and the InfoPanel and reshows the InfoPanel; does
        /// nothing when already enabled.
        /// </summary>
        private void onCraftingButtonClicked()
        {
            if (!Enabled)
            {
                Enabled = true;
                if (XDebug.Verify(InfoPanel != null))
                {
                    InfoPanel.Enabled = true;
                    InfoPanel.Show(false);
                }
            }
        }

        private void onTooltipsButtonClicked()
        {
            // Requiring Interactable ignores the toggle while a craft or confirmation dialog has
            // the panel locked.
            if (Enabled && Interactable)
            {
                Enabled = false;                

                if (XDebug.Verify(InfoPanel != null))
                {
                    InfoPanel.Enabled = false;
                    InfoPanel.Show(false);
                }
            }
        }

        /// <summary>
        /// Fading in is refused while crafting is disabled; fading out always runs and hides the
        /// toggle panel.
        /// </summary>
        public void FadeInOut(bool fadeIn)
        {
            if (!Enabled && fadeIn)
                return;

            if (XDebug.Verify(LerpToggle != null))
                LerpToggle.IsOn = fadeIn;

            if (CraftingTooltipsButtonPanel != null)
            {
                if (fadeIn)
                {
                    if (OverlapsTooltips)
                        CraftingTooltipsButtonPanel.Show(false);
                }
                else
                {
                    CraftingTooltipsButtonPanel.Hide(false);
                }
            }
        }

        public override void Hide(bool immediate = false)
        {
            // Runs any waiting post-make refresh before the panel goes away.
            updateCardAfterMake(Card);

            visible = false;
            // visible is cleared first, so the setter's AND with visible keeps input off.
            Interactable = false;

            if (XDebug.Verify(LerpToggle != null))
            {
                LerpToggle.ClearOnLerpComplete();
                if (immediate)
                {
                    LerpToggle.SnapTo(0.0f);
                    gameObject.SetActive(false);
                }
                else
                {
                    LerpToggle.SetIsOnWithComplete(false,
                        delegate
                        {
                            // Leaves the GameObject active while a craft is pending so its
                            // callbacks and fx can finish; clearPendingCraft deactivates it
                            // afterwards.
                            if (!pendingCraft)
                                gameObject.SetActive(false);
                        });
                }
            }

            this.SafeStopCoroutine(ref confirmUnmakeCoroutine);

            if (XDebug.Verify(CraftingTooltipsButtonPanel != null) && 
                CraftingTooltipsButtonPanel.IsActive())
            {
                CraftingTooltipsButtonPanel.Hide(immediate);
            }
        }

        /// <summary>
        /// Completes the deactivation Hide deferred, but only once the panel is hidden and the
        /// fade-out has finished.
        /// </summary>
        private void clearPendingCraft()
        {
            pendingCraft = false;
            if (!visible && LerpToggle.IsLerpComplete)
                gameObject.SetActive(false);
        }

        public override bool Interactable
        {
            get { return CanvasGroup.interactable; }
            // Setting true has no effect while not visible, because the value is ANDed with
            // visible.
            set { CanvasGroup.interactable = visible && value; }
        }

        /// <summary>
        /// When the card is the undo card with a negative recorded count, making it reverses
        /// earlier unmakes, so the unmake price is charged. Example: UndoCount -1 makes the make
        /// price equal GetUnmakeAmount.
        /// </summary>
        public static int GetMakeAmount(CardData cardData)
        {
            return cardData.guid == UndoCard && UndoCount < 0 ?
                    // this is an "undo lastCardMake", let this plugin handle it normally
                    GlobalSingleton<ClientController>.Instance.GetUnmakeAmount(cardData) :
                    GlobalSingleton<ClientController>.Instance.GetMakeAmount(cardData);
        }

        /// <summary>
        /// Mirror case: a positive UndoCount on this card makes unmaking refund the make price.
        /// </summary>
        public static int GetUnmakeAmount(CardData cardData)
        {
            return cardData.guid == UndoCard && UndoCount > 0 ?
                    // this is an "undo lastCardMake", let this plugin handle it normally
                    GlobalSingleton<ClientController>.Instance.GetMakeAmount(cardData) :
                    GlobalSingleton<ClientController>.Instance.GetUnmakeAmount(cardData);
        }

        /// <summary>
        /// Builds a two-line rich-text label with a plain first line and a coloured second line at
        /// DetailTextSize. Example: "Make", "-40", red gives
        /// "Make\n&lt;size=20&gt;&lt;color=#FF0000&gt;-40&lt;/color&gt;&lt;/size&gt;".
        /// </summary>
        private string generateDoubleLineButtonText(string textA, string textB, Color color)
        {
            string htmlStringA = ColorUtility.ToHtmlStringRGB(color);
            return string.Format("{0}\n<size={1}><color=#{2}>{3}</color></size>",
                                 textA,
                                 DetailTextSize,
                                 htmlStringA,
                                 textB);
        }

        /// <summary>
        /// Recomputes every button, toggle and counter from current card and ClientController data;
        /// called on show, mode change and after each craft, success or error.
        /// </summary>
        private void updateInfo(bool resetMode = false)
        {
            if (Card == null || !XDebug.Verify(Card.CardData != null))
                return;

            // True before Init completes or when the card data changed, so counters jump to the
            // new value instead of animating from the old card's.
            bool firstTime = !initialized ||(Card.CardData != prevData);
            prevData = Card.CardData;

            // Locks input while a craft is pending; the setter also requires visible.
            Interactable = !pendingCraft;

            // A wild-type card is a wild collectible: it has no make button, never counts as maxed
            // and cannot be paid for with a wild.
            bool forceWild = Card.CardData.type == CardType.Wild;
            int makeAmount = GetMakeAmount(Card.CardData);
            int unmakeAmount = GetUnmakeAmount(Card.CardData);
            // Maxed once the owned count reaches the deck limit for the card's rarity.
            bool maxedOut = !forceWild && Card.Count >= GameDatabase.GetMaxCountInDeckByRarity(Card.CardData.rarity);
            bool enoughEssence = GlobalSingleton<ClientController>.Instance.Essence >= makeAmount;

            // wild
            if (XDebug.Verify(WildIcon != null))
            {
                Sprite spriteIcon = GlobalSingleton<GameDatabase>.Instance.GetWildCardIcon(CardSet.Core, Card.CardData.rarity,
                                                                                    Card.CardData.burn);
                if (XDebug.Verify(spriteIcon != null))
                    WildIcon.sprite = spriteIcon;
            }

            uint wildCount = GlobalSingleton<ClientController>.Instance.GetApplicableWildCardCount(Card.CardData);
            bool hasWild = !forceWild && wildCount > 0;

            // Only a reset rechooses the mode; plain refreshes keep the player's choice.
            if (resetMode)
                mode = hasWild ? Mode.Wild : Mode.Essence;

            // make button
            if (XDebug.Verify(MakeButton != null && MakeButtonPanel != null))
            {
                if (!forceWild)        // this is not a wild card collectible
                {
                    MonoBehaviourUtil.SetGameObjectActive(MakeButtonPanel, true);
                    // Availability follows the current currency. Example: in Essence mode with 30
                    // essence and a price of 40 the button is disabled, even if wilds exist.
                    bool makeEnabled = mode == Mode.Essence ? enoughEssence : hasWild;

                    MakeButton.Instance.Interactable = visible && !maxedOut && makeEnabled;
                    // The handler is rebound on each refresh and reads the Card field when
                    // clicked, not when bound.
                    ProxyButton.VerifySetButtonClickHandler(MakeButton, delegate() { confirmMake(Card); });

                    string priceText = (mode == Mode.Essence) ? string.Format("-{0}", makeAmount) : Localization.Get("Crafting_Wild");
                    MakeButton.Text   = generateDoubleLineButtonText(Localization.Get("Crafting_Make"), priceText, MakeAmountColor);
                }
                else
                {
                    MonoBehaviourUtil.SetGameObjectActive(MakeButtonPanel, false);
                }
            }

            // unmake button
            if (XDebug.Verify(UnmakeButton != null))
            {
                // Unmake needs PlayerLevel of at least 1 and at least one owned copy.
                bool canUnmake = GlobalSingleton<ClientController>.Instance.PlayerLevel >= 1 && Card.Count != 0;

                UnmakeButton.Instance.Interactable = visible && canUnmake;
                ProxyButton.VerifySetButtonClickHandler(UnmakeButton, delegate() { confirmUnmake(Card); });
                UnmakeButton.Text = generateDoubleLineButtonText(Localization.Get("Crafting_Unmake"),
                                                                 string.Format("+{0}", unmakeAmount),
                                                                 UnmakeAmountColor);
            }

            // essence button
            if (XDebug.Verify(EssenceNumberCounter != null && EssenceButton != null))
            {
                MonoBehaviourUtil.SetGameObjectActive(EssenceButton, true);
                EssenceButton.isOn = mode == Mode.Essence;
                EssenceButton.interactable = true;

                int targetEssence = GlobalSingleton<ClientController>.Instance.Essence;
                if (firstTime)
                    EssenceNumberCounter.DisplayValue = targetEssence;

                EssenceNumberCounter.TargetValue = targetEssence;
            }

            // wild button
            if (XDebug.Verify(WildCounter != null && WildButton != null))
            {
                // With no applicable wild the Wild toggle is hidden and its counter is left
                // unchanged.
                MonoBehaviourUtil.SetGameObjectActive(WildButton, hasWild);

                if (hasWild)
                {
                    WildButton.isOn = mode == Mode.Wild;
                    WildButton.interactable = true;

                    if (firstTime)
                        WildCounter.DisplayValue = (int)wildCount;

                    WildCounter.TargetValue = (int)wildCount;
                }
            }
        }

        /// <summary>
        /// Repeats on the same card add up; a different card replaces the record. Example: (A, 1)
        /// twice gives A with 2, then (B, -1) gives B with -1.
        /// </summary>
        public static void RecordForUndo(GUID cardGuid, int count)
        {
            if (UndoCard == cardGuid)
                UndoCount += count;
            else
            {
                UndoCard = cardGuid;
                UndoCount = count;
            }
        }

        /// <summary>
        /// Spending a wild needs confirmation, and input stays locked while the dialog is open;
        /// cancel unlocks it. Essence makes go straight through.
        /// </summary>
        private void confirmMake(EditorCard card)
        {
            if (!XDebug.Verify(card != null))
                return;

            if (mode == Mode.Wild)
            {
                Interactable = false;

                GameDialog.Show(
                    Localization.Get("WildMakeWarning"),
                    Localization.Get("MakeConfirm"),
                    delegate(int dialogId)
                    {
                        GameDialog.Hide(dialogId);
                        make(card);
                    },
                    Localization.Get("Cancel"),
                    delegate(int dialogId)
                    {
                        GameDialog.Hide(dialogId);
                        Interactable = true;
                    },
                    -1,
                    0);

            }
            else
                make(card);
        }

        /// <summary>
        /// Sets pendingCraft and the Crafting modal before the request; the callback clears the
        /// modal in both outcomes, and on error clears pendingCraft and refreshes.
        /// </summary>
        private void make(EditorCard card)
        {
            if (!XDebug.Verify(card != null))
                return;
            
            Interactable = false;
            pendingCraft = true;

            // Captured before the request so the callback picks fx and icon for the currency
            // actually spent, even if the mode changes meanwhile.
            bool useWild = mode == Mode.Wild;
            CardData cardData = card.CardData;
            ModalStates.Instance.Set(
                ModalState.Crafting, null,
                delegate {}); // not allowed to cancel crafting

            GlobalSingleton<ClientController>.Instance.MakeCard(
                card.Guid, useWild,
                delegate(string error)
                {
                    ModalStates.Instance.Clear(ModalState.Crafting);
                    if (error != null)
                    {
                        clearPendingCraft();
                        updateInfo();
                        return;
                    }
                    
                    if (XDebug.Verify(EssenceNumberCounter != null))
                        EssenceNumberCounter.TargetValue = GlobalSingleton<ClientController>.Instance.Essence;

                    if (XDebug.Verify(WildCounter != null))
                    {
                        uint wildCount = GlobalSingleton<ClientController>.Instance.GetApplicableWildCardCount(cardData);
                        WildCounter.TargetValue = (int)wildCount;
                    }

                    // gather data on which fx to play
                    Image icon = (useWild) ? WildIcon : EssenceIcon;
                    FxRoot prefab = (useWild) ? GlobalSingleton<GameDatabase>.Instance.prefabs.MakeWildFx : GlobalSingleton<GameDatabase>.Instance.prefabs.MakeFx;

                    if (XDebug.Verify(prefab != null && icon != null))
                    {
                        // play fx
                        FxParams fxParams = new FxParams(card.gameObject, icon.gameObject);
                        FxRoot fxRoot = FxRoot.PlayFromPrefab(prefab, fxParams, null);

                        // The card refresh waits until the fx reaches its contact time.
                        updateCardAfterMakeCoroutine = this.DoAfterDelay(fxRoot.ContactTime, delegate()
                        {
                            updateCardAfterMake(card);
                        });
                    }
                });
        }

        /// <summary>
        /// Returns unless a post-make refresh is waiting; clearing the field first makes the second
        /// of two calls do nothing.
        /// </summary>
        private void updateCardAfterMake(EditorCard card)
        {
            if (updateCardAfterMakeCoroutine == null)
                return;

            updateCardAfterMakeCoroutine = null;
            uint count;
            bool isNew;
            GlobalSingleton<ClientController>.Instance.Collection.GetCardInfo(card.Guid, out count, out isNew);
            card.IsNew = isNew;     // reset this flag to what it was before making, don't need to think about making
            card.SetupNewVfx();
            if (updateFn != null)
                updateFn(card);

            clearPendingCraft();
            updateInfo();
        }

        /// <summary>
        /// Locks input before the coroutine's deck lookup so no second unmake can start.
        /// </summary>
        private void confirmUnmake(EditorCard card)
        {
            if (!XDebug.Verify(card != null && card.Count != 0))
                return;

            Interactable = false;
            confirmUnmakeCoroutine = StartCoroutine(ConfirmUnmakeCoroutine(card));
        }

        /// <summary>
        /// Refreshes the deck list, then warns if any deck holds at least as many copies as are
        /// owned, since unmaking one would leave that deck short. Example: owning 2 with a deck
        /// holding 2 asks first; owning 3 goes straight through. A deck that can't be loaded also
        /// asks.
        /// </summary>
        private System.Collections.IEnumerator ConfirmUnmakeCoroutine(EditorCard card)
        {
            bool gotResponse = false;
            GlobalSingleton<ClientController>.Instance.RetrieveAllDecks(delegate(bool b) { gotResponse = b; });
            // Resumes only once the callback reports true.
            yield return new WaitUntil(() => gotResponse);

            bool isNotInSelectedFinalDeck = false;
            foreach (var digest in GlobalSingleton<ClientController>.Instance.DeckDigests)
            {
                Deck deck = GlobalSingleton<ClientController>.Instance.GetDeck(digest.Dbid);
                if(!XDebug.Verify(deck != null))    // escape early and ask for confirmation if there is a problem
                {
                    isNotInSelectedFinalDeck = true;
                    break;
                }
                if (deck.GetCardCount(card.Guid) >= card.Count)
                {
                    isNotInSelectedFinalDeck = true;
                    break;
                }
            }

            if(!isNotInSelectedFinalDeck)
            {
                unmake(card);
            }
            else
            {
                GameDialog.Show(
                    Localization.Get("UnmakeWarning"),
                    Localization.Get("UnmakeConfirm"),
                    delegate (int dialogId)
                    {
                        GameDialog.Hide(dialogId);
                        unmake(card);
                    },
                    Localization.Get("UnmakeCancel"),
                    delegate (int dialogId)
                    {
                        GameDialog.Hide(dialogId);
                        Interactable = true;
                    },
                    -1,
                    0);
            }
        }

        /// <summary>
        /// Same flow as make but with no currency choice; the fx always flies to the essence icon.
        /// </summary>
        private void unmake(EditorCard card)
        {
            if (!XDebug.Verify(card != null && card.Count != 0))
                return;
            
            pendingCraft = true;
            Interactable = false;
            ModalStates.Instance.Set(
                ModalState.Crafting, null,
                () => { }); // not allowed to cancel crafting

            GlobalSingleton<ClientController>.Instance.UnmakeCard(
                card.Guid,
                delegate (string error) 
                {
                    ModalStates.Instance.Clear(ModalState.Crafting);
                    if (error != null)
                    {
                        clearPendingCraft();
                        updateInfo();
                        return;
                    }

                    if (XDebug.Verify(EssenceNumberCounter != null))
                        EssenceNumberCounter.TargetValue = GlobalSingleton<ClientController>.Instance.Essence;

                    FxParams fxParams = new FxParams(card.gameObject, EssenceIcon.gameObject);
                    FxRoot fxRoot = FxRoot.PlayFromPrefab(GlobalSingleton<GameDatabase>.Instance.prefabs.UnmakeFx, fxParams, null);

                    // The coroutine runs on the card rather than this panel, so deactivating this
                    // panel's GameObject does not stop it.
                    card.StartCoroutine(updateCardAfterUnmake(card, fxRoot.ContactTime));
                });   
        }

        /// <summary>
        /// Waits out the fx contact time, re-enables the top bar essence animation, then runs the
        /// same card refresh as a make.
        /// </summary>
        private System.Collections.IEnumerator updateCardAfterUnmake(EditorCard card, float wait)
        {
            yield return new WaitForSeconds(wait);
            SceneSingleton<TopBar>.Instance.EssenceCounter.ReenableAnimation(ref essenceCounterToken);

            uint count;
            bool isNew;
            GlobalSingleton<ClientController>.Instance.Collection.GetCardInfo(card.Guid, out count, out isNew);
            card.IsNew = isNew;     // reset this flag to what it was before making, don't need to think about making
            card.SetupNewVfx();
            if (updateFn != null)
                updateFn(card);

            clearPendingCraft();
            updateInfo();
        }

        /// <summary>
        /// Ignored without a card; refreshes without resetting, so the clicked mode is kept.
        /// </summary>
        private void onClickCost(Mode clickedMode)
        {
            if (Card == null || !XDebug.Verify(Card.CardData != null))
                return;

            mode = clickedMode;
            updateInfo();
        }
    }
}

/*
 * Drives a main-menu header panel that shows the player's portrait, name, level, experience bar,
 * relic and artifact slot counts, season rank and equipped deck, and also hosts the menu proxy
 * buttons that forward clicks to MainMenu2. Awake and Start wire up child lookups and click
 * handlers. A coroutine then waits one fixed-update step, subscribes to ClientController property
 * and message events, and runs the first Refresh; OnDestroy unsubscribes those same handlers.
 * Refresh pulls everything from ClientController and WorldDatabase, and refreshEquippedDeck
 * rebuilds a per-panel material. Show and Hide slide the panel between two anchor targets, guarded
 * by the hiding flag, and OnMoveEnd finishes the transition.
 */
using BrisaTec.Util;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// XPanel subclass, so positioning, MoveTo and the OnMoveEnd callback come from the base panel.
    /// </summary>
    public class PlayerProfilePanel : XPanel
    {
        // Inspector fields.

        // Animation.
        public float MoveTime = 0.4f;

        // Media.
        public float PortraitAspectRatio = 1f;

        // Item refs.
        public RectTransform Background;
        public RectTransform SafeArea;

        public XButton Portrait;
        public Text Name;
        public Text Level;
        public Text Experience;
        public XPanel ExperienceFrame;
        public XPanel ExperienceBar;
        public Text RelicSlots;
        public Text ArtifactSlots;
        public XPanel RankPanel;
        public Text Rank;
        public XPanel RankPointsPanel;
        public Text RankPoints;
        public XPanel RankPointsBar;
        public XButton Deck;
        public Text DeckName;
        public float DefaultHeight = 38f;

        /// <summary>
        /// Hide slides the panel onto OutTarget's anchored position and Show slides it onto
        /// InTarget's, each starting from the other.
        /// </summary>
        public RectTransform OutTarget;
        public RectTransform InTarget;

        // Materials.
        public Material LegalDeckArtMaterial;
        /// <summary>
        /// Whether a deck counts as legal decides between these two materials and these two name
        /// colours in refreshEquippedDeck.
        /// </summary>
        public Material InvalidDeckArtMaterial;
        public Color LegalDeckNameColor;
        public Color InvalidDeckNameColor;

        public Animator MainMenuAnimator;

        // Item refs.
        public RawImage PortraitArt;
        public RawImage DeckArt;

        /// <summary>
        /// Start gives each of these a handler that calls the matching MainMenu2 click method.
        /// PlayButton is a plain ProxyButton, so its selected state is kept in its animator instead
        /// of the force-selected flag.
        /// </summary>
        public MainMenuProxyButton PortraitButton;
        public MainMenuProxyButton DeckButton;
        public MainMenuProxyButton CollectionButton;
        public ProxyButton PlayButton;
        public MainMenuProxyButton StoreButton;
        public MainMenuProxyButton MissionsButton;
        public MainMenuProxyButton SocialButton;

        /// <summary>
        /// Set in Awake from the deck button's "TagIcon" anchor child; it stays null if DeckButton
        /// is missing.
        /// </summary>
        public Image DeckTagIcon { get; private set; }

        // Private fields.
        private bool hiding;

        // Override fields.
        private string overrideName;
        /// <summary>
        /// Invalid means no override, so Refresh falls back to ClientController.Portrait. A null
        /// overrideName likewise falls back to the player's name.
        /// </summary>
        private GUID overridePortrait = GUID.Invalid;

        // Temp fields.
        private static readonly int AnimatorBoolActive = Animator.StringToHash("Active");

        /// <summary>
        /// Owned by this panel: replaced on every deck refresh and destroyed in OnDestroy, so only
        /// one instance exists at a time.
        /// </summary>
        private Material deckArtMaterialInstance;

        protected override void Awake()
        {
            base.Awake();

            if (XDebug.Verify(DeckButton != null))
            {
                // Looked up in Awake so the icon is ready before lateStart's first Refresh touches
                // it.
                DeckTagIcon = DeckButton.FindAnchorChild<Image>("TagIcon");
            }
        }

        protected override void OnDestroy()
        {
            // Runs before base.OnDestroy and is skipped when ClientController is already gone, for
            // example during teardown.
            cleanupHandlers();

            // Releases the material instance made by refreshEquippedDeck and clears the reference.
            GameObjectUtil.SafeDestroyMaterial(ref deckArtMaterialInstance);
            base.OnDestroy();
        }

        protected override void Start()
        {
            base.Start();
            if (XDebug.Verify(Portrait != null))
            {
                // The XButtons and the matching proxy buttons reach the same MainMenu2 methods,
                // ProfileClick and DeckClick.
                Portrait.SetClickAction(onClickPortrait);
            }

            if (XDebug.Verify(Deck != null))
            {
                Deck.SetClickAction(onClickDeck);
            }

            if (XDebug.Verify(MainMenu2.IsInstantiated))
            {
                ProxyButton.VerifySetButtonClickHandler(PortraitButton, () => { MainMenu2.Instance.ProfileClick(); });
                ProxyButton.VerifySetButtonClickHandler(DeckButton, () => { MainMenu2.Instance.DeckClick(); });
                ProxyButton.VerifySetButtonClickHandler(CollectionButton, () => { MainMenu2.Instance.CollectionMenuClick(); });
                ProxyButton.VerifySetButtonClickHandler(PlayButton, () => { MainMenu2.Instance.PlayMenuClick(); });
                ProxyButton.VerifySetButtonClickHandler(StoreButton, () => { MainMenu2.Instance.StoreMenuClick(); });
                ProxyButton.VerifySetButtonClickHandler(MissionsButton, () => { MainMenu2.Instance.QuestsMenuClick(); });
                ProxyButton.VerifySetButtonClickHandler(SocialButton, () => { MainMenu2.Instance.CommunityMenuClick(); });
            }

            // Subscription and the first Refresh are deferred to the coroutine, so no
            // ClientController events reach this panel during Start itself.
            StartCoroutine(lateStart());
        }

        public void RefreshMenuButtons()
        {
            bool portraitSelected = false;
            bool deckSelected = false;
            bool collectionSelected = false;
            bool playSelected = false;
            bool storeSelected = false;
            bool missionsSelected = false;
            bool socialSelected = false;

            // The checks run in a fixed priority order and only the first panel found on the stack
            // is marked. If both Store and Community are on the stack, for example, only Store is
            // highlighted.
            if (ClientController.Instance.PanelStack.Contains(EPanel.PlayerProfileMenu))
            {
                portraitSelected = true;
            }
            else if (ClientController.Instance.PanelStack.Contains(EPanel.DeckSelect))
            {
                deckSelected = true;
            }
            else if (ClientController.Instance.PanelStack.Contains(EPanel.CollectionMenu))
            {
                collectionSelected = true;
            }
            else if (ClientController.Instance.PanelStack.Contains(EPanel.PlayMenu))
            {
                playSelected = true;
            }
            else if (ClientController.Instance.PanelStack.Contains(EPanel.Store))
            {
                storeSelected = true;
            }
            else if (ClientController.Instance.PanelStack.Contains(EPanel.DailyMissions) || ClientController.Instance.PanelStack.Contains(EPanel.Achievements))
            {
                missionsSelected = true;
            }
            else if (ClientController.Instance.PanelStack.Contains(EPanel.Community))
            {
                socialSelected = true;
            }

            PortraitButton.SetButtonForceSelected(portraitSelected);
            DeckButton.SetButtonForceSelected(deckSelected);
            CollectionButton.SetButtonForceSelected(collectionSelected);

            // Play selection is shown through the animator's "Active" bool, and it is set only
            // while the play button is active and enabled.
            if (PlayButton.Instance.isActiveAndEnabled)
            {
                PlayButton.Instance.animator.SetBool(AnimatorBoolActive, playSelected);
            }

            StoreButton.SetButtonForceSelected(storeSelected);
            MissionsButton.SetButtonForceSelected(missionsSelected);
            SocialButton.SetButtonForceSelected(socialSelected);

            // Menu highlights and notification cues are always refreshed together.
            UpdateCues();
        }

        private void cleanupHandlers()
        {
            // Must mirror the registrations in lateStart, with the same handler delegates, or
            // handlers stay attached after the panel is destroyed.
            if (ClientController.IsInstantiated)
            {
                ClientController.Instance.UnregisterPropertyChangeHandler(Property.Experience, onExperienceChanged);
                ClientController.Instance.MessageHandler.Unregister(EMessage.SetEquippedDeck, onEquippedDeck);
                ClientController.Instance.MessageHandler.Unregister(EMessage.GuestAccountRegisterPending, onGuestAccountRegisterPending);
                ClientController.Instance.MessageHandler.Unregister(EMessage.JoinRanked, onJoinLeague);
                ClientController.Instance.MessageHandler.Unregister(EMessage.GetPlayerData, onGetPlayerData);
                ClientController.Instance.UnregisterPropertyChangeHandler(Property.RP, onRPChanged);
            }
        }

        private void onClickPortrait()
        {
            if (MainMenu2.IsInstantiated)
            {
                MainMenu2.Instance.ProfileClick();
            }
        }

        private void onClickDeck()
        {
            if (MainMenu2.IsInstantiated)
            {
                MainMenu2.Instance.DeckClick();
            }
        }

        // IEnumerators.
        private System.Collections.IEnumerator lateStart()
        {
            // Yields one fixed-update step before subscribing and refreshing.
            yield return TempObject.WaitForFixedUpdate;

            ClientController.Instance.RegisterPropertyChangeHandler(Property.Experience, onExperienceChanged);
            ClientController.Instance.MessageHandler.Register(EMessage.SetEquippedDeck, onEquippedDeck);
            ClientController.Instance.MessageHandler.Register(EMessage.GuestAccountRegisterPending, onGuestAccountRegisterPending);
            ClientController.Instance.MessageHandler.Register(EMessage.JoinRanked, onJoinLeague);
            ClientController.Instance.MessageHandler.Register(EMessage.GetPlayerData, onGetPlayerData);
            ClientController.Instance.RegisterPropertyChangeHandler(Property.RP, onRPChanged);

            // Populates the panel once, after subscription, so later changes arrive through the
            // handlers.
            Refresh();
        }

        private void onGetPlayerData(NetMessage untypedMessage)
        {
            // Ignored while the panel is inactive. Hidden panels are deactivated in OnMoveEnd, so
            // player data that arrives while hidden is not shown until another Refresh.
            if (this.ExistsInScene() && isActiveAndEnabled)
            {
                Refresh();
            }
        }

        private void onEquippedDeck(NetMessage untypedMessage)
        {
            // Only the deck section is redrawn, not the whole panel.
            if (XDebug.Verify(untypedMessage is SetEquippedDeckMessage))
            {
                refreshEquippedDeck();
            }
        }

        private void onGuestAccountRegisterPending(NetMessage untypedMessage)
        {
            if (XDebug.Verify(untypedMessage is GuestAccountRegisterPendingMessage))
            {
                Refresh();
            }
        }

        private void onJoinLeague(NetMessage untypedMessage)
        {
            // Joining a league redraws the rank only when the message carries a valid league id.
            if (untypedMessage is JoinLeague_FeCl message && message.League != DBID.Invalid)
            {
                updateRanking();
            }
        }

        private void onRPChanged(Property property, int value)
        {
            updateRanking();
        }

        private void onMmrChanged(Property property, int value)
        {
        }

        /// <summary>
        /// Replaces the shown name and portrait until called again. Passing null and GUID.Invalid
        /// brings back the player's own values.
        /// </summary>
        public void SetOverride(string name, GUID portrait)
        {
            overrideName = name;
            overridePortrait = portrait;
            if (XDebug.Verify(Portrait != null))
            {
                // The portrait button is made non-interactable whenever ClientController reports
                // IsMob.
                Portrait.Interactable = !ClientController.Instance.IsMob;
            }
            Refresh();
        }

        private void onExperienceChanged(Property property, int value)
        {
            if (XDebug.Verify(Experience != null))
            {
                // The n0 format adds group separators and no decimals; 12345 becomes "12,345"
                // under an en-US culture.
                Experience.text = string.Format("{0:n0}", ClientController.Instance.Experience);
            }

            if (XDebug.Verify(Level != null))
            {
                Level.text = ClientController.Instance.PlayerLevel.ToString();
            }
        }

        /// <summary>
        /// Rebuilds every section from ClientController. Callers include lateStart, the message
        /// handlers and SetOverride.
        /// </summary>
        public void Refresh()
        {
            // Button interactability is set before the player-data check, so Play stays disabled
            // until player data arrives while the other sections keep their old text.
            ProxyButton.VerifySetButtonInteractable(CollectionButton, MainMenu2.Instance.CollectionMenuValidateEnabled());
            ProxyButton.VerifySetButtonInteractable(PlayButton, ClientController.Instance.HasPlayerData);
            ProxyButton.VerifySetButtonInteractable(MissionsButton, MainMenu2.Instance.QuestsMenuValidateEnabled());
            ProxyButton.VerifySetButtonInteractable(StoreButton, MainMenu2.StoreMenuValidateEnabled());

            if (!ClientController.Instance.HasPlayerData)
            {
                return;
            }

            int level = ClientController.Instance.PlayerLevel;
            int experience = ClientController.Instance.Experience;
            int relicSlots = 0;
            int artifactSlots = 0;

            // If the level has no table entry, both slot counts stay 0.
            var data = MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(level);
            if (data != null)
            {
                relicSlots = data.RelicSlots;
                artifactSlots = data.ArtifactSlots;
            }

            float expLimitRatio = 0f;
            // The bar fraction stays 0, giving an empty bar, when IsMob is set or the player is
            // already at max level.
            if (!ClientController.Instance.IsMob && (level < MTSingleton<WorldDatabase>.Instance.MaxPlayerLevel))
            {
                var nextLevelData = MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(level + 1);
                if (XDebug.Verify(nextLevelData != null))
                {
                    // Progress within the current level. With this level at 1000, the next at 1500
                    // and 1250 experience, delta is 250, range is 500 and the ratio is 0.5,
                    // clamped to [0, 1].
                    var delta = experience - data.Experience;
                    var range = nextLevelData.Experience - data.Experience;
                    expLimitRatio = XMath.Clamp((float) delta / range, 0f, 1f);
                }
            }

            // The override portrait wins over the account portrait whenever it is valid.
            GUID portrait = overridePortrait != GUID.Invalid ? overridePortrait : ClientController.Instance.Portrait;
            MainMenu2.InitializePortrait(PortraitArt, portrait, PortraitAspectRatio);
            if (XDebug.Verify(PortraitButton != null))
            {
                PortraitButton.SetArtMaterial(null, portrait, PortraitAspectRatio);
            }

            if (XDebug.Verify(Name != null))
            {
                Name.text = (overrideName != null) ? overrideName : ClientController.Instance.PlayerName;
            }

            if (XDebug.Verify(Level != null))
            {
                Level.text = level.ToString();
            }

            if (XDebug.Verify(Experience != null))
            {
                Experience.text = string.Format(string.Format("{0:n0}", experience));
            }

            if (XDebug.Verify(ExperienceBar != null && (ExperienceFrame != null)))
            {
                // The bar's x offset is treated as an inset on both sides. With x = 4 and a
                // 208-wide frame, the usable width is 200, so a ratio of 0.5 gives a width of 100
                // after XMath.Round with 1f.
                var fullBarWidth = (ExperienceBar.AnchoredPosition.x * 2);
                var maxBarWidth = ExperienceFrame.Width - fullBarWidth;
                // A frame narrower than both insets together leaves the bar width unchanged.
                if (XDebug.Verify(maxBarWidth > 0f))
                {
                    ExperienceBar.Width = XMath.Round(expLimitRatio * maxBarWidth, 1f);
                }
            }

            updateRanking();

            if (XDebug.Verify(RelicSlots != null))
            {
                RelicSlots.text = relicSlots.ToString();
            }

            if (XDebug.Verify(ArtifactSlots != null))
            {
                ArtifactSlots.text = artifactSlots.ToString();
            }

            refreshEquippedDeck();

            UpdateCues();

            // Buffet panels are refreshed only while shown, so they pick up the new player data at
            // the same time as this panel.
            if (XBandPanel<PlayBuffetPanel>.IsInstantiated && XBandPanel<PlayBuffetPanel>.Instance.PanelShown)
            {
                XBandPanel<PlayBuffetPanel>.Instance.Refresh();
            }

            if (XBandPanel<CollectionBuffetPanel>.IsInstantiated && XBandPanel<CollectionBuffetPanel>.Instance.PanelShown)
            {
                XBandPanel<CollectionBuffetPanel>.Instance.Refresh();
            }
        }

        private void updateRanking()
        {
            var rankingSystem = ClientController.Instance.Ranking;
            // Verify covers only the UI references. A null ranking system skips the update
            // silently, with no debug assert.
            if (XDebug.Verify(RankPanel != null && RankPointsPanel != null && Rank != null && RankPoints != null && RankPointsBar != null) && rankingSystem != null)
            {
                var currentSeason = ClientController.Instance.CurrentSeason;
                bool hasRanking = ClientController.Instance.RankedModeUnlocked && rankingSystem.HasRanking(currentSeason);
                // Rank and points panels are shown only when ranked mode is unlocked and the
                // player has a ranking this season. The texts are still written while the panels
                // are hidden.
                RankPanel.gameObject.SetActive(hasRanking);
                RankPointsPanel.gameObject.SetActive(hasRanking);
                Rank.text = rankingSystem.GetRankCode(currentSeason);

                var rankTier = rankingSystem.GetRankTier(currentSeason);
                Rank.color = Ranking.GetRankColor(rankTier);
                RankPoints.text = Ranking.GetRankPointsShort(rankingSystem, currentSeason);
            }
        }

        private void refreshEquippedDeck()
        {
            // Defaults for when nothing is equipped: empty name, not legal, and the art falls back
            // to Globals.NewDeckArt below.
            string deckName = "";
            bool legal = false;
            var deckArt = GUID.Invalid;

            var deckDigest = ClientController.Instance.EquippedDigest;
            if (deckDigest != null)
            {
                // IsMob always counts as legal. Otherwise the deck must be standard-legal and not
                // phantom.
                legal = ClientController.Instance.IsMob || (deckDigest.IsStandardLegal && !deckDigest.IsPhantom);
                deckName = deckDigest.Name;
                deckArt = deckDigest.Art;
            }

            if (deckArt == GUID.Invalid)
            {
                deckArt = Globals.NewDeckArt;
            }

            if (XDebug.Verify(DeckName != null))
            {
                DeckName.text = deckName ?? "";
                DeckName.color = legal ? LegalDeckNameColor : InvalidDeckNameColor;
            }

            if (XDebug.Verify(DeckTagIcon != null))
            {
                // The tag icon shows only for an equipped deck marked as featured.
                DeckTagIcon.SetGameObjectActive(deckDigest != null && deckDigest.IsFeatured);
            }

            if (XDebug.Verify(DeckArt != null))
            {
                // If the texture fails to load, the previous texture and material stay on DeckArt.
                Texture2D deckArtTexture = CardUtil.LoadTexture(deckArt, ArtTextureQuality.Default);
                if (XDebug.Verify(deckArtTexture != null))
                {
                    DeckArt.texture = deckArtTexture;

                    // Recreate the material each time, otherwise whichever changed the values last hijacks this material.
                    GameObjectUtil.SafeDestroyMaterial(ref deckArtMaterialInstance);
                    // Instantiated from the legal or the invalid template, so offset and scale can
                    // be set per panel without changing the shared asset.
                    deckArtMaterialInstance = Instantiate(legal ? LegalDeckArtMaterial : InvalidDeckArtMaterial);
                    ArtDatabase.Instance.SetMaterialOffsetScale(deckArtMaterialInstance, deckArtTexture, deckArt, GameDatabase.Instance.uiData.DeckArtAspectRatio);

                    DeckArt.material = deckArtMaterialInstance;
                    // Resets the tint to white so the material alone sets the look.
                    DeckArt.color = Color.white;
                }
            }

            if (XDebug.Verify(DeckButton != null))
            {
                DeckButton.SetHighlightArtTexture(deckArt, GameDatabase.Instance.uiData.DeckArtAspectRatio);
                // The deck proxy button gets the shared template material and the same deck art,
                // aspect ratio and name as the panel.
                DeckButton.SetArtMaterial(legal ? LegalDeckArtMaterial : InvalidDeckArtMaterial, deckArt, GameDatabase.Instance.uiData.DeckArtAspectRatio);
                DeckButton.Text = deckName;
            }
        }

        public void UpdateCues()
        {
            // Each cue flag comes from the matching MainMenu2 query. Cues are re-read on every
            // call, not cached.
            PortraitButton.SetCueEnabled(MainMenu2.Instance.ProfileHasCue());
            DeckButton.SetCueEnabled(MainMenu2.Instance.DecksHasCue());
            CollectionButton.SetCueEnabled(MainMenu2.Instance.CollectionsHasCue());
            StoreButton.SetCueEnabled(MainMenu2.Instance.StoreHasCue());
            MissionsButton.SetCueEnabled(MainMenu2.Instance.QuestsHasCue());
            SocialButton.SetCueEnabled(MainMenu2.Instance.SocialHasChallengeCue());
        }

        private void slideInOut(bool immediate, RectTransform target, RectTransform origin, float time)
        {
            // When immediate is set, the panel snaps straight to the target. Otherwise target,
            // origin and duration go to the base MoveTo.
            if (XDebug.Verify(target != null && origin != null))
            {
                if (immediate)
                {
                    AnchoredPosition = target.anchoredPosition;
                }
                else
                {
                    MoveTo(target.anchoredPosition, origin.anchoredPosition, time);
                }
            }
        }

        // XPanel interface.

        public override void Hide(bool immediate = false)
        {
            // The hiding flag makes repeated Hide calls do nothing until Show clears it.
            if (!hiding)
            {
                hiding = true;

                // Releases the MainMenu modal state held by this panel before sliding out.
                ModalStates.Instance.Clear(ModalState.MainMenu, this);

                slideInOut(immediate, OutTarget, InTarget, MoveTime);
            }
        }

        public override void Show(bool immediate = false)
        {
            // Show acts only after a Hide, because hiding starts false.
            if (hiding)
            {
                // Without player data Show returns early and leaves hiding set, so a later Show
                // can still succeed.
                if (!ClientController.Instance.HasPlayerData)
                {
                    return;
                }

                hiding = false;

                // Reactivated first because OnMoveEnd deactivated the object after the last hide.
                gameObject.SetActive(true);

                slideInOut(immediate, InTarget, OutTarget, MoveTime);
            }
        }

        /// <summary>
        /// Steps backward through the ring Portrait, Deck, Collection, Play, Store, Missions,
        /// Social, wrapping from Portrait to Social. Play is detected by its animator bool, and if
        /// nothing is selected it clicks Play.
        /// </summary>
        private void onPageLeft()
        {
            if (PortraitButton.IsForceSelected)
            {
                SocialButton.Instance.Click();
            }
            else if (DeckButton.IsForceSelected)
            {
                PortraitButton.Instance.Click();
            }
            else if (CollectionButton.IsForceSelected)
            {
                DeckButton.Instance.Click();
            }
            else if (PlayButton.Instance.animator.GetBool(AnimatorBoolActive))
            {
                CollectionButton.Instance.Click();
            }
            else if (StoreButton.IsForceSelected)
            {
                PlayButton.Instance.Click();
            }
            else if (MissionsButton.IsForceSelected)
            {
                StoreButton.Instance.Click();
            }
            else if (SocialButton.IsForceSelected)
            {
                MissionsButton.Instance.Click();
            }
            else
            {
                PlayButton.Instance.Click();
            }
        }

        /// <summary>
        /// Mirror of onPageLeft: steps forward through the same ring, wrapping from Social to
        /// Portrait, and falls back to Play.
        /// </summary>
        private void onPageRight()
        {
            if (PortraitButton.IsForceSelected)
            {
                DeckButton.Instance.Click();
            }
            else if (DeckButton.IsForceSelected)
            {
                CollectionButton.Instance.Click();
            }
            else if (CollectionButton.IsForceSelected)
            {
                PlayButton.Instance.Click();
            }
            else if (PlayButton.Instance.animator.GetBool(AnimatorBoolActive))
            {
                StoreButton.Instance.Click();
            }
            else if (StoreButton.IsForceSelected)
            {
                MissionsButton.Instance.Click();
            }
            else if (MissionsButton.IsForceSelected)
            {
                SocialButton.Instance.Click();
            }
            else if (SocialButton.IsForceSelected)
            {
                PortraitButton.Instance.Click();
            }
            else
            {
                PlayButton.Instance.Click();
            }
        }

        public override void OnMoveEnd()
        {
            base.OnMoveEnd();

            // A finished hide deactivates the object, while a finished show fires the main menu
            // animator's "Boop" trigger.
            if (hiding)
            {
                gameObject.SetActive(false);
            }
            else
            {
                if (XDebug.Verify(MainMenuAnimator != null))
                {
                    MainMenuAnimator.SetTrigger("Boop");
                }
            }
        }
    }
}

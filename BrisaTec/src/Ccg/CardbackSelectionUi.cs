/*
 * Runs a picker for one part of a card back, either the background material or the trim, and shows
 * the chosen result in a preview slug. Show or the private SelectCardbackType sets the part being
 * edited, and initSlugs rebuilds the scroll view. It adds a "None" entry first, then the player's
 * unlocked card backs of that type, then the locked visible ones. Each entry starts from
 * currentCardback and swaps in only the edited part. Picking an unlocked entry in the scroll view
 * calls onSelect, which stores that combination, refreshes the favorite toggle and updates the
 * preview. Turning the favorite toggle sends the choice to the server and waits for the reply
 * before allowing another change.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class CardbackSelectionUi : MonoBehaviour
    {
        public CardbackScrollView ScrollView;
        public CardbackSlug CardbackSlugPrefab;

        public CardbackSlug PreviewSlug;

        public LerpToggleCanvasGroup FavoriteCanvasToggle;
        public BrisaTec.Util.XToggle FavoriteToggle;
        public UnityEngine.UI.Text FavoriteText;

        /// <summary>
        /// This class creates the list and hands it to ScrollView.Init but never adds to it itself,
        /// so the index lookup in initSlugs depends on the scroll view keeping it filled.
        /// </summary>
        private List<CardbackSlug> cardbackSlugs = new List<CardbackSlug>();

        private DeckCardback currentCardback;

        private CardbackType currentCardbackType;

        /// <summary>
        /// Show calls Start directly, and Unity also calls it, so this flag makes sure the scroll
        /// view is set up and onSelect is subscribed only once.
        /// </summary>
        private bool started;

        private void Start()
        {
            if (!started)
            {
                if (XDebug.Verify(ScrollView != null))
                {
                    ScrollView.AutoSelectOnScroll = true;
                    ScrollView.Init(cardbackSlugs);
                    ScrollView.OnSelect += onSelect;
                }

                if (XDebug.Verify(FavoriteCanvasToggle != null))
                {
                    MonoBehaviourUtil.SetGameObjectActive(FavoriteCanvasToggle, true);
                }

                started = true;
            }
        }

        public void SetSelectedCardback(DeckCardback cardback)
        {
            currentCardback = cardback;
            if (XDebug.Verify(PreviewSlug != null))
            {
                PreviewSlug.SetCardback(currentCardback);
            }
        }

        public void Update()
        {
        }

        public DeckCardback SelectedCardback
        {
            get { return currentCardback; }
        }

        public void Show(CardbackType selectionType)
        {
            Start();

            currentCardbackType = selectionType;

            initSlugs(true);

            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
            ScrollView.Clear();
            if (XDebug.Verify(FavoriteCanvasToggle != null))
            {
                FavoriteCanvasToggle.IsOn = false;
            }
        }

        /// <summary>
        /// Changing the part type rebuilds every entry, because each entry's look depends on which
        /// part is being swapped.
        /// </summary>
        private void SelectCardbackType(CardbackType type)
        {
            currentCardbackType = type;

            initSlugs(true);
        }

        private void addCardbackSlugToScrollView(GUID guid, bool unlocked)
        {
            CardbackSlug slug = ScrollView.AddSlug(CardbackSlugPrefab);

            if (XDebug.Verify(slug != null))
            {
                // The entry keeps the other part of currentCardback and takes guid only for the
                // part being edited, so each entry previews the full combination.
                DeckCardback cardback = currentCardback;
                switch (currentCardbackType)
                {
                    case CardbackType.Background:
                        cardback.CardbackBackground = guid;
                        break;

                    case CardbackType.Trim:
                        cardback.CardbackTrim = guid;
                        break;
                }

                slug.Init(cardback, unlocked);
            }
        }

        private void updateFavoriteButtonState()
        {
            // True when the selected value for the edited part matches the player's stored
            // favorite for that part.
            bool isCurrentCardFavoriteTag =
                (currentCardbackType == CardbackType.Background &&
                 currentCardback.CardbackBackground == ClientController.Instance.FavoriteCardback.CardbackBackground) ||
                (currentCardbackType == CardbackType.Trim &&
                 currentCardback.CardbackTrim == ClientController.Instance.FavoriteCardback.CardbackTrim);
            // The toggle is hidden only when the selection already is the favorite and that
            // favorite is GUID.Invalid, for example when "None" is selected and no favorite is
            // set. In every other case it is shown.
            bool toggleOn = isCurrentCardFavoriteTag
                ? ((currentCardbackType == CardbackType.Background && currentCardback.CardbackBackground != GUID.Invalid) ||
                   (currentCardbackType == CardbackType.Trim && currentCardback.CardbackTrim != GUID.Invalid))
                : true;

            if (XDebug.Verify(FavoriteCanvasToggle != null))
            {
                MonoBehaviourUtil.SetGameObjectActive(FavoriteCanvasToggle, true);
                FavoriteCanvasToggle.IsOn = toggleOn;
            }

            if (toggleOn)
            {
                if (XDebug.Verify(FavoriteToggle != null))
                {
                    // The listener is removed while isOn is set from code, so this change does not
                    // reach onCardbackFavoriteToggle and send a message to the server.
                    FavoriteToggle.onValueChanged.RemoveListener(onCardbackFavoriteToggle);
                    FavoriteToggle.isOn = isCurrentCardFavoriteTag;
                    FavoriteToggle.onValueChanged.AddListener(onCardbackFavoriteToggle);
                }
            }

            if (currentCardbackType == CardbackType.Background)
            {
                UITextUtility.VerifySetText(FavoriteText, Localization.Get("FavoriteCardbackMaterial"));
            }
            else if (currentCardbackType == CardbackType.Trim)
            {
                UITextUtility.VerifySetText(FavoriteText, Localization.Get("FavoriteCardbackTrim"));
            }
        }

        private void onCardbackFavoriteToggle(bool value)
        {
            // The toggle stays disabled until the server's reply handler below re-enables it,
            // which stops a second request from being sent while one is still waiting.
            FavoriteToggle.interactable = false;

            // Event handler
            ulong token = ClientController.Instance.RegisterMessageHandler(
                this,
                (NetMessage umsg, ResponseTable.CallbackContext tok) =>
                {
                    FavoriteToggle.interactable = true;

                    SetOptionMessage typed = umsg as SetOptionMessage;
                    if (XDebug.Verify(typed != null))
                    {
                        if (XDebug.Verify(!string.IsNullOrEmpty(typed.Option)))
                        {
                            if (XDebug.Verify(string.Compare(typed.Option, "favcardbackmaterial") == 0 || string.Compare(typed.Option, "favcardbacktrim") == 0))
                            {
                                // The reply is checked against the two option names this class
                                // sends before the toggle is refreshed from ClientController's
                                // favorite data.
                                updateFavoriteButtonState();
                            }
                        }

                    }
                });
            if (!ClientController.Instance.IsStandAlone)
            {
                switch (currentCardbackType)
                {
                    case CardbackType.Background:
                        {
                            // Turning the toggle off sends GUID.Invalid, which clears the favorite
                            // instead of naming a card back.
                            GUID guid = value ? currentCardback.CardbackBackground : GUID.Invalid;
                            ClientController.Instance.Send(
                                new SetOptionMessage(token, "favcardbackmaterial", (long)guid.value));
                        }
                        break;

                    case CardbackType.Trim:
                        {
                            GUID guid = value ? currentCardback.CardbackTrim : GUID.Invalid;

                            ClientController.Instance.Send(
                                new SetOptionMessage(token, "favcardbacktrim", (long)guid.value));
                        }
                        break;
                }
            }

        }

        /// <summary>
        /// This list ignores the Hidden flag, so a hidden card back still appears once the player
        /// has unlocked it.
        /// </summary>
        public static List<GUID> GetVisibleUnlockedCardbacks(CardbackType type)
        {
            List<GUID> unlockedList = new List<GUID>();
            IList<CardbackData> cardbacks = MTSingleton<WorldDatabase>.Instance.GetCardbacks().Data;
            foreach (CardbackData card in cardbacks)
            {
                if (card.Type == type && ClientController.Instance.PlayerData.UnlockedCardbacks.Contains(card.Guid))
                {
                    unlockedList.Add(card.Guid);
                }
            }

            return unlockedList;
        }

        /// <summary>
        /// Locked entries are listed only when they are not hidden, so hidden card backs appear
        /// only after they are unlocked.
        /// </summary>
        public static List<GUID> GetVisibleLockedCardbacks(CardbackType type)
        {
            List<GUID> lockedList = new List<GUID>();
            IList<CardbackData> cardbacks = MTSingleton<WorldDatabase>.Instance.GetCardbacks().Data;
            foreach (CardbackData card in cardbacks)
            {
                if (card.Type == type && card.Hidden == false && ClientController.Instance.PlayerData.UnlockedCardbacks.Contains(card.Guid) == false)
                {
                    lockedList.Add(card.Guid);
                }
            }

            return lockedList;
        }

        private void initSlugs(bool scrollToCurrent = true)
        {
            // The "None" entry is always added first, so it sits at index 0 ahead of any unlocked
            // or locked entry.
            ScrollView.Clear();

            // Add 'None' slug first
            CardbackSlug slug = ScrollView.AddSlug(CardbackSlugPrefab);

            if (XDebug.Verify(slug != null))
            {
                DeckCardback cardback = currentCardback;

                switch (currentCardbackType)
                {
                    case CardbackType.Background:
                        cardback.CardbackBackground = GUID.Invalid;
                        break;

                    case CardbackType.Trim:
                        cardback.CardbackTrim = GUID.Invalid;
                        break;
                }

                slug.Init(cardback, true);
            }

            // Shared by both loops, so a GUID is added once even if it appears more than once in
            // the database, and the unlocked entry comes before any locked one.
            HashSet<GUID> visibleAskedForGuids = new HashSet<GUID>();

            // Do unlocked first:
            foreach (GUID guid in GetVisibleUnlockedCardbacks(currentCardbackType))
            {
                if (visibleAskedForGuids.Contains(guid) == false)
                {
                    visibleAskedForGuids.Add(guid);

                    addCardbackSlugToScrollView(guid, true);
                }
            }

            // Now do the locked show:
            foreach (GUID guid in GetVisibleLockedCardbacks(currentCardbackType))
            {
                if (visibleAskedForGuids.Contains(guid) == false)
                {
                    visibleAskedForGuids.Add(guid);

                    addCardbackSlugToScrollView(guid, false);
                }
            }

            // The index is -1 when no entry equals currentCardback. In that case the view is shown
            // without snapping.
            int currentCardbackIndex = cardbackSlugs.FindIndex(entry => entry.Cardback.Equals(currentCardback));

            ScrollView.Show(true);
            if (scrollToCurrent && currentCardbackIndex >= 0)
            {
                ScrollView.SnapTo(currentCardbackIndex);
            }
        }

        private void onSelect()
        {
            CardbackSlug currentSlug = ScrollView.CurrentSlug;

            // Scrolling onto a locked entry changes nothing, so the stored selection and the
            // preview keep the last unlocked choice.
            if (currentSlug != null && !currentSlug.IsLocked)
            {
                currentCardback = currentSlug.Cardback;
                updateFavoriteButtonState();

                if (XDebug.Verify(PreviewSlug != null))
                {
                    PreviewSlug.SetCardback(currentSlug.Cardback);
                }
            }
        }
    }
}

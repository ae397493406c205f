/*
 * Shows a panel next to a zoomed card with its set and rarity, lore, illustrator and a favourite
 * button, and optionally drives a crafting panel beneath it. Init clears the panel, stores the
 * card data, sets up the favourite button, fills the text, initialises the crafting panel and then
 * places both panels. Placement picks the left side of the card when it fits, otherwise the right
 * side, where the panel may be disabled so it does not cover the card's tooltips. Show, Hide and
 * FadeInOut drive the LerpToggle and the glow and pass the same call on to the crafting panel.
 * RepositionCardZoom moves the zoomed card when the card and two panels would not fit across the
 * canvas.
 */
namespace BrisaTec.Ccg
{
    using System;
    using System.Text;

    using BrisaTec.Util;

    using UnityEngine;
    using UnityEngine.UI;

    public class CardInfoPanel : XPanel, IRefreshText
    {
        #region "Inspector Fields"

        public Text SetAndRarityText;
        public Image SetAndRarityIcon;

        public Text LoreText;
        public Text IllustratorText;

        public LerpToggleBase LerpToggle;
        public CanvasGroup CanvasGroup;

        public Canvas Canvas;

        public float Margin;

        public TouchableBorder Glow;
        public Button FavoriteButton;
        public Sprite FavoriteOn;
        public Sprite FavoriteOff;

        #endregion "Inspector Fields"

        #region "Member Fields"

        /// <summary>
        /// Used as the size value in the rich-text size tags that formatLoreText writes, in pixels
        /// for the paragraph spacer.
        /// </summary>
        public int DefaultLoreFontSize = 20;
        public int DefaultLoreParagraphSpacing = 10;

        private CraftingPanel craftingPanel;
        private CardData cardData;

        #endregion "Member Fields"

        #region "Properties"

        public CraftingPanel CraftingPanel
        {
            get
            {
                return this.craftingPanel;
            }
        }

        /// <summary>
        /// Set by SetPositionsRelativeToCard and copied to the crafting panel.
        /// </summary>
        public bool OverlapsTooltips { get; set; }

        /// <summary>
        /// Controls what Show does: when false, Show fades the panel out instead of in, and
        /// FadeInOut refuses to fade in.
        /// </summary>
        public bool Enabled { get; set; }

        #endregion "Properties"

        #region "Methods"

        protected override void Start()
        {
            base.Start();

            // The assignment's result converts to bool, so Verify reports when no CanvasGroup is
            // on this object. Interactable depends on this field.
            XDebug.Verify(this.CanvasGroup = this.GetComponent<CanvasGroup>());
        }

        private string getRarityString(CardRarity rarity)
        {
            // Falls back to the "Rarity0" localization key when no rarity data is found.
            string rarityKey = "Rarity0";
            RarityData rarityData = WorldDatabase.Instance.GetRarityData(rarity);
            if (XDebug.Verify(rarityData != null))
            {
                rarityKey = rarityData.name;
            }
            return Localization.Get(rarityKey);
        }

        /// <summary>
        /// Cancels any pending completion callback before snapping the toggle to 0, so an earlier
        /// fade cannot reactivate or deactivate the panel later.
        /// </summary>
        public void Clear()
        {
            if (this.Glow != null)
            {
                this.Glow.gameObject.SetActive(false);
            }
            if (XDebug.Verify(this.LerpToggle != null))
            {
                this.LerpToggle.ClearOnLerpComplete();
                this.LerpToggle.SnapTo(0f);
            }
            this.gameObject.SetActive(false);
            if (this.CraftingPanel != null)
            {
                this.CraftingPanel.Clear();
            }
        }

        public void Init(EditorCard card, bool craftingMode, CraftingPanel craftingPanel, Action<EditorCard> updateFn)
        {
            if (!XDebug.Verify(card != null && card.CardData != null))
            {
                return;
            }

            // Clear runs before craftingPanel is replaced, so it clears the crafting panel from
            // the previous card.
            this.Clear();

            this.cardData = card.CardData;
            this.craftingPanel = craftingPanel;

            // Indexed by the rarity enum value, so raritySymbols needs an entry for every rarity.
            Sprite sprite = GameDatabase.Instance.uiData.raritySymbols[(int)this.cardData.rarity];
            if (XDebug.Verify(this.SetAndRarityIcon != null && sprite != null))
            {
                this.SetAndRarityIcon.sprite = sprite;
            }

            if (XDebug.Verify(this.FavoriteButton != null))
            {
                this.FavoriteButton.gameObject.SetActive(card.IsOwned);
                if (card.IsOwned)
                {
                    bool isFavorite = ClientController.Instance.FavoriteCard == card.Guid;
                    this.setFavoriteIcon(isFavorite);
                    // Listeners are removed first so repeated Init calls do not stack click
                    // handlers. A card that is already the favourite gets a disabled button with
                    // no listener.
                    this.FavoriteButton.onClick.RemoveAllListeners();
                    this.FavoriteButton.interactable = !isFavorite;
                    if (!isFavorite)
                    {
                        this.FavoriteButton.onClick.AddListener(() => this.onClickFavorite());
                    }
                }
            }

            this.RefreshText();

            if (craftingPanel != null)
            {
                craftingPanel.Init(this, card, updateFn);
            }

            this.SetPositionsRelativeToCard(card, craftingMode, craftingPanel);
        }

        private void setFavoriteIcon(bool isFavorite)
        {
            Image image = this.FavoriteButton.image;
            if (image != null)
            {
                image.sprite = isFavorite ? this.FavoriteOn : this.FavoriteOff;
            }
        }

        private void onClickFavorite()
        {
            // Ignores the click if there is no card or the card is already the favourite.
            if (!XDebug.Verify(this.cardData != null && ClientController.Instance.FavoriteCard != this.cardData.guid))
            {
                return;
            }

            // Avoid multiple clicks until we have a response
            this.FavoriteButton.interactable = false;
            this.FavoriteButton.onClick.RemoveAllListeners();

            // The reply handler turns the icon on only when the reply's "favcard" value matches
            // the current card, because the panel may have switched to another card since the
            // click. The button stays disabled afterwards.
            ulong tok = ClientController.Instance.RegisterMessageHandler(this, (umsg, token) =>
                {
                    SetOptionMessage msg = umsg as SetOptionMessage;
                    if (XDebug.Verify(msg != null && !string.IsNullOrEmpty(msg.Option) && string.Compare(msg.Option, "favcard") == 0))
                    {
                        GUID favCardGuid = new GUID((ulong)msg.Value);
                        if (XDebug.Verify(this.cardData != null) && this.cardData.guid == favCardGuid)
                        {
                            this.setFavoriteIcon(true);
                        }
                    }
                });

            if (!ClientController.Instance.IsStandAlone)
            {
                // The GUID is sent as a long and read back from the reply as a ulong. In
                // standalone mode nothing is sent.
                ClientController.Instance.Send(new SetOptionMessage(tok, "favcard", (long)this.cardData.guid.value));
            }
        }

        public void RefreshText()
        {
            if (this.cardData != null)
            {
                // card set and rarity on the card info panel
                string setAndRarity = Localization.Get("CardSetAndRarityFormat");
                string set = CardSetData.GetSetString(this.cardData.@set);
                string rarity = this.getRarityString(this.cardData.rarity);
                // Each text is replaced only when all of its parts resolved, otherwise the
                // previous text stays on screen; the illustrator text below follows the same rule.
                if (XDebug.Verify(this.SetAndRarityText != null && !string.IsNullOrEmpty(setAndRarity) && !string.IsNullOrEmpty(set) && !string.IsNullOrEmpty(rarity)))
                {
                    this.SetAndRarityText.text = string.Format(setAndRarity, set, rarity);
                }

                // lore on the card info panel
                if (XDebug.Verify(this.LoreText != null))
                {
                    this.LoreText.text = this.formatLoreText(this.cardData.lore);
                }

                // illustrator on the card info panel
                ArtData artData = ArtDatabase.Instance.GetArtDataFromFraming(this.cardData.art, this.cardData.name);
                string illustartedBy = Localization.Get("IllustratedBy");
                if (XDebug.Verify(this.IllustratorText != null && artData != null && !string.IsNullOrEmpty(illustartedBy)))
                {
                    string artistName = Localization.Get(artData.artist);
                    if (!string.IsNullOrEmpty(artistName))
                    {
                        this.IllustratorText.text = string.Format(illustartedBy, artistName);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps each line of text in a size tag and puts a small spacer line after each paragraph.
        /// For example, "A\n\nB" becomes &lt;size=20&gt;A&lt;/size&gt;, a spacer, a second spacer
        /// for the empty line, then &lt;size=20&gt;B&lt;/size&gt;. Text ending in a newline ends
        /// with a spacer and no further size block.
        /// </summary>
        private string formatLoreText(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }

            string loreText = Localization.Get(key);
            if (string.IsNullOrEmpty(loreText))
            {
                return "";
            }

            StringBuilder rootText = new StringBuilder();
            int startLength = 0;

            while (startLength < loreText.Length)
            {
                int newLineStart = loreText.IndexOf("\n", startLength);
                if (newLineStart < 0)
                {
                    // No more newlines
                    break;
                }

                if (newLineStart > startLength)
                {
                    // We have a paragraph
                    rootText.AppendFormat("<size={0}>", DefaultLoreFontSize);
                    rootText.Append(loreText.Substring(startLength, newLineStart - startLength));
                    rootText.AppendFormat("</size>\n<size={0}> </size>\n", DefaultLoreParagraphSpacing);
                }
                else
                {
                    // Trailing newlines tags in a row do not create new lines/paragraphs, so put a 10px
                    // tag to create the extra space we need
                    rootText.AppendFormat("<size={0}> </size>\n", DefaultLoreParagraphSpacing);
                }

                startLength = newLineStart + 1;
            }

            if (startLength < loreText.Length)
            {
                rootText.AppendFormat("<size={0}>", DefaultLoreFontSize);
                rootText.Append(loreText.Substring(startLength, loreText.Length - startLength));
                rootText.Append("</size>");
            }

            return rootText.ToString();
        }

        /// <summary>
        /// When disabled, the panel fades to off and deactivates itself only when the fade
        /// completes. The crafting panel gets the same Show call in both cases.
        /// </summary>
        public override void Show(bool immediate = false)
        {
            if (this.Enabled)
            {
                this.gameObject.SetActive(true);

                this.LerpToggle.ClearOnLerpComplete();
                this.LerpToggle.IsOn = true;
                if (this.Glow != null)
                {
                    this.Glow.gameObject.SetActive(true);
                }
            }
            else
            {
                // If any previous FadeInOut left stuff in disrepair...
                this.LerpToggle.ClearOnLerpComplete();

                this.LerpToggle.SetIsOnWithComplete(false, (sender, args) => this.gameObject.SetActive(false));
                if (this.Glow != null)
                {
                    this.Glow.gameObject.SetActive(false);
                }
            }

            if (this.CraftingPanel != null)
            {
                this.CraftingPanel.Show(immediate);
            }
        }

        public void FadeInOut(bool fadeIn)
        {
            // Dim only AFTER an earlier Show()
            if (!this.Enabled && fadeIn)
            {
                return;
            }

            // No static glow while we fade
            if (this.Glow != null)
            {
                // The glow follows fadeIn. Fading out leaves the GameObject active, unlike Hide.
                this.Glow.gameObject.SetActive(fadeIn);
            }

            if (XDebug.Verify(this.LerpToggle != null))
            {
                this.LerpToggle.IsOn = fadeIn;
            }

            if (this.CraftingPanel != null)
            {
                this.CraftingPanel.FadeInOut(fadeIn);
            }
        }

        public override void Hide(bool immediate = false)
        {
            if (this.Glow != null)
            {
                this.Glow.gameObject.SetActive(false);
            }

            if (XDebug.Verify(this.LerpToggle != null))
            {
                // Pending completion callbacks are cleared first. The immediate path then snaps
                // and deactivates at once, while the animated path deactivates when the fade
                // finishes.
                this.LerpToggle.ClearOnLerpComplete();
                if (immediate)
                {
                    this.LerpToggle.SnapTo(0f);
                    this.gameObject.SetActive(false);
                }
                else
                {
                    this.LerpToggle.SetIsOnWithComplete(false, (sender, args) => this.gameObject.SetActive(false));
                }
            }

            if (this.CraftingPanel != null)
            {
                this.CraftingPanel.Hide(immediate);
            }
        }

        public override bool Interactable
        {
            get
            {
                return this.CanvasGroup.interactable;
            }

            set
            {
                this.CanvasGroup.interactable = value;
            }
        }

        /// <summary>
        /// Mirrors TooltipCardCorner across x, scales it by the card's scale and rotates it to find
        /// the card's left edge on the canvas. The canvas origin is its centre, so its usable left
        /// limit is -width/2 + Margin. Example: card edge at x=-300 after spacing, Width 260,
        /// canvas 1000, Margin 20: -560 &lt; -480, so the panel goes on the right side.
        /// </summary>
        public void SetPositionsRelativeToCard(EditorCard card, bool craftingMode, CraftingPanel craftingPanel)
        {
            if (!XDebug.Verify(card != null))
            {
                return;
            }

            if (!XDebug.Verify(this.Canvas != null))
            {
                return;
            }

            RectTransform rect = this.Canvas.GetComponent<RectTransform>();
            if (!XDebug.Verify(rect != null))
            {
                return;
            }

            Vector3 corner = GameDatabase.Instance.uiData.TooltipCardCorner;
            float cardSpacing = GameDatabase.Instance.uiData.CardTooltipSpacingFullZoom;

            corner.Scale(card.transform.lossyScale);
            Vector2 cardLeft = WorldToCanvasPosition(card.transform.position + card.transform.rotation * new Vector3(-corner.x, corner.y, corner.z), this.Canvas) + new Vector2(-cardSpacing, 0f);

            float leftEdge = cardLeft.x - this.Width;
            float rectLeft = -rect.rect.width / 2f + this.Margin;

            this.OverlapsTooltips = false;
            this.Enabled = true;

            if (leftEdge >= rectLeft)
            {
                // Moves the panel's centre half its size left and down, so its top-right corner
                // meets the card's top-left corner.
                cardLeft += new Vector2(-this.Width / 2f, -this.Height / 2f);
                this.AnchoredPosition = cardLeft;
            }
            else
            {
                cardLeft = WorldToCanvasPosition(card.transform.position + card.transform.rotation * corner, this.Canvas) + new Vector2(cardSpacing, 0f);
                cardLeft += new Vector2(this.Width / 2f, -this.Height / 2f);
                this.AnchoredPosition = cardLeft;
                this.OverlapsTooltips = card.HasTooltipCollection;
                // On the right side the panel can cover the card's tooltip collection, so it stays
                // enabled only in crafting mode.
                this.Enabled = !this.OverlapsTooltips || craftingMode;
            }

            if (craftingPanel != null)
            {
                craftingPanel.OverlapsTooltips = this.OverlapsTooltips;
                craftingPanel.Enabled = this.Enabled;
                // Keeps the panel's x and places the crafting panel below it, separated by its
                // Spacing.
                craftingPanel.AnchoredPosition = cardLeft + new Vector2(0f, -this.Height / 2f - craftingPanel.Spacing - craftingPanel.Height / 2f);
            }
        }

        /// <summary>
        /// Returns false and leaves position alone when the card fits with one panel plus spacing
        /// and margin on each side. Example: canvas 1000, card 420, spacing 20, Width 260, Margin
        /// 20: 420 + 600 &gt; 1000, so the card is moved. totalWidth is 700, and the card's centre
        /// goes to x = -350 + 210 = -140, which centres the card and one right-hand panel.
        /// </summary>
        public bool RepositionCardZoom(ref Vector3 position, Quaternion rotation, Vector3 lossyScale)
        {
            if (!XDebug.Verify(this.Canvas != null))
            {
                return false;
            }
            RectTransform rect = this.Canvas.GetComponent<RectTransform>();
            if (!XDebug.Verify(rect != null))
            {
                return false;
            }
            Camera camera = this.Canvas.worldCamera;
            if (!XDebug.Verify(camera != null))
            {
                return false;
            }

            float cardSpacing = GameDatabase.Instance.uiData.CardTooltipSpacingFullZoom;

            Vector3 anchorCorner = GameDatabase.Instance.uiData.TooltipCardCorner;
            anchorCorner.Scale(lossyScale);
            Vector3 rightCorner = position + rotation * anchorCorner;
            Vector3 leftCorner = position + rotation * new Vector3(-anchorCorner.x, anchorCorner.y, anchorCorner.z);

            Vector2 cardRight = WorldToCanvasPosition(rightCorner, this.Canvas);
            Vector2 cardLeft = WorldToCanvasPosition(leftCorner, this.Canvas);
            float canvasCardWidth = cardRight.x - cardLeft.x;

            bool overflowed = canvasCardWidth + (cardSpacing + this.Width + this.Margin) * 2f > rect.rect.width;
            if (!overflowed)
            {
                return false;
            }

            float totalWidth = canvasCardWidth + cardSpacing + this.Width;

            Vector2 panelCanvasAnchor = WorldToCanvasPosition(position, this.Canvas);
            panelCanvasAnchor.x = -(totalWidth / 2f) + (canvasCardWidth / 2f);  // Canvas card is in the middle
            // The card's current distance from the camera is kept, so converting back to world
            // space changes only its x on screen; the canvas y is left as it was.
            float depth = (camera.transform.position - position).magnitude;

            position = CanvasToWorldPoint(panelCanvasAnchor, this.Canvas, depth);

            return true;
        }

        #endregion "Methods"
    }
}

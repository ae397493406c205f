/*
 * Draws one card row in the card tracker list and passes pointer events on it to the owning
 * CardTracker. UpdateData does the costly setup (name, cost, mana gems, rarity, burn colour, art
 * crop) only when it is given a different CardData. After that it refreshes graying, the count
 * label and the status pips on every call. The art uses a per-slug copy of the RawImage material,
 * so its offset, scale and grayscale can change without affecting other slugs; OnDestroy frees
 * that copy. Init must run before any pointer event, or the handlers just verify and return.
 */
namespace BrisaTec.Ccg
{
    using BrisaTec.Util;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    public class CardTrackerCardSlug :
        MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerClickHandler
    {
        /// <summary>
        /// Set by UpdateData and compared by reference to decide whether the card-specific visuals
        /// must be rebuilt.
        /// </summary>
        public CardData CardData { get; private set; }

        public RawImage Art;
        public Image BurnColor;
        public Image ManaGem;
        public Image Border;
        public Image Rarity;
        public Text ManaCost;
        public Text Name;
        public Text CardCount;

        /// <summary>
        /// Pip colours: available for unburnt copies, burnt for burnt copies, and unavailable for
        /// the remaining slots up to totalCount.
        /// </summary>
        public Color PipColorAvailable = Color.white;
        public Color PipColorBurnt = Color.white;
        public Color PipColorUnavailable = Color.white;
        public Color PipColorHidden = Color.white;
        public Color TextColorAvailable = Color.white;
        public Color TextColorUnavailable = Color.white;
        public List<Graphic> StatusPips = new List<Graphic>();

        /// <summary>
        /// Ratio read from the shared GameDatabase UI data and handed to CardUtil.GetSlugTexture to
        /// crop the art, so every slug uses the same value.
        /// </summary>
        public float ArtInverseAspectRatio => GlobalSingleton<GameDatabase>.Instance.uiData.SlugArtInverseAspectRatio;

        private CardTracker cardTracker;
        /// <summary>
        /// Pool of gem images whose first entry is the ManaGem template itself; clones are added as
        /// needed but never destroyed, only hidden.
        /// </summary>
        private List<Image> manaGems;
        /// <summary>
        /// Per-slug copy of the art material, created on the first rebuild and destroyed in
        /// OnDestroy.
        /// </summary>
        private Material artMaterialInstance;

        private void OnDestroy()
        {
            GameObjectUtil.SafeDestroyMaterial(ref this.artMaterialInstance);
        }

        public void Init(CardTracker cardTracker)
        {
            this.cardTracker = cardTracker;
        }

        /// <summary>
        /// gray dims the text, border and art; count is the number of copies shown, burnedCount how
        /// many of those are burnt, and totalCount how many pip slots are lit at all. Only the
        /// first block depends on which card is shown; the rest reruns on every call.
        /// </summary>
        public void UpdateData(CardData data, bool gray, uint count, uint burnedCount, uint totalCount)
        {
            //Fresh data
            if (this.CardData != data)
            {

                // Passing the same CardData instance again skips the whole rebuild below.
                this.CardData = data;
                if (XDebug.Verify(this.Name != null))
                {
                    this.Name.text = Localization.Get(this.CardData.name).ToUpper();
                }
                if (XDebug.Verify(this.ManaCost != null))
                {
                    this.ManaCost.text = this.CardData.ConvertedManaCost.ToString();
                }

                if (XDebug.Verify(this.ManaGem != null))
                {
                    //Generate extra mana gem objects if we need to
                    if (this.manaGems == null)
                    {
                        // The editor-placed ManaGem becomes the first pooled gem, so clones are
                        // only made from the second gem onward.
                        this.manaGems = new List<Image>();
                        this.manaGems.Add(this.ManaGem);
                    }
                    int totalGems = this.CardData.TotalGemCost;
                    if (totalGems <= 0)
                    {
                        foreach (Image ge in manaGems)
                        {
                            ge.gameObject.SetActive(false);
                        }
                    }
                    else
                    {
                        // Clones share the template's parent so the layout places them beside it.
                        // The pool only grows: a slug reused from a 5-gem card for a 2-gem card
                        // keeps 5 images and hides 3.
                        while (this.manaGems.Count < totalGems)
                        {
                            Image extraGem = GameObject.Instantiate(this.ManaGem, this.ManaGem.transform.parent);
                            this.manaGems.Add(extraGem);
                        }

                        //Apply sprites to the gem objects
                        int counter = 0;
                        // Gems are filled in mana type order, with each type repeated by its cost.
                        // Costs of 2 for type 0 and 1 for type 1 give gems 0 and 1 the type 0
                        // symbol and gem 2 the type 1 symbol.
                        for (int i = 0; i < ManaTypes.ManaTypeCount; ++i)
                        {
                            for (int j = 0; j < this.CardData.GetCost(i); ++j)
                            {
                                Image gem = this.manaGems[counter];
                                ++counter;
                                gem.sprite = GlobalSingleton<GameDatabase>.Instance.uiData.manaSymbols[i];
                                gem.gameObject.SetActive(true);
                            }
                        }
                        // Hides pooled gems left over from an earlier, more expensive card.
                        for (int i = counter; i < this.manaGems.Count; ++i)
                        {
                            this.manaGems[i].gameObject.SetActive(false);
                        }
                    }

                }

                if (XDebug.Verify(this.Rarity != null))
                {
                    // The rarity enum value indexes straight into the sprite array, so the array
                    // order must match the enum.
                    this.Rarity.sprite = GlobalSingleton<GameDatabase>.Instance.uiData.SlugRarityBar[(int)this.CardData.rarity];
                }

                // The burn enum likewise indexes the colour array directly.
                this.BurnColor.color = GlobalSingleton<GameDatabase>.Instance.uiData.BurnCircleColor[(int)this.CardData.burn];

                //Initialize the card art
                if (this.artMaterialInstance == null)
                {
                    //Instantiate the rawimage's material, as we're going to want to manipulate the properties on that particular material
                    this.artMaterialInstance = GameObject.Instantiate(this.Art.material);
                    // From here on the RawImage renders with the copy, so the offset and scale set
                    // below affect only this slug.
                    this.Art.material = this.artMaterialInstance;
                }
                // With an invalid slug, the previous texture and crop are left as they were.
                if (this.CardData.slug.IsValid)
                {
                    Texture2D tempTexture;
                    Vector2 offset;
                    Vector2 scale;
                    CardUtil.GetSlugTexture(this.CardData, ArtInverseAspectRatio, out tempTexture, out offset, out scale);

                    this.Art.texture = tempTexture;
                    this.Art.material.mainTextureOffset = offset;
                    this.Art.material.mainTextureScale = scale;
                }
            }

            //Standard updates that occur every time the card tracker opens

            if (XDebug.Verify(Name != null))
            {
                Name.color = gray ? TextColorUnavailable : TextColorAvailable;
            }

            // More copies than pip slots switches the display from pips to the numeric CardCount
            // label. For example, with 4 pips, a count of 5 shows "5" and hides every pip.
            long StatusPipCount = (StatusPips != null ? StatusPips.Count : 0);
            if (XDebug.Verify(CardCount != null))
            {
                CardCount.gameObject.SetActive(count > StatusPipCount);
                CardCount.text = count.ToString();
            }

            if (this.artMaterialInstance != null)
            {
                // Shader property on the material copy that switches the art to grayscale.
                this.artMaterialInstance.SetFloat("_Grayscale", (gray ? 1f : 0f));
            }

            //Stupid but necessary fix to a Unity shader bug, if the ghetto-toggling of renderers stops being necessary, this can be axed
            bool holder = this.Art.enabled;
            this.Art.enabled = false;
            this.Art.enabled = holder;


            if (XDebug.Verify(this.Border != null))
            {
                this.Border.color = gray ? Color.gray : Color.white;
            }

            //Pip status update behavior
            for (int i = 0; i < this.StatusPips.Count; ++i)
            {
                Graphic pip = this.StatusPips[i];
                if (!XDebug.Verify(pip != null))
                {
                    continue;
                }

                if (count > StatusPipCount)
                {
                    pip.gameObject.SetActive(false);
                    continue;
                }

                // Example with 4 pips, count 3, burnedCount 1 and totalCount 4: pips 0 and 1 are
                // available, pip 2 is burnt and pip 3 is unavailable. With totalCount 3, pip 3 is
                // hidden instead.
                if (i < (count - burnedCount))
                {
                    pip.gameObject.SetActive(true);
                    pip.color = PipColorAvailable;
                }
                else if (i < count)
                {
                    pip.gameObject.SetActive(true);
                    pip.color = PipColorBurnt;
                }
                else if (i < totalCount)
                {
                    pip.gameObject.SetActive(true);
                    pip.color = PipColorUnavailable;
                }
                else
                {
                    pip.gameObject.SetActive(false);
                }
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Hover, exit and click are all handled by the tracker, which receives this slug so it
            // knows which card is meant.
            if (!XDebug.Verify(this.cardTracker != null)) return;
            this.cardTracker.OnPointerEnter(this);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Exit events are ignored while no valid game exists, before the tracker is even
            // checked.
            if (!GameController.IsGameValid)
            {
                return;
            }

            if (!XDebug.Verify(this.cardTracker != null)) return;
            this.cardTracker.OnPointerExit(this);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (!XDebug.Verify(this.cardTracker != null)) return;
            this.cardTracker.OnPointerClick(this);
        }
    }
}

/*
 * Builds the collection section of the main menu as five buttons, one each for cards, packs,
 * portraits, paths and powers and the gallery, each of which calls its MainMenu2 action when
 * clicked. Hovering a button selects it, and selecting it puts that button's title and description
 * in the info panel. Show calls Refresh, which puts back the generic collection title and
 * description and updates each button's cue from MainMenu2.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    public class CollectionBuffetPanel : MainMenuBuffetPanel<CollectionBuffetPanel>
    {
        public Texture2D CardsArt;
        public Texture2D CardsHighlightArt;
        public Texture2D PacksArt;
        public Texture2D PacksHighlightArt;
        public Texture2D PortraitsArt;
        public Texture2D PortraitsHighlightArt;
        public Texture2D PathsPowersArt;
        public Texture2D PathsPowersHighlightArt;
        public Texture2D GalleryArt;
        public Texture2D GalleryHighlightArt;

        public TextMeshProUGUI InfoTitle;
        public TextMeshProUGUI InfoText;

        MainMenuProxyButton CardsButton;
        MainMenuProxyButton PacksButton;
        MainMenuProxyButton PortraitsButton;
        MainMenuProxyButton PathsPowersButton;
        MainMenuProxyButton GalleryButton;

        #region Monobehaviour Methods

        protected override void Awake()
        {
            base.Awake();

            CardsButton = addButton(() => { MainMenu2.Instance.CardsMenuClick(); }, "Menu_Cards", CardsArt, CardsHighlightArt, "MenuTooltip_Collection");
            
            PacksButton = addButton(() => { MainMenu2.Instance.PacksMenuClick(); }, "Menu_Packs", PacksArt, PacksHighlightArt, "MenuTooltip_Packs");
            // Whether packs can be opened is decided once here from PacksMenuValidateEnabled, not
            // on each Show.
            ProxyButton.VerifySetButtonInteractable(PacksButton, MainMenu2.PacksMenuValidateEnabled());

            PortraitsButton = addButton(() => { MainMenu2.Instance.ShowPanel(EPanel.PortraitSelect, false, null); }, "Menu_Portraits", PortraitsArt, PortraitsHighlightArt, "MenuTooltip_Portraits");
            
            PathsPowersButton = addButton(() => { MainMenu2.Instance.PathsPowersClick(); }, "Menu_PathsPowers", PathsPowersArt, PathsPowersHighlightArt, "MenuTooltip_PathsPowers");
            
            GalleryButton = addButton(() => { MainMenu2.Instance.GalleryMenuClick(); }, "Menu_Gallery", GalleryArt, GalleryHighlightArt, "MenuTooltip_Gallery");
        }

        #endregion

        #region Base Panel Overrides

        public override void Show(bool immediate = false, object param = null)
        {
            base.Show(immediate, param);
            Refresh();
        }

        #endregion

        MainMenuProxyButton addButton(UnityEngine.Events.UnityAction onClick, string label, Texture2D artTexture, Texture2D highlightTexture, string infoKey)
        {
            MainMenuProxyButton button = AddItem(onClick, label, artTexture, highlightTexture, "", new Color());
            // Hovering selects the nearest XButton above the hovered object, which fires the
            // select action below, so the mouse and selection navigation both update the info
            // panel.
            button.Instance.SetPointerEnterAction((PointerEventData args) => 
            { 
                XButton xButton = args.pointerEnter.GetComponentInParent<XButton>(); 
                if (xButton != null)
                {
                    EventSystem.current.SetSelectedGameObject(xButton.gameObject); 
                }
            });
            // The button label key doubles as the info title key.
            button.Instance.SetSelectAction((BaseEventData args) => { setInfoText(label, infoKey); } );
            return button;
        }

        

        void setInfoText(string titleKey, string infoKey)
        {
            UITextUtility.VerifySetText(InfoTitle, Localization.Get(titleKey));
            UITextUtility.VerifySetText(InfoText, Localization.Get(infoKey));
        }

        void updateCue(MainMenuProxyButton button, bool enableCue)
        {
            if (XDebug.Verify(button != null))
            {
                button.SetCueEnabled(enableCue);
            }
        }

        /// <summary>
        /// Overwrites whatever info a selected button last showed with the general collection text,
        /// then sets each button's cue from its MainMenu2 check.
        /// </summary>
        public void Refresh()
        {
            if (XDebug.Verify(InfoTitle != null))
            {
                InfoTitle.text = Localization.Get("Menu_CollectionTitle");
            }
            if (XDebug.Verify(InfoText != null))
            {
                InfoText.text = Localization.Get("Menu_CollectionDescription");
            }
            updateCue(CardsButton, MainMenu2.Instance.CardsHasCue());
            updateCue(PacksButton, MainMenu2.Instance.PacksHasCue());
            updateCue(PortraitsButton, MainMenu2.Instance.PortraitsHasCue());
            updateCue(PathsPowersButton, MainMenu2.Instance.PathsPowersHasCue());
            updateCue(GalleryButton, MainMenu2.Instance.GalleryHasCue());
        }
    }
}

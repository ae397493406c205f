/*
 * Fills a guide entry with a keyword's name, description and optional icon, and may show a footer
 * toggle for the linked ability's tooltip setting. The footer appears only when the ability GUID
 * is valid, player data is loaded, the player level is at least 10 and the ability has a non-empty
 * tooltip. The toggle reads and writes the per-ability ShowAbilityTooltip setting on the client
 * controller. Visibility is recomputed in Init and on each enable, so a level change takes effect
 * when the entry is re-enabled.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec;
using BrisaTec.Util;
using TMPro;

namespace BrisaTec.Ccg {
    public class GuideKeywordEntry : MonoBehaviour
    {
        public TMPro.TMP_Text Name;
        public TMPro.TMP_Text Description;
        // icon is optional
        public UnityEngine.UI.Image Icon;
        public RectTransform Footer;
        public ProxyToggle Toggle;
        public MouseOver MouseOver;

        GUID abilityGuid;

        public void Init(string name, string description, Sprite icon, GUID abilityGuid) {
            this.abilityGuid = abilityGuid;
            // An empty name or description leaves the existing text unchanged.
            if(XDebug.Verify(Name != null && !string.IsNullOrEmpty(name))) {
                Name.text = name;
            }
            if (XDebug.Verify(Description != null && !string.IsNullOrEmpty(description))) {
                Description.text = description;
            }
            if (XDebug.Verify(Icon != null)) {
                Icon.sprite = icon;
                // A null icon hides the image instead of showing an empty sprite.
                Icon.enabled = Icon.sprite != null;
            }
            refreshToggle();
        }

        void refreshToggle() {
            if(XDebug.Verify(Footer != null)) {
                bool visible = false;
                // Invalid GUID or missing player data leaves visible false, so the footer is
                // hidden.
                if(abilityGuid != GUID.Invalid) {
                    if(GlobalSingleton<ClientController>.IsInstantiated &&
                        GlobalSingleton<ClientController>.Instance.HasPlayerData &&
                        GlobalSingleton<ClientController>.Instance.PlayerLevel >= 10) {
                        CardAbilityData cad = MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData(abilityGuid);
                        if(XDebug.Verify(cad != null)) {
                            visible = !string.IsNullOrEmpty(cad.tooltip);
                        }
                    }
                }
                MonoBehaviourUtil.SetGameObjectActive(Footer, visible);
                if(visible) {
                    if(XDebug.Verify(Toggle != null)) {
                        // The toggle starts from the saved setting, and the value-changed handler
                        // is registered again on every refresh.
                        Toggle.isOn = GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(abilityGuid);
                        Toggle.SetValueChanged(onClickToggle);
                    }
                    if(XDebug.Verify(MouseOver != null)) {
                        MouseOver.PopulateValues = setToggleMouseOver;
                    }
                }
            }
        }

        void OnEnable() {
            refreshToggle();
        }

        void onClickToggle(bool value) {
            GlobalSingleton<ClientController>.Instance.SetShowAbilityTooltip(abilityGuid, value);
        }

        void setToggleMouseOver(UITooltip tooltip) {
            if(tooltip != null) {
                // Shows the localized MouseOverString centred; nothing is set when no tooltip is
                // supplied.
                if(XDebug.Verify(!string.IsNullOrEmpty(MouseOver.MouseOverString))) {
                    tooltip.SetValues(Localization.Get(MouseOver.MouseOverString), TextAnchor.MiddleCenter);
                }
            }
        }
    }
}

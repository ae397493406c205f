/*
 * Entry panel for brawl matches. Show enables interaction, points the play button at starting or
 * continuing a brawl depending on whether one is in progress, hides the cancel button, and builds
 * the rules text from a rewards preview. Both button actions first pass through
 * ShowCoinLimitWarningIfNeeded, and the panel is disabled and the match started or continued only
 * when its callback reports true. After a saved game is continued, the play button is set up again
 * through the completion callback.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class BrawlPanel : XBandPanel<BrawlPanel>
    {
        public ProxyButton OkButton;                // public accessed
        public ProxyButton CancelButton;            // public accessed

        public Text Rules;

        public override void Show( bool immediate = false, object param = null )
        {
            base.Show( immediate, param );
            Interactable = true;
            initPlayButton();
            MonoBehaviourUtil.SetGameObjectActive( CancelButton, false );
            updateRulesText();
        }

        private void updateRulesText()
        {
            if( XDebug.Verify( Rules != null ) )
            {
                var gs = MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings.GameSettings;
                // Only dailyWins, tricklingUntilWon, coinReward, emblemReward and packReward feed
                // the text; gs supplies the daily win reward count.
                BaseGameMode.GetRewardsPreview( MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, MatchType.Brawl, GlobalSingleton<ClientController>.Instance.PlayerData, true, out var dailyWins, out var tricklingUntilWon, out var coinReward, out var emblemReward, out var packReward );

                var uiData = GameDatabase.UiData;
                // The daily-wins figure uses the highlight colour while tricklingUntilWon is set,
                // and the lowlight colour otherwise.
                var dailyWinsColor = tricklingUntilWon ? uiData.UiCostHighlightColor : uiData.UiCostLowlightColor;
                var emblemRules = emblemReward > 0 ? Localization.GetFormatted( "RulesEmblem20", emblemReward ) : "";
                // The emblem line appears only when emblemReward is above zero, while the card
                // line also appears when packReward is zero.
                var cardRules = packReward >= 0 ? Localization.GetFormatted( "RulesSingleCard20", packReward, gs.DailyWinRewards ) : "";
                var formattedMessage = Localization.GetFormatted( "Brawl_Description", coinReward, dailyWins, dailyWinsColor.ToHtmlColorString(), emblemRules, cardRules );

                Rules.text = formattedMessage;
            }
        }

        private void initPlayButton()
        {
            if( XDebug.Verify( OkButton != null ) )
            {
                // Decided again on each Show and after continuing, so the label and handler follow
                // the client's current brawl state.
                if( GlobalSingleton<ClientController>.Instance.BrawlGameInProgress )
                {
                    OkButton.SetButtonClickHandler( continueBrawl );
                    OkButton.Text = "Continue";
                }
                else
                {
                    OkButton.SetButtonClickHandler( startBrawl );
                    OkButton.Text = "PLAY";
                }
            }
        }

        void startBrawl()
        {
            ShowCoinLimitWarningIfNeeded( SceneSingleton<MainMenu2>.Instance.LoadInPanelParent, ( bool continueAnyway ) => {
                if( continueAnyway )
                {
                    Interactable = false;
                    GlobalSingleton<ClientController>.Instance.BeginSinglePlayerBrawl();
                }
            } );
        }

        void continueBrawl()
        {
            ShowCoinLimitWarningIfNeeded( SceneSingleton<MainMenu2>.Instance.LoadInPanelParent, ( bool continueAnyway ) => {
                if( continueAnyway )
                {
                    Interactable = false;
                    GlobalSingleton<ClientController>.Instance.ContinueSavedGame( () => { initPlayButton(); } );
                }
            } );
        }

        /// <summary>
        /// Static, so it needs no panel instance; the preview is computed fresh on each call, and
        /// only dailyWins is passed on to the warning.
        /// </summary>
        public static void ShowCoinLimitWarningIfNeeded( Transform parent, Action<bool> callback )
        {
            BaseGameMode.GetRewardsPreview( MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, MatchType.Brawl, GlobalSingleton<ClientController>.Instance.PlayerData, true, out var dailyWins, out var tricklingUntilWon, out var coinReward, out var emblemReward, out var packReward );
            CoinLimitWarning.ShowIfNeeded( dailyWins, parent, callback );
        }
    }
}

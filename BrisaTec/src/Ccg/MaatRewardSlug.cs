/*
 * Shows one Maat reward level as a row in the player profile panel and handles claiming it.
 * SetData stores the level's PlayerMaatData, picks alternating colors and hands everything to the
 * base init. updateProgress then shows either a progress bar toward this level or the level's Maat
 * requirement. A claim checks the local claimed set, may show a coin limit warning and sends a
 * request. On the response it marks the level claimed locally, applies the rewards and shows them.
 * The panel is non-interactive while a claim is pending, and the cancel and error paths re-enable
 * it.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class MaatRewardSlug : BaseRewardSlug
    {
        private PlayerMaatData data;

        public PlayerMaatData Data
        {
            get
            {
                return data;
            }
        }

        public void SetData(PlayerProfileDetailsPanel panel, int index, PlayerMaatData data)
        {
            if (!XDebug.Verify(panel != null && data != null && GlobalSingleton<ClientController>.IsInstantiated))
            {
                return;
            }

            this.data = data;

            var rewardLevel = data.Index;
            var claimedRewardLevel = GlobalSingleton<ClientController>.Instance.MaatIndex;
            var claimedMaatRewards = GlobalSingleton<ClientController>.Instance.ClaimedMaatRewards;
           
            // Odd levels use the "0" colors and even levels the "1" colors, so adjacent rows
            // alternate; for example, level 3 gets MaatRewardSlugBackground0 and level 4 gets
            // MaatRewardSlugBackground1.
            var backgroundColor = rewardLevel % 2 == 1 ? panel.MaatRewardSlugBackground0 : panel.MaatRewardSlugBackground1;
            var rewardSocketColor = rewardLevel % 2 == 1 ? panel.MaatRewardSlugRewardSocket0 : panel.MaatRewardSlugRewardSocket1;

            init(panel, 
                index, 
                backgroundColor, 
                data.Rewards, 
                rewardLevel, 
                rewardSocketColor, 
                claimedRewardLevel, 
                claimedMaatRewards
            );
        }

        protected override void updateProgress(int curLevel)
        {
            var data = Data;
            if (!XDebug.Verify(data != null))
            {
                return;
            }

            // The progress bar appears only on the slug directly after the player's current level,
            // and never for the top level; with curLevel 3 it shows on the level 4 slug. Every
            // other slug shows its Maat requirement instead.
            if (curLevel > 0 && RewardLevel == curLevel + 1)
            {
                if (XDebug.Verify(ProgressBar != null) && RewardLevel < WorldDatabase.Instance.MaxMaatIndex)
                {
                    // show progress bar
                    ProgressBar.gameObject.SetActive(true);
                    var maatCurLevel = WorldDatabase.Instance.GetPlayerMaatData(curLevel).Maat;
                    var maat = data.Maat;
                    var maatCur = GlobalSingleton<ClientController>.Instance.Maat;

                    // Progress is measured from the current level's threshold. With thresholds of
                    // 1000 for level 3 and 1500 for level 4, and a player Maat of 1200, the
                    // maximum is 500 and the current value is 200; Clamp keeps the current value
                    // within 0..500.
                    var maatProgressMax = maat - maatCurLevel;
                    var maatProgressCur = XMath.Clamp(maatCur - maatCurLevel, 0, maatProgressMax);
                    ProgressBar.MaximumValue = maatProgressMax;
                    ProgressBar.CurrentValue = maatProgressCur;
                }
            }
            else
            {
                if (XDebug.Verify(XP != null))
                {
                    // show XP
                    XP.gameObject.SetActive(true);
                    XP.text = Localization.GetFormatted("MaatRewardSlugXP", Localization.GetFormattedNumber(data.Maat));
                }
            }
        }
        
        protected override void onClickClaim()
        {
            if (!XDebug.Verify(panel != null))
            {
                return;
            }
        
            var claimedMaatRewards = GlobalSingleton<ClientController>.Instance.ClaimedMaatRewards;
            // A null claimed set means nothing has been claimed yet; if this level's bit is
            // already set, the claim stops here.
            if (!XDebug.Verify(claimedMaatRewards == null || !claimedMaatRewards.Get(RewardLevel)))
            {
                return;
            }
        
            // Kept disabled until the claim is either cancelled in the warning or answered.
            panel.Interactable = false;

            var maxPossibleReward = 0;

            var playerMaatData = WorldDatabase.Instance.GetPlayerMaatData(RewardLevel);
            if (playerMaatData != null)
            {
                // The warning is sized by the largest gold amount this level's rewards could give;
                // if the level is not found, it is judged against zero.
                maxPossibleReward = CoinLimitWarning.CalculateGoldRewardMax(playerMaatData.Rewards);
            }

            CoinLimitWarning.ShowIfNeeded(maxPossibleReward, MainMenu2.Instance?.LoadInPanelParent, continueAnyway =>
            {
                if (continueAnyway)
                {
                    // The registered handler's token travels with the request so the server's
                    // reply is routed to onClaimRewardResponse.
                    var token = GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(panel, onClaimRewardResponse);
                    GlobalSingleton<ClientController>.Instance.Send(new MaatRewardClaim_ClFe(token, RewardLevel));
                }
                else
                {
                    panel.Interactable = true;
                }
            });
        }
        
        private void onClaimRewardResponse(NetMessage untypedMessage, ResponseTable.CallbackContext callbackContext)
        {
            if (untypedMessage.EMessage == EMessage.Error)
            {
                var errorMessage = untypedMessage as ErrorMessage;
                XDebug.LogWarning("onClaimRewardResponse - Error from server " + (errorMessage != null ? errorMessage.Error : "<not error message type>"));
                panel.Interactable = true;
                return;
            }
        
            var typedMessage = untypedMessage as MaatRewardClaim_FeCl;
            if (!XDebug.Verify(typedMessage != null && typedMessage.Rewards != null))
            {
                panel.Interactable = true;
                return;
            }
        
            // apply claimed changes to local player data
            var maxSizeOfClaimedMaatRewards = WorldDatabase.Instance.MaxMaatIndex + 1;
            if (GlobalSingleton<ClientController>.Instance.ClaimedMaatRewards == null)
            {
                GlobalSingleton<ClientController>.Instance.PlayerData.ClaimedMaatRewards = new BitSet(maxSizeOfClaimedMaatRewards);
            }
            else
            {
                GlobalSingleton<ClientController>.Instance.PlayerData
                    .ClaimedMaatRewards.Resize(maxSizeOfClaimedMaatRewards);
            }
            GlobalSingleton<ClientController>.Instance.ClaimedMaatRewards.Set(RewardLevel);
        
            // The rewards controller is created with the rewards before they are applied to player
            // data, and it is shown after that.
            RewardsController.Instantiate(null, typedMessage.Rewards, onShownRewards);
            GlobalSingleton<ClientController>.Instance.ApplyRewards(typedMessage.Rewards, MatchType.None, true);
            SceneSingleton<RewardsController>.Instance.Show();
        }
    }
}

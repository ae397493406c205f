/*
 * Shows one player level's rewards as a row in the profile panel. SetData stores the level data
 * and passes parity-based colours and claim state to the base init. updateProgress shows a
 * progress bar on the row for the level after the player's current one, and the XP total on the
 * others. A claim checks that the level is unclaimed, warns about the coin limit, sends the claim
 * request, and on the response marks the level claimed and shows the rewards.
 */
namespace BrisaTec.Ccg
{
  using Util;
  using UnityEngine;

  public class PlayerLevelSlug : BaseRewardSlug
  {
    private PlayerLevelData levelData;

    public PlayerLevelData LevelData
    {
      get { return levelData; }
    }

    public void SetData(PlayerProfileDetailsPanel panel, int index, PlayerLevelData data)
    {
      if (!XDebug.Verify(
        panel != null &&
        data != null &&
        ClientController.IsInstantiated))
      {
        return;
      }

      this.levelData = data;

      var dataLevel          = data.Level;
      var playerLevel        = panel.Level;
      var claimedLevelRewards = ClientController.Instance.ClaimedLevelRewards;
      // Odd levels use the 0 colours and even levels the 1 colours, so rows alternate; for
      // example, level 3 gets PlayerLevelSlugBackground0.
      var backgroundColor    = dataLevel % 2 == 1 ? panel.PlayerLevelSlugBackground0 : panel.PlayerLevelSlugBackground1;
      var socketColor        = dataLevel % 2 == 1 ? panel.PlayerLevelSlugRewardSocket0 : panel.PlayerLevelSlugRewardSocket1;

      this.init(panel, index, backgroundColor, data.Rewards, dataLevel, socketColor, playerLevel, claimedLevelRewards);
    }

    protected override void updateProgress(int curLevel)
    {
      var nextLevelData = LevelData;

      if (!XDebug.Verify(nextLevelData != null))
        return;

      // Only the row for the very next level gets a bar, for example level 5 when the player is
      // level 4. At MaxPlayerLevel or above nothing is shown.
      if ((curLevel > 0) &&
          (RewardLevel == (curLevel + 1)))
      {
        if (XDebug.Verify(this.ProgressBar != null) &&
            ((RewardLevel < WorldDatabase.Instance.MaxPlayerLevel)))
        {
          // Show progress on the slider, for progress to the next level.
          this.ProgressBar.gameObject.SetActive(true);

          var curLevelData  = WorldDatabase.Instance.GetPlayerLevelData(curLevel);
          var baseXp        = curLevelData.Experience;
          var nextLevelXp   = nextLevelData.Experience;
          var curXp         = ClientController.Instance.Experience;
          var end           = nextLevelXp - baseXp;
          // The bar measures XP earned within the current level. If level 4 needs 1000, level 5
          // needs 1500 and the player has 1200, the maximum is 500 and the value 200. The clamp
          // keeps the value within zero and that maximum.
          var test          = XMath.Clamp(curXp - baseXp, 0, end);

          this.ProgressBar.MaximumValue = end;
          this.ProgressBar.CurrentValue = test;
        }
      }
      else if (XDebug.Verify(this.XP != null))
      {
        // The level has not been earned. Just label the XP amount required to get here.
        this.XP.gameObject.SetActive(true);
        this.XP.text = Localization.GetFormatted("PlayerLevelSlugXP", Localization.GetFormattedNumber(nextLevelData.Experience));
      }
    }

    protected override void onClickClaim()
    {
      if (!XDebug.Verify(this.panel != null))
        return;
      else if (!XDebug.Verify((ClientController.Instance.ClaimedLevelRewards == null) ||
                              (!ClientController.Instance.ClaimedLevelRewards.Get(RewardLevel))))
      {
        return;
      }

      // Blocks panel input while the warning and request are pending. It is turned back on if the
      // player declines or the response is invalid.
      this.panel.Interactable = false;

      var maxRewardCoins = 0;
      var nextLevelData  = WorldDatabase.Instance.GetPlayerLevelData(RewardLevel);

      if (nextLevelData != null)
        maxRewardCoins = CoinLimitWarning.CalculateGoldRewardMax(nextLevelData.Rewards);

      CoinLimitWarning.ShowIfNeeded(maxRewardCoins, MainMenu2.Instance?.LoadInPanelParent, delegate(bool continueAnyway)
      {
        if (continueAnyway)
        {
          var handlerID = ClientController.Instance.RegisterMessageHandler(this.panel, this.onClaimRewardResponse);
          var request   = new LevelUpRewardClaim_ClFe(handlerID, RewardLevel);

          ClientController.Instance.Send(request);
        }
        else
        {
          this.panel.Interactable = true;
        }
      });
    }

    private void onClaimRewardResponse(NetMessage untypedMessage, ResponseTable.CallbackContext callbackContext)
    {
      var response = untypedMessage as LevelUpRewardClaim_FeCl;

      if (!XDebug.Verify(response != null && response.Rewards != null))
      {
        this.panel.Interactable = true;
        return;
      }

      // Levels index the bit set directly, so it needs MaxPlayerLevel+1 bits for the top level to
      // fit.
      var maxLevelRewardIndex = WorldDatabase.Instance.MaxPlayerLevel + 1;

      if (ClientController.Instance.ClaimedLevelRewards != null)
      {
        // Update the data for when the reward is shown.
        ClientController.Instance.ClaimedLevelRewards.Resize(maxLevelRewardIndex);
      }
      else
        ClientController.Instance.PlayerData.ClaimedLevelRewards = new BitSet(maxLevelRewardIndex);

      ClientController.Instance.ClaimedLevelRewards.Set(RewardLevel);

      // The rewards panel will show these rewards during its next Show call.
      RewardsController.Instantiate(null, response.Rewards, this.onShownRewards);
      ClientController.Instance.ApplyRewards(response.Rewards, MatchType.None, true);
      RewardsController.Instance.Show();
    }
  }
}

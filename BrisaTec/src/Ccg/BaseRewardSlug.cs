/*
 * Shows one reward level as a slug: what it grants, and whether it can be claimed, is already
 * complete, or is still in progress. init stores the owning panel, index, reward list and level,
 * hides every sub-panel, then picks a state by comparing the reward level to the player's current
 * level. setRewards fills the PlayerLevelSlugReward sockets in list order and hides the unused
 * ones, and its result decides whether a claim button appears. Subclasses fill in the empty
 * onClickClaim and updateProgress hooks and can call onShownRewards to restore the owning panel
 * after rewards were displayed.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using BrisaTec.Util;
using System;

namespace BrisaTec.Ccg
{
    public class BaseRewardSlug : XPanel
    {
        public Image Background;
        public Text Title;
        public GameObject RewardsPanel;
        /// <summary>
        /// Sockets filled front to back by setRewards; any socket past the last filled one is
        /// deactivated.
        /// </summary>
        public PlayerLevelSlugReward[] Rewards;
        public ProgressBar ProgressBar;

        public GameObject ClaimPanel;
        public ProxyButton ClaimButton;
        public GameObject CompletePanel;
        public Text ClaimedText;

        public Text XP;

        protected PlayerProfileDetailsPanel panel;    // public accessed

        protected Rewards rewards;

        private int index;
        public PlayerProfileDetailsPanel Panel { get { return panel; } }
        public int Index { get { return index; } }

        /// <summary>
        /// Level this slug stands for; also the bit looked up in the claimed-rewards set.
        /// </summary>
        private int rewardLevel;
        public int RewardLevel { get { return rewardLevel; } }
        public Rewards LevelRewards { get { return rewards; } }

        /// <summary>
        /// claimedRewards is indexed by reward level, and a null set counts as nothing claimed;
        /// rewards may be null or empty, which leads to the complete state with ClaimedText hidden.
        /// </summary>
        protected void init( PlayerProfileDetailsPanel panel, int index, Color backgroundColor, Rewards rewards, int rewardLevel, Color rewardSocketColor, int curLevel, BrisaTec.Util.BitSet claimedRewards )
        {
            this.panel = panel;
            this.index = index;

            this.rewards = rewards;
            this.rewardLevel = rewardLevel;

            if( XDebug.Verify( Background != null ) )
                Background.color = backgroundColor;

            if( XDebug.Verify( Title != null ) )
                Title.text = RewardLevel.ToString();

            // Everything starts hidden so that only the branch taken below decides what is
            // visible, even when a slug is initialised again.
            if( XDebug.Verify( RewardsPanel != null ) ) RewardsPanel.SetActive( false );
            if( XDebug.Verify( CompletePanel != null ) ) CompletePanel.SetActive( false );
            if( XDebug.Verify( ClaimPanel != null ) ) ClaimPanel.SetActive( false );
            if( XDebug.Verify( ProgressBar != null ) ) ProgressBar.gameObject.SetActive( false );
            if( XDebug.Verify( XP != null ) ) XP.gameObject.SetActive( false );

            var hasRewards = rewards != null && rewards.Count > 0;
            // For example, with rewardLevel 5 and curLevel 7 the level is reached and may be
            // claimed; with rewardLevel 9 and curLevel 7 it shows a locked preview plus progress.
            if( rewardLevel <= curLevel )
            {
                bool claimed = claimedRewards != null && claimedRewards.Get( rewardLevel );
                // If RewardsPanel is missing, rewardsSet keeps the value of hasRewards, so the
                // claim decision then rests on the reward list alone.
                bool rewardsSet = hasRewards;
                if( XDebug.Verify( RewardsPanel != null ) && hasRewards )
                    rewardsSet = setRewards( panel, rewards, rewardSocketColor, claimed );

                // A claim is offered only for an unclaimed level where at least one socket was
                // actually filled; in every other case the complete panel is shown.
                if( XDebug.Verify( ClaimPanel != null ) && !claimed && hasRewards && rewardsSet )
                {
                    ClaimPanel.SetActive( true );
                    ClaimButton.SetButtonClickHandler( onClickClaim );
                    // The claim button is enabled only when no GameController scene instance
                    // exists.
                    ClaimButton.Interactable = SceneSingleton<GameController>.Instance == null;
                }
                else if( XDebug.Verify( CompletePanel != null ) )
                {
                    CompletePanel.SetActive( true );
                    if( XDebug.Verify( ClaimedText != null ) )
                        ClaimedText.gameObject.SetActive( hasRewards );
                }
            }
            else
            {
                // Rewards of a level not yet reached are always drawn as unclaimed.
                if( XDebug.Verify( RewardsPanel != null ) && hasRewards )
                    setRewards( panel, rewards, rewardSocketColor, false );

                updateProgress( curLevel );
            }
        }

        /// <summary>
        /// Empty hooks here; subclasses supply the claim action and the progress display.
        /// </summary>
        protected virtual void onClickClaim()
        { }

        protected virtual void updateProgress( int curLevel )
        { }

        /// <summary>
        /// Relies on panel having been set by init: it hides the rewards controller, refreshes both
        /// reward scrolls, and unlocks the owning panel.
        /// </summary>
        protected void onShownRewards()
        {
            SceneSingleton<RewardsController>.Instance.Hide();
            panel.RefreshPlayerLevelScroll();
            panel.RefreshMaatRewardScroll();
            panel.Interactable = true;
        }

        /// <summary>
        /// j is the next free socket and advances only when a socket accepts a reward, so a reward
        /// that fails leaves its socket for the next one; the return value is whether any socket
        /// was filled.
        /// </summary>
        protected bool setRewards( PlayerProfileDetailsPanel panel, Rewards rewards, Color rewardSocketColor, bool claimed )
        {
            if( !XDebug.Verify( rewards != null ) )
                return false;

            var j = 0;
            foreach( Rewards.Reward r in rewards )
            {
                switch( r.type )
                {
                case Ccg.Rewards.Type.Gold:
                    // Gold and essence with an amount of zero or less take no socket.
                    if( r.value.iValue > 0 )
                    {
                        if( XDebug.Verify( Rewards[j] != null && Rewards[j].SetReward( this, j, panel.RewardCoin, r.value.iValue, rewardSocketColor, claimed ) ) )
                            j++;
                    }
                    break;
                case Ccg.Rewards.Type.Essence:
                    if( r.value.iValue > 0 )
                    {
                        if( XDebug.Verify( Rewards[j] != null && Rewards[j].SetReward( this, j, panel.RewardEssence, r.value.iValue, rewardSocketColor, claimed ) ) )
                            j++;
                    }
                    break;
                case Ccg.Rewards.Type.Item:
                    // ulValue holds the item GUID and iValue the count; the item needs a sprite
                    // from the database or it is skipped.
                    var itemId = new GUID( r.value.ulValue );
                    var itemSprite = GlobalSingleton<GameDatabase>.Instance.GetSpriteFromItemGuid( itemId );

                    if( r.value.iValue > 0 )
                    {
                        if( XDebug.Verify( Rewards[j] != null && itemSprite != null && Rewards[j].SetReward( this, j, itemSprite, r.value.iValue, rewardSocketColor, claimed ) ) )
                            j++;
                    }
                    break;

                case Ccg.Rewards.Type.PlayerModifier:
                    var pmId = new GUID( r.value.ulValue );
                    if( XDebug.Verify( pmId != GUID.Invalid && Rewards[j] != null ) )
                    {
                        // Unlock-style rewards carry no amount; they show as unlocked when the
                        // level is claimed or the player already owns them.
                        bool unlocked = claimed || GlobalSingleton<ClientController>.Instance.UnlockedRelics.Contains( pmId );
                        var icon = PathIcon.LoadIcon( pmId, "_normal" );
                        if( XDebug.Verify( icon != null && Rewards[j].SetReward( this, j, icon, unlocked ) ) )
                            j++;
                    }
                    break;

                case Ccg.Rewards.Type.Portrait:
                    var portraitId = new GUID( r.value.ulValue );
                    if( XDebug.Verify( portraitId != GUID.Invalid && Rewards[j] != null ) )
                    {
                        bool unlocked = claimed || GlobalSingleton<ClientController>.Instance.PlayerData.UnlockedPlayerPortraits.Contains( portraitId );
                        if( Rewards[j].SetPortraitReward( this, j, portraitId, unlocked ) )
                            j++;
                    }
                    break;

                case Ccg.Rewards.Type.Cardback:
                    var cbId = new GUID( r.value.ulValue );
                    if( XDebug.Verify( cbId != GUID.Invalid && Rewards[j] != null ) )
                    {
                        bool unlocked = claimed || GlobalSingleton<ClientController>.Instance.PlayerData.UnlockedCardbacks.Contains( cbId );
                        if( Rewards[j].SetReward( this, j, panel.RewardCardback, unlocked ) )
                            j++;
                    }
                    break;

                case Ccg.Rewards.Type.ScheduledWildCard:
                    // The count comes from iValue, while the card set and rarity are unpacked from
                    // the reward; the icon always uses the Clear mana type.
                    var wcCount = r.value.iValue;
                    if( XDebug.Verify( Ccg.Rewards.UnpackScheduledWildCard( r, out var cardSet, out var rarity, out var wcIndex ) ) )
                    {
                        var wcSprite = GlobalSingleton<GameDatabase>.Instance.GetWildCardIcon( cardSet, rarity, ManaType.Clear );
                        if( r.value.iValue > 0 )
                        {
                            if( XDebug.Verify( Rewards[j] != null && wcSprite != null && Rewards[j].SetReward( this, j, wcSprite, wcCount, rewardSocketColor, claimed ) ) )
                                j++;
                        }
                    }
                    break;

                // These reward types are not drawn and take no socket.
                case Ccg.Rewards.Type.MaxTrickleGoldPerDayReached:
                case Ccg.Rewards.Type.Premium:
                case Ccg.Rewards.Type.Emblem:
                case Ccg.Rewards.Type.Cards:
                    break;
                }
            }

            // Example: three rewards where one is gold with value 0 fill sockets 0 and 1, so j is
            // 2 and sockets from 2 to the end are hidden.
            bool hasRewards = j > 0;

            for( ; j < Rewards.Length; j++ )
            {
                if( XDebug.Verify( Rewards[j] != null ) )
                    Rewards[j].gameObject.SetActive( false );
            }

            RewardsPanel.SetActive( hasRewards );
            return hasRewards;
        }
    }
}

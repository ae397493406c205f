/*
 * Runs the full-screen sequence that shows a batch of rewards one at a time and then reports
 * completion. Instantiate builds the single instance under the overlay canvas. Initialize records
 * the queue and holds back the top bar's currency and booster counter animations. Show merges
 * duplicate booster packs, orders the queue and calls showInternal, which pops rewards until one
 * can be displayed and then calls EnableClickAfterDelay. That coroutine registers a modal end
 * function, and clearing the modal by click or timer runs HideEffects, which waits for every
 * running hide before calling showInternal again. When the queue runs dry the spawned cards are
 * destroyed and the completion action runs; Hide destroys the controller after its effects end.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;
using JetBrains.Annotations;
using Caldavo;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Scene-wide single instance that drives the reward screen and also takes pointer clicks on
    /// its own area, passing them to the full-screen overlay. Much of its working state sits in the
    /// fields at the bottom, and levelupState and showingReward carry over between showInternal
    /// calls.
    /// </summary>
    public class RewardsController : SceneSingleton<RewardsController>, IPointerClickHandler
    {
        public float GoldHideAnimationLength = 0.5f;

        public float AnimTime = 0.6f;          
        /// <summary>
        /// Seconds before the last reward in the queue can be dismissed by click. That last reward
        /// never advances by itself, because EnableClickAfterDelay passes no auto delay on this
        /// path.
        /// </summary>
        public float Delay = 1.5f;
        /// <summary>
        /// Seconds before click-to-dismiss is enabled while more rewards or level-up stages are
        /// still waiting.
        /// </summary>
        public float RewardDelay = 0.2f;
        /// <summary>
        /// Extra seconds, after click is enabled, before a reward that is not the last dismisses
        /// itself. Text rewards use it alone, gold and essence add their show animation length, and
        /// emblems add one second.
        /// </summary>
        public float RewardAutoDelay = 2.0f;

        /// <summary>
        /// Time HideEffects waits for the emblem animator's hide before it counts the emblem as
        /// gone. The portrait and cardback lengths below play the same role for their animators.
        /// </summary>
        public float EmblemHideAnimationLength = 1f;

        public float PortraitHideAnimationLength = 0.5f;

        public float CardbackHideAnimationLength = 0.5f;

        public TypogenicText CardCount;
        public TypogenicText AddedToDeck;
        public LerpToggleBase RewardPanel;
        public TypogenicText RewardText;
        public GameObject Fireworks;
        public GameObject CardVfx;
        [UsedImplicitly] public Animator EmblemAnimator;
        /// <summary>
        /// Animator parameter IDs are hashed once here and reused for every SetInteger, SetBool and
        /// GetBool call.
        /// </summary>
        private static readonly int AnimatorParamEmblemCount = Animator.StringToHash("EmblemCount");
        [UsedImplicitly] public Animator PortraitAnimator;
        [UsedImplicitly] public Animator CardbackAnimator;
        /// <summary>
        /// Shared by the emblem, portrait and cardback animators. HideEffects reads it to tell
        /// which of the three is currently showing.
        /// </summary>
        private static readonly int AnimatorParamEnabled = Animator.StringToHash("Enabled");
        /// <summary>
        /// RankUp rewards instantiate this under RewardTarget, and only one copy may exist at a
        /// time.
        /// </summary>
        public RewardsControllerRankLevel RankLevelControllerPrefab;
        public RectTransform RewardTarget;
        public Transform CardTarget;
        public Transform CardPackTarget;
        public TypogenicText CardPackText;
        public LerpToggleBase CardPackTextLerpToggle;
        public Transform GoldSpawnTarget;
        public LerpToggleCanvasGroup LerpToggleCanvasGroup;
        /// <summary>
        /// Shows the progress bar for DailyMissionProgress rewards. When its container is set, it
        /// also decides where daily mission cards are created.
        /// </summary>
        public RewardsControllerDailyProgress DailyProgressController;
        public RewardsControllerMiscProgress XpProgressControllerPrefab;

        /// <summary>
        /// Daily mission cards spawned for the current reward. instanceDailyMission creates the
        /// list on first use, and HideEffects animates every entry out and then sets it to null.
        /// </summary>
        public List<DailyMission> DailyMissions { get; set; }

        /// <summary>
        /// Invoked by showInternal once the queue is exhausted; may be null.
        /// </summary>
        private Action OnRewardsComplete;
        /// <summary>
        /// The reward queue. showInternal always takes from index 0, and LevelUp handling pushes
        /// the same reward back to index 0 to show its next stage.
        /// </summary>
        private Rewards Rewards;
        /// <summary>
        /// Localization key for the Nothing reward. showInternal sets it to null after use, so the
        /// message appears at most once.
        /// </summary>
        private string NoRewardsText;

        /// <summary>
        /// Each pending count is the number of positive rewards of that kind whose top-bar counter
        /// animation is held off. When a count drops to zero in HideEffects, the matching token is
        /// handed back and that counter is re-enabled.
        /// </summary>
        private int pendingRewardsGold = 0;
        private int pendingRewardsEssence = 0;
        private int pendingRewardsPremium = 0;
        private int pendingRewardsBoosters = 0;

        /// <summary>
        /// The reward currently on screen. HideEffects uses its type to release the right counter
        /// and then clears it.
        /// </summary>
        private Rewards.Reward showingReward;
        /// <summary>
        /// Guards Initialize so it runs at most once. Show destroys any instance on which this is
        /// still false.
        /// </summary>
        private bool initialized = false;

        /// <summary>
        /// When set, HideEffects hands the daily missions to this delegate instead of animating
        /// them out itself, and does not wait for them before calling back.
        /// </summary>
        public Action<List<DailyMission>> DailyMissionAnimateOutOverride { get; set; }

        /// <summary>
        /// Creates the instance only when none exists yet and the overlay camera and its canvas are
        /// present. It returns Instance in every case: an existing instance comes back untouched
        /// with these arguments ignored, and null comes back when nothing could be made.
        /// </summary>
        public static RewardsController Instantiate([CanBeNull] string noRewardsText, Rewards rewards, [CanBeNull] Action onRewardsComplete)
        {
            if( XDebug.Verify( !IsInstantiated ) )
            {
                if( XDebug.Verify( OverlayCamera.IsInstantiated ) )
                {
                    if( XDebug.Verify( OverlayCamera.Instance.Canvas != null ) )
                    {
                        Transform parent = OverlayCamera.Instance.Canvas.transform;
                        // Passing false keeps the prefab's local position, rotation and scale
                        // relative to the canvas, instead of its world placement.
                        SetInstance( Instantiate<RewardsController>( GameDatabase.Instance.prefabs.RewardsController, parent, false ) );
                        Instance.Initialize( noRewardsText, rewards, onRewardsComplete );
                    }
                }
            }
            return Instance;
        }

        /// <summary>
        /// If an instance already existed, Show runs on it with the rewards it was first given, not
        /// the ones passed here.
        /// </summary>
        public static void InstantiateAndShow( [CanBeNull] string noRewardsText, Rewards rewards, [CanBeNull] Action onRewardsComplete)
        {
            Instantiate( noRewardsText, rewards, onRewardsComplete );
            if( Instance != null )
            {
                Instance.Show();
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Stores the queue and the completion action. For every positive gold, essence or premium
        /// reward and every positive booster item, it disables the matching top-bar counter
        /// animation and raises that pending count. Example: gold rewards of 50 and 20 leave
        /// pendingRewardsGold at 2. Nothing is counted when the top bar is not instantiated.
        /// </summary>
        private void Initialize( [CanBeNull] string noRewardsText, Rewards rewards, [CanBeNull] Action onRewardsComplete )
        {
            if( XDebug.Verify( !initialized ) )
            {
                Rewards = rewards;
                OnRewardsComplete = onRewardsComplete;
                NoRewardsText = noRewardsText;

                // Get the count of rewards to display by currency
                if( Rewards != null )
                {
                    if( TopBar.IsInstantiated )
                    {
                        foreach( Rewards.Reward reward in Rewards )
                        {
                            switch( reward.type )
                            {
                            case Rewards.Type.Gold:
                                if( reward.value.iValue > 0 )
                                {
                                    goldCounterToken = TopBar.Instance.GoldCounter.DisableAnimation();
                                    pendingRewardsGold++;
                                }
                                break;
                            case Rewards.Type.Essence:
                                if( reward.value.iValue > 0 )
                                {
                                    essenceCounterToken = TopBar.Instance.EssenceCounter.DisableAnimation();
                                    pendingRewardsEssence++;
                                }
                                break;
                            case Rewards.Type.Premium:
                                if( reward.value.iValue > 0 )
                                {
                                    premiumCounterToken = TopBar.Instance.PremiumCounter.DisableAnimation();
                                    pendingRewardsPremium++;
                                }
                                break;
                            case Rewards.Type.Item:
                                // Only booster items hold back the booster counter; other items
                                // are not counted.
                                if( reward.value.iValue > 0
                                    && Item.IsBooster( new GUID( reward.value.ulValue ) ) )
                                {
                                    boosterCounterToken = TopBar.Instance.BoosterCounter.DisableAnimation();
                                    pendingRewardsBoosters++;
                                }
                                break;
                            }
                        }
                    }
                }
                initialized = true;
            }
        }

        /// <summary>
        /// Hands all four tokens back whatever the pending counts are. Counters held off for
        /// rewards that were never shown or hidden are therefore re-enabled when this object is
        /// disabled or destroyed.
        /// </summary>
        private void OnDisable()
        {
            if( TopBar.Instance != null )
            {
                TopBar.Instance.GoldCounter.ReenableAnimation(ref goldCounterToken);
                TopBar.Instance.EssenceCounter.ReenableAnimation(ref essenceCounterToken);
                TopBar.Instance.PremiumCounter.ReenableAnimation(ref premiumCounterToken);
                TopBar.Instance.BoosterCounter.ReenableAnimation(ref boosterCounterToken);
            }
        }

        /// <summary>
        /// Sorting key: the numeric value of the reward type, so types with lower enum values are
        /// shown first.
        /// </summary>
        private int rewardSortOrder(Rewards.Reward reward)
        {
            return (int) reward.type;
        }

        /// <summary>
        /// Show the first reward.  The reward controller manages the order of rewards.
        /// </summary>
        public void Show()
        {
            // Show needs Initialize to have run; an uninitialized controller removes itself
            // instead.
            if( !initialized )
            {
                Destroy( gameObject );
                return;
            }

            // Cancels any click-enable coroutine still pending from an earlier Show before the
            // queue is rebuilt.
            StopAllCoroutines();
            bool hasRewards = true;

            // General void for noRewards
            if( Rewards == null || Rewards.Empty )
            {
                hasRewards = false;

                // With no rewards, a Nothing flag is queued only when there is text for it.
                // Without text, showInternal finds the queue empty and calls the completion action
                // at once.
                if( NoRewardsText != null )
                {
                    if( Rewards == null )
                    {
                        Rewards = new Rewards();
                    }

                    Rewards.AddFlag( Rewards.Type.Nothing );
                }
            }
            else
            {
                // reorganize rewards to place level-up screens after
                // experience and in order of level, as well as the
                // post-level-up unlocks
                Dictionary<GUID, Rewards.Reward> boosterRewards = new Dictionary<GUID, Rewards.Reward>();
                List<Rewards.Reward> combinedRewards = new List<Rewards.Reward>();
                // Booster items with the same GUID are merged. The first entry seen for a GUID
                // keeps the running total, and later entries are collected for removal. Example:
                // packs of 2, 1 and 3 of one booster leave a single entry of 6. Non-booster items
                // and other types are untouched.
                foreach( var reward in Rewards.rewards )
                {
                    // sum similar rewards as some game modes/controllers/etc give
                    // more than one of these
                    if( reward.type == Rewards.Type.Item )
                    {
                        var itemGuid = new GUID( reward.value.ulValue );
                        if( Item.IsBooster( itemGuid ) )
                        {
                            Rewards.Reward combinedReward;
                            if( boosterRewards.TryGetValue( itemGuid, out combinedReward ) )
                            {
                                combinedReward.value.iValue += reward.value.iValue;
                                combinedRewards.Add( reward );
                            }
                            else
                            {
                                boosterRewards[ itemGuid ] = reward;
                            }
                        }
                    }
                }
                // Removal happens after the loop because a List cannot be changed while foreach is
                // enumerating it.
                foreach( var combinedReward in combinedRewards )
                {
                    Rewards.rewards.Remove( combinedReward );
                }

                // check to see if we have a level-up, and if so sort post-level-up unlocks
                // in order of unlock priority and list in order
                int levelUpIndex = Rewards.rewards.FindIndex( ii => ii.type == Rewards.Type.LevelUp );
                // The queue is split only when a LevelUp has rewards both before and after it. The
                // two sides are sorted separately so the LevelUp stays between them. Example:
                // Gold, Experience, LevelUp, Cards becomes the sorted pair, then the LevelUp, then
                // Cards. A LevelUp in first or last place, or none at all (index -1), sorts the
                // whole list instead.
                if( levelUpIndex > 0 && levelUpIndex < Rewards.rewards.Count - 1 )
                {
                    var headRewards = Rewards.rewards.GetRange( 0, levelUpIndex );
                    var componentRewards = Rewards.rewards[ levelUpIndex ];
                    var tailRewards = Rewards.rewards.GetRange( levelUpIndex + 1, Rewards.rewards.Count - levelUpIndex - 1 );

                    if( XDebug.Verify( headRewards != null && tailRewards != null ) )
                    {
                        // List.Sort is not stable, so rewards of the same type may change their
                        // relative order.
                        headRewards.Sort( ( a, b ) => rewardSortOrder( a ).CompareTo( rewardSortOrder( b ) ) );
                        tailRewards.Sort( ( a, b ) => rewardSortOrder( a ).CompareTo( rewardSortOrder( b ) ) );

                        // The queue list is replaced by the head range, and the LevelUp and the
                        // tail are appended to it.
                        Rewards.rewards = headRewards;
                        Rewards.rewards.Add( componentRewards );
                        Rewards.rewards.AddRange( tailRewards );
                    }

                }
                // otherwise sort all rewards in the order we want to show them
                else
                {
                    Rewards.rewards.Sort( ( a, b ) => rewardSortOrder( a ).CompareTo( rewardSortOrder( b ) ) );
                }
            }

            // default to disabled fireworks
            if( XDebug.Verify( Fireworks != null ) )
            {
                // Fireworks play only when there were real rewards; the Nothing case keeps them
                // off.
                Fireworks.gameObject.SetActive( hasRewards );
            }

            showInternal();
        }

        /// <summary>
        /// Pops rewards from the front until one has something to show, then returns after
        /// scheduling its dismissal. Rewards that fail their checks or have nothing to show fall
        /// through to the next one. HideEffects calls this again each time a shown reward is
        /// dismissed.
        /// </summary>
        private void showInternal()
        {
            if( Rewards != null )
            {
                while( !Rewards.Empty )
                {
                    Rewards.Reward reward = Rewards.rewards[ 0 ];
                    Rewards.rewards.RemoveAt( 0 );
                    switch( reward.type )
                    {
                    // Clearing NoRewardsText makes any further Nothing entry fail the check and be
                    // skipped.
                    case Rewards.Type.Nothing:
                        if( XDebug.Verify( NoRewardsText != null ) )
                        {
                            showRewardText( reward, Localization.Get( NoRewardsText ) );
                            NoRewardsText = null;
                            return;
                        }
                        break;
                    // iValue is a zero-based level index shown one-based. Example: iValue 2 passes
                    // when the database has more than 2 levels, and it looks up the name key
                    // ending in 3.
                    case Rewards.Type.GauntletLevel:
                        if( XDebug.Verify( reward.value.iValue < WorldDatabase.Instance.gauntletdb.GetNumLevels() ) )
                        {
                            var gauntletLevel = reward.value.iValue + 1;
                            var gauntletName = Localization.Get( string.Format("GauntletLevel_Name{0}", gauntletLevel ) );
                            showRewardText( reward, Localization.GetFormatted( "GainedGauntletLevel", gauntletName ) );
                            return;
                        }
                        break;
                    // Only positive experience is shown; zero or negative amounts are skipped.
                    case Rewards.Type.Experience:
                        if( reward.value.iValue > 0 )
                        {
                            if( showNumericReward( reward, ref reward.value.iValue, "GainedXP" ) )
                            {
                                return;
                            }
                        }
                        break;
                    // ulValue holds the old level and iValue the new one. The same reward is shown
                    // once for each stage that applies. Each branch advances levelupState, shows
                    // one message and pushes the reward back to the front. The next call then
                    // resumes with the first later stage whose condition holds.
                    case Rewards.Type.LevelUp:
                    {
                        int oldLevel = (int) reward.value.ulValue;
                        int newLevel = reward.value.iValue;
                        // The old level must be at least 1 and below the cap, and the new level
                        // above the old and no higher than the cap. Example with a cap of 50: 49
                        // to 50 passes, 50 to 51 fails.
                        if( XDebug.Verify( oldLevel >= 1
                                           && oldLevel < WorldDatabase.Instance.MaxPlayerLevel
                                           && newLevel > oldLevel
                                           && !( newLevel > WorldDatabase.Instance.MaxPlayerLevel ) ) )
                        {
                            var oldData = WorldDatabase.Instance.GetPlayerLevelData( oldLevel );
                            var newData = WorldDatabase.Instance.GetPlayerLevelData( newLevel );
                            if( XDebug.Verify( oldData != null && newData != null ) )
                            {
                                if( levelupState == LevelupState.None )
                                {
                                    levelupState = LevelupState.Level;
                                    showRewardText( reward, Localization.Get( "GainedLevel" ) );
                                    // Reinserting at index 0 brings the same reward back on the
                                    // next showInternal call. The Level stage needs no stat
                                    // change, so every valid LevelUp shows it first.
                                    Rewards.rewards.Insert( 0, reward );
                                    return;
                                }
                                else if( levelupState <= LevelupState.Level && newData.HitPoints > oldData.HitPoints )
                                {
                                    levelupState = LevelupState.Hp;
                                    showRewardText( reward, Localization.GetFormatted( "GainedHP", ( newData.HitPoints - oldData.HitPoints ) ) );
                                    Rewards.rewards.Insert( 0, reward );
                                    return;
                                }
                                else if( levelupState <= LevelupState.Hp && newData.MinDeck > oldData.MinDeck )
                                {
                                    levelupState = LevelupState.MinDeck;
                                    showRewardText( reward, Localization.GetFormatted( "MinDeckSizeIncreased", newData.MinDeck ) );
                                    Rewards.rewards.Insert( 0, reward );
                                    return;
                                }
                                else if( levelupState <= LevelupState.MinDeck && newData.ArtifactSlots > oldData.ArtifactSlots )
                                {
                                    levelupState = LevelupState.ArtifactSlots;
                                    showRewardText( reward, Localization.GetFormatted( "GainedArtifactSlot", newData.ArtifactSlots, newData.ArtifactSlots - oldData.ArtifactSlots ) );
                                    Rewards.rewards.Insert( 0, reward );
                                    return;
                                }
                                else if( levelupState <= LevelupState.ArtifactSlots && newData.RelicSlots > oldData.RelicSlots )
                                {
                                    levelupState = LevelupState.RelicSlots;
                                    showRewardText( reward, Localization.GetFormatted( "GainedRelicSlot", newData.RelicSlots, newData.RelicSlots - oldData.RelicSlots ) );
                                    Rewards.rewards.Insert( 0, reward );
                                    return;
                                }
                                else if( levelupState < LevelupState.PuzzleModeUnlocked && newLevel == Globals.PuzzleUnlockLevel )
                                {
                                    levelupState = LevelupState.PuzzleModeUnlocked;
                                    showRewardText( reward, Localization.Get( "PuzzleModeUnlocked" ) );
                                    Rewards.rewards.Insert( 0, reward );
                                    return;
                                }
                                else if( levelupState < LevelupState.GauntletModeUnlocked && newLevel == Globals.GauntletUnlockLevel )
                                {
                                    levelupState = LevelupState.GauntletModeUnlocked;
                                    showRewardText( reward, Localization.Get( "GauntletModeUnlocked" ) );
                                    Rewards.rewards.Insert( 0, reward );
                                    return;
                                }
                                else if( levelupState < LevelupState.TwoVsTwoModeUnlocked && newLevel == Globals.TwoHGUnlockLevel )
                                {
                                    levelupState = LevelupState.TwoVsTwoModeUnlocked;
                                    showRewardText( reward, Localization.Get( "TwoVsTwoModeUnlocked" ) );
                                    Rewards.rewards.Insert( 0, reward );
                                    return;
                                }
                                else if( levelupState < LevelupState.RankedModeUnlocked && newLevel == Globals.RankedUnlockLevel )
                                {
                                    levelupState = LevelupState.RankedModeUnlocked;
                                    showRewardText( reward, Localization.Get( "RankedModeUnlocked" ) );
                                    Rewards.rewards.Insert( 0, reward );
                                    return;
                                }
                                else if( levelupState < LevelupState.ArenaModeUnlocked && newLevel == Globals.ArenaUnlockLevel )
                                {
                                    levelupState = LevelupState.ArenaModeUnlocked;
                                    showRewardText( reward, Localization.Get( "ArenaModeUnlocked" ) );
                                    Rewards.rewards.Insert( 0, reward );
                                    return;
                                }
                            }
                        }
                        // Reached when no stage is left or a check failed. Resetting the state
                        // lets a later LevelUp start from its first stage, and the break moves on,
                        // since this reward was already taken off the queue.
                        levelupState = LevelupState.None;
                        break;
                    }
                    // No minus key is passed, so zero or negative amounts are skipped.
                    case Rewards.Type.Maat:
                    {
                        if( showNumericReward( reward, ref reward.value.iValue, "GainedMaat" ) )
                        {
                            return;
                        }
                        break;
                    }
                    // iValue is the emblem count given to the animator. Auto-advance waits one
                    // second beyond RewardAutoDelay. The value is zeroed after setup, as are the
                    // RankUp, portrait, cardback, modifier and booster values below.
                    case Rewards.Type.Emblem:
                        if( reward.value.iValue > 0 )
                        {
                            EmblemAnimator.SetInteger( AnimatorParamEmblemCount, reward.value.iValue );
                            EmblemAnimator.SetBool( AnimatorParamEnabled, true );
                            EnableClickAfterDelay( 1.0f + RewardAutoDelay );

                            showingReward = reward;
                            reward.value.iValue = 0;
                            return;
                        }
                        break;
                    case Rewards.Type.Gold:
                        if( reward.value.iValue > 0 )
                        {
                            // The gold effect spawns under GoldSpawnTarget. HideEffects hides it
                            // and uses showingReward's type to release the top-bar gold counter.
                            rewardGoldFx = Instantiate( GameDatabase.Instance.prefabs.RewardGoldFx, GoldSpawnTarget );
                            rewardGoldFx.Initialize( reward.value.iValue );
                            showingReward = reward;
                            EnableClickAfterDelay( rewardGoldFx.ShowAnimationLength + RewardAutoDelay );
                            return;
                        }
                        break;
                    // These two notices carry no value and are always shown when reached.
                    case Rewards.Type.MaxTrickleGoldPerDayReached:
                        showRewardText( reward, Localization.Get( "MaxTrickleGoldPerDayReached" ) );
                        return;
                    case Rewards.Type.DailyMissionsUnlocked:
                        showRewardText( reward, Localization.Get( "DailyMissionsUnlocked" ) );
                        return;
                    case Rewards.Type.Essence:
                        if( reward.value.iValue > 0 )
                        {
                            // Essence shares GoldSpawnTarget and the same timing as gold.
                            rewardEssenceFx = Instantiate( GameDatabase.Instance.prefabs.RewardEssenceFx, GoldSpawnTarget );
                            rewardEssenceFx.Initialize( reward.value.iValue );
                            showingReward = reward;
                            EnableClickAfterDelay( rewardEssenceFx.ShowAnimationLength + RewardAutoDelay );
                            return;
                        }
                        break;
                    // Shown as text only. The premium counter held back in Initialize is released
                    // when HideEffects sees this reward as showingReward.
                    case Rewards.Type.Premium:
                        if( showNumericReward( reward, ref reward.value.iValue, "RewardPremium" ) )
                        {
                            return;
                        }
                        break;
                    // Uses basis 10, so the amount reaches the format as a quotient and a
                    // remainder, and negative values use the minus key. Example: 25 formats
                    // RewardPlusRP with 2 and 5; -25 formats RewardMinusRP with 2 and 5.
                    case Rewards.Type.RP:
                        if( showNumericReward( reward, ref reward.value.iValue, "RewardPlusRP", "RewardMinusRP", 10 ) )
                        {
                            return;
                        }
                        break;
                    case Rewards.Type.RankUp:
                        if( reward.value.iValue > 0 )
                        {
                            // ulValue is cast to a server ID and iValue is the rating passed to
                            // the rank display.
                            int serverID = (int)reward.value.ulValue;
                            int rating = reward.value.iValue;
                            if( XDebug.Verify( RankLevelControllerPrefab != null ) )
                            {
                                if( XDebug.Verify( RewardTarget != null ) )
                                {
                                    // A rank display that still exists blocks a second one.
                                    // HideEffects clears the field when it hides the display.
                                    if( XDebug.Verify( rankLevelController == null ) )
                                    {
                                        rankLevelController = Instantiate( RankLevelControllerPrefab, RewardTarget );
                                        rankLevelController.Show( serverID, rating );
                                    }
                                }
                            }

                            // A zero auto delay means no self-dismissal, so the player must click
                            // past this reward.
                            EnableClickAfterDelay( 0.0f );
                            showingReward = reward;
                            reward.value.iValue = 0;
                            return;
                        }
                        break;
                    case Rewards.Type.Cards:
                    {
                        var cardGuid = new GUID( reward.value.ulValue );
                        // The low seven bits of iValue give the copy count. Any set bit in the low
                        // seven bits of jValue marks the card as added to the deck. Example:
                        // iValue 3 shows the count label with 3, and iValue 1 hides the label.
                        var cardCount = (uint)( reward.value.iValue & 0x7F );
                        var addedToDeck = ( reward.value.jValue & 0x7F ) != 0;
                        
                        var cardData = CardDatabase.Instance.GetCardData( cardGuid );
                        if( XDebug.Verify( cardGuid != GUID.Invalid && cardData != null ) )
                        {
                            if( XDebug.Verify( CardCount != null ) )
                            {
                                if( cardCount == 1 )
                                {
                                    CardCount.gameObject.SetActive( false );
                                }
                                else
                                {
                                    CardCount.gameObject.SetActive( true );
                                    CardCount.Text = Localization.GetFormatted( "RewardCardCount", cardCount );
                                }
                            }

                            if( XDebug.Verify( AddedToDeck != null ) )
                            {
                                AddedToDeck.gameObject.SetActive( addedToDeck );
                                AddedToDeck.Text = Localization.Get( "Added to deck" );
                            }

                            if( XDebug.Verify( CardTarget != null ) )
                            {
                                // The previous card goes through SafeDestroy by ref before the
                                // null check decides whether a new one is created. A new card is
                                // placed at CardTarget, and its local scale is multiplied
                                // component by component by CardTarget's.
                                GameObjectUtil.SafeDestroy( ref card );

                                if( card == null )
                                {
                                    card = Card.Instantiate( cardData );
                                    card.transform.position = CardTarget.position;
                                    card.transform.rotation = CardTarget.rotation;
                                    card.transform.SetParent( CardTarget );
                                    card.transform.localScale = new Vector3( card.transform.localScale.x * CardTarget.localScale.x,
                                        card.transform.localScale.y * CardTarget.localScale.y,
                                        card.transform.localScale.z * CardTarget.localScale.z );
                                }

                                uint lp = uint.MaxValue;
                                card.Init( IID.Invalid, cardData, BurnState.Available, 0, CardFlags.None, lp, lp, false );
                                card.SetDisplayOnly( null );
                                // The card is put at 0 and then at 1, so each reuse starts from
                                // the 0 state. HideEffects later returns it to 0 and waits its
                                // LerpToggle transition time.
                                card.ShowCard( 0f, false );
                                card.ShowCard( 1f, true );

                                if( CardVfx != null )
                                {
                                    CardVfx.SetActive( true );
                                }
                            }

                            // Cards need a click to advance, because the auto delay is zero.
                            showingReward = reward;
                            EnableClickAfterDelay( 0.0f );
                            return;
                        }
                        break;
                    }
                    // The first check only flags a mission GUID missing from the client
                    // collection. The reward still goes to instanceDailyMission, which returns
                    // null for a missing mission, and the reward is then skipped.
                    case Rewards.Type.DailyMissionGuidAdd:
                    {
                        var dailyMissionGuid = new GUID( reward.value.ulValue );
                        if( XDebug.Verify( ClientController.IsInstantiated && ClientController.Instance.DailyMissionCollection != null )
                            && ClientController.Instance.DailyMissionCollection.Get( dailyMissionGuid ) == null )
                        {
                            XDebug.Verify( false );
                        }

                        if( XDebug.Verify( instanceDailyMission( dailyMissionGuid ) != null ) )
                        {
                            showingReward = reward;
                            EnableClickAfterDelay( 0.0f );
                            return;
                        }
                        break;
                     }
                    case Rewards.Type.DailyMissionProgress:
                    {
                        // iValue is the old progress, jValue the new one, and a nonzero kValue
                        // marks completion. The threshold comes from the daily mission database.
                        // An unknown GUID is logged and skipped.
                        int oldProgress = reward.value.iValue;
                        int progress = reward.value.jValue;
                        bool isComplete = reward.value.kValue != 0;
                        var dailyMissionGuid = new GUID( reward.value.ulValue );

                        var dailyMissionData = MTSingleton<DailyMissionDatabase>.Instance.Get( dailyMissionGuid );
                        if( dailyMissionData == null )
                        {
                            XDebug.LogWarning
                                ( "Failed to find daily mission: {0}"
                                , dailyMissionGuid );
                            // Skips this reward and moves on to the next one in the queue.
                            break;
                        }

                        if( !XDebug.Verify( DailyProgressController != null ) )
                            return;
                        
                        // A mission card is spawned for the progress display as well. It joins
                        // DailyMissions, so HideEffects animates it out.
                        var dailyMission = instanceDailyMission( dailyMissionGuid );
                        if( XDebug.Verify( dailyMission != null ) )
                        {
                            DailyProgressController.Show( dailyMission, oldProgress, progress, (int)dailyMissionData.Threshold, isComplete );
                            showingReward = reward;
                            EnableClickAfterDelay( 0.0f );
                            return;
                        }
                        break;
                    }
                    case Rewards.Type.Portrait:
                        if( reward.value.iValue > 0 )
                        {
                            // The GUID in ulValue goes to the portrait component on
                            // PortraitAnimator's object. The animator is enabled even when that
                            // component is missing, and the cardback case below works the same
                            // way.
                            var portraitId = new GUID( reward.value.ulValue );
                            var rewardsPortrait = PortraitAnimator.gameObject.GetComponent<RewardsControllerPortrait>();
                            if( XDebug.Verify(  rewardsPortrait != null ) )
                            {
                                rewardsPortrait.SetPortrait( portraitId );
                            }
                            PortraitAnimator.SetBool( AnimatorParamEnabled, true );
                            EnableClickAfterDelay( 0.0f );
                            showingReward = reward;
                            reward.value.iValue = 0;
                            return;
                        }
                        break;
                    case Rewards.Type.Cardback:
                        if( reward.value.iValue > 0 )
                        {
                            var rewardsCardback = CardbackAnimator.gameObject.GetComponent<RewardsControllerCardback>();
                            if( XDebug.Verify( rewardsCardback != null ) )
                            {
                                var cardbackId = new GUID( reward.value.ulValue );
                                rewardsCardback.SetCardback( cardbackId );
                            }
                            CardbackAnimator.SetBool( AnimatorParamEnabled, true );
                            EnableClickAfterDelay( 0.0f );
                            showingReward = reward;
                            reward.value.iValue = 0;
                            return;
                        }
                        break;
                    // Entries with ulValue of 0 or 1 are skipped. Otherwise the GUID must name
                    // card data, which is shown on a PathCard created once at CardTarget and
                    // reused by later modifier rewards.
                    case Rewards.Type.PlayerModifier:
                        if( reward.value.iValue > 0 )
                        {
                            var modifierId = new GUID( reward.value.ulValue );
                            if( reward.value.ulValue > 1 )
                            {
                                var cardData = CardDatabase.Instance.GetCardData( modifierId );
                                if( XDebug.Verify( modifierId != GUID.Invalid && cardData != null ) )
                                {
                                    if( XDebug.Verify( CardTarget != null ) )
                                    {
                                        if( pathcard == null )
                                        {
                                            pathcard = PathCard.Instantiate();
                                            pathcard.transform.position = CardTarget.position;
                                            pathcard.transform.rotation = CardTarget.rotation;
                                            pathcard.transform.SetParent( CardTarget );
                                            pathcard.transform.localScale = new Vector3( pathcard.transform.localScale.x * CardTarget.localScale.x,
                                                pathcard.transform.localScale.y * CardTarget.localScale.y,
                                                pathcard.transform.localScale.z * CardTarget.localScale.z );
                                        }

                                        // Reinitialized on each use, so a reused path card always
                                        // shows the current modifier's card data.
                                        pathcard.Init( IID.Invalid, cardData, 0, CardFlags.None, false );
                                        pathcard.Setup( null );
                                        pathcard.SetDisplayOnly( null );
                                        pathcard.ShowCard( 0f, false );
                                        pathcard.ShowCard( 1f, true );
                                    }

                                    EnableClickAfterDelay( 0.0f );
                                    showingReward = reward;
                                    reward.value.iValue = 0;
                                    return;
                                }
                            }
                        }
                        break;
                    case Rewards.Type.Item:
                    {
                        var itemId = new GUID( reward.value.ulValue );
                        var itemCount = reward.value.iValue;
                        // Only booster items with a positive count are shown, and other items are
                        // skipped.
                        if( Item.IsBooster( itemId ) && itemCount > 0 )
                        {
                            cardPack = Instantiate( GameDatabase.Instance.prefabs.CardPack, CardPackTarget, false );
                            cardPack.Initialize( new GUID( reward.value.ulValue ) );
                            // The pack and all its children take this controller's layer.
                            cardPack.gameObject.SetLayerRecursively( gameObject.layer );
                            cardPack.AnimateShow();
                            // The count goes to a count-aware format, and the text toggle is
                            // switched on. HideEffects waits for that toggle to turn off again.
                            CardPackText.Text = Localization.GetFormattedCount("RewardPackCore", reward.value.iValue);
                            if (CardPackTextLerpToggle != null)
                                CardPackTextLerpToggle.IsOn = true;
                            EnableClickAfterDelay( 0.0f );
                            showingReward = reward;
                            reward.value.iValue = 0;
                            return;
                        }
                        break;
                    }
                    }
                }
            }

            // The queue is exhausted: the reused card and path card are destroyed before the
            // completion action runs. The controller itself stays until Hide is called.
            GameObjectUtil.SafeDestroy( ref card );
            GameObjectUtil.SafeDestroy( ref pathcard );

            if( OnRewardsComplete != null )
            {
                OnRewardsComplete();
            }
        }

        /// <summary>
        /// Starts every hide that applies at once and calls callback when the last one ends. Each
        /// delayed hide raises a flag or a counter captured by the closures, lowers it when its
        /// timer or event fires, then calls tryCallCallbackIfAllHidden. The final call covers the
        /// case where nothing had to hide; there the callback runs before HideEffects returns.
        /// </summary>
        private void HideEffects( Action callback )
        {
            bool isEmblemHiding = false;
            bool isPortraitHiding = false;
            bool isCardbackHiding = false;
            bool isCardPackHiding = false;
            bool isCardPackTextHiding = false;
            bool isRewardGoldFxHiding = false;
            bool isRewardEssenceFxHiding = false;
            int dailyMissionsHidingCount = 0;
            bool isCardHiding = false;
            bool isPathCardHiding = false;
            bool isRankLevelHiding = false;
            bool isMiscProgressHiding = false;

            Action tryCallCallbackIfAllHidden = () => 
            {
                if (!isEmblemHiding && 
                    !isPortraitHiding && 
                    !isCardbackHiding && 
                    !isCardPackHiding && 
                    !isCardPackTextHiding && 
                    dailyMissionsHidingCount == 0 && 
                    !isCardHiding && 
                    !isPathCardHiding && 
                    !isRankLevelHiding && 
                    !isRewardGoldFxHiding && 
                    !isRewardEssenceFxHiding && 
                    !isMiscProgressHiding && 
                    callback != null)
                {
                    callback();
                }
            };

            // The Enabled bool doubles as the record of which animators are showing, so only those
            // get a hide wait.
            if ( EmblemAnimator.GetBool( AnimatorParamEnabled ) )
            {
                isEmblemHiding = true;
                this.DoAfterDelay(EmblemHideAnimationLength, () => 
                {
                    isEmblemHiding = false;
                    tryCallCallbackIfAllHidden();
                });
                EmblemAnimator.SetBool( AnimatorParamEnabled, false );
            }
            if( PortraitAnimator.GetBool( AnimatorParamEnabled ) )
            {
                isPortraitHiding = true;
                this.DoAfterDelay(PortraitHideAnimationLength, () => 
                {
                    isPortraitHiding = false;
                    tryCallCallbackIfAllHidden();
                });
                PortraitAnimator.SetBool( AnimatorParamEnabled, false );
            }
            if( CardbackAnimator.GetBool( AnimatorParamEnabled ) )
            {
                isCardbackHiding = true;
                this.DoAfterDelay(CardbackHideAnimationLength, () => 
                {
                    isCardbackHiding = false;
                    tryCallCallbackIfAllHidden();
                });
                CardbackAnimator.SetBool( AnimatorParamEnabled, false );
            }
            // The reward text panel, the card effect and the card labels are turned off without
            // any wait.
            if( RewardPanel != null )
            {
                RewardPanel.IsOn = false;
            }
            if( CardVfx != null )
            {
                CardVfx.SetActive( false );
            }
            SafeSetActive( CardCount, false );
            SafeSetActive( AddedToDeck, false );

            // For a shown gold reward, the pending count is raised here and lowered after the hide
            // animation, while the switch below lowers it at once. The gold counter therefore
            // stays held until the effect is gone. Example with one gold reward: count 1 goes up
            // to 2 here, down to 1 below, then to 0 after the hide, which re-enables the counter.
            if (rewardGoldFx != null)
            {
                isRewardGoldFxHiding = true;
                rewardGoldFx.Hide();

                if (showingReward != null && showingReward.type == Rewards.Type.Gold && TopBar.IsInstantiated)
                {
                    pendingRewardsGold++;
                    this.DoAfterDelay(rewardGoldFx.HideAnimationLength, () =>
                    {
                        if (--pendingRewardsGold == 0)
                        {
                            TopBar.Instance.GoldCounter.ReenableAnimation(ref goldCounterToken);
                        }
                    });
                }
                
                this.DoAfterDelay(rewardGoldFx.HideAnimationLength, () => 
                {
                    isRewardGoldFxHiding = false;
                    tryCallCallbackIfAllHidden();
                });
                // The delays were read before this, so clearing the field now lets the next gold
                // reward spawn a fresh effect without touching the old one's timers.
                rewardGoldFx = null;
            }
            
            // Same holding pattern as gold, applied to essence and its counter.
            if (rewardEssenceFx != null)
            {
                isRewardEssenceFxHiding = true;
                rewardEssenceFx.Hide();

                if (showingReward != null && showingReward.type == Rewards.Type.Essence && TopBar.IsInstantiated)
                {
                    pendingRewardsEssence++;
                    this.DoAfterDelay(rewardEssenceFx.HideAnimationLength, () => 
                    {
                        if( --pendingRewardsEssence == 0 )
                        {
                            TopBar.Instance.EssenceCounter.ReenableAnimation(ref essenceCounterToken);
                        }
                    });
                }
                
                this.DoAfterDelay(rewardEssenceFx.HideAnimationLength, () => 
                {
                    isRewardEssenceFxHiding = false;
                    tryCallCallbackIfAllHidden();
                });
                rewardEssenceFx = null;
            }

            // The card is kept, not destroyed, so the next Cards reward can reuse it; only its
            // hide transition is waited for.
            if( card != null )
            {
                if( XDebug.Verify( card.gameObject != null ) )
                {
                    isCardHiding = true;
                    this.DoAfterDelay(card.LerpToggle.TransitionSec, () => 
                    {
                        isCardHiding = false;
                        tryCallCallbackIfAllHidden();
                    });
                    card.ShowCard( 0f, true );
                }
            }

            if( pathcard != null )
            {
                if( XDebug.Verify( pathcard.gameObject != null ) )
                {
                    isPathCardHiding = true;
                    this.DoAfterDelay(pathcard.LerpToggle.TransitionSec, () => 
                    {
                        isPathCardHiding = false;
                        tryCallCallbackIfAllHidden();
                    });
                    pathcard.ShowCard( 0f, true );
                }
            }

            // Waited for by its own HideDelay; the field is cleared so a later RankUp passes its
            // single-instance check.
            if (rankLevelController != null)
            {
                isRankLevelHiding = true;
                this.DoAfterDelay(rankLevelController.HideDelay, () => 
                {
                    isRankLevelHiding = false;
                    tryCallCallbackIfAllHidden();
                });
                rankLevelController.Hide();
                rankLevelController = null;
            }

            // additional cleanup
            if (DailyMissions != null)
            {
                // The override path does not touch dailyMissionsHidingCount, so the callback does
                // not wait for those missions.
                if (DailyMissionAnimateOutOverride != null)
                {
                    DailyMissionAnimateOutOverride(DailyMissions);
                }
                else
                {
                    Action<DailyMission> hideDailyMission = dailyMission =>
                    {
                        // Each mission raises the counter before it subscribes. Its one-shot
                        // handler removes itself, lowers the counter and retries the callback.
                        dailyMissionsHidingCount++;
                        EventHandler onAnimatedOut = null;
                        onAnimatedOut = new EventHandler((sender, args) =>
                        {
                            dailyMission.AnimatedOut -= onAnimatedOut;
                            dailyMissionsHidingCount--;
                            tryCallCallbackIfAllHidden();
                        });
                        dailyMission.AnimatedOut += onAnimatedOut;
                        dailyMission.AnimateOut();
                    };
                    foreach (var dailyMission in DailyMissions)
                    {
                        hideDailyMission(dailyMission);
                    }
                }
                // Cleared in both paths, so the next reward starts a new list in
                // instanceDailyMission.
                DailyMissions = null;
            }

            // A local copy lets the handler destroy the right pack after the field has been
            // cleared for the next reward.
            if (cardPack != null)
            {
                isCardPackHiding = true;
                EventHandler onCardPackHidden = null;
                var cardPackLocal = cardPack;
                onCardPackHidden = new EventHandler((sender, args) =>
                {
                    cardPackLocal.AnimatedHidden -= onCardPackHidden;
                    Destroy(cardPackLocal.gameObject);
                    isCardPackHiding = false;
                    tryCallCallbackIfAllHidden();
                });
                cardPack.AnimatedHidden += onCardPackHidden;
                cardPack.AnimateHide();
                cardPack = null;
            }

            // Waits only when the text is on. The handler ignores completions that leave it on and
            // removes itself on the first one that turns it off.
            if (CardPackTextLerpToggle != null)
            {
                if (CardPackTextLerpToggle.IsOn)
                {
                    isCardPackTextHiding = true;
                    EventHandler<LerpCompleteArgs> onCardPackTextLerpComplete = null;
                    onCardPackTextLerpComplete = new EventHandler<LerpCompleteArgs>((sender, args) =>
                    {
                        if (!args.IsOn)
                        {
                            CardPackTextLerpToggle.OnLerpComplete -= onCardPackTextLerpComplete;
                            isCardPackTextHiding = false;
                            tryCallCallbackIfAllHidden();
                        }
                    });
                    CardPackTextLerpToggle.SetIsOnWithComplete(false, onCardPackTextLerpComplete);
                }
            }

            // Hidden and waited for by its HideDelay in the same way as the rank display.
            if (miscProgressController != null)
            {
                isMiscProgressHiding = true;
                this.DoAfterDelay(miscProgressController.HideDelay, () => 
                {
                    isMiscProgressHiding = false;
                    tryCallCallbackIfAllHidden();
                });
                miscProgressController.Hide();
                miscProgressController = null;
            }

            // Releases the top-bar counter held for the reward just shown; a counter is re-enabled
            // when its pending count reaches zero.
            if( showingReward != null && TopBar.IsInstantiated )
            {
                switch( showingReward.type )
                {
                case Rewards.Type.Gold:
                    if( --pendingRewardsGold == 0 )
                        TopBar.Instance.GoldCounter.ReenableAnimation( ref goldCounterToken );
                    break;
                case Rewards.Type.Essence:
                    if( --pendingRewardsEssence == 0 )
                        TopBar.Instance.EssenceCounter.ReenableAnimation( ref essenceCounterToken );
                    break;
                case Rewards.Type.Premium:
                    if( --pendingRewardsPremium == 0 )
                        TopBar.Instance.PremiumCounter.ReenableAnimation( ref premiumCounterToken );
                    break;
                case Rewards.Type.Item:
                    if( Item.IsBooster( new GUID( showingReward.value.ulValue ) ) )
                    {
                        if( --pendingRewardsBoosters == 0 )
                            TopBar.Instance.BoosterCounter.ReenableAnimation( ref boosterCounterToken );
                    }
                    break;
                }
            }

            // Cleared before the final check, so the next reward starts with no reward recorded as
            // on screen.
            showingReward = null;
            
            tryCallCallbackIfAllHidden();
        }

        /// <summary>
        /// Event handler that expects the sender to be a DailyMission. It removes itself from that
        /// mission's AnimatedOut event and destroys the mission's GameObject.
        /// </summary>
        private void DailyMissionAnimatedOut( object untypedDailyMission, EventArgs unused )
        {
            var dailyMission = untypedDailyMission as DailyMission;
            if( XDebug.Verify( dailyMission != null ) )
            {
                dailyMission.AnimatedOut -= DailyMissionAnimatedOut;
                Destroy( dailyMission.gameObject );
            }
        }

        /// <summary>
        /// Hides all current effects and destroys the controller only after the last hide has
        /// finished.
        /// </summary>
        public void Hide()
        {
            HideEffects(delegate()
            {
                Destroy( gameObject );
            });
        }

        /// <summary>
        /// Because of the MonoBehaviour constraint, the != test uses UnityEngine.Object's
        /// overloaded operator, so destroyed components count as null too.
        /// </summary>
        private static void SafeSetActive<T>( T monoBehaviour, bool active ) where T : MonoBehaviour
        {
            if( monoBehaviour != null )
            {
                monoBehaviour.gameObject.SetActive( active );
            }
        }

        /// <summary>
        /// Returns false and shows nothing when the value is zero or negative and there is no minus
        /// key. Otherwise it passes value / basis and value % basis to the format and shows the
        /// result. A non-positive basis is flagged and replaced by 1. Example: basis 1 and value 40
        /// give 40 and 0. The value is only read, never changed.
        /// </summary>
        private bool showNumericReward( 
            Rewards.Reward reward, 
            ref int value,
            string formatString, 
            [CanBeNull] string minusFormatString = null,
            int basis = 1 )
        {
            if( value <= 0 && minusFormatString == null )
            {
                return false;
            }
            
            if( !XDebug.Verify( basis > 0 ) )
            {
                basis = 1;
            }

            string formattedName;
            // Zero with a minus key takes the plus branch and formats 0 and 0.
            if( minusFormatString != null && value < 0 )
            {
                // Negative amounts are split on their absolute value, so the minus format gets
                // positive parts.
                int absvalue = XMath.Abs( value );
                formattedName = Localization.GetFormatted( minusFormatString, absvalue / basis, absvalue % basis );
            }
            else
            {
                formattedName = Localization.GetFormatted( formatString, value / basis, value % basis );
            }

            showRewardText( reward, formattedName );
            return true;
        }

        /// <summary>
        /// Turns the reward panel on and sets its text; the panel is left alone when the text field
        /// is missing.
        /// </summary>
        private void setRewardText(string text)
        {
            if( XDebug.Verify( RewardText != null ) )
            {
                if( XDebug.Verify( RewardPanel != null ) )
                {
                    RewardPanel.IsOn = true;
                }
                RewardText.Text = text;
            }
        }
        
        /// <summary>
        /// Plays the rewards sound when AudioData has one, shows the text, records the reward and
        /// lets it advance by itself after RewardAutoDelay.
        /// </summary>
        private void showRewardText(Rewards.Reward reward, string text)
        {
            var mSnd = GlobalSingleton<AudioData>.Instance.RewardsText;
            if (mSnd == null)
            {
            } else {
                mSnd.Play2D();
            }
            
            setRewardText( text );
            showingReward = reward;
            EnableClickAfterDelay( RewardAutoDelay );
        }

        /// <summary>
        /// Returns null without creating anything when the client's mission collection or the
        /// mission's data is missing. Otherwise it spawns a display-only mission card, adds it to
        /// DailyMissions for HideEffects and starts its entry animation. ClientController.Instance
        /// is read without an instantiation check.
        /// </summary>
        private DailyMission instanceDailyMission( GUID dailyMissionGuid )
        {
            CDailyMissionCollection collection = ClientController.Instance.DailyMissionCollection;
            if( !XDebug.Verify( collection != null ) )
            {
                return null;
            }
            CDailyMission data = collection.Get( dailyMissionGuid );
            if( !XDebug.Verify( data != null ) )
            {
                return null;
            }

            Transform container;
            // Falls back to this controller's own transform when the progress controller or its
            // container is missing.
            if( XDebug.Verify( DailyProgressController != null && DailyProgressController.DailyMissionContainer != null ) )
            {
                // use defined container from ccg tour
                container = DailyProgressController.DailyMissionContainer;
            }
            else
            {
                container = transform;
            }

            var dailyMission = Instantiate( GameDatabase.Instance.prefabs.DailyMission, container );
            if( XDebug.Verify( dailyMission != null ) )
            {
                if( DailyMissions == null )
                {
                    DailyMissions = new List<DailyMission>();
                }
                DailyMissions.Add( dailyMission );
                dailyMission.Initialize( data );
                dailyMission.SetGlowBorder( true );
                // Display only: reroll and claim are both turned off.
                dailyMission.RerollButtonAvailable = false;
                dailyMission.IsClaimEnabled = false;
                dailyMission.AnimateIn();
            }

            return dailyMission;
        }

        /// <summary>
        /// Stops any earlier scheduling first, so only one click-enable coroutine runs. While
        /// rewards or level-up stages remain, click opens after RewardDelay and the modal clears
        /// itself autoadvance seconds later. For the last reward, click opens after Delay and
        /// nothing advances automatically. Example with defaults: a text reward mid-queue can be
        /// clicked after 0.2 s and advances by itself at 2.2 s.
        /// </summary>
        private void EnableClickAfterDelay( float autoadvance )
        {
            StopAllCoroutines();

            // A level-up in progress counts as more to show, because its reward is pushed back
            // onto the queue.
            if( ( Rewards != null && !Rewards.Empty ) || ( levelupState != LevelupState.None ) )
            {
                StartCoroutine( enableClickAfterDelay( RewardDelay, autoadvance ) );
            }
            else
            {
                StartCoroutine( enableClickAfterDelay( Delay ) );
            }
        }

        private IEnumerator enableClickAfterDelay(float delay, float autoClickDelay = 0f)
        {
            // The DisplayReward modal is raised at once, so the reward stays modal during the wait
            // before clicks are allowed.
            ModalStates.Instance.Set(ModalState.DisplayReward, null, null);

            yield return new WaitForSeconds(delay);

            // The end function hides the current effects and then calls showInternal for the next
            // reward; it runs whenever the modal is cleared.
            ModalStates.Instance.SetEndFunction(ModalState.DisplayReward, () =>
            {
                // Ends this coroutine if it is still waiting to clear the modal, so a click does
                // not also trigger a timed advance.
                StopAllCoroutines();
                HideEffects(showInternal);
            });
            ModalStates.Instance.EnableClickToClear(ModalState.DisplayReward);

            // A positive auto delay clears the modal after that many more seconds, as a click
            // would.
            if (autoClickDelay > 0f)
            {
                yield return new WaitForSeconds(autoClickDelay);
                ModalStates.Instance.Clear(ModalState.DisplayReward);
            }
        }

        /// <summary>
        /// Passes clicks on this controller's area to the full-screen overlay, but only while that
        /// overlay has clicks enabled.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if( XDebug.Verify( FullScreenOverlay.IsInstantiated ) )
            {
                if( FullScreenOverlay.Instance.IsClickEnabled )
                {
                    FullScreenOverlay.Instance.OnPointerClick( eventData );
                }
            }
        }

        /// <summary>
        /// Stages of a level-up in the order they are shown. showInternal compares states with &lt;
        /// and &lt;=, so the declaration order is the display order.
        /// </summary>
        private enum LevelupState
        {
            None,
            Level,
            Hp,
            MinDeck,

            ArtifactSlots,
            RelicSlots,

            PuzzleModeUnlocked,
            GauntletModeUnlocked,
            TwoVsTwoModeUnlocked,
            RankedModeUnlocked,
            ArenaModeUnlocked,
        }

        /// <summary>
        /// Effects for the gold and essence reward on screen; HideEffects hides them and clears the
        /// fields.
        /// </summary>
        private RewardGold rewardGoldFx;
        private RewardEssence rewardEssenceFx;
        /// <summary>
        /// Tokens from the top bar's DisableAnimation calls, handed back by ref to
        /// ReenableAnimation.
        /// </summary>
        private int goldCounterToken;
        private int essenceCounterToken;
        private int premiumCounterToken;
        private int boosterCounterToken;
        private RewardsControllerRankLevel rankLevelController;
        private RewardsControllerMiscProgress miscProgressController;
        /// <summary>
        /// Carries over between showInternal calls, so a reinserted LevelUp resumes at its next
        /// stage. It also keeps EnableClickAfterDelay on the short mid-queue path.
        /// </summary>
        private LevelupState levelupState = LevelupState.None;
        /// <summary>
        /// Created by a Cards reward and reused by later ones; destroyed when the queue ends.
        /// </summary>
        private Card card;
        private PathCard pathcard;
        /// <summary>
        /// Exists only while a booster pack is showing; HideEffects clears it and destroys the pack
        /// once its hide animation ends.
        /// </summary>
        private CardPack cardPack;
    }
}

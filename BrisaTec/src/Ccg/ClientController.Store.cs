/*
 * Applies reward lists to the player's data and runs store, crafting, pack, chest and
 * code-redemption requests, each answered locally in standalone mode or sent to the server
 * otherwise. ApplyRewards walks a Rewards list and changes playerData according to each reward's
 * type, inserting follow-up LevelUp or MaatUp entries as it goes, then forwards server-sourced
 * lists to the game controller. The local* helpers keep playerData and LocalPlayerSave in step in
 * standalone mode and raise property-change notifications. Each network request first registers a
 * response handler to get a callback handle, then sends a message carrying that handle so the
 * reply reaches the handler, which turns it into the caller's callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Global network interface. Handles all communication with the management server.
    /// </summary>
    public partial class ClientController : GlobalSingleton<ClientController>
    {
        // generates any Ui response required for recieving a reward e.g. gold acquired animation -
        //	 this ensures a reward will not display both client-side and server-side
        // fromServer -	if true, this is an attribute received from the server as an actual player stat
        //					if false, this is an attribute that is being granted to the player and will be relayed back to the server to update stats
        /// <summary>
        /// Commits rewards to the player.
        /// </summary>
        /// <param name="rewards">List of rewards to apply.</param>
        /// <param name="matchType">Type of match if rewards given due to match completion.</param>
        /// <param name="fromServer">True if the rewards came from the server.</param>
        /// <returns>True if any rewards were committed. False if none were applied.</returns>
        public bool ApplyRewards(Rewards rewards, MatchType matchType, bool fromServer = false)
        {
            // A null or empty list returns false at once, so neither playerData nor the game
            // controller is touched.
            if (rewards == null || rewards.Count == 0)
            {
                return false;
            }

            // applied only ever moves from false to true: the |= uses mean a reward that applies
            // nothing cannot clear a flag set by an earlier reward.
            var applied = false;

            XDebug.Verify(playerData != null);
            // When playerData is null the whole loop is skipped and applied stays false, but the
            // game-controller forwarding below still runs.
            if (playerData != null)
            {
                // An index loop is needed because the Experience and Maat cases insert into
                // rewards mid-iteration; Count is re-read each pass, so an entry inserted at index
                // + 1 is visited on the very next iteration.
                for (int index = 0; index < rewards.Count; ++index)
                {
                    Rewards.Reward reward = rewards[index];
                    switch (reward.type)
                    {
                        case Rewards.Type.MissionGuid:
                            // Mission rewards carry the mission guid in ulValue and use iValue as
                            // a nonzero "still to grant" marker.
                            var missionGuid = new GUID(reward.value.ulValue);
                            if (missionGuid != GUID.Invalid)
                            {
                                XDebug.Verify(playerData.Missions != null);
                                // A mission is completed only when iValue is nonzero and the
                                // mission is not already complete, so a repeated mission reward
                                // changes nothing and leaves applied untouched.
                                if (playerData.Missions != null && 0 != reward.value.iValue) //! reward value is set to zero if mission has already granted the reward
                                {
                                    if (!playerData.Missions.IsComplete(missionGuid))
                                    {
                                        MissionController.Complete(playerData.Missions, missionGuid);
                                        applied = true;
                                    }
                                }
                            }
                            break;

                        case Rewards.Type.PuzzleGuid:
                            var puzzleGuid = new GUID(reward.value.ulValue);
                            // Puzzle rewards set applied whenever the guid is valid and iValue is
                            // nonzero, even when Puzzle.Complete returns false; only a true return
                            // adds the guid to PuzzleCompleted.
                            if (puzzleGuid != GUID.Invalid && 0 != reward.value.iValue)
                            {
                                if (Puzzle.Complete(playerData, puzzleGuid))
                                {
                                    PuzzleCompleted.Add(puzzleGuid);//! used to disqualify client side rewards that may follow.
                                }
                                applied = true;
                            }
                            break;

                        case Rewards.Type.GauntletStage:
                            int stageIndex = reward.value.iValue;
                            var dbid = new DBID(reward.value.ulValue);
                            // jValue encodes the stage outcome: 1 gives won, 0 gives lost, and any
                            // other value, for example 2, passes both as false to Complete.
                            var won = (reward.value.jValue == 1);
                            var lost = (reward.value.jValue == 0);
                            if (dbid != DBID.Invalid)
                            {
                                XDebug.Verify(playerData.GauntletState != null, "ClientController.ApplyRewards() - null gauntlet state");
                                if (playerData.GauntletState != null)
                                {
                                    playerData.GauntletState.Complete(stageIndex, dbid, won, lost);
                                    applied = true;
                                }
                            }
                            break;

                        case Rewards.Type.GauntletLevel:
                            // The level stage index travels in iValue and the DBID in ulValue;
                            // this case reads gauntlet state through the PlayerData property
                            // rather than the playerData field.
                            int levelStage = reward.value.iValue;
                            var levelDbid = new DBID(reward.value.ulValue);
                            if (levelDbid != DBID.Invalid)
                            {
                                XDebug.Verify(PlayerData.GauntletState != null);
                                if (PlayerData.GauntletState != null)
                                {
                                    PlayerData.GauntletState.CompleteLevel(levelStage, levelDbid);
                                    applied = true;
                                }
                            }
                            break;

                        case Rewards.Type.Experience:
                            // Server-sourced Experience rewards are not applied here and do not
                            // set applied; the same holds for Maat and Emblem below.
                            if (fromServer) {
                                break;
                            }

                            // Before the XP is added, the pre-award experience is written into
                            // jValue and the pre-award level into kValue of reward.value, next to
                            // the XP amount in iValue.
                            reward.value.jValue = PlayerData.Experience;
                            var oldLevel = reward.value.kValue = PlayerData.Level;
                            // Level, experience and the XP amount are passed by ref along with the
                            // list and index; a true return means a level was gained and triggers
                            // the LevelUp insertion.
                            if (WorldDatabase.Instance.AddXpAndCheckPlayerLevel(ref playerData.Level, ref playerData.Experience, ref reward.value.iValue, rewards, index))
                            {
                                // The LevelUp entry holds the old level in ulValue and the new
                                // level in iValue, e.g. going from level 4 to 5 gives ulValue 4
                                // and iValue 5. The switch has no LevelUp case, so visiting it
                                // next iteration changes nothing.
                                var levelUpReward = new Rewards.Reward(Rewards.Type.LevelUp);
                                levelUpReward.value.ulValue = (ulong)oldLevel;
                                levelUpReward.value.iValue = playerData.Level;
                                rewards.Insert(index + 1, levelUpReward);
                            }
                            applied = true;
                            break;

                        case Rewards.Type.Maat:
                            if (fromServer) {
                                break;
                            }

                            // Maat works like experience, but the inserted MaatUp entry carries no
                            // values; MaatUp also has no case in the switch.
                            if (WorldDatabase.Instance.AddAndCheckMaat(ref playerData.Maat, ref reward.value.iValue))
                            {
                                var maatUpReward = new Rewards.Reward(Rewards.Type.MaatUp);
                                rewards.Insert(index + 1, maatUpReward);
                            }
                            applied = true;
                            break;

                        case Rewards.Type.Gold:
                            // Gold, Essence and Premium go through applyReward with their own
                            // field, cap and property id; fromServer is passed on, and the
                            // helper's result is ORed into applied.
                            applied |= applyReward(reward, ref playerData.Gold, Globals.MaxGold, Property.Gold, fromServer);
                            break;

                        case Rewards.Type.Essence:
                            applied |= applyReward(reward, ref playerData.Essence, Globals.MaxEssence, Property.Essence, fromServer);
                            break;

                        case Rewards.Type.Premium:
                            applied |= applyReward(reward, ref playerData.Premium, Globals.MaxPremium, Property.Mythril, fromServer);
                            break;

                        case Rewards.Type.Emblem:
                            // Server-sourced emblems are filtered out here before applyReward is
                            // reached, even though applyReward also receives fromServer.
                            if (fromServer) {
                                break;
                            }
                            applied |= applyReward(reward, ref playerData.Emblems, Globals.MaxEmblems, Property.Emblems, fromServer);
                            break;

                        case Rewards.Type.RP:
                            // applyRP is the only helper that gets the whole list and the current
                            // index as well as the reward.
                            applied |= applyRP(rewards, index, reward, fromServer);
                            break;

                        case Rewards.Type.Cards:
                            applied |= applyCardRewards(reward, fromServer);
                            break;

                        // Item rewards are recognised but nothing is applied and applied is left
                        // unchanged.
                        case Rewards.Type.Item:
                            break;

                        case Rewards.Type.DailyMissionsUnlocked:
                            // The daily-missions flag is set whether or not the reward came from
                            // the server.
                            this.PlayerData.SetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked, true);
                            applied = true;
                            break;

                        case Rewards.Type.Portrait:
                            applied |= applyPortraitReward(reward, fromServer);
                            break;

                        case Rewards.Type.Cardback:
                            applied |= applyCardbackReward(reward, fromServer);
                            break;

                        case Rewards.Type.PlayerModifier:
                            applied |= applyPlayerModifierReward(reward, fromServer);
                            break;
                        case Rewards.Type.LimitedStoreOffer:
                            // Only client-granted limited offers are recorded: the SKU guid in
                            // ulValue maps to the current UTC time, the dictionary is created on
                            // first use, a repeated offer overwrites the earlier timestamp, and
                            // applied is not set.
                            if (!fromServer)
                            {
                                if (this.PlayerData.StoreSkuToLimitedOfferData == null)
                                {
                                    this.PlayerData.StoreSkuToLimitedOfferData = new Dictionary<GUID, DateTime>();
                                }
                                this.PlayerData.StoreSkuToLimitedOfferData[new GUID(reward.value.ulValue)] = DateTime.UtcNow;
                            }
                            break;
                    }
                }
            }

            // Forwarding happens only when connected and a GameController exists; the Verify
            // expects a server-sourced list there, and a client-granted list is not passed on.
            if (!IsStandAlone && GameController.IsInstantiated)
            {
                if (XDebug.Verify(fromServer))
                {
                    GameController.Instance.ReceiveReward(rewards);
                }
            }

            return applied;
        }

        /// <summary>
        /// Indicates whether or not we have claimable daily missions waiting.
        /// </summary>
        public bool HasDailyMissionsToCollect()
        {
            // Returns true on the first daily or breadcrumb mission that is complete and whose
            // guid exists in DailyMissionDatabase; guids unknown to the database are ignored, and
            // without a collection the answer is false.
            if (GlobalSingleton<ClientController>.Instance.HasDailyMissionCollection)
            {
                foreach (var mission in ClientController.Instance.DailyMissionCollection.DailyAndBreadcrumbMissions)
                {
                    DailyMissionData missionData;
                    if (DailyMissionDatabase.Instance.ByGuid.TryGetValue(mission.Guid, out missionData))
                    {
                        if (mission.IsComplete)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Indicates whether or not we have level-up rewards available to collect
        /// </summary>
        public bool HasLevelUpRewardsToCollect()
        {
            // Checks levels 1 through the player's level, clamped to the maximum defined level. A
            // level counts only if its data has a non-empty reward list and it is not marked
            // claimed, e.g. at level 3 with rewards on levels 2 and 3 and only 2 claimed, i = 3
            // returns true.
            int clampedLevel = XMath.Min(this.PlayerLevel, WorldDatabase.Instance.MaxPlayerLevel);
            var claimedSet = this.PlayerData.ClaimedLevelRewards;

            for (int i = 1; i <= clampedLevel; i++)
            {
                var levelData = WorldDatabase.Instance.GetPlayerLevelData(i);
                if (levelData != null)
                {
                    if (levelData.Rewards != null && levelData.Rewards.Count > 0)
                    {
                        // A null claimed set means nothing has been claimed, so any rewarding
                        // level qualifies.
                        if (claimedSet == null || !claimedSet.Get(i))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Indicates whether or not we have Maat-up rewards available to collect
        /// </summary>
        public bool HasMaatRewardsToCollect()
        {
            // Same scan as the level check, applied to Maat indices 1 through the clamped Maat
            // index against ClaimedMaatRewards.
            int clampedMaat = XMath.Min(this.MaatIndex, WorldDatabase.Instance.MaxMaatIndex);
            var claimedSet = this.PlayerData.ClaimedMaatRewards;

            for (int i = 1; i <= clampedMaat; i++)
            {
                var maatData = WorldDatabase.Instance.GetPlayerMaatData(i);
                if (maatData != null)
                {
                    if (maatData.Rewards != null && maatData.Rewards.Count > 0)
                    {
                        if (claimedSet == null || !claimedSet.Get(i))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Indicates whether or not any daily mission is in progress. Unlike like HasDailyMissionsToCollect(), this
        /// also returns true if any mission is in progress but not yet complete.
        /// </summary>
        public bool HasDailyMissionsInProgress()
        {
            // Returns true as soon as any mission has a guid found in the database and not equal
            // to GUID.Invalid; completion state is not consulted.
            if (GlobalSingleton<ClientController>.Instance.HasDailyMissionCollection)
            {
                foreach (var mission in ClientController.Instance.DailyMissionCollection.DailyAndBreadcrumbMissions)
                {
                    DailyMissionData missionData;
                    if (DailyMissionDatabase.Instance.ByGuid.TryGetValue(mission.Guid, out missionData))
                    {
                        if (mission.Guid != GUID.Invalid)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public bool CueDailyMissions
        {
            get
            {
                // The cue is on when something is collectable, or when missions exist and their
                // current checksum differs from LastViewedDailyMissions.
                return HasDailyMissionsToCollect() ||
                       (HasDailyMissionsInProgress() && (CurrentDailyMissionsChecksum != LastViewedDailyMissions));
            }
        }

        public uint CurrentDailyMissionsChecksum
        {
            get
            {
                // Without a daily mission collection the checksum is 0U.
                return HasDailyMissionCollection ? DailyMissionCollection.Checksum(0) : 0U;
            }
        }

        /// <summary>
        /// Standalone-only spend: a connected call, a missing save, a negative price or a price
        /// above the saved balance all return false with nothing changed.
        /// </summary>
        public bool LocalSpendGold(int price)
        {
            if (!XDebug.Verify(IsStandAlone) || !XDebug.Verify(LocalPlayerSave != null))
            {
                return false; //! should not have null data with no connection
            }

            if (!XDebug.Verify(price >= 0))
            {
                return false;
            }

            if (!XDebug.Verify(LocalPlayerSave.Gold >= price))
            {
                return false; //! Should not have tried to spend too much
            }

            // The saved balance is reduced and copied into playerData in one chained assignment,
            // then listeners get the new balance, e.g. 100 gold and a price of 30 leaves both at
            // 70.
            playerData.Gold = LocalPlayerSave.Gold -= price;
            this.PropertyChangeHandler.Activate(Property.Gold, LocalPlayerSave.Gold);
            return true;
        }

        /// <summary>
        /// Overwrites gold in both the save and playerData and notifies listeners; when connected
        /// it does nothing.
        /// </summary>
        private void localUpdateGold(int value)
        {
            if (XDebug.Verify(IsStandAlone) && XDebug.Verify(LocalPlayerSave != null))
            {
                playerData.Gold = LocalPlayerSave.Gold = value;
                this.PropertyChangeHandler.Activate(Property.Gold, LocalPlayerSave.Gold);
            }
        }

        private void localSetRp(int value)
        {
            if (XDebug.Verify(IsStandAlone) && XDebug.Verify(LocalPlayerSave != null))
            {
                // Only the first ranking entry of each copy gets the new RP; an empty list is
                // skipped, yet the notification still fires with the value.
                if (playerData.Ranking.Data.Count > 0)
                {
                    playerData.Ranking.Data[0].RP = value;
                }

                if (LocalPlayerSave.Ranking.Data.Count > 0)
                {
                    LocalPlayerSave.Ranking.Data[0].RP = value;
                }

                this.PropertyChangeHandler.Activate(Property.RP, value);
            }
        }

        /// <summary>
        /// Sets MMR in both playerData and the local save, then notifies; when connected it does
        /// nothing.
        /// </summary>
        private void localSetMmr(int value)
        {
            if (XDebug.Verify(IsStandAlone) && XDebug.Verify(LocalPlayerSave != null))
            {
                playerData.Ranking.MMR = value;

                LocalPlayerSave.Ranking.MMR = value;

                this.PropertyChangeHandler.Activate(Property.MMR, value);
            }
        }


        /// <summary>
        /// Unlike the other local setters this runs when connected too: playerData is updated if
        /// present, the save only in standalone mode, and the notification always fires.
        /// </summary>
        public void LocalUpdateEssence(int value)
        {
            if (XDebug.Verify(playerData != null))
            {
                playerData.Essence = value;
            }

            if (IsStandAlone)
            {
                if (XDebug.Verify(LocalPlayerSave != null))
                {
                    LocalPlayerSave.Essence = value;
                }
            }

            this.PropertyChangeHandler.Activate(Property.Essence, value);
        }

        /// <summary>
        /// Premium currency is stored in the Premium fields but announced as Property.Mythril.
        /// </summary>
        private void localUpdateMythril(int value)
        {
            if (XDebug.Verify(IsStandAlone) && XDebug.Verify(LocalPlayerSave != null))
            {
                playerData.Premium = LocalPlayerSave.Premium = value;
                this.PropertyChangeHandler.Activate(Property.Mythril, LocalPlayerSave.Premium);
            }
        }

        /// <summary>
        /// Writes emblems to both copies and notifies only in standalone mode.
        /// </summary>
        public void LocalUpdateEmblems(int value)
        {
            if (XDebug.Verify(IsStandAlone) && XDebug.Verify(LocalPlayerSave != null))
            {
                playerData.Emblems = LocalPlayerSave.Emblems = value;
                this.PropertyChangeHandler.Activate(Property.Emblems, LocalPlayerSave.Emblems);
            }
        }

        private int localGetGold()
        {
            return localGetCurrency(p => p.Gold);
        }

        private int localGetMythril()
        {
            return localGetCurrency(p => p.Premium);
        }

        private int localGetEssence()
        {
            return localGetCurrency(p => p.Essence);
        }

        /// <summary>
        /// Reloads the local save before reading, so the value comes from what loadLocal provides
        /// rather than from playerData; when connected it returns 0.
        /// </summary>
        private int localGetCurrency(Func<PlayerSaveData, int> getCurrency)
        {
            var currency = 0;
            if (XDebug.Verify(IsStandAlone))
            {
                loadLocal();
                currency = getCurrency(LocalPlayerSave);
            }
            return currency;
        }

        /// <summary>
        /// Standalone mode waits 0.1 seconds, reloads, and feeds a synthetic inventory response
        /// with handle 0 into handleMessageLoggedIn. Connected mode sends a request only when
        /// logged in and either forced or no inventory is cached yet; otherwise it does nothing.
        /// </summary>
        public void GetInventory(bool force = false)
        {
            if (IsStandAlone)
            {
                MonoBehaviourUtil.DoAfterDelay(this, 0.1f, delegate // let GUI background load before playing this cue
                {
                    loadLocal();
                    handleMessageLoggedIn(new InventoryGetResponse_FeCl(0ul, PlayerData.Inventory)); // inventory retrieved successfully
                }
                );
            }
            else if (IsLoggedIn && (force || !HasInventory))
            {
                Send(new InventoryGet_ClFe(0ul));
            }
        }

        /// <summary>
        /// Standalone purchases run the SStore purchase logic locally against playerData with the
        /// standalone rewards controller; cards is filled by ref with any card messages to replay.
        /// </summary>
        public void BuyStoreItem(Currency currency, GUID storeItemGuid, int count, Action<PurchaseResult> callback)
        {
            if (IsStandAlone)
            {
                PurchaseResult result;
                List<NetMessage> cards = null;
                switch (currency)
                {
                    case Currency.Gold:
                        result = SStore.ProcessPurchaseWithGold(StandaloneSettingsHandle.Instance.ServerSettings, this.playerData, storeItemGuid, count, false, this.StandAloneRewardsController, ref cards);
                        break;
                    case Currency.Mythril:
                        result = SStore.ProcessPurchaseWithMythril(StandaloneSettingsHandle.Instance.ServerSettings, this.playerData, storeItemGuid, count, false, this.StandAloneRewardsController, ref cards);
                        break;
                    case Currency.RealMoney:
                        result = SStore.ProcessPurchaseWithUsd(StandaloneSettingsHandle.Instance.ServerSettings, this.playerData, storeItemGuid, 1, false, StandAloneRewardsController, ref cards);
                        break;
                    default:
                        XDebug.LogError("Invalid currency type");
                        result = PurchaseResult.Failed("InternalError", false);
                        break;
                }
                // After a successful local purchase, rewards are applied as client-granted, gold
                // and premium are pushed into the save, the inventory is rebroadcast, card
                // messages are replayed, and the save is written, in that order.
                if (result.Resolution == PurchaseResult.ResolutionT.Succeeded)
                {
                    if (result.Rewards != null)
                    {
                        this.ApplyRewards(result.Rewards, MatchType.None, false);
                    }
                    this.localUpdateGold(this.playerData.Gold);
                    this.localUpdateMythril(this.playerData.Premium);

                    this.MessageHandler.Activate(new InventoryGetResponse_FeCl(0, this.LocalPlayerSave.Inventory));

                    if (cards != null)
                    {
                        foreach (var msg in cards)
                        {
                            this.MessageHandler.Activate(msg);
                        }
                    }

                    this.SaveLocal(false, true);
                }

                // The callback fires after 0.25 seconds whatever the outcome, including a failed
                // purchase.
                if (callback != null)
                {
                    MonoBehaviourUtil.DoAfterDelay(this, 0.25f, () => callback(result));
                }
            }
            else
            {
                // Connected real-money purchases go to PaymentHandler, which receives the caller's
                // callback directly; no message handler is registered.
                if (currency == Currency.RealMoney)
                {
                    this.PaymentHandler.PurchaseStoreItem(storeItemGuid, callback);
                    return;
                }

                // The handler maps replies: a typed purchase response passes its Result,
                // SuccessMessage gives Succeeded, ErrorMessage gives Failed with its error and
                // true, and anything else gives Failed("InternalError", false).
                var callbackHandle = RegisterMessageHandler(
                    this,
                    (untypedResponse, callbackContext) =>
                        {
                            var response = untypedResponse as BuyStoreItemPurchaseResponse_FeCl;
                            if (response != null)
                            {
                                if (callback != null)
                                {
                                    callback(response.Result);
                                }
                            }
                            else if (untypedResponse is SuccessMessage)
                            {
                                if (callback != null)
                                {
                                    callback(PurchaseResult.Succeeded);
                                }
                            }
                            else if (untypedResponse is ErrorMessage)
                            {
                                var error = untypedResponse as ErrorMessage;
                                if (callback != null)
                                {
                                    callback(PurchaseResult.Failed(error.Error, true));
                                }
                            }
                            else
                            {
                                XDebug.Verify(false, "Unhandled response: {0}", untypedResponse);
                                if (callback != null)
                                {
                                    callback(PurchaseResult.Failed("InternalError", false));
                                }
                            }
                        });

                // Real money has already returned, so only Mythril and Gold build a message; any
                // other currency leaves message null and nothing is sent.
                var message = currency == Currency.Mythril ? (NetMessage)new BuyStoreItemWithMythril_ClFe(callbackHandle, storeItemGuid, count) :
                    currency == Currency.Gold ? new BuyStoreItemWithGold_ClFe(callbackHandle, storeItemGuid, count) : null;
                if (XDebug.Verify(message != null))
                {
                    this.Send(message);
                }
            }
        }

        public void RedeemCode(string code, Action<string, Rewards> callback)
        {
            if (IsStandAlone)
            {
                // Standalone redemption answers on the next frame: "redeemed" yields
                // RedemptionCodeAlreadyRedeemed, every other code yields RedemptionCodeInvalid,
                // and rewards is always an empty list.
                MonoBehaviourUtil.DoNextFrame(
                    this,
                    () =>
                        {
                            var message = (string)null;
                            var rewards = new Rewards();
                            switch (code)
                            {
                                // fake already redeemed code
                                case "redeemed":
                                    message = "RedemptionCodeAlreadyRedeemed";
                                    break;

                                // fake invalid code
                                default:
                                    message = "RedemptionCodeInvalid";
                                    break;
                            }

                            if (callback != null)
                            {
                                callback(message, rewards);
                            }

                        });
            }
            else
            {
                var callbackHandle = RegisterMessageHandler(
                    this,
                    (untypedResponse, callbackContext) =>
                        {
                            // When connected, error and rewards come from the typed response; any
                            // other reply gives "InternalError" with null rewards.
                            var response = untypedResponse as RedeemCodeResponseMessage_FeCl;
                            var message = (string)null;
                            var rewards = (Rewards)null;
                            if (response != null)
                            {
                                message = response.Error;
                                rewards = response.Rewards;
                            }
                            else
                            {
                                XDebug.LogWarning("Unhandled response {0}", untypedResponse);
                                message = "InternalError";
                            }

                            if (callback != null)
                            {
                                callback(message, rewards);
                            }
                        });

                this.Send(new RedeemCodeMessage_ClFe(callbackHandle, code));
            }
        }

        /// <summary>
        /// Before sending, the card must be in a loaded collection with a nonzero count and have
        /// card data; the first two failures return without calling back, the third reports an
        /// error string.
        /// </summary>
        public void UnmakeCard(GUID cardGuid, Action<string> callback)
        {
            if (!XDebug.Verify(this.Collection != null))
            {
                return;
            }

            if (!XDebug.Verify(this.Collection.GetCardCount(cardGuid) != 0))
            {
                return;
            }

            if (!XDebug.Verify(CardDatabase.Instance.GetCardData(cardGuid) != null))
            {
                if (callback != null)
                {
                    callback(string.Format("Unable to get card data for guid: {0}", cardGuid));
                }
                return;
            }

            var callbackHandle = RegisterMessageHandler(
                this,
                (untypedResponse, callbackContext) =>
                    {
                        // Success records a -1 undo entry with a null error, an ErrorMessage
                        // passes its error, and any other reply gives "Unhandled message"; the
                        // collection itself is not changed here.
                        var response = untypedResponse as UnmakeCard_FeCl;
                        var error = "Unhandled message";
                        var errorMessage = (ErrorMessage)null;
                        if (response != null)
                        {
                            error = null;
                            CraftingPanel.RecordForUndo(cardGuid, -1);
                        }
                        else if ((errorMessage = untypedResponse as ErrorMessage) != null)
                        {
                            error = errorMessage.Error;
                        }

                        if (callback != null)
                        {
                            callback(error);
                        }
                    });

            this.Send(new UnmakeCard_ClFe(callbackHandle, cardGuid));
        }

        /// <summary>
        /// Adds the copies with the current millisecond timestamp, raises the new-cards flag, then
        /// refreshes the stored card total and the completion data; it returns false only when no
        /// collection is loaded.
        /// </summary>
        public bool AddCardToCollection(GUID cardGuid, uint count)
        {
            var collection = Collection;
            if (!XDebug.Verify(collection != null, "we should be logged in and have collection data"))
            {
                return false;
            }

            collection.AddCard(cardGuid, count, XTime.Milliseconds);
            SetPlayerDataFlag(PlayerDataStatusFlags.HasNewCards, true);
            this.PlayerData.CardsInCollection = (int)collection.Count;
            IPlayerData data = this.PlayerData;
            data?.UpdateCardCompletion();

            return true;
        }

        /// <summary>
        /// The server decides the outcome; success needs a MakeCard reply with a positive Count.
        /// </summary>
        public void MakeCard(GUID cardGuid, bool useWild, Action<string> callback)
        {
            var callbackHandle = RegisterMessageHandler(
                this,
                (untypedResponse, callbackContext) =>
                    {
                        var errorMessage = "Unhandled message";
                        var response = untypedResponse as MakeCard_FeCl;
                        if (response != null && response.Count > 0)
                        {
                            errorMessage = null;
                            // An undo entry is recorded only for crafts that did not use a wild
                            // card.
                            if (!useWild)
                            {
                                CraftingPanel.RecordForUndo(cardGuid, 1);
                            }
                            // When a wild card was used, its count in the collection is set to the
                            // server's Remaining value and only one open view is refreshed, the
                            // collection UI taking priority over the deck editor.
                            if (response.WildGuid != GUID.Invalid)
                            {
                                if (XDebug.Verify(this.Collection != null))
                                {
                                    this.Collection.SetCardCount(response.WildGuid, response.Remaining);
                                }
                                if (CardCollectionUi.IsInstantiated)
                                {
                                    CardCollectionUi.Instance.UpdateCard(response.WildGuid);
                                }
                                else if (DeckEditorUi.IsInstantiated)
                                {
                                    DeckEditorUi.Instance.UpdateCard(response.WildGuid);
                                }
                            }
                        }
                        else
                        {
                            // Failure reports an ErrorMessage's text, or "Unhandled message" for
                            // any other reply.
                            var err = untypedResponse as ErrorMessage;
                            if (err != null)
                            {
                                errorMessage = err.Error;
                            }
                        }

                        if (callback != null)
                        {
                            callback(errorMessage);
                        }
                    });

            Send(new MakeCard_ClFe(callbackHandle, cardGuid, useWild));
        }

        /// <summary>
        /// The callback is invoked without a null check, so a caller has to supply one.
        /// </summary>
        public void OpenPack(GUID packType, Action<List<GUID>, string> callback, float debugDelay)
        {
            var callbackHandle = RegisterMessageHandler(
                this,
                (untypedResponse, callbackContext) =>
                    {
                        var response = untypedResponse as OpenPackResponse_FeCl;
                        if (XDebug.Verify(response != null))
                        {
                            // On a typed reply with no error and a card list, each card is added
                            // one copy at a time when a collection is loaded, then the list is
                            // returned; an error or a null list reports (null, error), and a reply
                            // of another type calls nothing.
                            if (XDebug.Verify(response.Error == null))
                            {
                                if (XDebug.Verify(response.CardGuids != null))
                                {
                                    if (HasCollection)
                                    {
                                        foreach (var guid in response.CardGuids)
                                        {
                                            AddCardToCollection(guid, 1);
                                        }
                                    }
                                    callback(response.CardGuids, null);
                                    return;
                                }
                            }
                            callback(null, response.Error);
                        }
                    });
            Send(new OpenPack_ClFe(callbackHandle, packType));
        }

        public void OpenWeeklyChest(Action<Rewards, string> callback)
        {
            if (IsStandAlone)
            {
                // Standalone chests open synchronously against local settings, and the save is
                // written before the callback runs.
                var response = this.SStoreWeeklyChest.OpenChest(StandaloneSettingsHandle.Instance.ServerSettings, this.PlayerData);
                this.SaveLocal(false, true);
                callback(response.Rewards, response.Error);
            }
            else
            {
                var callbackHandle = RegisterMessageHandler(
                this,
                (untypedResponse, callbackContext) =>
                {
                    var response = untypedResponse as WeeklyChestOpenResponse_FeCl;
                    if (response != null)
                    {
                        // The chest timestamps are taken from the response, and when the chest
                        // opened without error the emblem cost is deducted from the local count
                        // before the callback runs.
                        this.playerData.WeeklyChestLastOpen = response.LastOpen;
                        this.playerData.WeeklyChestEnergyTimestamp = response.EnergyTimestamp;
                        if (response.Error == null)
                        {
                            this.playerData.Emblems -= GameSettings.WeeklyChestEmblemCost;
                        }
                        // Rewards and error are passed on together; the timestamps above are
                        // copied whether or not the open succeeded.
                        callback?.Invoke(response.Rewards, response.Error);
                        return;
                    }

                    XDebug.Verify(false, "Unexpected response from server: {0}. Expected {1}", untypedResponse, typeof(WeeklyChestOpenResponse_FeCl));
                });

                Send(new WeeklyChestOpen_ClFe(callbackHandle));
            }
        }

        /// <summary>
        /// The caller's callback is registered directly as the handler, so it receives the raw
        /// reply and must interpret it itself.
        /// </summary>
        public void DailyMissionReroll(GUID guid, Action<NetMessage, ResponseTable.CallbackContext> callback)
        {
            var callbackHandle = RegisterMessageHandler(this, callback);
            Send(new DailyMissionReroll_ClFe(callbackHandle, guid));
        }
    }
}

/*
 * Applies a list of reward entries to one player's data, writes each entry's real outcome back
 * into it, and queues messages for the client. Apply walks the list by index and picks a branch by
 * reward type. Inline code or a private helper clamps, grants or unlocks the reward, records an
 * earn metric and reports whether anything changed. Each change ORs a persistence flag into the
 * mask that Apply returns, so the caller knows which tables to save. All client messages go into
 * one ref list, which is created the first time something is added to it. Experience and Maat can
 * insert follow-up entries just after the current one, and the same loop visits them next.
 */
using System;
using BrisaTec.Server;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Holds no state beyond the injected services. Every call reads and writes the single player
    /// behind PlayerData, so one instance always works on the same player's data.
    /// </summary>
    public class SRewardsController
    {
        readonly ILog Log;
        readonly IPlayerData PlayerData;
        readonly IServerSettingsHandle SettingsHandle;
        readonly SGameEventDispatcher GameEventDispatcher;

        public SRewardsController(
            ILog log,
            IPlayerData playerData,
            IServerSettingsHandle settingsHandle,
            SGameEventDispatcher gameEventDispatcher)
        {
            Log = log;
            PlayerData = playerData;
            SettingsHandle = settingsHandle;
            GameEventDispatcher = gameEventDispatcher;
        }

        // Applies rewards. Rewards may be modified here, so they can be sent in the response. For instance;
        // if the player gains more gold than possible to end up with on max gold, the actual amount is updated.
        //
        // If the value of a reward is not correctly greater than zero, then the reward will always fail.
        public PersistenceTableAsFlags Apply(Rewards rewards, ref System.Collections.Generic.List<NetMessage> updateMessages, MatchType matchType, string metricsSource)
        {
            // Cases OR in the table they touched as they go. A null rewards list returns None
            // without touching updateMessages.
            var result = PersistenceTableAsFlags.None;

            if (rewards != null)
            {
                // Snapshot of distinct cards owned, compared after the loop so UniqueCards fires
                // at most once per call rather than once per card entry. A missing collection
                // counts as zero.
                uint uniqueCardCountBefore = PlayerData.Collection == null ? 0 : PlayerData.Collection.UniqueCount;

                // Count is read again on each pass, so a LevelUp or MaatUp entry inserted at
                // rewardIndex + 1 is reached on the next pass and left as it is.
                for (var rewardIndex = 0; rewardIndex < rewards.Count; rewardIndex++)
                {
                    // The cases below and the helpers they call write their results into this
                    // entry's value fields.
                    var reward = rewards[rewardIndex];

                    switch (reward.type)
                    {
                        // Informational type for the client; nothing is applied and no flag is
                        // set.
                        case Rewards.Type.MaxTrickleGoldPerDayReached:
                            break;

                        case Rewards.Type.LevelUp:
                            // Special case, the client wants to be aware of the reward when a player levels up.
                            break;

                        case Rewards.Type.MaatUp:
                            // Special case, the client wants to be aware of the reward when a player levels up.
                            break;

                        case Rewards.Type.DailyMissionProgress:
                            // Special case, just send back so the client knows how many have been completed
                            break;

                        case Rewards.Type.MissionGuid:
                        {
                            // ulValue holds the mission id. An invalid id skips the entry with no
                            // metric and no flag.
                            var missionGuid = new GUID(reward.value.ulValue);
                            if (missionGuid != GUID.Invalid)
                            {
                                // Log.Verify reports the missing state and only this entry is
                                // skipped; the loop goes on with the next reward.
                                if (!Log.Verify(PlayerData.MissionState != null))
                                    break;

                                // Value = 1 if the mission was won. 0 otherwise.
                                if (reward.value.iValue != 0)
                                {
                                    // Mark complete
                                    MissionController.Complete(PlayerData.MissionState, missionGuid);

                                    // Fires CompleteMission with the mission id and a count of 1.
                                    // Handlers may append to updateMessages, which is why it is
                                    // passed by ref.
                                    GameEventDispatcher.Fire(ref updateMessages, GameScriptEvent.CompleteMission, matchType, missionGuid, 1);

                                    SMetrics.Instance.BeginWrite(new SMetricsMissionComplete(PlayerData.AccountId, missionGuid));

                                    result |= PersistenceTableAsFlags.Player;
                                }
                                else
                                {
                                    // Mark failed, not used for now
                                    SMetrics.Instance.BeginWrite(new SMetricsMissionFail(PlayerData.AccountId, missionGuid));
                                }
                            }
                            break;
                        }

                        case Rewards.Type.GauntletStage:
                        {
                            // Packed fields: iValue is the category, ulValue the stage id and
                            // jValue the outcome. jValue 1 means complete and 0 means defeated;
                            // any other value passes false for both.
                            var category = reward.value.iValue;
                            var stageGuid = new DBID(reward.value.ulValue);
                            var complete = reward.value.jValue == 1;
                            var defeated = reward.value.jValue == 0;
                            if (stageGuid != DBID.Invalid)
                            {
                                if (!Log.Verify(PlayerData.GauntletState != null))
                                    break;
                                PlayerData.GauntletState.Complete(category, stageGuid, complete, defeated);

                                result |= PersistenceTableAsFlags.Gauntlet;
                                // State is read after Complete has run, so the event fires when
                                // this stage was won and the gauntlet reads Complete after the
                                // update.
                                if (complete && PlayerData.GauntletState.State == GauntletState.EState.Complete)
                                    GameEventDispatcher.Fire(ref updateMessages, GameScriptEvent.WinLastGauntlet, matchType, null, 1);
                            }
                            break;
                        }

                        case Rewards.Type.GauntletLevel:
                        {
                            // Same layout as GauntletStage without the outcome: iValue is the
                            // category and ulValue the level id.
                            var category = reward.value.iValue;
                            var levelGuid = new DBID(reward.value.ulValue);
                            if (levelGuid != DBID.Invalid)
                            {
                                if (!Log.Verify(PlayerData.GauntletState != null))
                                    break;
                                PlayerData.GauntletState.CompleteLevel(category, levelGuid);

                                result |= PersistenceTableAsFlags.Gauntlet;
                            }
                            break;
                        }

                        case Rewards.Type.PuzzleGuid:
                        {
                            // Works like MissionGuid, but completion goes through Puzzle.Complete
                            // with the whole player data and fires no game event.
                            var puzzleGuid = new GUID(reward.value.ulValue);
                            if (puzzleGuid != GUID.Invalid)
                            {
                                // Value = 1 if the mission was won. 0 otherwise.
                                if (reward.value.iValue != 0)
                                {
                                    // Mark complete
                                    Puzzle.Complete(PlayerData, puzzleGuid);

                                    SMetrics.Instance.BeginWrite(new SMetricsPuzzleComplete(PlayerData.AccountId, puzzleGuid));

                                    result |= PersistenceTableAsFlags.Player;
                                }
                                else
                                {
                                    // Mark failed, not used for now
                                    SMetrics.Instance.BeginWrite(new SMetricsPuzzleFail(PlayerData.AccountId, puzzleGuid));
                                }
                            }
                            break;
                        }
                        case Rewards.Type.Experience:
                        {
                            // The chained assignments store the experience and level before the
                            // grant in jValue and kValue for the response. curExperience is the
                            // working copy.
                            var curExperience = reward.value.jValue = PlayerData.Experience;
                            var curLevel = reward.value.kValue = PlayerData.Level;
                            var newLevel = curLevel;
                            // Updates newLevel, curExperience and the entry's iValue by reference,
                            // so the amount left in the entry is whatever this call leaves there.
                            // The list and index are passed along with it.
                            var levelUp = WorldDatabase.Instance.AddXpAndCheckPlayerLevel(
                                ref newLevel,
                                ref curExperience,
                                ref reward.value.iValue,
                                rewards, rewardIndex);

                            PlayerData.Experience = curExperience;
                            PlayerData.Level = newLevel;

                            if (levelUp)
                            {
                                // Follow-up entry for the client: ulValue holds the old level and
                                // iValue the new one. Example: going from level 4 to newLevel 6
                                // inserts LevelUp with ulValue 4 and iValue 6 right after this
                                // entry.
                                var levelUpReward = new Rewards.Reward(Rewards.Type.LevelUp);
                                levelUpReward.value.ulValue = (ulong) curLevel;
                                levelUpReward.value.iValue = newLevel;

                                rewards.Insert(rewardIndex + 1, levelUpReward);
                            }

                            // jValue still holds the experience before the grant, so the property
                            // change and earn metric are sent only when experience really moved.
                            if (PlayerData.Experience != reward.value.jValue)
                            {
                                addPropertyChanged(ref updateMessages, Property.Experience, PlayerData.Experience);
                                SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, NonCurrencyAsset.Experience, reward.value.iValue, metricsSource));
                            }
                            break;
                        }
                        case Rewards.Type.Maat:
                        {
                            // Same pattern as Experience: jValue keeps the previous amount, and
                            // AddAndCheckMaat adjusts both the running total and the entry's
                            // iValue by reference.
                            var curMaat = reward.value.jValue = PlayerData.Maat;
                            var maatUp = WorldDatabase.Instance.AddAndCheckMaat(ref curMaat, ref reward.value.iValue);
                            PlayerData.Maat = curMaat;

                            if (maatUp)
                            {
                                // The MaatUp entry carries no values; it only marks that
                                // AddAndCheckMaat returned true.
                                var maatUpReward = new Rewards.Reward(Rewards.Type.MaatUp);
                                rewards.Insert(rewardIndex + 1, maatUpReward);
                            }

                            if (PlayerData.Maat != reward.value.jValue)
                            {
                                addPropertyChanged(ref updateMessages, Property.Maat, PlayerData.Maat);
                                SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, NonCurrencyAsset.Maat, reward.value.iValue, metricsSource));
                            }
                            break;
                        }
                        case Rewards.Type.Karma2:
                            {
                                // Works on a local copy. applyReward clamps against MaxKarma and
                                // queues the property change, and PlayerData is written only when
                                // it returns true. Karma records no earn metric.
                                var curKarma = PlayerData.Karma;
                                if (!applyReward(ref updateMessages, reward, ref curKarma, Globals.MaxKarma, Property.Karma))
                                    break;

                                result |= PersistenceTableAsFlags.Player;

                                PlayerData.Karma = curKarma;
                                break;
                            }
                        case Rewards.Type.Gold:
                            var curGold = PlayerData.Gold;
                            if (applyReward(ref updateMessages, reward, ref curGold, Globals.MaxGold, Property.Gold))
                            {
                                result |= PersistenceTableAsFlags.Player;

                                // prevGold is read before the write, so the metric records the
                                // clamped gain, not the requested amount.
                                var prevGold = PlayerData.Gold;
                                PlayerData.Gold = curGold;

                                SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, Currency.Gold, curGold - prevGold, metricsSource));
                            }

                            // Runs whether or not gold was added. It refreshes the daily bonus
                            // counters against the current UTC time and game settings, then queues
                            // all four bonus values for the client.
                            PlayerData.RefreshDailyRewards(DateTime.UtcNow, SettingsHandle.ServerSettings.GameSettings);
                            addPropertyChanged(ref updateMessages, Property.PveBonusEarnedToday, PlayerData.PveBonusEarnedToday);
                            addPropertyChanged(ref updateMessages, Property.PvpBonusEarnedToday, PlayerData.PvpBonusEarnedToday);
                            addPropertyChanged(ref updateMessages, Property.PersistentBonusEarnedToday, PlayerData.PersistentBonusEarnedToday);
                            addPropertyChanged(ref updateMessages, Property.PersistentBonus, PlayerData.PersistentBonus);
                            break;

                        case Rewards.Type.Essence:
                        {
                            // Same clamp-then-write pattern as Gold, capped at Globals.MaxEssence,
                            // with no daily bonus refresh.
                            var curEssence = PlayerData.Essence;
                            if (!applyReward(ref updateMessages, reward, ref curEssence, Globals.MaxEssence, Property.Essence))
                                break;

                            result |= PersistenceTableAsFlags.Player;

                            var prev = PlayerData.Essence;
                            PlayerData.Essence = curEssence;

                            SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, Currency.Essence, curEssence - prev, metricsSource));
                            break;
                        }
                        case Rewards.Type.Premium:
                        {
                            var curPremium = PlayerData.Premium;
                            // Premium currency goes to the client as the Mythril property and is
                            // logged under Currency.Mythril.
                            if (!applyReward(ref updateMessages, reward, ref curPremium, Globals.MaxPremium, Property.Mythril))
                                break;

                            result |= PersistenceTableAsFlags.Player;

                            var prev = PlayerData.Premium;
                            PlayerData.Premium = curPremium;

                            SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, Currency.Mythril, curPremium - prev, metricsSource));
                            break;
                        }
                        case Rewards.Type.Emblem:
                        {
                            // Emblems follow the same clamp-then-write pattern, capped at
                            // Globals.MaxEmblems.
                            var currentEmblems = PlayerData.Emblems;
                            if (!applyReward(ref updateMessages, reward, ref currentEmblems, Globals.MaxEmblems, Property.Emblems))
                                break;

                            result |= PersistenceTableAsFlags.Player;

                            var prev = PlayerData.Emblems;
                            PlayerData.Emblems = currentEmblems;

                            SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, Currency.Emblem, currentEmblems - prev, metricsSource));
                            break;
                        }
                        case Rewards.Type.RP:
                            // applyRP updates the ranking itself and queues the RP property; only
                            // the persistence flag is set here.
                            if (!applyRP(ref updateMessages, reward, metricsSource))
                                break;

                            result |= PersistenceTableAsFlags.Player;
                            break;

                        case Rewards.Type.MMR:
                            // applyMMR sends no client message and clears the entry's values
                            // itself on success.
                            if (!applyMMR(reward, metricsSource))
                                break;

                            result |= PersistenceTableAsFlags.Player;
                            break;

                        case Rewards.Type.Portrait:
                            // The unlock helpers return false when the id was already unlocked,
                            // and then the flags stay as they were.
                            if (!applyPortrait(reward, metricsSource))
                                break;

                            result |= PersistenceTableAsFlags.Player;
                            break;

                        case Rewards.Type.Cardback:
                            if (!applyCardback(reward, metricsSource))
                                break;

                            result |= PersistenceTableAsFlags.Player;
                            break;

                        case Rewards.Type.PlayerModifier:
                            if (!applyPlayerModifier(reward, metricsSource))
                                break;

                            result |= PersistenceTableAsFlags.Player;
                            break;

                        case Rewards.Type.Cards:
                            // A null collection is reported and the entry skipped here, because
                            // grantCards uses Collection without checking it.
                            if (XDebug.Verify(PlayerData.Collection != null) == false)
                            {
                                Log.LogError("applyRewards null collection for AccountId={0}; Player={1};", PlayerData.AccountId, PlayerData.Name);
                                break;
                            }

                            grantCards(reward, ref result, metricsSource);
                            // DailyWins is queued after every Cards entry that reaches grantCards,
                            // whether or not the cards were added.
                            addPropertyChanged(ref updateMessages, Property.DailyWins, PlayerData.DailyWins);
                            break;

                        case Rewards.Type.Item:
                            // grantItems sets the Inventory flag, which triggers one full
                            // inventory message after the loop.
                            grantItems(reward, ref result, metricsSource);
                            break;

                        case Rewards.Type.DailyMissionGuidAdd:
                        {
                            // make sure it's not already completed even before we add it to the daily missions
                            var dailyMissions = PlayerData.DailyMissionCollection;
                            // When AddMission returns null, nothing is flagged or sent for this
                            // entry.
                            var mission = dailyMissions.AddMission(new GUID(reward.value.ulValue));
                            if (mission != null)
                            {
                                // if this mission was already completed before being added, immediately complete it, so the player can get the reward right away
                                mission.RecheckCompletion(ref updateMessages, PlayerData);
                                result |= PersistenceTableAsFlags.Player;

                                // Creates the message list if the caller passed null, since
                                // updateMessages is added to directly here.
                                XList.GetAndCreateIfNull(ref updateMessages);
                                updateMessages.Add(new DailyMissionsAdded_FeCl(mission.SerializeForClient(), dailyMissions.LastDailyMissionRefresh));
                            }

                            break;
                        }

                        case Rewards.Type.DailyMissionsUnlocked:
                        {
                            // Daily missions are now unlocked, need to refresh
                            PlayerData.Flags |= PlayerDataStatusFlags.DailyMissionsUnlocked;
                            // The out value is discarded. Any returned missions are sent with the
                            // refresh timestamp, and the player flag is set even when none came
                            // back, because the unlock flag itself changed.
                            var missions = PlayerData.DailyMissionCollection.RefreshDailyMissions(PlayerData, SettingsHandle.ServerSettings, out _);
                            if (missions != null && missions.Count > 0)
                            {
                                XList.GetAndCreateIfNull(ref updateMessages);
                                updateMessages.Add(new DailyMissionsAdded_FeCl(missions, PlayerData.DailyMissionCollection.LastDailyMissionRefresh));
                            }

                            result |= PersistenceTableAsFlags.Player;
                            break;
                        }

                        case Rewards.Type.LimitedStoreOffer:
                        {
                            // The SKU-to-time map is created on first use and stored back on the
                            // player.
                            var limitedOffers = PlayerData.StoreSkuToLimitedOfferData;
                            if (limitedOffers == null)
                            {
                                limitedOffers = new System.Collections.Generic.Dictionary<GUID, DateTime>();
                                PlayerData.StoreSkuToLimitedOfferData = limitedOffers;
                            }

                            // Keyed by the offer GUID from ulValue. Granting the same offer again
                            // overwrites its time with the current UTC time.
                            limitedOffers[new GUID(reward.value.ulValue)] = DateTime.UtcNow;
                            result |= PersistenceTableAsFlags.Player;
                            break;
                        }

                        case Rewards.Type.ScheduledWildCard:
                            // Same collection guard as Cards, since grantWildCards ends in
                            // grantCards.
                            if (XDebug.Verify(PlayerData.Collection != null) == false)
                            {
                                Log.LogError("applyRewards null collection for AccountId={0}; Player={1};", PlayerData.AccountId, PlayerData.Name);
                                break;
                            }

                            grantWildCards(reward, ref result, metricsSource);
                            break;

                        default:
                            // Unknown types are logged and left unchanged; they set no flag.
                            Log.LogWarning("Unhandled reward type: {0}", reward.type);
                            break;
                    }
                }

                uint uniqueCardCountAfter = PlayerData.Collection == null ? 0 : PlayerData.Collection.UniqueCount;
                // Fires once, after all entries, with the new distinct-card total, and only if the
                // total changed.
                if (uniqueCardCountBefore != uniqueCardCountAfter)
                    GameEventDispatcher.Fire(ref updateMessages, GameScriptEvent.UniqueCards, matchType, null, (int)uniqueCardCountAfter);

                // The full inventory is sent once after the loop, however many item entries added
                // to it.
                if ((result & PersistenceTableAsFlags.Inventory) != 0)
                {
                    XList.GetAndCreateIfNull(ref updateMessages)
                        .Add(new InventoryGetResponse_FeCl(0, PlayerData.Inventory));
                }
            }

            // Combined flags of every table the loop touched, for the caller to persist.
            return result;
        }

        // The card that was granted with its count before / after the grant as response data.
        // If there is not enough room to store the new cards within the game rules, the value and count of the reward is zeroed.
        void grantCards(Rewards.Reward entry, ref PersistenceTableAsFlags changedTables, string metricsSource)
        {
            // ulValue is the card id and iValue the number of copies. A non-zero jValue asks for
            // the copies to be placed in the equipped deck as well.
            var cardGuid = new GUID(entry.value.ulValue);
            // The cast turns a negative iValue into a very large uint, which fails the four-copy
            // check below and takes the failure path.
            var cardCount = (uint) entry.value.iValue;
            if (cardGuid != GUID.Invalid && cardCount > 0 && Log.Verify(cardCount <= 4))
            {
                // before is read ahead of AddCard, and added is taken from the count afterwards,
                // so the metric records what the collection actually took.
                var before = PlayerData.Collection.GetCardCount(cardGuid);
                if (PlayerData.Collection.AddCard(cardGuid, cardCount, XTime.Milliseconds))
                {
                    changedTables |= PersistenceTableAsFlags.Collection | PersistenceTableAsFlags.Player;

                    PlayerData.Flags |= PlayerDataStatusFlags.HasNewCards;

                    PlayerData.UpdateCardCompletion();

                    // The low bits of kValue hold the collection count before the grant; the deck
                    // count before the fill is ORed in from bit 8 up further down.
                    entry.value.kValue = (int) before;

                    var added = (int) (PlayerData.Collection.GetCardCount(cardGuid) - before);
                    SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, NonCurrencyAsset.Card, cardGuid, added, metricsSource));

                    // If a previous non-conforming deck contains this card, its possible that we actually just completed a card and still are
                    // not able to fill the deck with the card. This can happen when client switches to some other platform.
                    if (cardCount > 0 && entry.value.jValue != 0)
                    {
                        // These early returns leave the entry's values as they are, because the
                        // cards are already in the collection; only the deck fill is skipped.
                        if (PlayerData.Decklist == null)
                        {
                            Log.LogError("applyRewards null decklist for AccountId={0}; Player={1};", PlayerData.AccountId, PlayerData.Name);
                            return;
                        }

                        if (PlayerData.Decks == null)
                        {
                            Log.LogError("applyRewards null decks for AccountId={0}; Player={1};", PlayerData.AccountId, PlayerData.Name);
                            return;
                        }

                        // Only the equipped deck is filled, and only when its id is a key in
                        // Decks.
                        if (PlayerData.Decklist.Equipped != DBID.Invalid && PlayerData.Decks.ContainsKey(PlayerData.Decklist.Equipped))
                        {
                            DbDeck deck = PlayerData.Decks[PlayerData.Decklist.Equipped];
                            if (Log.Verify(deck != null))
                            {
                                uint cardCountBeforeFill = deck.GetCardCount(cardGuid);

                                // A non-zero result from the deck's AddCard means the deck
                                // changed, so the deck list is flagged for saving.
                                if (deck.AddCard(cardGuid, (uint) entry.value.iValue, true) != 0)
                                {
                                    changedTables |= PersistenceTableAsFlags.DeckList;

                                    // Example: the collection had 2 copies and the deck had 1, so
                                    // kValue ends as 2 | (1 << 8) = 258.
                                    entry.value.kValue |= (int) cardCountBeforeFill << 8;
                                }
                            }
                        }
                    }

                    // On success iValue keeps the requested count; only the failure path below
                    // clears it.
                    return;
                }
            }

            // Failed to add.
            entry.value.iValue = 0;
            // Reached when the id is invalid, the count is 0 or above 4, or AddCard refused.
            // kValue is not touched.
            entry.value.jValue = 0;
        }

        void grantItems(Rewards.Reward entry, ref PersistenceTableAsFlags changedTables, string metricsSource)
        {
            // Invalid ids and counts of zero or below are ignored, and the entry is left
            // unchanged.
            var itemGuid = new GUID(entry.value.ulValue);
            if (itemGuid == GUID.Invalid || entry.value.iValue <= 0)
                return;

            // Only boosters are handled. Each grant adds one new Item with a freshly generated
            // DBID that carries the whole count.
            if (Item.IsBooster(itemGuid))
            {
                if (Log.Verify(PlayerData.Inventory != null))
                {
                    PlayerData.Inventory.Add(new Item(DBID.Generate(DBID.Class.Other), itemGuid, entry.value.iValue));
                    SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, NonCurrencyAsset.Item, itemGuid, entry.value.iValue, metricsSource));
                    changedTables |= PersistenceTableAsFlags.Inventory;
                }
            }
            else
                Log.LogWarning($"RewardsController.grantItems() Unhandled item guid={itemGuid};");
        }

        void grantWildCards(Rewards.Reward entry, ref PersistenceTableAsFlags changedTables, string metricsSource)
        {
            CardSet set;
            CardRarity rarity;
            int selectID;
            // The entry packs a set, a rarity and a selection index. If unpacking fails, the
            // Verify failure is logged and nothing is granted.
            if (!Log.Verify(Rewards.UnpackScheduledWildCard(entry, out set, out rarity, out selectID)))
                return;

            // Card count is retrieved from the reward rather than scheduled wild card config, as its the best way to allow for bundles that have multiple wild cards
            int cardCount = entry.value.iValue;
            // The same 1-to-4 bound that grantCards enforces, checked before any card is chosen.
            if (!Log.Verify(cardCount > 0 && cardCount <= 4))
                return;

            // Need a stable ID for generating mana type, as wild card can be earned in multiple ways
            var rng = new Rng((uint) PlayerData.AccountId.value);

            // Lists the seven mana type values 0 through 6 in order, before part of the list is
            // shuffled.
            var possibleManaTypes = new System.Collections.Generic.List<ManaType>(7);
            for (var i = 0; i < 7; i++)
                possibleManaTypes.Add((ManaType) i);

            // Note: Neghring currently are not part of the schedule, so cannot be hit by random number here
            const int MANA_TYPE_COMMON_MAX_EXCLUSIVE = 5;
            // Shuffles with the account-seeded rng over the bounds 0 and 5. For the same seed the
            // order repeats, so a given selectID keeps picking the same mana type for an account.
            Algorithm.Shuffle(possibleManaTypes, rng, 0, MANA_TYPE_COMMON_MAX_EXCLUSIVE);

            // selectID wraps modulo the list size of 7. Example: selectID 9 picks index 2 of the
            // shuffled list.
            var manaType = possibleManaTypes[selectID % possibleManaTypes.Count];
            // If the pick is Clear, the rng is reseeded from experience plus the clock and a type
            // below 5 is drawn, so this case differs from call to call.
            if (manaType == ManaType.Clear)
            {
                rng.SetSeed((ulong) PlayerData.Experience + Rng.GetClockSeed());
                manaType = (ManaType) rng.GenerateInt(MANA_TYPE_COMMON_MAX_EXCLUSIVE);
            }

            var card = CardDatabase.Instance.GetWildCard(set, rarity, manaType);
            // The entry is rewritten as a plain Cards reward for the concrete wild card. The
            // response then names the actual card, and grantCards' failure rules apply to it.
            entry.type = Rewards.Type.Cards;
            entry.value.ulValue = card.value;
            grantCards(entry, ref changedTables, metricsSource);
        }

        private bool applyReward(ref System.Collections.Generic.List<NetMessage> updateMessages, Rewards.Reward entry, ref int current, int maxValue, Property property)
        {
            // Room left under the cap, never negative. Example: cap 1000, current 950, reward 100
            // gives room 50, so iValue is clamped to 50, jValue records 950, and current ends at
            // 1000.
            var maxDifference = Math.Max(maxValue - current, 0);

            // jValue always gets the amount before the grant, even when the grant fails below.
            entry.value.jValue = current;
            entry.value.iValue = XMath.Clamp(entry.value.iValue, 0, maxDifference); // Adjust for the max value of player data

            // Fails when the player is already at or above the cap, because the room is then 0,
            // and for a reward that is not positive.
            if (entry.value.iValue <= 0)
                return false;

            // The second clamp keeps current within 0 to maxValue. The property change is queued
            // only on success.
            current = XMath.Clamp(current + entry.value.iValue, 0, maxValue);
            addPropertyChanged(ref updateMessages, property, current);
            return true;
        }

        private bool applyRP(ref System.Collections.Generic.List<NetMessage> updateMessages, Rewards.Reward entry, string metricsSource)
        {
            var ranking = PlayerData.Ranking;
            // Only the first ranking data entry is used. A missing or empty ranking logs a warning
            // and applies nothing.
            if (XDebug.Verify(ranking != null && ranking.Data != null && ranking.Data.Count > 0) == false)
            {
                Log.LogWarning("{0} Error in applyRP(): Null ranking or ranking data. AccountId={1};", PlayerData.Name, PlayerData.AccountId);
                return false;
            }

            var oldRP = ranking.Data[0].RP;

            // RP cannot diminish the max RP of the current rank
            var curRank = Ranking.GetRankTierFromRP(oldRP);
            // Floor for the current tier is (tier - 1) * 100 RP. Example: if GetRankTierFromRP
            // returns 3 for 250 RP, the floor is 200. A reward of -80 would give 170, so newRP
            // becomes 200 and iValue is rewritten to -50.
            int rpOffset = ((int)curRank - 1) * 10 * 10;
            int newRP = ranking.Data[0].RP + entry.value.iValue;
            if (oldRP + entry.value.iValue < rpOffset)
            {
                newRP = rpOffset;
                entry.value.iValue = newRP - oldRP;
            }

            // A zero reward, or a loss while already at the floor, leaves RP unchanged and returns
            // false. In the floor case iValue has just been rewritten to 0.
            if (oldRP == newRP)
                return false;

            var added = newRP - ranking.Data[0].RP;

            ranking.Data[0].RP = newRP;
            // HighestRP only goes up; a loss leaves it as it was.
            ranking.Data[0].HighestRP = Math.Max(ranking.Data[0].HighestRP, newRP);

            addPropertyChanged(ref updateMessages, Property.RP, newRP);
            // Called only after both RP fields are written, so it sees the new values.
            PlayerData.OnUpdateRanking();

            SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, NonCurrencyAsset.RP, added, metricsSource));
            return true;
        }

        private bool applyMMR(Rewards.Reward entry, string metricsSource)
        {
            // A zero change is rejected before the ranking is read or created.
            if (entry.value.iValue == 0)
                return false;

            // note - ignoring ranking.Data entirely, as we currently have no plans to tie a player's MMR to their specific deck
            var currentMMR = PlayerData.Ranking != null ? PlayerData.Ranking.MMR : 0;
            // A missing ranking counts as MMR 0.
            int newMMR = currentMMR + entry.value.iValue;

            // MMR stops at the lowest possible value
            newMMR = Math.Max(-2000, newMMR);

            // Example: MMR -1990 with a -30 reward gives -2020, which is floored to -2000, so 10
            // is lost. At -2000, any further loss leaves MMR equal and the entry is cleared.
            if (currentMMR == newMMR)
            {
                entry.value.iValue = 0;
                return false;
            }

            // The ranking is created only once a real change is known.
            if (PlayerData.Ranking == null)
                PlayerData.Ranking = new Ranking();

            var added = newMMR - PlayerData.Ranking.MMR;
            PlayerData.Ranking.MMR = newMMR;
            // On success both values are cleared, so the response carries no MMR amount.
            entry.value.iValue = 0;
            entry.value.jValue = 0;
            PlayerData.OnUpdateRanking();

            SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, NonCurrencyAsset.MMR, added, metricsSource));
            return true;
        }

        private bool applyPortrait(Rewards.Reward entry, string metricsSource)
        {
            var guid = new GUID(entry.value.ulValue);
            // The unlocked set's Add returns false for a guid already present. The entry's iValue
            // is then cleared to show nothing was granted.
            var added = PlayerData.UnlockedPlayerPortraits.Add(guid);
            if (added)
            {
                SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, NonCurrencyAsset.Portrait, guid, 1, metricsSource));
                return added;
            }

            entry.value.iValue = 0;
            return false;
        }

        private bool applyCardback(Rewards.Reward entry, string metricsSource)
        {
            var guid = new GUID(entry.value.ulValue);
            // Same as applyPortrait, for cardbacks.
            var added = PlayerData.UnlockedCardbacks.Add(guid);
            if (added)
            {
                SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, NonCurrencyAsset.Cardback, guid, 1, metricsSource));
                return added;
            }

            entry.value.iValue = 0;
            return false;
        }

        private bool applyPlayerModifier(Rewards.Reward entry, string metricsSource)
        {
            var guid = new GUID(entry.value.ulValue);
            var added = PlayerData.PlayerModifiers.Add(guid);
            if (added)
                SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, NonCurrencyAsset.PlayerModifier, guid, 1, metricsSource));
            // Here the id itself, not iValue, is cleared when the modifier was already held.
            entry.value.ulValue = added ? guid.value : 0;
            return added;
        }

        private void addPropertyChanged<T>(ref System.Collections.Generic.List<NetMessage> updateMessages, Property property, T value)
        {
            // Creates the list when the caller passed null, so callers never need to. Messages
            // keep the order in which the changes were applied.
            XList.GetAndCreateIfNull(ref updateMessages);
            updateMessages.Add(new PropertyChange_FeCl<T>(property, value));
        }
    }
}

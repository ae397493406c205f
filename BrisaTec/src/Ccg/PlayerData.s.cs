/*
 * Holds one player's profile in memory and moves it to and from a PlayerSaveData record.
 * InitFromPlayerSave copies values from the save, builds a fresh DeckList from the saved decks,
 * turns the saved deck index into an equipped deck id, and fills defaults for a few null parts.
 * WriteToPlayerSave copies the same values back and turns the equipped id back into an index. The
 * sets, lists and dictionaries are assigned by reference in both directions, so the profile and
 * the save share those objects. Deck reads through GetDeck only succeed for ids that loading has
 * added to RetrievedDecks.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using static BrisaTec.XHashSet;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Implements IJsonSerializeReceiver so that OnAfterJsonDeserialize runs after JSON loading and
    /// restores parts that can arrive null; the explicit IPlayerData members below expose the
    /// public fields, some of them read-only.
    /// </summary>
    [Serializable]
    public class PlayerData : IJsonSerializeReceiver,
        IPlayerData
    {
        /// <summary>
        /// When InitFromPlayerSave fills this, it is derived from the hash code of the player name
        /// reinterpreted as uint, not read from a stored id.
        /// </summary>
        public DBID  AccountId;
        public string Email;
        public string Name;
        public GameDifficulty Difficulty;
        public GUID  Portrait;
        public int   Level;
        public int   Experience;
        public int   Maat;
        public Ranking Ranking;
        public int Gold;
        public int Premium;
        public int Emblems;
        public int Essence;
        /// <summary>
        /// Only set by InitFromPlayerSave from the collection count; WriteToPlayerSave does not
        /// write it back.
        /// </summary>
        public int CardsInCollection;
        public int Packs;
        public int Karma;
        public GUID FavoriteCard;
        public DeckCardback FavoriteCardback;
        public DBID CurrentDeck;
        
        /// <summary>
        /// Bit flags read and written through GetFlag and SetFlag; the Is... properties below are
        /// computed from these bits and store nothing of their own.
        /// </summary>
        public PlayerDataStatusFlags Flags;
        
        public HashSet<GUID>    PlayerModifiers = new HashSet<GUID>();
        public HashSet<GUID>    UnlockedPlayerPortraits = new HashSet<GUID>();
        public HashSet<GUID>    UnlockedCardbacks = new HashSet<GUID>();
        /// <summary>
        /// InitFromPlayerSave replaces this set with the save's object, which may be null.
        /// </summary>
        public BitSet           ClaimedMaatRewards = new BitSet(101);
        public          ulong            WeeklyChestSeed;
        public          DateTime         WeeklyChestLastOpen;
        public          DateTime         WeeklyChestEnergyTimestamp;
        public          SHints           Hints;
        public          DateTime         LastBonusRefreshTime;
        public          int              PveBonusEarnedToday;
        public          int              PvpBonusEarnedToday;
        public          int              PersistentBonusEarnedToday;
        public          int              PersistentBonus;
        public          int              DailyWins;
        public          PlayStats        PlayStats;
        public          PlayerSurvey     PlayerSurvey;

        /// <summary>
        /// Holds the ids of decks that loading added, which GetDeck checks; it is run through
        /// GetOrCreate after JSON deserialization.
        /// </summary>
        [NonSerialized] public HashSet<DBID> RetrievedDecks    = new HashSet<DBID>();
        public string                        GuestRegisterToken;
        public GUID                          InProgressGuid;
        public GUID                          InProgressPuzzleGuid;
        public bool IsAccountPendingVerification => GetFlag(PlayerDataStatusFlags.IsAccountPendingVerification);

        public bool     IsSignedUpForMobileNotifications;
        public bool     IsDailyMissionsUnlocked => GetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked);
        public bool     IsGuestAccount          => GetFlag(PlayerDataStatusFlags.IsGuestAccount);
        public string   FirebaseMessagingToken;
        public DBID     PracticeDeckId{ get; set; }
        /// <summary>
        /// Filled only by IPlayerData.UpdateCardCompletion.
        /// </summary>
        public Dictionary<CardSet, uint[]> CardCompletion;
        /// <summary>
        /// These two explicit properties forward to the public fields below, so a set through
        /// IPlayerData replaces the dictionary object itself.
        /// </summary>
        Dictionary<GUID, DateTime> IPlayerData.StoreSkuToLimitedOfferData
        {
            get => StoreSkuToLimitedOfferData;
            set => StoreSkuToLimitedOfferData = value;
        }
        Dictionary<GUID, PlayerLoginNotificationData> IPlayerData.PlayerLoginNotificationData
        {
            get => PlayerLoginNotificationData;
            set => PlayerLoginNotificationData = value;
        }
        public Dictionary<GUID, DateTime> StoreSkuToLimitedOfferData;
        public Dictionary<GUID, PlayerLoginNotificationData> PlayerLoginNotificationData;
        public SDailyMissionStateCollection DailyMissionStateCollection;

        public List<AchievementState> AchievementStateCollection;
        
        public Dictionary<int, ulong> PuzzleProgress;
        public BitSet                 ClaimedLevelRewards;

        public UserSettings           UserSettings;
        public CardList               Collection;
        public DeckList               DeckList;
        public Inventory              Inventory;
        public CrucibleState          CrucibleState;
        public MissionState           Missions;
        public GauntletState          GauntletState;
        public ArenaState             ArenaState;
        public Trials                 Trials;
        public MatchHistory           MatchHistory;
        public SGame                  SavedGameState;
        public GameHistory            SavedGameHistory;
        public SGame                  SavedPuzzleState;
        public HashSet<OAuthProvider> LinkedOAuthProviders;
        
        /// <summary>
        /// Through IPlayerData, AccountId, Name, Portrait, Difficulty and CurrentDeck are
        /// read-only, while the counters below them can also be set.
        /// </summary>
        DBID       IPlayerData.AccountId                         => AccountId;
        string     IPlayerData.Name                              => Name;
        GUID       IPlayerData.Portrait                          => Portrait;
        int        IPlayerData.Level                    { get => Level;     set => Level = value; }
        GameDifficulty IPlayerData.Difficulty                    => Difficulty;
        int        IPlayerData.Experience               { get => Experience; set => Experience = value; }
        int        IPlayerData.Maat                     { get => Maat;      set => Maat = value; }
        int        IPlayerData.Karma                    { get => Karma;     set => Karma = value; }
        /// <summary>
        /// The setter only stores the value; it does not call OnUpdateRanking.
        /// </summary>
        Ranking    IPlayerData.Ranking {
            get => Ranking;
            set{ Ranking = value; }
        }

        /// <summary>
        /// Forwards to the ClientController singleton and reads no field here, so a caller that
        /// changes Ranking calls this separately.
        /// </summary>
        public void OnUpdateRanking() => GlobalSingleton<ClientController>.Instance.OnUpdateRanking();

        int        IPlayerData.Gold                     { get => Gold;      set => Gold = value; }
        int        IPlayerData.Premium                  { get => Premium;   set => Premium = value; }
        int        IPlayerData.Emblems                  { get => Emblems;   set => Emblems = value; }
        int        IPlayerData.Essence                  { get => Essence;   set => Essence = value; }
        DBID       IPlayerData.CurrentDeck              => CurrentDeck;
        PlayerDataStatusFlags IPlayerData.Flags { get => Flags; set => Flags = value; }
        HashSet<GUID> IPlayerData.PlayerModifiers => PlayerModifiers;

        ulong        IPlayerData.WeeklyChestSeed                 { get => WeeklyChestSeed;          set => WeeklyChestSeed = value; }
        DateTime     IPlayerData.WeeklyChestLastOpen             { get => WeeklyChestLastOpen;      set => WeeklyChestLastOpen = value; }
        DateTime     IPlayerData.WeeklyChestEnergyTimestamp      { get => WeeklyChestEnergyTimestamp; set => WeeklyChestEnergyTimestamp = value; }
        SHints       IPlayerData.Hints                           => Hints;
        DateTime     IPlayerData.LastBonusRefreshTime            { get => LastBonusRefreshTime; set => LastBonusRefreshTime = value; }
        int        IPlayerData.PveBonusEarnedToday        { get => PveBonusEarnedToday; set => PveBonusEarnedToday = value; }
        int        IPlayerData.PvpBonusEarnedToday        { get => PvpBonusEarnedToday; set => PvpBonusEarnedToday = value; }
        int        IPlayerData.PersistentBonusEarnedToday { get => PersistentBonusEarnedToday; set => PersistentBonusEarnedToday = value; }
        int        IPlayerData.PersistentBonus            { get => PersistentBonus; set => PersistentBonus = value; }
        int        IPlayerData.DailyWins                  { get => DailyWins; set => DailyWins = value; }
        PlayStats  IPlayerData.PlayStats                  => PlayStats;
        PlayerSurvey  IPlayerData.PlayerSurvey                  => PlayerSurvey;
        Inventory  IPlayerData.Inventory                  => Inventory;
        GauntletState IPlayerData.GauntletState           => GauntletState;
        ArenaState IPlayerData.ArenaState                  => ArenaState;
        /// <summary>
        /// The interface's MissionState maps to the field named Missions.
        /// </summary>
        MissionState IPlayerData.MissionState             => Missions;
        ICardCollection IPlayerData.Collection            => Collection;
        /// <summary>
        /// StoreWeeklyChest, Decks and DailyMissionCollection throw NotSupportedException on read,
        /// so code using this class through IPlayerData must not touch them.
        /// </summary>
        SStoreWeeklyChest IPlayerData.StoreWeeklyChest    => throw new NotSupportedException();
        IDeckList    IPlayerData.Decklist                 => DeckList;
        IDictionary<DBID, DbDeck> IPlayerData.Decks       => throw new NotSupportedException();
        SDailyMissionCollection IPlayerData.DailyMissionCollection => throw new NotSupportedException();
        HashSet<GUID> IPlayerData.UnlockedPlayerPortraits => UnlockedPlayerPortraits;
        HashSet<GUID> IPlayerData.UnlockedCardbacks       => UnlockedCardbacks;
        MatchHistory  IPlayerData.MatchHistory            => MatchHistory;
        
        Dictionary<int, ulong>       IPlayerData.PuzzleProgress  { get => PuzzleProgress; set => PuzzleProgress = value; }
        BrisaTec.Util.BitSet             IPlayerData.ClaimedLevelRewards { get => ClaimedLevelRewards; set => ClaimedLevelRewards = value; }
        BrisaTec.Util.BitSet             IPlayerData.ClaimedMaatRewards  { get => ClaimedMaatRewards; set => ClaimedMaatRewards = value; }
        
        /// <summary>
        /// Recomputes CardCompletion from Collection when the Verify check passes; with a null
        /// Collection the previous CardCompletion stays in place.
        /// </summary>
        void IPlayerData.UpdateCardCompletion() {
            if(XDebug.Verify(Collection != null))
                CardCompletion = PlayerProfileData.GetCollectionCompletionCount(Collection);
        }

        /// <summary>
        /// True if any bit of the mask is set, so a combined mask A|B returns true when only A is
        /// set. SetFlag sets the bits by default and clears them when value is false.
        /// </summary>
        public bool GetFlag(PlayerDataStatusFlags flag)              => (Flags & flag) != 0;
        public void SetFlag(PlayerDataStatusFlags flag, bool value = true) { if(value) Flags |= flag; else Flags &= ~flag; }

        public  void OnBeforeJsonSerialize(OptionFlags flags) { }
        /// <summary>
        /// Deserialization can leave PlayerModifiers, RetrievedDecks and Hints null; these three
        /// are restored here, while the other sets are left as they arrive.
        /// </summary>
        public  void OnAfterJsonDeserialize(OptionFlags flags)
        {
            GetOrCreate(ref PlayerModifiers);
            GetOrCreate(ref RetrievedDecks);
            if(Hints == null)
                Hints = new SHints();
        }

        /// <summary>
        /// Resets many fields but not all: AccountId, Email, Difficulty, Emblems, the weekly chest
        /// values, ArenaState, the saved game states and the in-progress guids keep their values.
        /// PlayerModifiers and RetrievedDecks are emptied in place, so a save that shares the
        /// PlayerModifiers set sees it emptied too. UserSettings gets a new instance instead of
        /// null.
        /// </summary>
        public void Clear()
        {
            Name                = null;
            Portrait            = GUID.Invalid;
            Level               = 0;
            Experience          = 0;
            Maat                = 0;
            Ranking             = null;
            Gold                = 0;
            Premium             = 0;
            Essence             = 0;
            Karma               = 0;
            Flags               = PlayerDataStatusFlags.None;
            CurrentDeck         = DBID.Invalid;
            PlayerModifiers.Clear();
            Collection          = null;
            DeckList            = null;
            Inventory           = null;
            CrucibleState       = null;
            GauntletState       = null;
            Missions            = null;
            Hints               = null;
            AchievementStateCollection    = null;
            DailyMissionStateCollection = null;
            MatchHistory        = null;
            FavoriteCard        = GUID.Invalid;
            RetrievedDecks.Clear();
            PracticeDeckId      = DBID.Invalid;
            PveBonusEarnedToday        = 0;
            PvpBonusEarnedToday        = 0;
            PersistentBonusEarnedToday = 0;
            PersistentBonus     = 0;
            UserSettings        = new UserSettings();
        }
        /*
            ----------------------

                Initialize
        */
        public void InitFromPlayerSave(PlayerSaveData playerSave, IServerSettings serverSettings)
        {
            // A null save leaves the profile unchanged.
            if(playerSave == null)
                return;
            
            // Calls GetHashCode on the name, so a null name throws here.
            AccountId   = new DBID((uint)playerSave.name.GetHashCode());
            Name        = playerSave.name;
            Difficulty  = playerSave.Difficulty;
            Portrait    = playerSave.portrait;
            Flags       = playerSave.flags;
            Level       = playerSave.Level;
            Experience  = playerSave.Experience;
            Maat        = playerSave.Maat;
            Karma       = playerSave.Karma;
            Ranking     = playerSave.Ranking;
            Gold        = playerSave.Gold;
            Premium     = playerSave.Premium;
            Essence     = playerSave.Essence;
            Inventory   = playerSave.Inventory;
            Emblems     = playerSave.Emblems;
            FavoriteCard = playerSave.FavoriteCard;
            FavoriteCardback = playerSave.FavoriteCardback;
            // A null collection gives a count of 0.
            CardsInCollection  = playerSave.collection != null ? (int)playerSave.collection.Count : 0;
            WeeklyChestSeed = playerSave.WeeklyChestSeed;
            WeeklyChestLastOpen = playerSave.WeeklyChestLastOpen;
            WeeklyChestEnergyTimestamp = playerSave.WeeklyChestEnergyTimestamp;
            LastBonusRefreshTime = playerSave.LastBonusRefreshTime;
            PveBonusEarnedToday = playerSave.PveBonusEarnedToday;
            PvpBonusEarnedToday = playerSave.PvpBonusEarnedToday;
            PersistentBonusEarnedToday = playerSave.PersistentBonusEarnedToday;
            PersistentBonus = playerSave.PersistentBonus;
            DailyWins = playerSave.DailyWins;
            Collection = playerSave.collection;
            // Each load builds a new DeckList, which replaces any earlier one together with its
            // equipped deck.
            DeckList = new DeckList();
            DeckList.Init(playerSave.decks);

            // The save stores the current deck as an index into its deck list. For 3 decks, an
            // index of 0 to 2 with a non-null entry passes; an index of 3 or -1 fails. The &&
            // short-circuit keeps the list from being indexed out of range. On failure,
            // CurrentDeck keeps its earlier value and Equipped keeps the new DeckList's default.
            if (XDebug.Verify(playerSave.CurrentDeck >= 0 &&
                        playerSave.CurrentDeck < DeckList.Count &&
                        DeckList.Decks[playerSave.CurrentDeck] != null))
            {
                // Sets both ids to the same Dbid; WriteToPlayerSave later derives the index from
                // DeckList.Equipped, not from CurrentDeck.
                CurrentDeck = DeckList.Equipped = DeckList.Decks[playerSave.CurrentDeck].Dbid;
            }

            Hints               = playerSave.Hints == null ? new SHints() : playerSave.Hints;
            PlayerSurvey        = playerSave.PlayerSurvey;
            // The set objects are taken from the save as they are, with no copy. Apart from
            // PlayerModifiers, which gets an empty set when the save has none, they can be null
            // after this even though the field initialisers create empty sets.
            PlayerModifiers     = playerSave.playerModifiersUnlocked ?? new HashSet<GUID>();
            Missions            = playerSave.Missions;
            GauntletState       = playerSave.GauntletState;
            ArenaState          = playerSave.ArenaState;
            // The daily mission and achievement collections get empty defaults when the save has
            // none.
            DailyMissionStateCollection   = playerSave.DailyMissionCollection;
            if(DailyMissionStateCollection == null)
                DailyMissionStateCollection = new SDailyMissionStateCollection();
            AchievementStateCollection              = playerSave.AchievementStateCollection;
            if(AchievementStateCollection == null)
                AchievementStateCollection  = new List<AchievementState>();
            SavedGameState      = playerSave.SavedGameState;
            SavedGameHistory    = playerSave.SavedGameHistory;
            
            // InProgressGuid is set only when a saved game exists, the story flag is set, the
            // setup is a Story match and the mission is not hidden; otherwise it keeps its earlier
            // value, since nothing resets it.
            if(SavedGameState != null && playerSave.GetFlag(PlayerDataStatusFlags.StoryGameInProgress))
            {
                if(XDebug.Verify(SavedGameState.GameSetup != null && SavedGameState.GameSetup.MatchType == MatchType.Story))
                    if(XDebug.Verify(!WorldDatabase.Instance.IsMissionHidden(SavedGameState.GameSetup.MissionGuid)))
                        InProgressGuid = SavedGameState.GameSetup.MissionGuid;
            }

            SavedPuzzleState    = playerSave.SavedPuzzleState;
            // This writes InProgressPuzzleGuid, not the field the story check above uses, so a
            // valid puzzle in progress leaves a story mission set just before in place.
            // InProgressGuid is not touched here.
            if(SavedPuzzleState != null && playerSave.GetFlag(PlayerDataStatusFlags.PuzzleGameInProgress))
            {
                if(XDebug.Verify(SavedPuzzleState.GameSetup != null && SavedPuzzleState.GameSetup.MatchType == MatchType.Puzzle))
                    if(XDebug.Verify(WorldDatabase.GetPuzzleData(SavedPuzzleState.GameSetup.MissionGuid) != null))
                        InProgressPuzzleGuid = SavedPuzzleState.GameSetup.MissionGuid;
            }
            
            // RetrievedDecks is not cleared here, so ids from an earlier load stay in it unless
            // Clear ran first.
            if(playerSave.decks != null)
                foreach (Deck deck in playerSave.decks)
                    RetrievedDecks.Add(deck.Dbid);

            // These assignments replace the sets created by the field initialisers with the save's
            // objects, which can be null.
            UnlockedPlayerPortraits = playerSave.UnlockedPlayerPortraits;
            UnlockedCardbacks       = playerSave.UnlockedCardbacks;
            MatchHistory            = playerSave.MatchHistory;
            StoreSkuToLimitedOfferData = playerSave.StoreSkuToLimitedOfferData;
            PlayerLoginNotificationData           = playerSave.PlayerLoginNotificationData;
            PuzzleProgress          = playerSave.PuzzleProgress;
            ClaimedLevelRewards     = playerSave.ClaimedLevelRewards;
            ClaimedMaatRewards      = playerSave.ClaimedMaatRewards;
            PlayStats               = playerSave.PlayStats;
            // OnReceive runs on the settings object in both cases, whether it was loaded or newly
            // created.
            UserSettings            = playerSave.UserSettings != null ? playerSave.UserSettings : new UserSettings();
            UserSettings.OnReceive();
        }
        /*
            -----------

                Save
        */
        public void WriteToPlayerSave(PlayerSaveData playerSave)
        {
            // A null save is left untouched.
            if(playerSave == null)
                return;
            // AccountId, Email, CardsInCollection, Packs, CrucibleState, Trials,
            // DailyMissionStateCollection, AchievementStateCollection, LinkedOAuthProviders and
            // the CurrentDeck field itself are not written; the saved current deck is rebuilt from
            // DeckList.Equipped below.
            playerSave.name             = Name;
            playerSave.Difficulty       = Difficulty;
            playerSave.portrait         = Portrait;
            playerSave.Level            = Level;
            playerSave.Experience       = Experience;
            playerSave.Maat             = Maat;
            playerSave.flags            = Flags;
            playerSave.Karma            = Karma;
            playerSave.Ranking          = Ranking;
            playerSave.Gold             = Gold;
            playerSave.Premium          = Premium;
            playerSave.Essence          = Essence;
            playerSave.Inventory        = Inventory;
            playerSave.Emblems          = Emblems;
            playerSave.FavoriteCard     = FavoriteCard;
            playerSave.FavoriteCardback = FavoriteCardback;
            playerSave.WeeklyChestSeed = WeeklyChestSeed;
            playerSave.WeeklyChestLastOpen = WeeklyChestLastOpen;
            playerSave.WeeklyChestEnergyTimestamp = WeeklyChestEnergyTimestamp;
            playerSave.LastBonusRefreshTime = LastBonusRefreshTime;
            playerSave.PveBonusEarnedToday = PveBonusEarnedToday;
            playerSave.PvpBonusEarnedToday = PvpBonusEarnedToday;
            playerSave.PersistentBonusEarnedToday = PersistentBonusEarnedToday;
            playerSave.PersistentBonus = PersistentBonus;
            playerSave.DailyWins = DailyWins;
            playerSave.collection       = Collection;
            // With a DeckList, the save receives its Decks list object itself; without one, it
            // receives a new empty list, so decks is never null for the next step.
            playerSave.decks            = DeckList != null ?
                                            DeckList.Decks :
                                            new List<Deck>();
            // Turns the equipped id back into an index. For decks [A, B, C] with B equipped, this
            // gives 1; if the equipped id is not among them, FindIndex gives -1, which fails the
            // bounds check in InitFromPlayerSave on the next load. An empty list gives 0, and a
            // non-empty list implies DeckList was not null.
            playerSave.CurrentDeck = playerSave.decks.Count > 0 ?
                                            playerSave.decks.FindIndex(ii => ii.Dbid == DeckList.Equipped) :
                                            0;
            // The set is shared with the save, not copied.
            playerSave.playerModifiersUnlocked = PlayerModifiers;
            playerSave.Missions         = Missions;
            playerSave.Hints            = Hints;
            playerSave.PlayerSurvey     = PlayerSurvey;
                playerSave.GauntletState    = GauntletState;
            playerSave.ArenaState       = ArenaState;
            playerSave.SavedGameState   = SavedGameState;
            playerSave.SavedGameHistory = SavedGameHistory;
            playerSave.SavedPuzzleState = SavedPuzzleState;
            playerSave.UnlockedPlayerPortraits = UnlockedPlayerPortraits;
            playerSave.UnlockedCardbacks = UnlockedCardbacks;
            playerSave.MatchHistory     = MatchHistory;
            playerSave.StoreSkuToLimitedOfferData = StoreSkuToLimitedOfferData;
            playerSave.PlayerLoginNotificationData        = PlayerLoginNotificationData;
            playerSave.PuzzleProgress   = PuzzleProgress;

            playerSave.ClaimedLevelRewards = ClaimedLevelRewards;
            playerSave.ClaimedMaatRewards  = ClaimedMaatRewards;
            playerSave.PlayStats        = PlayStats;
            playerSave.UserSettings     = UserSettings;
        }


        /// <summary>
        /// With no DeckList these give DBID.Invalid or null instead of throwing.
        /// </summary>
        public DBID EquippedDeckId  => DeckList != null ? DeckList.Equipped : DBID.Invalid;
        public DeckDigest EquippedDigest => DeckList != null ? DeckList.GetEquippedDeckDigest() : null;
        public List<DeckDigest> GetDeckDigests() => DeckList != null ? DeckList.GetDigests() : null;

        /// <summary>
        /// Returns null for any id that loading did not add to RetrievedDecks, even if DeckList
        /// holds that deck. SetDeck does not add ids, so a deck appended there is not returned here
        /// until a later load includes it.
        /// </summary>
        public Deck GetDeck(DBID deckId)
        {
            if(!RetrievedDecks.Contains(deckId))
                return null;
            return DeckList != null ? DeckList.Get(deckId) : null;
        }

        /// <summary>
        /// Replaces the first deck whose Dbid matches, or appends the deck when none matches.
        /// DeckList must already be set, as it is after InitFromPlayerSave.
        /// </summary>
        public void SetDeck(Deck deck)
        {
            if(!XDebug.Verify(deck != null))
                return;
            var idx = DeckList.Decks.FindIndex(dd => deck.Dbid == dd.Dbid);
            if(idx < 0)
                DeckList.Decks.Add(deck);
            else
                DeckList.Decks[idx] = deck;
        }
    }
}

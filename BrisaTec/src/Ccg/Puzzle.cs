/*
 * Static rules and helpers for the puzzle game mode. A player's progress is a dictionary from
 * puzzle group to a 64-bit mask, with one bit per completed puzzle subindex. Unlocking, the
 * next-puzzle lookup and the "cue" check read that mask together with the puzzle database.
 * BuildGame loads a puzzle's saved game from a JSON resource once, caches it on the PuzzleData,
 * and returns a fresh clone with new ids and shuffled hands for each play. GetRewards grants the
 * puzzle's rewards only on a first win.
 */
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{

    public class Puzzle : BaseGameMode
    {

        /// <summary>
        /// True when the player has reached the unlock level and some puzzle whose cue level the
        /// player has reached is unlocked but not yet completed. With no progress at all, any
        /// puzzle in the database counts.
        /// </summary>
        public static bool PuzzleHasCue (Dictionary<int, ulong> puzzleProgress, int playerLevel)
        {
            if(playerLevel < Globals.PuzzleUnlockLevel)
            {
                return false;
            }

            var db = WorldDatabase.PuzzleDatabase;
            if(!XDebug.Verify(db != null))
            {
                return false;
            }
            if(puzzleProgress == null)
            { // no unlocked data, any puzzle might be cued
                return db.Data != null && db.Data.Count > 0;
            }

            foreach(var data in db.Data)
            {
                if(playerLevel >= data.cue && IsUnlocked(puzzleProgress, data.guid) && !IsCompleted(puzzleProgress, data.guid))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool HasNextPuzzle (GUID guid)
        {
            var data = WorldDatabase.GetPuzzleData(guid);
            if(!XDebug.Verify(data != null))
            {
                return false;
            }
            var db = WorldDatabase.PuzzleDatabase;
            if(!XDebug.Verify(db != null))
            {
                return false;
            }
            // Relies on data.index being the puzzle's position in db.Data, the same assumption
            // GetNextPuzzle makes.
            return data.index + 1 < db.Data.Count;
        }

        public static bool IsUnlocked (Dictionary<int, ulong> puzzleProgress, GUID guid)
        {
            var data = WorldDatabase.GetPuzzleData(guid);
            if(!XDebug.Verify(data != null))
            {
                return false;
            }

            // If you've finished a puzzle in this group, it is unlocked.
            if(puzzleProgress != null && puzzleProgress.ContainsKey(data.group) && (puzzleProgress[data.group] & (1UL << data.subindex)) != 0UL)
            {
                return true;
            }

            // Check group unlock rule
            if(!XDebug.Verify(WorldDatabase.Instance.puzzledb.Rules != null))
            {
                return false;
            }
            if(!WorldDatabase.Instance.puzzledb.Rules.ContainsKey(data.group))
            {
                return true; // no unlock criteria
            }

            var unlockPercent = WorldDatabase.Instance.puzzledb.Rules[data.group];
            // A rule of zero or less unlocks the group with no requirement.
            if(unlockPercent <= 0)
            {
                return true;
            }
            
            if(puzzleProgress == null || !puzzleProgress.ContainsKey(data.group-1))
            {
                return false;
            }

            var prevProgress = puzzleProgress[data.group-1];
            // The rule value is compared with the number of completed puzzles in the previous
            // group, not with a fraction; e.g. a rule of 3 and a mask of binary 1011 give 3 set
            // bits, so the group is unlocked.
            return BrisaTec.Util.BitMath.CountSetBits(prevProgress) >= unlockPercent;
        }

        public static bool IsCompleted (Dictionary<int, ulong> puzzleProgress, GUID guid)
        {
            if(puzzleProgress == null)
            {
                return false;
            }
            var data = WorldDatabase.GetPuzzleData(guid);
            if(!XDebug.Verify(data != null))
            {
                return false;
            }
            if(!puzzleProgress.ContainsKey(data.group))
            {
                return false;
            }
            return (puzzleProgress[data.group] & (1UL << data.subindex)) != 0;
        }

        /// <summary>
        /// Records the puzzle as completed. Returns true only when its bit was newly set, and false
        /// when it was already set or the input is invalid.
        /// </summary>
        public static bool Complete(IPlayerData playerData, GUID guid)
        {
            if (!XDebug.Verify(playerData != null && guid != GUID.Invalid))
            {
                return false;
            }
            var data = WorldDatabase.GetPuzzleData(guid);
            // The subindex is limited to 0..63 because C# masks a ulong shift count to its low six
            // bits, so 1UL << 64 would set bit 0 instead.
            if(!XDebug.Verify(data != null && data.subindex < 64))
            {
                return false;
            }
                
            if(playerData.PuzzleProgress == null)
            {
                playerData.PuzzleProgress = new Dictionary<int, ulong>();
            }
            var bitmask = 1UL << data.subindex;
            if(!playerData.PuzzleProgress.ContainsKey(data.group))
            {
                playerData.PuzzleProgress.Add(data.group, bitmask);
                return true;
            }
            var progress = playerData.PuzzleProgress[data.group];
            if((progress & bitmask) != 0)
            {
                return false;
            }
            playerData.PuzzleProgress[data.group] = progress | bitmask;
            return true;
        }

        public static GUID GetNextPuzzle (GUID guid)
        {
            var puzzle = WorldDatabase.GetPuzzleData(guid);
            if(!XDebug.Verify(puzzle != null))
            {
                return GUID.Invalid;
            }
            var db = WorldDatabase.PuzzleDatabase;
            if(!XDebug.Verify(db != null))
            {
                return GUID.Invalid;
            }
            if(puzzle.index + 1 >= db.Data.Count)
            {
                return GUID.Invalid;
            }

            return db.Data[puzzle.index + 1].guid;
        }

        /// <summary>
        /// Stamps the puzzle's guid as the mission guid, which is what GetRewards later reads to
        /// find the puzzle.
        /// </summary>
        public static SGame LoadGame(PuzzleData puzzleData)
        {
            var sgame = BrisaTec.Util.Json.FromJsonResouceFile<SGame>("Puzzles/" + puzzleData.name, true, BrisaTec.Util.Json.OptionFlags.PerformVersioning);
            if (sgame?.GameSetup != null)
            {
                sgame.GameSetup.MissionGuid = puzzleData.guid;
            }
            return sgame;
        }

        public static SGame BuildGame(IRng rng, PuzzleData puzzleData, DBID accountId, string locale)
        {
            if(!XDebug.Verify(puzzleData != null))
            {
                return null;
            }

            var sgameSrc = puzzleData.sgame;
            if (sgameSrc == null)
            {
                sgameSrc = LoadGame(puzzleData);
                if (!XDebug.Verify(sgameSrc != null && sgameSrc.GameSetup != null))
                {
                    return null;
                }
                // Two callers may load at once; the check inside the lock keeps the first stored
                // game and makes the other caller use it.
                lock(puzzleData)
                {
                    if(puzzleData.sgame == null)
                    {
                        puzzleData.sgame = sgameSrc;
                    }
                    else
                    {
                        sgameSrc = puzzleData.sgame;
                    }
                }
            }
            // Works on a clone so that the cached source game is never changed by play.
            var sgame = sgameSrc.Clone(false);
            sgame.CloneGameSetup();

            // The later loop pairs setup players with game players by index, so both lists must be
            // the same length.
            if(!XDebug.Verify(sgame.GameSetup != null
                && sgame.GameSetup.players != null && sgame.GameSetup.players.Count > 0
                && sgame.GameSetup.players[0] != null
                && sgame.players != null && sgame.players.Count == sgame.GameSetup.players.Count))
            {
                return null;
            }
            // Each build gets a newly generated game id, even though the source game is shared.
            sgame.GameSetup.id = DBID.Generate(DBID.Class.Game);
            sgame.GameSetup.players[0].id = accountId; //player[0] is the puzzle human
            for(int i=0; i<sgame.GameSetup.players.Count; i++)
            {
                var setup = sgame.GameSetup.players[i];
                setup.controller = accountId; //all players are controlled by human user
                var player = sgame.players[i];
                player.SetupData = setup;
                if(player.hand != null)
                {
                    // Each player's hand is shuffled with the supplied rng, so two builds of the
                    // same puzzle can deal differently.
                    BrisaTec.Util.Algorithm.Shuffle(player.hand, rng);
                }
            }
            return sgame;
        }

        /// <summary>
        /// Returns null when the mission guid is invalid, there is no player data, or the puzzle
        /// was already completed. Otherwise a winner gets a clone of the puzzle's rewards, and
        /// anyone else gets an empty Rewards. Both carry the puzzle guid and the win flag.
        /// </summary>
        public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult)
        {
            var guid = gameSetup.MissionGuid;
            if(!XDebug.Verify(guid.IsValid))
            {
                return null;
            }
            if(!XDebug.Verify(playerData != null) || IsCompleted(playerData.PuzzleProgress, guid))
            {
                return null;
            }
            var rewards = new Rewards();
            var isWinner = gameResult.IsWinner(playerData.AccountId); //winner takes all, with puzzle rewards included
            if(isWinner)
            {
                var puzzle = WorldDatabase.GetPuzzleData(guid);
                if(XDebug.Verify(puzzle != null))
                {
                    if(puzzle.Rewards != null)
                    {
                        rewards = puzzle.Rewards.Clone();
                    }
                }
            }

            rewards.AddPuzzleGuid(guid, isWinner);

            return rewards;
        }

        public static string ApplyEndTurnAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            // Every end-turn action is rejected in this mode with a non-null message.
            return "invalid end turn action";
        }

        public static void OnClickEndTurn(int playerIndex)
        {
            // Instead of ending the turn, the front player performs a retry action built with a
            // localized weighted index for "PuzzleConcede".
            var frontPlayer = SceneSingleton<GameController>.Instance.FrontPlayer;
            var playerAction = GameAction.BuildRetry(frontPlayer, Localization.GetWeightedIndex("PuzzleConcede"));
            GamePerformer.Instance.Perform(frontPlayer, playerAction);
        }

	}
}

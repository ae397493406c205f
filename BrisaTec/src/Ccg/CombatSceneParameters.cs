/*
 * One global instance holds what a combat session starts from: the game setup, the simulated game
 * state, the history, and the replay and turn-resume settings. The GameSetup setter is the only
 * member with logic. The rest are plain values that callers set and read.
 */
using BrisaTec.Util;
using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class CombatSceneParameters : GlobalSingleton<CombatSceneParameters>
    {
        private GameSetup gameSetup;
        public GameSetup GameSetup
        {
            get { return gameSetup; }
            // A non-null setup is initialised and then has its filename overwritten. Assigning
            // null clears it without calling Init.
            set
            {
                gameSetup = value;
                if(gameSetup != null)
                {
                    gameSetup.Init();
                    gameSetup.filename = "GameSetup";
                }
            }
        }

        /// <summary>
        /// Serializers that honour NonSerialized skip these fields, so they carry only runtime
        /// values for the current session.
        /// </summary>
        [NonSerialized]
        private SGame sgame;
        public SGame SGame
        {
            get { return sgame; }
            set { sgame = value; }
        }

        [NonSerialized]
        private GameHistory history;
        public GameHistory History
        {
            get { return history; }
            set { history = value; }
        }

        public string ReloadState
        {
            get;
            set;
        }

        public int PlayerIndex;

        [NonSerialized]
        public ReplayType ReplayType;
        [NonSerialized]
        public ReplaySpeed ReplaySpeed;
        [NonSerialized]
        public int TargetGameActionIndex;
        [NonSerialized]
        public int ReplayToTurn;
        [NonSerialized]
        public bool IgnoreChecksums;
        
        [NonSerialized]
        public float PlayerDisconnectedGracePeriodRemaining;
        [NonSerialized]
        public float PlayerEndTurnBonusTime;
        [NonSerialized]
        public long ResumeTurnTimeOffset;
        [NonSerialized]
        public TimeSpan ResumeDisconnectedEndTurnPauseTime;
        [NonSerialized]
        public TimeSpan ResumeEndTurnPauseTime;

        public bool IsStoryModeMissionRetry;
    }
}

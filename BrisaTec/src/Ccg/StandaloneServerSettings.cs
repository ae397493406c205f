/*
 * Supplies server configuration without a server. Single values are literal numbers, and the
 * tiered ones are handed back as the Globals arrays. The only state kept is a GameSettings object,
 * created with the instance and returned on every access. StandaloneSettingsHandle builds one
 * instance of this class when it is constructed. Nothing is read from a file or the network, so
 * changing an offline value means editing this class or Globals.
 */
using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Fixed settings for offline play: scalars are constants here and every array is the shared
    /// Globals array, so writing into a returned array changes it for all callers.
    /// </summary>
    public class StandaloneServerSettings : IServerSettings
    {
        /// <summary>
        /// Created with the instance and never reassigned, so every read of the getter returns this
        /// same object, and changes made through it last as long as this settings instance.
        /// </summary>
        private GameSettings gameSettings = new GameSettings();

        /// <summary>
        /// Explicit interface implementation, so the value can be reached only through an
        /// IServerSettings reference, not through a StandaloneServerSettings variable.
        /// </summary>
        GameSettings IServerSettings.GameSettings
        {
            get
            {
                // No null check is needed, because the field initializer creates the object before
                // any getter can run.
                return gameSettings;
            }
        }

        /// <summary>
        /// Constant 200 with no scaling applied here.
        /// </summary>
        public int SpecialBoosterChance
        {
            get
            {
                return 200;
            }
        }

        /// <summary>
        /// Globals is read on every access, so if Globals.WildCardBoosterChance is reassigned, the
        /// next call sees the new array.
        /// </summary>
        public int[] WildCardBoosterChance
        {
            get
            {
                return Globals.WildCardBoosterChance;
            }
        }

        /// <summary>
        /// Fixed at 3 seconds, unlike the other queue timings, which come per step from Globals
        /// arrays.
        /// </summary>
        public int QueueTimetoMatchDisallowPlayerSec
        {
            get
            {
                return 3;
            }
        }

        /// <summary>
        /// The Allow group starting here and the Disallow group below mirror each other. Each has a
        /// queue time plus Mid and Full windows in RP and MMR, all taken from the Globals member of
        /// the same name.
        /// </summary>
        public int[] QueueTimeToMatchAllowMobsSec
        {
            get
            {
                return Globals.QueueTimeToMatchAllowMobsSec;
            }
        }

        public int[] MatchMakerWindowAllowMobMidRP
        {
            get
            {
                return Globals.MatchMakerWindowAllowMobMidRP;
            }
        }

        public int[] MatchMakerWindowAllowMobMidMMR
        {
            get
            {
                return Globals.MatchMakerWindowAllowMobMidMMR;
            }
        }

        public int[] MatchMakerWindowAllowMobFullRP
        {
            get
            {
                return Globals.MatchMakerWindowAllowMobFullRP;
            }
        }

        public int[] MatchMakerWindowAllowMobFullMMR
        {
            get
            {
                return Globals.MatchMakerWindowAllowMobFullMMR;
            }
        }

        /// <summary>
        /// Disallow counterpart of the Allow group above, kept member for member in the same order.
        /// </summary>
        public int[] QueueTimeToMatchDisallowMobsSec
        {
            get
            {
                return Globals.QueueTimeToMatchDisallowMobsSec;
            }
        }

        public int[] MatchMakerWindowDisallowMobMidRP
        {
            get
            {
                return Globals.MatchMakerWindowDisallowMobMidRP;
            }
        }

        public int[] MatchMakerWindowDisallowMobMidMMR
        {
            get
            {
                return Globals.MatchMakerWindowDisallowMobMidMMR;
            }
        }

        public int[] MatchMakerWindowDisallowMobFullRP
        {
            get
            {
                return Globals.MatchMakerWindowDisallowMobFullRP;
            }
        }

        public int[] MatchMakerWindowDisallowMobFullMMR
        {
            get
            {
                return Globals.MatchMakerWindowDisallowMobFullMMR;
            }
        }

        /// <summary>
        /// RankedEven and MmrEven are fixed at 100 and 300.
        /// </summary>
        public int RankedEven
        {
            get
            {
                return 100;
            }
        }

        public int MmrEven
        {
            get
            {
                return 300;
            }
        }

        /// <summary>
        /// The ranked limit and reward arrays below come straight from Globals, with no offline
        /// adjustment in this class.
        /// </summary>
        public int[] RankedLimitRP
        {
            get
            {
                return Globals.RankedLimitRP;
            }
        }

        public int[] RankedLimitMMR
        {
            get
            {
                return Globals.RankedLimitMMR;
            }
        }

        /// <summary>
        /// Rewards come in win and loss pairs for four opponent kinds: AI, even, lower and higher.
        /// Each getter returns the Globals array of the matching name.
        /// </summary>
        public int[] RankedRewardWinVsAi
        {
            get
            {
                return Globals.RankedRewardWinVsAi;
            }
        }

        public int[] RankedRewardLossVsAi
        {
            get
            {
                return Globals.RankedRewardLossVsAi;
            }
        }

        public int[] RankedRewardWinVsEven
        {
            get
            {
                return Globals.RankedRewardWinVsEven;
            }
        }

        public int[] RankedRewardLossVsEven
        {
            get
            {
                return Globals.RankedRewardLossVsEven;
            }
        }

        public int[] RankedRewardWinVsLower
        {
            get
            {
                return Globals.RankedRewardWinVsLower;
            }
        }

        public int[] RankedRewardLossVsLower
        {
            get
            {
                return Globals.RankedRewardLossVsLower;
            }
        }

        public int[] RankedRewardWinVsHigher
        {
            get
            {
                return Globals.RankedRewardWinVsHigher;
            }
        }

        public int[] RankedRewardLossVsHigher
        {
            get
            {
                return Globals.RankedRewardLossVsHigher;
            }
        }

        /// <summary>
        /// Fixed at 10800; nothing here adjusts it per account.
        /// </summary>
        public int NewAccountBonusPool
        {
            get
            {
                return 10800;
            }
        }
    }
}

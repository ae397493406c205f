/*
 * Defines plain metric records for currency and asset earning, spending, daily win rewards,
 * missions and puzzles, plus an SMetrics singleton whose BeginWrite takes any such record. Every
 * record copies its constructor arguments into public fields. Most records turn the DBID and GUID
 * values into long, while SMetricsDailyWinReward keeps the account id as ulong. Enum assets are
 * stored as the string EnumUtil.GetName gives for them.
 */
namespace BrisaTec.Server
{
    public class SMetricsEconEarn
    {
        public long AccountId;
        public string Currency;
        public int Amount;
        public string Source;

        /// <summary>
        /// Each public constructor turns its asset into a single string and then chains to the
        /// private constructor below, so one code path fills every field.
        /// </summary>
        public SMetricsEconEarn(DBID accountId, BrisaTec.Ccg.Currency currency, int amount, string source)
                    : this(accountId, BrisaTec.Util.EnumUtil.GetName(currency), amount, source)
        {
        }

        public SMetricsEconEarn(DBID accountId, BrisaTec.Ccg.NonCurrencyAsset nonCurrencyAsset, int amount, string source)
                    : this(accountId, BrisaTec.Util.EnumUtil.GetName(nonCurrencyAsset), amount, source)
        {
        }

        /// <summary>
        /// The asset string is the enum name, a hyphen, then the GUID's string form, which keeps
        /// earnings of separate items of the same asset kind apart.
        /// </summary>
        public SMetricsEconEarn(DBID accountId, BrisaTec.Ccg.NonCurrencyAsset nonCurrencyAsset, GUID guid, int amount, string source)
                : this(accountId, BrisaTec.Util.EnumUtil.GetName(nonCurrencyAsset) + "-" + guid, amount, source)
        {
        }

        /// <summary>
        /// Despite its name, the Currency field receives whatever asset string the public overloads
        /// built, which can be a non-currency asset name.
        /// </summary>
        private SMetricsEconEarn(DBID accountId, string asset, int amount, string source)
        {
            // In C#'s default unchecked context, an id above long.MaxValue wraps to a negative
            // number; for example, 2^63 becomes -9223372036854775808.
            AccountId = (long)accountId.value;
            Currency = asset;
            Amount = amount;
            Source = source;
        }
    }

    public class SMetricsEconSpend
    {
        public long AccountId;
        public string Currency;
        public int Amount;
        public string Target;
        public int Quantity;

        /// <summary>
        /// Quantity defaults to 1, for example one item bought for the full amount; pass a larger
        /// count when a single spend covers several items.
        /// </summary>
        public SMetricsEconSpend(DBID accountId, BrisaTec.Ccg.Currency currency, int amount, string target, int quantity = 1)
        {
            AccountId = (long)accountId.value;
            Currency = BrisaTec.Util.EnumUtil.GetName(currency);
            Amount = amount;
            Target = target;
            Quantity = quantity;
        }
    }

    public class SMetricsDailyWinReward
    {
        /// <summary>
        /// Unlike the other records, the raw unsigned value is kept here, so this id never wraps
        /// negative.
        /// </summary>
        public ulong AccountId;
        public int Count;
        public string Source;

        public SMetricsDailyWinReward(DBID accountId, int count, string source)
        {
            AccountId = accountId.value;
            Count = count;
            Source = source;
        }
    }
    /// <summary>
    /// The mission and puzzle records below all share this shape: the account id and the GUID
    /// value, each cast to long.
    /// </summary>
    public class SMetricsDailyMissionAdd
    {
        public long AccountId;
        public long MissionGuid;

        public SMetricsDailyMissionAdd(DBID accountId, GUID missionGuid)
        {
            AccountId = (long)accountId.value;
            MissionGuid = (long)missionGuid.value;
        }
    }

    public class SMetricsDailyMissionClaim
    {
        public long AccountId;
        public long MissionGuid;

        public SMetricsDailyMissionClaim(DBID accountId, GUID missionGuid)
        {
            AccountId = (long)accountId.value;
            MissionGuid = (long)missionGuid.value;
        }
    }

    public class SMetricsDailyMissionReroll
    {
        public long AccountId;
        public long MissionGuid;

        public SMetricsDailyMissionReroll(DBID accountId, GUID missionGuid)
        {
            AccountId = (long)accountId.value;
            MissionGuid = (long)missionGuid.value;
        }
    }

    public class SMetricsMissionComplete
    {
        public long AccountId;
        public long MissionGuid;

        public SMetricsMissionComplete(DBID accountId, GUID missionGuid)
        {
            AccountId = (long)accountId.value;
            MissionGuid = (long)missionGuid.value;
        }
    }

    public class SMetricsMissionFail
    {
        public long AccountId;
        public long MissionGuid;

        public SMetricsMissionFail(DBID accountId, GUID missionGuid)
        {
            AccountId = (long)accountId.value;
            MissionGuid = (long)missionGuid.value;
        }
    }

    public class SMetricsPuzzleComplete
    {
        public long AccountId;
        public long PuzzleGuid;

        public SMetricsPuzzleComplete(DBID accountId, GUID puzzleGuid)
        {
            AccountId = (long)accountId.value;
            PuzzleGuid = (long)puzzleGuid.value;
        }
    }

    public class SMetricsPuzzleFail
    {
        public long AccountId;
        public long PuzzleGuid;

        public SMetricsPuzzleFail(DBID accountId, GUID puzzleGuid)
        {
            AccountId = (long)accountId.value;
            PuzzleGuid = (long)puzzleGuid.value;
        }
    }

    public class SMetrics
    {
        /// <summary>
        /// Generic over the record type, so any of the classes above can be passed; as written it
        /// returns true without reading the values.
        /// </summary>
        public bool BeginWrite<T>(T values)
        {
            return true;
        }

        /// <summary>
        /// Created lazily on the first read of Instance and reused by every later read.
        /// </summary>
        static SMetrics instance;
        public static SMetrics Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SMetrics();
                }
                return instance;
            }
        }
    }
}

/*
 * Picks the one login notification a player should see next and records each showing so later
 * picks respect display limits and cooldowns. GetNextNotification scans every entry in
 * LoginNotificationDatabase and keeps the highest-priority one that is enabled, allowed in the
 * current context, under its display limit, past its cooldown and passing its condition. It reads
 * the player's per-notification counters but does not store new ones; AcknowledgeNotification
 * creates or updates them when a notification is shown. Those counters in turn decide the next
 * pick. The database is loaded from a JSON resource and lookups go through its byguid dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Static definition of one notification as loaded into LoginNotificationDatabase; the
    /// selection rules in GetNextNotification read every field except Prefab.
    /// </summary>
    public class LoginNotificationData
    {
        public GUID Guid;
        public string Name;
        public bool IsEnabled;
        /// <summary>
        /// A strictly higher value wins; on equal priority the candidate found earlier in the scan
        /// is kept.
        /// </summary>
        public int Priority;
        /// <summary>
        /// Compared against the persisted DisplayCount with &gt;=, so a limit of 0 means the
        /// notification is never picked.
        /// </summary>
        public int DisplayLimit;
        public bool IsAllowedOnReturnToMainMenu;
        /// <summary>
        /// Measured from the persisted LastDisplay; for example LastDisplay 09:00 UTC with a
        /// one-day cooldown makes the entry eligible again from 09:00 UTC the next day.
        /// </summary>
        public TimeSpan DisplayCooldown;
        /// <summary>
        /// Null or empty means unconditional; any other value must be one of the strings handled in
        /// IsValidCondition, otherwise the entry is never chosen.
        /// </summary>
        public string Condition;
        public string Prefab;
    }

    /// <summary>
    /// Per-player counters for one notification, keyed by the same GUID in
    /// IPlayerData.PlayerLoginNotificationData.
    /// </summary>
    public class PlayerLoginNotificationData
    {
        public GUID Guid;
        public int DisplayCount;
        /// <summary>
        /// A new record leaves this at DateTime.MinValue, so the cooldown check passes the first
        /// time.
        /// </summary>
        public DateTime LastDisplay;

        private PlayerLoginNotificationData()
        {
        }

        public PlayerLoginNotificationData(GUID guid)
        {
            Guid = guid;
        }
    }

    public class SLoginNotificationController
    {
        /// <summary>
        /// Used three ways by the starter-pack condition: as the store SKU key, as the key into the
        /// player's limited-offer timestamps and as the inventory item type to look for.
        /// </summary>
        private static GUID StarterPackStoreGuid = new GUID(1115760873083546225);

        /// <summary>
        /// Returns GUID.Invalid when nothing qualifies. isLogin false means a return to the main
        /// menu, where only entries with IsAllowedOnReturnToMainMenu are considered.
        /// </summary>
        public static GUID GetNextNotification(ILog log, bool isLogin, IPlayerData playerData)
        {
            // Players with no wins get nothing, and their counter dictionary is not created
            // either.
            if (playerData.PlayStats.Wins < 1)
            {
                return GUID.Invalid;
            }

            // Guarantees the dictionary exists for the lookups below and for
            // AcknowledgeNotification, which does not check it for null.
            if (playerData.PlayerLoginNotificationData == null)
            {
                playerData.PlayerLoginNotificationData = new Dictionary<GUID, PlayerLoginNotificationData>();
            }

            LoginNotificationData nextCandidate = null;
            
            foreach (LoginNotificationData notifData in LoginNotificationDatabase.Instance.byguid.Values)
            {
                if (!notifData.IsEnabled)
                    continue;

                if (!isLogin && !notifData.IsAllowedOnReturnToMainMenu)
                    continue;

                // Cheap priority test before the counter lookup and condition, so lower or equal
                // entries are dropped without evaluating them.
                if (nextCandidate != null && nextCandidate.Priority >= notifData.Priority)
                    continue;

                // A missing record is replaced by a temporary one with zero count and MinValue
                // timestamp; it is not added to the dictionary here.
                if (!playerData.PlayerLoginNotificationData.TryGetValue(notifData.Guid, out PlayerLoginNotificationData persistedData)) {
                    persistedData = new PlayerLoginNotificationData(notifData.Guid);
                }

                if (persistedData.DisplayCount >= notifData.DisplayLimit)
                    continue;

                if (DateTime.UtcNow < persistedData.LastDisplay + notifData.DisplayCooldown)
                    continue;

                // An entry is adopted only after every check passes, so a failing higher-priority
                // entry never hides a lower one found later.
                if (string.IsNullOrEmpty(notifData.Condition) || IsValidCondition(log, playerData, persistedData, notifData))
                {
                    nextCandidate = notifData;
                }
            }

            if (nextCandidate != null)
                return nextCandidate.Guid;
            
            return GUID.Invalid;
        }

        /// <summary>
        /// Maps the Condition string to a check on player flags or store state; unknown strings log
        /// a warning and count as false.
        /// </summary>
        private static bool IsValidCondition(ILog log, IPlayerData playerData, PlayerLoginNotificationData persistedData, LoginNotificationData data)
        {
            switch (data.Condition)
            {
                case "IsGuestAccountAndNotPendingVerification":
                    return ((playerData.Flags & PlayerDataStatusFlags.IsGuestAccount) != 0)
                           && ((playerData.Flags & PlayerDataStatusFlags.IsAccountPendingVerification) == 0);

                case "IsEmailPendingVerification":
                    return (playerData.Flags & PlayerDataStatusFlags.IsAccountPendingVerification) != 0;

                case "HasPlayed2v2":
                    return (playerData.Flags & PlayerDataStatusFlags.HasPlayed2v2) != 0;

                case "IsStarterPackAvailable":
                {
                    // SKU data is needed for OfferDuration; a missing entry fails XDebug.Verify
                    // and the condition is false.
                    StoreSkuData ssd = StoreSkuDatabase.Instance.Get(StarterPackStoreGuid);

                    if (playerData.StoreSkuToLimitedOfferData == null
                        || !XDebug.Verify(ssd != null)
                        || ((playerData.Flags & PlayerDataStatusFlags.IsGuestAccount) != 0))
                        return false;

                    // A non-negative duration limits the offer to a window after the player's
                    // entitlement timestamp; for example timestamp 10:00 with a two-hour duration
                    // fails from just after 12:00. A negative duration skips the window check.
                    if (ssd.OfferDuration >= TimeSpan.Zero)
                    {
                        DateTime entitlementTimestamp;
                        if (playerData.StoreSkuToLimitedOfferData == null
                            || !playerData.StoreSkuToLimitedOfferData.TryGetValue(StarterPackStoreGuid, out entitlementTimestamp)
                            || (DateTime.UtcNow > entitlementTimestamp + ssd.OfferDuration))
                        {
                            return false;
                        }
                    }
                    
                    List<Item> items = playerData?.Inventory?.Items;

                    if (items == null)
                        return false;

                    // Only the first inventory item of the starter-pack type is checked: a
                    // positive quantity means the player already holds it and the condition fails,
                    // while zero or less, or no such item, leaves the pack available.
                    foreach (Item item in items)
                    {
                        if (item.ItemTypeGuid == StarterPackStoreGuid)
                        {
                            if (item.Quantity <= 0) break;
                            return false;
                        }
                    }

                    return true;
                }

                default:
                    log.LogWarning("{0}[{1} unhandled condition: {2}", data.Name, data.Guid, data.Condition);
                    return false;
            }
        }

        /// <summary>
        /// Records one showing: bumps DisplayCount and stamps LastDisplay with the current UTC
        /// time, which feeds the limit and cooldown checks in GetNextNotification. An unknown GUID
        /// is rejected through log.Verify and nothing changes.
        /// </summary>
        public static void AcknowledgeNotification(ILog log, GUID notificationGuid, IPlayerData playerData)
        {
            LoginNotificationData notifData = LoginNotificationDatabase.Instance.Get(notificationGuid);

            if (log.Verify(notifData != null))
            {
                // Here the record is stored in the dictionary, unlike in GetNextNotification, so
                // the counters persist with the player data.
                if (!playerData.PlayerLoginNotificationData.TryGetValue(notificationGuid,
                    out PlayerLoginNotificationData persistedData))
                {
                    persistedData = new PlayerLoginNotificationData(notifData.Guid);
                    playerData.PlayerLoginNotificationData[notificationGuid] = persistedData;
                }

                ++persistedData.DisplayCount;
                persistedData.LastDisplay = DateTime.UtcNow;
            }
        }
    }

    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    public class LoginNotificationDatabase : MTSingleton<LoginNotificationDatabase>, ISingleton
    {
        /// <summary>
        /// Resource name used both for loading and for GameDatabase.Backup.
        /// </summary>
        [OmitFromChecksum] const string filename = "LoginNotificationDb";
        [NonSerialized, OmitFromChecksum] public UInt32 checksum;

        public Dictionary<GUID, LoginNotificationData> byguid = new Dictionary<GUID, LoginNotificationData>();

        public ISingleton Init()
        {
            return LoadFromResource();
        }

        /// <summary>
        /// Deserializes the whole database, including byguid, from the named JSON resource with the
        /// PerformVersioning option.
        /// </summary>
        public static LoginNotificationDatabase LoadFromResource()
        {
            return BrisaTec.Util.Json.FromJsonResouceFile<LoginNotificationDatabase>(filename,
                true,
                Json.OptionFlags.PerformVersioning);
        }

        /// <summary>
        /// Logs an error and returns null on a miss, so callers must handle null.
        /// </summary>
        public LoginNotificationData Get(GUID guid)
        {
            if (byguid.TryGetValue(guid, out LoginNotificationData data))
            {
                return data;
            }

            XDebug.LogError("LoginNotificationDatabase: GUID[{0:X}] not found.", guid.value);
            
            return null;
        }

        /// <summary>
        /// Computes a CRC32 over the loaded object, logs the entry count and checksum, and hands
        /// both to GameDatabase.Backup under the same file name.
        /// </summary>
        void PostProcess()
        {
            checksum = CRC32.AddObject(this);
            XDebug.Log("LoginNotificationDatabase count: {0}   crc: {1:x}", byguid.Count, checksum);

            GameDatabase.Backup(this, filename, checksum);
        }
    }
}

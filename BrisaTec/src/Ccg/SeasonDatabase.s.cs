/*
 * Loads the season table from the "SeasonsDb" JSON resource and checks each row with warnings. It
 * turns an unset end date into an open end, indexes the seasons by DBID, and records a CRC32
 * checksum before passing the table to WorldDatabase.Backup. GetCurrent finds the season
 * containing the current UTC time, starting from a cached index so that seasons already ended are
 * not scanned again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{

    [Serializable]
    public class SeasonData
    {
        public int Index;
        public DBID Dbid;
        public string Name;
        public DateTime Start;
        public DateTime End;

        public Rewards[] Rewards = new Rewards[4];
    }

    [Serializable]
    public class SeasonDatabase
    {
        public List<SeasonData> data = new List<SeasonData>();

        /// <summary>
        /// Cached index where GetCurrent starts scanning; it may equal data.Count once every season
        /// has ended.
        /// </summary>
        [NonSerialized, OmitFromChecksum] private volatile int current;

        [NonSerialized]
        [OmitFromChecksum]
        public Dictionary<DBID, SeasonData> bydbid = new Dictionary<DBID, SeasonData>();

        [NonSerialized, OmitFromChecksum]
        private const string filename = "SeasonsDb";
        [NonSerialized, OmitFromChecksum]
        public uint checksum;

        /// <summary>
        /// Must run once after loading, because it fills bydbid, and a duplicate Dbid makes
        /// Dictionary.Add throw. The checks only warn, so bad rows are still loaded. Messages
        /// report each row as its list index plus 2.
        /// </summary>
        private void PostSerialize ()
        {
            for (var i = 0; i < this.data.Count; i++)
            {
                var row = i + 2;
                XDebug.VerifyWarn(this.data[i].Index == i, "SeasonDb index mismatch in row:{0}", row);
                XDebug.VerifyWarn(this.data[i].Dbid != DBID.Invalid, "SeasonDb invalid dbid in row:{0}", row);
                XDebug.VerifyWarn(this.data[i].Start >= new DateTime(2018, 1, 1), "SeasonDb invalid start date in row:{0}", row);
                if (this.data[i].End == DateTime.MinValue)
                {
                    // An unset end date means the season never ends.
                    this.data[i].End = DateTime.MaxValue;
                }
                XDebug.VerifyWarn(this.data[i].End > this.data[i].Start, "SeasonDb end date must be later than start in row:{0}", row);
                XDebug.VerifyWarn(i == 0 || this.data[i].Start >= this.data[i - 1].End, "SeasonDb start date must be >= previous season's end date in row:{0}", row);

                this.bydbid.Add(this.data[i].Dbid, this.data[i]);
            }
            this.GetCurrent();

            // The checksum is computed after the fix-ups above, so it covers the adjusted end
            // dates.
            this.checksum = CRC32.AddObject(this, 0U, null, null);
            XDebug.Log("SeasonsDb count: {0}   crc: {1:x}", this.data.Count, this.checksum);
            WorldDatabase.Backup(filename, this, this.checksum);
        }

        public static SeasonDatabase LoadFromResource (WorldDatabase wdb)
        {
            var seasondb = BrisaTec.Util.Json.FromJsonResouceFile<SeasonDatabase>(filename, true, BrisaTec.Util.Json.OptionFlags.PerformVersioning);
            seasondb.PostSerialize();
            return seasondb;
        }

        public SeasonData Get (int index)
        {
            if (!XDebug.Verify(index >= 0 && index < this.data.Count, "Invalid season index: {0}", index))
            {
                return null;
            }
            return this.data[index];
        }

        public SeasonData GetCurrent ()
        {
            DateTime timestamp = DateTime.UtcNow;
            var index = this.current;
            if (index < 0)
            {
                index = 0;
            }
            // Scanning starts at the cached index, so a season before it is never returned, even
            // if the clock has moved backwards.
            for (; index < this.data.Count; index++)
            {
                if (timestamp >= this.data[index].Start && timestamp < this.data[index].End)
                {
                    if (this.current != index)
                    {
                        this.current = index;
                    }
                    return this.data[index];
                }
            }
            // Example: if the current time falls between the end of season 0 and the start of
            // season 1, nothing matches and null is returned, while the cache moves to 1.
            if (this.current != index)
            {
                // The cache moves to the first season that has not ended yet, or past the last row
                // when every season has ended.
                var next = this.data.FindIndex(s => s.End > timestamp);
                this.current = next < 0 ? this.data.Count : next;
            }
            return null;
        }

        public SeasonData GetByDbid (DBID dbid)
        {
            SeasonData season;
            return this.bydbid.TryGetValue(dbid, out season) ? season : null;
        }

        public static char GetTierCode (RankTier tier)
        {
            switch (tier)
            {
                case RankTier.Bronze: return 'B';
                case RankTier.Silver: return 'S';
                case RankTier.Gold: return 'G';
                case RankTier.Mythril: return 'M';
            }
            // Tiers other than the four named ones map to a space.
            return ' ';
        }

    }

}

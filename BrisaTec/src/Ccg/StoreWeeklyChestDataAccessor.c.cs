/*
 * Backs the weekly chest's state with the client's global ClientController. Reads and writes go
 * straight to its PlayerData, so SStoreWeeklyChest running on the client edits the local player
 * copy. Game settings can only be read here.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    class StoreWeeklyChestDataAccessor : IStoreWeeklyChestDataAccessor
    {
        public int Emblems
        {
            get { return GlobalSingleton<ClientController>.Instance.PlayerData.Emblems; }
            // Unlike the other properties, emblem writes go through LocalUpdateEmblems rather than
            // setting the PlayerData field directly.
            set { GlobalSingleton<ClientController>.Instance.LocalUpdateEmblems(value); }
        }

        public DateTime LastOpen
        {
            get { return GlobalSingleton<ClientController>.Instance.PlayerData.WeeklyChestLastOpen; }
            set { GlobalSingleton<ClientController>.Instance.PlayerData.WeeklyChestLastOpen = value; }
        }

        public DateTime EnergyTimestamp
        {
            get { return GlobalSingleton<ClientController>.Instance.PlayerData.WeeklyChestEnergyTimestamp; }
            set { GlobalSingleton<ClientController>.Instance.PlayerData.WeeklyChestEnergyTimestamp = value; }
        }

        public ulong ChestSeed
        {
            get { return GlobalSingleton<ClientController>.Instance.PlayerData.WeeklyChestSeed; }
            set { GlobalSingleton<ClientController>.Instance.PlayerData.WeeklyChestSeed = value; }
        }

        public GameSettings GameSettings
        {
            get { return GlobalSingleton<ClientController>.Instance.GameSettings; }
        }
    }
}

using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Data for mob spawn table. This table determines the list of mobs that can
    /// spawn and with what probability it spawns.
    /// </summary>
    public class CrucibleMobSpawnListData
    {
        public GUID Guid;

        public string Name;

        public List<CrucibleMobTableEntry> MobTable = new List<CrucibleMobTableEntry>();
    }

    /// <summary>
    /// Mob with its relative weight; only mobs within the node's level band take part in the pick.
    /// </summary>
    public class CrucibleMobTableEntry
    {
        public GUID MobGuid;

        public int Weight;
    }
}

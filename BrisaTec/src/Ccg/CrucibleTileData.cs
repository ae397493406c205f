/*
 * Describes one crucible tile: the mob spawn list and the event a node drawn with it uses.
 */
using BrisaTec.Util;
using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class CrucibleTileData
    {
        public GUID Guid;

        public string Name;

        public string ArtOverride;

        public int MaxSpawnCount;

        public GUID MobSpawnList;

        public GUID EventGuid;
    }
}

/*
 * Weighted tile table for a layout node; generation sorts the entries by tile GUID and picks one
 * by Weight.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class CrucibleTileListData
    {
        public GUID Guid;

        public string Name;

        public List<CrucibleTileListEntry> TileTable = new List<CrucibleTileListEntry>();
    }

    public class CrucibleTileListEntry
    {
        public GUID TileGuid;

        public int Weight;
    }
}

using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Map layout: node positions, level offsets, tile lists and links. Node index 0 is the start
    /// node.
    /// </summary>
    public class CrucibleLayoutData : IJsonSerializeReceiver
    {
        public GUID Guid;

        /// <summary>
        /// Name of crucible. For debugging only
        /// </summary>
        public string Name;

        public string MatName;

        /// <summary>
        /// Index into Nodes; an out-of-range value leaves the run with no exit.
        /// </summary>
        public int ExitNode;

        public void OnBeforeJsonSerialize(Json.OptionFlags flags)
        {
        }

        public void OnAfterJsonDeserialize(Json.OptionFlags flags)
        {
            // Guards against null lists from JSON so iteration never needs a null check.
            Nodes ??= new List<CrucibleLayoutNodeData>();
            Connections ??= new List<CrucibleNodeConnectionData>();
        }

        /// <summary>
        /// List of nodes
        /// </summary>
        public List<CrucibleLayoutNodeData> Nodes = new List<CrucibleLayoutNodeData>();

        /// <summary>
        /// List of connections
        /// </summary>
        public List<CrucibleNodeConnectionData> Connections = new List<CrucibleNodeConnectionData>();
    }

    /// <summary>
    /// Single node
    /// </summary>
    public class CrucibleLayoutNodeData
    {
        /// <summary>
        /// Id 0 marks the start node, which never gets a mob.
        /// </summary>
        public int Id;

        /// <summary>
        /// X position, range 0-1
        /// </summary>
        public float PositionX;

        /// <summary>
        /// Y position, range 0-1
        /// </summary>
        public float PositionY;

        /// <summary>
        /// Level of mob to base level offset
        /// </summary>
        public int MobLevelOffsetMin;

        /// <summary>
        /// Level of mob to base level offset
        /// </summary>
        public int MobLevelOffsetMax;

        /// <summary>
        /// Tile list a tile is drawn from for this node.
        /// </summary>
        public GUID TileList;
    }

    /// <summary>
    /// Connection between two nodes.
    /// </summary>
    public struct CrucibleNodeConnectionData
    {
        /// <summary>
        /// Both ends are node indices; links are applied in both directions.
        /// </summary>
        public int Id1;

        public int Id2;

        public CrucibleNodeConnectionData(int id1, int id2)
        {
            Id1 = id1;
            Id2 = id2;
        }
    }
}

using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Map definition read from JSON.
    /// </summary>
    public class CrucibleData : IJsonSerializeReceiver
    {
        public GUID Guid;

        /// <summary>
        /// Name of crucible. For debugging only
        /// </summary>
        public string Name;

        public int ExitNode;

        public void OnBeforeJsonSerialize(Json.OptionFlags flags)
        {
        }

        public void OnAfterJsonDeserialize(Json.OptionFlags flags)
        {
            // JSON may omit or null these lists; they are restored to empty so callers need not
            // check for null.
            Nodes ??= new List<CrucibleNodeData>();
            Connections ??= new List<CrucibleNodeConnectionData>();
        }

        /// <summary>
        /// List of nodes
        /// </summary>
        public List<CrucibleNodeData> Nodes = new List<CrucibleNodeData>();

        /// <summary>
        /// List of connections
        /// </summary>
        public List<CrucibleNodeConnectionData> Connections = new List<CrucibleNodeConnectionData>();

    }
}

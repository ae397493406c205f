/*
 * Node with id, position, Mob string and list of connected nodes, stored as struct copies.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg {
	public struct CrucibleNodeData {
		public int Id;
		public float PositionX;
		public float PositionY;
		public string Mob;
		public List<CrucibleNodeData> Connections;
	}
}

/*
 * Builds and runs a crucible: a graph of nodes, each with a tile, an optional mob opponent and an
 * optional event. GenerateNewCrucible rolls a fresh CrucibleState from a random layout and
 * weighted tile and mob tables. The constructor wraps that state, new or loaded, in SCrucibleNode
 * objects, links them by the layout's connections and marks the exit. StartMatch builds a game
 * against a reachable, unfinished node's mob and records it as the current match. OnSGameEnd reads
 * the result, counts a loss or completes the node and runs its event, then recomputes
 * reachability. Completion, hints, losses and the current match live in CrucibleState, while
 * reachability and exit flags are rebuilt from the layout.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BrisaTec.Ccg
{
	public class CreatureValueStore
	{
		public void Set(IID key, ulong value)
		{

		}
		public bool GetBool(IID key)
		{
			return false;
		}
	}

	public class SCrucible
	{
		/// <summary>
		/// One day: a crucible counts as expired once this much time has passed since its
		/// StartTime.
		/// </summary>
		private static readonly TimeSpan Duration = new TimeSpan(1, 0, 0, 0);

		/// <summary>
		/// Persisted state shared with every SCrucibleNode, which reads and writes its own node
		/// entry through it.
		/// </summary>
		public readonly CrucibleState State;

		private readonly ISCrucibleContext Context;
		/// <summary>
		/// An index in this list equals the index in State.Nodes, which is also the id that layout
		/// connections and ExitNode refer to.
		/// </summary>
		private readonly List<SCrucibleNode> Nodes = new List<SCrucibleNode>();

		/// <summary>
		/// Rolls a new state from the context's level, then runs the normal constructor on it.
		/// </summary>
		public SCrucible(IRng rng, ISCrucibleContext context, Deck deck) : this(context, GenerateNewCrucible(rng, context.Level, deck)) { }
		public SCrucible(ISCrucibleContext context, CrucibleState crucibleState)
		{
			Context = context;
			State = crucibleState;

			// Maps list index to node so each connection id can be checked against an existing
			// entry.
			var idToSCrucibleNode = new Dictionary<int, SCrucibleNode>();

			for (int idx = 0; idx < State.Nodes.Count; idx++)
			{
				var node = new SCrucibleNode(this, State.Nodes[idx], idx);
				Nodes.Add(node);
				idToSCrucibleNode.Add(idx, node);
			}

			// Without the layout there are no connections and no exit, so only node 0 ends up
			// reachable after UpdateIsReachable.
			if (XDebug.Verify(CrucibleLayoutDatabase.Instance.ByGuid.TryGetValue(State.LayoutGuid, out var layoutData)))
			{
				foreach (var connection in layoutData.Connections)
				{
					// A connection naming a node index that has no state entry is skipped.
					if (GetSCrucibleNodeOrVerify(idToSCrucibleNode, connection, connection.Id1, out var node1) && GetSCrucibleNodeOrVerify(idToSCrucibleNode, connection, connection.Id2, out var node2))
					{
						// Links are stored both ways because the reachability walk follows
						// connections from either end.
						node1.Connections.Add(node2);
						node2.Connections.Add(node1);
					}
				}

				// ExitNode indexes Nodes; if it is out of range no node is marked as the exit, so
				// no win can complete the crucible.
				if (XDebug.Verify(Nodes.IsValidIdx(layoutData.ExitNode)))
				{
					Nodes[layoutData.ExitNode].IsExit = true;
				}
				else
				{
					XDebug.LogWarning("Crucible layout {0}[{1}: Invalid exit node: {2}", layoutData.Name, layoutData.Guid, layoutData.ExitNode);
				}
			}
			else
			{
				XDebug.LogWarning("Failed to find layout guid: {0}", State.LayoutGuid);
			}

			// IsReachable is not persisted, so it is derived here from the saved completion flags.
			UpdateIsReachable();
		}

		/// <summary>
		/// On a miss this logs with the layout name, or "UnknownLayout" if the layout itself is
		/// missing, and returns false.
		/// </summary>
		private bool GetSCrucibleNodeOrVerify(Dictionary<int, SCrucibleNode> idToSCrucibleNode, CrucibleNodeConnectionData connection, int id, out SCrucibleNode node)
		{
			if (XDebug.Verify(idToSCrucibleNode.TryGetValue(id, out node)))
			{
				return true;
			}
			var layoutName = "UnknownLayout";
			if (CrucibleLayoutDatabase.Instance.ByGuid.TryGetValue(State.LayoutGuid, out var crucibleLayoutData))
			{
				layoutName = crucibleLayoutData.Name;
			}
			XDebug.Log("Failed to get scrucible node with id: {0} for connection: {1} in {2}[{3}]", id, $"{connection.Id1}-{connection.Id2}", layoutName, State.LayoutGuid);
			return false;
		}

		private static CrucibleState GenerateNewCrucible(IRng rng, int baseLevel, Deck deck)
		{
			// Sorting by GUID makes the pick depend only on the rng and the data, not on
			// dictionary enumeration order; the tile and mob tables below are sorted for the same
			// reason.
			var layouts = new List<CrucibleLayoutData>(CrucibleLayoutDatabase.Instance.ByGuid.Values);
			layouts.Sort(Compare);
			var layoutData = Pick(layouts, rng);

			var state = new CrucibleState(DBID.Generate(DBID.Class.Other), layoutData.Guid, deck);
			var defaultTileListPicker = new Picker<CrucibleTileListEntry>(GetWeight);
			// Fallback with a single entry of weight 1, used when a node's tile list is missing;
			// its GUID is not expected to resolve, so that node then gets a placeholder state.
			defaultTileListPicker.Add(new CrucibleTileListEntry { TileGuid = new GUID(ulong.MaxValue), Weight = 1 });
			var defaultMobListPicker = new Picker<CrucibleMobTableEntry>(GetWeight);
			defaultMobListPicker.Add(new CrucibleMobTableEntry { MobGuid = new GUID(ulong.MaxValue), Weight = 1 });

			// Filtered mob pickers are cached per (spawn list, min level, max level), since nodes
			// that share a spawn list may have different level ranges.
			var mobList = new Dictionary<STuple<GUID, int, int>, Picker<CrucibleMobTableEntry>>();

			// Tile pickers are cached per tile list GUID; a missing list is not cached, so it is
			// looked up and warned about again for each node that uses it.
			var tileLists = new Dictionary<GUID, Picker<CrucibleTileListEntry>>();
			foreach (var nodeLayout in layoutData.Nodes)
			{
				// Verify that the tile list exists
				if (!tileLists.TryGetValue(nodeLayout.TileList, out var tileListPicker))
				{
					var tileList = CrucibleTileListDatabase.Instance.Get(nodeLayout.TileList);
					if (XDebug.Verify(tileList != null))
					{
						var tileListList = new List<CrucibleTileListEntry>(tileList.TileTable);
						tileListList.Sort(Compare);
						tileListPicker = new Picker<CrucibleTileListEntry>(GetWeight);
						tileListPicker.AddRange(tileListList);
						tileLists.Add(nodeLayout.TileList, tileListPicker);
					}
					else
					{
						XDebug.LogWarning("Failed to find tile list guid: {0} in layout {1}[{2}] node {3}", nodeLayout.TileList, layoutData.Name, layoutData.Guid, nodeLayout.Id);
						tileListPicker = defaultTileListPicker;
					}
				}

				// Example: base level 10 with offsets -1 and 2 gives min 9 and max 12, so mobs of
				// level 9 to 12 inclusive qualify.
				var minLevel = baseLevel + nodeLayout.MobLevelOffsetMin;
				var maxLevel = baseLevel + nodeLayout.MobLevelOffsetMax;

				// Weighted pick using each entry's Weight.
				var tile = tileListPicker.Pick(rng);
				var tileData = CrucibleTileDatabase.Instance.Get(tile.TileGuid);
				if (XDebug.Verify(tileData != null))
				{
					GUID mobGuid = GUID.Invalid;
					// A layout node with Id 0 or below gets no mob and keeps GUID.Invalid.
					if (nodeLayout.Id > 0)
					{
						var mobkey = STuple.Create(tileData.MobSpawnList, minLevel, maxLevel);
						if (!mobList.TryGetValue(mobkey, out var mobPicker))
						{
							var mobSpawnList = CrucibleMobSpawnListDatabase.Instance.Get(tileData.MobSpawnList);
							if (XDebug.Verify(mobSpawnList != null))
							{
								mobPicker = new Picker<CrucibleMobTableEntry>(GetWeight);
								var mobSpawnCandidates = new List<CrucibleMobTableEntry>();
								foreach (var mobData in mobSpawnList.MobTable)
								{
									var mobInfo = WorldDatabase.Instance.mobdb.Get(mobData.MobGuid);
									// Mobs missing from the mob database or outside the level
									// range are dropped, so the picker may end up with no entries.
									if (mobInfo != null && mobInfo.Level >= minLevel && mobInfo.Level <= maxLevel)
									{
										mobSpawnCandidates.Add(mobData);
									}
								}
								mobSpawnCandidates.Sort(Compare);
								mobPicker = new Picker<CrucibleMobTableEntry>(GetWeight);
								mobPicker.AddRange(mobSpawnCandidates);
								mobList.Add(mobkey, mobPicker);
							}
							else
							{
								XDebug.LogWarning("Failed to find mob spawn list guid: {0} in tile {1}[{2}]", tileData.MobSpawnList, tileData.Name, tileData.Guid);
								mobPicker = defaultMobListPicker;
							}
						}

						var selectedMobData = mobPicker.Pick(rng);
						mobGuid = selectedMobData.MobGuid;
					}

					// The seed is stored on the node state; SCrucibleEventContext later seeds its
					// own Rng from it when the node's event is evaluated.
					var eventSeed = rng.GenerateUlong();
					var nodeState = new CrucibleNodeState(tileData.Guid, mobGuid, tileData.EventGuid, eventSeed);
					if (tileData.EventGuid.IsValid)
					{
						if (XDebug.Verify(CrucibleEventTable.Instance.ByGuid.TryGetValue(tileData.EventGuid, out var eventHandler)))
						{
							// Lets the event handler fill in its per-node data before the state is
							// stored.
							eventHandler.InitializeNodeState(nodeState);
						}
					}
					// Reached only when the tile resolved; a node whose tile is missing gets a
					// placeholder entry below so indices stay aligned with layout ids.
					state.Nodes.Add(nodeState);
				}
				else
				{
					state.Nodes.Add(new CrucibleNodeState(GUID.Invalid, GUID.Invalid, GUID.Invalid, 0UL));
				}
			}

			return state;
		}

		private static int Compare(CrucibleLayoutData a, CrucibleLayoutData b)
		{
			return a.Guid.ToUInt64().CompareTo(b.Guid.ToUInt64());
		}

		private static int Compare(CrucibleTileListEntry a, CrucibleTileListEntry b)
		{
			return a.TileGuid.ToUInt64().CompareTo(b.TileGuid.ToUInt64());
		}

		private static int Compare(CrucibleMobTableEntry a, CrucibleMobTableEntry b)
		{
			return a.MobGuid.ToUInt64().CompareTo(b.MobGuid.ToUInt64());
		}

		private static int Compare(CrucibleTileData a, CrucibleTileData b)
		{
			return a.Guid.ToUInt64().CompareTo(b.Guid.ToUInt64());
		}

		private static int GetWeight(CrucibleTileData data)
		{
			return 1;
		}

		private static int GetWeight(CrucibleMobTableEntry data)
		{
			return data.Weight;
		}

		private static int GetWeight(CrucibleTileListEntry data)
		{
			return data.Weight;
		}

		private static TResult Pick<TResult>(List<TResult> list, IRng rng)
		{
			return list[rng.GenerateInt(list.Count)];
		}

		public static bool IsExpired(CrucibleState state)
		{
			return state is null || DateTime.UtcNow > state.StartTime + Duration;
		}

		public static bool IsExpired(SCrucible scrucible)
		{
			return scrucible is null || IsExpired(scrucible.State);
		}

		/// <summary>
		/// Checks, in order, the index range, reachability and completion, then the mob lookup and
		/// its save data; the first failing check sets an error key and the response then carries
		/// no GameSetup.
		/// </summary>
		public CrucibleStartMatchResponse_ClFe StartMatch(ulong requestId, int nodeIdx)
		{
			string error = null;
			GameSetup gameSetup = null;

			if (Nodes.IsValidIdx(nodeIdx))
			{
				SCrucibleNode node = Nodes[nodeIdx];
				if (node.IsReachable)
				{
					if (!node.IsComplete)
					{
						gameSetup = new GameSetup(DBID.Generate(DBID.Class.Game), (ulong)State.LossCount,
							MatchType.Gauntlet, GameMode.FreeForAll);
						var playerSetup = new PlayerSetup();
						playerSetup.deck = State.Deck.Cards.ToSetupList();
						playerSetup.deckName = State.Deck.Name;
						playerSetup.health = Globals.DefaultPlayerHealth;
						playerSetup.handsize = Globals.HandSize;
						playerSetup.HandCountMax = Globals.HandSizeMax;
						playerSetup.TurnTime = 0;
						playerSetup.initiative = 0;
						playerSetup.playerModifiers = State.Deck.PlayerModifiers;
						// The crucible player is added first, so players[0] in OnSGameEnd is
						// always this player.
						gameSetup.players.Add(playerSetup);
						var opponentSetup = new PlayerSetup();
						if (XDebug.Verify(WorldDatabase.Instance.mobdb.byguid.TryGetValue(node.MobGuid, out var mobData)))
						{
							var opponentReady = false;
							var playerData = PlayerSaveData.LoadMob(mobData);
							if (XDebug.Verify(playerData != null))
							{
								if (XDebug.Verify(playerData.decks != null))
								{
									if (XDebug.Verify(playerData.decks.Count > 0))
									{
										// Only the mob's first deck is used.
										var deck = playerData.decks[0];
										opponentSetup.deck = deck.Cards.ToSetupList();
										opponentSetup.portrait = playerData.portrait;
										opponentSetup.deckName = deck.Name;
										opponentSetup.health = Globals.DefaultPlayerHealth;
										opponentSetup.handsize = Globals.HandSize;
										opponentSetup.HandCountMax = Globals.HandSizeMax;
										opponentSetup.TurnTime = 0;
										opponentSetup.initiative = 0;
										opponentSetup.name = playerData.name;
										opponentSetup.playerModifiers = deck.PlayerModifiers;
										opponentSetup.isAi = true;
										gameSetup.players.Add(opponentSetup);

										// Set only once the opponent is fully built, so a failed
										// start leaves the previous current match untouched.
										State.CurrentNodeId = nodeIdx;
										State.CurrentSGameId = gameSetup.id;
										opponentReady = true;
									}
								}
							}
							if (!opponentReady)
							{
								error = "Crucible_InvalidOpponent";
							}
						}
						else
						{
							error = "Crucible_UnknownMob";
						}
					}
					else
					{
						error = "Crucible_NodeAlreadyCompleted";
					}
				}
				else
				{
					error = "Crucible_NodeUnreachable";
				}
			}
			else
			{
				error = "Crucible_NodeInvalid";
			}

			return new CrucibleStartMatchResponse_ClFe(requestId, error is null ? gameSetup : null, error);
		}

		/// <summary>
		/// Applies the result only if a current node is set and the game id matches. A loss just
		/// increments LossCount, a win completes the node, and a result that is neither changes
		/// nothing. The current match is cleared in every case, so a repeated call for the same
		/// game does nothing.
		/// </summary>
		public void OnSGameEnd(SGame sgame)
		{
			if (Nodes.IsValidIdx(State.CurrentNodeId))
			{
				if (XDebug.Verify(sgame.GameId == State.CurrentSGameId))
				{
					if (sgame.players[0].IsLoser)
					{
						++State.LossCount;
					}
					else if (sgame.players[0].IsWinner)
					{
						SCrucibleNode node = Nodes[State.CurrentNodeId];

						// Evaluate node effects first before marking node as complete.
						// This makes it easier to handle sequential crucible rewards.
						if (node.CrucibleEventTableHandler is { } handler)
						{
							handler.Evaluate(new SCrucibleEventContext(this, Context, node));
						}

						node.IsComplete = true;
						node.Hint = CrucibleEventHint.None;
						// Recomputed after the node is marked complete, so its neighbours become
						// reachable.
						UpdateIsReachable();
						Context.SendMessage(new CrucibleNodeComplete_FeCl(State.Id, node.Id));

						if (node.IsExit)
						{
							State.IsComplete = true;
						}
					}
				}
			}

			State.CurrentNodeId = -1;
			State.CurrentSGameId = DBID.Invalid;
		}

		/// <summary>
		/// Breadth-first search from node 0, which is forced reachable and complete. Only completed
		/// nodes pass the walk on, so a node is reachable if it lies on a path of completed nodes
		/// from the start or next to one. Example: in chain 0-1-2 with only 0 complete, 0 and 1 are
		/// reachable and 2 is not; once 1 is complete, 2 becomes reachable.
		/// </summary>
		private void UpdateIsReachable()
		{
			var visited = new HashSet<SCrucibleNode>();
			var queue = new Queue<SCrucibleNode>();

			// All flags are cleared first so a recompute drops nodes that are no longer connected.
			foreach (var node in Nodes)
			{
				node.IsReachable = false;
			}

			if (Nodes.Count > 0)
			{
				var start = Nodes[0];
				start.IsReachable = true;
				start.IsComplete = true;
				queue.Enqueue(Nodes[0]);
				visited.Add(start);
			}

			while (queue.Count > 0)
			{
				var node = queue.Dequeue();

				node.IsReachable = true;

				if (node.IsComplete)
				{
					foreach (var connection in node.Connections)
					{
						// HashSet.Add returns false for a node already seen, so each node is
						// queued at most once even when connections form cycles.
						if (visited.Add(connection))
						{
							queue.Enqueue(connection);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Live view of one CrucibleNodeState: IsComplete and Hint write through to the saved state,
	/// while IsReachable, IsExit and Connections exist only here and are rebuilt by SCrucible.
	/// </summary>
	public class SCrucibleNode
	{
		private readonly CrucibleNodeState State;

		public readonly int Id;

		public bool IsReachable { get; set; }
		public bool IsComplete { get => State.IsComplete; set => State.IsComplete = value; }
		public CrucibleEventHint Hint { get => State.EventHint; set => State.EventHint = value; }
		public GUID MobGuid => State.MobGuid;
		public ulong EventSeed => State.EventSeed;
		public bool IsExit { get; set; }
		/// <summary>
		/// Looked up again on every access; null when the node's EventGuid has no entry in the
		/// event table.
		/// </summary>
		public CrucibleEventTableHandler CrucibleEventTableHandler
		{
			get
			{
				CrucibleEventTableHandler handler = null;
				CrucibleEventTable.Instance.ByGuid.TryGetValue(State.EventGuid, out handler);
				return handler;
			}
		}

		public List<SCrucibleNode> Connections = new List<SCrucibleNode>();

		public SCrucibleNode(SCrucible scrucible, CrucibleNodeState state, int id)
		{
			State = state;
			Id = id;
		}
	}

	/// <summary>
	/// Handed to an event handler's Evaluate; exposes the crucible id, node id and seed, and
	/// forwards gold, inventory, settings, player data and messages to the ISCrucibleContext.
	/// </summary>
	public class SCrucibleEventContext
	{
		private readonly SCrucible scrucible;
		private readonly ISCrucibleContext scrucibleContext;
		private readonly SCrucibleNode node;
		private readonly Rng rng;

		public DBID Id => scrucible.State.Id;
		public int NodeId => node.Id;
		public ulong EventSeed => node.EventSeed;
		public Rng Rng => rng;

		public int Gold
		{
			get => scrucibleContext.Gold;
			set => scrucibleContext.Gold = value;
		}
		public Inventory Inventory { get => scrucibleContext.Inventory; }
		public IServerSettings IServerSettings { get => scrucibleContext.IServerSettings; }
		public IPlayerData IPlayerData { get => scrucibleContext.IPlayerData; }

		public SCrucibleEventContext(SCrucible scrucible, ISCrucibleContext context, SCrucibleNode node)
		{
			this.scrucible = scrucible;
			this.scrucibleContext = context;
			this.node = node;
			// The cast keeps only the low 32 bits of the 64-bit event seed.
			this.rng = new Rng((uint)node.EventSeed);
		}

		public void SendMessage(NetMessage message)
		{
			scrucibleContext.SendMessage(message);
		}
	}
}

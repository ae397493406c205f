/*
 * Loads the world's JSON-backed tables for rarities, areas, map nodes, missions and story
 * sequences. Each database's LoadFromResource reads its resource file and runs PostSerialize,
 * which checks or indexes the rows, computes a CRC32 over the serialized fields and backs the data
 * up through WorldDatabase. Missions and story rows also have a separate PostProcess, run later by
 * callers, that loads game scripts, parses OnLoad expressions and builds ability objects. The Get
 * methods return null for a missing key.
 */
using System.Collections.Generic;
using UnityEngine;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[System.Serializable]
	public class RarityData
	{
		public CardRarity rarity;
		public string name;
		/// <summary>
		/// PostSerialize requires both values to be positive, with unmake at most half of make.
		/// </summary>
		public int unmake, make;
	}

	[System.Serializable]
	public class RarityDatabase
	{
		public List<RarityData> data;

    [System.NonSerialized] [OmitFromChecksum] const string filename = "RarityDb";
    [System.NonSerialized] [OmitFromChecksum] public uint checksum = 0;
		
		void PostSerialize()
		{
			// verify only 1 of each rarity
			if ((data != null && data.Count == 4).Verify())
			{
				// Expects four rows, where row i has rarity i, a name, positive make and unmake,
				// and unmake * 2 <= make; for example, make 100 allows unmake up to 50. Failures
				// go through Verify but do not stop the checksum and backup below.
				for (int i = 0; i < 4; i++)
				{
					(data[i] != null
								&& data[i].rarity == (CardRarity)i
								&& !string.IsNullOrEmpty(data[i].name)
								&& data[i].make > 0
								&& data[i].unmake > 0
								&& !(data[i].unmake * 2 > data[i].make)
								).Verify();
				}
			}
			// set CRC
			checksum = BrisaTec.Util.CRC32.AddObject(this);
			XDebug.Log("RarityDb count: {0}   crc: {1:x}", data.Count, checksum);
			WorldDatabase.Backup(filename, this, checksum);
		}

		public static RarityDatabase LoadFromResource(WorldDatabase wdb)
		{
			var RarityDatabase = BrisaTec.Util.Json.FromJsonResouceFile<RarityDatabase>(filename, true, BrisaTec.Util.Json.OptionFlags.PerformVersioning);
			RarityDatabase.PostSerialize();
			return RarityDatabase;
		}

		public RarityData Get(CardRarity rarity)
		{
			// Indexes data directly by the rarity's numeric value, which relies on the row order
			// checked in PostSerialize.
			var rarityIdx = ((int)rarity);
			if (!(rarityIdx >= 0 && rarityIdx < data.Count).Verify("Invalid rarity: {0}", rarity))
			{
				return null;
			}
			return data[rarityIdx];
		}
	}

	[System.Serializable]
	public class AreaData
	{
		public GUID guid;
		public string name;
		public string prefab;
	}

	[System.Serializable]
	public class AreaDatabase
	{
		public Dictionary<GUID, AreaData> byguid;		// guid => AreaData

    [System.NonSerialized] [OmitFromChecksum] const string filename = "AreaDb";
    [System.NonSerialized] [OmitFromChecksum] public uint checksum = 0;
    /// <summary>
    /// The name index is built on the first name lookup rather than at load, and it is kept out of
    /// the checksum.
    /// </summary>
    [System.NonSerialized] [OmitFromChecksum] public Dictionary<string, AreaData> byname = null;

		void PostSerialize()
		{
			// set CRC
			checksum = BrisaTec.Util.CRC32.AddObject(this);
			XDebug.Log("AreaDb areas: {0}   crc: {1:x}", byguid.Count, checksum);
			WorldDatabase.Backup(filename, this, checksum);
		}
		
		public static AreaDatabase LoadFromResource(WorldDatabase wdb)
		{
			var AreaDatabase = BrisaTec.Util.Json.FromJsonResouceFile<AreaDatabase>(filename, true, BrisaTec.Util.Json.OptionFlags.PerformVersioning);
			AreaDatabase.PostSerialize();
			return AreaDatabase;
		}

		public AreaData Get(GUID guid)
		{
			AreaData data;
			if (byguid.TryGetValue(guid, out data))
			{
				return data;
			}
			return null;
		}

		public AreaData Get(string name)
		{
			AreaData data;
			if (byname == null)
			{
				// Built once from byguid; Dictionary.Add throws if two areas share a name.
				byname = new Dictionary<string, AreaData>();
				foreach (var kvp in byguid)
				{
					byname.Add(kvp.Value.name, kvp.Value);
				}
			}
			if (byname.TryGetValue(name, out data))
			{
				return data;
			}
			return null;
		}
	}

	[System.Serializable]
	public class NodeData
	{
		public GUID guid;
		public string name;
		public GUID area;
		public float x;
		public float y;
		public float zoffs;
		public NodeFunc nodefunc;
		public string param0;

		public AreaData Area
		{
			get
			{
				// An unset area GUID means the node has no area; otherwise the area is looked up
				// through the world database on every read.
				if (area == GUID.Invalid)
				{
					return null;
				}

				return WorldDatabase.Instance.GetArea(area);
			}
		}
	}

	[System.Serializable]
	public class NodeDatabase
	{
		public Dictionary<GUID, NodeData> byguid;		// guid => NodeData

    [System.NonSerialized] [OmitFromChecksum] const string filename = "NodeDb";
    [System.NonSerialized] [OmitFromChecksum] public uint checksum = 0;
    /// <summary>
    /// Built eagerly in PostSerialize, unlike the area name index, which is built lazily.
    /// </summary>
    [System.NonSerialized] [OmitFromChecksum] public Dictionary<string, NodeData> nodesByName = null;
		
		void PostSerialize()
		{
			// set CRC
			checksum = BrisaTec.Util.CRC32.AddObject(this);
			XDebug.Log("NodeDb areas: {0}   crc: {1:x}", byguid.Count, checksum);

			// Filled after the checksum is taken; as with areas, Add throws on duplicate node
			// names.
			nodesByName = new Dictionary<string, NodeData>();
			foreach (var kvp in byguid)
			{
				nodesByName.Add(kvp.Value.name, kvp.Value);
			}

			WorldDatabase.Backup(filename, this, checksum);
		}
		
		public static NodeDatabase LoadFromResource(WorldDatabase wdb)
		{
			var NodeDatabase = BrisaTec.Util.Json.FromJsonResouceFile<NodeDatabase>(filename, true, BrisaTec.Util.Json.OptionFlags.PerformVersioning);
			NodeDatabase.PostSerialize();
			return NodeDatabase;
		}
	}

	[System.Serializable]
	public class ChapterData
	{
		public int Chapter;
		public string Name;
    [System.NonSerialized] [OmitFromChecksum] public List<MissionData> Episodes;
    /// <summary>
    /// Hide and DevOnly are set by MissionDatabase.PostSerialize. Each is true only when every
    /// episode's first mission in the chapter is hidden, or dev-only, respectively.
    /// </summary>
    [System.NonSerialized] [OmitFromChecksum] public bool Hide;
    [System.NonSerialized] [OmitFromChecksum] public bool DevOnly;
	}
	
	/**
	 * MissionData is for the node graph & progress information.
	 */
	[System.Serializable]
	public class MissionData
	{
		public GUID Guid;
		/// <summary>
		/// Set by MissionDatabase.PostSerialize for every mission after the first of its chapter
		/// and episode; the first mission keeps its loaded value.
		/// </summary>
		public GUID Parent;
		public int	Index;		// adjusted based on final inorder manifest due to allow some entries to be ommitted
		public int	Chapter;
		public int 	Episode;
		
		public bool Hide;
		public bool DevOnly;
		public string Name;
		public string Synopsis;
		
		public string State;
		public GUID QuicklaunchFraming;
		public GUID StoryPanelFraming;

		public enum MissionType
		{
			None,
			Battle,
		}
		public MissionType Type;

		public CardBurnStyle CardBurnStyle;

		// mission evaluation
		public string OnLoad;
    /// <summary>
    /// Filled from OnLoad by PostProcess when OnLoad is not empty.
    /// </summary>
    public IEval<long> OnLoadEval;
    
    // story script and data
    [System.NonSerialized] public ScenarioScript GameScript;

    // battle data
		public GUID Player;
		public GUID Mob;
		public string OnComplete;
		public GUID FollowedBy;
		public Rewards Rewards;
		public string AssetBundle;
		public string GameScriptFile;
		
		public List<GUID> PlayerCardOrder;
		public List<GUID> MobCardOrder;
		
		public string ReminderNotification = null;

		/// <summary>
		/// Runtime-only list of the later missions in the same chapter and episode, filled by
		/// MissionDatabase.PostSerialize on the first mission.
		/// </summary>
		[System.NonSerialized] private List<MissionData> children = new List<MissionData>();
		public List<MissionData> Children { get { return children; } }

		// Called by each MissionData after they are loaded
		public void PostProcess()
		{
			// load the script
			if (!string.IsNullOrEmpty(GameScriptFile))
			{
        // A script that fails to load only produces a warning; the mission still loads.
        GameScript = BrisaTec.Util.Json.FromJsonResouceFile<ScenarioScript>(GameScriptFile, true, BrisaTec.Util.Json.OptionFlags.PerformVersioning);
        XDebug.VerifyWarn(GameScript != null, "Invalid game script file for mission='{0}' file='{1}'", Name, GameScriptFile);
      }
      // evaluate onload expression
      if (!string.IsNullOrEmpty(OnLoad) && !EvalParser.TryParse(OnLoad, out OnLoadEval))
      {
            XDebug.LogWarning("Error parsing OnLoad for mission='{0}' state={1} [guid={2}]", Name, State, Guid);
        }
    }

		public bool IsParent
		{
			// True for a mission without a parent. After PostSerialize this is the first mission
			// of its chapter and episode, unless the data set Parent itself.
			get { return Parent == GUID.Invalid; }
		}
	}

	public class MissionDatabase
	{
		// mission graph data
		// 2023-10-26 Hardcode these to avoid re-generating the world database
		public static GUID Story001Guid = new GUID(913967330543814102u);
		public static GUID Story002Guid = new GUID(219977449237408625u);
		public static GUID Story003Guid = new GUID(924114967927450839u);
		public static GUID Story004Guid = new GUID(547112841959225048u);
		public static GUID Story005Guid = new GUID(15388707396463905u);
		public static GUID Story006Guid = new GUID(554575473067635457u);
		public static GUID Story007Guid = new GUID(703980184074308433u);
		public static GUID Story008Guid = new GUID(900913522762823248u);
		public static GUID Story009Guid = new GUID(309673492751431320u);
		public static GUID Story010Guid = new GUID(637278239513064456u);

		public List<MissionData> inorder;
    public List<ChapterData> chapters;

    /// <summary>
    /// Looked up from Story001Guid at load; Verify flags it when that mission is absent, leaving
    /// this null.
    /// </summary>
    [System.NonSerialized] [OmitFromChecksum] public MissionData Story001;
    [System.NonSerialized] [OmitFromChecksum] public Dictionary<GUID, MissionData> byguid; 
    [System.NonSerialized] [OmitFromChecksum] public Dictionary<GUID, GUID> relicFixup;

    [System.NonSerialized] [OmitFromChecksum] const string filename = "MissionDb";
    [System.NonSerialized] [OmitFromChecksum] public uint checksum = 0;
		
		void PostSerialize()
		{
			// Lists missing from the JSON become empty, so the loop and chapter lookups below can
			// run.
			if (inorder == null) inorder = new List<MissionData>();
			if (byguid == null) byguid = new Dictionary<GUID, MissionData>();
			if (chapters == null) chapters = new List<ChapterData>();

			// Tracks the first mission seen for each (chapter, episode) pair in inorder order.
			// That mission becomes the episode's entry in its chapter and the parent of the rest.
			var firstOfEpisode = new Dictionary<STuple<int, int>, MissionData>();
			for (int i = 0; i < inorder.Count; i++)
			{
				var mission = inorder[i];
				// Index follows the row position, even for a row that the next check drops as a
				// duplicate.
				mission.Index = i;
				// A repeated GUID fails Verify, and that row gets no index entry, chapter episode
				// or parent link.
				if ((!byguid.ContainsKey(mission.Guid)).Verify())
				{
					byguid.Add(mission.Guid, mission);
				
					var epkey = new STuple<int, int>(mission.Chapter, mission.Episode);
					if (!firstOfEpisode.ContainsKey(epkey))
					{
						firstOfEpisode.Add(epkey, mission);
						// Chapter numbers index the chapters list directly, so chapter N needs at
						// least N+1 ChapterData rows.
						if ((mission.Chapter < chapters.Count).Verify())
						{
							var ch = chapters[mission.Chapter];
							if(ch.Episodes == null)
							{
								// A chapter starts hidden and dev-only, and any episode that is
								// not clears the flag; for example, episodes with Hide = true and
								// Hide = false leave the chapter visible.
								ch.Episodes = new List<MissionData>();
								ch.Hide = true;
								ch.DevOnly = true;
							}
							ch.Episodes.Add(mission);
							if (!mission.Hide)
							{
								ch.Hide = false;
							}
							if (!mission.DevOnly)
							{
								ch.DevOnly = false;
							}
						}
					}
					else
					{
					// Later missions of the same episode are linked under the first one: Parent is
					// set and they join its Children.
					mission.Parent = firstOfEpisode[epkey].Guid;

						firstOfEpisode[epkey].Children.Add(mission);
					}
				}
			}
			// Verify flags a missing first story mission, in which case Story001 stays null.
			byguid.TryGetValue(Story001Guid, out Story001).Verify();
			// set CRC
			checksum = BrisaTec.Util.CRC32.AddObject(this);
			XDebug.Log("MissionDb missions: {0}   crc: {1:x}", byguid.Count, checksum);
			WorldDatabase.Backup(filename, this, checksum);
		}

		public static MissionDatabase LoadFromResource(WorldDatabase wdb)
		{
			var MissionDatabase = BrisaTec.Util.Json.FromJsonResouceFile<MissionDatabase>(filename, true, BrisaTec.Util.Json.OptionFlags.PerformVersioning);
			MissionDatabase.PostSerialize();
			return MissionDatabase;
		}

		/// <summary>
		/// Runs each mission's PostProcess in inorder order. It is kept apart from PostSerialize,
		/// so script loading and expression parsing happen when the caller chooses.
		/// </summary>
		public void PostProcess()
		{
			foreach (var mission in inorder)
			{
				mission.PostProcess();
			}
		}

		public MissionData Get(GUID guid)
		{
			// A missing index and an unknown GUID both fail Verify and return null.
			if (!(byguid != null).Verify())
			{
				return null;
			}
			if (!byguid.ContainsKey(guid).Verify())
			{
				return null;
			}
			return byguid[guid];
		}
	}

	public class StorySequence
	{
		public List<StoryData> Sequence = new List<StoryData>();

		public float CalcSequenceLength()
		{
			// The length is the largest TimeEnd among the entries, and 0 for an empty or null
			// list; for example, TimeEnds 2.5 and 4 give 4.
			float len = 0.0f;
			if (Sequence != null)
			{
				foreach (var storyEntry in Sequence)
				{
					len = XMath.Max(len, storyEntry.TimeEnd);
				}
			}
    		return len;
		}

		public StoryAbilityEvent[] GetAbilityEvents()
		{
			// One event per ability, stamped with its entry's TimeStart. Entries whose Abilities
			// are still null, before StoryData.PostProcess has run, contribute nothing.
			List<StoryAbilityEvent> events = new List<StoryAbilityEvent>();
			foreach (var storyEntry in Sequence)
			{
				if (storyEntry.Abilities != null)
				{
					foreach (var ability in storyEntry.Abilities)
					{
						events.Add(new StoryAbilityEvent()
						{
							Time = storyEntry.TimeStart,
							Ability = ability,
						});
					}
				}
			}

			// Sort events by time
			events.Sort((StoryAbilityEvent a, StoryAbilityEvent b)=>{
				// List.Sort is not stable, so events with equal times can come out in any order.
				return a.Time.CompareTo(b.Time);
			});

			return events.ToArray();
		}

		public SCardAbility[] GetAbilities()
		{
			// Abilities come out in the same time order as GetAbilityEvents.
			var events = GetAbilityEvents();
			List<SCardAbility> abilities = new List<SCardAbility>();
			foreach(var e in events)
			{
				abilities.Add(e.Ability);
			}
			return abilities.ToArray();
		}
	}

	// Prototype, animate by time based command sequences
	[System.Serializable]
	public class StoryData
	{
		public GUID			Mission;
		public StoryTriggerEvent Trigger;
	
		public string		Asset;
		
		public float		TimeStart;	// seconds
		/// <summary>
		/// May be negative in the data; StoryDatabase.PostSerialize then replaces it with the
		/// sequence length.
		/// </summary>
		public float		TimeEnd; 	// seconds
		
		public enum AnchorType
		{
			None = 0,
			TopLeft = 1,
			TopCenter = 2,
			TopRight = 3,
			MiddleLeft = 4,
			MiddleCenter = 5,
			MiddleRight = 6,
			BottomLeft = 7,
			BottomCenter = 8,
			BottomRight = 9,
			PrevRight = 10,
			PrevBottom = 11,
		};

		public AnchorType	Anchor;

		public Vector2		PositionStart;
		public Vector2		PositionEnd;
		public Vector2		Velocity;

		public float		FadeIn;
		public float		FadeOut;
		public bool			Pause;

		public float		Scale;

		public string		Text;

		public bool			EnableDialogLines;
		public Vector2		DialogLineTargetCoord;
		public uint			DialogLineColor;
		public uint			DialogLineGlowColor;
		public AnchorType 	DialogLineAnchor;
		public List<AbilitySpec> AbilitySpecs = new List<AbilitySpec>();
		/// <summary>
		/// Built from AbilitySpecs by PostProcess; null until then.
		/// </summary>
		[System.NonSerialized] public SCardAbility[] Abilities = null;

		public void PostProcess()
		{
			if (AbilitySpecs != null)
			{
				foreach (var spec in AbilitySpecs)
				{
					// convert constant expressions to literal values
					spec.PostProcess();
				}
			}

			// One slot per spec. A spec whose ability GUID is not in the database fails Verify,
			// and its slot is left unset.
			Abilities = new SCardAbility[AbilitySpecs == null ? 0 : AbilitySpecs.Count];
			for (int i = 0; i < Abilities.Length; i++)
			{
				var aspec = AbilitySpecs[i];

				var data = CardAbilityDatabase.Instance.GetCardAbilityData(aspec.guid);
				if ((data != null).Verify())
				{
					// Every ability gets four values, with missing params becoming null; for
					// example, a spec with two values yields value0, value1, null, null.
					var avalues = new AbilityValue[4];
					for (int n = 0; n < 4; n++)
					{
						string param = null;
						if (aspec.value != null && n < aspec.value.Length)
						{
							param = aspec.value[n];
						}
						avalues[n] = new AbilityValue(param);
					}
					Abilities[i] = new SCardAbility(data, GUID.Invalid, SCardAbility.Flags.None, avalues, 0);
				}
			}
		}
	}

	public class StoryDatabase
	{
		public List<StoryData> inorder = new List<StoryData>();

		/// <summary>
		/// Rows are grouped by mission and trigger in PostSerialize, and each sequence keeps its
		/// rows in inorder order.
		/// </summary>
		[System.NonSerialized] [OmitFromChecksum] public Dictionary<StorySequenceId, StorySequence> storySequences = new Dictionary<StorySequenceId, StorySequence>();

		[System.NonSerialized] [OmitFromChecksum] const string filename = "StoryDb";
    [System.NonSerialized] [OmitFromChecksum] public uint checksum = 0;

    void PostSerialize()
    {
      for( int i = 0; i < inorder.Count; i++ )
      {
        var storyData = inorder[i];

        var storyId = new StorySequenceId()
		{
			Mission = storyData.Mission,
			Trigger = storyData.Trigger,
		};

		// Rows that share a mission and trigger end up in one sequence.
		var sequence = storySequences.GetOrAdd(storyId);
        sequence.Sequence.Add(storyData);
      }
      
		// After loading the database propogate any sequence length -1's, 
		// this can be used by the data setup to denote a seuqence is as long as it's shortest piece
		foreach (var storySequence in inorder)
		{
			// The length is computed from the sequence as it stands, so a row already fixed
			// earlier in this loop counts toward later ones. For example, TimeEnds 4, -1 and 6 in
			// one sequence turn the -1 into 6. The checksum below covers the resolved values.
			if (storySequence.TimeEnd < 0)
			{
				var sequence = GetStorySequence(storySequence.Mission, storySequence.Trigger);
				if ((sequence != null).Verify())
				{
					storySequence.TimeEnd = sequence.CalcSequenceLength();
				}
			}
		}

      // set CRC
      checksum = BrisaTec.Util.CRC32.AddObject(this);
      XDebug.Log("StoryDb rows: {0} sequences: {1}   crc: {2:x}", inorder.Count, storySequences.Count, checksum);
      WorldDatabase.Backup(filename, this, checksum);
    }

		/// <summary>
		/// Builds each row's ability objects; GetAbilityEvents returns no events for a row until
		/// this has run.
		/// </summary>
		public void PostProcess()
		{
			foreach (var storySequence in inorder)
			{
				storySequence.PostProcess();
			}
		}
		
		public static StoryDatabase LoadFromResource(WorldDatabase wdb)
		{
			var StoryDatabase = BrisaTec.Util.Json.FromJsonResouceFile<StoryDatabase>(filename, true, BrisaTec.Util.Json.OptionFlags.PerformVersioning);
			StoryDatabase.PostSerialize();
			return StoryDatabase;
		}

		public StorySequence GetStorySequence(GUID missionGuid, StoryTriggerEvent storyTriggerEvent)
		{
			if (!(storySequences != null).Verify())
			{
				return null;
			}

			// Builds the same key used when grouping rows in PostSerialize.
			var storyId = new StorySequenceId()
			{
				Mission = missionGuid,
				Trigger = storyTriggerEvent,
			};

			// in case of no entry case gracefully and still return null
			if (storySequences.ContainsKey(storyId))
			{
				return storySequences[storyId];
			}
			return null;
		}
	}
}

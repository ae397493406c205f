using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Container of rewards that can be merged together, without double-prompting for any general
	/// data like increments in gold, etc.
	///
	/// Additionally, these rewards can carry unique rewards to be displayed post-game such as
	/// specific rewards from trick shots, or a guaranteed number of a certain card with a
	/// particular guid.
	/// </summary>
	[Serializable]
	public class Rewards : IJsonSerializeReceiver, IEnumerable< Rewards.Reward >
	{
		///
		/// Members.
		///

		/// <summary>
		/// Temporary workaround for 5.3 json serialization concrete array type problem.
		/// </summary>
		public List< Reward > rewards;

		///
		/// Methods.
		///

		/// <summary>
		/// Constructor.
		/// </summary>
		public Rewards()
		{
			// We want to start out with a valid array so we can declaratively manipulate these as
			// required.
			rewards = new List< Reward >();
		}

		/// <summary>
		/// Clone as deep a copy as possible since we will be merging, clearing, etc.
		/// </summary>
		public Rewards Clone()
		{
			var cloned = new Rewards();

			// Each Reward is rebuilt because Reward is a class. The copy constructor copies Value,
			// which is a struct, so no stack is shared with the source.
			cloned.rewards = new List< Reward >( rewards.Count );

			foreach ( var cur in rewards )
				cloned.rewards.Add( new Reward( cur ) );

			return cloned;
		}

		/// <summary>
		/// Utility helper for an async scheme, for example:
		///
		/// 	rewards = Rewards.Merge( rewards, combatResult.rewards );
		///
		/// Ideal if or when we can convert to a linked list of some kind for multiple handling.
		/// </summary>
		public static Rewards Merge( Rewards r1, Rewards r2 )
		{
			// When r1 is null, r2 itself is returned, not a copy. Later merges into the result
			// will change r2.
			if ( r1 != null )
			{
				r1.Merge( r2 );
			}
			else
			{
				r1 = r2;
			}

			return r1;
		}
		
		/// <summary>
		/// Merge the reward data.  A notable collision is that we can't merge more than one rank gain,
		/// so presumably there should be one rank up per reward container.  levelups however are allowed,
		/// as these are accumulated (hopefully in the correct sequence).
		/// </summary>
		public void Merge( Rewards other )
		{
			if ( other == null || other.rewards == null )
				return;

			// A null list can come from JSON deserialization. Taking a clone keeps later merges
			// into this container from changing other's rewards.
			if ( rewards == null )
			{
				// Take a copy when we are initializing ourselves, otherwise we can merge data back into
				// the cached post-game rewards.
				rewards = other.Clone().rewards;
				return;
			}

			// Each reward is copied or folded in through merge, so other is never modified.
			foreach ( var cur in other.rewards )
				merge( cur );
		}

		/// <summary>
		/// Merge this one reward.
		/// </summary>
		private void merge( Reward reward )
		{
			if ( reward == null )
				return;

			switch ( reward.type )
			{
				case Type.Gold:
				case Type.Essence:
				case Type.Premium:
				case Type.Emblem:
				case Type.Maat:
				case Type.Karma2:
					// Routing through the typed helpers applies the same stacking and the same
					// non-positive filtering as direct adds.
					addSimpleSumType( reward.type, reward.value.iValue );
					break;
				case Type.Experience:
					addExperienceType( reward.type, reward.value.iValue, reward.value.jValue, reward.value.kValue );
					break;
				case Type.RP:
				case Type.MMR:
					addRatingType( reward.type, reward.value.iValue, reward.value.jValue );
					break;
				case Type.Portrait:
				case Type.Cardback:
				case Type.PlayerModifier:
				case Type.DailyMissionGuidAdd:
					addGuidSingletonType( reward.type, new GUID( reward.value.ulValue ), reward.value.iValue );
					break;
				case Type.Cards:
					// Only whether jValue is above zero is kept, so a reward that flagged part of
					// its stack for the deck re-adds the whole count to the deck.
					AddCards( new GUID( reward.value.ulValue ), reward.value.iValue, reward.value.jValue > 0 );
					break;
				case Type.Item:
					AddItems( new GUID( reward.value.ulValue ), reward.value.iValue );
					break;
				case Type.RankUp:
				case Type.LevelUp:
				case Type.MaatUp:
				case Type.GauntletStage:
				case Type.GauntletLevel:
				case Type.ArenaStage:
				case Type.MissionGuid:
				case Type.DailyMissionsUnlocked:
				case Type.DailyMissionProgress:
				case Type.PuzzleGuid:
				case Type.LimitedStoreOffer:
				case Type.ScheduledWildCard:
					// These types carry per-event data and are appended as copies without any
					// de-duplication, so merging the same container twice repeats them.
					rewards.Add( new Reward( reward ) );
					break;
				default:
					XDebug.LogError( "Rewards.Merge: unhandled reward type {0}", reward.type );
					break;
			}
		}

		/// <summary>
		/// Interface: IJsonSerializeReceiver
		/// </summary>
		public void OnBeforeJsonSerialize( OptionFlags flags ) { }

		/// <summary>
		/// Interface: IJsonSerializeReceiver
		/// </summary>
		public void OnAfterJsonDeserialize( OptionFlags flags ) { }

		/// <summary>
		/// Interface: IEnumerator
		/// </summary>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Interface: IEnumerable<Item>
		/// </summary>
		public IEnumerator< Reward > GetEnumerator()
		{
			// A null list (for example after deserialization) enumerates as empty instead of
			// throwing.
			if ( rewards == null )
				return Enumerable.Empty< Reward >().GetEnumerator();

			// make this an explicit cast to help users for type orientedness
			return rewards.GetEnumerator();
		}

		public Reward this[ int index ]
		{
			get { return rewards[ index ]; }
			set { rewards[ index ] = value; }
		}

		public void Insert( int index, Reward reward )
		{
			rewards.Insert( index, reward );
		}

		public int Count
		{
			get
			{
				if ( rewards == null )
					return 0;
				else
					return rewards.Count;
			}
		}

		public bool Empty
		{
			get { return ( rewards == null || rewards.Count <= 0 ); }
		}

		/// <summary>
		/// C#'s json deserializer doesn't instantiate our rewards array for us, so we must agressively check
		/// before adding rewards.
		/// </summary>
		private void initCheck()
		{
			if ( rewards == null )
				rewards = new List< Reward >();
		}

		public class Reward
		{
			///
			/// Members.
			///

			public Type type;
			public Value value;

			///
			/// Methods.
			///

			private Reward() { }

			public Reward( Type type )
			{
				this.type = type;
				this.value = new Value();
			}

			public Reward( Reward other )
			{
				this.type = other.type;
				// Value is a struct, so this assignment copies it and the two rewards do not share
				// counts.
				this.value = other.value;
			}
		}

		/// <summary>
		/// Rewards type.
		///
		/// The value of using an enum summary of these concepts is that we can write shared logic for the
		/// ingame collection of rewards, and that we can expose a distilled common sense framework for the
		/// server and backend to provide migrateable reward constructs that are more easily changed over
		/// time.
		///
		/// At that point NET classes like XP handlers etc will handle the granular details of client semantics,
		/// menus/screens, and messaging.
		///
		/// NB: due to the inadequacies of the NET serializer, changing these values (meaning, ordinals) will not
		/// be backwards compatible.  For phase 1 implementation retain the exact ordinals for release and testing
		/// and start a new patch wave for major migrations.
		/// </summary>
		public enum Type
		{
			/// <summary>
			/// Nothing was rewarded.
			/// </summary>
			Nothing = 0,
			
			/// <summary>
			/// Gold was gained.
			/// </summary>
			Gold = 1,
			
			/// <summary>
			/// Only trickle gold was gained, but we auto slowed because of hitting max trickle progid.
			/// </summary>
			MaxTrickleGoldPerDayReached = 2,
			
			/// <summary>
			/// Essence gained.
			/// </summary>
			Essence = 3,

			/// <summary>
			/// Premium currency gained.
			/// </summary>
			Premium = 4,

			/// <summary>
			/// A player emblem gained.
			/// </summary>
			Emblem = 5,
			
			/// <summary>
			/// A pack of some kind, specified by guid.
			/// </summary>
			Cards = 6,

			/// <summary>
			/// A generic item representing a nebulus "holiday pay" or "we owe you one" feature.
			/// Single integer quantity or one additional guid could be reward value.
			/// </summary>
			Item = 7,

			/// <summary>
			/// An avatar name badge of some kind, specified by guid.
			/// </summary>
			Portrait = 8,
			
			/// <summary>
			/// A card back of some kind, specified by a guid.
			/// </summary>
			Cardback = 9,

			/// <summary>
			/// Includes relics.
			/// </summary>
			PlayerModifier = 10,
			
			/// <summary>
			/// RP gained.
			/// </summary>
			RP = 11,

			/// <summary>
			/// Al'mara-style rating (not shown separately to players).
			/// </summary>
			MMR = 12,
			
			/// <summary>
			/// This is the total rp at that point, and 0 gain because
			/// somehow the same rankup reward can come from repeated calls correctly.
			/// </summary>
			RankUp = 13,
			
			/// <summary>
			/// Experience gained.
			/// </summary>
			Experience = 14,
			
			/// <summary>
			/// Levelups: reward information to indicate a player has advanced.
			/// </summary>
			LevelUp = 15,

			/// <summary>
			/// K'armaat gained.
			/// </summary>
			Maat = 16,

			/// <summary>
			/// K'armaat level up.
			/// </summary>
			MaatUp = 17,
			
			/// <summary>
			/// These types could be used more generically (maybe?), but since they are currently unique
			/// with respect to the uniqueness of the modal and UI displays, they were placed alone.
			/// </summary>
			GauntletStage = 18,

			/// <summary>
			/// Could potentiall be used more generically with named rewards, or expanded in ways we haven't
			/// even thought of, or we might remove them entirely.  Not sure yet.
			/// </summary>
			GauntletLevel = 19,

			/// <summary>
			/// Keeping our options open regarding this design element at the moment.
			/// </summary>
			ArenaStage = 20,
			
			/// <summary>
			/// Unique quest display interactions.
			/// </summary>
			MissionGuid = 21,

			/// <summary>
			/// A new wave of daily missions is available.
			/// </summary>
			DailyMissionsUnlocked = 22,
			
			/// <summary>
			/// A daily quest (val1) upated progress (val2,val3).
			/// </summary>
			DailyMissionProgress = 23,

			/// <summary>
			/// We should replace the older daily mission with a new of this guid.
			/// </summary>
			DailyMissionGuidAdd = 24,
			
			/// <summary>
			/// Unique quest display interactions.
			/// </summary>
			PuzzleGuid = 25,

			/// <summary>
			/// New items are available in the limited time store.
			/// </summary>
			LimitedStoreOffer = 26,

			/// <summary>
			/// Award a wild card of the scheduled set, rarity and scheduled index specified.
			/// </summary>
			ScheduledWildCard = 27,

			/// <summary>
			/// Karma2? Good for repurchasing mulligans etc.
			/// </summary>
			Karma2 = 28,
		}

		/// <summary>
		/// Our values need to handle information for several activities.
		/// For ints just consider using this generally for Gold and +gold increments.
		///
		/// If or when we refactor/redesign this reward system we looked at documentation for
		/// standard rewards models (basically records and delta records), but decided that
		/// having a more structured and constrained model would help to speed up what we need
		/// to build the most rapidly.
		///
		/// I.e. in a much larger application, or in one with a far greater number of types,
		/// some careful thought should go into how to structure these efficiently, generically,
		/// and optimally.
		/// </summary>
		public struct Value
		{
			public ulong ulValue;
			public int iValue;
			public int jValue;
			public int kValue;
		}

		///
		/// Helpers.
		///

		/// <summary>
		/// Add to total Maat for the scored set.
		/// </summary>
		public void AddMaat( int value )
		{
			addSimpleSumType( Type.Maat, value );
		}

		/// <summary>
		/// Add to total Karma2 for the scored set.
		/// </summary>
		public void AddKarma2( int value )
		{
			addSimpleSumType( Type.Karma2, value );
		}

		/// <summary>
		/// Redundant alias for clarity.
		/// </summary>
		public void AddGold( int value )
		{
			addSimpleSumType( Type.Gold, value );
		}

		/// <summary>
		/// Add to total premium for the scored set.
		/// </summary>
		public void AddPremium( int value )
		{
			addSimpleSumType( Type.Premium, value );
		}

		/// <summary>
		/// Add to total essence for the scored set.
		/// </summary>
		public void AddEssence( int value )
		{
			addSimpleSumType( Type.Essence, value );
		}

		/// <summary>
		/// Add to total entitled emblems for the scored set.
		/// </summary>
		public void AddEmblems( int value )
		{
			addSimpleSumType( Type.Emblem, value );
		}

		/// <summary>
		/// Wrapper check for simple sum checks.
		/// </summary>
		private bool isSimpleSumType( Type type )
		{
			return
				type == Type.Maat ||
				type == Type.Gold ||
				type == Type.Premium ||
				type == Type.Essence ||
				type == Type.Emblem ||
				type == Type.Karma2;
		}

		/// <summary>
		/// Simple reward types that are summed (of all types).  If one of these exists already, just
		/// increment the gold amount by the new amount.
		/// </summary>
		public void addSimpleSumType( Type type, int value )
		{
			if ( !XDebug.Verify( isSimpleSumType( type ) ) )
				return;

			// Zero or negative amounts are ignored, so a sum type can never be reduced through
			// this path.
			if ( value <= 0 )
				return;

			initCheck();

			foreach ( var cur in rewards )
			{
				if ( cur.type == type )
				{
					// Value is a struct, but Reward is a class, so writing through cur.value
					// changes the stored reward in place.
					cur.value.iValue += value;
					return;
				}
			}

			var r = new Reward( type );
			r.value.iValue = value;
			rewards.Add( r );
		}

		/// <summary>
		/// Add experience to this rewards container.
		/// </summary>
		public void AddExperience( int value )
		{
			addExperienceType( Type.Experience, value, 0, 0 );
		}

		/// <summary>
		/// Add experience type.
		/// </summary>
		public void addExperienceType( Type type, int value, int oldValue, int level )
		{
			if ( value <= 0 )
				return;

			initCheck();

			foreach ( var cur in rewards )
			{
				// Experience stacks are keyed by both type and level (kValue). Gains at different
				// levels stay as separate entries, and the first entry's oldValue is kept.
				if ( cur.type == type &&
					cur.value.kValue == level )
				{
					cur.value.iValue += value;
					return;
				}
			}

			var r = new Reward( type );
			r.value.iValue = value;
			r.value.jValue = oldValue;
			r.value.kValue = level;
			rewards.Add( r );
		}

		/// <summary>
		/// Reward RP (value) and total new RP (total) for display.
		/// </summary>
		public void AddRp( int value, int total )
		{
			addRatingType( Type.RP, value, total );
		}

		/// <summary>
		/// Reward MMR (value) and total new MMR (total).
		/// </summary>
		public void AddMmr( int value, int total )
		{
			addRatingType( Type.MMR, value, total );
		}

		/// <summary>
		/// Wrapper check for rating type checks.
		/// </summary>
		private bool isRatingType( Type type )
		{
			return
				type == Type.RP ||
				type == Type.MMR;
		}

		/// <summary>
		/// Add rating type.
		/// </summary>
		public void addRatingType( Type type, int value, int total )
		{
			if ( !XDebug.Verify( isRatingType( type ) ) )
				return;

			// Unlike sum types, negative rating changes are kept, and only a zero change is
			// skipped.
			if ( value == 0 )
				return;

			initCheck();

			foreach ( var cur in rewards )
			{
				if ( cur.type == type )
				{
					// Both the gain and the displayed total move by the same delta, so the total
					// of the first entry stays consistent. The total passed with later additions
					// is ignored.
					cur.value.iValue += value;
					cur.value.jValue += value;
					return;
				}
			}

			var r = new Reward( type );
			r.value.iValue = value;
			r.value.jValue = total;
			rewards.Add( r );
		}

		/// <summary>
		/// Add a no-op flag of the given type (e.g. rank-up) for the player.
		/// </summary>
		public void AddFlag( Type type )
		{
			// Only one flag of each type is kept.
			initCheck();

			foreach ( var cur in rewards )
			{
				if ( cur.type == type )
					return;
			}

			var r = new Reward( type );
			rewards.Add( r );
		}

		/// <summary>
		/// Add a portrait by guid.
		/// </summary>
		public void AddPortrait( GUID guid )
		{
			addGuidSingletonType( Type.Portrait, guid );
		}

		/// <summary>
		/// Add a card back by guid.
		/// </summary>
		public void AddCardback( GUID guid )
		{
			addGuidSingletonType( Type.Cardback, guid );
		}

		/// <summary>
		/// Add a player modifier by guid.
		/// </summary>
		public void AddPlayerModifier( GUID guid )
		{
			if ( !XDebug.Verify( MTSingleton< CardDatabase >.Instance.Relics.ByCardGuid.ContainsKey( guid ) ) )
				return;

			addGuidSingletonType( Type.PlayerModifier, guid );
		}

		/// <summary>
		/// Add a daily mission that should replace (or be added if it doesn't exist) to the player.
		/// </summary>
		public void AddDailyMissionAdd( GUID guid )
		{
			if ( !XDebug.Verify( MTSingleton< DailyMissionDatabase >.Instance.Get( guid ) != null, "Failed to get daily mission with guid: {0}", guid ) )
				return;

			addGuidSingletonType( Type.DailyMissionGuidAdd, guid );
		}

		/// <summary>
		/// Add a wild card of from the scheduled sets, currently one set implemented, of
		/// the rarity and schedule index specified.
		/// </summary>
		public void AddScheduledWildCard( CardSet set, CardRarity rarity, int scheduleIndex, int count )
		{
			// The count is capped at 4 per reward. Unlike the stacking types, each call appends a
			// new entry.
			if ( !XDebug.Verify( count > 0 && count <= 4 ) )
				return;

			if ( !XDebug.Verify( (int) set < 1 && (int) rarity < (int) CardRarity.Count ) )
				return;

			if ( !XDebug.Verify( scheduleIndex >= 0 && scheduleIndex <= 100 ) )
				return;

			initCheck();

			var r = new Reward( Type.ScheduledWildCard );
			// Layout: set in bits 16 and up, rarity in bits 8-15, schedule index in bits 0-7.
			// Example: set 0, rarity 2, index 5 packs to 0x0205 = 517. The checks above keep each
			// field within its byte.
			r.value.ulValue = (uint)( ( (int) set << 16 ) | ( (int) rarity << 8 ) | scheduleIndex);
			r.value.iValue = count;
			rewards.Add( r );
		}

		/// <summary>
		/// Decode the packed scheduled wildcard information.
		/// </summary>
		public static bool UnpackScheduledWildCard( Reward entry, out CardSet set, out CardRarity rarity, out int scheduleIndex )
		{
			Debug.Assert( entry.type == Type.ScheduledWildCard );

			// These shifts and masks mirror the packing in AddScheduledWildCard, so both must
			// change together.
			var packedSet = (int)( entry.value.ulValue >> 16 );
			var packedRarity = (int)( ( entry.value.ulValue >> 8 ) & 0xff );
			var packedIndex = (int)( entry.value.ulValue & 0xff );

			// On any out-of-range field, all outputs fall back to Core/Common/0 and false is
			// returned, so callers must check the result before using them.
			if ( !XDebug.Verify( packedSet >= 0 && packedSet < 1 ) )
			{
				set = CardSet.Core;
				rarity = CardRarity.Common;
				scheduleIndex = 0;
				return false;
			}

			if ( !XDebug.Verify( packedRarity >= 0 && packedRarity < (int) CardRarity.Count ) )
			{
				set = CardSet.Core;
				rarity = CardRarity.Common;
				scheduleIndex = 0;
				return false;
			}

			// The index upper bound here is exclusive (< 100), while packing allows 100 inclusive.
			// A packed index of 100 therefore fails to unpack.
			if ( !XDebug.Verify( packedIndex >= 0 && packedIndex < 100 ) )
			{
				set = CardSet.Core;
				rarity = CardRarity.Common;
				scheduleIndex = 0;
				return false;
			}

			set = (CardSet) packedSet;
			rarity = (CardRarity) packedRarity;
			scheduleIndex = packedIndex;

			return true;
		}

		/// <summary>
		/// Wrapper check for guid singleton checks.
		/// </summary>
		private bool isGuidSingletonType( Type type )
		{
			return
				type == Type.Portrait ||
				type == Type.Cardback ||
				type == Type.PlayerModifier ||
				type == Type.DailyMissionGuidAdd;
		}

		/// <summary>
		/// Add an item reward, but verify that an item doesn't exist already, because the display
		/// will expect one item per discrete card, relic, etc, and also improves the server/client
		/// symmetry.
		/// </summary>
		private void addGuidSingletonType( Type type, GUID guid, int count = 1 )
		{
			if ( !XDebug.Verify( isGuidSingletonType( type ) ) )
				return;

			if ( count <= 0 )
				return;

			initCheck();

			// Duplicates are matched by type and guid only. A repeat is dropped, and its count
			// does not add to the existing one.
			foreach ( var cur in rewards )
			{
				if ( cur.type == type &&
					cur.value.ulValue == guid.value )
				{
					return;
				}	
			}

			var r = new Reward( type );
			r.value.ulValue = guid.value;
			r.value.iValue = count;
			rewards.Add( r );
		}

		public void AddCards( GUID guid, int count, bool addToDeck )
		{
			if ( count <= 0 )
				return;

			// Relics share the card guid space, so they must arrive as PlayerModifier, never as
			// Cards.
			if ( !XDebug.Verify( !MTSingleton< CardDatabase >.Instance.Relics.ByCardGuid.ContainsKey( guid ) ) )
				return;

			initCheck();

			foreach ( var cur in rewards )
			{
				if ( cur.type == Type.Cards &&
					cur.value.ulValue == guid.value )
				{
					// add up count, count already there if set was already there
					cur.value.iValue += count;
					// jValue tracks how many of the stacked cards also go to the deck, so it never
					// exceeds iValue.
					cur.value.jValue += addToDeck ? count : 0;

					return;
				}	
			}

			var r = new Reward( Type.Cards );
			r.value.ulValue = guid.value;
			r.value.iValue = count;
			r.value.jValue = addToDeck ? count : 0;
			rewards.Add( r );
		}

		/// <summary>
		/// Add an item.
		/// </summary>
		public void AddItems( GUID guid, int count )
		{
			if ( !XDebug.Verify( count > 0 ) )
				return;

			initCheck();

			// SPECIAL HANDLING: these are defined item types that we want to intercept and handle as
			// special cases, because their value is better served in aggregation with other types in
			// this rewards container.
			if ( guid == Item.Gold )
			{
				AddGold( count );
				return;
			}
			else if ( guid == Item.Experience )
			{
				AddExperience( count );
				return;
			}
			else if ( guid == Item.Maat )
			{
				AddMaat( count );
				return;
			}
			else if ( guid == Item.Karma2 )
			{
				AddKarma2( count );
				return;
			}
			else if ( guid == Item.Essence )
			{
				AddEssence( count );
				return;
			}
			else if ( guid == Item.Premium )
			{
				AddPremium( count );
				return;
			}

			foreach ( var cur in rewards )
			{
				if ( cur.type == Type.Item &&
					cur.value.ulValue == guid.value )
				{
					// add up count, count already there if set was already there
					cur.value.iValue += count;
					return;
				}	
			}

			var r = new Reward( Type.Item );
			r.value.ulValue = guid.value;
			r.value.iValue = count;
			rewards.Add( r );
		}

		/// <summary>
		/// Add progress data for a daily mission.
		/// </summary>
		public void AddDailyMissionProgress( GUID dailyMissionGuid, long progressStart, long progressEnd, bool isComplete )
		{
			if ( !XDebug.Verify( MTSingleton< DailyMissionDatabase >.Instance.Get( dailyMissionGuid ) != null, "Failed to get daily mission with guid: {0}", dailyMissionGuid ) )
				return;

			if ( !XDebug.Verify( progressStart >= int.MinValue || progressStart <= int.MaxValue ) )
				return;

			if ( !XDebug.Verify( progressEnd >= int.MinValue || progressEnd <= int.MaxValue ) )
				return;

			initCheck();

			var r = new Reward( Type.DailyMissionProgress );
			r.value.ulValue = dailyMissionGuid.value;
			// Casting to int keeps only the low 32 bits when a progress value falls outside the
			// int range.
			r.value.iValue = (int)progressStart;
			r.value.jValue = (int)progressEnd;
			r.value.kValue = isComplete ? 1 : 0;
			rewards.Add( r );
		}

		/// <summary>
		/// Add the specific displayed quest.
		/// </summary>
		public void AddMissionGuid( GUID mission, bool isWinner )
		{
			initCheck();

			var r = new Reward( Type.MissionGuid );
			r.value.ulValue = mission.value;
			r.value.iValue = isWinner ? 1 : 0;
			rewards.Add( r );
		}

		/// <summary>
		/// Add the specific displayed puzzle.
		/// </summary>
		public void AddPuzzleGuid( GUID puzzle, bool isWinner )
		{
			initCheck();

			var r = new Reward( Type.PuzzleGuid );
			r.value.ulValue = puzzle.value;
			r.value.iValue = isWinner ? 1 : 0;
			rewards.Add( r );
		}

		/// <summary>
		/// For this store SKU.  We want to force the server to send all values down at once to
		/// client so that it all arrives at the same time, along with all of the rest of the other
		/// reward data and metadata.  So we store the listing down from the results.  Because
		/// we want all SKU attributes to be checked verified and locked down at play end, we don't
		/// leave it to the client to just check, we capture it anyway.
		/// </summary>
		public void AddLimitedStoreOffer( GUID storeSkuGuid )
		{
			initCheck();

			var r = new Reward( Type.LimitedStoreOffer );
			r.value.ulValue = storeSkuGuid.value;
			rewards.Add( r );
		}

		/// <summary>
		/// Add specific gauntlet stage results difference information.
		/// </summary>
		public void AddGauntletStage( int stage, DBID id, bool win, bool lose )
		{
			initCheck();

			var r = new Reward( Type.GauntletStage );
			r.value.ulValue = id.value;
			r.value.iValue = stage;
			// Encoding: 0 means lose (this takes precedence over win), 1 means win, and 2 means
			// neither.
			r.value.jValue = lose ? 0 : ( win ? 1 : 2 );
			rewards.Add( r );
		}

		/// <summary>
		/// Add specific gauntlet level results difference information.
		/// </summary>
		public void AddGauntletLevel( int level, DBID id )
		{
			initCheck();

			var r = new Reward( Type.GauntletLevel );
			r.value.ulValue = id.value;
			r.value.iValue = level;
			rewards.Add( r );
		}

		/// <summary>
		/// A utility for paranoid clients who don't trust their server 100%.
		/// </summary>
		public bool AddLootTableResults( IEnumerable< Item > items, bool sanityCheck = false )
		{
			uint addedCount = 0;

			foreach ( var i in items )
			{
				// Each branch counts an item only when it was actually added. The sanity limits
				// apply only when sanityCheck is true, and a quantity over its limit is skipped
				// after logging.
				if ( i.ItemTypeGuid == Item.Gold )
				{
					if ( i.Quantity > 0 )
					{
						// For more-minor-than-usual paranoia, we sanity check the amounts and trust the rest.
						// Client sanity checks are meaningless for hacked clients.
						if ( XDebug.Verify( !sanityCheck || i.Quantity < Globals.GoldRewardSanityCheck ) )
						{
							AddGold( i.Quantity );
							addedCount++;
						}
					}
				}
				else if ( i.ItemTypeGuid == Item.Experience )
				{
					if ( i.Quantity > 0 )
					{
						if ( XDebug.Verify( !sanityCheck || i.Quantity < Globals.ExperienceRewardSanityCheck ) )
						{
							AddExperience( i.Quantity );
							addedCount++;
						}
					}
				}
				else if ( i.ItemTypeGuid == Item.Maat )
				{
					if ( i.Quantity > 0 )
					{
						if ( XDebug.Verify( !sanityCheck || i.Quantity < Globals.MaatRewardSanityCheck ) )
						{
							AddMaat( i.Quantity );
							addedCount++;
						}
					}
				}
				else if ( i.ItemTypeGuid == Item.Karma2 )
				{
					if ( i.Quantity > 0 )
					{
						if ( XDebug.Verify( !sanityCheck || i.Quantity < Globals.Karma2RewardSanityCheck ) )
						{
							AddKarma2( i.Quantity );
							addedCount++;
						}
					}
				}
				else if ( i.ItemTypeGuid == Item.Essence )
				{
					if ( i.Quantity > 0 )
					{
						if ( XDebug.Verify( !sanityCheck || i.Quantity < Globals.EssenceRewardSanityCheck ) )
						{
							AddEssence( i.Quantity );
							addedCount++;
						}
					}
				}
				else if ( i.ItemTypeGuid == Item.Premium )
				{
					if ( i.Quantity > 0 )
					{
						if ( XDebug.Verify( !sanityCheck || i.Quantity < Globals.PremiumRewardSanityCheck ) )
						{
							AddPremium( i.Quantity );
							addedCount++;
						}
					}
				}
				else if ( i.ItemTypeGuid == Item.CoreBoosterPack )
				{
					if ( i.Quantity > 0 )
					{
						// this is legacy cruft that might, or might not, be able to be removed,
						// but it improves the UI code significantly to do this fixup here instead
						// of in four places downstream of this container.
						AddItems( i.ItemTypeGuid, i.Quantity );
						addedCount++;
					}
				}
				else
				{
					// Lookup order matters: portraits, then cardbacks, then relics, then cards.
					// Relics are tested before general cards because AddCards rejects relic guids.
					if ( MTSingleton< WorldDatabase >.Instance.GetPlayerPortrait( i.ItemTypeGuid ) is PlayerPortraitData playerPortrait )
					{
						// Hidden portraits are never granted through loot.
						if ( !playerPortrait.Hidden && i.Quantity > 0 )
						{
							AddPortrait( i.ItemTypeGuid );
							addedCount++;
						}
					}
					else if ( MTSingleton< WorldDatabase >.Instance.GetCardbacks().ByGuid.TryGetValue( i.ItemTypeGuid, out var cardback ) )
					{
						if ( i.Quantity > 0 )
						{
							AddCardback( i.ItemTypeGuid );
							addedCount++;
						}
					}
					else if ( MTSingleton< CardDatabase >.Instance.Relics.ByCardGuid.TryGetValue( i.ItemTypeGuid, out var relic ) )
					{
						if ( i.Quantity > 0 )
						{
							AddPlayerModifier( i.ItemTypeGuid );
							addedCount++;
						}
					}
					else if ( MTSingleton< CardDatabase >.Instance.byguid.TryGetValue( i.ItemTypeGuid, out var data ) )
					{
						if ( i.Quantity > 0 )
						{
							AddCards( i.ItemTypeGuid, i.Quantity, false );
							addedCount++;
						}
					}
					else
					{
						XDebug.Verify( false, "Unhandled loot table item: {0}", i );
					}
				}
			}

			// The result is true when at least one item was accepted. It says nothing about how
			// many were rejected.
			return ( addedCount > 0 );
		}

		/// <summary>
		/// Convert coin to booster packs.
		/// </summary>
		public void ConvertCoinToPacksAtCoinCap( IPlayerData playerData )
		{
			// Example: with 49,000 gold stored, the room left is 1,000. Gold rewards of 600 and
			// 900 become 600 and 400, and 500 counts as over the cap. 500 / 1200 gives 0 packs, so
			// that excess is dropped rather than carried over.
			initCheck();

			// How much more gold can we store?
			var goldRoom = Math.Max( Globals.MaxGold - playerData.Gold, 0 );

			var exceeded = 0;

			// Loop for all current gold.  This replicates the server logic, which we will have to
			// fix to support players opening chests (and gaining gold) from off-device, but which
			// seems to be the cleanest and safest way to show an incremental gold gain if we wish to.
			foreach ( var cur in rewards )
			{
				// Gold stacks are visited in list order, so earlier stacks keep their full amount
				// and later ones absorb the cut.
				if ( cur.type == Type.Gold )
				{
					goldRoom -= cur.value.iValue;

					if ( goldRoom < 0 )
					{
						// we must remove the excess, because the client can't store more than the
						// capped amount of gold, so all other effects (ui, etc) should be run against
						// the effective gold they will earn.
						cur.value.iValue += goldRoom;

						exceeded += -goldRoom;

						// Once the cap is reached, every later gold stack is reduced to zero and
						// its whole amount counts as excess.
						goldRoom = 0;
					}
				}
			}

			// Clean up partial reward stacks.
			rewards.RemoveAll( r => r.type == Type.Gold && r.value.iValue <= 0 );

			// Conversion of coin to packs.
			var packs = exceeded / Globals.BoosterPackCoinCost;

			// Integer division discards any remainder below a full pack's worth of coin.
			if ( packs > 0 )
			{
				// This goes through AddItems, so packs stack onto any booster-pack item reward
				// already present.
				AddItems( Item.CoreBoosterPack, packs );
			}
		}
	}
}

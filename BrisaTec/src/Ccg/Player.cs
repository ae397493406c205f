/*
 * Holds the presentation side of one game participant. Init picks the one-versus-one or
 * two-versus-two scene zones and finds the portrait, hand, mana bar, library, graveyard, path,
 * power, end-turn button and target transforms under them. It keeps the objects it activates in
 * Links. Turn, health, lane and casting-cost questions are read through
 * GameController.Instance.SGame. Mana, gems, abilities and the player-modifier stacks are mirrored
 * locally, and Validate compares them against the matching SPlayer. Most members dereference
 * fields that Init fills, so Init must run first. The class also runs emotes, combat previews, the
 * decision timer and the end-of-turn flow, including the hand-size discard wheel.
 */
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	//
	// Represents one player in the game
	// This class instantiates its UI
	//
	public class Player : Entity,
		IBeginPlayPhaseHandler,
		IEndPlayPhaseHandler,
		ILinkedChildren,
		IEntity
	{
		/// <summary>
		/// Found under the end-turn button's children during Init. SetDecisionTimer and
		/// CancelDecisionTimer Verify it, so it stays null and those calls only report when no
		/// EndTurnButton is found.
		/// </summary>
		private GameTimer decisionTimer;

		/// <summary>
		/// Each zone comes as a pair, one for the one-versus-one layout and one for two-versus-two.
		/// Init activates the pair member that matches gameSetup.IsFourPlayer and deactivates the
		/// other unless both fields reference the same object. OnDisable deactivates every one of
		/// them.
		/// </summary>
		public GameObject portraitZone;
		public GameObject portraitZone2v2;
		public GameObject battlematZone;
		public GameObject battlematZone2v2;
		public GameObject handZone;
		public GameObject handZone2v2;
		public GameObject manaBarZone;
		public GameObject manaBarZone2v2;
		public GameObject pathZone;
		public GameObject pathZone2v2;
		public GameObject powerZone;
		public GameObject powerZone2v2;
		public GameObject cameraTargetZone1v1;
		public GameObject cameraTargetZone2v2;
		public GameObject worldTargetZone1v1;
		public GameObject worldTargetZone2v2;
		/// <summary>
		/// Has no layout pair. Init keeps it only when it contains a BurnHealthIndicator, and
		/// otherwise deactivates it.
		/// </summary>
		public GameObject sharedHealthIndicatorZone;
		public GameObject endTurnButtonZone1v1;
		public GameObject endTurnButtonZone2v2;
		/// <summary>
		/// Optional. Init calls its Init only when it is assigned, and PartnerHandLabel returns
		/// this same reference.
		/// </summary>
		public PartnerHandLabel handLabel;
		public NetCursor NetCursor;
		/// <summary>
		/// Expected to be assigned in the scene. Init Verifies it, while the creature-drag and
		/// shield-highlight methods dereference it without checking.
		/// </summary>
		public PlayerShieldTarget PlayerShieldTarget;
		public Transform PathCardTooltipTarget;
		public Transform PathCardTooltipTarget2v2;
		public Transform PowerCardTooltipTarget;
		public Transform PowerCardTooltipTarget2v2;
		public EndTurnButton endTurnButton { get; private set; }
		/// <summary>
		/// Init appends the game object of each child component it activates here: portrait, hand,
		/// mana bubble, mana bar, library, graveyard, path and power. Links exposes this list for
		/// ILinkedChildren.
		/// </summary>
		private List<GameObject> links = new List<GameObject>();
		public List<GameObject> Links { get { return links; } }

		/// <summary>
		///   The player whose turn it currently is.
		/// </summary>
		public static Player Current
		{
			// Resolved from the game state's curPlayerIdx on every read, so it follows turn
			// changes without any cached value.
			get { return GameController.GetPlayer( GameController.Instance.SGame.curPlayerIdx ); }
		}

		/// <summary>
		/// Return the game object cast to an entity.
		/// </summary>
		public override IEntity IEntity { get { return this; } }

		/// <summary>
		/// Assigned only in Init. OnDestroy unregisters the entity from GameController by this
		/// value.
		/// </summary>
		private IID iid;
		/// <summary>
		/// Instance ID of the player.
		/// </summary>
		public IID Iid { get { return iid; } }

		/// <summary>
		/// The account ID of the player.
		/// </summary>
		public DBID AccountId { get { return setupData.id; } }

		public string Desc { get { return String.Format( "Player [{0} (Index:{1} IID:{2})]", Name, Index, Iid ); } }

		/// <summary>
		/// Assigned once in Init. PlayerIdx and Index both return it, and the shared-health and
		/// lane lookups key off it.
		/// </summary>
		private int index;
		public int PlayerIdx { get { return index; } }

		/// <summary>
		/// Players do not have cards, but still implement the ICard interface.
		/// </summary>
		public bool HasCard { get { return false; } }

		/// <summary>
		/// Players do not have cards, but still implement the ICard interface.
		/// </summary>
		public BaseCard Card { get { return null; } }

		/// <summary>
		/// Players do not have cards, but still implement the ICard interface.
		/// </summary>
		public GUID CardGuid { get { return GUID.Invalid; } }

		/// <summary>
		/// Every player uses the single PlayerCardData from CardDatabase. The ability-flag and
		/// effect-flag lookups below pass this same object.
		/// </summary>
		public CardData CardData { get { return CardDatabase.Instance.PlayerCardData; } }

		/// <summary>
		/// Raw backing value for CurHealth. It is read and written only on the primary player of a
		/// shared-health group; see CurHealth.
		/// </summary>
		private int curHealth;
		public int Lane { get { return -1; } }

		/// <summary>
		/// Exposed through Abilities and replaced only through OverwriteAbilities. AbilityFlags,
		/// EffectFlags and IsHandRevealed all evaluate it against PlayerCardData.
		/// </summary>
		private SAbilities abilities;
		public SAbilities Abilities { get { return abilities; } }
		public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.Player; } }
		public ActionTarget BuildActionTarget() { return ActionTarget.BuildPlayer( this ); }

		public MonoBehaviour ToMonoBehaviour() { return this; }

		public Transform Transform { get { return transform; } }

		/// <summary>
		///   They player's mana. Array dimensions:
		///   0: mana color
		/// </summary>
		private int[] mana;
		/// <summary>
		/// Returns the stored array itself. UpdateMana and PayManaCost swap in the caller's array
		/// reference rather than writing into this one.
		/// </summary>
		public int[] Mana { get { return mana; } }

		/// <summary>
		///   The player's mana gems. These regenerate. Array dimensions:
		///   0: mana color
		/// </summary>
		private int[] manaTemporary;
		/// <summary>
		/// Allocated in Init with one slot per mana type. Validate checks each slot against
		/// SPlayer.GetMaxMana for that ManaType.
		/// </summary>
		private int[] manaGems;
		public int[] ManaGems { get { return manaGems; } }


		/// <summary>
		/// Is this player being controlled by an AI.
		/// </summary>
		public bool IsAi { get; private set; }

		/// <summary>
		/// Is this player controlled locally, e.g. via the GUI, as opposed to a player
		/// controlled by a remote network connection
		/// </summary>
		public bool IsLocal { get; private set; }

		/// <summary>
		/// Is this player an NPC opponent for the player (in PvE).
		/// </summary>
		public bool IsMob { get { return AccountId.IsMob || (SetupData != null && SetupData.mobGuid != GUID.Invalid); } }

		/// <summary>
		/// Is this player the current one in the game?
		/// </summary>
		public bool IsCurrentTurn
		{
			// Asks GameController on every read rather than comparing with Current, so the answer
			// comes from the controller's own turn rule.
			get { return GameController.Instance.IsPlayersTurn( this.Index ); }
		}

		/// <summary>
		///   The player's end turn stage. Tells how close he is to being ready to end turn.
		/// </summary>
		public EndTurnStage EndTurnStage { get; set; }

		/// <summary>
		///   Is the player ready for the server to end turn?
		/// </summary>
		public bool EndTurnReady { get { return EndTurnStage >= EndTurnStage.Ready; } }

		/// <summary>
		/// Is the player still alive?
		/// </summary>
		public bool IsAlive { get { return CurHealth > 0; } }

		public bool IsConnected { get; private set; }

		/// <summary>
		/// Set to UTC time when the connection goes from connected to disconnected, and left
		/// unchanged on reconnect.
		/// </summary>
		public DateTime DisconnectTimestamp { get; private set; }

		public float EndTurnBonusTime { get; set; }
		/// <summary>
		/// Passed to the portrait's disconnect effect each time OnConnectionStateChange sees a real
		/// change.
		/// </summary>
		public float DisconnectedGracePeriodRemaining { get; set; }

		private PlayerSetup setupData;
		public PlayerSetup SetupData { get { return setupData; } }

		/// <summary>
		/// The player's name is actually stored in PlayerSetup
		/// </summary>
		public string Name
		{
			// Dereferences SetupData, so it throws before Init has run; ToString checks the result
			// for null only after this call.
			get { return SetupData.name; }
		}
		/// <summary>
		/// Team info is not store in PlayerSetup, so this factored out into a function.
		/// The team initializes when the player finish init.
		/// </summary>
		public int TeamIndex
		{
			// Looked up in the game state on every read. Team and EnemyTeam index
			// GameController.Instance.Teams with this value.
			get { return GameController.Instance.SGame.GetTeamIndex( index ); }
		}

		public bool IsOnFrontTeam
		{
			get { return this.Team.Lanes.Front; }
		}

		public bool IsFrontPlayer
		{
			// Front status comes from the single index stored on GameController. Back status comes
			// from the hand's flag, which Init sets for the front player's partner in four-player
			// games.
			get { return GameController.Instance.FrontPlayerIdx == this.Index; }
		}

		public bool IsBackPlayer
		{
			get { return this.Hand != null && this.Hand.back; }
		}

		public Player Opposite
		{
			get { return GameController.GetPlayer( GameController.Instance.GetOppositePlayerIndex( this.Index ) ); }
		}

		public Team Team
		{
			get { return GameController.Instance.Teams[TeamIndex]; }
		}

		public Team EnemyTeam
		{
			// Maps team 0 to team 1 and any other index to team 0.
			get { return GameController.Instance.Teams[TeamIndex == 0 ? 1 : 0]; }
		}

		private Portrait portrait;
		public Portrait Portrait { get { return portrait; } }

		private Hand hand;
		/// <summary>
		/// Stores the concrete Hand from Init but exposes it as BaseHand.
		/// </summary>
		public BaseHand Hand { get { return hand; } }
		private ManaBarBase manaBar;
		public ManaBarBase ManaBar { get { return manaBar; } }
		private ManaBubble manaBubble;
		public ManaBubble ManaBubble { get { return manaBubble; } }
		private Library library;
		public Library Library { get { return library; } }
		private Graveyard graveyard;
		public Graveyard Graveyard { get { return graveyard; } }
		private PlayerModifierSlot[] playerModifierSlots;
		public PlayerModifierSlot[] PlayerModifierSlots { get { return playerModifierSlots; } }
		private PlayerModifier[] playerModifiers;
		public PlayerModifier[] PlayerModifiers { get { return playerModifiers; } }
		private PathObject path;
		public PathObject Path { get { return path; } }
		private PowerObject power;
		public PowerObject Power { get { return power; } }
		private Emote emoteControl;
		public Emote EmoteControl { get { return emoteControl; } }
		private HandButton handButton;
		public HandButton HandButton { get { return handButton; } }
		public PartnerHandLabel PartnerHandLabel { get { return handLabel; } }

		public TypogenicText EmoteText
		{
			// These three helpers pass through to the emote control or portrait and return null
			// until Init has found those components.
			get { return emoteControl != null ? emoteControl.EmoteText : null; }
		}

		public XPanel AltEmotePanel
		{
			get { return emoteControl != null ? emoteControl.AltPanel : null; }
		}

		public FxRoot TurnIndicatorFx
		{
			get { return portrait != null ? portrait.TurnIndicatorFx : null; }
		}

		/// <summary>
		/// Init first looks for this transform under the camera-target zone, then fills it from the
		/// world-target zone only if it is still null. The other target transforms below follow the
		/// same rule.
		/// </summary>
		private Transform drawTarget;
		public Transform DrawTarget { get { return drawTarget; } }
		/// <summary>
		/// The last non-null DrawTarget; used by gameplay initialization which must push
		/// cards to the player's library before the GameWorld gets set to active.
		/// </summary>
		public Transform InitialDrawTarget { get; private set; }
		private Transform drawRevealTarget;
		public Transform DrawRevealTarget { get { return drawRevealTarget; } }
		private CardTarget burnTarget;
		public CardTarget BurnTarget { get { return burnTarget; } }
		private CardTarget castTarget;
		public CardTarget CastTarget { get { return castTarget; } }
		private Transform sideTarget;
		public Transform SideTarget { get { return sideTarget; } }
		private Transform sideCenterTarget;
		public Transform SideCenterTarget { get { return sideCenterTarget; } }
		private Transform banishTarget;
		public Transform BanishTarget { get { return banishTarget; } }
		private Transform depletionTarget;
		public Transform DepletionTarget { get { return depletionTarget; } }
		private Transform banishLibraryCardTarget;
		public Transform BanishLibraryCardTarget { get { return banishLibraryCardTarget; } }
		private Transform combatPreviewTarget;
		public Transform CombatPreviewTarget { get { return combatPreviewTarget; } }
		private Transform addToHandTarget;
		public Transform AddToHandTarget { get { return addToHandTarget; } }

		private BurnHealthIndicator burnHealthIndicator;
		public BurnHealthIndicator BurnHealthIndicator { get { return burnHealthIndicator; } }

		public SelectionController SelectionController { get; private set; }

		/// <summary>
		/// Compares this object with the game-state player in a fixed order: IID, index, setup
		/// reference, health, gem count, each gem color, the mana array, and then the library, hand
		/// and graveyard. It returns false at the first mismatch, and XDebug.Verify reports the
		/// formatted message for that mismatch.
		/// </summary>
		public bool Validate( SPlayer splayer )
		{
			if(!XDebug.Verify( Iid == splayer.Iid,  String.Format( "Game {0} Player {1} IID mismatch (Presentation:{2}  SGame:{3})", splayer.SGame.GameSetup.id, splayer.Desc, Iid, splayer.Iid ) ))
			{
				return false;
			}

			if(!XDebug.Verify( Index == splayer.Index,  String.Format( "Game {0} Player {1} Index mismatch (Presentation:{2}  SGame:{3})", splayer.SGame.GameSetup.id, splayer.Desc, Index, splayer.Index ) ))
			{
				return false;
			}

			// Compared with ==, so both sides must hold the same PlayerSetup as judged by that
			// operator, not just equal field values.
			if(!XDebug.Verify( setupData == splayer.SetupData,  String.Format( "Game {0} Player {1} SetupData mismatch", splayer.SGame.GameSetup.id, splayer.Desc ) ))
			{
				return false;
			}

			if(!XDebug.Verify( CurHealth == splayer.CurHealth,  String.Format( "Game {0} Player {1} Health mismatch (Presentation:{2}  SGame:{3})", splayer.SGame.GameSetup.id, splayer.Desc, CurHealth, splayer.CurHealth ) ))
			{
				return false;
			}

			// Gem counts are compared before the loop. The loop then casts each index to ManaType
			// and compares the local value with GetMaxMana rather than with the other array's
			// element.
			if(!XDebug.Verify( manaGems.Length == splayer.manaGems.Length, String.Format( "Game {0} Player {1} ManaGems mismatch (presentation: {2}: SGame: {3})",
				splayer.SGame.GameSetup.id,
				splayer.Desc,
				manaGems.ToDelimitedString( ", " ),
				splayer.manaGems.ToDelimitedString( ", " ) ) ))
			{
				return false;
			}

			for( int i = 0; i < manaGems.Length; ++i )
			{
				int splayerMana = splayer.GetMaxMana( (ManaType)i );
				if(!XDebug.Verify( manaGems[i] == splayerMana, String.Format( "Game {0} Player {1} Color: {2} ManaGems mismatch (presentation: {3}: SGame: {4})",
					splayer.SGame.GameSetup.id,
					splayer.Desc,
					(ManaType)i,
					manaGems[i],
					splayerMana ) ))
				{
					return false;
				}
			}

			// SequenceEqual checks the mana arrays element by element, including their lengths.
			if(!XDebug.Verify( mana.SequenceEqual(splayer.mana), String.Format( "Game {0} Player {1} Mana mismatch (presentation: {2}, SGame: {3})",
				splayer.SGame.GameSetup.id,
				splayer.Desc,
				mana.ToDelimitedString( ", " ),
				splayer.mana.ToDelimitedString( ", " ) ) ))
			{
				return false;
			}

			// Reached only when every player-level value matches. Library, Hand and Graveyard are
			// dereferenced here, so Init must have found them.
			if( !Library.Validate( splayer.library ) )
			{
				return false;
			}
			if( !Hand.Validate( splayer ) )
			{
				return false;
			}
			if( !Graveyard.Validate( splayer.Graveyard ) )
			{
				return false;
			}

			return true;
		}

		public override string ToString()
		{
			// Falls back to a fixed label when the setup carries no name.
			string playerName = "UnknownPlayer";
			if( Name != null )
				playerName = Name;
			return String.Format( "Player({0})", playerName );
		}
		/// <summary>
		/// True when either the emote list or the portrait context menu is active. A missing emote
		/// control, portrait or menu counts as closed.
		/// </summary>
		public bool HasActiveContextMenu
		{
			get
			{
				if( (emoteControl != null)
					&& emoteControl.EmoteList != null
					&& emoteControl.EmoteList.gameObject.activeSelf)
				{
					return true;
				}

				if( portrait != null
					&& portrait.ContextMenu != null
					&& portrait.ContextMenu.gameObject.activeSelf )
				{
					return true;
				}

				return false;
			}
		}

		//
		// Cancel EndTurnReady. This has no effect if the player is not ready.
		//
		public bool CancelEndTurnReady()
		{
			// Refuses off-turn, and refuses any stage beyond Ready such as Hard, so only stages up
			// to Ready can be taken back. A call made while the stage is already None still
			// returns true.
			if( !IsCurrentTurn || (int)EndTurnStage > (int)EndTurnStage.Ready )
			{
				return false;
			}

			EndTurnStage = EndTurnStage.None;
			return true;
		}

		/// <summary>
		/// Changes IsLocal only. IsAi is not recomputed, so a player made AI by Init or
		/// EnableAiOnLocalPlayer keeps that flag.
		/// </summary>
		public void SetLocal(bool value)
		{
			IsLocal = value;
		}

		public int StartingHandSize { get { return this.setupData.handsize; } }
		public int HandCount { get { return this.Hand.Count; } }
		public int HandCountMax { get { return this.setupData.HandCountMax; } }
		public int PlayerModifiersMax { get { return this.setupData.PlayerModifiersMax; } }


		private void Awake()
		{
			// Players start as connected, so the first OnConnectionStateChange(true) is ignored as
			// no change.
			IsConnected = true;
		}
		// Use this for initialization
		void Start() {
		}

		//
		// Update connection state and handle reconnects and disconnects.
		//
		public void OnConnectionStateChange( bool isConnected )
		{
			// Acts only on a real change, so repeated notifications of the same state neither move
			// the timestamp nor replay the portrait effect.
			if( IsConnected != isConnected )
			{
				IsConnected = isConnected;
				if(!IsConnected)
				{
					DisconnectTimestamp = DateTime.UtcNow;
				}

				XDebug.Log("Player: {0} has been {1}.", Name, IsConnected ? "connected" : "disconnected");
				
				if( this.Portrait != null )
				{
					this.Portrait.ShowDisconnectedEffect( isConnected, DisconnectedGracePeriodRemaining );
				}
			}
		}

		/// <summary>
		/// Delegates to the hand, which must have been found by Init.
		/// </summary>
		public int GetVisualIndexInHand( Card card )
		{
			return Hand.GetVisualIndexInHand( card );
		}

		/// <summary>
		/// Hides both layout variants of every zone, whichever one Init had activated.
		/// </summary>
		public void OnDisable()
		{
			if( portraitZone != null )
			{
				portraitZone.SetActive( false );
			}
			if( portraitZone2v2 != null )
			{
				portraitZone2v2.SetActive( false );
			}
			if( battlematZone != null )
			{
				battlematZone.SetActive( false );
			}
			if( battlematZone2v2 != null )
			{
				battlematZone2v2.SetActive( false );
			}
			if( handZone != null )
			{
				handZone.SetActive( false );
			}
			if( handZone2v2 != null )
			{
				handZone2v2.SetActive( false );
			}
			if( manaBarZone != null )
			{
				manaBarZone.SetActive( false );
			}
			if( manaBarZone2v2 != null )
			{
				manaBarZone2v2.SetActive( false );
			}
			if( pathZone != null )
			{
				pathZone.SetActive( false );
			}
			if( pathZone2v2 != null )
			{
				pathZone2v2.SetActive( false );
			}
			if( powerZone != null )
			{
				powerZone.SetActive( false );
			}
			if( powerZone2v2 != null )
			{
				powerZone2v2.SetActive( false );
			}
			if( cameraTargetZone1v1 != null )
			{
				cameraTargetZone1v1.SetActive( false );
			}
			if( cameraTargetZone2v2 != null )
			{
				cameraTargetZone2v2.SetActive( false );
			}
			if( worldTargetZone1v1 != null )
			{
				worldTargetZone1v1.SetActive( false );
			}
			if( worldTargetZone2v2 != null )
			{
				worldTargetZone2v2.SetActive( false );
			}
			if( endTurnButtonZone1v1 != null )
			{
				endTurnButtonZone1v1.SetActive( false );
			}
			if( endTurnButtonZone2v2 != null )
			{
				endTurnButtonZone2v2.SetActive( false );
			}
			if( sharedHealthIndicatorZone != null )
			{
				sharedHealthIndicatorZone.SetActive( false );
			}
		}

		//
		// Set up the player
		//
		public void Init(GameSetup gameSetup, IID iid, int index, PlayerSetup setupData, bool isAi, bool isLocal,
			IID playerModifierSlotStartIid,
			IID libraryIid,
			IID graveyardIid,
			int curHealth,
			int cardsInLibrary)
		{
			// Basic init
			this.iid = iid;
			// Init runs in a fixed order. It stores identity and flags, registers the entity, sets
			// health and sizes the mana arrays, and then picks the layout. After that it wires the
			// portrait, hand, shared health indicator, mana bar, battlemat, path, power, target
			// transforms, end-turn button, shield target, emotes, hand label and AI. A failed
			// Verify reports the problem and skips only that part.
			this.index = index;
			this.setupData = setupData;
			// An AI flag passed for a non-local player is dropped, so only locally controlled
			// players can be AI-driven here.
			this.IsAi = isAi && isLocal;
			this.IsLocal = isLocal;
			this.SelectionController = new SelectionController( this );
			
			// Registration happens before CurHealth is set. For a player whose shared-health
			// primary is another index, the setter writes into that player's field through
			// GameController.GetPlayer.
			GameController.AddEntity( this );

			CurHealth = curHealth;

			// One entry per mana type. Validate, UpdateMana and PayManaCost compare incoming array
			// lengths against these.
			mana = new int[ManaTypes.TotalManaTypes];
			manaGems = new int[ManaTypes.TotalManaTypes];
			
			GameObject portraitZoneActualTransform;
			GameObject battlematZoneActualTransform;
			GameObject handZoneActualTransform;
			GameObject manaBarZoneActualTransform;
			GameObject pathZoneActualTransform;
			GameObject powerZoneActualTransform;
			GameObject cameraTargetZoneActualTransform;
			GameObject worldTargetZoneActualTransform;
			GameObject endTurnButtonZoneActualTransform;

			// Picks one zone per role. For example, in a four-player game
			// portraitZoneActualTransform becomes portraitZone2v2 and portraitZone is hidden.
			if( gameSetup.IsFourPlayer )
			{
				portraitZoneActualTransform = portraitZone2v2;
				// The inequality check keeps a zone object shared by both layouts from being
				// hidden just after it was chosen.
				if( portraitZone != null && portraitZone != portraitZoneActualTransform )
				{
					portraitZone.gameObject.SetActive( false );
				}
				battlematZoneActualTransform = battlematZone2v2;
				if( battlematZone != null && battlematZone != battlematZoneActualTransform )
				{
					battlematZone.SetActive( false );
				}
				handZoneActualTransform = handZone2v2;
				if( handZone != null && handZone != handZoneActualTransform )
				{
					handZone.SetActive( false );
				}
				manaBarZoneActualTransform = manaBarZone2v2;
				if( manaBarZone != null && manaBarZone != manaBarZoneActualTransform )
				{
					manaBarZone.SetActive( false );
				}
				pathZoneActualTransform = pathZone2v2;
				if( pathZone != null && pathZone != pathZoneActualTransform )
				{
					pathZone.SetActive( false );
				}
				powerZoneActualTransform = powerZone2v2;
				if( powerZone != null && powerZone != powerZoneActualTransform )
				{
					powerZone.gameObject.SetActive( false );
				}
				cameraTargetZoneActualTransform = cameraTargetZone2v2;
				if( cameraTargetZone1v1 != null && cameraTargetZone1v1 != cameraTargetZoneActualTransform )
				{
					cameraTargetZone1v1.SetActive( false );
				}
				worldTargetZoneActualTransform = worldTargetZone2v2;
				if( worldTargetZone1v1 != null && worldTargetZone1v1 != worldTargetZoneActualTransform )
				{
					worldTargetZone1v1.SetActive( false );
				}
				endTurnButtonZoneActualTransform = endTurnButtonZone2v2;
				if( endTurnButtonZone1v1 != null && endTurnButtonZone1v1 != endTurnButtonZoneActualTransform )
				{
					endTurnButtonZone1v1.SetActive( false );
				}
			}
			else
			{
				portraitZoneActualTransform = portraitZone;
				if( portraitZone2v2 != null && portraitZone2v2 != portraitZoneActualTransform )
				{
					portraitZone2v2.SetActive( false );
				}
				battlematZoneActualTransform = battlematZone;
				if( battlematZone2v2 != null && battlematZone2v2 != battlematZoneActualTransform )
				{
					battlematZone2v2.SetActive( false );
				}
				handZoneActualTransform = handZone;
				if( handZone2v2 != null && handZone2v2 != handZoneActualTransform )
				{
					handZone2v2.SetActive( false );
				}
				manaBarZoneActualTransform = manaBarZone;
				if( manaBarZone2v2 != null && manaBarZone2v2 != manaBarZoneActualTransform )
				{
					manaBarZone2v2.SetActive( false );
				}
				pathZoneActualTransform= pathZone;
				if( pathZone2v2 != null && pathZone2v2 != pathZoneActualTransform )
				{
					pathZone2v2.SetActive( false );
				}
				powerZoneActualTransform = powerZone;
				if( powerZone2v2 != null && powerZone2v2 != powerZoneActualTransform )
				{
					powerZone2v2.SetActive( false );
				}
				cameraTargetZoneActualTransform = cameraTargetZone1v1;
				if( cameraTargetZone2v2 != null && cameraTargetZone2v2 != cameraTargetZoneActualTransform )
				{
					cameraTargetZone2v2.SetActive( false );
				}
				worldTargetZoneActualTransform = worldTargetZone1v1;
				if( worldTargetZone2v2 != null && worldTargetZone2v2 != worldTargetZoneActualTransform )
				{
					worldTargetZone2v2.SetActive( false );
				}
				endTurnButtonZoneActualTransform = endTurnButtonZone1v1;
				if( endTurnButtonZone2v2 != null && endTurnButtonZone2v2 != endTurnButtonZoneActualTransform )
				{
					endTurnButtonZone2v2.SetActive( false );
				}
			}

			// The portrait zone also supplies the modifier slots, emote control and hand button.
			// playerModifiers is allocated only inside this branch.
			if(
				XDebug.Verify(	portraitZoneActualTransform != null ) )
			{
				if(
					XDebug.Verify(	( portrait = portraitZoneActualTransform.GetComponentInChildrenCreateProxies<Portrait>() ) != null ) )
				{
					portraitZoneActualTransform.gameObject.SetActive( true );
					links.Add( portrait.gameObject );

					portrait.Init(this);

					// The assignment inside the Verify is the only work here. combatPreviewTarget
					// becomes the parent for the lazily created combat preview symbol and text.
					if(
						XDebug.Verify(	( combatPreviewTarget = portraitZoneActualTransform.transform.Find( "CombatPreviewTarget" ) ) != null ) )
					{
					}
				}

				// The slots must exist and their count must equal PlayerModifiersMax from the
				// setup, or the slots are left uninitialized.
				if(
					XDebug.Verify(	( playerModifierSlots = portraitZoneActualTransform.GetComponentsInChildrenCreateProxies<PlayerModifierSlot>() ) != null
								&& playerModifierSlots.Length == PlayerModifiersMax ) )
				{
					// Sort slots by their assigned index.
					Array.Sort( playerModifierSlots, ( a, b ) => { return a.SlotIndex.CompareTo(b.SlotIndex); } );

					// After sorting, slot i must report SlotIndex i. Each slot gets IID start + i,
					// so a start of 500 with three slots yields 500, 501 and 502.
					for(int i = 0; i < playerModifierSlots.Length; ++i)
					{
						XDebug.Verify(	playerModifierSlots[i].SlotIndex == i );
						PlayerModifierSlots[i].Initialize( new IID( playerModifierSlotStartIid.value + (uint)i ), index );
					}
				}

				emoteControl = portraitZoneActualTransform.GetComponentInChildrenCreateProxies<Emote>();
				handButton = portraitZoneActualTransform.GetComponentInChildrenCreateProxies<HandButton>();
				// The local player's own hand button is hidden.
				if( handButton != null && IsLocal )
				{
					handButton.gameObject.SetActive( false );
				}

				// Sized from the setup value, with one top-level modifier per slot index. Each
				// entry may head a chain of stacked modifiers linked through SubEntity.
				playerModifiers = new PlayerModifier[PlayerModifiersMax];
			}

			if(
				XDebug.Verify(	handZoneActualTransform != null ) )
			{
				if(
					XDebug.Verify(	( hand = handZoneActualTransform.GetComponentInChildrenCreateProxies<Hand>() ) != null ) )
				{
					bool backPlayer = false;
					// The back player is the front player's partner. For example, with front index
					// 2, index 3 qualifies because 3 / 2 and 2 / 2 are both 1, while index 0 does
					// not because 0 / 2 is 0.
					if( gameSetup.IsFourPlayer
						&& ( GameController.Instance.FrontPlayerIdx / 2) == (index / 2)
						&& index != GameController.Instance.FrontPlayerIdx
						)
					{
						backPlayer = true;
					}

					hand.gameObject.SetActive( true );
					links.Add( hand.gameObject );
					hand.Init( this, backPlayer );
				}
			}

			if( sharedHealthIndicatorZone != null )
			{
				burnHealthIndicator = sharedHealthIndicatorZone.GetComponentInChildrenCreateProxies<BurnHealthIndicator>();
				if( burnHealthIndicator != null )
				{
					// The indicator is shown only in four-player games but is always initialised
					// with the current health.
					burnHealthIndicator.gameObject.SetActive( gameSetup.IsFourPlayer );
					burnHealthIndicator.Init( CurHealth );
				}
				else
				{
					// A zone without an indicator is hidden and the field stays null.
					sharedHealthIndicatorZone.SetActive( false );
					burnHealthIndicator = null;
				}
			}

			if(
				XDebug.Verify(	manaBarZoneActualTransform != null ) )
			{
				if(
					XDebug.Verify(	( manaBubble = manaBarZoneActualTransform.GetComponentInChildrenCreateProxies<ManaBubble>() ) != null ) )
				{
					manaBubble.gameObject.SetActive( true );
					links.Add( manaBubble.gameObject );
				}

				if(
					XDebug.Verify(	( manaBar = manaBarZoneActualTransform.GetComponentInChildrenCreateProxies<ManaBarBase>() ) != null ) )
				{
					manaBar.gameObject.SetActive( true );
					links.Add( manaBar.gameObject );
					manaBar.Init(this);
				}
			}

			if(
				XDebug.Verify(	battlematZoneActualTransform != null ) )
			{
				battlematZoneActualTransform.SetActive( true );
				
				if(
					XDebug.Verify(	( library = battlematZoneActualTransform.GetComponentInChildrenCreateProxies<Library>() ) != null ) )
				{
					library.gameObject.SetActive( true );
					links.Add( library.gameObject );
					// The library is given its own IID and the starting card count; the graveyard
					// below gets only its IID.
					library.Init(this, libraryIid, cardsInLibrary);
				}

				if(
					XDebug.Verify(	( graveyard = battlematZoneActualTransform.GetComponentInChildrenCreateProxies<Graveyard>() ) != null ) )
				{
					graveyard.gameObject.SetActive( true );
					links.Add( graveyard.gameObject );
					graveyard.Init(this, graveyardIid);
				}
			}
			
			if(
				XDebug.Verify(	pathZoneActualTransform != null ) )
			{
				pathZoneActualTransform.SetActive( true );
				
				if(
					XDebug.Verify(	( path = pathZoneActualTransform.GetComponentInChildrenCreateProxies<PathObject>() ) != null ) )
				{
					path.gameObject.SetActive( true );
					links.Add( path.gameObject );
				}
			}

			if(
				XDebug.Verify(	powerZoneActualTransform != null ) )
			{
				powerZoneActualTransform.SetActive( true );

				if(
					XDebug.Verify(	( power = powerZoneActualTransform.GetComponentInChildrenCreateProxies<PowerObject>() ) != null ) )
				{
					power.gameObject.SetActive( true );
					links.Add( power.gameObject );
				}
			}

			// Camera-zone targets are looked up first and take priority; the world-zone block
			// below fills only the ones still null.
			if( cameraTargetZoneActualTransform != null )
			{
				cameraTargetZoneActualTransform.SetActive( true );
				
				drawTarget = cameraTargetZoneActualTransform.transform.Find( "DrawTarget" );
				InitialDrawTarget = cameraTargetZoneActualTransform.transform.Find( "InitialDrawTarget" );
				drawRevealTarget = cameraTargetZoneActualTransform.transform.Find( "DrawRevealTarget" );
				// findChild returns the component found on the named child or its descendants, or
				// null when the child is missing.
				burnTarget = findChild<CardTarget>( cameraTargetZoneActualTransform, "BurnTarget" );
				castTarget = findChild<CardTarget>( cameraTargetZoneActualTransform, "CastTarget" );
				sideTarget = cameraTargetZoneActualTransform.transform.Find( "SideTarget" );
				sideCenterTarget = cameraTargetZoneActualTransform.transform.Find( "SideCenterTarget" );
				banishTarget = cameraTargetZoneActualTransform.transform.Find( "BanishTarget" );
				banishLibraryCardTarget = cameraTargetZoneActualTransform.transform.Find( "BanishLibraryCardTarget" );
				addToHandTarget = cameraTargetZoneActualTransform.transform.Find( "AddToHandTarget" );
				depletionTarget = cameraTargetZoneActualTransform.transform.Find( "DepletionTarget" );
			}

			if( worldTargetZoneActualTransform != null )
			{
				worldTargetZoneActualTransform.SetActive( true );
				
				drawTarget = drawTarget != null ? drawTarget : worldTargetZoneActualTransform.transform.Find( "DrawTarget" );
				InitialDrawTarget = InitialDrawTarget != null ? InitialDrawTarget : worldTargetZoneActualTransform.transform.Find( "InitialDrawTarget" );
				drawRevealTarget = drawRevealTarget != null ? drawRevealTarget : worldTargetZoneActualTransform.transform.Find( "DrawRevealTarget" );
				burnTarget = burnTarget != null ? burnTarget : findChild<CardTarget>( worldTargetZoneActualTransform, "BurnTarget" );
				castTarget = castTarget != null ? castTarget : findChild<CardTarget>( worldTargetZoneActualTransform, "CastTarget" );
				sideTarget = sideTarget != null ? sideTarget : worldTargetZoneActualTransform.transform.Find( "SideTarget" );
				sideCenterTarget = sideCenterTarget != null ? sideCenterTarget : worldTargetZoneActualTransform.transform.Find( "SideCenterTarget" );
				banishTarget = banishTarget != null ? banishTarget : worldTargetZoneActualTransform.transform.Find( "BanishTarget" );
				banishLibraryCardTarget = banishLibraryCardTarget != null ? banishLibraryCardTarget : worldTargetZoneActualTransform.transform.Find( "BanishLibraryCardTarget" );
				addToHandTarget = addToHandTarget != null ? addToHandTarget : worldTargetZoneActualTransform.transform.Find( "AddToHandTarget" );
				depletionTarget = depletionTarget != null ? depletionTarget : worldTargetZoneActualTransform.transform.Find( "DepletionTarget" );
			}
			// The button zone is activated only when an EndTurnButton is found, and the decision
			// timer is searched for inside that button's hierarchy.
			if( endTurnButtonZoneActualTransform != null )
			{
				if(
					XDebug.Verify(	( endTurnButton = endTurnButtonZoneActualTransform.GetComponentInChildrenCreateProxies<EndTurnButton>() ) != null ) )
				{
					endTurnButtonZoneActualTransform.SetActive( true );
					endTurnButton.gameObject.SetActive( true );
					endTurnButton.Init( this );

					decisionTimer = endTurnButton.gameObject.GetComponentInChildrenCreateProxies<GameTimer>();
				}
			}

			// These empty-bodied Verifies only report missing targets. CastTarget and
			// InitialDrawTarget are not checked.
			if(
				XDebug.Verify( drawTarget != null ) )
			{}

			if(
				XDebug.Verify( drawRevealTarget != null ) )
			{}

			if(
				XDebug.Verify( burnTarget != null ) )
			{}

			if(
				XDebug.Verify( sideTarget != null ) )
			{}

			if(
				XDebug.Verify( sideCenterTarget != null ) )
			{}

			if(
				XDebug.Verify( banishTarget != null ) )
			{}

			if(
				XDebug.Verify( banishLibraryCardTarget != null ) )
			{}

			if(
				XDebug.Verify( addToHandTarget != null ) )
			{}

			if(
				XDebug.Verify( depletionTarget != null ) )
			{}

			if(
				XDebug.Verify( PlayerShieldTarget != null ) )
			{
				PlayerShieldTarget.Init();
			}

			if(
				XDebug.Verify(	EmoteControl != null ) )
			{
				EmoteControl.Init(this);
			}

			if( handLabel != null )
			{
				handLabel.Init(this);
			}

			// The AI component is optional and is read from this same game object.
			AI = GetComponent<AI>();
			if( AI != null )
			{
				AI.Init();
			}
		}

		/// <summary>
		/// Returns null for a null parent or a missing child instead of throwing. The class
		/// constraint is what allows that null return.
		/// </summary>
		private T findChild<T>( GameObject parent, string name ) where T : class
		{
			if( parent == null )
			{
				return null;
			}
			Transform childTransform = parent.transform.Find( name );
			if( childTransform == null )
			{
				return null;
			}
			return childTransform.GetComponentInChildren<T>();
		}

		/// <summary>
		/// Input is allowed only with a started game, a live recording, and a local human player.
		/// </summary>
		public bool IsUiEnabled
		{
			get
			{
				// Can't show UI if no active game.
				if( GameController.Instance.SGame == null )
					return false;

				// Can't show UI until everything is set up.
				if( GameController.Instance.IsGameStarted == false )
					return false;
				
				if( !GameRecorder.IsLive )
					return false;

				// Only local player can issue commands with UI.
				if( !IsLocal || IsAi )
					return false;
				
				return true;
			}
		}
		/// <summary>
		/// Matches IsUiEnabled except for the replay branch, which returns true before the IsLive
		/// and locality checks. Replay viewers therefore see UI that IsUiEnabled can still refuse.
		/// </summary>
		public bool IsUiVisible
		{
			get
			{
				// Can't show UI if no active game.
				if( GameController.Instance.SGame == null )
					return false;

				// Can't show UI until everything is set up.
				if( GameController.Instance.IsGameStarted == false )
					return false;

				if( GameRecorder.IsReplay )
					return true;

				if( !GameRecorder.IsLive )
					return false;

				// Only local player can issue commands with UI.
				if( !IsLocal || IsAi )
					return false;

				return true;
			}
		}

		/// <summary>
		/// The player's current health.
		/// </summary>
		public int CurHealth
		{
			// Shared health lives on the primary player only. If index 1's primary is 0, reading
			// or writing player 1's health reads or writes player 0's field, so both always report
			// the same value.
			get
			{
				int primaryPlayerIndex = GameController.Instance.SGame.GetPrimaryPlayerIndex( Index );
				if ( primaryPlayerIndex == Index )
				{
					return curHealth;
				}
				return GameController.GetPlayer( primaryPlayerIndex ).curHealth;
			}
			set
			{
				int primaryPlayerIndex = GameController.Instance.SGame.GetPrimaryPlayerIndex( Index );
				if ( primaryPlayerIndex == Index )
				{
					curHealth = value;
				}
				else
				{
					GameController.GetPlayer( primaryPlayerIndex ).curHealth = value;
				}
			}
		}
		/// <summary>
		/// An out-of-range index returns null rather than throwing; GetPlayerModifierSlot works the
		/// same way.
		/// </summary>
		public PlayerModifier GetPlayerModifier( int index )
		{
			if( PlayerModifiers.IsValidIdx( index ) )
			{
				return PlayerModifiers[index];
			}
			return null;
		}

		public PlayerModifierSlot GetPlayerModifierSlot( int index )
		{
			if( PlayerModifierSlots.IsValidIdx( index ) )
			{
				return PlayerModifierSlots[index];
			}
			return null;
		}

		/// <summary>
		/// Valid IIDs create a new modifier and stack any existing one underneath it. Invalid IIDs
		/// clear the slot, which is then expected to be empty. It returns the created modifier, or
		/// null when nothing was created.
		/// </summary>
		public PlayerModifier SetPlayerModifier( IID iid, IID scardIid, int index, bool isPresenting = false )
		{
			PlayerModifier playerModifier = null;
			if(
				XDebug.Verify(	( PlayerModifiers != null )
							&& ( PlayerModifierSlots != null )
							&& PlayerModifiers.IsValidIdx(index) 
							&& PlayerModifierSlots.IsValidIdx(index ) ) )
			{
				PlayerModifierSlot playerModifierSlot = PlayerModifierSlots[index];
				PlayerModifier existingPlayerModifier = PlayerModifiers[index];

				if( scardIid.IsValid && iid.IsValid )
				{
					BaseCard card = GameController.Instance.GetObject<BaseCard>( scardIid );
					if(
						XDebug.Verify(	card != null ) )
					{
						// Created under the slot transform with its local transform kept, so it
						// sits at the slot's origin.
						playerModifier = Instantiate( GameDatabase.Instance.prefabs.PlayerModifier, playerModifierSlot.transform, false );
						playerModifier.Init( this, iid, card, PlayerModifierSlots[index], index, isPresenting );

						// The two-argument overload Verifies that the slot is empty or that a null
						// is being placed. Clearing the entry first lets the new modifier pass
						// that check while the old one survives as its SubEntity.
						PlayerModifiers[index] = null; // So that it does not replace the existing one.
						playerModifier.SubEntity = existingPlayerModifier;

						// This will setup the owner player's PlayerModifiers as well as move the leftover debuff (existingPlayerModifier) into the sub entity of the new buff.
						SetPlayerModifier( playerModifier, index );

						// Move these debuffs under the base buff, they should be hidden.
						if( existingPlayerModifier != null && existingPlayerModifier.ExistsInScene() )
						{
							// The old top modifier is moved to the end of the slot's children and
							// deactivated, while the overload makes the new one the first sibling.
							existingPlayerModifier.Index = playerModifierSlot.SlotIndex;
							existingPlayerModifier.transform.SetParent( playerModifierSlot.transform, false );
							existingPlayerModifier.transform.localPosition = Vector3.zero;
							existingPlayerModifier.transform.localScale = Vector3.one;
							existingPlayerModifier.transform.SetAsLastSibling();
							existingPlayerModifier.SetActive( false );
						}

						// A BaseCard that is not a Card is tracked as Unburnable.
						Card burnableCard = card as Card;
						BurnState burnState = BurnState.Unburnable;
						if( burnableCard != null )
						{
							burnState = burnableCard.BurnState;
						}

						// Tracked as in play, owned by the card's owner and held by this player's
						// index, with the all-players revealed mask.
						GameController.TrackCard( card.OwnerIndex, Index, scardIid, card.CardGuid, burnState, card.CardFlags, GameController.Instance.SGame.AllPlayersRevealedFlags, CardTracker.TrackedZone.InPlay );
					}
				}
				else
				{
					// This clearing path expects no modifier in the slot and only reports if one
					// is there.
					XDebug.Verify( existingPlayerModifier == null );
					SetPlayerModifier( null, index );
				}
			}
			return playerModifier;
		}

		/// <summary>
		/// Places or clears the top modifier of a slot after three nested Verifies. Placing parents
		/// it to the slot as first sibling, sets its Player and Index, shows the slot and refreshes
		/// the stack count. Clearing hides the slot.
		/// </summary>
		public void SetPlayerModifier( PlayerModifier playerModifier, int index )
		{
			if(
				XDebug.Verify(	PlayerModifierSlots.IsValidIdx( index ) ) )
			{
				if(
					XDebug.Verify(	PlayerModifiers.IsValidIdx( index ) ) )
				{
					if(
						XDebug.Verify(	( PlayerModifiers[index] == null ) || ( playerModifier == null ) ) )
					{

						PlayerModifierSlot playerModifierSlot = PlayerModifierSlots[index];

						PlayerModifiers[index] = playerModifier;

						playerModifierSlot.SetPlayerModifier( playerModifier );

						if( playerModifier != null )
						{
							playerModifier.transform.SetParent( playerModifierSlot.transform, false );
							playerModifier.transform.SetAsFirstSibling();
							playerModifier.Player = this;
							playerModifier.Index = index;

							playerModifierSlot.Show();
							playerModifier.UpdateStackCount();
						}
						else
						{
							playerModifierSlot.Hide();
						}
					}
				}
			}
		}

		/// <summary>
		/// Walks the SubEntity chain from the slot's top entry. For a chain A then B then C,
		/// searching C gives parent B, and searching A gives a null parent. A modifier not in the
		/// chain returns false.
		/// </summary>
		private bool findPlayerModifier( PlayerModifier playerModifier, int slotIndex, out PlayerModifier parent )
		{
			parent = null;
			PlayerModifier startingModifierSlot = PlayerModifiers[slotIndex];
			PlayerModifier curParent = startingModifierSlot;
			while( curParent != null )
			{
				if( curParent == playerModifier )
				{
					return true;
				}
				parent = curParent;
				curParent = curParent.SubEntity as PlayerModifier;
			}
			return false;
		}

		/// <summary>
		/// Unlinks one modifier from its slot's chain without destroying it. A middle entry is
		/// bypassed by its parent. A top entry is replaced by its first stacked modifier, which is
		/// reactivated, or the slot is hidden when nothing was stacked.
		/// </summary>
		public bool RemovePlayerModifier( PlayerModifier playerModifier )
		{
			if( playerModifier == null )
			{
				return false;
			}
			
			// The slot comes from the modifier's own Slot reference, not from a search of
			// PlayerModifiers.
			int slotIdx = playerModifier.Slot.SlotIndex;
			if(
				!XDebug.Verify(	PlayerModifiers.IsValidIdx( slotIdx ) ) )
			{
				return false;
			}

			SelectionController.AllPlayersUnselect( playerModifier );
			playerModifier.ShowCardTooltip( false );

			PlayerModifier parent = null;
			if(
				!XDebug.Verify(	findPlayerModifier( playerModifier, slotIdx, out parent ) ) )
			{
				return false;
			}

			if( parent != null )
			{
				parent.SubEntity = playerModifier.SubEntity;
				// The slot's top entry recounts its stack after the chain shortened.
				PlayerModifiers[slotIdx].UpdateStackCount();
			}
			else
			{
				PlayerModifier subPlayerModifier = playerModifier.SubEntity as PlayerModifier;
				PlayerModifiers[slotIdx] = subPlayerModifier;
				PlayerModifierSlots[slotIdx].SetPlayerModifier( subPlayerModifier );
				if( subPlayerModifier != null )
				{
					// Stacked modifiers were deactivated when they were buried, so the promoted
					// one is turned back on.
					subPlayerModifier.SetActive( true );
					subPlayerModifier.UpdateStackCount();
				}
				else
				{
					PlayerModifierSlots[slotIdx].Hide();
				}
			}
			return true;
		}

		/// <summary>
		/// Unlinks the modifier first and schedules destruction only after that succeeds. Each
		/// destroyed IID is added to PendingDestruction, including the card's when destroyCard is
		/// set.
		/// </summary>
		public bool DestroyPlayerModifier( PlayerModifier playerModifier, bool destroyCard = false )
		{
			if( playerModifier == null )
			{
				return false;
			}
			if( !RemovePlayerModifier( playerModifier ) )
			{
				return false;
			}

			if( destroyCard && playerModifier.Card != null )
			{
				GameController.Instance.PendingDestruction.Add( playerModifier.Card.Iid );
				GameController.Instance.ScheduleForDestruction( playerModifier.Card.gameObject );
			}

			GameController.Instance.PendingDestruction.Add( playerModifier.Iid );
			GameController.Instance.ScheduleForDestruction( playerModifier.gameObject );
			return true;
		}

		/// <summary>
		/// Compacts top-level modifiers toward slot 0; stacked ones move with their top entry. For
		/// example, empty, A, empty, B becomes A, B, empty, empty, and only slot 3 is hidden at the
		/// end.
		/// </summary>
		public void ShiftPlayerModifiers()
		{
			// A set is used because a slot emptied early in the pass may be refilled later and
			// must then not be hidden.
			HashSet<int> modifierSlotsToHide = new HashSet<int>();
			for( int i = 0; i < PlayerModifiers.Length; ++i )
			{
				if( PlayerModifiers[i] != null )
				{
					continue;
				}

				int idxToMoveFrom = i + 1;
				for( ; idxToMoveFrom < PlayerModifiers.Length; ++idxToMoveFrom )
				{
					// This will be our first new playerModifier, if there are any left.
					if( PlayerModifiers[idxToMoveFrom] != null )
					{
						break;
					}
				}

				// No shift to be done.
				if( idxToMoveFrom >= PlayerModifiers.Length )
				{
					// No later slot holds a modifier, so every remaining slot is empty and the
					// pass can stop.
					break;
				}

				PlayerModifier playerModifier = PlayerModifiers[idxToMoveFrom];
				if(
					!XDebug.Verify(	playerModifier != null ) )
				{
					break;
				}

				SelectionController.AllPlayersUnselect( playerModifier );
				playerModifier.ShowCardTooltip( false );

				PlayerModifiers[idxToMoveFrom] = null;
				PlayerModifierSlots[idxToMoveFrom].SetPlayerModifier( null );
				modifierSlotsToHide.Add( idxToMoveFrom );

				PlayerModifiers[i] = playerModifier;
				PlayerModifierSlots[i].SetPlayerModifier( playerModifier );
				PlayerModifierSlots[i].Show();
				modifierSlotsToHide.Remove( i );
			}

			foreach( int idx in modifierSlotsToHide )
			{
				PlayerModifierSlots[idx].Hide();
			}
		}

		public void OverwriteAbilities(SAbilities source)
		{
			// The value captured before Overwrite is passed on so its HandRevealed flag can be
			// compared with the current one.
			SAbilities oldAbilities = abilities;
			abilities.Overwrite(source);
			OnAddOrRemoveAbilities( oldAbilities );
		}

		private void OnAddOrRemoveAbilities( SAbilities oldAbilities )
		{
			// The hand is laid out again only when the HandRevealed effect actually changed.
			CardEffectFlagSet oldEffects = oldAbilities.GetEffectFlags( CardDatabase.Instance.PlayerCardData );
			if( oldEffects.HasFlags( CardEffectFlag.HandRevealed ) != IsHandRevealed )
			{
				Hand.AdjustCardPositions();
			}
		}

		public SCardAbility.Flags AbilityFlags { get { return Abilities.GetAbilityFlags( CardDatabase.Instance.PlayerCardData ); } }

		public CardEffectFlagSet EffectFlags { get { return Abilities.GetEffectFlags( CardDatabase.Instance.PlayerCardData ); } }

		public bool IsHandRevealed { get { return EffectFlags.HasFlags( CardEffectFlag.HandRevealed ); } }

		/// <summary>
		/// revealed is a bit mask checked against the local viewer. Without a controller or
		/// players, everything counts as revealed.
		/// </summary>
		public static bool IsRevealedToLocalPlayer( uint revealed )
		{
			if( !GameController.IsInstantiated || GameController.Instance.Players.Count == 0 )
			{
				return true;
			}

			if( GameController.Instance.IsSpectator )
			{
				SGame sgame = GameController.Instance.SGame;
				GameSetup gameSetup = GameController.Instance.GameSetup;

				// Spectators need every player's bit. The mask comes from the game state or is
				// computed from the setup's player count. Failing both, uint.MaxValue means only a
				// fully set mask counts as revealed.
				uint allPlayersRevealedFlags = sgame != null
					? sgame.AllPlayersRevealedFlags
					: XDebug.Verify( gameSetup != null )
					&& XDebug.Verify( gameSetup.players != null )
					? SGame.CalculateAllPlayersRevealedFlags( gameSetup.players.Count )
					: uint.MaxValue;
				return
					( revealed & allPlayersRevealedFlags ) == allPlayersRevealedFlags;
			}

			if( GameController.Instance.IsReplay )
			{
				// All info is available to replay viewer.
				return true;
			}

			// Outside spectator and replay modes, a missing local player sees nothing; otherwise
			// that player's own bit decides.
			Player player = GameController.Instance.LocalPlayer;
			if( player == null )
			{
				return false;
			}

			return SPlayer.IsRevealed( revealed, player.PlayerIdx );
		}

		/// <summary>
		/// True when the stealth reveal bits show it to the local viewer, or when the ability's own
		/// effect flags include Stealth.
		/// </summary>
		public static bool IsAbilityRevealedToLocalPlayer( SCardAbility ability )
		{
			return IsRevealedToLocalPlayer( ability.revealedStealth )
				|| ability.Data.effectFlags.HasFlags( CardEffectFlag.Stealth );
		}

		//
		// Set the player's health value and trigger visual effects if health went below zero.
		//
		public void ModifyHealth( int health, int healthDelta )
		{
			// health is the new absolute value and healthDelta drives the effects. For example,
			// going from 3 to -2 with delta -5 plays the damage number and hit effect, and starts
			// slow motion if the game state already reports game over.
			int oldHealth = CurHealth;
			CurHealth = health;

			if(
				XDebug.Verify(	Portrait != null ) )
			{
				Portrait.ShowDamageEffect( health, healthDelta );
				if( healthDelta < 0 )
				{
					Portrait.ShowHitFx();
				}

				if( health <= 0 && healthDelta < 0 && oldHealth > 0 && GameController.Instance.SGame.IsGameOver )
				{
					GameController.Instance.BeginSloMo();
				}
			}
		}

		/// <summary>
		/// Collects the player's abilities tagged with the enum name of
		/// CantTakePlayerDamageBelowOne. It returns null rather than an empty list when there are
		/// none.
		/// </summary>
		public static List<SCardAbility> CaptureSavedByCantTakeDamageBelowOne( SPlayer splayer )
		{
			string lowHealthSaveTag = EnumUtil.GetName( CardEffect.InternalTags.CantTakePlayerDamageBelowOne );
			var savedByCantTakeDamageBelowOne = new List<SCardAbility>();
			foreach( SCardAbility ability in splayer.Abilities.GetAbilities( splayer.CardData ) )
			{
				if( ability.Data.abilityTags != null
					&& ability.Data.abilityTags.Contains( lowHealthSaveTag ) )
				{
					savedByCantTakeDamageBelowOne.Add( ability );
				}
			}

			return savedByCantTakeDamageBelowOne.Count > 0
				? savedByCantTakeDamageBelowOne
				: null;
		}

		public void PresentSavedByCantTakeDamageBelowOne( List<SCardAbility> savingAbilities )
		{
			if( savingAbilities != null )
			{
				foreach( SCardAbility savingAbility in savingAbilities )
				{
					// The effect source falls back to this player when the ability's source object
					// cannot be found.
					Entity source = GameController.Instance.TryGetObject<Entity>( savingAbility.Source ) ?? this;
					foreach( var effect in savingAbility.Data.effects )
					{
						if( !string.IsNullOrEmpty( effect.effectVfx ) )
						{
							// It's regrettable that we don't have a persistent fx root on the player.
							FxRoot.PlayFromResource( effect.effectVfx, new FxParams( source, this ) );
						}
					}
				}
			}

		}

		public void PresentDefyDeath()
		{
		}

		//
		// Burn a card
		//
		public void Burn(Card card, bool isCardEphemeral)
		{
			// Runs in order: refresh burn buttons, prepare the card, take it out of the hand,
			// notify the mana bar, delay the next hand selection, then burn the card.
			if(
				XDebug.Verify(	Hand != null ) )
			{
				Hand.UpdateBurnButtons();
				card.PrepareToCastOrBurn();
				Hand.Remove( card );
			}

			ManaBar.OnBurned( card );
			Hand.SetSelectionDelay( GameDatabase.Instance.uiData.SelectionDelayAfterBurn );
			card.Burn( isCardEphemeral );
		}

		//
		// Show predictive mana update
		//
		public void ShowPredictiveManaUpdate( ManaBarBase.RefreshCause refreshCause, int[] mana, int[] manaTemporary, int[] manaGems)
		{
			// Only the mana bar is updated. The stored arrays stay untouched, so Validate and
			// castability are unaffected by a prediction.
			if( ManaBar != null )
			{
				ManaBar.UpdateMana( refreshCause, manaGems, mana, manaTemporary );
			}
		}

		//
		// Update the player's mana
		//
		public void UpdateMana(ManaBarBase.RefreshCause refreshCause, int[] mana, int[] manaTemporary, int[] manaGems)
		{
			// Lengths must match the arrays from Init. Arrays are stored by reference, a null mana
			// or gem array keeps the previous one, and manaTemporary is always replaced, even with
			// null.
			if(
				!XDebug.Verify(	mana.Length == this.mana.Length )
				|| !XDebug.Verify(	manaGems.Length == this.manaGems.Length ) )
			{
				return;
			}

			if( mana != null )
				this.mana = mana;

			this.manaTemporary = manaTemporary;
			
			if( manaGems != null )
				this.manaGems = manaGems;

			UpdateOnManaChanged( refreshCause );
		}

		//
		// Spend mana
		//
		public void PayManaCost(int[] mana, int[] manaTemporary)
		{
			// Only current and temporary mana change when paying; gems stay as they were.
			if(
				!XDebug.Verify(	mana.Length == this.mana.Length ) )
			{
				return;
			}

			this.mana = mana;
			this.manaTemporary = manaTemporary;

			UpdateOnManaChanged( ManaBarBase.RefreshCause.PayCost );
		}

		//
		// Update UI that needs to be updated when our mana changes
		//
		private void UpdateOnManaChanged( ManaBarBase.RefreshCause refreshCause )
		{
			// Refreshes the mana bar, then the creature, modifier and power indicators, then the
			// card displays. RefreshDisplay refreshes power and modifier indicators a second time.
			if( ManaBar != null )
			{
				ManaBar.UpdateMana( refreshCause, manaGems, mana, manaTemporary );
			}
			UpdateCreatureActionIndicators();
			UpdatePlayerModifierActionIndicators();
			UpdatePowerActionIndicators();
			RefreshDisplay();
		}

		//
		// Refresh display of all scard objects in the hand
		//
		public void RefreshDisplay()
		{
			// Updates castable highlights and card text in every zone that exists, since costs and
			// text can depend on mana.
			if( Hand != null )
			{
				
				Hand.UpdateCastableHighlights();
				Hand.RefreshCardText();
			}

			if( Library != null )
			{
				Library.RefreshCardText();
			}

			if( Graveyard != null )
			{
				Graveyard.RefreshCardText();
			}

			if( Power != null )
			{
				Power.UpdateActionIndicators();
			}

			UpdatePlayerModifierActionIndicators();
		}

		public bool CanAddManaGem
		{
			get { return GameController.Instance.SGame.GetPlayer( Index ).CanAddManaGem; }
		}

		//
		// CanBurn
		//
		public bool CanBurn
		{
			// Requires the burn action to be available. It is then true when a gem can be added,
			// or when the game-state hand holds a burnable card whose burn type is Clear.
			get
			{
				SPlayer splayer = GameController.Instance.SGame.GetPlayer(Index);

				if(!splayer.IsBurnActionAvailable)
				{
					return false;
				}

				if( splayer.CanAddManaGem )
				{
					return true;
				}

				foreach( SCard c in splayer.hand )
				{
					if( c.IsBurnable && c.CardData.burn == ManaType.Clear)
					{
						return true;
					}
				}

				return false;
			}
			
		}

		/// <summary>
		/// Spectators never see hidden info, even their own view's. Otherwise a player sees only
		/// their own index.
		/// </summary>
		public bool CanSeeHiddenInfoFrom(int index)
		{
			// Spectators always have to play by watcher rules.  Play-by-play feeds to spectators get sent
			// the plan you while you're viewing it, which includes hidden info like your own hand.  We
			// don't want a spectator peeking at this info, so handle this case specifically.
			if( GameController.IsInstantiated && GameController.Instance.IsSpectator )
			{
				return false;
			}

			return Index == index;
		}

		//
		// Turn on/off AI
		// Used for testing only.
		//
		public void EnableAiOnLocalPlayer(bool enable)
		{
			// Acts only for a local player whose flag actually changes, and keeps the game-state
			// player's IsAi in step with this one.
			if( this.IsAi != enable && this.IsLocal )
			{
				this.IsAi = enable;
				GameController.Instance.SGame.GetPlayer( this.Index ).IsAi = enable;

				// Keep record settings in sync with game settings.
				GameController.Instance.NotifySettingsChange();
			}
		}

		public AI AI { get; private set; }

		private void OnDestroy()
		{
			// Unregisters by IID so the controller no longer resolves this player after
			// destruction.
			GameController.RemoveEntity( Iid );
		}

		public int Index
		{
			get { return index; }
		}

		/// <summary>
		/// Gets the handler for when the game begins. Players use this to track when their turn begins.
		/// </summary>
		/// <param name="resume"></param>
		public void OnBeginPlayPhase( bool resume )
		{
			// On resume the end-turn stage is restored from the game state; a fresh phase starts
			// at None. The turn indicator uses AutoDestroyOnEnd false so it stays until
			// OnEndPlayPhase stops it.
			if( resume )
			{
				this.EndTurnStage = GameController.Instance.SGame.GetPlayer( Index ).EndTurnStage;
			}
			else
			{
				this.EndTurnStage = EndTurnStage.None;
			}

			if( TurnIndicatorFx != null && IsCurrentTurn )
			{
				FxParams fxParams = new FxParams( this );
				fxParams.AutoDestroyOnEnd = false;
				TurnIndicatorFx.StartFx( fxParams );
			}

			UpdatePlayerModifierActionIndicators();
		}

		/// <summary>
		/// Returns the graveyard's animation time, or 0 when there is no graveyard. The default
		/// time of -1 is passed straight to Graveyard.Add.
		/// </summary>
		public float AddCardToGraveyard(Card card, bool refreshText = true, float time = -1)
		{
			if(
				!XDebug.Verify(	Graveyard != null ) )
			{
				return 0f;
			}

			float deltaTime = Graveyard.Add(card, time);
			if( refreshText )
			{
				GameController.Instance.RefreshDisplay();
			}	

			return deltaTime;
		}

		/// <summary>
		/// A card being dragged is dropped from the hand's drag first, then its highlight is
		/// refreshed before it moves to the graveyard.
		/// </summary>
		public void Discard(Card card)
		{
			if(
				!XDebug.Verify(	card != null ) )
			{
				return;
			}

			if( card.Dragging )
			{
				Hand.CancelDragCard();
			}
			card.UpdateCastableHighlight();

			AddCardToGraveyard(card);
		}

		/// <summary>
		/// Perform the end turn action at the given stage.
		/// </summary>
		private void performEndTurn( EndTurnStage stage )
		{
			// Stages only advance. At Ready, asking for Ready again sends nothing, while asking
			// for Hard sends a new end-turn action. The stage is stored before the action is
			// performed.
			if(
				!XDebug.Verify(	stage >= EndTurnStage.Ready ) )
			{
				return;
			}

			if( (int)EndTurnStage >= (int)stage )
			{
				return;
			}

			this.EndTurnStage = stage;
			GamePerformer.Instance.Perform( this, GameAction.BuildEndTurn( this, stage ) );
		}

		public void OnEndPlayPhase()
		{
			// Important that this turn off before hand, since hand listens for this and in one spot that'll reset the
			// selection and then raise the event anyway.
			this.EndTurnStage = EndTurnStage.None;

			// Stopped with false, matching the indicator that OnBeginPlayPhase started with
			// AutoDestroyOnEnd off.
			if( TurnIndicatorFx != null )
			{
				// Turn off "It's your turn".
				TurnIndicatorFx.StopFx( false );
			}

			UpdatePlayerModifierActionIndicators();
		}

		/// <summary>
		/// Begin a decision timer
		/// </summary>
		/// <param name="timerValue"></param>
		public void SetDecisionTimer(float timerValue)
		{
			// Restarts the timer with onDecisionTimer as its expiry callback.
			if(
				XDebug.Verify(	decisionTimer != null ) )
			{
				decisionTimer.SetTimer( timerValue, onDecisionTimer );
			}
		}

		/// <summary>
		/// Handler for when the decision timer elapses. Currently we just automatically end the
		/// decision making.
		/// </summary>
		private void onDecisionTimer()
		{
			// Expiry is ignored unless the game is valid, running and live. Only the local player
			// then sends a forced decision for its game-state player.
			if( !GameController.IsGameValid
				|| !GameController.Instance.SGame.IsGameOn
				|| !GameRecorder.IsLive )
			{
				return;
			}

			if(IsLocal)
			{
				SPlayer localPlayer = GameController.Instance.SGame.GetPlayer(Index);
				GamePerformer.Instance.Perform(this, GameAction.BuildForceDecision(localPlayer), true, false);
			}
		}

		/// <summary>
		/// Cancel an active decision timer, if any.
		/// </summary>
		public void CancelDecisionTimer()
		{
			if(
				XDebug.Verify(	decisionTimer != null ) )
			{
				decisionTimer.CancelTimer();
			}
		}

		//
		// Display an emote
		//
		public void Emote( string emote, System.Action callback = null )
		{
			// The display time and font size are derived from the text, and the default color and
			// font are used.
			float displaySec = CalculateEmoteDisplaySec( emote );
			float fontSize = CalculateEmoteFontSize( emote );

			Emote( emote, displaySec, GameDatabase.Instance.uiData.EmoteDisplayFadeSec, fontSize, Color.white, null, callback );
		}

		public void Emote( string emote, float displayTime, float displayInc, Color32 color, string font, float fontSize, System.Action callback = null )
		{
			if(
				XDebug.Verify(	!string.IsNullOrEmpty( emote ) ) )
			{
				// The display time is stretched by length. For example, displayTime 2 with
				// displayInc 0.1 gives 3 seconds for a 30-character emote.
				float emoteDisplaySec = XMath.Max( displayTime, emote.Length * displayInc );
				Emote( emote, emoteDisplaySec, GameDatabase.Instance.uiData.EmoteDisplayFadeSec, fontSize, color, font, callback );
			}
		}

		/// <summary>
		/// Emote, but the front-end determines the size of the font.
		/// </summary>
		public void EmoteSpecificSize( string emote, float fontSize, System.Action callback = null )
		{
			// Only the display time is derived here; the font size comes from the caller.
			float displaySec = CalculateEmoteDisplaySec( emote );

			Emote( emote, displaySec, GameDatabase.Instance.uiData.EmoteDisplayFadeSec, fontSize, Color.white, null, callback );
		}


		public void EmoteSpecificTime( string emote, float displaySec, float fadeSec, System.Action callback = null )
		{
			float fontSize = CalculateEmoteFontSize( emote );

			Emote( emote, displaySec, fadeSec, fontSize, Color.white, null, callback );
		}


		/// <summary>
		/// Cancels running animations on both holders, writes the text into the alt panel or the
		/// typogenic text, then fades in, holds and fades out. On completion the holder is hidden
		/// and the callback runs.
		/// </summary>
		public void Emote( string emote, float displaySec, float fadeSec, float fontSize, Color32 color, string emoteFont = null, System.Action callback = null )
		{
			AnimPath.Cancel( EmoteText.gameObject, true );

			if( AltEmotePanel != null )
			{
				AnimPath.Cancel( AltEmotePanel.gameObject, true );
			}

			GameObject emoteHolder = EmoteText.gameObject;
			GameObject emoteTextObj = emoteHolder;

			bool usingAltEmoteRuntimeSource = false;
			// The alt panel is used only when a font name is given and the panel exists. A failed
			// font or panel lookup falls back to the typogenic text.
			if( !string.IsNullOrEmpty( emoteFont ) && AltEmotePanel != null )
			{
				string                      fontPath  = "Fonts/" + emoteFont;
				Font                        font      = GlobalSingleton<AssetBundleLoader>.Instance.Load<Font>( fontPath );
				if(
					XDebug.Verify<string>( font != null,
							"Unable to load font {0}", emoteFont ) )
				{
					RectTransform               panel = AltEmotePanel.RectTransform;
					Text                        text  = AltEmotePanel.GetComponentInChildren<Text>();
					if(
						XDebug.Verify( panel != null && text != null ) )
					{
						emoteHolder = AltEmotePanel.gameObject;
						emoteTextObj = text.gameObject;
						text.font = font;
						text.fontSize = (int) fontSize;
						text.text = emote;

						// The text rectangle gets the measured extents plus 10 units of width, and
						// the panel adds AltEmotePadding on top of that.
						Vector2 dim = UITextUtility.GetTextExtents( text, emote, EmoteControl.AltEmoteExtents ) + new Vector3( 10, 0 );
						text.rectTransform.sizeDelta = dim;
						panel.sizeDelta = dim + EmoteControl.AltEmotePadding;
						
						usingAltEmoteRuntimeSource = true;
						AltEmotePanel.Show(false);
					}
				}
			}

			emoteHolder.SetActive( true );

			if( !usingAltEmoteRuntimeSource )
			{
				EmoteText.Text = emote;
				EmoteText.Size = fontSize;
			}

			// Passing Color.white selects the configured EmoteTextColor instead of white.
			Color32 on = GameDatabase.Instance.uiData.EmoteTextColor;
			if( color != Color.white )
			{
				on = color;
			}

			// The fade-out target is the same color with alpha 0.
			Color32 off = on;
			off.a = 0;

			List<AnimPath.Node> nodes = new List<AnimPath.Node>();
			// With displaySec 4 and fadeSec 0.5 the node times are 0.5, 4.5 and 5. When fadeSec is
			// not below displaySec, the first node is left out.
			if( fadeSec < displaySec )
			{
				nodes.Add( new AnimPath.Node( on, emoteTextObj.transform.localScale, fadeSec ) );
			}

			nodes.Add( new AnimPath.Node( on,  emoteTextObj.transform.localScale, displaySec + fadeSec ) );
			nodes.Add( new AnimPath.Node( off, emoteTextObj.transform.localScale, displaySec + (fadeSec * 2F) ) );
			AnimPath.Animate( emoteTextObj, nodes,
				delegate()
				{
					emoteHolder.SetActive( false );
					if( callback != null )
					{
						callback();
					}
				}
			);

			emoteHolder.SetActive( true );
		}

		/// <summary>
		/// Mathf.Max raises the time to at least the configured minimum value, so shorter strings
		/// still display for that long. For example, with a minimum of 4 and 0.1 per character, a
		/// 60-character emote gets 6 seconds and a 20-character emote gets 4.
		/// </summary>
		public static float CalculateEmoteDisplaySec( string emote )
		{
			return Mathf.Max( GameDatabase.Instance.uiData.EmoteDisplaySecMinimum, emote.Length * GameDatabase.Instance.uiData.EmoteDisplaySecPerCharacter );
		}

		/// <summary>
		/// The text is measured at IntialFontSize and then restored. The size shrinks only when the
		/// measured text would cross the viewport edge. Otherwise IntialFontSize is returned, not
		/// the scene's size, and 1 is returned when the emote parts are missing.
		/// </summary>
		private float CalculateEmoteFontSize( string emote )
		{
			if(
				!XDebug.Verify(	( EmoteControl != null ) && ( EmoteText != null ) ) )
			{
				return 1.0f;
			}

			// The "on" font size is the font size of the emote text in the scene.
			float onFontSize = EmoteText.Size;

			// Measure what the size the string will be if we set it to IntialFontSize.
			string oldText = EmoteText.Text;

			EmoteText.Text = emote;
			EmoteText.Size = EmoteControl.IntialFontSize;

			float emoteTextHeight;
			float emoteTextWidth;
			EmoteText.ComputeTypogenicTextSize( out emoteTextHeight, out emoteTextWidth );

			EmoteText.Size = onFontSize;
			EmoteText.Text = oldText;

			// Will the text go off the edge of the screen?
			Camera cam = Camera.main;
			Vector3 posViewport = cam.WorldToViewportPoint( EmoteText.transform.position );
			float onSizeMultiplier;
			// Center alignment splits the width evenly on both sides, Left extends only rightward
			// and Right only leftward. Other alignments are never shrunk.
			switch( EmoteText.Alignment )
			{
				case TTextAlignment.Center:
				{
					float halfWidth = emoteTextWidth / 2;
					onSizeMultiplier = GetEmoteTextSizeMultiplierInViewport( cam, posViewport.x, halfWidth, halfWidth );
					break;
				}

				case TTextAlignment.Left:
				{
					onSizeMultiplier = GetEmoteTextSizeMultiplierInViewport( cam, posViewport.x, 0, emoteTextWidth );
					break;
				}

				case TTextAlignment.Right:
				{
					onSizeMultiplier = GetEmoteTextSizeMultiplierInViewport( cam, posViewport.x, emoteTextWidth, 0 );
					break;
				}

				default:
				{
					onSizeMultiplier = 1.0f;
					break;
				}

			}

			// Sending a font size is optional - make the front-end use the font size in the scene if the message did not specify.
			float newFontSize = EmoteControl.IntialFontSize;
			if( onSizeMultiplier < 1.0f )
			{
				newFontSize *= onSizeMultiplier;
			}

			return newFontSize;
		}

		/// <summary>
		/// Each side's ratio is the free viewport space divided by the space the text needs. For
		/// text at x 0.8 whose right edge projects to 1.2, that is 0.2 / 0.4 = 0.5, halving the
		/// size. A zero-width side yields 100, so it never limits the result.
		/// </summary>
		private float GetEmoteTextSizeMultiplierInViewport( Camera camera, float emoteTextViewportPosition, float leftWidth, float rightWidth )
		{
			Vector3 rightMove = Vector3.right * rightWidth;
			rightMove.Scale( EmoteText.transform.lossyScale );
			Vector3 rightPosition = camera.WorldToViewportPoint( EmoteText.transform.position + rightMove );
			float rightSize = 0;
			if( Mathf.Approximately( rightPosition.x - emoteTextViewportPosition, 0 ) )
			{
				rightSize = 100;
			}
			else
			{
				rightSize = (1 - emoteTextViewportPosition) / (rightPosition.x - emoteTextViewportPosition);
			}

			Vector3 leftMove = Vector3.left * leftWidth;
			leftMove.Scale( EmoteText.transform.lossyScale );
			Vector3 leftPosition = camera.WorldToViewportPoint( EmoteText.transform.position + leftMove );
			float leftSize = 0;
			if( Mathf.Approximately( emoteTextViewportPosition - leftPosition.x, 0 ) )
			{
				leftSize = 100;
			}
			else
			{
				leftSize = emoteTextViewportPosition / (emoteTextViewportPosition - leftPosition.x);
			}

			return Mathf.Min( rightSize, leftSize );
		}

		/// <summary>
		/// Create a card in the air, such as when drawing cards.
		/// </summary>
		/// <param name="carddata"></param>
		public Card InstantiateCardInAir( CardData carddata )
		{
			// The new card starts at AddToHandTarget's position and rotation, which Init must have
			// found.
			Card card = BrisaTec.Ccg.Card.Instantiate( carddata );
			if(
				!XDebug.Verify(	card != null ) )
			{
				return null;
			}

			card.transform.position = this.AddToHandTarget.position;
			card.transform.rotation = this.AddToHandTarget.rotation;

			return card;

		}

		public void OnBeginDragCreature( Creature creature )
		{
			// Lanes get the drag first, then the shield target, then the shield highlight lane is
			// chosen.
			this.Team.Lanes.OnBeginDragCreature( creature );
			this.PlayerShieldTarget.OnBeginDragCreature( creature );

			TryEnableAttackPlayerShieldHighlights( creature );
		}

		public void OnDragCreature( Creature creature )
		{
			this.PlayerShieldTarget.OnDragCreature( creature );
		}

		public void TryEnableAttackPlayerShieldHighlights( Creature creature )
		{
			// Tries the creature's own lane, then the lane below, then the lane above, and stops
			// at the first one that allows attacking this player. The empty body exists only to
			// end the chain.
			if( !TryEnableAttackPlayerShieldHighlights( creature, creature.Lane )       )
			if( !TryEnableAttackPlayerShieldHighlights( creature, creature.Lane - 1 )   )
			if( !TryEnableAttackPlayerShieldHighlights( creature, creature.Lane + 1 ) ) {}
		}

		private bool TryEnableAttackPlayerShieldHighlights( Creature creature, int lane )
		{
			if( creature.CanAttackPlayerThroughLane( this.Index, lane ) )
			{
				// The chosen lane is stored on the shield target;
				// DisableAttackPlayerShieldHighlights resets it to -1.
				this.PlayerShieldTarget.AttackViaLaneIndex = lane;
				return true;
			}
			return false;
		}

		public void DisableAttackPlayerShieldHighlights()
		{
			this.PlayerShieldTarget.AttackViaLaneIndex = -1;
			this.PlayerShieldTarget.ShowTargetingHighlight( false );
			this.PlayerShieldTarget.ShowTargetedHighlight( false );
		}

		public void OnEndDragCreature( Creature creature )
		{
			this.Team.Lanes.OnEndDragCreature( creature );
			this.PlayerShieldTarget.OnEndDragCreature( creature );

			DisableAttackPlayerShieldHighlights();
		}

		/// <summary>
		/// The shield highlight is set up only when the lanes accept the targeting.
		/// </summary>
		public bool TryCreatureActionTargeting( Creature creature )
		{
			if( this.Team.Lanes.TryCreatureActionTargeting( creature ) )
			{
				TryEnableAttackPlayerShieldHighlights( creature );
				return true;
			}
			return false;
		}

		public Dictionary<Card, ActionTarget> LibraryCardTargets
		{
			get { return libraryCardTargets; }

			set { libraryCardTargets = value; }
		}

		[NonSerialized]
		private Dictionary<Card, ActionTarget> libraryCardTargets;
		
		/// <summary>
		/// Each pending library card is animated back to the top of its owner's library, and the
		/// map is cleared even when it was already null.
		/// </summary>
		public void TryCleanupLibraryCardTargets()
		{
			if( LibraryCardTargets != null )
			{
				foreach( Card card in LibraryCardTargets.Keys )
				{
					card.Owner.Library.AnimateAddCardTop( card, GameDatabase.Instance.uiData.UnzoomTime );
				}
			}
			LibraryCardTargets = null;
		}

		public void EndCreatureActionTargeting( Creature creature )
		{
			this.Team.Lanes.EndCreatureActionTargeting( creature );
		}

		public int OnSelectCreature( Creature creature )
		{
			return this.Team.Lanes.OnSelectCreature( creature );
		}

		public void OnUnselectCreature( Creature creature )
		{
			this.Team.Lanes.OnUnselectCreature( creature );
		}

		public void GetLaneIndexes( out int minLane, out int maxLane )
		{
			GameController.Instance.SGame.GetPlayer( Index ).GetLaneIndexes( out minLane, out maxLane );
		}

		/// <summary>
		/// An index outside the player's lane range is reported only, and the team lookup still
		/// happens.
		/// </summary>
		public Lane GetLaneByIndex( int index )
		{
			if(
				!XDebug.Verify(	Team != null ) )
			{
				return null;
			}

			int minLane;
			int maxLane;
			GetLaneIndexes( out minLane, out maxLane );
			XDebug.Verify( index >= minLane && !(index > maxLane) );
			return Team.GetLaneByIndex( index );
		}

		/// <summary>
		/// The range is inclusive and recomputed on each enumeration because the iterator runs
		/// lazily.
		/// </summary>
		public IEnumerable<Lane> Lanes
		{
			get
			{
				int minLane;
				int maxLane;
				GetLaneIndexes( out minLane, out maxLane );
				var team = Team;
				for( int i = minLane; i <= maxLane; ++i )
				{
					yield return team.GetLaneByIndex(i);
				}
			}
		}

		/// <summary>
		/// Empty lanes are skipped, so the count can be below the number of lanes.
		/// </summary>
		public IEnumerable<Creature> Creatures
		{
			get
			{
				int minLane, maxLane;
				GetLaneIndexes(out minLane, out maxLane);
				for( int i = minLane; i <= maxLane; ++i )
				{
					var c = Team.GetCreatureInLaneByIndex(i);
					if (c != null) yield return c;
				}
			}
		}

		public void UpdateCreatureActionIndicators()
		{
			foreach( Creature creature in Creatures )
			{
				creature.UpdateActionIndicators();
			}
		}

		/// <summary>
		/// Only the top modifier of each slot is updated; stacked ones are not visited.
		/// </summary>
		public void UpdatePlayerModifierActionIndicators()
		{
			for( int i = 0; i < PlayerModifiers.Length; ++i )
			{
				PlayerModifier playerModifier = PlayerModifiers[i];
				if( playerModifier != null )
				{
					playerModifier.UpdateActionIndicators();
				}
			}
		}

		public void UpdatePowerActionIndicators()
		{
			if( Power != null )
			{
				Power.UpdateActionIndicators();
			}
		}

		/// <summary>
		/// Put the given creature into one of the player's lanes.
		/// </summary>
		public void AddCreatureToLane( Creature creature, Lane lane, int laneLine, bool move = true )
		{
			// Records the previous lane before switching. With move false the current transform is
			// kept, while parenting, effects and lane line still update.
			creature.transform.SetParent(lane.transform);

			creature.previousLane = creature.lane;
			creature.lane = lane;
			creature.UpdatePersistentFx();
			creature.UpdateLaneLine();

			if(move)
			{
				Vector3 laneMove;
				Quaternion laneRotate;
				Vector3 scale;
				lane.GetCreaturePosition(out laneMove, out laneRotate, out scale, laneLine);

				creature.transform.position = laneMove;
				creature.transform.rotation = laneRotate;
				creature.transform.localScale = scale;

				// The health and power labels get their local rotation reset after the creature is
				// rotated into the lane.
				creature.HealthText.transform.localRotation = Quaternion.identity;
				creature.PowerText.transform.localRotation = Quaternion.identity;
			}

			UpdateCreatureActionIndicators();
			UpdatePlayerModifierActionIndicators();
			GameController.Instance.RefreshDisplay();
		}

		public void RemoveCreatureFromLane(Creature creature)
		{
			// previousLane changes only when the creature was actually in a lane. The creature is
			// always detached to the scene root.
			if(creature.lane != null)
			{
				creature.previousLane = creature.lane;
				creature.lane = null;
				creature.UpdatePersistentFx();
			}

			creature.transform.SetParent(null);

			UpdateCreatureActionIndicators();
			UpdatePlayerModifierActionIndicators();
		}

		public void AddEnchantmentToLane( LaneEnchantment enchantment, Lane lane )
		{
			// Unlike creatures, enchantments are always moved to the lane's enchantment position.
			enchantment.transform.SetParent( lane.transform );

			enchantment.previousLane = enchantment.lane;
			enchantment.lane = lane;

			Vector3 laneMove;
			Quaternion laneRotate;
			Vector3 scale;
			lane.GetEnchantmentPosition( out laneMove, out laneRotate, out scale );

			enchantment.transform.position = laneMove;
			enchantment.transform.rotation = laneRotate;
			enchantment.transform.localScale = scale;

			this.UpdateCreatureActionIndicators();
			this.UpdatePlayerModifierActionIndicators();
		}

		public void RemoveEnchantmentFromLane( LaneEnchantment enchantment )
		{
			enchantment.previousLane = enchantment.lane;
			enchantment.lane = null;

			enchantment.transform.SetParent( null );

			this.UpdateCreatureActionIndicators();
			this.UpdatePlayerModifierActionIndicators();
		}

		public Creature Summon(IID creatureIid, Card card, Lane lane, int laneLine, ushort standardActions, ushort moveActions, SCreature.CreatureFlags flags, Creature.PresentationFlag presentationFlags, int attack, int curHealth, int maxHealth)
		{
			XDebug.Log(
				"{0} summon {1}, new iid {2}",
				this, card.ToString(), creatureIid
			);
			Creature creature = Creature.Instantiate();
			if(
				XDebug.Verify(	( creature != null ) && ( Team != null ) ) )
			{
				// The creature's team index comes from this player's Team. Adding it to the lane
				// also refreshes indicators and the controller display.
				creature.Init(creatureIid, card, Team.TeamIndex, standardActions, moveActions, flags, presentationFlags, attack, curHealth, maxHealth);
				AddCreatureToLane(creature, lane, laneLine);
				creature.UpdateTargetableIfTargeting();

				GameController.Instance.Hints.OnSummon(this, creature);
			}

			return creature;
		}

		public LaneEnchantment Enchant(IID enchantmentIid, Card card, Lane lane)
		{
			XDebug.Log(
				"{0} enchant lane {1} with {2}, new iid {3}",
				this, lane.Index, card.ToString(), enchantmentIid
			);

			LaneEnchantment enchantment = GameObject.Instantiate(GameDatabase.Instance.prefabs.laneEnchantment).GetComponent<LaneEnchantment>();

			// The enchantment is initialised with this player and the lane, then starts its
			// fade-in.
			enchantment.Init(enchantmentIid, card, this, lane);
			enchantment.StartFadeAnimation( true );

			GameController.Instance.Hints.OnEnchant(this, enchantment);

			return enchantment;
		}

		/// <summary>
		/// Flag values combine. A card short on both Clear and another color reports NotEnoughMana
		/// | NotEnoughGems, which is 3.
		/// </summary>
		[Flags]
		public enum ECanPayCastingCost
		{
			CanCast = 0,
			NotEnoughMana = 1,
			NotEnoughGems = 2,
			UnknownError = 4,
		}
		/// <summary>
		/// A card unknown to the game state cannot be paid for; otherwise the game-state player
		/// decides.
		/// </summary>
		public bool CanPayCastingCost(Card card)
		{
			SGame sgame = GameController.Instance.SGame;
			SPlayer splayer = sgame.GetPlayer(Index);
			SCard scard = sgame.GetEntity<SCard>(card.Iid);
			if( scard == null )
			{
				return false;
			}

			return splayer.CanPayCastingCost( scard );
		}
		/// <summary>
		/// Each mana type sums current and temporary mana. A Clear shortfall sets NotEnoughMana and
		/// any other color sets NotEnoughGems, so one check can report both.
		/// </summary>
		public ECanPayCastingCost CanPayCastingCostSpecific(Card card)
		{
			SGame sgame = GameController.Instance.SGame;
			SPlayer splayer = sgame.GetPlayer( Index );
			SCard scard = sgame.GetEntity<SCard>( card.Iid );
			if( scard == null )
			{
				return ECanPayCastingCost.UnknownError;
			}

			ECanPayCastingCost ret = ECanPayCastingCost.CanCast;
			for( ManaType i = 0; i < ManaType.Count; ++i )
			{
				int splayerTotalMana = splayer.mana[(int)i];
				if( splayer.ManaTemporary != null )
				{
					splayerTotalMana += splayer.ManaTemporary[(int)i];
				}
				int requiredMana = scard.GetCastingCost( i );
				if( requiredMana > splayerTotalMana )
				{
					ret |= ((i == ManaType.Clear) ? ECanPayCastingCost.NotEnoughMana : ECanPayCastingCost.NotEnoughGems);
				}
			}

			return ret;
		}

		/// <summary>
		/// Stealth shows the unknown text first, then a death symbol. Otherwise the health
		/// difference is shown: +2 for a gain, -3 for a loss, and nothing for zero.
		/// </summary>
		public void ShowCombatPreview(SPlayer before, SPlayer after, bool stealthCreatureExists)
		{
			if( stealthCreatureExists )
			{
				ShowCombatPreviewText( Localization.Get( "CombatPreviewUnknown" ) );
			}
			else if(after.IsAlive == false)
			{
				ShowCombatPreviewSymbol(GameDatabase.Instance.uiData.Death);
			}
			else
			{
				int diff = after.CurHealth - before.CurHealth;
				if(diff != 0)
				{
					ShowCombatPreviewText(diff > 0 ? "+" + diff : diff.ToString() );
				}
			}
		}

		[NonSerialized]
		private MeshRenderer combatPreviewSymbol;

		[NonSerialized]
		private TypogenicText combatPreviewText;

		/// <summary>
		/// Holds the frame of the last HideCombatPreview. A preview shown again in that same frame
		/// skips its toggle animation.
		/// </summary>
		[NonSerialized]
		private int combatPreviewDisableFrame;

		private void ShowCombatPreviewSymbol( Material material )
		{
			bool     skipAnimation = combatPreviewDisableFrame == Time.frameCount;

			// Created lazily under CombatPreviewTarget and reused afterwards; the text object is
			// handled the same way.
			if( combatPreviewSymbol == null )
			{
				combatPreviewSymbol = Instantiate( GameDatabase.Instance.prefabs.CombatPreviewSymbol, CombatPreviewTarget, false );
			}

			// The layer and sorting layer follow the portrait, so the preview draws above the
			// overlay when the portrait does.
			bool                    isAboveOverlay = Portrait != null && Portrait.IsAboveOverlay;
			combatPreviewSymbol.gameObject.layer   = isAboveOverlay ? Layers.AboveOverlay : Layers.Default;
			combatPreviewSymbol.sortingLayerName   = isAboveOverlay ? "AboveOverlay" : "ScreenCanvas";
			combatPreviewSymbol.material           = material;

			LerpToggleMesh lerpToggle = combatPreviewSymbol.GetComponent<LerpToggleMesh>();
			LerpToggle.TryEnable( lerpToggle, true, !skipAnimation );
			combatPreviewSymbol.gameObject.SetActive( true );
		}

		private void ShowCombatPreviewText( string text )
		{
			bool     skipAnimation = combatPreviewDisableFrame == Time.frameCount;

			if( combatPreviewText == null )
			{
				combatPreviewText = Instantiate( GameDatabase.Instance.prefabs.CombatPreviewText, CombatPreviewTarget, false );
			}
			combatPreviewText.Text = text;

			// Vertically align the + text.
			float extentHeight;
			float extentWidth;
			combatPreviewText.ComputeTypogenicTextSize( out extentHeight, out extentWidth );
			// The text is raised by half its measured height to keep it vertically centered.
			combatPreviewText.transform.localPosition = new Vector3( combatPreviewText.transform.localPosition.x, extentHeight / 2, combatPreviewText.transform.localPosition.z );

			bool                isAboveOverlay = Portrait != null && Portrait.IsAboveOverlay;
			combatPreviewText.gameObject.layer = isAboveOverlay ? Layers.AboveOverlay : Layers.Default;
				combatPreviewText.gameObject.GetComponent<MeshRenderer>().sortingLayerName
					= isAboveOverlay
					? "AboveOverlay"
					: "ScreenCanvas";

			combatPreviewText.gameObject.SetActive( true );

			LerpToggleTypogenic toggle = combatPreviewText.GetComponent<LerpToggleTypogenic>();
			LerpToggle.TryEnable( toggle, true, !skipAnimation );

		}

		public void HideCombatPreview()
		{
			combatPreviewText.SetActiveIfNotNull( false );
			combatPreviewSymbol.SetActiveIfNotNull( false );

			combatPreviewDisableFrame = Time.frameCount;
		}
		
		/// <summary>
		/// The stage must be at least Ready. The request is sent only for a local player, in a
		/// valid game, on its own turn, and only while its stage is still None.
		/// </summary>
		public void EndTurn( EndTurnStage stage = EndTurnStage.Ready )
		{
			// Do not normally end turn on Wait.  Server is waiting on us for more info
			if(
				!XDebug.Verify( stage >= EndTurnStage.Ready ) )
			{
				return;
			}

			//Check if local (because turn may auto-skip), then make sure the game is still live
			//Then check if the turn is still ours, because sometimes it might actually be UI mistake.
			if( !IsLocal
				|| !GameController.IsGameValid
				|| !GameController.Instance.SGame.IsPlayersTurn( Index )
				|| EndTurnStage != EndTurnStage.None )
			{
				return;
			}

			// With no more than MinimumDiscardTime left, a stage below Hard is raised to Hard.
			if( stage < EndTurnStage.Hard
				&& !( GameController.Instance.GetTurnTimeRemaining() > GameDatabase.UiData.MinimumDiscardTime ) )
			{
				// Not really ready, but next message will arrive soon to change status
				stage = EndTurnStage.Hard;
			}

			performEndTurn( stage );
		}

		public void EndTurnAll()
		{
			if( !GameRecorder.IsLive
				|| !IsLocal
				|| !GameController.IsGameValid
				|| !GameController.Instance.SGame.IsPlayersTurn( Index ) )
			{
				return;
			}

			// The excess is measured on the game-state hand; for example, 12 cards against a
			// maximum of 10 means 2 discards.
			int discardCount = GameController.Instance.SGame.GetPlayer( Index ).HandCount - HandCountMax;
			bool timerHasRoom = GameController.Instance.GetTurnTimeRemaining() > GameDatabase.UiData.MinimumDiscardTime;

			// No excess, or too little time, ends the turn hard. An AI player with excess does
			// nothing here.
			if( discardCount <= 0 || !timerHasRoom )
			{
				performEndTurn( EndTurnStage.Hard );
			}
			else if( !IsAi )
			{
				beginDiscardCardWheel( discardCount );
			}
		}
		
		/// <summary>
		/// Returns early if the wheel is already open. Otherwise the wheel is set to require
		/// exactly discardCount cards, and its close handlers discard and end the turn.
		/// </summary>
		private void beginDiscardCardWheel( int discardCount )
		{
			CardWheel cardWheel = GameController.Instance.CardWheel;
			if(
				!XDebug.Verify( cardWheel != null )
				|| !cardWheel.Inactive )
			{
				XDebug.Log( "Abort discard: card wheel is active" );
				return;
			}

			cardWheel.Cancel();
			cardWheel.ClearValues();
			
			// The front player drives the wheel when the hand allows interaction; otherwise this
			// player does.
			cardWheel.ControllingPlayer = Hand.IsInteractionAllowed ? GameController.Instance.FrontPlayer : this;
			cardWheel.ControlFlags = CardWheelControlFlags.Custom0;
			// Four-player games turn off overlay-click cancelling and add no Cancel control;
			// two-player games add a Cancel control.
			if( GameController.Instance.IsFourPlayer )
			{
				cardWheel.OverlayClickCancels = false;
			}
			else
			{
				cardWheel.ControlFlags |= CardWheelControlFlags.Cancel;
			}

			var validator = new SelectionCountValidator( cardWheel, discardCount, discardCount );


			if( discardCount == 1 )
			{
				cardWheel.TargetingMode = TargetingMode.Single;
				cardWheel.TitleTextLocalized = Localization.Get( "MaxHandSizeDiscardCard" );
				cardWheel.Custom0Button.Text = Localization.Get( "Discard" );
			}
			else
			{
				cardWheel.TitleTextLocalized = String.Format( Localization.Get( "MaxHandSizeDiscardCards" ), discardCount );

				EventHandler<CardWheelSelectionChangedArgs> discardButtonUpdater = ( sender, args ) =>
				{
					cardWheel.Custom0Button.Text = String.Format( Localization.Get( "DiscardN" ), cardWheel.InternalSelectedCardCount );
				};

				cardWheel.TargetingMode = TargetingMode.Toggle;
				discardButtonUpdater( null, null );
				cardWheel.SelectionChanged += discardButtonUpdater;

				// Further picks are refused with a message once the validator reports it cannot
				// add more.
				cardWheel.CanTarget = card =>
				{
					return validator.CanAdd ? null : Localization.Get( "MaxCardsSelected" );
				};
				// The button-text handler is detached when the wheel closes.
				cardWheel.OnClose += ( sender, args ) =>
				{
					cardWheel.SelectionChanged -= discardButtonUpdater;
				};
			}

			// Discard is enabled only while the validator is satisfied, and each validity change
			// tells the wheel to re-check.
			cardWheel.IsCustom0Valid = () => { return validator.IsValid; };
			validator.IsValidChanged +=
				( sender, args ) =>
				{
					cardWheel.OnCustom0ValidatorChanged();
				};

			cardWheel.OnClose += onEndDiscardCardWheel;
			cardWheel.OnClose +=
				( sender, args ) =>
				{
					validator.Dispose();
				};
			cardWheel.Show( CardWheelType.EndOfTurnDiscard, Hand, Hand );
		}

		/// <summary>
		/// A cancel with time left takes back the end-turn stage and returns the cards to the hand.
		/// Any other close, including a cancel with too little time, discards the selected cards
		/// and ends the turn hard.
		/// </summary>
		private void onEndDiscardCardWheel( object cardWheelUntyped, CardWheel.SelectionEventArgs args )
		{
			var cardWheel = cardWheelUntyped as CardWheel;
			if(
				!XDebug.Verify( cardWheel != null ) )
			{
				return;
			}

			if( ( args.SelectionControlFlags & CardWheelControlFlags.Cancel ) != 0
				&& GameController.Instance.GetTurnTimeRemaining() > GameDatabase.UiData.MinimumDiscardTime )
			{
				CancelEndTurnReady();
				cardWheel.RemoveAll( CardState.IdleInHand, true, true );
				return;
			}

			ActionTarget[] actionTargets
				= cardWheel.SelectedCards
					.Cast<IEntity>()
					.ToActionTargetArray();

			GameAction action = GameAction.BuildDiscard( this, actionTargets, true );

			// The wheel's cards are released to the idle hand state before the discard action is
			// performed.
			cardWheel.RemoveAll( CardState.IdleInHand, false, true );

			GamePerformer.Instance.Perform( this, action );
			performEndTurn( EndTurnStage.Hard );
		}
	}
}

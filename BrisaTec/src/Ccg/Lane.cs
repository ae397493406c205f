/*
 * Represents one board lane as a scene entity and turns game targeting state into Animator
 * booleans and previews. It also handles pointer hover, drop and click for creature attacks and
 * moves. Init must run first: it sets team, player, index and iid, hooks the TargetableObject
 * callback, and registers the lane with GameController. Hover paths build a GameAction on a
 * GameActionPreview's copied game and show the result. Drop and click build the same kinds of
 * action on the live SGame and hand them to GamePerformer. The targeting flags are raised by drag
 * and action-menu callbacks or by setTargetState, and the pointer handlers read them to choose
 * which preview to show or hide.
 */
using BrisaTec.Ccg;
using BrisaTec.Util;
using Caldavo;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
	public class Lane : Entity,
		IEntity,
		IPointerEnterHandler,
		IPointerExitHandler,
		IDropHandler,
		IPointerClickHandler
	{
		/// <summary>
		/// Parameter names are hashed once here so each SetBool or SetTrigger call passes an int;
		/// each string must match a parameter in the Animator's controller or the call has no
		/// matching parameter.
		/// </summary>
		private static readonly int AnimatorParamSummonTargeting = Animator.StringToHash("SummonTargeting");
		private static readonly int AnimatorParamSummonThreaten = Animator.StringToHash("SummonThreaten");
		private static readonly int AnimatorParamSummoning = Animator.StringToHash("Summoning");
		private static readonly int AnimatorParamEnchantTargeting = Animator.StringToHash("EnchantTargeting");
		private static readonly int AnimatorParamEnchantThreaten = Animator.StringToHash("EnchantThreaten");
		private static readonly int AnimatorParamEnchanting = Animator.StringToHash("Enchanting");
		private static readonly int AnimatorParamAttackTargeting = Animator.StringToHash("AttackTargeting");
		private static readonly int AnimatorParamAttackThreaten = Animator.StringToHash("AttackThreaten");
		private static readonly int AnimatorParamMoveTargeting = Animator.StringToHash("MoveTargeting");
		private static readonly int AnimatorParamMoveThreaten = Animator.StringToHash("MoveThreaten");
		private static readonly int AnimatorParamShowAttackRange = Animator.StringToHash("ShowAttackRange");

		/// <summary>
		/// Also assigned by Init, and used as the key for GameController.AddEntity and
		/// RemoveEntity, so it must not change between Init and OnDestroy.
		/// </summary>
		public IID iid;

		public Texture2D EnchantmentMask;
		public bool EnchantmentMaskFlipX;
		public GameObject ModalSelectionCanvas;
		public Animator Animator;

		/// <summary>
		/// Only the tooltips on these two fields say where they are used; nothing else in this
		/// class reads PlayerAttackTarget or FxTarget.
		/// </summary>
		[Tooltip("The contact point when attacking the player through this lane.")]
		public Transform PlayerAttackTarget;
		[Tooltip("Minion offset when sitting in this lane.")]
		public Vector3 MinionOffset;
		public Transform FxTarget;

		/// <summary>
		/// Written only by Init. index is this lane's position in its team's lane list and doubles
		/// as the lane number in action targets, shield previews and simulation lookups.
		/// </summary>
		private int teamIndex;
		private int playerIndex;
		private int index;
		/// <summary>
		/// When true, IsLaneController also accepts players allied with the owning player.
		/// </summary>
		private bool shared;

		/// <summary>
		/// Cached copies of the Animator bools; SetAnimatorBool compares against these so the
		/// Animator is written only when a value actually changes.
		/// </summary>
		private bool summonTargeting;
		private bool summonThreaten;
		private bool enchantTargeting;
		private bool enchantThreaten;
		private bool attackTargeting;
		private bool attackThreaten;
		private bool moveTargeting;
		private bool moveThreaten;
		private bool showAttackRange;
		/// <summary>
		/// Created lazily on neighbouring lanes during a trident attack preview, reused while it
		/// exists, and destroyed in HideAttackPreviewOnDefenderOrPlayer.
		/// </summary>
		private TargetingArrowBase tridentAttackArrow;
		#region Entity Prop Overrides
		public override IEntity IEntity { get { return this; } }

		public IID Iid { get { return iid; } }

		public string Desc { get { return string.Format("Lane [Team:{0} Index:{1} IID:{2}]", teamIndex, index, iid); } }

		public int PlayerIdx { get { return playerIndex; } }

		public int TeamIndex { get { return teamIndex; } }

		/// <summary>
		/// A lane never holds a card itself, so these card members return empty values and IEntity
		/// callers see a card-less target.
		/// </summary>
		public bool HasCard { get {return false;}}

		public BaseCard Card { get {return null; } }

		public GUID CardGuid { get {return GUID.Invalid; } }
		
		public CardData CardData { get {return null; } }

		int IEntity.Lane { get { return Index; } }
		
		public SAbilities Abilities {
			get {
				return default(SAbilities);
			} }

		public ActionTarget.Type ActionTargetType
		{
			get { return ActionTarget.Type.Lane; }
		}

		public ActionTarget BuildActionTarget()
		{
			return ActionTarget.BuildLane(teamIndex, index);
		}

		public MonoBehaviour ToMonoBehaviour()
		{
			return this;
		}

		public Transform Transform { get { return transform; } }

		/// <summary>
		/// Returns the RectTransform on ModalSelectionCanvas, or null when the canvas is
		/// unassigned; both failures are also reported through XDebug.Verify.
		/// </summary>
		public RectTransform PointerHitRect
		{
			get
			{
				if (XDebug.Verify(ModalSelectionCanvas != null))
				{
					var ret = ModalSelectionCanvas.GetComponent<RectTransform>();
					XDebug.Verify(ret != null);
					return ret;
				}
				return null;
			}
		}
		#endregion
		public bool SummonTargeting
		{
			get { return summonTargeting; }
			set { SetAnimatorBool(ref summonTargeting, value, AnimatorParamSummonTargeting); }
		}

		public bool SummonThreaten
		{
			get { return summonThreaten; }
			set { SetAnimatorBool(ref summonThreaten, value, AnimatorParamSummonThreaten); }
		}

		public bool EnchantTargeting
		{
			get { return enchantTargeting; }
			set { SetAnimatorBool(ref enchantTargeting, value, AnimatorParamEnchantTargeting); }
		}

		public bool EnchantThreaten
		{
			get { return enchantThreaten; }
			set { SetAnimatorBool(ref enchantThreaten, value, AnimatorParamEnchantThreaten); }
		}

		/// <summary>
		/// Besides the lane animation, this marks the lane's creature as targetable. That call runs
		/// on every set, even when the flag did not change.
		/// </summary>
		public bool AttackTargeting
		{
			get { return attackTargeting; }
			set
			{
				SetAnimatorBool(ref attackTargeting, value, AnimatorParamAttackTargeting);
				var creature = CreatureInLane;
				if (creature != null)
				{
					creature.SetTargetable(value);
				}
			}
		}

		public bool AttackThreaten
		{
			get { return attackThreaten; }
			set { SetAnimatorBool(ref attackThreaten, value, AnimatorParamAttackThreaten); }
		}

		public bool MoveTargeting
		{
			get { return moveTargeting; }
			set { SetAnimatorBool(ref moveTargeting, value, AnimatorParamMoveTargeting); }
		}

		public bool MoveThreaten
		{
			get { return moveThreaten; }
			set { SetAnimatorBool(ref moveThreaten, value, AnimatorParamMoveThreaten); }
		}

		private bool ShowAttackRange
		{
			get { return showAttackRange; }
			set { SetAnimatorBool(ref showAttackRange, value, AnimatorParamShowAttackRange); }
		}

		/// <summary>
		/// Toggles the canvas GameObject directly; unlike PointerHitRect it does not check
		/// ModalSelectionCanvas for null first.
		/// </summary>
		private bool ModalSelectionCanvasEnabled
		{
			get { return ModalSelectionCanvas.activeSelf; }
			set { ModalSelectionCanvas.SetActive(value); }
		}


		public int Index { get { return index; } }

		/// <summary>
		/// Both lookups search child components on every call, so a creature or enchantment belongs
		/// to the lane by being parented under it.
		/// </summary>
		public LaneEnchantment Enchantment { get { return GetComponentInChildren<LaneEnchantment>(); } }

		public Player Player { get { return GameController.GetPlayer(playerIndex); } }

		public Team Team { get { return GameController.GetTeam(teamIndex); } }

		public Creature CreatureInLane { get { return GetComponentInChildren<Creature>(); } }

		public bool IsShared { get { return shared; } }

		/// <summary>
		/// The owner always controls the lane. On a shared lane, any player the GameController
		/// reports as an Ally of the owner also does. A null player fails verification and yields
		/// false.
		/// </summary>
		public bool IsLaneController(Player player)
		{
			if (!XDebug.Verify(player != null))
				return false;
			return (player.Index == playerIndex) || (shared && SceneSingleton<GameController>.Instance.GetRelation(player.Index, playerIndex) == Relation.Ally); 
		}

		/// <summary>
		/// Reads from the SGame it is given rather than the live one, so the same call works on a
		/// preview copy.
		/// </summary>
		public SCreature GetSCreatureInLane(SGame sgame)
		{
			return sgame.teams[teamIndex].GetCreatureFromLane(Index);
		}

		/// <summary>
		/// True when the lane is empty in both view and live simulation, or when the visible
		/// creature's iid resolves to an SCreature. A visible creature with no simulated entity
		/// gives false.
		/// </summary>
		public bool DoesCreatureInLaneMatchSim(SGame simulatedSgame = null)
		{
			var creature = CreatureInLane;
			var sCreature = (creature != null) ? SceneSingleton<GameController>.Instance.SGame.GetEntity<SCreature>(creature.Iid) : null;
			return (creature == null && sCreature == null) || (creature != null && sCreature != null && sCreature.Iid == creature.Iid);
		}

		/// <summary>
		/// Fields are stored before base Init and AddEntity run, so Desc, Iid and lane indices are
		/// already valid when the lane is registered. The TargetableObject callback lets the
		/// targeting system drive setTargetState.
		/// </summary>
		public void Init(int teamIndex, int playerIndex, int index, IID iid, bool shared)
		{
			this.teamIndex = teamIndex;
			this.playerIndex = playerIndex;
			this.index = index;
			this.iid = iid;
			this.shared = shared;
			Init();
			var targetableObject = GetComponent<TargetableObject>();
			if (XDebug.Verify(targetableObject != null))
			{
				targetableObject.SetTargetState = setTargetState;
			}
			GameController.AddEntity(this);
		}

		public void OnDestroy()
		{
			GameController.RemoveEntity(iid);
		}

		/// <summary>
		/// On the back side of the lanes, entities get a fixed rotation of 90 degrees about X and
		/// 180 about Z; otherwise they face along the lane's own forward and up axes.
		/// </summary>
		public Quaternion GetEntityRotation()
		{
			if (Team.Lanes.Back)
			{
				return Quaternion.Euler(90, 0, 180);
			}
			return Quaternion.LookRotation(transform.forward, transform.up);
		}

		public void GetCreaturePosition(out Vector3 pos, out Quaternion rot, out Vector3 sca, int line = 1)
		{
			var offset = Team.Lanes.LaneCreatureOffset;
			if (line == 0)
			{
				offset -= Team.Lanes.LaneBacklineOffset;
			}
			else if (line == 2)
			{
				offset += Team.Lanes.LaneBacklineOffset;
			}
			offset += MinionOffset;
			pos = transform.TransformPoint(offset);
			rot = GetEntityRotation();
			sca = Vector3.one;
		}

		public Vector3 GetCreaturePosition(int line)
		{
			Vector3 pos, sca;
			Quaternion rot;
			GetCreaturePosition(out pos, out rot, out sca, line);
			return pos;
		}

		/// <summary>
		/// Returns a 180 degree turn about Z for a lane whose player is not on the front team, and
		/// no rotation otherwise.
		/// </summary>
		public Quaternion GetReadingOrientation()
		{
			if (!Player.IsOnFrontTeam)
			{
				return Quaternion.Euler(0, 0, -180);
			}
			return Quaternion.identity;
		}

		public void GetEnchantmentPosition(out Vector3 pos, out Quaternion rot, out Vector3 sca)
		{
			pos = transform.TransformPoint(Team.Lanes.LaneEnchantmentOffset);
			rot = GetEntityRotation();
			sca = new Vector3(1, 1, 1);
		}

		/// <summary>
		/// Writing the same value twice is a no-op, so repeated sets from hover or targeting code
		/// do not retrigger Animator transitions.
		/// </summary>
		private void SetAnimatorBool(ref bool field, bool value, int animatorParam)
		{
			if (field != value)
			{
				field = value;
				Animator.SetBool(animatorParam, value);
			}
		}

		/// <summary>
		/// Called by TargetableObject. The source card's type chooses summon or enchant flags, and
		/// card types outside both groups leave every flag as it was. Targeted sets both threaten
		/// and targeting, Targetable sets only targeting, and any other state clears both and hides
		/// the canvas. With no source card, all four flags are cleared.
		/// </summary>
		private void setTargetState(TargetableObject.TargetStateT targetState)
		{
			BaseCard sourceCard = SceneSingleton<TargetingController>.Instance.Source.Card;
			if (sourceCard != null)
			{
				switch (sourceCard.CardData.type)
				{
				case CardType.Creature:
				case CardType.Spell:
				case CardType.Artifact:
				case CardType.Item:
				case CardType.Brand:
				case CardType.Power:
					SummonThreaten = (targetState == TargetableObject.TargetStateT.Targeted);
					SummonTargeting = (SummonThreaten || targetState == TargetableObject.TargetStateT.Targetable);
					ModalSelectionCanvasEnabled = (SummonTargeting);
					return;
				case CardType.LaneEnchantment:
					EnchantThreaten = (targetState == TargetableObject.TargetStateT.Targeted);
					EnchantTargeting = (EnchantThreaten || targetState == TargetableObject.TargetStateT.Targetable);
					ModalSelectionCanvasEnabled = (EnchantTargeting);
					return;
				default:
					return;
				}
			}
			SummonThreaten = false;
			SummonTargeting = false;
			EnchantThreaten = false;
			EnchantTargeting = false;
			ModalSelectionCanvasEnabled = false;
		}

		public void OnCreatureSummoning(Card card)
		{
			Animator.SetTrigger(AnimatorParamSummoning);
		}

		public void OnEnchanting(Card card)
		{
			Animator.SetTrigger(AnimatorParamEnchanting);
		}

		/// <summary>
		/// The attacker aims at the lane's creature only when the view agrees with the simulation,
		/// and otherwise at the lane itself. A trident attack covers attacker.Lane-1 through
		/// attacker.Lane+1 and skips indices outside the lane count. For example, from lane 0 of
		/// three lanes, l=-1 is skipped and lanes 0 and 1 are shown. Lanes other than this one also
		/// get an arrow from the attacker's animation root.
		/// </summary>
		public void ShowAttackPreview(Creature attacker)
		{
			var creature = CreatureInLane;
			if (creature != null && DoesCreatureInLaneMatchSim())
			{
				attacker.SetActionTarget(creature.gameObject);
			}
			else
			{
				attacker.SetActionTarget(gameObject);
			}

			if (attacker.HasEffectFlag(CardEffectFlag.TridentAttack))
			{
				for (int l = attacker.Lane - 1; l < attacker.Lane + 2; l++)
				{
					if (l < 0 || l >= attacker.Controller.Team.Lanes.Count) continue;
					var lane = Team.Lanes.Get(l);
					lane.ShowAttackPreviewOnDefenderOrPlayer(attacker);
					if (lane != this)
					{
						if (lane.tridentAttackArrow == null)
						{
							lane.tridentAttackArrow = Instantiate(GameDatabase.Instance.prefabs.TargetingArrow);
						}
						lane.tridentAttackArrow.Begin(GameDatabase.Instance.uiData.SpellAbilityTargetingArrowColor, attacker.AnimationRoot.transform, lane.transform);
					}
				}
			}
			else
			{
				ShowAttackPreviewOnDefenderOrPlayer(attacker);
			}

			// Combat preview
			ShowCombatPreview(attacker);
		}
		#region Creature Movement
		/// <summary>
		/// Does nothing while the view and simulation disagree about this lane's occupant. The
		/// creature's action target becomes the occupant, or the lane when it is empty.
		/// </summary>
		public void ShowMovePreview(Creature creature)
		{
			if (!DoesCreatureInLaneMatchSim())
				return;

			var targetCreature = CreatureInLane;
			if (targetCreature != null)
			{
				creature.SetActionTarget(targetCreature.gameObject);
			}
			else
			{
				creature.SetActionTarget(gameObject);
			}

			showMovePreview(creature);
		}
		#endregion
		/// <summary>
		/// Sets AttackThreaten so OnPointerExit later knows to clear it. A creature that matches
		/// the simulation shows the threat; otherwise the player's shield previews a hit through
		/// this lane index.
		/// </summary>
		private void ShowAttackPreviewOnDefenderOrPlayer(Creature attacker)
		{
			AttackThreaten = true;

			var creature = CreatureInLane;
			if (creature != null && DoesCreatureInLaneMatchSim())
			{
				creature.OnThreatenAttackBy(attacker, true);
			}
			else
			{
				Player.PlayerShieldTarget.ShowAttackPreview(index);
			}
		}

		/// <summary>
		/// Walks the same lane range as ShowAttackPreview so every lane it marked is cleared, then
		/// hides the combat preview.
		/// </summary>
		public void HideAttackPreview(Creature attacker)
		{
			attacker.SetActionTarget(null);

			if (attacker.HasEffectFlag(CardEffectFlag.TridentAttack))
			{
				for (int l = attacker.Lane - 1; l < attacker.Lane + 2; l++)
				{
					if (l < 0 || l >= attacker.Controller.Team.Lanes.Count) continue;
					Team.Lanes.Get(l).HideAttackPreviewOnDefenderOrPlayer(attacker);
				}
			}
			else
			{
				HideAttackPreviewOnDefenderOrPlayer(attacker);
			}

			HideCombatPreview();
		}

		/// <summary>
		/// Unlike the show path, this always hides the shield preview and notifies any occupant,
		/// without checking the simulation. It then destroys any trident arrow and clears the
		/// reference so the next preview creates a new one.
		/// </summary>
		private void HideAttackPreviewOnDefenderOrPlayer(Creature attacker)
		{
			AttackThreaten = false;

			var creature = CreatureInLane;
			Player.PlayerShieldTarget.HideAttackPreview(index);
			if (creature != null)
			{
				creature.OnThreatenAttackBy(attacker, false);
			}
			if (tridentAttackArrow != null)
			{
				Destroy(tridentAttackArrow.gameObject);
				tridentAttackArrow = null;
			}
		}

		/// <summary>
		/// The attack is built against preview.AfterSGame, not the live game, so applying it only
		/// changes the preview copy. An invalid action returns silently, while an ApplyAction error
		/// logs a warning and shows nothing.
		/// </summary>
		private void ShowCombatPreview(Creature attacker)
		{
			GameActionPreview preview = new GameActionPreview(GameController.Instance.SGame, attacker.PlayerIdx, Index, true);
			GameAction action = buildAttack(preview.AfterSGame, attacker);
			if (action.type == GameAction.Type.Invalid)
				return;

			string error = preview.ApplyAction(attacker.PlayerIdx, action);
			if (XDebug.VerifyWarn(error == null, "Failed to preview attack: {0}", error))
			{
				// Without extended combat preview, only the entities added below are shown.
				preview.SpecificOnly = !ClientController.Instance.ExtendedCombatPreview;
				preview.AddSpecific(attacker);

				// Add units or players attacked.
				if (attacker.HasEffectFlag(CardEffectFlag.TridentAttack))
				{
					// Tracks whether the player has already been added. For example, if lanes 0
					// and 2 are empty and lane 1 holds a creature, the preview gets that creature
					// and this lane's Player once.
					HashSet<IID> targets = new HashSet<IID>();
					for (int l = attacker.Lane - 1; l < attacker.Lane + 2; l++)
					{
						if (l < 0 || l >= attacker.Controller.Team.Lanes.Count) continue;
						var creature = Team.Lanes.Get(l).CreatureInLane;
						if (creature != null)
						{
							preview.AddSpecific(creature);
						}
						// Only add one object in the event that two trident lanes attack the same player.
						else if (targets.Add(Player.Iid))
						{
							preview.AddSpecific(Player);
						}
					}
				}
				else
				{
					var defender = CreatureInLane;
					if (defender != null)
					{
						preview.AddSpecific(defender);
					}
					else
					{
						preview.AddSpecific(Player);
					}
				}
				preview.Show();
			}
		}

		/// <summary>
		/// Sets the acting player on the given copy of the game before building. A destination
		/// creature that exists in that copy produces a swap; otherwise it is a plain move to this
		/// team and lane index. A missing source creature yields Invalid.
		/// </summary>
		private GameAction buildMoveOrSwap(SGame sgame, Creature creature)
		{
			if (!XDebug.Verify(creature != null))
				return GameAction.Invalid;
			var srcCreature = sgame.GetEntity<SCreature>(creature.Iid);
			if (srcCreature == null)
				return GameAction.Invalid;
			sgame.ActingPlayer = GameController.GetActiveController(creature);
			var oldCreature = CreatureInLane;
			SCreature dstCreature = null;
			if (oldCreature != null)
			{
				dstCreature = sgame.GetEntity<SCreature>(oldCreature.Iid);
			}
			if (dstCreature != null)
			{
				return GameAction.BuildSwapMove(srcCreature, dstCreature);
			}
			return GameAction.BuildMove(srcCreature, TeamIndex, Index);
		}

		/// <summary>
		/// Shows the moving creature and any current occupant, which a swap would also relocate.
		/// </summary>
		private void showMovePreview(Creature creature)
		{
			SGame sgame = GameController.Instance.SGame;
			var playerIdx = creature.PlayerIdx;
			bool fullPreview = ClientController.Instance.ExtendedCombatPreview;
			GameActionPreview preview = new GameActionPreview(sgame, playerIdx, Index, fullPreview);
			GameAction action = buildMoveOrSwap(preview.AfterSGame, creature);
			if (action.type == GameAction.Type.Invalid)
				return;
			string err = preview.ApplyAction(playerIdx, action);
			if (XDebug.VerifyWarn(err == null, "Failed to preview move: {0}", err))
			{
				preview.SpecificOnly = !ClientController.Instance.ExtendedCombatPreview;
				preview.AddSpecific(creature);
				var defender = CreatureInLane;
				if (defender != null)
				{
					preview.AddSpecific(defender);
				}
				preview.Show();
			}
		}

		/// <summary>
		/// Errors from ApplyAction are dropped without a warning. SpecificOnly is false, so the
		/// whole previewed outcome is shown.
		/// </summary>
		public void ShowSummonPreview(Card card)
		{
			if (card == null)
				return;
			SGame sgame = GameController.Instance.SGame;
			var playerIdx = card.PlayerIdx;
			bool fullPreview = ClientController.Instance.ExtendedCombatPreview;
			GameActionPreview preview = new GameActionPreview(sgame, playerIdx, Index, fullPreview);
			GameAction action = GameAction.BuildSummonOrSummonOutOfTurn(card, this);
			if (action.type == GameAction.Type.Invalid)
				return;
			string error = preview.ApplyAction(card.PlayerIdx, action);
			if (error != null)
				return;

			preview.SpecificOnly = false;
			preview.Show();
		}

		/// <summary>
		/// Same flow as ShowSummonPreview, except that an ApplyAction error is logged as a warning.
		/// </summary>
		public void ShowEnchantPreview(Card card)
		{
			if (card == null)
				return;
			SGame sgame = GameController.Instance.SGame;
			var playerIdx = card.PlayerIdx;
			bool fullPreview = ClientController.Instance.ExtendedCombatPreview;
			GameActionPreview preview = new GameActionPreview(sgame, playerIdx, Index, fullPreview);
			GameAction action = GameAction.BuildEnchantLaneOrEnchantLaneOutOfTurn(card, this);
			if (action.type == GameAction.Type.Invalid)
				return;
			string error = preview.ApplyAction(card.PlayerIdx, action);
			if (XDebug.VerifyWarn(error == null, "Failed to preview summon: {0}", error))
			{
				preview.SpecificOnly = false;
				preview.Show();
			}
		}

		private void HideCombatPreview()
		{
			GameActionPreview.Hide();
		}

		/// <summary>
		/// Handles three cases: creature attack or move targeting, a summon card hovering this
		/// lane, and a lane-enchantment card hovering this lane. Summon and enchant previews appear
		/// only when ExtendedCombatPreview is on.
		/// </summary>
		public void OnPointerEnter(PointerEventData data)
		{
			if (AttackTargeting || MoveTargeting)
			{
				// If dragging then we are in normal creature drop mode.
				if (data.pointerDrag != null)
				{
					SGame sgame = GameController.Instance.SGame;
					Creature creature = data.pointerDrag.GetComponent<Creature>();
					// The implicit Unity bool check treats a destroyed Creature as absent. While
					// dragging, attack is tried before move.
					if (creature && creature.Dragging)
					{
						sgame.ActingPlayer = GameController.GetActiveController(creature);
						if (creature.CanAttackLane(this))
						{
							ShowAttackPreview(creature);
							GlobalSingleton<AudioData>.Instance.GameplayTargetHover?.Play2D();
						}
						else if (creature.CanMoveToLane(this))
						{
							// MoveThreaten is raised so OnPointerExit treats this lane as
							// threatened and clears it later.
							MoveThreaten = true;
							creature.SetActionTarget(gameObject);
							ShowMovePreview(creature);
							GlobalSingleton<AudioData>.Instance.GameplayTargetHover?.Play2D();
						}
					}
				}
				else if (ModalStates.Instance.IsActive(ModalState.CreatureActionMenu))
				{
					OnCreatureActionTargetingPointerEnter();
				}
			}
			// Only use the combat preview feature flag when it's NOT our targeting.
			else if ((SummonTargeting || SummonThreaten) && ClientController.Instance.ExtendedCombatPreview)
			{
				ShowSummonPreview(SceneSingleton<TargetingController>.Instance.Source.Card as Card);
			}
			else if ((EnchantTargeting || EnchantThreaten) && ClientController.Instance.ExtendedCombatPreview)
			{
				ShowEnchantPreview(SceneSingleton<TargetingController>.Instance.Source.Card as Card);
			}
		}

		/// <summary>
		/// Used for the action-menu path and from the next-frame check. Move is tried before attack
		/// here, the reverse of the drag path in OnPointerEnter and of OnPointerClick.
		/// </summary>
		private void OnCreatureActionTargetingPointerEnter()
		{
			var creature = ModalStates.Instance.GetActorForState<Creature>(ModalState.CreatureActionMenu);
			if (creature != null)
			{
				if (creature.CanMoveToLane(this))
				{
					MoveThreaten = true;
					creature.SetActionTarget(gameObject);
					ShowMovePreview(creature);
					GlobalSingleton<AudioData>.Instance.GameplayTargetHover?.Play2D();
				}
				else if (creature.CanAttackLane(this))
				{
					ShowAttackPreview(creature);
					GlobalSingleton<AudioData>.Instance.GameplayTargetHover?.Play2D();
				}
			}
		}

		/// <summary>
		/// Ignored once the game is no longer valid. Creature previews are cleared only when a
		/// threaten flag is set; the other branches hide the summon or enchant previews that
		/// OnPointerEnter opened.
		/// </summary>
		public void OnPointerExit(PointerEventData data)
		{
			if (!GameController.IsGameValid)
				return;

			if (AttackThreaten || MoveThreaten)
			{
				if (data.pointerDrag != null)
				{
					Creature creature = data.pointerDrag.GetComponent<Creature>();
					if (creature && creature.Dragging)
					{
						creature.SetActionTarget(null);
						HideAttackPreview(creature);
						MoveThreaten = false;
					}
				}
				else if (ModalStates.Instance.IsActive(ModalState.CreatureActionMenu))
				{
					var creature = ModalStates.Instance.GetActorForState<Creature>(ModalState.CreatureActionMenu);
					if (creature != null)
					{
						creature.SetActionTarget(null);
						// On the action-menu path, HideAttackPreview runs only when the creature
						// can attack this lane.
						if (creature.CanAttackLane(this))
						{
							HideAttackPreview(creature);
						}
						MoveThreaten = false;
					}
				}
			}
			// Only use the combat preview feature flag when it's NOT our targeting.
			else if ((SummonTargeting || SummonThreaten) && ClientController.Instance.ExtendedCombatPreview)
			{
				HideCombatPreview();
			}
			else if ((EnchantTargeting || EnchantThreaten) && ClientController.Instance.ExtendedCombatPreview)
			{
				HideCombatPreview();
			}
		}

		/// <summary>
		/// Only drags that carry a Creature component are handled; other dragged objects are
		/// ignored.
		/// </summary>
		public void OnDrop(PointerEventData data)
		{
			Creature creature = data.pointerDrag != null ? data.pointerDrag.GetComponent<Creature>() : null;
			if (creature != null)
			{
				OnDrop(creature);
			}
		}

		/// <summary>
		/// Acts only for a locally controlled creature. Targeting flags and the action target are
		/// cleared before the action is built, and attack takes priority over move.
		/// </summary>
		public void OnDrop(Creature creature)
		{
			if (creature != null && XDebug.Verify(creature.Controller.IsLocal))
			{
				SGame sgame = GameController.Instance.SGame;
				int actingPlayerIdx = sgame.ActingPlayer = GameController.GetActiveController(creature);
				AttackTargeting = false;
				MoveTargeting = false;
				creature.SetActionTarget(null);

				var srcCreature = sgame.GetEntity<SCreature>(creature.Iid);
				if (srcCreature == null)
					return;
				if (creature.CanAttackLane(this))
				{
					buildAndPerformAttack(sgame, actingPlayerIdx, creature);
				}
				else if (creature.CanMoveToLane(this))
				{
					var ourplayer = sgame.GetPlayer(actingPlayerIdx);
					// Check if there is already a creature in the lane
					var destCreature = ourplayer.Team.lanes.GetCreature(index);
					SCreature srcenemyCreature = null;
					if (destCreature != null)
					{
						srcenemyCreature = sgame.GetEntity<SCreature>(destCreature.Iid);
					}

					GameAction action;
					if (srcenemyCreature == null)
					{
						action = GameAction.BuildMove(srcCreature, TeamIndex, Index);
					}
					else
					{
						// Find the thing we are swapping with.
						action = GameAction.BuildSwapMove(srcCreature, srcenemyCreature);
					}
					GamePerformer.Instance.Perform(GameController.GetPlayer(actingPlayerIdx), action);
				}
				else
				{
					HideAttackPreview(creature);
					XDebug.Log("Dropped creature {0} into lane: {1}. Cannot move and cannot attack into", creature, this);
				}
			}
		}

		/// <summary>
		/// Works only while the creature action menu is the current mode. An alt click cancels the
		/// menu without acting. Otherwise the preview and menu are cleared before any action is
		/// performed, so neither stays open if the creature has no simulated entity.
		/// </summary>
		public void OnPointerClick(PointerEventData eventData)
		{
			if (ModalStates.Instance.Mode != ModalState.CreatureActionMenu)
				return;

			if(InputNormalizer.IsAltMouseButtonClicked(eventData))
			{
				ModalStates.Instance.Clear(ModalState.CreatureActionMenu); 
				return;
			}

			var creature = ModalStates.Instance.GetActorForState<Creature>(ModalState.CreatureActionMenu);
			if (creature == null)
				return;

			creature.SetActionTarget(null);
			HideAttackPreview(creature);

			ModalStates.Instance.Clear(ModalState.CreatureActionMenu);

			SGame sgame = GameController.Instance.SGame;
			int actingPlayerIdx = sgame.ActingPlayer = GameController.GetActiveController(creature);
			var srcCreature = sgame.GetEntity<SCreature>(creature.Iid);
			if (srcCreature == null)
				return;

			// Attack is checked before move, so a lane that allows both performs only one action
			// from a single click.
			if (creature.CanAttackLane(this))
			{
				creature.PerformedTargetedAction = true;
				buildAndPerformAttack(SceneSingleton<GameController>.Instance.SGame, actingPlayerIdx, creature);
			}
			else if (creature.CanMoveToLane(this))
			{
				// Unlike OnDrop, the occupant here is found through the view-side
				// Team.GetCreatureInLaneByIndex, then resolved in the simulation to choose between
				// swap and move.
				creature.PerformedTargetedAction = true;
				var ourplayer = GameController.GetPlayer(actingPlayerIdx);
				var destCreature = ourplayer.Team.GetCreatureInLaneByIndex(index);
				SCreature srcenemyCreature = null;
				if (destCreature != null)
				{
					srcenemyCreature = sgame.GetEntity<SCreature>(destCreature.Iid);
				}
				GameAction action;
				if (srcenemyCreature == null)
				{
					action = GameAction.BuildMove(srcCreature, TeamIndex, Index);
				}
				else
				{
					// Find the thing we are swapping with.
					action = GameAction.BuildSwapMove(srcCreature, srcenemyCreature);
				
				}
				GamePerformer.Instance.Perform(ourplayer, action);
			}
		}

		/// <summary>
		/// Move takes priority, so dragging raises at most one targeting flag per lane. A lane that
		/// allows neither keeps its canvas hidden.
		/// </summary>
		public void OnBeginDragCreature(Creature creature)
		{
			if (creature.CanMoveToLane(this))
			{
				MoveTargeting = true;
				ModalSelectionCanvasEnabled = true;
			}
			else if (creature.CanAttackLane(this))
			{
				AttackTargeting = true;
				ModalSelectionCanvasEnabled = true;
			}
		}

		public void OnEndDragCreature(Creature creature)
		{
			endCreatureTargeting(creature);
		}

		/// <summary>
		/// Clears both targeting flags and the canvas, then hides any attack, move or combat
		/// preview.
		/// </summary>
		private void endCreatureTargeting(Creature creature)
		{
			AttackTargeting = false;
			MoveTargeting = false;
			ModalSelectionCanvasEnabled = false;
			HideAttackPreview(creature);
		}

		/// <summary>
		/// Unlike drag targeting, both flags can be raised together. The result reports whether
		/// this lane is a valid target.
		/// </summary>
		public bool TryCreatureActionTargeting(Creature creature)
		{
			bool anyValid = false;
			if (creature.CanAttackLane(this))
			{
				AttackTargeting = true;
				ModalSelectionCanvasEnabled = true;
				anyValid = true;
			}
			if (creature.CanMoveToLane(this))
			{
				MoveTargeting = true;
				ModalSelectionCanvasEnabled = true;
				anyValid = true;
			}

			if(anyValid)
			{
				// If the pointer is already over the lane when the menu opens, no PointerEnter
				// event arrives. This check runs a frame later to show the hover preview anyway.
				StartCoroutine(CheckNextFrameCreatureActionTargetingPointerEnter());
			}
			
			return anyValid;
		}
		/// <summary>
		/// Waits one frame, then looks for ModalSelectionCanvas among the current frame's pointer
		/// raycast hits.
		/// </summary>
		private IEnumerator CheckNextFrameCreatureActionTargetingPointerEnter()
		{
			yield return null;
			// Check to see if we should be moused over.
			bool isRaycastWithinUs = false;
			foreach (RaycastResult result in FramePointerData.Current.GetRaycastResults())
			{
				if (result.gameObject == ModalSelectionCanvas)
				{
					isRaycastWithinUs = true;
					break;
				}
			}

			if (isRaycastWithinUs)
			{
				OnCreatureActionTargetingPointerEnter();
			}
		}

		public void EndCreatureActionTargeting(Creature creature)
		{
			endCreatureTargeting(creature);
		}

		/// <summary>
		/// Returns 1 when the lane lights up as within the creature's attack range, otherwise 0.
		/// The acting player is set to the creature's controller before ThreatensLane runs. Any
		/// ThreatenResult ordered at or above CanAttack counts as in range.
		/// </summary>
		public int OnSelectCreature(Creature creature)
		{
			// Do not toggle attack range view while targeting.
			if (creature != null
			&& !SceneSingleton<TargetingController>.Instance.IsTargeting
			&& !ModalStates.Instance.IsActive(ModalState.CreatureActionMenu)
			&& !ModalStates.Instance.IsActive(ModalState.CreatureDragging))
			{
				SGame sgame = GameController.Instance.SGame;
				sgame.ActingPlayer = creature.Controller.Index;
				var sCreature = sgame.GetEntity<SCreature>(creature.Iid);
				if (sCreature != null && sCreature.ThreatensLane(sgame, TeamIndex, Index) >= ThreatenResult.CanAttack)
				{
					ShowAttackRange = true;
					return 1;
				}
			}
			return 0;
		}

		public void OnUnselectCreature(Creature creature)
		{
			ShowAttackRange = false;
		}

		/// <summary>
		/// The target is resolved in the given simulation: the lane's creature if there is one,
		/// otherwise this lane's player at this lane index.
		/// </summary>
		private GameAction buildAttack(SGame sgame, Creature attacker)
		{
			if (!XDebug.Verify(attacker != null))
				return GameAction.Invalid;
			var srcCreature = sgame.GetEntity<SCreature>(attacker.Iid);
			if (srcCreature == null)
				return GameAction.Invalid;
			sgame.ActingPlayer = GameController.GetActiveController(attacker);
			return GameAction.BuildAttack(srcCreature, GetActionTarget(sgame));
		}

		/// <summary>
		/// A null result from Perform is treated as success and marks the attacker as having a
		/// pending attack. An invalid action fails verification and performs nothing.
		/// </summary>
		private void buildAndPerformAttack(SGame sgame, int actingPlayerIdx, Creature attacker)
		{
			GameAction action = buildAttack(sgame, attacker);
			if (XDebug.Verify(action.type != GameAction.Type.Invalid))
			{
				if (GamePerformer.Instance.Perform(GameController.GetPlayer(actingPlayerIdx), action) == null)
				{
					attacker.SetIsPendingAttack(true);
				}
			}
		}

		private ActionTarget GetActionTarget(SGame sgame)
		{
			SCreature targetCreature = GetSCreatureInLane(sgame);
			if (targetCreature == null)
			{
				return ActionTarget.BuildPlayer(Player, Index);
			}
			return ActionTarget.BuildCreature(targetCreature);
		}

		/// <summary>
		/// Steps through lanes in direction dir with wraparound until a creature is selected.
		/// Adding Count keeps the index non-negative: with three lanes, Index 0 and dir -1 gives
		/// (0-1+3)%3 = 2. Returning to Index gives false, so dir 0 fails at once.
		/// </summary>
		public bool SelectNext(int dir)
		{
			var index = Index;
			Creature creature;
			do
			{
				index = (index + dir + Team.Lanes.Count) % Team.Lanes.Count;
				if (index == Index)
					return false;
				creature = Team.GetCreatureInLaneByIndex(index);
			}
			while (creature == null || !SceneSingleton<GameController>.Instance.FrontPlayer.SelectionController.TrySelect(creature));
			return true;
		}

		/// <summary>
		/// Alt-zooms the lane's creature and enchantment, skipping whichever one belongs to the
		/// given card.
		/// </summary>
		public void Zoom(Card card)
		{
			var creature = CreatureInLane;
			if (creature != null && creature.Card != card)
			{
				creature.AltZoom();
			}
			var enchantment = Enchantment;
			if (enchantment != null && enchantment.Card != card)
			{
				enchantment.AltZoom();
			}
		}

		/// <summary>
		/// Shorter than Desc; the IID is left out.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Lane(Team: {0}, Idx: {1})", teamIndex, index);
		}
	}
}

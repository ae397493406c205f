/*
 * Holds the rules state of one creature on the board: its card, controlling team, lane, stored
 * attack, health split into base and temporary parts, energy, action counts and a flag word. Rule
 * queries such as attack, move, lane threat and ability activation read these fields together with
 * effect flags derived from the card's abilities. Every ability change builds an
 * AddOrRemoveAbilityContext and ends in onAddOrRemoveAbilities, which recomputes attack, fires
 * triggers and queues the creature so ProcessPendingOnAddOrRemoveAbilities can re-derive health
 * maximums later. Client updates are captured into locals and replayed by Presentation.Sequence
 * delegates.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	[System.Serializable]

	public class SCreature : SEntity, ISEntity
	{
		private static int fieldCount = Extensions.GetFieldCount (typeof(SCreature));

		/// <summary>
		/// NonSerialized, so the game is not stored with the creature. The constructor, Clone and
		/// OnAfterJsonDeserialize1Self set it, and members such as DefenderCantAttack, CanBeHealed,
		/// JustCameUnderControlThisTurn and PresentConsumeAction read it.
		/// </summary>
		[System.NonSerialized, OmitFromChecksum]
		private SGame sgame = null;

		public IID iid;
		public SCard scard;

		[SerializeToJson]
		private int controller;
		/// <summary>
		/// Starts at -1. PreviousOrCurrentLane shifts any negative value by
		/// Globals.RemovedLaneOffset, and Checksum folds the raw value in as a uint.
		/// </summary>
		public int lane = -1;
		[SerializeToJson]
		private int attack;
		[SerializeToJson]
		private int baseHealth;
		[SerializeToJson]
		private int baseHealthMax;
		[SerializeToJson, OmitIfDefault]
		private int temporaryHealth;
		[SerializeToJson, OmitIfDefault]
		private int temporaryHealthMax;
		[SerializeToJson, OmitIfDefault]
		private int energy;

		[SerializeToJson]
		private int turnCreated;   // the player turn that the creature was created

		/// <summary>
		/// Bit word of CreatureFlags. On the controller's turn, BeginPlayPhase clears the moved,
		/// attacked and controller-change bits. ClearActions clears the used-action bits. Present
		/// and BeginPlayPhase pass only the bits inside PresentMask to the client creature.
		/// </summary>
		public CreatureFlags flags = 0;

		/// <summary>
		/// Remaining standard and move actions. ClearActions zeroes both, and BeginPlayPhase then
		/// adds one standard action. The Grant methods add one each. The Consume methods spend
		/// these counts only after the free Swift, Haste or Frenzy action each path tries first.
		/// </summary>
		public ushort StandardActions = 0;
		public ushort MoveActions = 0;

		[FlagsAttribute]
		public enum CreatureFlags
		{
			MovedThisTurn = 1 << 0,
			Destroyed = 1 << 1,
			AttackedThisTurn = 1 << 2,
			AttackedThisTurnUsingStandard = 1 << 3,
			ChangedControllerThisTurn = 1 << 4,
			EnteringPlay = 1 << 5,
			StealthBroken = 1 << 6,
			MarkedForDeath = 1 << 7,
			MarkedForBanish = 1 << 8,
			HasEnergyAction = 1 << 9,
			UsedHasteAction = 1 << 10,
			UsedSwiftAction = 1 << 11,
			UsedFrenzyAction = 1 << 12,

			/// <summary>
			/// Every bit except MovedThisTurn, Destroyed, ChangedControllerThisTurn and
			/// EnteringPlay. __CachedFlags is its complement: exactly those four bits.
			/// </summary>
			PresentMask = ~(MovedThisTurn | Destroyed | ChangedControllerThisTurn | EnteringPlay),
			__CachedFlags = ~PresentMask,
		}

		public override ISEntity ISEntity { get { return this; } }

		public IID Iid
		{
			get { return iid; }
		}

		public string Desc
		{
			get { return string.Format("[SCreature ({0}  IID:{1})]", this.Name, this.Iid); }
		}

		#region SEntityImpl
		/// <summary>
		/// The player is resolved through the controlling team and PreviousOrCurrentLane, so a
		/// negative lane is shifted before the lookup. GetTeamIndex ignores its game argument and
		/// returns the controller.
		/// </summary>
		public int GetPlayerIdx(SGame sgame) { return sgame.getPlayerIdx (ActionTarget.Type.Creature, controller, PreviousOrCurrentLane); }
		public int GetTeamIndex(SGame sgame) { return controller; }
		public bool HasCard { get { return (scard != null); } }
		public SCard SCard { get { return scard; } }
		public GUID CardGuid { get { return scard.Guid; } }
		public CardData CardData { get { return scard != null ? scard.CardData : null; } }
		public SAbilities Abilities { get { return scard.Abilities; } }

		public int Lane { get { return this.lane; } }
		/// <summary>
		/// Example: lane 2 returns 2, while a negative lane returns lane plus
		/// Globals.RemovedLaneOffset.
		/// </summary>
		public int PreviousOrCurrentLane { get { return lane < 0 ? lane + Globals.RemovedLaneOffset : lane; } }
		public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.Creature; } }

		public ActionTarget BuildActionTarget() { return ActionTarget.BuildCreature(this); }
		#endregion // SEntityImpl

		public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context) { onAddOrRemoveAbilities(ref context); }

		#region ImplementsValueStore
		public bool ImplementsValuesStore { get { return (scard != null); } }
		public SValueStore ValueStoreImmutable { get { return scard != null ? (scard).ValueStore : default(SValueStore); } }
		public SValueStore ValueStoreMutable { get { return scard != null ? (scard).ValueStoreMutable : default(SValueStore); } }
		public string Name { get { return HasCard ? this.scard.CardData.name : "no card"; } }
		public SGame SGame { get { return sgame; } }

		public STeam Team { get { return sgame.GetTeam (controller); } }
		public int TeamIndex { get { return controller; } set { this.controller = value; } }

		/// <summary>
		/// Alive needs a card and no Destroyed bit. A creature entering play then counts as alive
		/// whatever its health; otherwise it needs health above 0, or Invulnerable with a max
		/// health above 0. Example: health 0 of 3 with Invulnerable is alive, but 0 of 0 is not.
		/// </summary>
		public bool IsAlive { get { return HasCard
			&& !Destroyed
			&& (IsEnteringPlay || (0 < this.CurHealth || (this.HasEffectFlag(CardEffectFlag.Invulnerable) && 0< MaxHealth))); } }
		public bool IsInPlay(SGame sgame) { return sgame.IsValidLaneIndex (this.Lane); }

		public bool Destroyed
		{
			get { return this.HasCreatureFlag (CreatureFlags.Destroyed); } 
			private set { this.SetCreatureFlag (CreatureFlags.Destroyed, value); }
		}
		public bool IsEnteringPlay
		{
			get { return this.HasCreatureFlag (CreatureFlags.EnteringPlay); }
			set { this.SetCreatureFlag (CreatureFlags.EnteringPlay, value); }
		}
		public bool IsMarkedForDeath
		{
			get { return this.HasCreatureFlag (CreatureFlags.MarkedForDeath); }
			set { this.SetCreatureFlag (CreatureFlags.MarkedForDeath, value); }
		}
		public bool IsMarkedForBanish
		{
			get { return this.HasCreatureFlag (CreatureFlags.MarkedForBanish); }
			set { this.SetCreatureFlag (CreatureFlags.MarkedForBanish, value); }
		}
		#region Actions
		/// <summary>
		/// A stunned creature cannot act, and neither can any creature outside the normal play
		/// phase. CanAttack, CanMove and the action costs in CanPayAbilityCost all check this.
		/// </summary>
		public bool CannotAct(SGame sgame) { return Stunned || !sgame.IsNormalPlayGamePhase; }
		public bool HasUsedHasteAction {
			get { return this.HasCreatureFlag (CreatureFlags.UsedHasteAction); }
			set { this.SetCreatureFlag (CreatureFlags.UsedHasteAction, value); }
		}
		public bool HasUsedSwiftAction {
			get { return this.HasCreatureFlag (CreatureFlags.UsedSwiftAction); }
			set { this.SetCreatureFlag (CreatureFlags.UsedSwiftAction, value); }
		}
		public bool HasUsedFrenzyAction {
			get { return this.HasCreatureFlag (CreatureFlags.UsedFrenzyAction); }
			set { this.SetCreatureFlag (CreatureFlags.UsedFrenzyAction, value); }
		}
		/// <summary>
		/// Haste gives its extra action only on the turn the creature came under control, meaning
		/// it was created this turn or its controller changed this turn.
		/// </summary>
		public bool HasHasteActionAvailable { get { return !HasUsedHasteAction && Haste && JustCameUnderControlThisTurn; } }
		/// <summary>
		/// The condition reduces to Swift with either a turn other than the first under control or
		/// Haste as well, so Swift alone does not work on the arrival turn.
		/// </summary>
		public bool HasSwiftActionAvailable { get { return !HasUsedSwiftAction && Swift && (!JustCameUnderControlThisTurn || (JustCameUnderControlThisTurn && Haste)); } }
		/// <summary>
		/// A frenzy action needs DoubleStrike and an unused frenzy. It opens after an attack paid
		/// with a standard action, or after any attack when the creature is not freshly under
		/// control or also has Haste.
		/// </summary>
		public bool HasFrenzyActionAvailable { get { return !HasUsedFrenzyAction && DoubleStrike && ((AttackedThisTurn && (!JustCameUnderControlThisTurn || (JustCameUnderControlThisTurn && Haste)))
														|| AttackedThisTurnUsingStandard); } }
		public bool HasMoveAction { get { return CheatHasInfiniteActions || MoveActions > 0; } }
		public bool HasStandardAction { get { return CheatHasInfiniteActions || StandardActions > 0; } }
		public bool HasEnergyAction {
			get { return CheatHasInfiniteActions || this.HasCreatureFlag (CreatureFlags.HasEnergyAction); }
			set { this.SetCreatureFlag (CreatureFlags.HasEnergyAction, value); }
		}
		/// <summary>
		/// A move can use Swift, a move action, Haste or a standard action. An attack can use
		/// Frenzy, Haste or a standard action. Activating an ability can use only Haste or a
		/// standard action.
		/// </summary>
		public bool HasActionAllowingMove { get { return HasSwiftActionAvailable || HasMoveAction || HasHasteActionAvailable || HasStandardAction; } }
		public bool HasActionAllowingAttack { get { return HasFrenzyActionAvailable || HasHasteActionAvailable || HasStandardAction; } }
		public bool HasActionAllowingActivateAbility { get { return HasHasteActionAvailable || HasStandardAction; } }
		#endregion // Actions

		#region Cheats
		bool CheatHasInfiniteActions { get { return false; } }
		#endregion

		public int Attack
		{ 
			// ZeroPower forces 0; otherwise the stored value from UpdateAttack is returned, which
			// is already floored at 0.
			get { return HasEffectFlag(CardEffectFlag.ZeroPower) ? 0 : this.attack;  }
		}
		/// <summary>
		/// Recomputed from card data and the cached ModifyAttack without the floor. Example: base 2
		/// with modifier -5 gives -3 here, while Attack gives 0. ZeroPower still forces 0.
		/// </summary>
		public int UnclampedAttack
		{ 
			get { return HasEffectFlag(CardEffectFlag.ZeroPower) ? 0 : CardData.attack + this.Abilities.GetCachedValue(CardData, CardEffect.EffectCache.ModifyAttack); }
		}
		public bool Stunned { get { return HasEffectFlag (CardEffectFlag.Stun); } }
		/// <summary>
		/// True when TurnCreated equals the game turn, or when ChangeController has set the
		/// controller-change bit this turn. It gates Haste and the first-turn limits on Swift and
		/// Frenzy.
		/// </summary>
		private bool JustCameUnderControlThisTurn { get { return (this.TurnCreated == this.sgame.Turn) || JustChangedControllerThisTurn; } }
		public int TurnCreated { get { return this.turnCreated; } }
		public int OwnerIndex { get { return scard != null ? scard.owner : -1; } }
		public HashSet<string> DamageImmunityFromTags { get { return this.Abilities.GetDamageImmunityFromTags (CardData); } }
		public uint Revealed { get { return HasCard ? this.scard.revealed : 0; } }
		public uint RevealedStealth { get { return HasCard ? this.scard.revealedStealth : 0; } }

		public bool HasBrokenStealth {
			get { return HasCreatureFlag (CreatureFlags.StealthBroken); } 
			set { SetCreatureFlag (CreatureFlags.StealthBroken, value); }
		}

		// convenience method
		public bool HasEffectFlag (CardEffectFlagSet flags) { return ((ISEntity)this).HasEffectFlag (flags); }

		/// <summary>
		/// Requires every bit of flag to be set, not just one of them.
		/// </summary>
		bool HasCreatureFlag (CreatureFlags flag) { return ((this.flags & flag) == flag); }
		void SetCreatureFlag(CreatureFlags flag, bool value)
		{
			if (value) this.flags |= flag;
			else this.flags &= ~flag;
		}

		// data cached locally or in SCard
		public int GetCachedValue (CardEffect.EffectCache cacheIndex)
		{
			// Without a card, the value comes from CardEffect.EffectCacheDefaults for that slot.
			return scard != null ? scard.GetCachedValue (cacheIndex) : CardEffect.EffectCacheDefaults [(int)cacheIndex];
		}
		#region ResourceImplementations
		public HashSet<string> Tags { get { return this.SCard.Tags; } }
		/// <summary>
		/// Current and max health each sum the base and temporary parts and are floored at 0, so a
		/// negative temporary part lowers both. Example: base 3 with temporary -1 gives 2; base 0
		/// with temporary -2 gives 0, not -2.
		/// </summary>
		public int CurHealth { get { return XMath.Max (0, baseHealth + temporaryHealth); } }
		public int MaxHealth { get { return XMath.Max (0, baseHealthMax + temporaryHealthMax); } }
		public int BaseHealthMax { get { return XMath.Max (0, baseHealthMax); } }
		/// <summary>
		/// The setters store values as given. Only the derived sums above are floored.
		/// </summary>
		public int BaseHealth { get { return baseHealth; } set { baseHealth = value; } }
		public int TemporaryHealth { get { return temporaryHealth; } set { temporaryHealth = value; } }
		public int TemporaryHealthMax { get { return temporaryHealthMax; } set { temporaryHealthMax = value; } }
		public int Energy { get { return this.energy; } set { this.energy = value; } }
		public bool HasEnergy { get { return this.CardData.HasEnergy; } }
		#region Flag
		public bool MovedThisTurn {
			get { return (this.flags & CreatureFlags.MovedThisTurn) != 0; }
			set { this.flags = BitSet (this.flags, CreatureFlags.MovedThisTurn, value); }
		}
		public bool AttackedThisTurn {
			get { return (this.flags & CreatureFlags.AttackedThisTurn) != 0; }
			set { this.flags = BitSet (this.flags, CreatureFlags.AttackedThisTurn, value); }
		}
		public bool AttackedThisTurnUsingStandard {
			get { return (this.flags & CreatureFlags.AttackedThisTurnUsingStandard) != 0; }
			set { this.flags = BitSet (this.flags, CreatureFlags.AttackedThisTurnUsingStandard, value); }
		}
		public bool JustChangedControllerThisTurn {
			get { return (this.flags & CreatureFlags.ChangedControllerThisTurn) != 0; }
			set { this.flags = BitSet (this.flags, CreatureFlags.ChangedControllerThisTurn, value); }
		}
		#endregion // Flag

		#region EffectFlag
		public bool IsEphemeral { get { return this.scard.IsEphemeral; } }

		public bool IsPawn { get { return scard.IsPawn; } }

		public bool FirstStrike { get { return HasEffectFlag(CardEffectFlag.FirstStrike); } }
		public bool Deadly { get { return HasEffectFlag(CardEffectFlag.DeathTouch); } }
		public bool LifeSteal { get { return HasEffectFlag(CardEffectFlag.LifeSteal); } }
		public bool LifeLink { get { return HasEffectFlag(CardEffectFlag.LifeLink); } }
		public bool Overrun { get { return HasEffectFlag(CardEffectFlag.Overrun); } }
		public bool Invulnerable { get { return HasEffectFlag(CardEffectFlag.Invulnerable); } }
		public bool Immobile { get { return HasEffectFlag(CardEffectFlag.Immobile); } }
		public bool Piercing { get { return HasEffectFlag(CardEffectFlag.Piercing); } }
		public int DamageReduction { get { return GetCachedValue (CardEffect.EffectCache.DamageReduction); } }
		public int Frailty { get { return GetCachedValue (CardEffect.EffectCache.Frailty); } }
		public int Focused { get { return GetCachedValue (CardEffect.EffectCache.Focused); } }
		public bool DoubleStrike { get { return HasEffectFlag(CardEffectFlag.DoubleStrike); } }
		public int CombatDamageClamp { get { return GetCachedValue (CardEffect.EffectCache.CombatDamageClamp); } }
		public bool Haste { get { return HasEffectFlag(CardEffectFlag.Haste); } }
		public bool Swift { get { return HasEffectFlag(CardEffectFlag.Swift); } }
		public bool DoubleDamageVsMinions { get { return HasEffectFlag(CardEffectFlag.DoubleDamageVsMinions); } }
		/// <summary>
		/// Requires both Silenced and Unsilenceable. CanPayAbilityCost refuses energy-action costs
		/// while this holds.
		/// </summary>
		public bool Suppressed { get { return HasEffectFlag(CardEffectFlag.Silenced) && HasEffectFlag(CardEffectFlag.Unsilenceable); } }
		public bool HasStealth { get { return HasEffectFlag(CardEffectFlag.Stealth); } }
		#endregion // EffectFlag
		#endregion // ResourceImplementations
		#endregion // ImplementsValueStore
		#region Creature

		SCreature() { }

		/// <summary>
		/// Registers the creature under iid with the game first. SetSCard then derives attack,
		/// energy and health from the card and runs the ability change path. Finally, actions are
		/// reset so that only the energy action is available. turnCreated keeps sgame.turn for
		/// JustCameUnderControlThisTurn to compare.
		/// </summary>
		public SCreature(SGame sgame, IID iid, SCard scard, int team)
		{
			this.sgame = sgame;
			this.iid = iid;
			this.scard = scard;
			this.controller = team;
			this.turnCreated = sgame.turn;

			sgame.AddEntity(iid, this);
			
			this.SetSCard (sgame, scard);

			InitializeStartControlActions ();
		}

		/// <summary>
		/// Combines the arrival-turn state and the CannotAttack restriction into the client's
		/// presentation flag bits.
		/// </summary>
		public Creature.PresentationFlag GetPresentationFlags (SGame sgame)
		{
			return (JustCameUnderControlThisTurn ? Creature.PresentationFlag.JustCameUnderControlThisTurn : 0)
				| (HasAttackRestriction (sgame) ? Creature.PresentationFlag.AttackRestriction : 0);
		}

		/// <summary>
		/// Rebuilds the client view of an existing creature. It blocks the card's property channel,
		/// then sequences a delegate that instantiates the card, initialises it in play, tracks it
		/// in the in-play zone and summons it into the lane and lane line, before overwriting its
		/// abilities and energy.
		/// </summary>
		public void Present(SGame sgame, Presentation presentation)
		{
			if (!XDebug.Verify(HasCard))
				return;

			// The delegate runs later, so each value it needs is read into a local now rather than
			// from the creature when it runs.
			var playeridx = this.GetPlayerIdx(sgame);
			
			var scardIid = this.SCard.Iid;
			var carddata = this.SCard.CardData;

			var crIid = this.Iid;
			var laneline = this.GetLaneLine();
			var lane = this.Lane;
			var standardActions = this.StandardActions;
			var moveActions = this.MoveActions;
			// Only PresentMask bits reach the client, so the moved, destroyed, controller-change
			// and entering-play bits are dropped.
			var flags = this.flags & CreatureFlags.PresentMask;
			var presentationFlags = GetPresentationFlags (sgame);
			var attack = Attack;
			var curhealth = CurHealth;
			var maxhealth = MaxHealth;

			var energy = this.Energy;
				
			var burnState = this.SCard.BurnState;
			
			var revealed = scard.revealed;
			var revealedStealth = scard.revealedStealth;
			CardFlags cardFlags = scard.Flags;
			var abilities = this.Abilities.Clone ();

			presentation.Block(scardIid, PresentationChannel.Property, 0f, 0f);

			presentation.Sequence(crIid, 0f, delegate
				{
				var player = GameController.GetPlayer(playeridx);
				var card = Card.Instantiate(carddata);

					if (XDebug.Verify(card != null))
				{
					// The card is shown inverted when the captured abilities carry Stealth and the
					// stealth reveal bits show it to the opposing team.
					var invert = abilities.GetEffectFlags(carddata).HasFlags (CardEffectFlag.Stealth)
							&& SPlayer.IsRevealedToOpposingTeam (sgame, revealedStealth, OwnerIndex);
					card.Init(scardIid, carddata, burnState, OwnerIndex, cardFlags, revealed, revealedStealth, invert, true);
					card.SetState(CardState.InPlay);
					card.SetActive(false);

					GameController.TrackCard (OwnerIndex, player.Index, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.InPlay);

				var creature = player.Summon(crIid,
					card,
					player.GetLaneByIndex(lane),
					laneline, standardActions, moveActions, flags, presentationFlags, 
					attack, curhealth, maxhealth);

						if (XDebug.Verify(creature != null))
					{
						creature.OverwriteAbilities(abilities);
							creature.UpdateEnergy(energy);
					}
				}
				}); // player.Summon
		}

		/// <summary>
		/// The change context is built from the incoming card before this.scard is replaced, and
		/// onAddOrRemoveAbilities later compares its OldTags, HadStealth and OldLaneLine with the
		/// new state. A null card only clears scard: no stats change and no ability path runs.
		/// </summary>
		public void SetSCard(SGame sgame, SCard scard)
		{
			AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext ();
			if (scard != null) {
				// The card's parent is cleared before the context is built and set back to this
				// creature's iid only after the stats are rebuilt.
				scard.ParentEntityIid = IID.Invalid;

				// start tracking changes in abilities
				var activationContext = new SActivationContext(sgame, this, TriggerSet.None, NullSEntity.Instance);
				context = new AddOrRemoveAbilityContext(ref activationContext, this);
			}

			this.scard = scard;

			// Base and temporary health are each set to full. Example: card health 4 with cached
			// ModifyHealth 1 and ModifyTemporaryHealth 2 gives base 5 of 5 and temporary 2 of 2,
			// so health is 7 of 7.
			if (scard != null)
			{
				UpdateAttack ();
				this.Energy = scard.CardData.Energy;
				int val = scard.GetCachedValue(CardEffect.EffectCache.ModifyHealth);
				this.baseHealth = this.baseHealthMax = scard.CardData.health + val;
				this.temporaryHealth = this.temporaryHealthMax = scard.GetCachedValue(CardEffect.EffectCache.ModifyTemporaryHealth);
					scard.ParentEntityIid = this.Iid;
				this.OnAddOrRemoveAbilities (ref context);
			}
		}

		/// <summary>
		/// Copies every stored field onto a new creature bound to the given game, keeping the same
		/// iid. The card is cloned first, and a failed card clone yields null. The clone is
		/// registered with AddEntityClone only when a game is given.
		/// </summary>
		public SCreature Clone(SGame sgame)
		{
			var scardclone = this.scard.Clone(sgame);
			if (!XDebug.Verify(scardclone != null))
				return null;
				
			var clone = new SCreature();

			// clone everything
			clone.sgame = sgame;
			clone.iid = this.iid;
			clone.scard = scardclone;

			clone.controller = this.controller;
			clone.lane = this.lane;
			clone.attack = this.attack;
			clone.baseHealth = this.baseHealth;
			clone.baseHealthMax = this.baseHealthMax;
			clone.temporaryHealth = this.temporaryHealth;
			clone.temporaryHealthMax = this.temporaryHealthMax;

			clone.energy = this.energy;
			clone.turnCreated = this.turnCreated;

			clone.StandardActions = this.StandardActions;
			clone.MoveActions = this.MoveActions;

			clone.flags = this.flags;

			if (sgame != null) {
				sgame.AddEntityClone (this.iid, clone);
			}

			return clone;
		}

		/// <summary>
		/// Checks if the creature is owned by the player and in a teams lane (control allows ownership to be changed).
		/// </summary>
		/// <returns><c>true</c> if the creature is owned by the player, and in a teams lane - <c>false</c> otherwise.</returns>
		/// <param name="sgame">Sgame.</param>
		/// <param name="player">Player.</param>
		public bool CanBeControlledBy(SGame sgame, int player) { return sgame.CanControlLane(player, this.TeamIndex, this.lane); }
		public bool IsPlayersTurn(SGame sgame) { return sgame.IsTeamsTurn(this.TeamIndex); }

		/// <summary>
		/// Returns 0 for a creature that blocks like a defender, 2 for one that blocks like a
		/// lurker, and 1 otherwise. These two cases never overlap, because IsLurker excludes
		/// Defender.
		/// </summary>
		public int GetLaneLine()
		{
			if (BlocksLikeDefender)
			{
				return 0;
			}
			if (BlocksLikeLurker)
			{
				return 2;
			}
			return 1;
		}
		public bool IsLurker { get { return this.HasEffectFlag(CardEffectFlag.Backline) && !this.HasEffectFlag(CardEffectFlag.Defender); } }
		public bool IsDefender { get { return this.HasEffectFlag(CardEffectFlag.Defender); } }
		/// <summary>
		/// Both reduce to having the role and either no Stealth or broken stealth, so a stealthed
		/// creature takes its blocking role only once its stealth is broken.
		/// </summary>
		bool BlocksLikeLurker { get { return IsLurker && (!HasStealth || (HasStealth && HasBrokenStealth)); } }
		bool BlocksLikeDefender { get { return IsDefender && (!HasStealth || (HasStealth && HasBrokenStealth)); } } 


			public bool HasAttackRestriction (SGame sgame)
			{
			return HasEffectFlag(CardEffectFlag.CannotAttack);
			}
			
			public bool CanAttack(SGame sgame) {
			// All must hold: a valid creature with a card, alive, on its team's turn, able to act,
			// holding an action that allows an attack, not under CannotAttack, and not a defender
			// barred from attacking.
			return IsValid (this) && IsAlive && IsPlayersTurn (sgame) && !CannotAct (sgame) && HasActionAllowingAttack && !HasAttackRestriction(sgame) && !DefenderCantAttack;
			}

			public bool CanAttackLane (SGame sgame, int teamIndex, int targetLane)
			{
			// Relies on the ThreatenResult ordering: any result at or above CanAttackMinion counts
			// as a permitted attack.
			return CanAttack(sgame) && ThreatensLane(sgame, teamIndex, targetLane) >= ThreatenResult.CanAttackMinion;
			}

		public bool CanAttackPlayerThroughLane(SGame sgame, int teamIndex, int targetLane)
		{
			if (!XDebug.Verify(sgame != null))
				return false;

			STeam team = sgame.teams[teamIndex];
			if (!XDebug.Verify(team != null) || !team.lanes.IsValidIdx(targetLane))
				return false;

			SCreature creature = team.GetCreatureFromLane(targetLane);

			// A player is attacked through a lane only when the attack on that lane is allowed and
			// the lane holds no creature.
			return CanAttackLane(sgame, teamIndex, targetLane) && null == creature;
		}

		/// <summary>
		/// Checks run in order: same team, defender unable to attack, CannotAttack, invalid lane,
		/// then a target more than one lane from the attacker. Only then are occupants considered.
		/// Lane indexes compare the attacker's own lane number against the defending team's lanes.
		/// </summary>
		public ThreatenResult ThreatensLane(SGame sgame, int teamIndex, int targetLane)
		{
			if (this.TeamIndex == teamIndex) {
				return ThreatenResult.NotEnemy;
			}
			if (DefenderCantAttack) {
				return ThreatenResult.DefendersCantAttack;
			}
			if (this.HasAttackRestriction(sgame)) {
				return ThreatenResult.AttackRestriction;
			}

			STeam team = sgame.GetTeam(teamIndex);
			if (!team.lanes.IsValidIdx(targetLane)) {
				return ThreatenResult.InvalidLane;
			}
			if (Math.Abs(this.lane - targetLane) > 1)
				return ThreatenResult.OutOfRange;

			// The two check lanes are the other lanes within one of the attacker: lane-1, lane and
			// lane+1 without the target. Example: an attacker in lane 2 targeting lane 1 checks
			// lanes 2 and 3; targeting lane 2, it checks lanes 1 and 3.
			int lurkerCheckLeftLane = targetLane != this.lane - 1 ? this.lane - 1 : this.lane;
			int lurkerCheckRightLane = targetLane != this.lane + 1 ? this.lane + 1 : this.lane;

			var agile = this.HasEffectFlag(CardEffectFlag.Agile);
			var trident = this.HasEffectFlag(CardEffectFlag.TridentAttack);

			// For an occupied target, TridentAttack and then Agile allow the attack outright. A
			// target blocking like a defender is always attackable. A lurker is hidden if a check
			// lane holds a non-lurker. Any other target is shielded when a check lane holds a
			// defender.
			var targetCreature = team.lanes[targetLane].creature;
			if (targetCreature != null)
			{
				if (trident) {
					return ThreatenResult.CanAttackMinionViaTridentAttack;
				}
				if (agile) {
					return ThreatenResult.CanAttackMinionViaAgile;
				}

				if (targetCreature.BlocksLikeDefender)
				{
					return ThreatenResult.CanAttackMinionWithDefender;
				}

				// target is a lurker
				if (targetCreature.BlocksLikeLurker)
				{
					// check adjacent creatures for non-lurk
					SCreature lurkerCheckLeftCreature = team.GetCreatureFromLane(lurkerCheckLeftLane);
					// A lurker stays attackable only while every occupied check lane holds another
					// creature that also blocks like a lurker.
					if (lurkerCheckLeftCreature != null && !lurkerCheckLeftCreature.BlocksLikeLurker)
					{
						return ThreatenResult.Lurking;
					}

					SCreature lurkerCheckRightCreature = team.GetCreatureFromLane(lurkerCheckRightLane);
					if (lurkerCheckRightCreature != null && !lurkerCheckRightCreature.BlocksLikeLurker)
					{
						return ThreatenResult.Lurking;
					}
				}
				else
				{
					// check adjacent creatures for defender
					SCreature leftCreature = team.GetCreatureFromLane(lurkerCheckLeftLane);
					if (leftCreature != null && leftCreature.BlocksLikeDefender)
					{
						return ThreatenResult.Defended;
					}

					SCreature rightCreature = team.GetCreatureFromLane(lurkerCheckRightLane);
					if (rightCreature != null && rightCreature.BlocksLikeDefender)
					{
						return ThreatenResult.Defended;
					}
				}

				return ThreatenResult.CanAttackMinion;
			}
			else // empty lane
			{
				// On an empty lane, TridentAttack still returns its minion result, and Agile
				// reaches the player directly.
				if (trident) {
					return ThreatenResult.CanAttackMinionViaTridentAttack;
				}
				if (agile) {
					return ThreatenResult.CanAttackPlayerViaAgile;
				}

				// Any creature in either check lane, whatever its role, blocks an attack on the
				// player.
				SCreature leftCreature = team.GetCreatureFromLane(lurkerCheckLeftLane);
				if (leftCreature != null)
				{
					return ThreatenResult.MinionBlockingPlayer;
				}

				SCreature rightCreature = team.GetCreatureFromLane(lurkerCheckRightLane);
				if (rightCreature != null)
				{
					return ThreatenResult.MinionBlockingPlayer;
				}
				return ThreatenResult.CanAttackPlayer;
			}
		}

		public bool CanMove(SGame sgame)
		{
			// Moving needs the normal play phase, its team's turn, a valid living creature that is
			// not Immobile and can act, and some action that allows a move.
			return sgame.IsNormalPlayGamePhase && this.IsPlayersTurn(sgame) && IsValid (this) && IsAlive && !Immobile && !CannotAct(sgame) && this.HasActionAllowingMove;
		}
		public int GetMoveRange(SGame sgame)
		{
			// Teleport reaches LanesPerSide - 1 lanes, so with 4 lanes per side it can reach lane
			// 0 from lane 3. Without Teleport, the range is 1.
			return !HasEffectFlag(CardEffectFlag.Teleport) ? 1 : sgame.LanesPerSide - 1;
		}

		/// <summary>
		/// The moving player must control the target lane. A distance of 0 or beyond the move range
		/// fails. An occupied lane is allowed only when the player also controls the occupant's
		/// lane and the occupant can itself move at least that distance.
		/// </summary>
		public bool CanMoveToLane(SGame sgame, int playerIndex, int lanePlayer, int laneTeam, int targetLane)
		{
			if (!sgame.CanControl(playerIndex, lanePlayer, laneTeam, targetLane))
			{
				return false;
			}
			if (CanMove(sgame))
			{
				STeam team = sgame.GetTeam(laneTeam);
				int distance = Math.Abs(this.lane - targetLane);
				if ((distance <= 0) || (distance > this.GetMoveRange(sgame)))
				{
					return false;
				}
				SCreature targetCreature = team.GetCreatureFromLane(targetLane);
				if (targetCreature == null || (team.CanControl(sgame, playerIndex, targetCreature.Lane) && targetCreature.CanMove(sgame) && distance <= targetCreature.GetMoveRange(sgame)))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Yields lanes lazily, and only while CanMove holds and the creature sits in its own team
		/// lane. The range is clamped to the player's first and last lane. Each candidate must be
		/// empty or hold a creature able to move at least the same distance.
		/// </summary>
		public IEnumerable<int> GetMoveDestinations (SGame sgame)
		{
			if (!CanMove (sgame)) {
				yield break;
			}

			SPlayer player = sgame.players [GetPlayerIdx (sgame)];
			STeam team = player.Team;
			if (!XDebug.Verify (null != team && ReferenceEquals (team.GetCreatureFromLane (this.lane), this))) {
				yield break;
			}

			int firstLane;
			int lastLane;
			player.GetLaneIndexes (out firstLane, out lastLane);

			// Example: lane 1, range 1 and player lanes 0 to 3 give candidates 0 and 2. With
			// Teleport and 4 lanes per side, lanes 0 to 3 are candidates except lane 1.
			int firstLaneInRange = Math.Max (this.lane - GetMoveRange (sgame), firstLane);
			int lastLaneInRange = Math.Min (this.lane + GetMoveRange (sgame), lastLane);

			for (int targetLane = firstLaneInRange; targetLane <= lastLaneInRange; ++targetLane) {
				if (targetLane == lane)
					continue;

				int dist = Math.Abs (targetLane - lane);

				SCreature otherCreatureInLane = team.lanes [targetLane].creature;
				if (otherCreatureInLane == null || (otherCreatureInLane.CanMove (sgame) && dist <= otherCreatureInLane.GetMoveRange (sgame))) {
					yield return targetLane;
				}
			}
		}

		/// <param name="onlyAbilitiesThatRequireAnAction">Only return true if at least one of the active abilities costs an action (so the player cannot hold mouse down to repeatedly fire ability)</param>
		public bool CanActivateAnyAbilities(SGame sgame, bool onlyAbilitiesThatRequireAnAction, bool requireTarget, bool onlyLocallyRevealedAbilities)
		{
			// Stops at the first Activate ability, optionally only one with an action cost, that
			// some player controlling the creature's lane can activate now without a target check.
			// When asked, the ability must also be revealed to the local player.
			var abilities = Abilities.GetAbilities(CardData);
			for (var i = 0; i < abilities.Length; ++i)
			{
				var ability = abilities[i];
				if (ability.Data.triggerFlags.HasTrigger(Trigger.Activate))
				{
					if (onlyAbilitiesThatRequireAnAction ? ability.Cost.costAction : true)
					{
						foreach (var player in sgame.players)
						{
							if (this.CanBeControlledBy (sgame, player.Index))
							{
								if (CanActivateAbility(sgame, player, ability, i, false))
								{
									if (!onlyLocallyRevealedAbilities || Player.IsAbilityRevealedToLocalPlayer(ability))
									{
										return true;
									}
								}
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Evaluates if there are any abilities triggered by the <see cref="Trigger.Activate"/> event.
		/// </summary>
		/// <returns><c>true</c>, if there are any activatable abilities, <c>false</c> otherwise.</returns>
		public bool HasActivatableAbilities ()
		{
			foreach (var ability in Abilities.GetAbilities (CardData)) {
				// not checking ability.Cost.costAction or activator revealed or condition, since that 
				// function handles that (that's why it's necessarily expensive).
				if (ability.IsAlive && ability.Data.triggerFlags.HasTrigger (Trigger.Activate)) {
					return true;
				}
			}
			return false;
		}

		public bool HasTags (IEnumerable<string> tags) { return scard.HasTags (tags); }
		/// <summary>
		/// A null cost is free. Otherwise energy is subtracted, any action and energy-action costs
		/// are consumed, and the life cost is applied last through Sap as a modifier ability rather
		/// than as damage.
		/// </summary>
		public bool PayAbilityCost (SGame sgame, SPlayer activatingPlayer, SCardAbility ability)
		{
			if (null == ability.Cost) {
				return true;
			}

			// When CanPayAbilityCost refuses, payment still goes ahead unless the life cost
			// exceeds current health or the ability carries DisallowSacrificeOnSap.
			if (!CanPayAbilityCost(sgame, ability)) {
				// allow remove health cost to kill 
				if (ability.Cost.costCreatureLife > CurHealth || (ability.Data.abilityFlags & CardAbilityData.Flags.DisallowSacrificeOnSap) != 0) {
					return false;
				}
			}

			int numStatChanges = 0;
			var oldHealth = this.CurHealth;
			var costcreaturelife = ability.Cost.costCreatureLife;
			var oldEnergy = this.Energy;
			this.Energy -= ability.Cost.costEnergy;
			// numStatChanges becomes 1 only when energy actually changed, and the cost
			// presentation below is built only in that case.
			numStatChanges |= ((oldEnergy != this.Energy) ? 1 : 0);
			if (ability.Cost.costAction) {
				ConsumeActivateAbilityAction();
			}
			if (ability.Cost.costEnergyAction) {
				ConsumeEnergyAction ();
			}

			// presentation of costs
			if (0 != numStatChanges && sgame.IsPresentation) {
				using (var presentation = new Presentation ("Creature.PayAbilityCost")) {
					var creatureIid = this.Iid;
					var carditid = IID.Invalid;
					if (this.HasCard) {
						carditid = this.scard.iid;
					}

					var curhp = this.CurHealth;
					var maxhp = this.MaxHealth;
					var energy = this.Energy;
					var flags = this.flags;
					var presentationFlags = GetPresentationFlags (sgame);
					var animTime = GameDatabase.Instance.uiData.CreatureHealthModifySec;

					presentation.Sequence (creatureIid, PresentationChannel.Property, 0f, animTime, delegate {
						var creature = GameController.Instance.GetObject<Creature> (creatureIid);
						if (creature != null) {
							if (oldHealth != curhp) {
								creature.ModifyHealth(curhp, animTime);
								creature.MaxHealth = maxhp;
							}
							if (oldEnergy != energy) 
							{
								creature.UpdateEnergy(energy);
							}
							creature.Flags = flags;
							creature.PresentationFlags = presentationFlags;
						}
						if (carditid.IsValid) {
							var card = GameController.Instance.GetObject<Card> (carditid);
							card.SetHealth (curhp, maxhp);
						}
					});
				}
			}

			// simulate sap
			if (0 != costcreaturelife) {
				// Example: a life cost of 2 adds a sap modifier carrying -2, sourced from the
				// ability's card guid.
				this.Sap (
					sgame,
					      ability.CardGuid,
					costcreaturelife);
			}

			return true;
		}

		/// <summary>
		/// The life check allows a cost equal to current health unless DisallowSacrificeOnSap is
		/// set; a larger cost always fails. Example: a cost of 2 at health 2 passes without the
		/// flag and fails with it.
		/// </summary>
		public bool CanPayAbilityCost (SGame sgame, SCardAbility ability)
		{
			if (null == ability.Cost) {
				return true;
			}

			if ((ability.Cost.costCreatureLife) > this.CurHealth || (ability.Cost.costCreatureLife == this.CurHealth && (ability.Data.abilityFlags & CardAbilityData.Flags.DisallowSacrificeOnSap) != 0)) {
				return false;
			}
			// Energy is compared only while Energy is 0 or more, so a negative energy value never
			// blocks an energy cost.
			if (ability.Cost.costEnergy > this.Energy && this.Energy >= 0) {
				return false;
			}

			if (ability.Cost.costAction) {
				if (!this.HasActionAllowingActivateAbility || this.CannotAct(sgame)) {
					return false;
				}
			}
			if (ability.Cost.costEnergyAction) {
				if (this.Suppressed || !HasEnergyAction || this.CannotAct(sgame)) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Healing fills base health up to its max, reduced by a negative temporary max and floored
		/// at 0, and puts any overshoot into temporary health up to its max. Example: base 2 of 5,
		/// temporary 0 of 2, value 4: room is 3, so base becomes 5 and temporary becomes 1.
		/// </summary>
		public static void HealthIncrementBaseTemporary (ref int baseHealth, int baseHealthMax, ref int temporaryHealth, int temporaryHealthMax, int value)
		{
			int baseIncreaseMax = (baseHealthMax - baseHealth); // (Total max - base max)
			// the temp is there, and negative, increase base by the max down to the current temp 
			// total is now base max - temp
			if (temporaryHealthMax < 0) {
				// truncate at 0
				baseIncreaseMax = XMath.Max (0, baseIncreaseMax + temporaryHealthMax);
			}
			// surplus
			if (value > baseIncreaseMax) {
				// base is maxed out
				baseHealth = baseHealthMax;

				// temp += a - baseIncreaseMax; a - baseIncreaseMax is the overshoot,
				// so this adds the overshoot into temp
				if (temporaryHealthMax > 0) {
					temporaryHealth = XMath.Clamp (temporaryHealth + value - baseIncreaseMax, 0, temporaryHealthMax);
				}
				else {
					// Example with a negative temporary max: base 2 of 5 with temporary max -1
					// gives room 2. Healing 2 stays in the else branch and gives base 4. Healing 3
					// sets base to 5 and temporary health to -1.
					temporaryHealth = temporaryHealthMax;
				}
			}
			else {
				baseHealth += value;
			}
		}

		public void HealthIncrementBaseTemporary (SGame sgame, int value)
		{
			HealthIncrementBaseTemporary (ref baseHealth, baseHealthMax, ref temporaryHealth, temporaryHealthMax, value);
			// Fires PropertyChanged whenever value is non-zero, even if capping left health
			// unchanged.
			if (value != 0) {
				SAbilities.TriggerAbilities (new SActivationContext (sgame, this, Trigger.PropertyChanged, this));
			}
		}

		/// <summary>
		/// Decrement the specified value from the current temporary and base health. the value should be positive.
		/// </summary>
		/// <param name="value">Value.</param>
		public void HealthDecrementTemporaryBase (SGame sgame, int value)
		{
			HealthDecrementTemporaryBase (ref this.baseHealth, ref this.temporaryHealth, value);
			if (value != 0) 
			{
				SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.PropertyChanged, this));
			}
		}

		/// <summary>
		/// Temporary health absorbs damage first, and the rest comes off base health, which is
		/// floored at 0. Example: temporary 2, base 5, damage 4 gives temporary 0 and base 3. A
		/// negative temporary value is left as it is, and the full damage goes to base.
		/// </summary>
		public static void HealthDecrementTemporaryBase (ref int baseHealth, ref int temporaryHealth, int value)
		{
			if (temporaryHealth >= value) {
				temporaryHealth = temporaryHealth - value;
				return;
			}

			if (temporaryHealth > 0) {
				value -= temporaryHealth;
				temporaryHealth = 0;
			}

			baseHealth = XMath.Max (baseHealth - value, 0);
		}

		/// <summary>
		/// A delta of 0 takes the decrement path with 0, which changes nothing and fires no
		/// trigger.
		/// </summary>
		public void HealthModify (SGame sgame, int delta)
		{
			if (delta > 0) {
				HealthIncrementBaseTemporary (sgame, delta); // surplus value 
			} else {
				HealthDecrementTemporaryBase (sgame, -delta);
			}
		}

		public static void HealthModify (ref int healthBase, int healthBaseMax, ref int temporaryHealth, int temporaryHealthMax, int delta)
		{
			if (delta > 0) {
				HealthIncrementBaseTemporary (ref healthBase, healthBaseMax, ref temporaryHealth, temporaryHealthMax, delta); // surplus value 
			} else {
				HealthDecrementTemporaryBase (ref healthBase, ref temporaryHealth, -delta);
			}
		}

		/// <summary>
		/// Checks run in order: the activating player's turn, a living creature in play, a living
		/// ability with an Activate trigger, not stunned, and the once-per-turn limit. Then come
		/// the creature's cost and the player's cost, graveyard or library targets, optional full
		/// targeting, and the activation condition.
		/// </summary>
		public bool CanActivateAbility(SGame sgame, SPlayer activatingPlayer, SCardAbility ability, int abilityIndex, bool requireTarget = false)
		{
			if (!XDebug.Verify(null != activatingPlayer))
				return false;

			if (!sgame.IsPlayersTurn(activatingPlayer.Index))
			{
				return false;
			}

			if (!this.IsAlive || !this.IsInPlay(sgame))
			{
				return false;
			}

			if (!ability.IsAlive)
			{
				return false;
			}

			if (!ability.IsTriggered(Trigger.Activate))
			{
				return false;
			}

			if (this.Stunned)
			{
				return false;
			}

			// A once-per-turn ability is refused when its recorded usedOnTurn equals the current
			// game turn.
			if (ability.OncePerTurn && ability.usedOnTurn == sgame.Turn)
			{
				return false;
			}

			if (!CanPayAbilityCost(sgame, ability))
			{
				return false;
			}

			if (!activatingPlayer.CanPayAbilityCost(this, ability))
			{
				return false;
			}

			if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard | new TargetFlagSet(TargetFlag.Graveyard, TargetFlag.InGraveyard))
				&& !ability.HasGraveyardTargets(sgame, this, Trigger.Activate))
			{
				return false;
			}

			if (ability.Data.targetFlags.HasFlags(TargetFlag.Library, TargetFlag.InLibrary)
				&& !ability.HasLibraryTargets(sgame, this, Trigger.Activate))
			{
				return false;
			}

			// Defer to the analysis targeting
			if (requireTarget && null == sgame.GetTargets(activatingPlayer, this, ability, abilityIndex))
			{
				return false;
			}

			if (null != ability.Data.activationConditionEval)
			{
				var targetContextUnused = new SActivationContext(sgame, this);
				// The condition is evaluated against a context that has only the game and this
				// creature, and a result of 0 blocks activation.
				if (0L == ability.Data.activationConditionEval.Evaluate(ref targetContextUnused))
				{
					return false;
				}
			}
			return true;
		}

		public static bool IsValid(SCreature creature)
		{
			// Validity needs a non-null creature whose card passes SCard.IsValid. Health and lane
			// are not checked here.
			return creature != null && SCard.IsValid(creature.scard);
		}

		/// <summary>
		/// On the controller's turn, the per-turn bits are cleared and the actions are reset to
		/// just the energy action plus one standard action. The client is updated, then
		/// BeginPlayPhase triggers fire. On the other turn, only BeginOpponentPlayPhase fires. In
		/// both cases, beginning-of-turn abilities expire, and the result reports whether any were
		/// removed.
		/// </summary>
		public bool BeginPlayPhase(SGame sgame, bool activeTurn)
		{
			if (activeTurn)
			{
				MovedThisTurn = false;
				AttackedThisTurn = false;
				AttackedThisTurnUsingStandard = false;
				JustChangedControllerThisTurn = false;

				InitializeStartControlActions ();
				StandardActions += 1;
				if (sgame.IsPresentation) {
					using (var presentation = new Presentation ("Creature.BeginPlayPhase")) {
						var creatureiid = this.Iid;
						var cflags = this.flags & CreatureFlags.PresentMask;
						var standardActions = this.StandardActions;
						var moveActions = this.MoveActions;
						var presentationFlags = GetPresentationFlags (sgame);
						presentation.Sequence (creatureiid, 0f, delegate {
							var creature = GameController.Instance.GetObject<Creature> (creatureiid);
							creature.Flags = cflags;
							creature.StandardActions = standardActions;
							creature.MoveActions = moveActions;
							creature.PresentationFlags = presentationFlags;
						});
					}
				}

				// my turn
				SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BeginPlayPhase, this));
			}
			else
			{
				// opponent's turn
				SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BeginOpponentPlayPhase, this));
			}
			var context = new SActivationContext(sgame, this, TriggerSet.BeginPlayPhases, this);
			return RemoveExpiredAbilities(ref context, SCardAbility.Flags.ExpiresAtBeginningOfTurn);
		}
		/// <summary>
		/// Triggers fire before ClearActions, so they still see this turn's remaining actions.
		/// End-of-turn abilities then expire for either side. A creature left in play but no longer
		/// alive is killed here.
		/// </summary>
		public void EndPlayPhase(SGame sgame, bool isActiveTurn) {
			if (isActiveTurn)
			{
				// my turn
				SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.EndPlayPhase, this));

				ClearActions ();

				if (sgame.IsPresentation) { 
					var creatureiid = this.Iid;
					using (var presentation = new Presentation ("Creature.EndPlayPhase")) {
						var flags = this.flags;
						var standardActions = this.StandardActions;
						var moveActions = this.MoveActions;
						presentation.Sequence (creatureiid, PresentationChannel.Property, 0f, delegate {
							var creature = GameController.Instance.TryGetObject<Creature> (creatureiid);
							if (XDebug.Verify(creature != null)) {
								creature.Flags = flags;
								creature.StandardActions = standardActions;
								creature.MoveActions = moveActions;
								creature.UpdateActionIndicators ();
							}
						});
					}
				}
			} 
			else
			{
				// opponent's turn
				SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.EndOpponentPlayPhase, this));
			}
			var context = new SActivationContext(sgame, this, new TriggerSet(Trigger.EndPlayPhase, Trigger.EndOpponentPlayPhase), this);
			RemoveExpiredAbilities(ref context, SCardAbility.Flags.ExpiresAtEndOfTurn);

			if (this.IsInPlay (sgame) && !this.IsAlive) {
				GameSimulator.KillCreature (sgame, this);
			}
		}

		/// <summary>
		/// A version of worker function for health update presentations that sequences
		/// the creatures and cards health update at the current time that can be used
		/// from other functions. Parameter "modify" determines whether the "ModifyHealth"
		/// version is called. If false then 'SetHealth' if called instead.
		/// </summary>
		public void SequenceHealthUpdate(SGame sgame, bool modify=true)
		{
			// The creature and card displays get the health values read now. With modify, the
			// creature's health change is animated over CreatureHealthModifySec; without it, both
			// values are set directly.
			if (sgame.IsPresentation) {
				using (var presentation = new Presentation ("Creature.HealthUpdate")) {
					var creatureiid = this.Iid;
					var newHealth = this.CurHealth;
					var maxHealth = this.MaxHealth;
					var animTime = GameDatabase.Instance.uiData.CreatureHealthModifySec;
					IID scardiid = IID.Invalid;
					if (HasCard) {
						scardiid = scard.Iid;
					}

					presentation.Sequence (creatureiid, PresentationChannel.Property, 0f, animTime, delegate {
						var creature = GameController.Instance.GetObject<Creature> (creatureiid);
						if (XDebug.Verify(creature != null)) {
							if (modify) {
								creature.ModifyHealth (newHealth, animTime);
							} else {
								creature.SetHealth (newHealth, maxHealth);
							}
						}
						if (scardiid.IsValid) {
							var card = GameController.Instance.GetObject<Card> (scardiid);
							if (XDebug.Verify(card != null)) {
								card.SetHealth (newHealth, maxHealth);
							}
						}
					});
				}
			}
		}

		public void WardEffect(SGame sgame)
		{
			if (sgame.IsPresentation) {
				SequenceFx("Creature.Warded", GameDatabase.Instance.prefabs.WardedFx);
			}
		}
		public void CantHealEffect (SGame sgame) {
			if (sgame.IsPresentation) {
				SequenceFx ("Creature.CantHeal", GameDatabase.Instance.prefabs.CantHealFx);
			}
		}
		/// <summary>
		/// Nothing happens for a regeneration of 0 or at full health. A positive amount on a
		/// creature that CanBeHealed refuses only plays the can't-heal effect. Example: automatic
		/// 0, cached 2, health 3 of 5: HealthIncrementBaseTemporary adds 2.
		/// </summary>
		public void Regenerate(SGame sgame)
		{
			int regenerate = ComputeRegeneration ();
			if (0 != regenerate) {
				// heal delta
				if (CurHealth != MaxHealth) {
					if (regenerate > 0 && !CanBeHealed) {
						CantHealEffect (sgame);
						return;
					}

					HealthIncrementBaseTemporary (sgame, regenerate);

					SequenceHealthUpdate (sgame);

					if (sgame.IsPresentation) {
						var creatureiid = this.Iid;
						using (var presentation = new Presentation ("Creature.Regenerate")) {
							presentation.Sequence (creatureiid, PresentationChannel.Property, 0f, delegate {
								var creature = GameController.Instance.TryGetObject<Creature> (creatureiid);
								if (XDebug.Verify (creature != null)) {
									creature.PlayFxFromPrefab (GameDatabase.Instance.prefabs.RegenerateFx, creature);
								}
							});
						}
					}
				}
			}
		}

		/// <summary>
		/// Takes the larger of the game-wide automatic regeneration and the card's cached
		/// Regenerate value.
		/// </summary>
		public int ComputeRegeneration () {
			int automaticRegeneration = GameDatabase.Instance.gameData.AutomaticRegeneration;
			int regenerate = scard.GetCachedValue(CardEffect.EffectCache.Regenerate);
			return Math.Max(automaticRegeneration, regenerate);
		}

		public void SequenceFx(string desc, FxRoot fxPrefab, PresentationChannel channel = PresentationChannel.Property, int intensity = 0)
		{
			if (!XDebug.Verify(fxPrefab != null))
				return;

			using (var presentation = new Presentation (desc)) {
				var creatureiid = this.Iid;
				presentation.Sequence (creatureiid, PresentationChannel.Property, 0f, delegate {
					var creature = GameController.Instance.TryGetObject<Creature> (creatureiid);
					if (XDebug.Verify(creature != null))
					{
						creature.PlayFxFromPrefab (fxPrefab, creature, intensity);
					}
				});		
			}
		}
		/// <summary>
		/// Blight is added as a modifier ability whose two values are both -blight, rather than by
		/// editing health directly. The effect plays with the blight amount as its intensity.
		/// </summary>
		public void Blight(SGame sgame)
		{
			var blight = scard.GetCachedValue(CardEffect.EffectCache.Blight);
			if (blight > 0) {
				var context = new SActivationContext (sgame, this, TriggerSet.None, this);
				var blightData = CardAbilityDatabase.Instance.BlightModifier;
				if (!XDebug.Verify (blightData != null))
					return;
				var values = new AbilityValue[] { new AbilityValue (-blight), new AbilityValue (-blight) };
				var blightAbility = new SCardAbility (blightData, GUID.Invalid, null, SCardAbility.Flags.None, values, this.scard.revealed);
				AddAbility (ref context, blightAbility);

				if (sgame.IsPresentation) {
					SequenceFx ("Creature.Blight", GameDatabase.Instance.prefabs.BlightFx, intensity: blight);
				} 
			}
		}

		/// <summary>
		/// Only positive values apply. The sap is recorded as a modifier ability with one value of
		/// -value, tagged with the given card guid.
		/// </summary>
		public void Sap(SGame sgame, GUID cardGuid, int value)
		{
			if (value > 0) {
				var context = new SActivationContext (sgame, this, TriggerSet.None, this);
				var sapData = CardAbilityDatabase.Instance.SapModifier;
				if (!XDebug.Verify (sapData != null))
					return;
				var values = new AbilityValue[] { new AbilityValue (-value) };

				var sapAbility = new SCardAbility (sapData, cardGuid, null, SCardAbility.Flags.None, values, this.scard.revealed);
				AddAbility (ref context, sapAbility);
			}
		}

		public void RevealStealthAll(SGame sgame)
		{
			if (scard != null) {
				scard.RevealStealthAll (sgame);
			}
		}

		/// <summary>
		/// Acts once, for a stealthed creature whose stealth is not yet broken. It reveals to all
		/// players if not already revealed to all, marks stealth broken and fires BreakStealth. The
		/// caller's presentation then advances by the reveal's length.
		/// </summary>
		public void TryRevealStealthAndPresent(SGame sgame, Presentation presentation)
		{
			if (HasStealth && scard != null && !HasBrokenStealth) {
				if (this.scard.revealedStealth != sgame.AllPlayersRevealedFlags) {
					RevealStealthAll (sgame);
				}
				this.HasBrokenStealth = true;

				SAbilities.TriggerAbilities (new SActivationContext(sgame, this, Trigger.BreakStealth, this));

				if (sgame.IsPresentation) {
					float sequenceStealthReveal = 0f; 
					{
						using (Presentation p = Presentation.Build(sgame, "TryRevealStealthAndPresent"))
							sequenceStealthReveal = Creature.PresentStealthCreatureReveal(sgame, this, p);
					}
					if (presentation != null) {
						presentation.MergeChildren();
						presentation.IncrementCurrentTime(sequenceStealthReveal);
					}
				}
			}
		}

		public void GrantStandardAction()
		{
			StandardActions++;
		}

		public void GrantMoveAction()
		{
			MoveActions++;
		}

		private void ClearActions()
		{
			HasEnergyAction = false;
			StandardActions = 0;
			MoveActions = 0;
			HasUsedFrenzyAction = false;
			HasUsedHasteAction = false;
			HasUsedSwiftAction = false;
		}

		/// <summary>
		/// Every action count and used-action bit is cleared, and only the energy action is left
		/// available.
		/// </summary>
		private void InitializeStartControlActions()
		{
			ClearActions ();
			HasEnergyAction = true;
		}

		/// <summary>
		/// The attack is paid from the first available of Frenzy, Haste, then a standard action. A
		/// standard payment also sets AttackedThisTurnUsingStandard, which makes Frenzy available
		/// for a DoubleStrike creature.
		/// </summary>
		public void ConsumeAttackAction()
		{
			if (this.CheatHasInfiniteActions) {
				return;
			}
			if (HasFrenzyActionAvailable) {
				HasUsedFrenzyAction = true;
			} else if (HasHasteActionAvailable) {
				HasUsedHasteAction = true;
			} else if (XDebug.Verify (StandardActions > 0)) {
				this.StandardActions--;
				AttackedThisTurnUsingStandard = true;
			}
			PresentConsumeAction ();
		}

		/// <summary>
		/// A move is paid from Swift, then a move action, then Haste or a standard action through
		/// ConsumeRushOrStandardAction.
		/// </summary>
		public void ConsumeMoveAction()
		{
			if (this.CheatHasInfiniteActions) {
				return;
			}
			if (HasSwiftActionAvailable) {
				HasUsedSwiftAction = true;
			} else if (HasMoveAction) {
				if (XDebug.Verify(this.MoveActions > 0)) this.MoveActions--;
			} else {
				ConsumeRushOrStandardAction ();
			}
			PresentConsumeAction ();
		}

		/// <summary>
		/// An ability action is paid from Haste first, then a standard action.
		/// </summary>
		public void ConsumeActivateAbilityAction ()
		{
			if (CheatHasInfiniteActions) {
				return;
			}
			ConsumeRushOrStandardAction ();
			PresentConsumeAction ();
		}

		private bool ConsumeRushOrStandardAction ()
		{
			if (HasHasteActionAvailable) {
				HasUsedHasteAction = true;
				return true;
			}
			if (XDebug.Verify (StandardActions > 0)) {
				this.StandardActions--;
				return true;
			}
			return false;
		}

		public void ConsumeEnergyAction ()
		{
			HasEnergyAction = false;
		}

		/// <summary>
		/// Unlike Present, this passes the full flag word rather than the PresentMask subset, and
		/// it refreshes the controller's action indicators.
		/// </summary>
		void PresentConsumeAction ()
		{
			if (sgame.IsPresentation) {
				using (var presentation = new Presentation ("Creature.ConsumeAction")) {
					var creatureiid = this.Iid;
					var flags = this.flags;
					var presentationFlags = GetPresentationFlags (sgame);
					var standardActions = this.StandardActions;
					var moveActions = this.MoveActions;
					presentation.Sequence (creatureiid, PresentationChannel.Property, 0f, 0f, delegate {
					var creature = GameController.Instance.TryGetObject<Creature> (creatureiid);
					if(null != creature) {
					creature.Flags = flags;
						creature.PresentationFlags = presentationFlags;
					creature.StandardActions = standardActions;
					creature.MoveActions = moveActions;
					creature.Controller.UpdateCreatureActionIndicators();
					}
				});
				}
			}
		}
		private void removeInPlayAbilities(SGame sgame)
		{
			if (XDebug.Verify(this.scard != null && sgame != null)) {
				// setup a SCardAbility.ChangeContext
				var activationContext = new SActivationContext(sgame, this, TriggerSet.None, NullSEntity.Instance);
				var context = new AddOrRemoveAbilityContext(ref activationContext, this);
				removeInPlayAbilities(ref context);
			}
		}
		/// <summary>
		/// The card's in-play abilities are removed, then the shared change path runs so that
		/// attack, tags and stealth are re-evaluated.
		/// </summary>
		private void removeInPlayAbilities(ref AddOrRemoveAbilityContext context)
		{
			scard.RemoveInPlayAbilities (ref context);
			OnAddOrRemoveAbilities (ref context);
		}

		/// <summary>
		/// Removed the creature from play, the creature has to be in play for this call to have any effect.
		/// </summary>
		/// <returns><c>true</c>, if the creature was returned from play, <c>false</c> otherwise.</returns>
		/// <param name="activationContext">Activation context.</param>
		public bool ReturnFromPlay (SActivationContext activationContext)
		{
			// Captured first, because IsAlive reads the Destroyed bit set below.
			bool wasAlive = IsAlive;
			SPlayer owningPlayer = activationContext.sgame.GetPlayer (OwnerIndex);
			if (!XDebug.Verify(owningPlayer != null)) {
				return false;
			}

			STeam teams = activationContext.sgame.GetTeam (TeamIndex);
			// The creature leaves its lane only if it is in play. Abilities are removed, and the
			// creature is marked destroyed and unregistered either way.
			if (IsInPlay (activationContext.sgame)) {
				teams.RemoveCreatureFromLane (this);
			}

			var context = new AddOrRemoveAbilityContext (ref activationContext, this);
			this.removeInPlayAbilities (ref context);

			this.Destroyed = true;

			activationContext.sgame.RemoveEntity(this.Iid);

			if (activationContext.sgame.IsPresentation) {
				using (var presentation = new Presentation ("Creature.RemoveFromPlay")) {
					var creatureiid = this.Iid;
					var carditid = this.SCard.Iid;
					// A creature that was alive returns through the client's ReturnFromPlay.
					// Otherwise, the client restores the destroyed creature or, if none exists,
					// bounces the card from the owner's graveyard.
					if (wasAlive) {
						var abilities = this.Abilities.Clone ();
						presentation.Sequence(creatureiid, 0f, 0f, delegate {
							var creature = GameController.Instance.GetObject<Creature>(creatureiid);
							if(XDebug.Verify(creature != null))
							{
								creature.ReturnFromPlay (abilities);
							}
						});
					} else { 
						var owningplayeriid = owningPlayer.Iid;
						presentation.Sequence(carditid, 0f, 0f, delegate {
							// presentation mocks up sending a no health creature to graveyard, 
							// so update the scard display here.
							var creature = GameController.Instance.GetObject<Creature>(creatureiid);
							if (creature != null) {
								creature.ReturnFromDestruction ();
							} else {
								var card = GameController.Instance.GetObject<Card>(carditid);
								var player = GameController.Instance.TryGetObject<Player>(owningplayeriid);
								if (XDebug.Verify(card != null) && XDebug.Verify(player != null)) {
									player.Graveyard.Bounce (card);
								}			
							}
						});
					}
				}
			}
			return true;
		}

		/// <summary>
		/// The creature moves out of the old team's lane, takes the new controller and enters the
		/// new lane. The vacated lane's enchantment and any relation-bound abilities are then
		/// handled. Triggers fire, actions reset to the energy action, energy refills from card
		/// data, and the moved bit clears.
		/// </summary>
		public void ChangeController(SGame sgame, SPlayer newController, int newLaneIndex)
		{
			STeam teamController = newController.Team;
			int prevteam = this.TeamIndex;
			STeam teamPrevController = sgame.GetTeam(prevteam);
			int prevLaneIndex = this.lane;

			// remove from old lane
			teamPrevController.RemoveCreatureFromLane(this);

			// add to new lane
			controller = teamController.TeamIndex;
			teamController.AddCreatureToLane(this, newLaneIndex);

			SLaneEnchantment lane = teamPrevController.GetEnchantmentFromLane(prevLaneIndex);

			// This bit makes JustCameUnderControlThisTurn true, so Haste applies and Swift and
			// Frenzy need Haste for the rest of the turn.
			JustChangedControllerThisTurn = true;

			// An enchantment on the vacated lane whose abilities depend on the lane being
			// unoccupied gets ExpireUnoccupiedAbilities.
			if (lane != null && (lane.AbilityFlags & SCardAbility.Flags.AbilitySourceUnoccupied) != 0)
			{
				SAbilities.TriggerAbilities(new SActivationContext(sgame, lane, Trigger.ExpireUnoccupiedAbilities, this));
			}

			// For each ability marked ExpiresWhenSourceRelationChanged whose source entity still
			// exists, an expiry is scheduled rather than run here.
			if (this.Abilities.HasOverride) {
				foreach (var ability in Abilities.GetAbilities(CardData)) {
					if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceRelationChanged) != 0) {
						ISEntity abilitySource = sgame.GetEntity(ability.Source);
						if (abilitySource != null) {
							sgame.Schedule (
								TriggerQueueNode.Type.ExpiresWhenSourceRelationChangedAbilities, 
								new SActivationContext (sgame, this, TriggerSet.None, abilitySource));
						}
					}
				}
			}

			// re-activate abilities!
			SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.ChangeController, this));

			InitializeStartControlActions ();

			if (CardData.HasEnergy) {
				Energy = CardData.Energy;
			}

			MovedThisTurn = false;

			if (sgame.IsPresentation) { 
				using (var presentation = Presentation.Build (sgame, "ChangeController")) {
					var crIid = Iid;
					var flags = this.flags;
					var standardActions = StandardActions;
					var moveActions = MoveActions;
					var cardiid = SCard.Iid;
				var owner = SCard.owner;
					var cardguid = SCard.CardGuid;

					var burnState = SCard.BurnState;
					var cardFlags = scard.Flags;
					var revealedFlags = sgame.AllPlayersRevealedFlags; 

					var energy = Energy;
					presentation.Sequence (crIid, PresentationChannel.All, 0f, 0f, delegate {
						var creature = GameController.Instance.GetObject<Creature> (crIid);
						if (creature != null) {
							// update flags
							creature.Flags = flags;
							creature.StandardActions = standardActions;
							creature.MoveActions = moveActions;
							creature.UpdateEnergy(energy);
							creature.Controller.UpdateCreatureActionIndicators();
							creature.Controller.UpdatePlayerModifierActionIndicators();
						}

						GameController.TrackCard(owner, controller, cardiid, cardguid, burnState, cardFlags, revealedFlags, CardTracker.TrackedZone.InPlay);
					});
				}
			} else if (sgame.IsPopulateOnReload) {
				GameController.TrackCard(this.scard.owner, this.controller, this.scard.iid, this.scard.cardguid, this.scard.BurnState, scard.Flags, sgame.AllPlayersRevealedFlags, CardTracker.TrackedZone.InPlay);
			}
		}

		/// <summary>
		/// Fields are folded in a fixed order that Print repeats exactly. The controller is cast to
		/// byte, so only its low 8 bits count, and negative ints enter as their uint bit patterns.
		/// </summary>
		public uint Checksum (uint cur, ChecksumFlags checksumFlags)
		{
			var val = cur;

			if (0 == (checksumFlags & ChecksumFlags.IgnoreIid))
			{
				val = CRC32.Add ((uint)Iid, val);
			}

			val = scard.Checksum(val, checksumFlags);
			val = CRC32.Add ((byte)controller, val);
			val = CRC32.Add ((uint)lane, val);
			val = CRC32.Add ((uint)attack, val);
			val = CRC32.Add ((uint)baseHealth, val);
			val = CRC32.Add ((uint)baseHealthMax, val);
			val = CRC32.Add ((uint)temporaryHealth, val);
			val = CRC32.Add ((uint)temporaryHealthMax, val);
			val = CRC32.Add ((uint)energy, val);
			val = CRC32.Add (StandardActions, val);
			val = CRC32.Add (MoveActions, val);
			val = CRC32.Add ((uint)flags, val);
			return val;
		}

		/// <summary>
		/// Writes one line per field, with its value and the running CRC after it, so a mismatch
		/// with another checksum can be traced to the first differing field.
		/// </summary>
		public uint Print (StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			var val = cur;
			if (0 == (checksumFlags & ChecksumFlags.IgnoreIid))
			{
				strb.AppendFormat("iid: {0} [{1:x}]\n", (uint)Iid, val = CRC32.Add((uint)Iid, val));
			}
			val = scard.Print(strb, val, checksumFlags);
			strb.AppendFormat("controller: {0} [{1:x}]\n", controller, val = CRC32.Add ((byte)controller, val));
			strb.AppendFormat("lane: {0} [{1:x}]\n", lane, val = CRC32.Add ((uint)lane, val));
			strb.AppendFormat("static attack: {0} [{1:x}]\n", attack, val = CRC32.Add ((uint)attack, val));
			strb.AppendFormat("baseHealth: {0} [{1:x}]\n", baseHealth, val = CRC32.Add ((uint)baseHealth, val));
			strb.AppendFormat("baseHealthMax: {0} [{1:x}]\n", baseHealthMax, val = CRC32.Add ((uint)baseHealthMax, val));
			strb.AppendFormat("temporaryHealth: {0} [{1:x}]\n", temporaryHealth, val = CRC32.Add ((uint)temporaryHealth, val));
			strb.AppendFormat("temporaryHealthMax: {0} [{1:x}]\n", temporaryHealthMax, val = CRC32.Add ((uint)temporaryHealthMax, val));
			strb.AppendFormat("energy: {0} [{1:x}]\n", energy, val = CRC32.Add ((uint)energy, val));
			strb.AppendFormat("standardActions: {0} [{1:x}]\n", StandardActions, val = CRC32.Add (StandardActions, val));
			strb.AppendFormat("moveActions: {0} [{1:x}]\n", MoveActions, val = CRC32.Add (MoveActions, val));
			strb.AppendFormat("flags: {0} [{1:x}]\n", flags, val = CRC32.Add ((uint)flags, val));
			return val;
		}

		/// <summary>
		/// Call this after a change in a conditional ability's parameters.
		/// </summary>
		public void UpdateCachedEvalValues (ref SActivationContext activationContext)
		{
			// Dead creatures are skipped. The change path runs only when the card reports that its
			// cached values changed.
			if (!this.IsAlive)
				return;

			var context = new AddOrRemoveAbilityContext (ref activationContext, this);
			if (this.SCard.UpdateCachedEvalValues (ref context)) {
				OnAddOrRemoveAbilities (ref context);
			}
		}

		/// <summary>
		/// The single exit of every ability change. It recomputes attack, fires PropertyChanged on
		/// an attack or tag change, and breaks stealth lost through abilities. It sequences the
		/// client update, schedules ability-change handling, and queues the creature for the
		/// pending health pass.
		/// </summary>
		private void onAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context) {
			SGame sgame = context.ActivationContext.sgame;

			var oldAttack = attack;
			UpdateAttack();

			var attackChanged = (oldAttack != this.attack);

			var oldTags = context.OldTags;
			// Tags count as changed when exactly one of the old and new sets is null, or when both
			// exist and differ as sets.
			var tagsChanged = ((oldTags == null) ? (Tags != null) : (Tags == null) || !oldTags.SetEquals(Tags));

			if (attackChanged || tagsChanged)
			{
				SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.PropertyChanged, this));
			}

			// Stealth lost because an ability went away breaks it, but only if it had stealth
			// before and was not already broken.
			bool breakStealth = context.HadStealth && !HasStealth && !HasBrokenStealth;
			if (breakStealth) {
				HasBrokenStealth = true;
				SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BreakStealth, this));
			}

			// presentation of stats
			if (sgame.IsPresentation && this.IsAlive && this.IsInPlay(sgame)) {
				using (var presentation = new Presentation ("Creature.OnAddOrRemoveAbilities")) {
					if (breakStealth)
					{
						float tilLongShowStealthFx = Creature.PresentStealthCreatureReveal(sgame, this, presentation);
						presentation.IncrementCurrentTime(tilLongShowStealthFx);
					}
					var crIid = Iid;
					var creatureAttack = this.attack;
					var flags = this.flags;
					var standardActions = StandardActions;
					var moveActions = MoveActions;
					var presentationFlags = GetPresentationFlags (sgame);
					var creatureAbilities = this.Abilities.Clone ();
					// The lane line is refreshed on the client only when the blocking role changed
					// between the context's capture and now.
					bool updateLaneLine = context.OldLaneLine != GetLaneLine();
					var addedConditionEvalAbilities = context.AddedConditionEvalAbilities;
					var removedConditionEvalAbilities = context.RemovedConditionEvalAbilities;
					presentation.Block (scard.Iid, PresentationChannel.Property, 0f, 0f);
					presentation.Sequence(crIid, PresentationChannel.Property, 0f, delegate {
						var creature = GameController.Instance.GetObject<Creature>(crIid);
						if (creature != null) {
							// Overwrite abilities blob on creature with effective abilities.
							creature.OverwriteAbilities (creatureAbilities);
							creature.Attack = creatureAttack;
							creature.Flags = flags;
							creature.StandardActions = standardActions;
							creature.MoveActions = moveActions;
							creature.PresentationFlags = presentationFlags;
							creature.SetupAttackHealthText();
							if (updateLaneLine) {
								creature.UpdateLaneLine();
							}

							if (!creature.HasStealthAndIdentityHidden) {
								if (attackChanged) {
									creature.PlayFxFromPrefab(GameDatabase.Instance.prefabs.CreatureAttackChangeFx);
								}
							}

							CardAbilities.TryPlayConditionEvalAbilitiesFx(addedConditionEvalAbilities, creature, true);
							CardAbilities.TryPlayConditionEvalAbilitiesFx(removedConditionEvalAbilities, creature, false);

							creature.SetupArt(creature.CardDataOrStealthCardData);
							creature.UpdateCardText();

							creature.Controller.UpdateCreatureActionIndicators();
						}
					});
				}
			}

			SAbilities.TryScheduleOnAbilitiesChanged(ref context, this);
			// Health maximums are not recomputed here. FinalizeEnterPlay removes this entry for
			// the creature and runs ProcessPendingOnAddOrRemoveAbilities.
			sgame.PendingOnAddRemoveAbilities.Add(this.iid);
		}

		/// <summary>
		/// Re-derives both health maximums from card data and cached modifiers. For a living
		/// creature, base health moves by the change in base max; temporary health gains any
		/// increase in its max and is otherwise clamped to the new max. Example: base 3 of 5 with
		/// the max now 3 gives base 1.
		/// </summary>
		public void ProcessPendingOnAddOrRemoveAbilities (SGame sgame)
		{
			var oldBaseHealthMax = this.baseHealthMax;
			var oldTemporaryHealthMax = this.temporaryHealthMax;
			var oldHealth = this.CurHealth;

			baseHealthMax = this.scard.CardData.health + this.scard.GetCachedValue(CardEffect.EffectCache.ModifyHealth);
			temporaryHealthMax = this.scard.GetCachedValue (CardEffect.EffectCache.ModifyTemporaryHealth);

			var tempHealthAdded = 0;
			var baseHealthAdded = 0;
			if (this.IsAlive) {
				tempHealthAdded = (temporaryHealthMax - oldTemporaryHealthMax);
				baseHealthAdded = (baseHealthMax - oldBaseHealthMax);
				baseHealth += baseHealthAdded;

				// Example: temporary 2 of 2 with the max now 4 gives 4; with the max now 1 it
				// gives 1.
				if (tempHealthAdded > 0) {
					this.temporaryHealth += tempHealthAdded;
				} else {
					this.temporaryHealth = XMath.Min (temporaryHealth, temporaryHealthMax);
				}
			}

			bool healthChanged = (oldHealth != this.CurHealth);
			if (healthChanged) {
				SAbilities.TriggerAbilities (new SActivationContext (sgame, this, Trigger.PropertyChanged, this));
			}

			// presentation of stats
			if (sgame.IsPresentation && this.IsAlive && this.IsInPlay (sgame)) {
				using (var presentation = new Presentation ("Creature.OnAddOrRemoveAbilities")) {
					var crIid = Iid;
					var creatureAttack = this.Attack;
					var creatureMaxHealth = this.MaxHealth;
					var creatureCurHealth = this.CurHealth;
					var creatureAbilities = this.Abilities.Clone ();
					presentation.Block (scard.Iid, PresentationChannel.Property, 0f, 0f);
					presentation.Sequence (crIid, PresentationChannel.Property, 0f, delegate {
						var creature = GameController.Instance.GetObject<Creature> (crIid);
						if (creature != null) {
							creature.OverwriteAbilities (creatureAbilities);
							creature.Attack = creatureAttack;
							creature.SetHealth (creatureCurHealth, creatureMaxHealth);
							creature.SetupAttackHealthText ();
							if (!creature.HasStealthAndIdentityHidden) {
								if (healthChanged) {
									creature.PlayFxFromPrefab (GameDatabase.Instance.prefabs.CreatureHealthChangeFx);
								}
							}	
							creature.UpdateCardText ();
						}
					});
				}
			}
			// A maximum drop can leave a creature in play with no health, and it is killed here. A
			// non-null result from KillCreature is reported through Verify.
			if (this.IsInPlay(sgame) && !this.IsAlive) {
				// if creature's full health param change killed it
				string result = GameSimulator.KillCreature (sgame, this);
				XDebug.Verify (null == result, result);
			}
		}

		/// <summary>
		/// A cardless creature refuses. The new context makes this creature both actor and owner
		/// while keeping the caller's triggers and value store. A dead creature accepts only
		/// abilities marked GrantToDead.
		/// </summary>
		public bool AddAbility (ref SActivationContext activationContext, SCardAbility ability)
		{
			if (!this.HasCard) {
				return false;
			}

			var newContext = new SActivationContext (activationContext.sgame, this, activationContext.triggers, this,
			  Relation.Owner, activationContext.ValueStore);
			var context = new AddOrRemoveAbilityContext (ref newContext, this);

			if (!ability.GrantToDead && !IsAlive) {
				return false;
			}

			if (!scard.AddAbility (ability, ref context)) {
				return false;
			}

			this.OnAddOrRemoveAbilities (ref context);

			return true;
		}

		/// <summary>
		/// Needs a living creature. The change path runs only when the card reports that it removed
		/// the ability.
		/// </summary>
		public bool RemoveAbility (ref SActivationContext activationContext, CardAbilityData abilityData, IID sourceIid)
		{
			if (!this.IsAlive)
			{
				return false;
			}
			var context = new AddOrRemoveAbilityContext (ref activationContext, this);
			if (!scard.RemoveAbility (abilityData, sourceIid, ref activationContext))
			{
				return false;
			}
			this.OnAddOrRemoveAbilities (ref context);

			return true;
		}

		/// <summary>
		/// The change path runs only when the card reports that abilities matching mask expired.
		/// The two-argument overload passes NullSEntity.Instance as the source.
		/// </summary>
		public bool RemoveExpiredAbilities (ref SActivationContext activationContext, SCardAbility.Flags mask, ISEntity source)
		{
			if (!HasCard) {
				return false;
			}

			var context = new AddOrRemoveAbilityContext (ref activationContext, this);
			if (!scard.RemoveExpiredAbilities (ref context, mask, source)) {
				return false;
			}
			OnAddOrRemoveAbilities (ref context);
			return true;
		}

		public bool RemoveExpiredAbilities (ref SActivationContext context, SCardAbility.Flags mask)
		{
			return this.RemoveExpiredAbilities (ref context, mask, NullSEntity.Instance);
		}

		/// <summary>
		/// Adds moving into range abilities if effective (provided an alternative for setting source).
		/// </summary>
		/// <returns><c>true</c>, if the ability was added, <c>false</c> if unchanged.</returns>
		public bool AddMovingIntoRangeAbilities (ref SActivationContext context)
		{
			if (!HasCard) {
				return false;
			}

			var changeContext = new AddOrRemoveAbilityContext (ref context, this);
			if (!scard.abilities.AddMovingIntoRangeAbilities (ref changeContext)) {
				return false;
			}

			OnAddOrRemoveAbilities (ref changeContext);

			return true;
		}

		/// <summary>
		/// This method, UnsuppressSourcedAbilities and RemoveSourcedAbilities share one pattern: do
		/// nothing without a card, and run the change path only when the card's abilities report a
		/// change.
		/// </summary>
		public void SuppressSourcedAbilities (
			ref SActivationContext activationContext, 
			IID source, 
			HashSet<GUID> abilityGuids) {

			if (!HasCard) {
				return;
			}

			var context = new AddOrRemoveAbilityContext (ref activationContext, this);
			if (!scard.abilities.SuppressSourcedAbilities (this, source, abilityGuids, ref context)) {
				return;
			}
			OnAddOrRemoveAbilities (ref context);
		}

		public void UnsuppressSourcedAbilities (
			ref SActivationContext activationContext, 
			IID source, 
			HashSet<GUID> abilityGuids) {

			if (!HasCard) {
				return;
			}

			var context = new AddOrRemoveAbilityContext (ref activationContext, this);
			if (!scard.abilities.UnsuppressSourcedAbilities (this, source, abilityGuids, ref context)) {
				return;
			}
			OnAddOrRemoveAbilities (ref context);
		}

		public void RemoveSourcedAbilities (
			ref SActivationContext activationContext, 
			IID source, 
			HashSet<GUID> abilityGuids) {

			if (!HasCard) {
				return;
			}
			var context = new AddOrRemoveAbilityContext (ref activationContext, this);
			// The actor is set to this creature before the card removes the sourced abilities.
			context.ActivationContext.sactor = this;
			if (!scard.abilities.RemoveSourcedAbilities (this, source, abilityGuids, ref context)) {
				return;
			}
			OnAddOrRemoveAbilities (ref context);
		}

		public void UpdateConditionalAbilities (ref SActivationContext activationContext)
		{
			if (!HasCard) {
				return;
			}

			var context = new AddOrRemoveAbilityContext (ref activationContext, this);
			if (!this.scard.abilities.UpdateConditionalAbilities (this, ref context)) {
				return;
			}
			this.OnAddOrRemoveAbilities (ref context);
		}

		/// <summary>
		/// Expects a creature that has a card, is not destroyed and is no longer alive. Its in-play
		/// abilities are removed, it is marked destroyed and unregistered, and it drops its card.
		/// </summary>
		public void FinalizeRemoveCard (SGame sgame)
		{
			if (!XDebug.Verify (this.SCard != null, "FinalizeRemoveCard failed (no card)")) {
				return;
			}

			if (!XDebug.Verify (!this.Destroyed && IsAlive == false, "FinalizeRemoveCard failed: {0} is destroyed ({1}).", this, Destroyed)) {
				return;
			}
			removeInPlayAbilities (sgame);
			this.Destroyed = true;
			sgame.RemoveEntity (this.Iid);
			this.scard = null;
		}

		public void FinalizeEnterPlay (ref SActivationContext activationContext)
		{
			// Pending health maximums are applied before EnteringPlay is cleared, because IsAlive
			// treats an entering creature as alive whatever its health.
			if (sgame.PendingOnAddRemoveAbilities.Contains(this.Iid)) {
				sgame.PendingOnAddRemoveAbilities.Remove (this.Iid);
				this.ProcessPendingOnAddOrRemoveAbilities (sgame);
			}

			this.IsEnteringPlay = false;

			// Once EnteringPlay is off, a creature whose health ended at 0 is killed here.
			if (!IsAlive) {
				GameSimulator.KillCreature (activationContext.sgame, this);
			}
		}

		public void FinalizeDeath (ref SActivationContext activationContext, bool removeFromPlay)
		{
			var sgame = activationContext.sgame;
			if (!XDebug.Verify (sgame != null)) {
				return;
			}

			// Skips an already destroyed creature, one still in play, or one without a card.
			if (this.Destroyed || this.IsInPlay (sgame) || !this.HasCard) {
				return;
			}

			SPlayer owningPlayer = sgame.GetPlayer (OwnerIndex);

			// simulate exit play.
			if (!removeFromPlay) {
				var context = new AddOrRemoveAbilityContext (ref activationContext, this);
				removeInPlayAbilities (ref context);
				owningPlayer.SendCardToGraveyard (sgame, this.SCard);
			}

			if (sgame.IsPresentation) {
				using (var presentation = new Presentation ("SCreature.FinalizeDeath")) {
					float graveyardAddTime = GameDatabase.Instance.uiData.GraveyardAddTimeSec;
					int ownerIndex = owningPlayer.Index;
					var graveyardIid = owningPlayer.Iid;
					var crIid = Iid;
					var carditid = this.SCard.Iid;
					var burnState = SCard.BurnState;

					var cardflags = SCard.Flags;
					var cardguid = SCard.CardGuid;
					var attack = UnclampedAttack;
					var health = MaxHealth;
					var abilities = Abilities.Clone ();
					var revealedFlags = sgame.AllPlayersRevealedFlags;
					// The graveyard block starts 0.1 seconds before the add time ends, floored at
					// 0, and lasts 0.1 seconds. Example: an add time of 0.5 blocks from 0.4 to
					// 0.5.
					presentation.Block (graveyardIid, PresentationChannel.Graveyard, 
						XMath.Max(graveyardAddTime - 0.1f, 0f), 0.1f);

					presentation.Block (carditid, PresentationChannel.Property, 0f, graveyardAddTime);
					presentation.Sequence (crIid, PresentationChannel.Position, 0f, graveyardAddTime, delegate {
						var creature = GameController.Instance.GetObject<Creature> (crIid);
						if (creature != null) {
							FxRoot fxPrefab;
							if (removeFromPlay) {
								GameController.TrackCard (ownerIndex, ownerIndex, carditid, cardguid, burnState, cardflags, revealedFlags, CardTracker.TrackedZone.Banished);

								creature.SetState (Creature.State.Banished);
								creature.RemoveFromGame ();
								fxPrefab = creature.BanishFxPrefab;
							} else {
								creature.OverwriteAbilities(abilities);
								creature.SendToGraveyard ();
								fxPrefab = creature.DeathFxPrefab;
							}
							creature.PlayFxFromPrefab (fxPrefab);
						}

						var card = GameController.Instance.GetObject<Card> (carditid);
						if (card != null) {
							card.Attack = attack;
							card.SetHealth (health, health);
						}
					});
				}
			} else if (sgame.IsPopulateOnReload) {
				var scard = this.SCard;
				GameController.TrackCard (scard.owner, scard.owner, scard.iid, scard.cardguid, scard.BurnState, scard.Flags, sgame.AllPlayersRevealedFlags, removeFromPlay ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Graveyard);

			}

			Destroyed = true;
			sgame.RemoveEntity (Iid);
			if (removeFromPlay) {
				sgame.RemoveEntity (this.SCard.Iid);
			}
		}

		private void UpdateAttack () {
			// Floored at 0. Example: card attack 3 with cached ModifyAttack -5 stores 0.
			attack = Math.Max(scard.CardData.attack + scard.GetCachedValue(CardEffect.EffectCache.ModifyAttack), 0);
		}

		public override string ToString()
		{
			GUID cardGuid = GUID.Invalid;
			if (SCard != null)
				cardGuid = SCard.Guid;
			return string.Format("SCreature({0}[{1}])@{2}",
				Name != null ? Name : "(null)", cardGuid, Iid);
		}

		/// <summary>
		/// Rejects the creature unless the card finishes its own first pass, its owner matches, the
		/// iid is not already registered, the controller matches the player's team, and the
		/// player's lane holds this creature. Only then is the game set and the entity restored.
		/// </summary>
		public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
		{
			if (!XDebug.Verify(scard != null, "Creature deserialization null scard")) {
				return false;
			}
			if (!scard.OnAfterJsonDeserialize1Self(sgame, this, sgame.AllPlayersRevealedFlags, sgame.RevealMask(OwnerIndex))) {
				return false;
			}
			if (!XDebug.Verify(scard.owner == OwnerIndex, "Creature deserialization card owner mismatch")) {
				return false;
			}
			if (!XDebug.Verify(null == sgame.GetEntity<SEntity>(Iid), "Creature deserialization Iid duplication")) {
				return false;
			}
			if (!XDebug.Verify(controller == sgame.GetTeamIndex(splayer.Index), "Creature deserialization controller mismatch")) {
				return false;
			}
			if (!XDebug.Verify(splayer.OwnLanes.GetCreature(lane) == this, "Creature deserialization lane mismatch")) {
				return false;
			}
			 
			this.sgame = sgame;

			sgame.RestoreEntity(Iid, this);
			return true;
		}

		public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
		{
			if (!scard.OnAfterJsonDeserialize2Post(sgame, this)) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns a new flag word with the bit set or cleared and leaves the input unchanged.
		/// </summary>
		private static CreatureFlags BitSet (CreatureFlags flags, CreatureFlags flag, bool set)
		{
			if (!set) {
				return flags & ~flag;
			}
			return flags | flag;
		}


		/// <summary>
		/// Returns true if this is a defender whose controlling player lacks the tag allowing defenders to attack.
		/// </summary>
		public bool DefenderCantAttack {
			// Non-defenders are never barred. A defender with no resolvable player cannot attack.
			// Otherwise, it may attack only when the controlling player's abilities carry the
			// DefendersCanAttack tag.
			get {
				if (!IsDefender) {
					return false;
				}
				int playerIdx = this.GetPlayerIdx (sgame);
				if (playerIdx < 0) {
					return true;
				}
				var player = sgame.GetPlayer (playerIdx);
				return !player.Abilities.HasTag (player.CardData, "DefendersCanAttack");
			}
		}

		/// <summary>
		/// Scarred blocks all healing. A creature with no resolvable player can be healed. A
		/// blighted creature cannot be healed while its controlling player carries the
		/// MinionsWithBlightCantHeal tag.
		/// </summary>
		public bool CanBeHealed {
			get {
				// this is how the creature, when scarred, deals with ANY healing.
				// Currently used by regeneration, which uses incrementbasetemporal
				if (HasEffectFlag (CardEffectFlag.Scarred)) {
					return false;
				}
				int playerIdx = this.GetPlayerIdx (sgame);
				if (playerIdx < 0) {
					return true;
				}
				var player = sgame.GetPlayer (playerIdx);
				if (player.Abilities.HasTag (player.CardData, "MinionsWithBlightCantHeal")
					&& scard.GetCachedValue (CardEffect.EffectCache.Blight) > 0) {
					return false;
				}
				return true;
			}
		}

		#endregion // Creature
	}
}

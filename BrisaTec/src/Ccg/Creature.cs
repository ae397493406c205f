/*
 * Presents one creature token on the board and keeps it in step with the simulation's creature
 * that shares its Iid. It mirrors that creature's team, actions, flags, attack and health, and
 * draws the framed art, power and health emblems, cycling ability icons, glows and attack prongs.
 * Any question about what the creature may do is answered by looking it up in
 * GameController.Instance.SGame. Pointer input drives selection, tooltips, zoom, the action menu,
 * drag targeting and ability activation. The usual lifecycle is Instantiate, then Init, which
 * calls SetCard. Combat and move animations end in Settle, which returns the creature to
 * IdleInPlay and refreshes its indicators.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
using Caldavo;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg {
/// <summary>
/// Awake caches this HighlightSelector, and most highlight calls below use that cached reference
/// with no null check.
/// </summary>
[RequireComponent(typeof(HighlightSelector))]
public class Creature
    : Entity
    , IEntity
    , IBeginPlayPhaseHandler
    , IEndPlayPhaseHandler
    , ISelectableObject
    , IBeginDragHandler
    , IDragHandler
    , IEndDragHandler
    , IPointerEnterHandler
    , IPointerExitHandler
    , IPointerDownHandler
    , IPointerClickHandler
    , IZoomableObject
    , ICardContainer {
    
    #region Public Fields
    /// <summary>
    /// Renderer for the token art. SetupArt may swap in a copied material, and OnDestroy destroys
    /// whatever material instance it holds.
    /// </summary>
    public MeshRenderer art;
    /// <summary>
    /// Slab renderer whose mesh and material updateMesh picks from the lane line. EnableShadows
    /// toggles its shadow casting.
    /// </summary>
    public MeshRenderer background;

    /// <summary>
    /// Shares its mesh with the background slab. It is disabled while movement and combat
    /// animations play and re-enabled in Settle, and GetBottomVertex and tooltip positioning read
    /// its bounds and vertices.
    /// </summary>
    public MeshCollider meshCollider;
    /// <summary>
    /// Switched on when BeginModalTargeting opens the action menu and off again in
    /// onCancelActionMenu.
    /// </summary>
    public Canvas Canvas;
    /// <summary>
    /// The power and health emblems. While springs are enabled, their transforms are moved under a
    /// shared spring parent, so they can sit outside this creature's hierarchy.
    /// </summary>
    public PowerHealthText PowerText;
    public PowerHealthText HealthText;
    /// <summary>
    /// Rest positions for the emblems, placed from the SideConfig in OrientToFrontOrBackSide and
    /// UpdateOrientation. onSpringAnchorRest reparents an emblem back onto its anchor.
    /// </summary>
    public Transform PowerTextAnchor;
    public Transform HealthTextAnchor;
    /// <summary>
    /// Legacy Animation component that plays the hover, attack-prong and ability-targeting clips on
    /// separate layers. Its transform also parents the icons, glows and preview objects and is
    /// exposed as the IEntity Transform.
    /// </summary>
    public Animation AnimationRoot;

    /// <summary>
    /// Prong objects that Init hides. Clips on the AttackProngs layer drive them afterwards, and
    /// EnableShadows also sets their shadow casting.
    /// </summary>
    public Transform AttackProngLeft;
    public Transform AttackProngRight;
    #endregion

#region Private Fields
    /// <summary>
    /// Identity shared with the simulation. Every SGame lookup in this class goes through it.
    /// </summary>
    IID                 iid;
    /// <summary>
    /// Holds a team index, exposed as TeamIndex. Controller resolves the acting player from it
    /// together with the owner and the lane.
    /// </summary>
    int                 controller;
    /// <summary>
    /// Written directly by Init. The Flags setter also copies the stealth-broken bit onto the card.
    /// </summary>
    SCreature.CreatureFlags flags;
    PresentationFlag    presentationFlags;
    int                 attack;
    int                 curHealth;
    int                 maxHealth;
    GUID                currentFraming;
    /// <summary>
    /// Set directly by Init. Later writes go through StandardActions and MoveActions, which rebuild
    /// the cycling icons and card text.
    /// </summary>
    ushort              standardActions;
    ushort              moveActions;
    /// <summary>
    /// Created on demand while emblem springs are enabled. They are destroyed once the emblem has
    /// come to rest and been reattached.
    /// </summary>
    SpringAnchor        attackSpringAnchor;
    SpringAnchor        healthSpringAnchor;
    bool                attackHealthSpringsEnabled;
    /// <summary>
    /// The running begin or end hover coroutine. It is stopped before a new one starts, so only one
    /// runs at a time.
    /// </summary>
    Coroutine           ActionableHoverCoroutine;
    /// <summary>
    /// The card this token presents. RemoveLogical clears it, so most accessors go through HasCard
    /// or a null check.
    /// </summary>
    public Card         card;
	/// <summary>
	/// previousLane is kept so GetCardPosition can still place the card after lane has been
	/// cleared.
	/// </summary>
	public Lane			lane;
    public Lane         previousLane;
    /// <summary>
    /// The lane line UpdateLaneLine last applied. It starts at -1, which matches none of the
    /// transition pairs, so the first update plays no transition effect.
    /// </summary>
    int                 laneLine = -1;
    /// <summary>
    /// Any positive count keeps the prong logic treating this creature as defending.
    /// </summary>
    public int          PendingDefendCount = 0;
    TargetingArrowBase  targetingArrow;
    /// <summary>
    /// Set through SetState. The IdleInPlay, Attacking and other boolean properties are views of
    /// this one value.
    /// </summary>
    State               state = State.IdleInPlay;
    GameObject          agileGlow;
    Animator            activatableAbilityGlow;
    bool                combatPreviewEnabled;
    bool                isPendingAttack;
    Vector3             oldpos;
    float               beginDragTime;
    HighlightSelector   highlightSelector;
    MeshRenderer        combatPreviewSymbol;
    TypogenicText       combatPreviewText;
    /// <summary>
    /// Two icon instances that take turns: one is shown while the other is bound to the next entry,
    /// and the pair is swapped after each step.
    /// </summary>
    CreatureCyclingIcon cyclingIconCurrent, cyclingIconNext;
    /// <summary>
    /// Standalone icon objects that are destroyed whenever icons are rebuilt.
    /// </summary>
    public readonly List<GameObject> abilityIcons = new List<GameObject>();
    /// <summary>
    /// The icon data currently accounted for. addRemoveCyclingIcons diffs a freshly computed set
    /// against it to decide what to add and remove.
    /// </summary>
    HashSet<ICyclingIconData> abilityIconsData = new HashSet<ICyclingIconData>();
    /// <summary>
    /// Icon data keyed by SortOrder, which sets the cycling order. SortedList.Add throws on a
    /// duplicate key, so each shown entry needs its own SortOrder.
    /// </summary>
    SortedList<ulong, ICyclingIconData> cyclingIconsSorted = new SortedList<ulong, ICyclingIconData>();
    /// <summary>
    /// Pending transitions consumed by abilityIconCycle, removals before additions. While either
    /// queue is non-empty the cycle counts as busy.
    /// </summary>
    Queue<ICyclingIconData> abilityIconRemoves = new Queue<ICyclingIconData>();
    Queue<ICyclingIconData> abilityIconAdds = new Queue<ICyclingIconData>();
    /// <summary>
    /// Recorded from the first created icon and restored on each icon as it is rebound, so every
    /// cycled icon comes back at that scale.
    /// </summary>
    Vector3 abilityIconInitialScale;
    Coroutine abilityIconCoroutine;
    /// <summary>
    /// Hashed once so the agile glow animators are driven by id rather than by string.
    /// </summary>
    static readonly int animatorParamAgileGlowEnabled = Animator.StringToHash("Enabled");
    /// <summary>
    /// Records the frame in which the combat preview was hidden. A show call in that same frame
    /// passes false as the last LerpToggle argument instead of true.
    /// </summary>
    int combatPreviewDisableFrame;
    /// <summary>
    /// The numeric values become layer numbers on the legacy Animation component, which gives clips
    /// on higher layers priority when it blends.
    /// </summary>
    enum AnimationLayer {
        AttackProngs = 1,
        ActionableHover = 2,
        AbilityTargetingBegin = 3,
        AbilityTargetingLoop = 4,
        AbilityTargetingEnd = 5,
    }
    /// <summary>
    /// Visual state of the attack prongs, advanced only by updateAttackProngs.
    /// </summary>
    enum EAttackProngState {
        None,
        Shown,
        FrenzyDoubleProng,
        FrenzySingleProng,
        ThreatendByAnother,
    } EAttackProngState AttackProngState = EAttackProngState.None;
    /// <summary>
    /// Values are single bits, so SetPresentationFlag can combine them with OR and clear them with
    /// AND NOT.
    /// </summary>
    public enum PresentationFlag {
        JustCameUnderControlThisTurn = 1,
        AttackRestriction = 2,
    }
    public enum State {
        IdleInPlay,
        Attacking,
        Defending,
        Moving,
        Targeting,
        ActivatingAbility,
        Dying,
        GoingToGraveyard,
        Banished,
    }
    /// <summary>
    /// A click from the same pointer that arrives after InputNormalizer.LongPressSeconds is treated
    /// as the end of a long press and ignored.
    /// </summary>
    float               pointerDownTime;
    int                 pointerDownId;
    List<FxRoot>        persistentFxs;
    FxRoot              stealthFx;
    Coroutine           moveToLaneCoroutine;
    /// <summary>
    /// Created lazily the first time an energy icon is needed and reused afterwards, so the set
    /// difference sees the same object and does not re-add it.
    /// </summary>
    CyclingEnergyIconData cyclingEnergyIconData;
    bool                isThreatenedByAnotherCreature = false;
    /// <summary>
    /// Added once by StartTargetingHover and reused for every later targeting hover.
    /// </summary>
    AnimationLoopFade   AbilityTargetAnimationLoopFade;
#endregion

#region SCreature Field Accessors
    /// <summary>
    /// Stealth and identity-hidden both come from the card. With no card, both are false.
    /// </summary>
    bool HasStealth { get { return HasCard && card.HasStealth; } }
    public bool HasStealthAndIdentityHidden { get { return HasCard && card.HasStealthAndIdentityHidden; } }
    public override IEntity IEntity { get { return this; } }
    public IID Iid { get { return iid; } }
    /// <summary>
    /// Formats as the name followed by the Iid in brackets. Validate and ToString use it.
    /// </summary>
    public string Desc { get { return string.Format("{0}[{1}]", Name, Iid); } }
    public int PlayerIdx { get { return Controller.Index; } }
    public bool HasCard { get { return card != null; } }
    public BaseCard Card { get { return card; } }
    public GUID CardGuid { get { return card != null ? card.CardGuid : GUID.Invalid; } }
    public CardData CardData { get { return this.Card?.CardData; } }
    /// <summary>
    /// Shadows the lane field's name and returns -1 when the creature is not in a lane.
    /// </summary>
    public int Lane { get { return lane != null ? lane.Index : -1; } }
    /// <summary>
    /// With no card, this returns the default SAbilities value.
    /// </summary>
    public SAbilities Abilities { get { return card != null ? card.Abilities : default; } }
    #endregion

	#region ActionTarget
	public ActionTarget.Type ActionTargetType
	{
		get { return ActionTarget.Type.Creature; }
	}

	public ActionTarget BuildActionTarget()
	{
		return ActionTarget.BuildCreature(this);
	}

    #endregion

    #region IEntity Implementation
    public MonoBehaviour ToMonoBehaviour()
        { return this; }
    
    public Transform Transform
        { get { return AnimationRoot.transform; } }

    public bool PerformedTargetedAction { get; set; }

    #endregion

    #region Convenience Accessors
    
    public string Name
        { get { return (Card != null && CardData != null) ? CardData.name : ""; } }
    
    /// <summary>
    /// Recomputed on every read from owner, team and current lane, so the result can change when
    /// the creature moves or changes team.
    /// </summary>
    public Player Controller
        { get { return GameController.getActiveController(ActionTarget.Type.Creature, OwnerIndex, TeamIndex, Lane); } }
    
    public Player Owner {
        get {
            return OwnerIndex >= 0
                ? GameController.GetPlayer(OwnerIndex)
                : null;
        }
    }

    /// <summary>
    /// -1 when no card is attached. Owner then returns null instead of looking up a player.
    /// </summary>
    public int OwnerIndex {
        get {
            if (card == null) {
                return -1;
            }

            return card.Owner.Index;
        }
    }

    public int TeamIndex {
        get { return controller; }
        set { controller = value;}
    }

    
    public bool HasUsedHasteAction
        { get { return HasCreatureFlag(SCreature.CreatureFlags.UsedHasteAction); } }
    
    public bool HasUsedSwiftAction
        { get { return HasCreatureFlag(SCreature.CreatureFlags.UsedSwiftAction); } }
    
    public bool HasUsedFrenzyAction
        { get { return HasCreatureFlag(SCreature.CreatureFlags.UsedFrenzyAction); } }

    public bool AttackedThisTurn
        { get { return HasCreatureFlag(SCreature.CreatureFlags.AttackedThisTurn); } }
    
    public bool AttackedThisTurnUsingStandard
        { get { return HasCreatureFlag(SCreature.CreatureFlags.AttackedThisTurnUsingStandard); } }
    
    /// <summary>
    /// The extra haste action applies only on the turn the creature came under its controller's
    /// control.
    /// </summary>
    public bool HasHasteActionAvailable
        { get { return !HasUsedHasteAction && VisibleHaste && JustCameUnderControlThisTurn; } }
    
    /// <summary>
    /// Offered when unused, visible, and either the creature was already under control before this
    /// turn or it also has Haste. A creature that arrived this turn without Haste gets no swift
    /// action.
    /// </summary>
    public bool HasSwiftActionAvailable
        { get { return !HasUsedSwiftAction && VisibleSwift && (!JustCameUnderControlThisTurn || (JustCameUnderControlThisTurn && Haste)); } }
	/// <summary>
	/// Assigning it rebuilds the icon diff and the card text. Init writes the backing field
	/// directly and relies on SetCard to refresh.
	/// </summary>
	public ushort StandardActions
	{
		get { return standardActions;  }
		set
		{
			standardActions = value;
            addRemoveCyclingIcons();
            UpdateCardText();
		}
	}

	public ushort MoveActions
	{
		get { return moveActions; }
		set
		{
			moveActions = value;
            addRemoveCyclingIcons();
            UpdateCardText();
		}
	}

    /// <summary>
    /// Adds the pending haste action to the displayed count. For example, 1 standard action plus
    /// available haste shows 2, which selects the StandardAction2 icon.
    /// </summary>
    public ushort StandardActionsForTooltip {
        get { return (ushort) (StandardActions + (HasHasteActionAvailable ? 1 : 0)); }
    }

    public ushort MoveActionsForTooltip {
        get { return (ushort) (MoveActions + (HasSwiftActionAvailable ? 1 : 0)); }
    }

	public int Attack
	{
		// ZeroPower forces 0 whatever value was stored.
		get { return HasEffectFlag(CardEffectFlag.ZeroPower) ? 0 : attack; }
		set { attack = value; }
	}

	public int UnclampedAttack
	{
        // Rebuilt from the card's base attack plus the cached ModifyAttack value rather than from
        // the stored attack. Nothing here clamps it, so a base of 3 with a modifier of -5 gives
        // -2. SetupAttackHealthText sends this value to the card.
        get { return HasEffectFlag(CardEffectFlag.ZeroPower) ? 0 : CardData.attack + Abilities.GetCachedValue(CardData, CardEffect.EffectCache.ModifyAttack); }
	}

	public int DefaultAttack
		{ get { return CardData?.attack ?? 0; } }
    
    public int CurHealth {
        get { return curHealth; }
        set { curHealth = value; }
    }
    
    public int MaxHealth {
        get { return maxHealth; }
        set { maxHealth = value; }
    }
    
    public int DefaultHealth
        { get { return CardData?.health ?? 0; } }
    
    /// <summary>
    /// The setter pushes the stealth-broken bit onto the card so the card's stealth display
    /// matches.
    /// </summary>
    public SCreature.CreatureFlags Flags {
        get { return flags; }
        set { flags = value; onFlagsChanged(); }
    }

    /// <summary>
    /// Assigning it rebuilds icons and card text. SetPresentationFlag changes single bits without
    /// any refresh.
    /// </summary>
    public PresentationFlag PresentationFlags {
        get { return presentationFlags; }
        set {
            presentationFlags = value;
            addRemoveCyclingIcons();
            UpdateCardText();
        }
    }
    
    public int Energy {
        get { return card != null ? card.Energy : 0; }
        set { if(card != null) card.Energy = value; }
    }
    
    public CardData CardDataOrStealthCardData {
        get { return HasStealthAndIdentityHidden ? MTSingleton<CardDatabase>.Instance.StealthCreatureCardData : CardData; }
    }

    public bool FirstStrike
        { get { return HasEffectFlag(CardEffectFlag.FirstStrike); } }

    public bool Deadly
        { get { return HasEffectFlag(CardEffectFlag.DeathTouch); } }

    public bool LifeSteal
        { get { return HasEffectFlag(CardEffectFlag.LifeSteal); } }

    public bool LifeLink
        { get { return HasEffectFlag(CardEffectFlag.LifeLink); } }

    public bool Overrun
        { get { return HasEffectFlag(CardEffectFlag.Overrun); } }

    public bool Invulnerable
        { get { return HasEffectFlag(CardEffectFlag.Invulnerable); } }

    public bool Immobile
        { get { return HasEffectFlag(CardEffectFlag.Immobile); } }

    public bool Piercing
        { get { return HasEffectFlag(CardEffectFlag.Piercing); } }

    public int DamageReduction
        { get { return GetCachedValue(CardEffect.EffectCache.DamageReduction); } }

    public int Frailty
        { get { return GetCachedValue(CardEffect.EffectCache.Frailty); } }

    public int Focused
        { get { return GetCachedValue(CardEffect.EffectCache.Focused); } }

    public bool DoubleStrike
        { get { return HasEffectFlag(CardEffectFlag.DoubleStrike); } }

    public int CombatDamageClamp
        { get { return GetCachedValue(CardEffect.EffectCache.CombatDamageClamp); } }

    public bool Haste
        { get { return HasEffectFlag(CardEffectFlag.Haste); } }

    public bool Swift
        { get { return HasEffectFlag(CardEffectFlag.Swift); } }

    public bool DoubleDamageVsMinions
        { get { return HasEffectFlag(CardEffectFlag.DoubleDamageVsMinions); } }

    /// <summary>
    /// True only when Silenced and Unsilenceable are both set.
    /// </summary>
    public bool Suppressed
        { get { return HasEffectFlag(CardEffectFlag.Silenced) && HasEffectFlag(CardEffectFlag.Unsilenceable); } }

    /// <summary>
    /// Unlike Haste and Swift, these read the visible effect flags, so the UI does not show
    /// keywords that are not visible.
    /// </summary>
    public bool VisibleHaste
        { get { return HasVisibleEffectFlag(CardEffectFlag.Haste); } }

    public bool VisibleSwift
        { get { return HasVisibleEffectFlag(CardEffectFlag.Swift); } }
    
    public bool Dragging
        { get { return GameController.Instance.GetDraggingCreature() == this; } }

    public bool IdleInPlay
        { get { return state == State.IdleInPlay; } }
        
    public bool Attacking
        { get { return state == State.Attacking; } }
        
    public bool Defending
        { get { return state == State.Defending; } }

    public bool Moving
        { get { return state == State.Moving; } }

    public bool Targeting
        { get { return state == State.Targeting; } }
        
    public bool ActivatingAbility
        { get { return state == State.ActivatingAbility; } }
        
    public bool Dying
        { get { return state == State.Dying; } }
        
    public bool GoingToGraveyard
         { get { return state == State.GoingToGraveyard; } }

    public bool Banished
        { get { return state == State.Banished; } }

    /// <summary>
    /// Going to the graveyard or being banished.
    /// </summary>
    public bool RemovedFromGame
        { get { return GoingToGraveyard || Banished; } }

    /// <summary>
    /// True only while idle in play and while the card is zooming in, zoomed or unzooming.
    /// </summary>
    public bool Zoomed
        { get { return IdleInPlay && (card.Zooming || card.Zoomed || card.Unzooming); } }

    /// <summary>
    /// Only Dying and GoingToGraveyard count as not alive. Banished still reads as alive here.
    /// </summary>
    public bool Alive
        { get { return state != State.Dying && state != State.GoingToGraveyard; } }
        
    public bool Stunned
        { get { return HasEffectFlag(CardEffectFlag.Stun); } }

    public FxRoot BanishFxPrefab
        { get { return GameDatabase.Instance.prefabs.CreatureBanishFxDefault; } }

    public FxRoot DeathFxPrefab
        { get { return GameDatabase.Instance.prefabs.CreatureDeathFxDefault; } }
        
    #region PresentationFlags

    /// <summary>
    /// Changes only the bit. The JustCameUnderControlThisTurn and AttackRestriction setters below
    /// also refresh the action indicators.
    /// </summary>
    public void SetPresentationFlag(PresentationFlag flag, bool value)
    {
        if (value)
            presentationFlags |= flag;
        else
            presentationFlags &= ~flag;
    }

    public bool JustCameUnderControlThisTurn
    {
        get { return (presentationFlags & PresentationFlag.JustCameUnderControlThisTurn) != 0; }
        set
        {
            SetPresentationFlag(PresentationFlag.JustCameUnderControlThisTurn, value);
            UpdateActionIndicators();
        }
    }

    public bool AttackRestriction
    {
        get { return (presentationFlags & PresentationFlag.AttackRestriction) != 0; }
        set
        {
            SetPresentationFlag(PresentationFlag.AttackRestriction, value);
            UpdateActionIndicators();
        }
    }

    #endregion
    
    /// <summary>
    /// With no card, every effect flag reads as absent.
    /// </summary>
    public bool HasEffectFlag(CardEffectFlagSet flag)
        { return Card != null && Card.HasEffectFlag(flag); }
        
    /// <summary>
    /// With no card, the static default for that cache slot is returned.
    /// </summary>
    public int GetCachedValue(CardEffect.EffectCache cacheIndex)
        { return Card == null ? CardEffect.EffectCacheDefaults[(int)cacheIndex] : Card.GetCachedValue(cacheIndex); }

    #endregion

    #region SCreature Flags

    public bool HasBrokenStealth {
        get { return HasCreatureFlag(SCreature.CreatureFlags.StealthBroken); }
    }

    /// <summary>
    /// Every bit in the given mask has to be set, not just any one of them.
    /// </summary>
    bool HasCreatureFlag(SCreature.CreatureFlags flag)
        { return (flags & flag) == flag; }

    bool HasPresentationFlag(PresentationFlag flag)
        { return (PresentationFlags & flag) == flag; }

    #endregion

	#region Instantiation

    /// <summary>
    /// Requires the creature, its card, and BaseCard.IsValid on that card.
    /// </summary>
    static public bool IsValid(Creature creature)
        {
			return creature != null && creature.Card != null && BaseCard.IsValid(creature.Card);
        }
    
    /// <summary>
    /// Fields are assigned directly, without setters, before any refresh runs. Controller depends
    /// on card (through OwnerIndex) and on controller, so both must be set before orientation is
    /// chosen.
    /// </summary>
    public void Init(IID iid, Card card, int controller, ushort standardActions, ushort moveActions, SCreature.CreatureFlags flags, PresentationFlag presentationFlags, int attack, int curHealth, int maxHealth) {
        this.iid = iid;
        this.card = card;
        this.controller = controller;
        this.flags = flags;
        this.presentationFlags = presentationFlags;
        this.attack = attack;
        this.curHealth = curHealth;
        this.maxHealth = maxHealth;
        
        this.standardActions = standardActions;
        this.moveActions = moveActions;
        
        // The side is taken from whether the controller's team lanes are the front ones.
        this.OrientToFrontOrBackSide(Controller.Team.Lanes.Front);
       
        // SetCard reads the fields assigned above, for example action counts for the icons and
        // flags for stealth, so it must come after them.
        SetCard(card);
        
        // Registers this entity with GameController. OnDestroy unregisters it by Iid.
        GameController.AddEntity(this);
        
		var targetableObject = GetComponent<TargetableObject>();
		if (XDebug.Verify(targetableObject != null))
		{
			// TargetableObject target-state changes are routed to setTargetState to drive
			// highlights and render layers.
			targetableObject.SetTargetState = setTargetState;
		}

		// The prongs start hidden. updateAttackProngs brings them in through animation clips.
		if (XDebug.Verify(AttackProngLeft != null))
			AttackProngLeft.gameObject.SetActive(false);
		if (XDebug.Verify(AttackProngRight != null))
			AttackProngRight.gameObject.SetActive(false);
    }
    
    /// <summary>
    /// Spawns the creature prefab and returns its component. Init has to be called on the result
    /// before it is used.
    /// </summary>
    public static Creature Instantiate()
	{
		GameObject prefab = GameDatabase.Instance.prefabs.creature;
        GameObject creatureObject = GameObject.Instantiate(prefab);
        creatureObject.SetActive(true);
		return creatureObject.GetComponent<Creature>();
    }

    #endregion

    #region Starting/Ending Play Callbacks
        
    public void Awake()
	{
		// Cached first because SetCard and target-state callbacks reach the highlight selector.
		highlightSelector = GetComponent<HighlightSelector>();
        Init();
    }

    /// <summary>
    /// Recomputes emblem orientation only after the transform has moved. UpdateOrientation stores
    /// the new position in oldpos.
    /// </summary>
    public void Update()
    {
        if(transform.position != oldpos)
            UpdateOrientation();
    }

    public void OnBeginPlayPhase(bool resume)
    {
        UpdateActionIndicators();
    }

    public void OnEndPlayPhase()
    {
        UpdateActionIndicators();
    }

    /// <summary>
    /// Decided by GameController from the team index and the current lane.
    /// </summary>
    public bool CanBeControlledBy(Player player) { return GameController.Instance.CanBeControlledBy(player, controller, Lane); }

    /// <summary>
    /// When GameController is not instantiated, a verify failure is logged and null is returned.
    /// </summary>
    public Team Team { get { return XDebug.Verify(GameController.IsInstantiated) ? GameController.GetTeam(TeamIndex) : null; } }

    /// <summary>
    /// Built from the abilities and card data that are visible, so effects that are hidden do not
    /// count.
    /// </summary>
    public bool HasVisibleEffectFlag(CardEffectFlag flag) {
        return HasCard ? CardAbilities.VisibleCardEffectFlags(Abilities, CardData).HasFlags(flag) : false;
    }
    
    /// <summary>
    /// Checks if the specified ability can be activated. This checks the logical state of the game (e.g., this creature can
    /// control the player, it's the player's turn, the ability isn't silenced, there is at least one valid target, etc.)
    /// </summary>
    /// <param name="player"></param>
    /// <param name="abilityIndex"></param>
    /// <param name="requireTarget"></param>
    /// <returns></returns>
    public bool CanActivateAbility(Player player, int abilityIndex, bool requireTarget) {
        // An index outside the ability list fails a verify and the answer is false.
        SCardAbility ability;
        if(XDebug.Verify(GetAbility(abilityIndex, out ability)) == false)
            return false;
            
        return CanActivateAbility(player, ability, abilityIndex, requireTarget);
    }

    /// <summary>
    /// Each step fails fast: player present, simulation player present, simulation creature present
    /// and controllable, simulation rules allow activation, then the presentation check. Any
    /// failure returns false.
    /// </summary>
    public bool CanActivateAbility(Player player, SCardAbility ability, int abilityIndex, bool requireTarget) {
        if(XDebug.Verify(player != null) == false) return false;
            
        SGame sgame = GameController.Instance.SGame;
        
        SPlayer splayer = sgame.GetPlayer(player.Index);
        if(XDebug.Verify(splayer != null) == false) return false;
        
        SCreature screature = sgame.GetEntity<SCreature>(Iid);
        if(screature == null || screature.CanBeControlledBy(sgame, splayer.Index) == false) return false;
        if(screature.CanActivateAbility(sgame, splayer, ability, abilityIndex, requireTarget) == false) return false;
        if(!SCardAbility.CheckActivateAbilityPresentationBlocked(sgame, screature, splayer, ability)) return false;

        return true;
    }
    
    /// <summary>
    /// On failure ability stays null and false is returned.
    /// </summary>
    public bool GetAbility(int abilityIndex, out SCardAbility ability) {
        ability = null;
        var abilities = Abilities.GetAbilities(CardData);        
        if(XDebug.Verify(abilities.IsValidIdx(abilityIndex))) { 
            ability = abilities[abilityIndex];
            return true;
        }
        
        return false;
    }
    
    /// <summary>
    /// Returns true at the first non-null target, so the enumeration is not run to completion.
    /// </summary>
    public bool HasValidTargets(Player player, SCardAbility ability, int abilityIndex) {
        SGame sgame = BrisaTec.Util.SceneSingleton<GameController>.Instance.SGame;
        SPlayer splayer = sgame.GetPlayer(player.Index);
        SCreature screature = sgame.GetEntity<SCreature>(Iid);
        IEnumerable<ISEntity> targets = sgame.GetTargets(splayer, screature, ability, abilityIndex);
        foreach(var target in targets) {
            if(target != null)
                return true;
        }
        
        return false;
    }

    /// <summary>
    /// Leaving IdleInPlay hides the hover tooltip unless the card is zoomed.
    /// </summary>
    public void SetState(State state) {
        this.state = state;
        if(!(Card != null && Card.IsZoomed) && state != State.IdleInPlay)
            ShowCardTooltip(show:false);
    }

    /// <summary>
    /// Detaches the previous card's container link, attaches the new one, then rebuilds every
    /// visual from scratch. The refresh calls read the card field, not the parameter, so the field
    /// must already hold this card, as Init arranges.
    /// </summary>
    public void SetCard(Card card) {
        // "destroy" current card, if there is one
        Card oldCard = this.card;
        if(oldCard != null)
            oldCard.SetContainerZoomAware(null, 0);

        card.SetContainerZoomAware(this, 0);
        // Runs before the art is chosen so the card's broken-stealth state is current when
        // CardDataOrStealthCardData is read.
        onFlagsChanged();

        UpdateOrientation();
        SetupArt(CardDataOrStealthCardData);
        SetupAttackHealthText();
        UpdateEnergy(card.CardDataOrStealthCardData.Energy);
        InitAbilityIcons();
        // Starts with shadows requested off, though the quality setting can still force them on.
        EnableShadows(false);
        UpdateActionIndicators();
        UpdateCardText();
        UpdatePersistentFx();
        updateAgileGlow();

        card.transform.localScale = Vector3.one;
        // Hidden immediately, since a tooltip opened earlier may refer to the previous card.
        CardTooltipController.Hide(this, true);
    }

    public Transform CardTooltipTarget { get { return transform; } }

    /// <summary>
    /// This overwrites the creature's card's abilities rather than the creature's abilities.
    /// </summary>
    /// <param name="source"></param>
    public void OverwriteAbilities(SAbilities source) {
        // Replaces the card's abilities, then refreshes everything that depends on them. The lane
        // line is included because losing or gaining Defender or Backline moves the token.
        if(Card != null)
            Card.OverwriteAbilities(source);
        
        addRemoveAbilityIcons();
        UpdatePersistentFx();
        updateAgileGlow();
        UpdateLaneLine();
    }

    void onFlagsChanged() {
        if (card != null)
            card.HasBrokenStealth = HasBrokenStealth;
    }

    /// <summary>
    /// Full rebuild: old icon objects are destroyed and the cycling state is rebuilt from the
    /// current data. addRemoveCyclingIcons is the incremental path.
    /// </summary>
    public void InitAbilityIcons() {
        foreach (var icon in abilityIcons)
            Destroy(icon);
        abilityIcons.Clear();
        initCyclingIcons();
    }

    /// <summary>
    /// Clears all cycling state and re-adds each current entry. The cycle coroutine starts only
    /// with more than one icon: one entry stays on the current icon, and none leaves no icon
    /// objects.
    /// </summary>
    void initCyclingIcons() {
        cyclingIconsStop();
        GameObjectUtil.SafeDestroy(ref cyclingIconCurrent);
        GameObjectUtil.SafeDestroy(ref cyclingIconNext);
        abilityIconsData.Clear();
        abilityIconAdds.Clear();
        abilityIconRemoves.Clear();
        cyclingIconsSorted.Clear();
        cyclingIconCurrent = null;
        cyclingIconNext = null;
        foreach (var abilityIconData in cyclingIconData)
            addCyclingIcon(abilityIconData);
        if (cyclingIconsSorted.Count > 1)
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref abilityIconCoroutine, abilityIconCycle());
    }

    /// <summary>
    /// The first entry creates the current icon, already bound and visible, and records the prefab
    /// scale. The second creates the next icon unbound. Later entries are only recorded in the
    /// sorted list and set.
    /// </summary>
    void addCyclingIcon(ICyclingIconData cyclingAbilityIconData) {
        var uiData = GameDatabase.Instance.uiData;
        var sideConfig = GetSideConfig();
        cyclingIconsSorted.Add(cyclingAbilityIconData.SortOrder, cyclingAbilityIconData);
        abilityIconsData.Add(cyclingAbilityIconData);
        if (cyclingIconCurrent == null) {
            cyclingIconCurrent = instantiateCreatureCyclingIcon(sideConfig);
            cyclingIconCurrent.Bind(cyclingAbilityIconData);
            cyclingIconCurrent.TransitionSec = uiData.CreatureAbilityIconCycleTransitionSec;
            cyclingIconCurrent.ConversionProportion = 1;
            cyclingIconCurrent.LerpToggleIsOn = true;
            abilityIconInitialScale = cyclingIconCurrent.transform.localScale; // operates assuming 'Local Scale' on icon prefab is accurate
        } else if (cyclingIconNext == null) {
            cyclingIconNext = instantiateCreatureCyclingIcon(sideConfig);
            cyclingIconNext.TransitionSec = uiData.CreatureAbilityIconCycleTransitionSec;
        }
    }

    /// <summary>
    /// Phase one plays every queued transition, removals before additions, on the idle icon and
    /// swaps the pair after each step. Phase two finds where the last transitioned entry sits in
    /// sort order and, when two or more icons remain, cycles through them forever.
    /// </summary>
    IEnumerator abilityIconCycle() {
        var uiData = GameDatabase.Instance.uiData;
        const string cycleAddSuffix = "Add", cycleRemoveSuffix = "Remove";
        ICyclingIconData lastAddedRemoved = null;
        while (abilityIconRemoves.Count > 0 || abilityIconAdds.Count > 0) {
            string trigger;
            if (abilityIconRemoves.Count > 0) {
                var removedCyclingIconData = abilityIconRemoves.Dequeue();
                lastAddedRemoved = removedCyclingIconData;
                trigger = removedCyclingIconData.AnimationNameBase + cycleRemoveSuffix;
            } else {
                var addedCyclingIconData = abilityIconAdds.Dequeue();
                lastAddedRemoved = addedCyclingIconData;
                trigger = addedCyclingIconData.AnimationNameBase + cycleAddSuffix;
            }
            bool triggerFound = false;
            foreach(var param in cyclingIconNext.Animator.parameters)
                if(param.name == trigger) { triggerFound = true; break; }
            // When the animator has no matching trigger, the entry is dropped without waiting, so
            // the next queued transition plays at once.
            if(triggerFound == false) { XDebug.Log("Failed to find trigger named: {0} on CreatureAbilityIcon", trigger); continue; }
            
            // The outgoing icon freezes and fades, the incoming one plays its trigger and fades
            // in, and the swap makes it current.
            cyclingIconCurrent.Animator.enabled = false;
            cyclingIconCurrent.LerpToggleIsOn = false;
            cyclingIconNext.Animator.enabled = true;
            cyclingIconNext.Animator.SetTrigger(trigger);
            cyclingIconNext.LerpToggleIsOn = true;
            
            BrisaTec.Util.Algorithm.Swap(ref cyclingIconCurrent, ref cyclingIconNext);
            // Each step lasts the transition time plus the hold time from the UI data.
            yield return new WaitForSeconds(uiData.CreatureAbilityIconCycleTransitionSec + uiData.CreatureAbilityIconCycleSec);
        }
        
        // disable both animators: we don't want them to trigger anymore
        cyclingIconCurrent.Animator.enabled = false;
        // Both animators are stopped so neither plays further triggers during plain cycling.
        cyclingIconNext.Animator.enabled = false;
        
        // advance enumerator to lastAddedRemoved. since AbilityIconData instances are persisted, linear search is acceptable.
        IEnumerator<KeyValuePair<ulong, ICyclingIconData>> enumerator = cyclingIconsSorted.GetEnumerator();
        // When the last entry was a removal it is no longer in the list, so the search runs off
        // the end. The next abilityIconCycleNext then sees MoveNext fail and wraps to the first
        // entry. The same happens when nothing was queued and lastAddedRemoved is null.
        while (enumerator.MoveNext()) {
            var iconData = enumerator.Current.Value;
            if (iconData != null && iconData == lastAddedRemoved)
                break;
        }
        
        // enumerator.Current shouldn't be null, unless the count was 0.
        switch (cyclingIconsSorted.Count) {
            // With no entries left, both icons fade out and cycling stops.
            case 0:
                cyclingIconCurrent.LerpToggleIsOn = false;
                cyclingIconNext.LerpToggleIsOn = false;
                yield break;
            // A single entry is bound once and then stays, with no further cycling.
            case 1:
                abilityIconCycleNext(ref enumerator);
                yield break;
        }
        while (true) {
            abilityIconCycleNext(ref enumerator);
            yield return new WaitForSeconds(uiData.CreatureAbilityIconCycleTransitionSec + uiData.CreatureAbilityIconCycleSec);
        }
    }

    /// <summary>
    /// Fades out the current icon, moves the enumerator on, and wraps to the first entry when it
    /// runs out. The next icon is bound to that entry, reset to the initial scale, faded in and
    /// swapped to current.
    /// </summary>
    void abilityIconCycleNext(ref IEnumerator<KeyValuePair<ulong, ICyclingIconData>> enumerator) {
        cyclingIconCurrent.Bind(null);
        cyclingIconCurrent.LerpToggleIsOn = false;
        if(enumerator.MoveNext() == false) {
            enumerator = cyclingIconsSorted.GetEnumerator();
            enumerator.MoveNext();
        }
        var nextCyclingAbilityIconData = enumerator.Current.Value;
        cyclingIconNext.Bind(nextCyclingAbilityIconData);
        cyclingIconNext.transform.localScale = abilityIconInitialScale;
        cyclingIconNext.LerpToggleIsOn = true;
        BrisaTec.Util.Algorithm.Swap(ref cyclingIconCurrent, ref cyclingIconNext);
    }

    /// <summary>
    /// Yields, in order, one standard-action icon, a move icon, an energy icon, then keyword and
    /// ability icons. A tooltip standard count of 0 or 1 yields no icon, 2 and 3 have their own
    /// icons, and any other count, such as 4, yields the Plus icon.
    /// </summary>
    IEnumerable<ICyclingIconData> cyclingIconData {
        get {
            if (HasCard) {
                switch (StandardActionsForTooltip) {
                    case 2:
                        yield return CreatureCyclingIcon.StandardAction2;
                        break;
                    case 3:
                        yield return CreatureCyclingIcon.StandardAction3;
                        break;
                    default:
                        yield return CreatureCyclingIcon.StandardActionPlus;
                        break;
                    case 0:
                    case 1:
                        break;
                }
                if (MoveActionsForTooltip > 0) {
                    yield return CreatureCyclingIcon.MoveAction;
                }

                // Energy shows only when the identity is visible, the card uses energy and energy
                // is not negative.
                if (!HasStealthAndIdentityHidden && CardData.HasEnergy && Energy >= 0) {
                    if (cyclingEnergyIconData == null)
                        cyclingEnergyIconData = new CyclingEnergyIconData(this);
                    yield return cyclingEnergyIconData;
                }

                var creatureAbilities = Abilities.GetAbilities(CardData);
                if (creatureAbilities != null && creatureAbilities.Length > 0) {
                    // Shared across every ability, so one keyword or ability data granted twice
                    // yields one icon.
                    HashSet<CardAbilityData> seenAbilityData = new HashSet<CardAbilityData>();
                    var effectFlagsRevealed = CardAbilities.ActiveAndVisibleCardEffectFlags(CardDataOrStealthCardData, Abilities);
                    foreach (var ability in creatureAbilities) {
                        // Only abilities that are active and revealed to the local player
                        // contribute icons.
                        if (Abilities.IsActiveAbility(CardData, ability) && Player.IsAbilityRevealedToLocalPlayer(ability)) {
                            foreach (var keyword in CardEffect.KeywordList) {
                                // A keyword icon appears when its effect flags overlap the active
                                // and visible flags and it has not been seen yet.
                                if ((effectFlagsRevealed & keyword.data.effectFlags).HasAnyFlags && seenAbilityData.Add(keyword.data)) {
                                    var ikd = CyclingAbilityIconData.Get(keyword.data);
                                    if (ikd != null)
                                        yield return ikd;
                                }
                            }
                            if (seenAbilityData.Add(ability.Data)) {
                                var ikd = CyclingAbilityIconData.Get(ability.Data);
                                if (ikd != null)
                                    yield return ikd;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Destroys the standalone icons, then applies the incremental cycling diff.
    /// </summary>
    void addRemoveAbilityIcons() {
        foreach (var abilityIcon in abilityIcons)
            Destroy(abilityIcon);
        abilityIcons.Clear();
        addRemoveCyclingIcons();
    }

    /// <summary>
    /// Diffs the freshly computed icon set against the shown set. Removals leave the sorted list at
    /// once and additions join it, and both are queued for animation. When the queues were empty
    /// before and now are not, the icons are created if needed and the cycle coroutine is
    /// restarted. When they were already non-empty, the running coroutine picks up the new entries.
    /// </summary>
    void addRemoveCyclingIcons() {
        var cyclingAbilityIconDatas = new HashSet<ICyclingIconData>(cyclingIconData);
        var removed = abilityIconsData.Except(cyclingAbilityIconDatas).ToArray();
        var added = cyclingAbilityIconDatas.Except(abilityIconsData).ToArray();
        bool wasNotCycling = abilityIconRemoves.Count == 0 && abilityIconAdds.Count == 0;
        foreach (var cyclingIconData in removed) {
            abilityIconRemoves.Enqueue(cyclingIconData);
            cyclingIconsSorted.Remove(cyclingIconData.SortOrder);
            abilityIconsData.Remove(cyclingIconData);
        }
        foreach (var cyclingIconData in added) {
            abilityIconAdds.Enqueue(cyclingIconData);
            cyclingIconsSorted.Add(cyclingIconData.SortOrder, cyclingIconData);
            abilityIconsData.Add(cyclingIconData);
        }
        bool isCycling = abilityIconRemoves.Count > 0 || abilityIconAdds.Count > 0;
        
        // instantiate new icons if needed
        if (wasNotCycling && isCycling) {
            var uiData = GameDatabase.Instance.uiData;
            var sideConfig = GetSideConfig();
            if (cyclingIconCurrent == null) {
                cyclingIconCurrent = instantiateCreatureCyclingIcon(sideConfig);
                cyclingIconCurrent.TransitionSec = uiData.CreatureAbilityIconCycleTransitionSec;
                abilityIconInitialScale = cyclingIconCurrent.transform.localScale; // operates assuming 'Local Scale' on icon prefab is accurate
            }
            if (cyclingIconNext == null) {
                cyclingIconNext = instantiateCreatureCyclingIcon(sideConfig);
                cyclingIconNext.TransitionSec = uiData.CreatureAbilityIconCycleTransitionSec;
            }
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref abilityIconCoroutine, abilityIconCycle());
        }
    }
    
    /// <summary>
    /// Icons are parented to AnimationRoot and placed with the reading rotation and side offset
    /// current at creation. This is why OrientToFrontOrBackSide rebuilds them.
    /// </summary>
    CreatureCyclingIcon instantiateCreatureCyclingIcon(SideConfig sideConfig) {
        var prefab = GameDatabase.Instance.prefabs.abilityIcon;
        var icon = Instantiate(prefab, AnimationRoot.transform, false);
        icon.transform.localRotation = GetReadingOrientation();
        icon.transform.localPosition = sideConfig.AbilityIconOffset;
        return icon.GetComponent<CreatureCyclingIcon>();
    }

    void cyclingIconsStop() {
        MonoBehaviourUtil.SafeStopCoroutine(this, ref abilityIconCoroutine);
    }
    #endregion

    #region Reveals

    /// <summary>
    /// Applies new reveal masks to the card, then refreshes every visual that depends on what is
    /// revealed: art, numbers, icons, energy, indicators, text, glow and effects.
    /// </summary>
    public void SetReveal(uint revealed, uint revealedStealth, bool showIcon) {
        if (HasCard) {
            card.SetReveal(revealed, revealedStealth, showIcon);
            SetupArt(CardDataOrStealthCardData);
            SetupAttackHealthText();
            addRemoveCyclingIcons(); // from adding or removing "Revealed" effect flag to initially hidden abilities
            UpdateEnergy(HasStealthAndIdentityHidden ? MTSingleton<CardDatabase>.Instance?.StealthCreatureCardData.Energy ?? 0 : Energy);
            UpdateActionIndicators();
            UpdateCardText();
            updateAgileGlow();
            UpdatePersistentFx();
        }
    }

    #endregion

    #region Persistent FXs

    /// <summary>
    /// Updates the persistent FXs of the creature's abilities, and the stealth FX while the
    /// creature keeps its stealth.
    /// </summary>
    public void UpdatePersistentFx()
    {
        // Ability effects are reconciled first. The stealth effect is handled separately below.
        FxUtil.UpdatePersistentFx(this, Abilities.GetAbilities(CardData), ref persistentFxs);

        // Generate an fx when the creature gets stealth (for as long as it maintains stealth)
        if(HasStealth && HasBrokenStealth == false) {
			var prefab = card.HasStealthAndIdentityHidden
				? GameDatabase.Instance.prefabs.CreatureStealthHiddenPersistentFx
                : GameDatabase.Instance.prefabs.CreatureStealthOwnerPersistentFx;
			// The running stealth effect is matched to the desired prefab by name. It is stopped
			// when the desired prefab changes or there is none, and started only when nothing
			// matching is running.
			if(stealthFx != null && (prefab == null || prefab.name != stealthFx.name))
				FxUtil.SafeStopFx(ref stealthFx);
            if(prefab != null && (stealthFx == null || stealthFx.name != prefab.name)) {
                var parent = GameController.Instance.CreaturePersistentFxParent;
                var fxParams = new FxParams(new FxEntity(this), new FxEntity(this));
                stealthFx = FxRoot.PlayFromPrefab(prefab, fxParams, parent);
            }
        } else
            FxUtil.SafeStopFx(ref stealthFx);
    }

    void RemovePersistentFx()
    {
        FxUtil.RemoveAllFxs(ref persistentFxs);
        FxUtil.SafeStopFx(ref stealthFx);
    }

    #endregion

    #region Agile Glow

    /// <summary>
    /// When Agile is visible, the glow prefab follows the blocking role, checked in order defender,
    /// then lurker, then default. Otherwise the current glow's Enabled parameter is cleared, and
    /// its animation event later destroys it.
    /// </summary>
    private void updateAgileGlow() {
        if (HasVisibleEffectFlag(CardEffectFlag.Agile)) {
            if (BlocksLikeDefender)
                setAgileGlowFromPrefab(BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.CreatureAgileDefender);
            else if (BlocksLikeLurker)
                setAgileGlowFromPrefab(BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.CreatureAgileLurker);
            else
                setAgileGlowFromPrefab(BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.CreatureAgileDefault);
        } else {
            if(agileGlow != null && agileGlow.ExistsInScene()) {
                var glowAnimator = agileGlow.GetComponent<Animator>();
                if(XDebug.Verify(glowAnimator != null)) {
                    glowAnimator.SetBool(animatorParamAgileGlowEnabled, false);
                }
            }
        }
    }

    /// <summary>
    /// Unity names an instance after its prefab plus "(Clone)", which is how the current glow is
    /// matched. On a match it is kept enabled. Otherwise it is told to disable and a new glow from
    /// the requested prefab takes its place.
    /// </summary>
    void setAgileGlowFromPrefab(GameObject agileGlowPrefab) {
        if (agileGlow != null) {
            var prefabMatch = agileGlow.name == agileGlowPrefab.name + "(Clone)";
            var animator = agileGlow.GetComponent<Animator>();
            if(XDebug.Verify(animator != null)) {
                animator.SetBool(animatorParamAgileGlowEnabled, prefabMatch);
            }
            if(!prefabMatch)
                setAgileGlow(UnityEngine.Object.Instantiate(agileGlowPrefab, AnimationRoot.transform, false));
            
        } else {
            setAgileGlow(UnityEngine.Object.Instantiate(agileGlowPrefab, AnimationRoot.transform, false));
        }
    }

    /// <summary>
    /// The replaced glow is not destroyed here. Its animation event callback removes it once it has
    /// finished disabling.
    /// </summary>
    void setAgileGlow(GameObject glow) {
        agileGlow = glow;
        var animEventDelegate = glow.GetComponent<AnimateEventDelegateThis>();
        if (animEventDelegate != null) {
            animEventDelegate.Event1.AddListener(onAgileGlowDisabled);
        }
    }

    /// <summary>
    /// Destroys the sender when it has been replaced or is no longer glowing. The field is cleared
    /// only when the sender is still the current glow.
    /// </summary>
    void onAgileGlowDisabled(AnimateEventDelegateThis sender) {
        if (sender.ExistsInScene() && (agileGlow != sender.gameObject || !isAgileGlowing(sender.gameObject))) {
            if(sender.gameObject == agileGlow)
                agileGlow = null;
            Destroy(sender.gameObject);
        }
    }

    /// <summary>
    /// Counts as glowing unless the animator is in the default.Disabled state past 95% of its
    /// normalized time.
    /// </summary>
    bool isAgileGlowing(GameObject glow) {
        if(glow != null && glow.ExistsInScene()) {
            var glowAnimator = glow.GetComponent<Animator>();
            if(glowAnimator != null) {
                var glowAnimState = glowAnimator.GetCurrentAnimatorStateInfo(0);
                var glowIsAnimating = !glowAnimState.IsName("default.Disabled")
                    || glowAnimState.normalizedTime <= 0.95f;
                return glowIsAnimating;
            }
        }
        return false;
    }
    #endregion

    #region Orientation and Layout

    /// <summary>
    /// True means oriented to the front side. GetSideConfig and GetReadingOrientation read it.
    /// </summary>
    public bool IsOrientedToFrontOrBackSide { get; private set; }

    /// <summary>
    /// Per-side layout offsets stored in the UI data, with separate sets for four-player games.
    /// </summary>
    [Serializable]
    public class SideConfig {
        public Vector3 ArtPosition;
        public Vector3 PowerEmblemPosition;
        public Vector3 HealthEmblemPosition;
        public Vector3 AbilityIconOffset;
        public Vector3[] ActionMenuDragOffsets;
    }

    /// <summary>
    /// Stores the side, moves the art and emblem anchors to that side's positions, and rebuilds the
    /// icons, which take their rotation and offset only when created.
    /// </summary>
    public void OrientToFrontOrBackSide(bool frontOrBack) {
        IsOrientedToFrontOrBackSide = frontOrBack;
      
        var sideConfig = GetSideConfig();
        art.transform.localPosition = sideConfig.ArtPosition;
        PowerTextAnchor.localPosition = sideConfig.PowerEmblemPosition;
        HealthTextAnchor.localPosition = sideConfig.HealthEmblemPosition;
        InitAbilityIcons();
    }
    
    Quaternion GetReadingOrientation() { return GetReadingOrientation(IsOrientedToFrontOrBackSide); }
    
    /// <summary>
    /// The front side uses no rotation. The back side is turned 180 degrees about Z.
    /// </summary>
    public static Quaternion GetReadingOrientation(bool frontSide) {
        return frontSide == true
            ? Quaternion.identity
            : Quaternion.Euler(0f, 0f, -180f);
    }

    public bool HasTags(System.Collections.Generic.HashSet<string> tags)
    {
        // Reads Card without a null check, so a card must be attached.
        return this.Card.HasTags(tags);
    }

    /// <summary>
    /// Four-player games use the 2v2 layouts. Otherwise the front or back layout is picked from the
    /// stored side.
    /// </summary>
    public SideConfig GetSideConfig()
    {
        var uiData = GameDatabase.Instance.uiData;
        if (GameController.Instance.IsFourPlayer)
        {
            return IsOrientedToFrontOrBackSide == false
                ? uiData.BackSideConfig2v2
                : uiData.FrontSideConfig2v2;
        }
        
        return IsOrientedToFrontOrBackSide == false
            ? uiData.BackSideConfig
            : uiData.FrontSideConfig;
    }

    public int GetLaneLine()
    {
        if (!HasStealthAndIdentityHidden)
        {
            if (BlocksLikeDefender)
                return 0;
            if (BlocksLikeLurker)
                return 2;
        }

        return 1;
    }

	/// <summary>
	/// Backline alone makes a lurker. A creature with both Backline and Defender counts as a
	/// defender.
	/// </summary>
	public bool IsLurker { get { return HasEffectFlag(CardEffectFlag.Backline) && !HasEffectFlag(CardEffectFlag.Defender); } }
    public bool IsDefender { get { return HasEffectFlag(CardEffectFlag.Defender); } }
    /// <summary>
    /// A stealthed creature keeps the normal line until its stealth is broken, even if it has
    /// Defender or Backline.
    /// </summary>
    bool BlocksLikeLurker { get { return IsLurker && (!HasStealth || (HasStealth && HasBrokenStealth)); } }
    bool BlocksLikeDefender { get { return IsDefender && (!HasStealth || (HasStealth && HasBrokenStealth)); } }
	
    /// <summary>
    /// Reapplies the reading rotation and side positions to the emblem anchors and records the
    /// position Update compares against.
    /// </summary>
    void UpdateOrientation()
    {
        var sideConfig = GetSideConfig();

        var readingOrientation = GetReadingOrientation();
        PowerTextAnchor.localRotation = readingOrientation;
        PowerTextAnchor.localPosition = sideConfig.PowerEmblemPosition;

        HealthTextAnchor.localRotation = readingOrientation;
        HealthTextAnchor.localPosition = sideConfig.HealthEmblemPosition;

        oldpos = transform.position;
    }

    #endregion

    #region On Destroy
        
    /// <summary>
    /// Hides any tooltip, destroys the per-instance art material, unregisters from GameController
    /// and clears the dragging state if this creature was being dragged. Spring emblems that were
    /// detached are destroyed as well.
    /// </summary>
    public void OnDestroy() {
        CardTooltipController.Hide(this, true);
        DestroyImmediate(art.material);
        art.material = null;
        if (GameController.Instance != null) {
            GameController.RemoveEntity(Iid);
            if (Dragging) {
                ModalStates.Instance.Clear(ModalState.CreatureDragging);
            }
        }

        DestroySpringAnchor(ref attackSpringAnchor, onAttackSpringAnchorRest);
        DestroySpringAnchor(ref healthSpringAnchor, onHealthSpringAnchorRest);
    }

    /// <summary>
    /// Unsubscribes the rest callback and destroys the detached emblem when it still exists. The
    /// anchor component itself goes with this GameObject.
    /// </summary>
    void DestroySpringAnchor(ref SpringAnchor anchor, System.EventHandler callback) {
        if (anchor != null) {
            if (anchor.gameObject.ExistsInScene()) {
                anchor.OnAtRest -= callback;
                if (anchor.Target != null && anchor.Target.ExistsInScene())
                    Destroy(anchor.Target.gameObject);
            }
            anchor = null;
        }
    }

	/// <summary>
	/// Works on a clone of the game in preview, non-omniscient mode, so the live state is
	/// untouched. It gives the clone's creature the Silenced ability, processes triggers, and
	/// returns true when the creature is then dead. A creature missing from the simulation returns
	/// false.
	/// </summary>
	public bool CalculateLifeSupport()
	{
		var clone = GameController.Instance.SGame.Clone(true);
		clone.IsPreview = true;
		clone.IsNonOmniscient = true;
		var cloneCreature = clone.GetEntity<SCreature>(Iid);

		if (cloneCreature == null)
			return false;

		var silencedCardAbility = MTSingleton<CardAbilityDatabase>.Instance.GetByName("Silenced");
		if (!XDebug.Verify(silencedCardAbility != null))
			return false;

		// Silence the creature so its own abilities can't prevent its death in this preview
		var childContext = new SActivationContext(clone, cloneCreature, null);
		// Built with no values, an invalid GUID and flags revealed to all players.
		var silencedAbility = new SCardAbility(silencedCardAbility, GUID.Invalid, SCardAbility.Flags.None, new AbilityValue[0], clone.AllPlayersRevealedFlags);
		cloneCreature.AddAbility(ref childContext, silencedAbility);
		GameSimulator.ProcessTriggerQueue(clone);
		return !cloneCreature.IsAlive;
    }

    #endregion

    #region Health & Attack Text
        
    /// <summary>
    /// Power shows current attack as both current and maximum, with no special buff. Health shows
    /// current against maximum and the life-support result. The card receives the unclamped attack
    /// and both health values.
    /// </summary>
    public void SetupAttackHealthText()
    {
        PowerText.BaseValue = DefaultAttack;
        PowerText.CurrentValue = Attack;
        PowerText.MaxValue = Attack;
        PowerText.HasStealthAndHidden = HasStealthAndIdentityHidden;
        PowerText.SpecialBuffed = false;
        PowerText.Rebuild();

        HealthText.BaseValue = DefaultHealth;
        HealthText.CurrentValue = CurHealth;
        HealthText.MaxValue = MaxHealth;
        HealthText.LifeSupport = CalculateLifeSupport();
        HealthText.HasStealthAndHidden = HasStealthAndIdentityHidden;
        HealthText.Rebuild();

        if (card != null) {
            card.Attack = UnclampedAttack;
            card.SetHealth(CurHealth, MaxHealth);
        }
    }
    #endregion

    #region FX Intensity    
    /// <summary>
    /// Integer average, so 5 maximum health and 2 attack give 3.
    /// </summary>
    public int DefaultFxIntensity {
        get {
            return (MaxHealth + Attack) / 2;
        }
    }

    public FxRoot PlayFxFromPrefab(FxRoot fxPrefab) { return PlayFxFromPrefab(fxPrefab, this, DefaultFxIntensity); }
    #endregion

	// Will return framing GUID in order of: TOKEN OVERRIDE (or CREATURE ABILITY), CREATURE, and BACK TOKEN on front side
	private GUID getFraming(CardData carddata)
	{
		// Without card data the result is GUID.Invalid.
		if (!XDebug.Verify(carddata != null))
			return GUID.Invalid;

		// The front player, and any card without a back token, uses the normal token. Everyone
		// else uses the back token.
		var framingToken = Controller == GameController.Instance.FrontPlayer || carddata.backtoken == GUID.Invalid
			? carddata.token
			: carddata.backtoken;

		// The token override is evaluated against the simulation creature, and a valid result
		// replaces the token chosen above.
		if (carddata.tokenOverride != null)
		{
            SGame sgame = GameController.Instance.SGame;
            SEntity sent = sgame?.GetEntity<SCreature>(Iid);
            if (sgame != null && sent != null)
            {
                var context = new SActivationContext(sgame, sent.ISEntity);
                var overrideFraming = carddata.tokenOverride.Evaluate(ref context);

                if (overrideFraming != GUID.Invalid)
                    framingToken = overrideFraming;
            }
		}

		// Each revealed ability with alternate framing is evaluated in turn. A later valid result
		// replaces an earlier one, so the last such ability wins.
		foreach (var ability in Abilities.GetAbilities(carddata))
		{
			if (Player.IsAbilityRevealedToLocalPlayer(ability))
			{
				if (ability.Data.AlternateTokenFraming != null)
				{
                    SGame sgame = GameController.Instance.SGame;
                    SEntity sent = sgame?.GetEntity<SCreature>(Iid);
                    if (sgame != null && sent != null)
                    {
                        var context = new SActivationContext(sgame, sent.ISEntity);
                        var altFramingToken = ability.Data.AlternateTokenFraming.Evaluate(ref context);
                        if (altFramingToken != GUID.Invalid)
                            framingToken = altFramingToken;
                    }
				}
			}
		}

		return framingToken;
	}

	/// <summary>
	/// Nothing is done when the framing is unchanged. When the framing is the card's own art
	/// source, the texture already on the card's art mesh is reused. Otherwise it is loaded and
	/// placed on a copied material.
	/// </summary>
	public void SetupArt(CardData carddata)
	{
		var framing = getFraming(carddata);
		// If we're already equipped, don't bother
		if (framing == currentFraming)
			return;

        Texture2D artTexture;
        // If we're equipped with our main texture, use the texture from our card's material
        if (ArtDatabase.Instance.CompareSource(carddata.art, framing))
        {
            artTexture = (Texture2D)card.artMesh.material.mainTexture;
            art.material.SetTexture("_MainTex", artTexture);
        }
        else
        {
            artTexture = CardUtil.LoadTexture(framing, ArtTextureQuality.Default);
            // Copying the material keeps the texture change from reaching other renderers that use
            // the original material.
            art.material = new Material(art.material);
            art.material.mainTexture = artTexture;
        }
        
        // Sets UV offset and scale from the texture, the framing and the token art's inverse
        // aspect ratio.
        ArtDatabase.Instance.SetMaterialOffsetScale(art.material, artTexture, framing, GameDatabase.Instance.uiData.TokenArtInverseAspectRatio);
        art.transform.localRotation = GetReadingOrientation();
        currentFraming = framing;
	}


    public void UpdateCardText()
    {
        if(card != null)
            card.UpdateText();
    }
    
    /// <summary>
    /// Ignored for cards without energy. Otherwise it updates the card text and indicators, and
    /// updates the energy icon too while the identity is visible, where that icon must already
    /// exist.
    /// </summary>
    public void UpdateEnergy(int energy) {
        if(Card != null && Card.CardData.HasEnergy) {
            if(card != null) {
                card.Energy = energy;
                card.UpdateText();
            }
            UpdateActionIndicators();
            if (!HasStealthAndIdentityHidden) {
                if (XDebug.Verify(cyclingEnergyIconData != null))
                    cyclingEnergyIconData.Energy = energy;
            }
        }
    }
    #region Container Logical/Visual Implementation

    /// <summary>
    /// Explicit implementation that points the interface's transform at this component's transform.
    /// </summary>
    Transform ICardContainer.transform {
        get { return transform; }
    }

    /// <summary>Conforms to ICardContainer</summary>
    public void AddLogical(BaseCard baseCard) {
        
		// Accepts only a Card whose LogicalContainer is already this creature. Anything else fails
		// a verify and is ignored.
		var scard = baseCard as Card;
        if(XDebug.Verify(scard != null && scard.LogicalContainer == this) == false)
            return;
            
        card = scard;
    }
    
    /// <summary>Conforms to ICardContainer</summary>
    public void RemoveLogical(BaseCard baseCard) {
        
		// Clears the card only when the creature's card names this creature as its logical
		// container.
		if(XDebug.Verify(Card == card) == false)
            return;
 
       if(XDebug.Verify(card.LogicalContainer == this) == false)
           return;
        
        card = null;
    }

    /// <summary>Conforms to ICardContainer</summary>
    public void AddVisual(BaseCard baseCard, int index) {
        
		// Parents the card under the creature only when it is this creature's card and names this
		// creature as its visual container.
		var scard = baseCard as Card;
        if(XDebug.Verify(scard != null && scard.VisualContainer == this && Card == scard) == false)
            return;
        
        scard.transform.SetParent(this.transform);
    }

    /// <summary>Conforms to ICardContainer</summary>
    public void RemoveVisual(BaseCard baseCard) {
        
		// Detaches the creature's card from its parent after checking the card, the visual
		// container and the match.
		var scard = baseCard as Card;
        if(XDebug.Verify(scard != null && scard.VisualContainer == this && Card == scard))
        
        card.transform.SetParent(null);
    }
    
    /// <summary>Conforms to ICardContainer</summary>
    /// <param name="card"></param>
    /// <param name="selector"></param>
    public void Select(BaseCard card, SelectionController selector) {
        // NOP
    }

    public void Unselect(BaseCard card, SelectionController selector) {
        // NOP
    }

    public bool SelectNext(int dir) {
        // NOP
        return false;
    }

    /// <summary>0 for the attached card, otherwise -1</summary>
    public int LogicalIndex(BaseCard card) {
        return this.card == card ? 0 : -1;
    }

    /// <summary>0 for the attached card, otherwise -1</summary>
    public int VisualIndex(BaseCard card) {
        return this.card == card ? 0 : -1;
    }
    #endregion

    #region BoardPosition Helpers
    /// <summary>
    /// Placeholders for the attached card are parented directly under the creature.
    /// </summary>
    public Transform PlaceholderParent {
        get {
            return transform;
        }
    }

    /// <summary>
    /// The position and scale come from the lane slot for the current line, falling back to
    /// previousLane. With no lane at all they default to zero and one. The rotation is the
    /// creature's own rotation combined with its reading orientation.
    /// </summary>
    public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca) {
		Lane lane = this.lane != null ? this.lane : previousLane;
        if (XDebug.Verify(lane != null)) {
            lane.GetCreaturePosition(out pos, out rot, out sca, GetLaneLine());
        } else {
            pos = Vector3.zero;
            sca = Vector3.one;
        }

        rot = transform.rotation * GetReadingOrientation();  
	}
    
    public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca) {
        // Placeholders are resolved through the card they stand for.
        XDebug.Verify(placeholder.card != null);
        GetCardPosition(placeholder.card, out pos, out rot, out sca);
    }
    #endregion
    
    public void UpdateLaneLine()
    {
        if (IdleInPlay && lane != null)
        {
            Vector3 loc, scale;
            Quaternion rotation;
            lane.GetCreaturePosition(out loc, out rotation, out scale, GetLaneLine());
            transform.position = loc;
        }

        var prefabs = GameDatabase.Instance.prefabs;
        var uiData = GameDatabase.Instance.uiData;
        var oldLine = laneLine;
        var newLine = GetLaneLine();

        FxRoot lineTransitionFxPrefab = null;
        if (oldLine == 0 && newLine == 1) {
            lineTransitionFxPrefab = prefabs.CreatureDefenderToNormalFx;
        } else if (oldLine == 0 && newLine == 2) {
            lineTransitionFxPrefab = prefabs.CreatureDefenderToLurkerFx;
        }
        if (oldLine == 1 && newLine == 0) {
            lineTransitionFxPrefab = prefabs.CreatureNormalToDefenderFx;
        } else if (oldLine == 1 && newLine == 2) {
            lineTransitionFxPrefab = prefabs.CreatureNormalToLurkerFx;
        }
        if (oldLine == 2 && newLine == 0) {
            lineTransitionFxPrefab = prefabs.CreatureLurkerToDefenderFx;
        } else if (oldLine == 2 && newLine == 1) {
            lineTransitionFxPrefab = prefabs.CreatureLurkerToNormalFx;
        }
        if (lineTransitionFxPrefab != null) {
            PlayFxFromPrefab(lineTransitionFxPrefab);
        }

        if (newLine == 0) {
            updateMesh(uiData.CreatureTokenMeshDefender, uiData.CreatureTokenMaterialDefender);
            updateHighlightTexture(uiData.CreatureTokenHighlightDefender);
        } else if (newLine == 2) {
            updateMesh(uiData.CreatureTokenMeshBackline, uiData.CreatureTokenMaterialBackline);
            updateHighlightTexture(uiData.CreatureTokenHighlightBackline);
        } else { // default
            updateMesh(uiData.CreatureTokenMeshDefault, uiData.CreatureTokenMaterialDefault);
            updateHighlightTexture(uiData.CreatureTokenHighlightDefault);
        }

        // Recorded so the next call can detect a change. The -1 starting value is replaced here.
        laneLine = GetLaneLine();
    }
    
    /// <summary>
    /// The collider and the background slab share the mesh, so the shape used for picking matches
    /// the one drawn.
    /// </summary>
    void updateMesh(Mesh mesh, Material material) {
        var meshFilter = background.gameObject.GetComponent<MeshFilter>();
        if (XDebug.Verify(meshFilter != null))
            meshFilter.sharedMesh = mesh;
        background.material = material;
        meshCollider.sharedMesh = mesh;

        // Reset the "nose"
        TokenNose = 0.0f;
        // Get the longest height for our slab by looking at the same value for every vertex
        foreach (var vertex in mesh.vertices)
        {
            // TokenNose ends as the largest local-space vertex z of the new mesh.
            TokenNose = Mathf.Max(TokenNose, vertex.z);
        }
    }

    public float TokenNose { get; private set; }

    /// <summary>
    /// Finds the smallest vertex z scaled by the transform's z scale and offsets AnimationRoot's
    /// position by that amount along the creature's up direction.
    /// </summary>
    public Vector3 GetBottomVertex()
    {
        var mesh = meshCollider.sharedMesh;
        var minDist = float.MaxValue;
        foreach (var vertex in mesh.vertices)
        {
            minDist = Mathf.Min(minDist, vertex.z * transform.lossyScale.z);
        }
        return AnimationRoot.transform.position + transform.rotation * Vector3.up * minDist;
    }

    /// <summary>
    /// Calls SetTexture only when the texture is actually different.
    /// </summary>
    static void updateHighlightTexture(Highlight highlight, Texture texture)
    {
        if(highlight != null && highlight.Texture != texture)
            highlight.SetTexture(texture);
    }
    
    /// <summary>
    /// All six highlight styles share the lane line's texture.
    /// </summary>
    void updateHighlightTexture(Texture texture) {
        if(highlightSelector != null) {
            updateHighlightTexture(highlightSelector.SelectedHighlight, texture);
            updateHighlightTexture(highlightSelector.ActionableHighlight, texture);
            updateHighlightTexture(highlightSelector.BurningHighlight, texture);
            updateHighlightTexture(highlightSelector.CastingHighlight, texture);
            updateHighlightTexture(highlightSelector.TargetableHighlight, texture);
            updateHighlightTexture(highlightSelector.TargetedHighlight, texture);
        }
    }

	/// <summary>
	/// Targetable applies to every state except Untargetable, and Targeted only to Targeted. While
	/// TargetingDarken is active, a targetable or targeted creature moves to the AboveOverlay
	/// layer, and otherwise to Default. The emblems are set separately because springs can place
	/// them outside this hierarchy.
	/// </summary>
	private void setTargetState(TargetableObject.TargetStateT targetState)
	{
		highlightSelector.EnableFlags(HighlightStyleFlags.Targetable, targetState != TargetableObject.TargetStateT.Untargetable);
		highlightSelector.EnableFlags(HighlightStyleFlags.Targeted, targetState == TargetableObject.TargetStateT.Targeted);

		var layer = (targetState == TargetableObject.TargetStateT.Targetable || targetState == TargetableObject.TargetStateT.Targeted) && ModalStates.Instance.IsActive(ModalState.TargetingDarken)
		? Layers.AboveOverlay
		: Layers.Default;

		if (gameObject.layer != layer)
			CcgUtil.SetLayerRecursively(gameObject, layer);

		if (PowerText.gameObject.layer != layer)
			CcgUtil.SetLayerRecursively(PowerText.gameObject, layer);

		if (HealthText.gameObject.layer != layer)
			CcgUtil.SetLayerRecursively(HealthText.gameObject, layer);
	}

	#region ISelectableObject
	/// <summary>
	/// Needs the creature in the scene, idle, selection enabled, and, during targeting, to be a
	/// valid target.
	/// </summary>
	public bool IsSelectable(SelectionController controller)
    {
        return this.ExistsInScene() && IdleInPlay && !ModalStates.Instance.IsSelectionDisabled() && (!TargetingController.Instance.IsTargeting || TargetingController.Instance.IsValidTarget(this));
    }

    /// <summary>
    /// Other players hear of the selection only when the creature is not being dragged.
    /// </summary>
    void ISelectableObject.OnSelected(SelectionController controller)
    {
        highlightSelector.EnableFlags(HighlightStyleFlags.Selected, true);
        GlobalSingleton<AudioData>.Instance.GameplayUnitSelectOn?.Play(transform);
        if (!Dragging)
        {
            foreach (Player player in GameController.Instance.Players)
            {
                player.OnSelectCreature(this);
            }
        }
    }

    /// <summary>
    /// Every player is told of the unselection, and a zoom in progress is ended by clearing
    /// CardZoom.
    /// </summary>
    void ISelectableObject.OnUnselected(SelectionController controller)
    {
        foreach (Player player in GameController.Instance.Players)
        {
            player.OnUnselectCreature(this);
        }

        highlightSelector.EnableFlags(HighlightStyleFlags.Selected, false);
        if (IsZoomed)
        {
            ModalStates.Instance.Clear(ModalState.CardZoom);
        }
    }
    #endregion

    public void SetTargetable(bool targetable)
    {
        highlightSelector.EnableFlags(HighlightStyleFlags.Targetable, targetable);
    }

    /// <summary>
    /// Sets the Targeted highlight, plays a sound when threatened, and records the threat so
    /// updateAttackProngs can enter or leave the threatened state.
    /// </summary>
    public void OnThreatenAttackBy(Creature attacker, bool isThreatening)
    {
        highlightSelector.EnableFlags(HighlightStyleFlags.Targeted, isThreatening);

        if(isThreatening)
            GlobalSingleton<AudioData>.Instance.GameplayUnitAttackHoverOn?.Play(transform);

        isThreatenedByAnotherCreature = isThreatening;
        updateAttackProngs(attacker);
    }

    #region IZoomableObject Implementation
    public bool IsZoomed { get { return Zoomed; } }
    
    /// <summary>
    /// Requires an idle creature whose card is not already zooming, zoomed or unzooming.
    /// </summary>
    public bool CanBeZoomed() {
        return IdleInPlay && !card.Zooming && !card.Zoomed && !card.Unzooming;
    }

    public bool CanBeUnzoomed() {
        return Zoomed;
    }

    public void Zoom() {
        // A hint zoom needs the game controller, hints, permission from ZoomHint and an available
        // hint for this card.
        var hintZoom = GameController.IsInstantiated && GameController.Instance.Hints != null && ZoomHint.AllowZoomHint() && GameController.Instance.Hints.ZoomHintAvailable(card);
        Zoom(hintZoom, true);
    }

    /// <summary>
    /// Marks the menu action as taken and closes the action menu. If the tooltip is not already
    /// showing the card, the card starts from the creature's position before zooming.
    /// </summary>
    public void Zoom(bool hintZoom, bool allowTooltips) {
        PerformedTargetedAction = true;
        ModalStates.Instance.Clear(ModalState.CreatureActionMenu);
        if(!CardTooltipController.CardShown(card))
        {
            card.SetPosition(transform.position);
            card.transform.localRotation = GetReadingOrientation();
        }
        card.Zoom(hintZoom, allowTooltips: allowTooltips);
    }

    /// <summary>
    /// Once the card has finished unzooming, it returns to idle in play under this creature.
    /// </summary>
    public void Unzoom(BaseCard baseCard) {
        var card = baseCard as Card;
        if(XDebug.Verify(card != null)) {
            card.Unzoom(Layers.Default, true, delegate() {
                card.GoIdleInPlay(this);
            });
        }
    }

    /// <summary>
    /// Only clears the CardZoom modal state.
    /// </summary>
    public void Unzoom() {
        ModalStates.Instance.Clear(ModalState.CardZoom);
    }

    public void AltZoom() {
      card.AltZoom();
    }
    #endregion    

    void EnableCollider(bool value)
        { meshCollider.enabled = value; }

    #region Shadows

    /// <summary>
    /// High shadow quality forces shadows on and Disabled forces them off. At any other quality the
    /// argument decides. The slab and both prongs are updated.
    /// </summary>
    void EnableShadows(bool value)
    {
        if(GlobalSingleton<QualitySettingsManager>.Instance.ShadowQuality == ShadowQualityT.High)
            value = true;
        else if(GlobalSingleton<QualitySettingsManager>.Instance.ShadowQuality == ShadowQualityT.Disabled)
            value = false;

        var shadowCastingModel = value
            ? UnityEngine.Rendering.ShadowCastingMode.On
            : UnityEngine.Rendering.ShadowCastingMode.Off;
        background.shadowCastingMode = shadowCastingModel;
        if(XDebug.Verify(AttackProngLeft != null)) {
            foreach(var renderer in AttackProngLeft.GetComponentsInChildren<MeshRenderer>())
                renderer.shadowCastingMode = shadowCastingModel;
        }
        if(XDebug.Verify(AttackProngRight != null)) {
            foreach(var renderer in AttackProngRight.GetComponentsInChildren<MeshRenderer>())
                renderer.shadowCastingMode = shadowCastingModel;
        }
    }

    #endregion

    #region Action Flags

    /// <summary>
    /// All three results stay false unless it is the controller's turn, the game is valid and the
    /// turn has begun. Missing, off-turn, dead or stunned simulation creatures also return all
    /// false. Setting ActingPlayer changes the shared simulation game.
    /// </summary>
    void getActionFlags(out bool canAttack, out bool canMove, out bool canActivateAbility) {
        canAttack = false;
        canMove = false;
        canActivateAbility = false;
        if(Controller.IsCurrentTurn) {
            if(GameController.IsGameValid && GameController.Instance.HasTurnBegun) {
                var sgame = GameController.Instance.SGame;
                sgame.ActingPlayer = Controller.Index;
                var screature = sgame.GetEntity<SCreature>(Iid);
                if(screature == null) return;
                if(screature.IsPlayersTurn(sgame) == false) return;
                if(screature.IsAlive == false) return;
                if(screature.Stunned == true) return;
                canAttack = screature.CanAttack(sgame);
                canMove = screature.GetMoveDestinations(sgame).Any();
                canActivateAbility = screature.CanActivateAnyAbilities(sgame, false, true, true);                
            }
        }
    }

    /// <summary>
    /// Hover plays when any action is possible or an attack is pending. The ability glow shows
    /// buttons while this creature owns the action menu. Prongs are re-evaluated with no
    /// threatening creature.
    /// </summary>
    public void UpdateActionIndicators() {
        bool canAttack, canMove, canActivateAbility;
        getActionFlags(out canAttack, out canMove, out canActivateAbility);
        updateActionableHover(canAttack || canMove || canActivateAbility || isPendingAttack);
        bool showButtons = CreatureActionMenu.Instance.ActiveCreature == this;
        updateActivatableAbilityGlow(canActivateAbility, showButtons);
        updateAttackProngs(null);
    }
    
    /// <summary>
    /// If this creature 'isActionable', it will display an indicator of this either inside or as a clickable button
    /// </summary>
    /// <param name="isActionable"></param>
    void updateActionableHover(bool isActionable) {
        // Starting requires that neither begin nor loop is already playing. Ending runs only when
        // begin or loop is playing and end is not. Otherwise shadows are switched off at once.
        GameDatabase.UIData uiData = BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData;
        AnimationClip beginClip = uiData.CreatureActionableAnimationBegin;
        AnimationClip loopClip = uiData.CreatureActionableAnimationLoop;
        if(isActionable) {
            EnableShadows(true);
            if(!AnimationRoot.IsPlaying(beginClip.name) && !AnimationRoot.IsPlaying(loopClip.name)) {
                StopActionableHoverCoroutine();
                ActionableHoverCoroutine = StartCoroutine(DoActionableHover(beginClip, loopClip));
            }
        } else {
            AnimationClip endClip = uiData.CreatureActionableAnimationEnd;
            if(AnimationRoot.IsPlaying(beginClip.name) || AnimationRoot.IsPlaying(loopClip.name)) {
                if(!AnimationRoot.IsPlaying(endClip.name)) {            
                    StopActionableHoverCoroutine();
                    ActionableHoverCoroutine = StartCoroutine(DoActionableHoverEnd(loopClip, endClip));
                    return;
                }
            }
            EnableShadows(false);

        }
    }

    /// <summary>
    /// The glow is created the first time an ability becomes activatable. After that it stays and
    /// is driven only through its two animator parameters.
    /// </summary>
    void updateActivatableAbilityGlow(bool canActivateAbility, bool showButtons) {
        if (activatableAbilityGlow == null) {
            if (!canActivateAbility)
                return;
            var prefab = BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.ActivatableAbilityGlow;
            activatableAbilityGlow = Instantiate(prefab, AnimationRoot.transform);
        }

        activatableAbilityGlow.SetBool("CanActivateAbility", canActivateAbility);
        activatableAbilityGlow.SetBool("ShowButtons", showButtons);
    }

    /// <summary>
    /// Plays the begin clip, waits the blend offset, then crossfades to the loop over the rest of
    /// the begin clip. With a 1.0 second begin and 0.3 offset, the crossfade lasts 0.7 seconds. The
    /// loop starts at a random phase and the begin clip is removed.
    /// </summary>
    IEnumerator DoActionableHover(AnimationClip beginClip, AnimationClip loopClip) {
        EnableAttackHealthSprings(true);
        AddAnimationClipAndPlay(beginClip, AnimationLayer.ActionableHover);
        float delay = BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.CreatureActionableAnimationBeginLoopBlendOffset;
        yield return new WaitForSeconds(delay);
        AddAnimationClip(loopClip, AnimationLayer.ActionableHover);
        AnimationRoot.CrossFade(loopClip.name, beginClip.length - delay);
        AnimationRoot[loopClip.name].normalizedTime = UnityEngine.Random.value;
        AnimationRoot.RemoveClip(beginClip);
    }

    /// <summary>
    /// Crossfades to the end clip, removes the loop once the fade has finished, removes the end
    /// clip when it has played through, then turns off springs and shadows.
    /// </summary>
    IEnumerator DoActionableHoverEnd(AnimationClip loopClip, AnimationClip endClip) {
        float fadeLength = BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.CreatureActionableAnimationLoopEndBlendDuration;
        AddAnimationClip(endClip, AnimationLayer.ActionableHover);
        AnimationRoot.CrossFade(endClip.name, fadeLength);
        yield return new WaitForSeconds(fadeLength);
        if (AnimationRoot.GetClip(loopClip.name) != null)
            AnimationRoot.RemoveClip(loopClip.name);
        yield return new WaitForSeconds(endClip.length - fadeLength);
        if (AnimationRoot.GetClip(endClip.name) != null)
            AnimationRoot.RemoveClip(endClip.name);
        EnableAttackHealthSprings(false);
        EnableShadows(false);
    }

    void StopActionableHoverCoroutine() {
        MonoBehaviourUtil.SafeStopCoroutine(this, ref ActionableHoverCoroutine);
    }

    /// <summary>
    /// Drives the prong state machine. From None it shows single or double prongs when the creature
    /// can act, or the threatened effect. It ends or upgrades Shown, moves FrenzyDoubleProng to
    /// FrenzySingleProng after the first attack, and returns each state to None when its condition
    /// lapses. Leaving Shown or a frenzy state waits while the creature is attacking.
    /// </summary>
    void updateAttackProngs(Creature threateningCreature) {
        var hasStandardActionAvailable = StandardActionsForTooltip > 0;
        var hasDoubleStrike = HasVisibleEffectFlag(CardEffectFlag.DoubleStrike);
        bool hasUsablePermission = (JustCameUnderControlThisTurn && Haste) || !JustCameUnderControlThisTurn;
        // A first double-strike swing is possible when the creature has not attacked yet and
        // either has usable permission or has standard actions left.
        bool couldActivateForFrenzySwing = hasDoubleStrike && !AttackedThisTurn &&
                                           (hasUsablePermission || StandardActions > 0);

		// A second double-strike swing is possible while the frenzy action is unused and the
		// creature has attacked either with permission or using a standard action.
		bool couldActivateForFrenzySecondSwing = hasDoubleStrike && !HasUsedFrenzyAction && (AttackedThisTurn & hasUsablePermission || AttackedThisTurnUsingStandard);

		// Attack prongs need a begun turn owned by the controller, no stun, no attack restriction,
		// and either a standard action or a second frenzy swing.
		bool canAttack = GameController.IsInstantiated && GameController.Instance.HasTurnBegun && Controller.IsCurrentTurn && !Stunned && (hasStandardActionAvailable || couldActivateForFrenzySecondSwing) && !AttackRestriction;
        bool hasCreatureForcingBlock = HasEffectFlag(CardEffectFlag.Silenced) && !HasEffectFlag(CardEffectFlag.Unsilenceable);
        bool isAttacking = Attacking;
        bool isDefending = Defending || PendingDefendCount > 0;
        bool isActionable = canAttack || isAttacking;
        // A creature with hidden identity counts as having power, so its prongs do not depend on
        // its real power.
        bool hasAttackPower = Attack > 0 || HasStealthAndIdentityHidden;
        GameDatabase.UIData uiData = BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData;
        AnimationClip beginClip = uiData.CreatureAttackProngBegin;
        AnimationClip endClip = uiData.CreatureAttackProngEnd;

        AnimationClip frenzyBeginClip = uiData.CreatureAttackProngFrenzyBeginFromNormal;
        AnimationClip frenzyDoubleBeginClip = uiData.CreatureAttackProngFrenzyBegin;
        AnimationClip frenzyDoubleEndClip = uiData.CreatureAttackProngFrenzyEnd;
        AnimationClip frenzySingleSwingBeginClip = uiData.CreatureAttackProngFrenzySecondAttack;
        AnimationClip frenzySingleSwingEndClip = uiData.CreatureAttackProngFrenzySecondAttackEnd;

		// Always false on the null call from UpdateActionIndicators, so the threatened state is
		// entered only through OnThreatenAttackBy.
		bool canThreaten = threateningCreature != null && !threateningCreature.HasEffectFlag(CardEffectFlag.DefenderDoesntStrike);

        if (AttackProngState == EAttackProngState.None && hasAttackPower) {
            if (isActionable && !DefenderCantAttack && !AttackRestriction) {
                if (couldActivateForFrenzySwing && canAttack) {
                    AddAttackProngClipAndPlay(frenzyDoubleBeginClip);
                    AttackProngState = EAttackProngState.FrenzyDoubleProng;
                } else {
                    AddAttackProngClipAndPlay(beginClip);
                    AttackProngState = EAttackProngState.Shown;
                }
            }
            else if (isThreatenedByAnotherCreature && canThreaten) {
                FxRoot.PlayFromPrefab(GameDatabase.Instance.prefabs.CreatureThreatenedByAnother, new FxParams { Source = new FxEntity(this) });
                AttackProngState = EAttackProngState.ThreatendByAnother;
            }
        }
        else if (AttackProngState == EAttackProngState.Shown && !isAttacking) {
            if (!canAttack || !hasAttackPower || DefenderCantAttack || AttackRestriction) {
                AddAttackProngClipAndPlay(endClip);
                AttackProngState = EAttackProngState.None;
                RemoveAttackProngClip(beginClip);
            }
            else if (couldActivateForFrenzySwing && canAttack) {
                AddAttackProngClipAndPlay(frenzyBeginClip);
                AttackProngState = EAttackProngState.FrenzyDoubleProng;
            }
        }
        else if (AttackProngState == EAttackProngState.FrenzyDoubleProng && !isAttacking) {
            if (hasDoubleStrike && AttackedThisTurn) {
                AddAttackProngClipAndPlay(frenzySingleSwingBeginClip);
                AttackProngState = EAttackProngState.FrenzySingleProng;
                RemoveAttackProngClip(frenzyDoubleBeginClip);
                RemoveAttackProngClip(frenzyBeginClip);
            }
            else if(!canAttack || !hasAttackPower || DefenderCantAttack || AttackRestriction) {
                AddAttackProngClipAndPlay(frenzyDoubleEndClip);
                AttackProngState = EAttackProngState.None;
                RemoveAttackProngClip(frenzyDoubleBeginClip);
            }
        }
        else if (AttackProngState == EAttackProngState.FrenzySingleProng && !isAttacking) {
            if ((!couldActivateForFrenzySecondSwing || !hasAttackPower) || hasCreatureForcingBlock || DefenderCantAttack || AttackRestriction) {
                AddAttackProngClipAndPlay(frenzySingleSwingEndClip);
                AttackProngState = EAttackProngState.None;
				RemoveAttackProngClip(frenzySingleSwingBeginClip);
            }
        }
        else if (AttackProngState == EAttackProngState.ThreatendByAnother && !isThreatenedByAnotherCreature && !isDefending) {
            FxRoot.PlayFromPrefab(GameDatabase.Instance.prefabs.CreatureUnthreatenedByAnother, new FxParams { Source = new FxEntity(this) });
            AttackProngState = EAttackProngState.None;
        }
    }

    /// <summary>
    /// Scans the Animation's clips first so that only a clip actually present is removed.
    /// </summary>
    void RemoveAttackProngClip(AnimationClip clip) {

		bool foundAnimation = false;
        foreach (var item in AnimationRoot) {
            if (item as AnimationClip == clip)
            {
				foundAnimation = true;
            }
        }

		if (foundAnimation)
			AnimationRoot.RemoveClip(clip);
    }

    void AddAttackProngClipAndPlay(AnimationClip clip) {
        if (IsDefender)
            AddAnimationClipAndPlay(clip, AnimationLayer.AttackProngs);
        else
            AddAnimationClipAndPlay(clip, AnimationLayer.AttackProngs);
    }

    /// <summary>
    /// Clips are registered under their own names and given the layer, which the name-based Play,
    /// CrossFade and RemoveClip calls rely on.
    /// </summary>
    void AddAnimationClip(AnimationClip clip, AnimationLayer layer) {
        if(XDebug.Verify(clip != null)) {
            AnimationRoot.AddClip(clip, clip.name);
            AnimationRoot[clip.name].layer = (int)layer;
        }
    }

    void AddAnimationClipAndPlay(AnimationClip clip, AnimationLayer layer) {
        if(XDebug.Verify(clip != null)) {
            AddAnimationClip(clip, layer);
            AnimationRoot.Play(clip.name);
        }
    }

    /// <summary>
    /// A pending attack keeps the hover running even when no other action is available.
    /// </summary>
    public void SetIsPendingAttack(bool isPendingAttack) {
        this.isPendingAttack = isPendingAttack;
        UpdateActionIndicators();
    }
    #endregion

    #region Action Availability

    /// <summary>
    /// Normal turn actions and the tutorial must allow it before the simulation creature is asked.
    /// ActingPlayer on the shared game is set to the controller.
    /// </summary>
    public bool CanAttack {
        get {
            if(GameController.CanPerformNormalTurnActions(Controller.Index) == false) return false;
            if(TutorialController.CanAttack(this) == false) return false;
            var sgame = GameController.Instance.SGame;
            sgame.ActingPlayer = Controller.Index;
            var screature = sgame.GetEntity<SCreature>(Iid);
            return screature != null && screature.CanAttack(sgame);
        }
    }
    
    /// <summary>
    /// The lane is identified to the simulation by its team index and lane index.
    /// </summary>
    public bool CanAttackLane(Lane lane) {
        if(GameController.CanPerformNormalTurnActions(Controller.Index) == false) return false;
        if(TutorialController.CanAttack(this) == false) return false;
        var sgame = GameController.Instance.SGame;
        SCreature screature = sgame.GetEntity<SCreature>(Iid);
        return screature != null &&
				screature.CanAttackLane(sgame, lane.TeamIndex, lane.Index);
    }
	
	/// <summary>
	/// The player index is mapped to a team before the simulation checks the attack.
	/// </summary>
	public bool CanAttackPlayerThroughLane(int playerIndex, int targetLane) {
        if(GameController.CanPerformNormalTurnActions(Controller.Index) == false) return false;
        if(TutorialController.CanAttack(this) == false) return false;
        var sgame = GameController.Instance.SGame;
        SCreature screature = sgame.GetEntity<SCreature>(Iid);
        return screature != null && screature.CanAttackPlayerThroughLane(sgame, sgame.GetTeamIndex(playerIndex), targetLane);
    }

    public bool CanMove {
        get {
            if(GameController.CanPerformNormalTurnActions(Controller.Index) == false) return false;
            if(TutorialController.CanMove(this) == false) return false;
            var sgame = GameController.Instance.SGame;
            var screature = sgame.GetEntity<SCreature>(Iid);
            return screature != null && screature.CanMove(sgame);
        }
    }
    
    /// <summary>
    /// The simulation receives the acting controller and the destination lane's player, team and
    /// index.
    /// </summary>
    public bool CanMoveToLane(Lane lane) {
        if(GameController.CanPerformNormalTurnActions(Controller.Index) == false) return false;
        if(TutorialController.CanMove(this) == false) return false;
        var sgame = GameController.Instance.SGame;
        var screature = sgame.GetEntity<SCreature>(Iid);
        return screature != null && screature.CanMoveToLane(sgame, Controller.Index, lane.PlayerIdx, lane.TeamIndex, lane.Index);
    }
    
    /// <summary>
    /// A jump of more than one lane with a teleport effect snaps the token at the effect's contact
    /// time. For example, lane 0 to 2 teleports and lane 1 to 2 slides. Lane bookkeeping, state and
    /// unselection happen at once, while the animation plays.
    /// </summary>
    public void MoveToLane(Lane source, Lane destination, int laneLine, float animTime, FxRoot fxPrefab) {
        if(!GameController.IsGameValid || SelectionController.FrontPlayer == null) return;
        var teleportFx = PlayFxFromPrefab(fxPrefab, destination, 0);
        if(teleportFx != null && XMath.Abs(source.Index - destination.Index) > 1) {
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref moveToLaneCoroutine, DoTeleportToLaneCoroutine(destination, teleportFx.ContactTime, teleportFx.ReleaseTime));
        } else {
            PlayRootMotionToLane(destination, animTime);
        }
        
        EnableShadows(true);
        SetState(State.Moving);
        Controller.AddCreatureToLane(this, destination, laneLine);
        SelectionController.FrontPlayer.Unselect(this);
        TutorialController.OnMove(this);
    }

    /// <summary>
    /// Animates to the destination line's slot and calls Settle at the end. The collider is off and
    /// the springs are on while it moves.
    /// </summary>
    public void PlayRootMotionToLane(Lane destination, float animTime) {
        Vector3 destPosition, destScale;
        Quaternion destRotation;
        destination.GetCreaturePosition(out destPosition, out destRotation, out destScale, GetLaneLine());

        var destNode = new[] { new AnimPath.Node(destPosition, destRotation, animTime) };
        AnimPath.Animate(gameObject, destNode, Settle);

        EnableCollider(false);
        EnableShadows(true);
        UpdateActionIndicators();
        EnableAttackHealthSprings(true);
    }

    /// <summary>
    /// Waits for contact, snaps to the slot, waits the remaining release time (never less than
    /// zero), then settles.
    /// </summary>
    IEnumerator DoTeleportToLaneCoroutine(Lane destination, float contactTime, float releaseTime) {
        yield return new WaitForSeconds(contactTime);
        Vector3 destPosition, destScale;
        Quaternion destRotation;
        destination.GetCreaturePosition(out destPosition, out destRotation, out destScale, GetLaneLine());
        transform.position = destPosition;
        transform.rotation = destRotation;
        yield return new WaitForSeconds(XMath.Max(0f, releaseTime - contactTime));
        Settle();
    }

    /// <summary>
    /// The team field is updated first because Controller, the side and the framing all derive from
    /// it. The creature is then moved into the new lane at its current line.
    /// </summary>
    public void ChangeTeam(int newTeam, Lane newLane) {
        controller = newTeam;
        OrientToFrontOrBackSide(Controller.IsOnFrontTeam);
        SetupArt(CardDataOrStealthCardData);
		Controller.AddCreatureToLane(this, newLane, GetLaneLine());
    }

    public bool CanActivateAnyAbilities(bool onlyAbilitiesThatRequireAnAction, bool onlyLocallyRevealedAbilities) {
        if(GameController.CanPerformNormalTurnActions(Controller.Index) == false) return false;
        if(TutorialController.CanActivateAbilities(this) == false) return false;
        var sgame = GameController.Instance.SGame;
        var screature = sgame.GetEntity<SCreature>(Iid);
        // Also requires the creature's turn and that the simulation does not block it from acting.
        return screature != null && screature.IsPlayersTurn(sgame) && !screature.CannotAct(sgame) && screature.CanActivateAnyAbilities(sgame, onlyAbilitiesThatRequireAnAction, false, onlyLocallyRevealedAbilities);
    }
    
    public bool HasValidMoveDestinations {
        get {
            var sgame = GameController.Instance.SGame;
            var screature = sgame.GetEntity<SCreature>(Iid);
            return screature != null && screature.GetMoveDestinations(sgame).Any();
        }
    }

    /// <summary>
    /// True when the creature can attack, can move with somewhere to go, or can activate any
    /// locally revealed ability.
    /// </summary>
    bool CanAct(bool onlyAbilitiesThatRequireAnAction) {
        if(GameController.CanPerformNormalTurnActions(Controller.Index) == false)
            return false;
            
        var sgame = GameController.Instance.SGame;
        if(sgame.GetEntity<SCreature>(Iid) == null)
            return false;
            
        return 
            CanAttack ||
            (CanMove && HasValidMoveDestinations) ||
            CanActivateAnyAbilities(onlyAbilitiesThatRequireAnAction, true);
    }
    #endregion

    public void PositionTooltipCard() {
        if (card != null) {
            var colliderSize = Vector3.zero;
            //NOTE: That the mesh collider can have a different size than the renderer bounds, because the mesh is changed based on the lane
            if (XDebug.Verify(meshCollider != null))
                colliderSize = meshCollider.bounds.size;
            // Positions the action-menu card and tooltips from the collider's size.
            CardPositioning.PositionCreatureActionMenuCardAndTooltipsNew(this, colliderSize);
        }
    }

    /// <summary>
    /// A delayed show receives a condition that turns false once the creature is zoomed. Hiding can
    /// skip the lerp.
    /// </summary>
    void ShowCardTooltip(bool show, bool lerp = true) {
        if (show) {
            PositionTooltipCard();
            CardTooltipController.ShowDelayed(this, CardTooltipTarget, card, false, () => !Zoomed);
        }
        else
            CardTooltipController.Hide(this, lerp);
    }
    #region ICursorRaySelectable

    public void OnPointerEnter(PointerEventData eventData) {
        // The tooltip opens only if hovering actually selected this creature for the front player.
        if(!GameController.IsInstantiated || SelectionController.FrontPlayer == null) return;
        SelectionController.FrontPlayer.TrySelect(this);
        if (IdleInPlay && !Dragging && SelectionController.FrontPlayer.SelectedObject == this) {
            ShowCardTooltip(true);
        }
    }

    public void OnPointerExit(PointerEventData eventData) {
        if(!GameController.IsGameValid || SelectionController.FrontPlayer == null) return;
        // Selection and tooltip stay while zoomed or while the action menu is open.
        if(!Zoomed && !ModalStates.Instance.IsActive(ModalState.CreatureActionMenu)) {
            SelectionController.FrontPlayer.Unselect(this);
            ShowCardTooltip(false);
        }
    }

    /// <summary>
    /// Records time and pointer so OnPointerClick can recognise the end of a long press. The click
    /// sound plays only when a left press could open the menu.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData) {
        if(!GameController.IsInstantiated || SelectionController.FrontPlayer == null) return;
        SelectionController.FrontPlayer.TrySelect(this);
        pointerDownTime = Time.time;
        pointerDownId = eventData.pointerId;

        if (eventData.button == PointerEventData.InputButton.Left && canShowModalMenu()) {
            GlobalSingleton<AudioData>.Instance.GameplayButtonClick?.Play2D();
        }
    }

    public void OnPointerClick(PointerEventData eventData) {
        if(!GameController.IsInstantiated || SelectionController.FrontPlayer == null) return;
        // During a drag, a second left click within the double-press window ends the drag. A later
        // click is ignored.
        if (Dragging && eventData.button == PointerEventData.InputButton.Left) {
            if(Time.time - beginDragTime > InputNormalizer.DoublePressTimeSensitivity)
                return;
            endDrag();
            return;
        }
        // A click from the same pointer after the long-press time is the end of a long press and
        // is discarded.
        if(pointerDownId == eventData.pointerId && Time.time > pointerDownTime + InputNormalizer.LongPressSeconds)
            // we're coming to the end of a long press, so let's just discard.
            return;

        ShowCardTooltip(false);
        if (eventData.button == PointerEventData.InputButton.Left) {
            // Is this a click, or the end of a drag?
            var clickCount = GameController.Instance.FrontPlayer.SelectionController.CheckDoubleClick(this, InputNormalizer.DoublePressTimeSensitivity);
            if (clickCount == 2 && CanBeZoomed()) {
                // 2-click zoom
                PerformedTargetedAction = true;
                // A double left click on a creature that can zoom closes the menu and zooms.
                ModalStates.Instance.Clear(ModalState.CreatureActionMenu);
                Zoom();
                return;
            } else if(!ModalStates.Instance.IsActive(ModalState.CreatureActionMenu)) {
                // 1-click
                tryShowModalCreatureMenu(eventData);
                // A single left click opens the menu when it is not already open. A right click,
                // or a left click with the menu open, falls through and closes it.
                return;
            }
        }
		ModalStates.Instance.Clear(ModalState.CreatureActionMenu);
	}

    /// <summary>
    /// Requires normal turn actions, no targeting, selection enabled, the controller's UI enabled,
    /// some possible action, and neither zoom nor drag.
    /// </summary>
    bool canShowModalMenu() {
        return 
            GameController.CanPerformNormalTurnActions(Controller.Index) &&
            !ModalStates.Instance.IsActive(ModalState.Targeting) &&
            !ModalStates.Instance.IsSelectionDisabled() &&
            Controller.IsUiEnabled &&
            CanAct(false) && 
            !Zoomed && !Dragging;
    }

    void tryShowModalCreatureMenu(PointerEventData eventData) {
        if(canShowModalMenu()) {
            // The menu is initialised before indicators are refreshed so the ability glow sees
            // this creature as the active one.
            CreatureActionMenu.Instance.Init(this);
            UpdateActionIndicators();
            BeginModalTargeting();
        }
    }
    #region A Bunch of funcs related to zoom/action menu stuff


    /// <summary>
    /// Offers the creature to every player's action targeting. The modal state is set only when
    /// this is the menu's creature or some player accepted, and the targeting arrow is shown only
    /// when a mouse is present. PerformedTargetedAction is reset so a cancel sound can be chosen
    /// later.
    /// </summary>
    public void BeginModalTargeting() {
        bool isActive = CreatureActionMenu.Instance.ActiveCreature == this;
        bool result = false;

        foreach(Player player in GameController.Instance.Players) {
            result |= player.TryCreatureActionTargeting(this);
        }

        MonoBehaviourUtil.SetGameObjectActive(Canvas, true);

        if(isActive || result) {
            ModalStates.Instance.Set(ModalState.CreatureActionMenu, this, onCancelActionMenu);
            // Unsubscribed again in onCancelActionMenu.
            ModalStates.Instance.Changed += onModalStateChangeDuringActionMenu;
            if(Input.mousePresent)
                showTargetingArrow();
        }
        
        PerformedTargetedAction = false;
    }

    /// <summary>
    /// Plays the cancel sound when no action was taken, notifies every player, and hides the arrow
    /// before the menu is told the drag ended.
    /// </summary>
    void endDrag() {
        if(!PerformedTargetedAction) // cancel target
            GlobalSingleton<AudioData>.Instance.GameplayCancelTargeting?.Play2D();
        ModalStates.Instance.Changed -= endDrag;
        foreach(Player player in GameController.Instance.Players) {
            player.OnEndDragCreature(this);
        }

        hideTargetingArrow();
        
        CreatureActionMenu.Instance.OnEndDrag();
    }
    
    /// <summary>
    /// Any other modal state being set ends the drag.
    /// </summary>
    void endDrag(object sender, ModalStateChangedArgs args) {
        if(args.Set && args.State != ModalState.CreatureDragging)
            endDrag();
    }

    #endregion

    #region IBeginDragHandler Implementation
    /// <summary>
    /// A left drag starts only when some action is possible and targeting is not active. Otherwise
    /// clearing pointerDrag stops the event system from sending further drag events for this press.
    /// </summary>
    public void OnBeginDrag(PointerEventData eventData) {
        if(eventData.button == PointerEventData.InputButton.Left && (CanAttack || CanMove || CanActivateAnyAbilities(false, false)) &&
            GameController.CanPerformNormalTurnActions(Controller.Index) && Controller.IsUiEnabled && !ModalStates.Instance.IsActive(ModalState.Targeting)) {
            ModalStates.Instance.Clear(ModalState.CreatureActionMenu);
            ShowCardTooltip(false);
            // Clearing CreatureDragging later is what runs the drag cleanup registered here.
            ModalStates.Instance.Set(ModalState.CreatureDragging, this, endDrag);
            ModalStates.Instance.Changed += endDrag;
            foreach(Player player in GameController.Instance.Players) {
                player.OnBeginDragCreature(this);
            }
            showTargetingArrow();
            // Read in OnPointerClick to decide whether a click ends a click-started drag.
            beginDragTime = Time.time;
            CreatureActionMenu.Instance.Init(this);
            PerformedTargetedAction = false;
        } else
            eventData.pointerDrag = null;
    }
    #endregion

    #region IDragHandler Implementation
    public void OnDrag(PointerEventData eventData) {
        if(Dragging) {
            foreach(Player player in GameController.Instance.Players) {
                player.OnDragCreature(this);
            }
        }
    }
    #endregion

    #region IEndDragHandler Implementation
    public void OnEndDrag(PointerEventData eventData) {
        // Clearing CreatureDragging ends the drag through the cleanup registered in OnBeginDrag.
        if(eventData.button == PointerEventData.InputButton.Left && Dragging)
            ModalStates.Instance.Clear(ModalState.CreatureDragging);
    }
    #endregion
    
    /// <summary>
    /// When the settings menu opens during the action menu, we need to close out the menu.
    /// </summary>
    void onModalStateChangeDuringActionMenu(object sender, ModalStateChangedArgs args) {
        // This handler is subscribed only while the action menu is open.
        if(args.Set && args.State == ModalState.SettingsMenu)
            ModalStates.Instance.Clear(ModalState.CreatureActionMenu);
    }

    /// <summary>
    /// Undoes BeginModalTargeting: cancel sound if no action was taken, unsubscription, canvas
    /// hidden, player targeting and shield highlights ended, arrow hidden, menu disabled and
    /// indicators refreshed.
    /// </summary>
    void onCancelActionMenu() {
        if(!PerformedTargetedAction) // cancel target
            GlobalSingleton<AudioData>.Instance.GameplayCancelTargeting?.Play2D();

        ModalStates.Instance.Changed -= onModalStateChangeDuringActionMenu;

        MonoBehaviourUtil.SetGameObjectActive(Canvas, false);
        foreach(Player player in GameController.Instance.Players) {
            player.EndCreatureActionTargeting(this);
            player.DisableAttackPlayerShieldHighlights();
        }
        hideTargetingArrow();

        CreatureActionMenu.Instance.Disable();
        UpdateActionIndicators();
    }
    #endregion

    public void SetActionTarget(GameObject target) {
        // With no arrow showing, this has no effect.
        if(targetingArrow != null)
            targetingArrow.StickyTarget = target != null ? target.transform : null;
    }

    /// <summary>
    /// Uses the shared arrow from TargetingController, anchored to AnimationRoot, and begins it
    /// only once until hideTargetingArrow clears it.
    /// </summary>
    void showTargetingArrow() {
        if(targetingArrow == null) {
			targetingArrow = TargetingController.Instance.TargetingArrow;
			targetingArrow.Begin(GameDatabase.Instance.uiData.StandardActionTargetingArrowColor, AnimationRoot.transform, null);
        }
    }

    void hideTargetingArrow() {
        if(targetingArrow != null) {
            targetingArrow.End();
            targetingArrow = null;
        }
    }

    #region Combat

        
    /// <summary>
    /// Shared setup for every combat path: unselect, set the state, shadows on, collider off,
    /// springs on, then animate. With a null end callback the creature stays in that state until a
    /// later call settles it.
    /// </summary>
    void CombatAnimation(State state, AnimPath.Node[] nodes, System.Action endFn) {
        SelectionController.AllPlayersUnselect(this);
        SetState(state);
        EnableShadows(true);

        EnableCollider(false);

        EnableAttackHealthSprings(true);

        AnimPath.Animate(gameObject, nodes, endFn);
    }

    /// <summary>
    /// Runs an attack animation on this creature along the given nodes and returns the time of the last node.
    /// </summary>
    /// <param name="animNodes"></param>
    public float BeginAttackAnimation(AnimPath.Node[] animNodes) {
        // Returns 0 without animating when the creature is not idle or no nodes were given.
        // Otherwise it returns the last node's time.
        if(IdleInPlay == false) {
            XDebug.LogWarning(string.Format("Creature expected to be IdleInPlay, but is {0}", state));
            return 0f;
        }
        
        if(XDebug.Verify(animNodes != null && animNodes.Length > 0) == false) return 0f;

        float unwindTime = animNodes[animNodes.Length - 1].time;
        
        CombatAnimation(State.Attacking, animNodes, null);
        
        return unwindTime;
    }
    

    public float EndAttackCreatureAnimation(Creature defender, int attackerLaneIdx, int defenderLaneIdx, int animationAttackPower, int laneLine) {
        AttackAnimationSpec animSpec = Combat.GetAttackAnimationSpec(animationAttackPower);
        Combat.CreatureAttackCreatureContact contact = new Combat.CreatureAttackCreatureContact();
        // Contact works out where the attacker meets the defender, and that point becomes the
        // start of the unwind.
        contact.Calculate(this, defender, attackerLaneIdx, defenderLaneIdx, animationAttackPower);
        
        float unwindTime = EndAttackAnimation(contact.AttackerPosition, contact.AttackerRotation, animSpec.AttackUnwindTime, laneLine);
        
        PlayFxFromPrefab(animSpec.AttackCreatureUnwindFx);

        return unwindTime;
    }
    
    public float EndAttackPlayerAnimation(Lane attackedLane, int animationAttackPower, int creatureLaneLine) {
        AttackAnimationSpec animSpec = Combat.GetAttackAnimationSpec(animationAttackPower);
        Transform attackTarget = attackedLane.PlayerAttackTarget;
        float unwindTime = EndAttackAnimation(attackTarget.position, attackTarget.rotation, animSpec.AttackPlayerUnwindTime, creatureLaneLine);
        
        PlayFxFromPrefab(animSpec.AttackPlayerUnwindFx);

        return unwindTime;
    }

    /// <summary>
    /// Two nodes: from the contact point, turned toward the target relative to the lane, back to
    /// the lane slot over the unwind time, followed by Settle.
    /// </summary>
    float EndAttackAnimation(Vector3 initialPos, Quaternion initialRot, float unwindTime, int laneLine) {
        Vector3 targetPosition, scale;
        Quaternion targetOrientation;
        lane.GetCreaturePosition(out targetPosition, out targetOrientation, out scale, laneLine);

        Quaternion lookingAtLaneRotation = Quaternion.LookRotation(lane.transform.forward, lane.transform.up);
        Quaternion lookingAtAttackRotation = Quaternion.LookRotation(initialPos - targetPosition, Vector3.up) * lookingAtLaneRotation;
        AnimPath.Node[] nodes = new AnimPath.Node[] {
            new AnimPath.Node(initialPos, lookingAtAttackRotation, 0f),
            new AnimPath.Node(targetPosition, targetOrientation, unwindTime)
        };

        CombatAnimation(State.Attacking, nodes, Settle);

        return unwindTime;
    }

    public void DefendAnimation(AnimPath.Node[] nodes, int animationAttackPower) {

        AttackAnimationSpec animSpec = Combat.GetAttackAnimationSpec(animationAttackPower);

		// No end callback, so the creature stays Defending until DefendAnimationEnd settles it.
		CombatAnimation(State.Defending, nodes, null);
        
        PlayFxFromPrefab(animSpec.CreatureDefendFx);

    }

    /// <summary>
    /// Three nodes: pushed the impact distance away from the attacker, held, then returned to the
    /// slot. With impact 0.1, pause 0.2 and unwind 0.3, the nodes fall at 0.1, 0.3 and 0.6 seconds
    /// and 0.6 is returned.
    /// </summary>
    public float DefendAnimationEnd(Lane attackerLane, int animationAttackPower, int laneLine) {
        AttackAnimationSpec animSpec = Combat.GetAttackAnimationSpec(animationAttackPower);

        Vector3 attackerPosition = attackerLane.GetCreaturePosition(laneLine);
        Vector3 targetPosition, scale;
        Quaternion targetOrientation;
        lane.GetCreaturePosition(out targetPosition, out targetOrientation, out scale, laneLine);
        Vector3 direction = targetPosition - attackerPosition;
        
        Quaternion lookingAtLaneRotation = Quaternion.LookRotation(attackerPosition - targetPosition, Vector3.up) * Quaternion.LookRotation(attackerLane.transform.forward, attackerLane.transform.up);
        direction.Normalize();
        Vector3 impactDirection = direction * animSpec.DefenderImpactDistance;

        float totalTime1 = animSpec.DefendHandleImpactTime;
        float totalTime2 = totalTime1 + animSpec.DefendHandleImpactPauseTime;
        float totalTime3 = totalTime2 + animSpec.DefendHandleImpactUnwindTime;

        AnimPath.Node[] nodes = new AnimPath.Node[] {
            new AnimPath.Node(targetPosition + impactDirection, lookingAtLaneRotation, totalTime1),
            new AnimPath.Node(targetPosition + impactDirection, lookingAtLaneRotation, totalTime2),
            new AnimPath.Node(targetPosition, targetOrientation, totalTime3)
        };

        // Keeps the current state, normally Defending, until Settle runs at the end of the path.
        CombatAnimation(state, nodes, Settle);
        
        base.PlayFxFromPrefab(animSpec.CreatureDefendUnwindFx, null, 0);

		return totalTime3;
    }

    /// <summary>
    /// Returns to idle and restores shadows, collider, springs, indicators and the emblem numbers
    /// after any movement or combat animation.
    /// </summary>
    void Settle() {
        SetState(State.IdleInPlay);
        EnableShadows(false);
        EnableCollider(true);
        EnableAttackHealthSprings(false);
        UpdateActionIndicators();
        SetupAttackHealthText();
    }
    #endregion

    #region Removing/Destroying

    /// <summary>
    /// Removes the card, stops effects, hides and unselects the creature, frees its lane, and hands
    /// it to GameController for deferred destruction, with its Iid recorded as pending.
    /// </summary>
    public void RemoveFromGame()
    {
        if (card != null)
            card.RemoveFromGame();

        RemovePersistentFx();
        gameObject.transform.gameObject.SetActive(false);
        SelectionController.AllPlayersUnselect(this);
        EnableCollider(false);
        Controller.RemoveCreatureFromLane(this);
        GameController.Instance.PendingDestruction.Add(iid);
        GameController.Instance.ScheduleForDestruction(gameObject);
    }
    
    public float SendToGraveyard()
    {
        ShowCardTooltip(false, lerp: false);
        // The card's zoom time is returned so callers can wait for the graveyard presentation.
        float zoomTime = card.SendToGraveyard();
        RemoveFromGame();
        // Set after RemoveFromGame, whose other steps leave the state unchanged.
        SetState(State.GoingToGraveyard);
        return zoomTime;
    }
    #endregion

    #region Health
	
    /// <summary>
    /// Writes both values and rebuilds the emblem, including the life-support flag, with no
    /// health-change animation.
    /// </summary>
    public void SetHealth(int curHealth, int maxHealth) {
        MaxHealth = maxHealth;
        CurHealth = curHealth;
        HealthText.MaxValue = maxHealth;
        HealthText.CurrentValue = CurHealth;
        HealthText.LifeSupport = CalculateLifeSupport();

        HealthText.Rebuild();
    }

    /// <summary>
    /// Does nothing and returns 0 once health is already 0 or below. Otherwise the new value is
    /// clamped to zero through MaxHealth, so with maximum 6 a value of 9 becomes 6 and -2 becomes
    /// 0. It animates only when the value changed but returns animTime either way.
    /// </summary>
    public float ModifyHealth(int newHealth, float animTime) {
        int oldHealth = CurHealth;
        if (oldHealth <= 0)
            return 0;
        int change = newHealth - oldHealth;
        if (change != 0) {
            curHealth = Mathf.Clamp(newHealth, 0, MaxHealth);
            HealthText.AnimationTime = animTime;
            HealthText.CurrentValue = CurHealth;
            HealthText.HealthChange = true;
            HealthText.LifeSupport = CalculateLifeSupport();
            HealthText.Rebuild();
            UpdateActionIndicators();
        }
        return animTime;
    }

    #endregion

    #region Perform Actions (Play, Activate, Attack, Move)

    #region Perform Ability

    /// <summary>
    /// Pulls out relevant contextual info (such as default targeting style) and dispatches processing to the matching targeting
    /// </summary>
    /// <param name="player"></param>
    /// <param name="abilityIndex"></param>
    public void ActivateAbilityFromUi(Player player, SCardAbility ability, int abilityIndex) {
        // Dispatch order: player-modifier summons, then a target the ability infers, then library,
        // graveyard and hand targeting, and finally ordinary entity targeting. A zone branch whose
        // target player cannot be deduced falls through to the next.
        if(XDebug.Verify(player != null && CanBeControlledBy(player)) == false) return;

        if(XDebug.Verify(CanActivateAbility(player, ability, abilityIndex, requireTarget:false)) == false) return;
        player.Hand.SetSelectionDelay(GameDatabase.Instance.uiData.SelectionDelayAfterBurn);

        SGame sgame = GameController.Instance.SGame;
        SPlayer splayer = sgame.GetPlayer(player.Index);
        SCreature screature = sgame.GetEntity<SCreature>(Iid);
        if(XDebug.Verify(splayer != null && screature != null) == false) return;

        if ((ability.Data.abilityFlags & CardAbilityData.Flags.PlayerModifierSummon) != 0) {
            var targetPlayerIdx = ability.GetDeducedTargetPlayer(sgame, screature, splayer);
            if(XDebug.Verify(targetPlayerIdx != -1)) {
                BeginPlayerModifierSummonTargeting(ability, abilityIndex,
                    GameController.GetPlayer(targetPlayerIdx));
                return;
            }
        }
        if (ability.GetInferredTarget(sgame, screature, splayer, out var target)) {
            sgame.ActingPlayer = splayer.Index;
            PresentActivationChoices(ability, abilityIndex, target);
            return;
        }
        if(ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary | TargetFlag.InLibrary)) {
            var targetPlayerIdx = ability.GetDeducedTargetPlayer(sgame, screature, splayer);
            if(targetPlayerIdx != -1) {
                var targetPlayer = GameController.GetPlayer(targetPlayerIdx);
                if(BrisaTec.Util.SceneSingleton<TargetingController>.Instance.BeginLibraryTargeting(player.Index, this, ability, abilityIndex, targetPlayer, OnEndLibraryTargeting))
                    BeginActivateAbilityTargeting();
                return;
            }
        }
        if(ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard | TargetFlag.InGraveyard)) {
            var targetPlayerIdx = ability.GetDeducedTargetPlayer(sgame, screature, splayer);
            if(targetPlayerIdx != -1) {
                var targetPlayer = GameController.GetPlayer(targetPlayerIdx);
                if(BrisaTec.Util.SceneSingleton<TargetingController>.Instance.BeginGraveyardTargeting(player.Index, this, ability, abilityIndex, targetPlayer, OnEndGraveyardTargeting))
                    BeginActivateAbilityTargeting();
                return;
            }
        }
		if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand))
		{
			var targetPlayerIdx = ability.GetDeducedTargetPlayer(sgame, screature, splayer);
			if (targetPlayerIdx != -1)
			{
				var targetPlayer = GameController.GetPlayer(targetPlayerIdx);
				if (BrisaTec.Util.SceneSingleton<TargetingController>.Instance.BeginHandTargeting(player.Index, this, ability, abilityIndex, targetPlayer, OnEndHandTargeting))
					BeginActivateAbilityTargeting();
				return;
			}
		}

        // Reached only when no earlier branch returned.
        BeginActivateAbilityTargeting(player, abilityIndex);
    }
    
    /// <summary>
    /// Starts second-phase targeting with callbacks to filter targets, finish, preview on hover and
    /// clear the preview on exit.
    /// </summary>
    void BeginActivateAbilityTargeting(Player player, int abilityIndex) {
        if(XDebug.Verify(player != null) == false) return;
        BeginActivateAbilityTargeting();

        BrisaTec.Util.SceneSingleton<TargetingController>.Instance.StartTargeting(
            player.Index, 
            this, 
            TargetingStyle.SpellAbilitySecondPhase, 
            entity => AbilityCanTargetEntity(player, abilityIndex, entity), 
            x => onEndActiveAbilityTargeting(player, abilityIndex, x.target), 
            tgt => onEnterTargetFn(abilityIndex, tgt), 
            onExitTargetFn);
    }


    /// <summary>
    /// A target of type None cancels. Otherwise the chosen entity may lead into library, graveyard
    /// or hand targeting of its player's zone, and anything else goes straight to activation
    /// choices.
    /// </summary>
    void onEndActiveAbilityTargeting(Player player, int abilityIndex, IEntity target) {
        hidePreview();
        if(XDebug.Verify(player != null) == false) return;

        if(XDebug.Verify(Targeting) == false) return;

        if(target.ActionTargetType == ActionTarget.Type.None) // target cancel
            CancelActivateAbilityTargeting();
        else {

            SGame sgame = GameController.Instance.SGame;
            SCreature screature = sgame.GetEntity<SCreature>(Iid);
            if(screature == null) return;

            int playerIdx = player.Index;
            sgame.ActingPlayer = playerIdx;

            ISEntity entity = sgame.GetEntity(target.Iid);
            // A missing simulation entity is replaced with the null entity so the zone checks
            // still get an object.
            if(entity == null) entity = NullSEntity.Instance;

            SCardAbility[] abilities = screature.Abilities.GetAbilities(screature.CardData);
            if(XDebug.Verify(abilities != null)) {
                if(XDebug.Verify(abilities.IsValidIdx(abilityIndex))) {
                    if(AbilityCanTargetCardInTargetLibrary(sgame, playerIdx, abilities, abilityIndex, entity)) {
                        Player targetPlayer = GameController.GetPlayer(entity.GetPlayerIdx(sgame));
                        BrisaTec.Util.SceneSingleton<TargetingController>.Instance.BeginLibraryTargeting(
                            playerIdx,
                            this,
                            abilities[abilityIndex],
                            abilityIndex,
                            targetPlayer,
                            OnEndLibraryTargeting);
                    } else if(AbilityCanTargetCardInTargetGraveyard(sgame, playerIdx, screature, abilities, abilityIndex, entity)) {
                        Player targetPlayer = GameController.GetPlayer(entity.GetPlayerIdx(sgame));
                        BrisaTec.Util.SceneSingleton<TargetingController>.Instance.BeginGraveyardTargeting(
                            playerIdx,
                            this,
                            abilities[abilityIndex],
                            abilityIndex,
                            targetPlayer,
                            OnEndGraveyardTargeting);
					}
					else if (AbilityCanTargetCardInTargetHand(sgame, playerIdx, screature, abilities, abilityIndex, entity))
					{
						Player targetPlayer = GameController.GetPlayer(entity.GetPlayerIdx(sgame));
						BrisaTec.Util.SceneSingleton<TargetingController>.Instance.BeginHandTargeting(
							playerIdx,
							this,
							abilities[abilityIndex],
							abilityIndex,
							targetPlayer,
							OnEndHandTargeting);
					} else {
                        PresentActivationChoices(abilities[abilityIndex], abilityIndex, target);
                    }
                }
            }
        } 
    }

    /// <summary>
    /// An ability with activation choices shows the choice panel, and the chosen option is stored
    /// as an int under "CastingChoice". Choosing None performs nothing. When the panel is missing,
    /// activation goes ahead without a choice.
    /// </summary>
    void PresentActivationChoices(SCardAbility ability, int abilityIndex, ActionTarget[] targets) {
        var castingChoicePanel = GameController.Instance.CastingChoicePanel;
        if (ability.Data.HasActivationChoices) {
                if(XDebug.Verify(castingChoicePanel != null)) {
                    castingChoicePanel.Show(Localization.Get("ChooseAnOption"), ability.Data.ActivationChoices, (option) => {
                        if(option != CastingChoice.None) {
                            var valueStore = new Dictionary<string, object> { { "CastingChoice", (int) option } };
                            PerformActivateAbility(ability, abilityIndex, targets, valueStore);
                        }
                    });
                    return;
                }
        }
        PerformActivateAbility(ability, abilityIndex, targets);
        
    }
    
    void PresentActivationChoices(SCardAbility ability, int abilityIndex, IEnumerable<ActionTarget> targets) {
        PresentActivationChoices(ability, abilityIndex, targets.ToArray());
    }
    
    void PresentActivationChoices(SCardAbility ability, int abilityIndex, IEntity target) {
        PresentActivationChoices(ability, abilityIndex, target.BuildActionTarget());
    }

    void PresentActivationChoices(SCardAbility ability, int abilityIndex, ActionTarget target) {
        PresentActivationChoices(ability, abilityIndex, new[] { target });
    }

    /// <summary>
    /// Targets that do not exist in the simulation fail a verify and are dropped before action
    /// targets are built.
    /// </summary>
    void PresentActivationChoices(SCardAbility ability, int abilityIndex, List<IEntity> targets) {
        ModalStates.Instance.Clear(ModalState.CreatureActivateAbilityTargeting);
        var sentities = new List<ISEntity>(targets.Count);
        foreach(IEntity target in targets) {
            var sentity = GameController.Instance.SGame.GetEntity(target.Iid);
            if(XDebug.Verify(sentity != null))
                sentities.Add(sentity);
        }
        PresentActivationChoices(ability, abilityIndex, sentities.ToArray().BuildActionTargets());
    }

    /// <summary>
    /// An empty or null target list becomes one None target, so the activate action always carries
    /// at least one.
    /// </summary>
    void PerformActivateAbility(SCardAbility ability, int abilityIndex, ActionTarget[] targets, Dictionary<string, object> valueStore = null) {
        ModalStates.Instance.Clear(ModalState.CreatureActivateAbilityTargeting);
        var screature = GameController.Instance.SGame.GetEntity<SCreature>(Iid);
        if (XDebug.Verify(screature != null)) {
            if(targets == null || targets.Length == 0) {
                targets = new ActionTarget[] { ActionTarget.None };
            }
            var gameAction = GameAction.BuildActivateAbility(screature.BuildActionTarget(), targets, abilityIndex, valueStore);

            GamePerformer.Instance.Perform(Controller, gameAction);
        }
    }
    #endregion

    /// <summary>
    /// Checks for two-headed giant. the sgame is supplied to defend against if it's called during some incorrect time.
    /// </summary>
    /// <param name="sgame"></param>
    /// <param name="screature"></param>
    /// <returns></returns>
    public int GetActiveController(SGame sgame, SCreature screature) {
        // In TwoHeadedGiant, lanes below 6 belong to the team's first player (team index times 2)
        // and lanes above 6 to the second. For lane 6, the second player controls only when it is
        // a local human and either the first is not or Control is held.
        GameMode mode = sgame.GameMode;
        if(mode == GameMode.TwoHeadedGiant) {
            int teamIdx = screature.TeamIndex;
            int idx = screature.PreviousOrCurrentLane;
            if(idx < 6) return teamIdx * 2;
            if(idx > 6) return teamIdx * 2 + 1;
            
            // center position: which controls it?
            int team0Ctrl = teamIdx * 2;
            Player p0 = GameController.GetPlayer(team0Ctrl);
            Player p1 = GameController.GetPlayer(team0Ctrl + 1);

            bool firstIsLocalHuman = p0.IsLocal == true && p0.IsAi == false;
            if(p1.IsLocal == false || p1.IsAi == true)
                return p0.Index;
            if(firstIsLocalHuman == false)
                return p1.Index;
            if(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                return p1.Index;
            return p0.Index;
        }
        else
            return screature.GetPlayerIdx(sgame);
    }

    /// <summary>
    /// Method called when an ability has begun activation. Notes:
    /// 1. isLocalUIAction is used to guard against duplicate activation animations
    /// 2. targets are only used for drawing visual targeting lines, not for filtering
    /// </summary>
    /// <param name="abilityData"></param>
    /// <param name="targets"></param>
    /// <param name="isLocalUIAction"></param>
    public void BeginActivateAbility(CardAbilityData abilityData, IEnumerable<ISEntity> targets = null, bool isLocalUIAction = true) {
        // When targeting has already started the hover, it is not started again. Casting lines are
        // drawn only for activations that did not come from the local UI.
        if(!GameController.IsGameValid || SelectionController.FrontPlayer == null) return;
        SelectionController.FrontPlayer.Unselect(this);
        highlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
        bool startHover = !Targeting;
        SetState(State.ActivatingAbility);
        if(startHover) {
            StartTargetingHover();
        }

        if (!isLocalUIAction && GameController.Instance.ShowCastingArrows && abilityData.TargetingLine) {
            ShowTargetingLines(Controller, targets);
        }
    }

    /// <summary>
    /// Clears the casting highlight and returns to idle, then ends the hover and cancels casting
    /// arrows for this Iid. animLength is passed on to EndTargetingHover.
    /// </summary>
    public void EndActivateAbility(float animLength) {
        highlightSelector.EnableFlags(HighlightStyleFlags.Casting, false);
        
        UpdateActionIndicators();
        SetState(State.IdleInPlay);
        EndTargetingHover(animLength);
		TargetingController.Instance.CancelCastingArrows(Iid);
    }
    
    /// <summary>
    /// Can be called more than once: state and hover change only when not already targeting, while
    /// the modal state is set each time.
    /// </summary>
    public void BeginActivateAbilityTargeting() {
        if (!GameController.IsGameValid || SelectionController.FrontPlayer == null) return;
        if(state != State.Targeting) {
            SelectionController.FrontPlayer.Unselect(this);
            highlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
            SetState(State.Targeting);
            StartTargetingHover();
        }
        ModalStates.Instance.Set(ModalState.CreatureActivateAbilityTargeting);
    }

    /// <summary>
    /// endHover false leaves the targeting hover playing.
    /// </summary>
    public void CancelActivateAbilityTargeting(bool endHover = true) {
        ModalStates.Instance.Clear(ModalState.CreatureActivateAbilityTargeting);
        highlightSelector.EnableFlags(HighlightStyleFlags.Casting, false);
        SetState(State.IdleInPlay);
        if(endHover)
            EndTargetingHover(GameDatabase.Instance.uiData.CreatureAbilityTargetFadeOutTime);
    }

    /// <summary>
    /// The component and its three clips are added only the first time. After that, clips and fade
    /// times are reassigned from the UI data and the animation starts again.
    /// </summary>
    void StartTargetingHover() {
        GameDatabase.UIData uiData = GameDatabase.Instance.uiData;
        if(AbilityTargetAnimationLoopFade == null) {
            AbilityTargetAnimationLoopFade = gameObject.AddComponent<AnimationLoopFade>();
            AddAnimationClip(uiData.CreatureAbilityTargetBegin, AnimationLayer.AbilityTargetingBegin);
            AddAnimationClip(uiData.CreatureAbilityTargetLoop, AnimationLayer.AbilityTargetingLoop);
            AddAnimationClip(uiData.CreatureAbilityTargetEnd, AnimationLayer.AbilityTargetingEnd);
        }

        AbilityTargetAnimationLoopFade.BeginClip = uiData.CreatureAbilityTargetBegin;
        AbilityTargetAnimationLoopFade.LoopClip = uiData.CreatureAbilityTargetLoop;
        AbilityTargetAnimationLoopFade.EndClip = uiData.CreatureAbilityTargetEnd;

        AbilityTargetAnimationLoopFade.BeginFadeSeconds = uiData.CreatureAbilityTargetFadeInTime;
        AbilityTargetAnimationLoopFade.LoopFadeInSeconds = uiData.CreatureAbilityTargetLoopFadeInTime;
        AbilityTargetAnimationLoopFade.LoopFadeOutSeconds = uiData.CreatureAbilityTargetLoopFadeOutTime;
        AbilityTargetAnimationLoopFade.EndFadeOutSeconds = uiData.CreatureAbilityTargetFadeOutTime;

        AbilityTargetAnimationLoopFade.Initialize();
        AbilityTargetAnimationLoopFade.BeginAnimation();
    }

    /// <summary>
    /// Ends the loop-fade animation if the component exists.
    /// </summary>
    void EndTargetingHover(float animLength) {
        if(AbilityTargetAnimationLoopFade != null) {
            AbilityTargetAnimationLoopFade.EndAnimation();
        }
    }

    public void UpdateTargetable() {
		var targetable = gameObject.GetComponent<TargetableObject>();
		if (XDebug.Verify(targetable.ExistsInScene()))
		{
			TargetingController.Instance.UpdateTargetable(targetable);
		}
    }
    
    public void UpdateTargetableIfTargeting() {
        // Refreshes targetability only while targeting is active.
        if(ModalStates.Instance.IsActive(ModalState.Targeting))
            UpdateTargetable();
    }
    
    void ActivateAbilityTargetPlayer(SCardAbility ability, int abilityIndex, Action<Player> onTargetedPlayer) {
        BeginActivateAbilityTargeting();
        
        // Targets are limited to players, chosen by the active controller, and the chosen player
        // is passed on to onTargetedPlayer.
        BrisaTec.Util.SceneSingleton<TargetingController>.Instance.StartTargeting(
            GameController.GetActiveController(this), 
            this, 
            TargetingStyle.SpellAbilitySecondPhase, 
            entity => isValidPlayerTargetFn(ability, entity), 
            x => onEndActiveAbilityTargeting(x.target, onTargetedPlayer),
            x => onEnterTargetFn(abilityIndex, x), 
            onExitTargetFn);
    }
    
    /// <summary>
    /// Accepts only players whose relation to this creature's controller is allowed by the
    /// ability's target flags.
    /// </summary>
    bool isValidPlayerTargetFn(SCardAbility ability, IEntity target) {
        if(target == null || target.ActionTargetType != ActionTarget.Type.Player)
            return false;
                
        SGame sgame = GameController.Instance.SGame;
        SPlayer splayer = sgame.players[Controller.Index];

        Relation relation = sgame.GetRelation(splayer.GetPlayerIdx(sgame), target.PlayerIdx);
        return ability.Data.targetFlags.CanTargetRelation(relation);
    }

    /// <summary>
    /// Anything that is not a player cancels targeting and ends the hover.
    /// </summary>
    void onEndActiveAbilityTargeting(IEntity target, Action<Player> onTargetedPlayer) {
        var targetPlayer = target as Player;
        if(XDebug.Verify(targetPlayer != null))
            onTargetedPlayer(targetPlayer);
        else
            CancelActivateAbilityTargeting(endHover:true);
    }

    /// <summary>
    /// Runs only with extended combat preview enabled. It applies a simulated activation against
    /// the hovered target in a preview and shows the result. A failed preview logs a warning and
    /// shows nothing.
    /// </summary>
    void onEnterTargetFn(int abilityIndex, IEntity target) {
		if (!ClientController.Instance.ExtendedCombatPreview || target == null)
			return;

        SGame sgame = GameController.Instance.SGame;
        SCreature screature = sgame.GetEntity<SCreature>(Iid);
		if (!XDebug.Verify(screature != null))
			return;

        ISEntity entity = target.ActionTargetType == ActionTarget.Type.None
			? NullSEntity.Instance
			: sgame.GetEntity(target.Iid);

        if(entity == null)
            return;


        sgame.ActingPlayer = screature.GetPlayerIdx(sgame);
        GameActionPreview preview = new GameActionPreview(sgame, sgame.ActingPlayer, entity.Lane, true);
        preview.SpecificOnly = false;
        GameAction action = GameAction.BuildActivateAbility(screature, entity.BuildActionTarget(), abilityIndex);

		string err      = preview.ApplyAction(PlayerIdx, action);
        if(XDebug.VerifyWarn(err == null, "Failed to preview activate player modifier: {0}", err) == false)
            return;
        preview.Show();
    }

    void hidePreview() {
        // Removes every keyed persistent effect whose key starts with "$preview_", then hides the
        // preview.
        BrisaTec.Util.SceneSingleton<GameController>.Instance.RemoveKeyedPersistentFx(key => 
            key.StartsWith("$preview_"));
        GameActionPreview.Hide();
    }

    void onExitTargetFn(IEntity target) {
        hidePreview();
    }

	/// <summary>
	/// A null list means the zone targeting was cancelled.
	/// </summary>
	private void OnEndHandTargeting(SCardAbility ability, int abilityIndex, List<IEntity> targets)
	{
		if (targets != null)
			PresentActivationChoices(ability, abilityIndex, targets);
		else
			CancelActivateAbilityTargeting();
	}

	private void OnEndGraveyardTargeting(SCardAbility ability, int abilityIndex, List<IEntity> targets) {
        if(targets != null)
            PresentActivationChoices(ability, abilityIndex, targets);
        else
            CancelActivateAbilityTargeting();
    }
    
    private void OnEndLibraryTargeting(SCardAbility ability, int abilityIndex, List<ActionTarget> targets) {
        if(targets != null)
            PresentActivationChoices(ability, abilityIndex, targets);
        else
            CancelActivateAbilityTargeting();
    }

    /// <summary>
    /// Finds the first GrantPlayerModifier effect whose value evaluates to a known card, then asks
    /// for an artifact slot on the target player. A missing card or an empty slot choice cancels.
    /// </summary>
    private void BeginPlayerModifierSummonTargeting(SCardAbility ability, int abilityIndex, Player targetPlayer) {
        if (CanActivateAbility(targetPlayer, ability, abilityIndex, requireTarget: false)) {
            if (targetPlayer != null) {
                BeginActivateAbilityTargeting();

                // Find the card data of the first granted player modifier
                CardData cardData = null;
                for (int i = 0; i < ability.Data.effects.Length; ++i) {
                    if (ability.Data.effects[i].effectType == CardEffect.Type.GrantPlayerModifier) {
                        var sgame = BrisaTec.Util.SceneSingleton<GameController>.Instance.SGame;
                        var sent = sgame.GetEntity(Iid);
                        var context = new SActivationContext(sgame, sent, Trigger.Activate, sent);
                        GUID modifierGuid = ability.Values[i].EvaluateGuid(ref context);
                        if (modifierGuid.IsValid) {
                            cardData = MTSingleton<CardDatabase>.Instance.GetCardData(modifierGuid);
                            if (cardData != null) break;
                        }
                    }
                }
                
                if (cardData != null) {
	                BrisaTec.Util.SceneSingleton<TargetingController>.Instance.GetArtifactCastTarget(targetPlayer, this, cardData, (targetSlot) => {
                        if (targetSlot != null) {
                            PresentActivationChoices(ability, abilityIndex, targetSlot.BuildActionTarget());
                        } else {
                            CancelActivateAbilityTargeting(endHover:true);
                        }
                    });
                } else {
                    CancelActivateAbilityTargeting(endHover:true);
                }
            } else {
                ActivateAbilityTargetPlayer(ability, abilityIndex, (xplayer) => {
                    BeginPlayerModifierSummonTargeting(ability, abilityIndex, xplayer);
                });
            }
        }
    }

    /// <summary>
    /// Hides the instruction first. A null or NullEntity target cancels.
    /// </summary>
    void OnArtifactReplacementTarget(SCardAbility ability, int abilityIndex, IEntity target, int instructionid) {
        GameController.Instance.HideInstruction(instructionid);
        if(target != null && target != NullEntity.Instance) {
            PresentActivationChoices(ability, abilityIndex, target.BuildActionTarget());
            
        } else {
            CancelActivateAbilityTargeting();
        }
    }

    #endregion
    

#region Return from Play (rollback or bounce)
    /// <summary>
    /// Unselects and unlanes the creature, puts the card at its position unless the card is
    /// zoom-locked, gives the card its post-return abilities, detaches it and schedules the
    /// creature for destruction.
    /// </summary>
    public void ReturnFromPlay(SAbilities postReturnAbilities) {
        if (!XDebug.Verify(gameObject != null)) return;

        SelectionController.AllPlayersUnselect(this);
        Controller.RemoveCreatureFromLane(this);
        ShowCardTooltip(show:false, lerp:false);
        
        
        if(!card.ZoomLocked) {
            card.ShowCard(1f, false); //Fix for card showing blurry for first frame
            card.SetPosition(transform.position);
            card.transform.localRotation = GetReadingOrientation();
        }
        
        card.OverwriteAbilities(postReturnAbilities);
        card.Setup(null);
        card.SetContainerZoomAware(null, 0);
        RemovePersistentFx();
        
        GameController.Instance.PendingDestruction.Add(Iid);
        GameController.Instance.ScheduleForDestruction(gameObject);
    }
    #endregion

    #region Stealth

    /// <summary>
    /// Takes flags, reveal masks and a clone of the abilities now, since the sequenced callback
    /// runs later when the simulation may have moved on. The reveal effect starts at once, and the
    /// snapshot is applied to the token at the effect's contact time. Returns the release time, or
    /// 0 when no effect was prepared.
    /// </summary>
    public static float PresentStealthCreatureReveal(SGame sgame, SCreature screature, Presentation presentation) {
        float releaseTime = 0f;
        var iid = screature.Iid;
        var flags = screature.flags;
        var revealed = screature.SCard.revealed;
        var revealedStealth = screature.SCard.revealedStealth;
        var abilities = screature.Abilities.Clone();

        FxRoot prefab = GameDatabase.Instance.prefabs.StealthRevealFx;
        if(XDebug.Verify(prefab != null)) {
            FxRoot fxRoot = FxRoot.CreateFromPrefab(prefab);
            if(XDebug.Verify(fxRoot != null)) {                
                FxRoot preparedFx = SCardAbility.PrepareFx(screature, screature, fxRoot);
                if(preparedFx != null) {
                    presentation.Sequence(iid, PresentationChannel.Fx, 0.0f, () => {
                        SCardAbility.ResolveAndStartFx(preparedFx, iid, iid, "StealthRevealFx");  
                    });
                    presentation.Sequence(iid, PresentationChannel.Fx, preparedFx.ContactTime, preparedFx.ReleaseTime, () => {
						// The token may already have been destroyed when this runs. It is then
						// skipped.
						Creature creature = GameController.Instance.TryGetObject<Creature>(iid);
						if (creature != null)
						{
							creature.Flags = flags;
							creature.SetReveal(revealed, revealedStealth, true);
							creature.OverwriteAbilities(abilities);
							creature.UpdateLaneLine();
						}
					});
                    releaseTime = preparedFx.ReleaseTime;
                }
            }
        }
        return releaseTime;
    }
    #endregion

    public void WardBlockEffect(){
    }

    public void ReturnFromDestruction() {
		// copy this, because the Presentation may not have settled by the time we desire to re-zoom the card
		BaseCard card = Card;
        // Unlanes and schedules the creature, then puts the captured card at its position and
        // shows it unless it is zoom-locked.
        FinalizeRemoveCard();
        if (card != null) {
            if(XDebug.Verify(card.gameObject != null) && !card.ZoomLocked) {
                card.SetPosition(transform.position);
                card.transform.localRotation = GetReadingOrientation();
                card.ShowCard(1f, false);
            }
        }
    }

    /// <summary>
    /// Same teardown as ReturnFromPlay, without touching the card's abilities or position.
    /// </summary>
    public void FinalizeRemoveCard()
    {
        SelectionController.AllPlayersUnselect(this);      
        Controller.RemoveCreatureFromLane(this);
        ShowCardTooltip(false, lerp: false);
        GameController.Instance.PendingDestruction.Add(Iid);
        GameController.Instance.ScheduleForDestruction(gameObject);
        if(card != null) {
            card.SetContainerZoomAware(null, 0);
        }
    }

    public override string ToString()
    {
        return string.Format("Creature({0})", Desc);
    }

    /// <summary>
    /// Compares identity, card, team, lane, attack, health, flags and action counts with the
    /// simulation. The first mismatch is reported and returns false. Cached flag bits are masked
    /// out, and a hidden identity expects "*" in the emblem text.
    /// </summary>
    public bool Validate(SCreature screature, int actualLane) {
        if(XDebug.Verify(Iid == screature.Iid,            "Creature {0} IID mismatch (Presentation:{1}  Simulation:{2})", Desc, Iid, screature.Iid) == false)
            return false;
        if(XDebug.Verify(Card != null && screature.HasCard, "Creature {0} missing card (Presentation:{1}  Simulation:{2})", Desc, Card == null ? "null" : Card.Desc, !screature.HasCard ? "null" : screature.SCard.Desc) == false)
            return false;
        if(Card.Validate(screature.SCard) == false) return false;
        if(XDebug.Verify(controller == screature.TeamIndex,             "Creature {0} controller mismatch (Presentation:{1}  Simulation:{2})", Desc, controller, screature.TeamIndex) == false)
            return false;
        if(XDebug.Verify(Lane == actualLane && screature.lane == actualLane,             "Creature {0} lane mismatch (Presentation:{1}  Simulation:{2})", Desc, Lane, screature.lane) == false)
            return false;
        if(XDebug.Verify(Attack == screature.Attack,             "Creature {0} attack mismatch (Presentation:{1}  Simulation:{2})", Desc, Attack, screature.Attack) == false)
            return false;
        // if we're showing combat preview values, we can't reasonably check the text, so skip
        if(combatPreviewEnabled == false) {
            // Hidden identity shows "*" instead of the number.
            string attackStr = HasStealthAndIdentityHidden ? '*'.ToString() : Attack.ToString();
            if(XDebug.Verify(PowerText.Text.Text == attackStr, "Creature {0} attack text mismatch (Text:{1}  Expected:{2})", Desc, PowerText.Text.Text, attackStr) == false)
                return false;
        }
        if(XDebug.Verify(CurHealth == screature.CurHealth,               "Creature {0} cur health mismatch (Presentation:{1}  Simulation:{2})", Desc, CurHealth, screature.CurHealth) == false)
            return false;
        string healthStr = HasStealthAndIdentityHidden ? '*'.ToString() : CurHealth.ToString();
        if(XDebug.Verify(HealthText.Text.Text == healthStr, "Creature {0} health text mismatch (Text:{1}  Expected:{2})", Desc, HealthText.Text.Text, healthStr) == false)
            return false;
        if(XDebug.Verify(MaxHealth == screature.MaxHealth,               "Creature {0} max health mismatch (Presentation:{1}  Simulation:{2})", Desc, MaxHealth, screature.MaxHealth) == false)
            return false;
        if(XDebug.Verify((Flags & ~SCreature.CreatureFlags.__CachedFlags) == (screature.flags & ~SCreature.CreatureFlags.__CachedFlags),     "Creature {0} flags mismatch (Presentation:{1}  Simulation:{2})", Desc, Flags & ~SCreature.CreatureFlags.__CachedFlags, screature.flags & ~SCreature.CreatureFlags.__CachedFlags) == false)
            return false;
        if(XDebug.Verify((StandardActions == screature.StandardActions), $"Creature {Desc} standard action mismatch (Presentation:{StandardActions}  Simulation:{screature.StandardActions})") == false)
            return false;
        if(XDebug.Verify((MoveActions == screature.MoveActions), $"Creature {Desc} move action mismatch (Presentation:{MoveActions}  Simulation:{screature.MoveActions})") == false)
            return false;
        return true;
    }

    /// <summary>
    /// When a stealth creature exists, only an "unknown" label is shown. Otherwise: a bounce symbol
    /// if the card is in its owner's hand afterwards; for a creature still alive, a transform
    /// symbol if its card changed, else the health change; a death symbol if it died. For example,
    /// 5 to 3 shows "-2", and 5 to 7 shows "+2" only when showPositive is set.
    /// </summary>
    public void ShowCombatPreview(int actingPlayer, GameAction? action, int targetIndex, SGame beforeSGame, SCreature before, SGame afterSGame, SCreature after, bool showPositive, bool stealthCreatureExists) {
        combatPreviewEnabled = true;

        // Stealth creatures can result in vast divergence in our presentation/preview understanding
        // of state. For simplicity and user-safety, we short circuit previewing entirely in
        // this situation.
        if (stealthCreatureExists) {
            ShowCombatPreviewText(Localization.Get("CombatPreviewUnknown"));
            return;
        }

        if(action != null && action.Value.type == GameAction.Type.Attack)
            showCombatPreviewPower(actingPlayer, action.Value, targetIndex, beforeSGame, before, afterSGame, after);
        var afterSPlayer = after.HasCard ? afterSGame.GetPlayer(after.scard.owner) : null;
        if(afterSPlayer != null && afterSPlayer.hand.Contains(after.SCard)) {
            // Creature got bounced
            ShowCombatPreviewSymbol(GameDatabase.Instance.uiData.CombatPreviewBounce);
        } else if(after.IsAlive) {
            // creature is being transformed
            if (before.SCard.CardData.guid != after.SCard.CardData.guid) {
                ShowCombatPreviewSymbol(GameDatabase.Instance.uiData.Transform);
            }
            // show health change
            else {
                int healthChange = after.CurHealth - before.CurHealth;
                // Losses are always shown. Gains only when showPositive is set.
                if(healthChange < 0 || (healthChange > 0 && showPositive)) {
                    string healthStr = healthChange > 0 ? "+" + healthChange : healthChange.ToString();
                    ShowCombatPreviewText(healthStr);
                }
            }
        } else {
            ShowCombatPreviewSymbol(GameDatabase.Instance.uiData.Death);
        }
    }

    /// <summary>
    /// Adds Slayer and Focused bonuses to the power shown before the attack and marks it buffed
    /// when any bonus applies. Trident attacks check the three lanes facing the attacker. For
    /// example, power 3 with Slayer 2 and Focused 1 attacking a creature in its own lane index
    /// shows 6.
    /// </summary>
    void showCombatPreviewPower(int actingPlayer, GameAction action, int targetIndex, SGame beforeSGame, SCreature before, SGame afterSGame, SCreature after) {
        SCreature beforeActor = beforeSGame.GetEntity<SCreature>(action.actor.iid);
        if (beforeActor == null) { return; }
        if (action.TargetCount < 1) { return; }

        int bonus = 0;
        if (beforeActor.HasEffectFlag(CardEffectFlag.TridentAttack)) {
            STeam team = beforeSGame.GetOpposingTeamFromPlayerIndex(beforeActor.GetPlayerIdx(beforeSGame));
            if (!XDebug.Verify(team != null)) { return; }
            if (beforeActor.iid == Iid) {
                if (beforeActor.Attack > 0) {
                    // Looks at each valid lane from one below to one above the attacker's lane on
                    // the opposing team.
                    for (int i = beforeActor.Lane - 1; i <= beforeActor.Lane + 1; ++i) {
                        if (team.lanes.IsValidIdx(i)) {
                            SCreature maybeSelf = team.GetCreatureFromLane(i);
                            if (maybeSelf != null && targetIndex == maybeSelf.Lane) {
                                bonus += beforeActor.GetCachedValue(CardEffect.EffectCache.Slayer);
                            }
                        }
                    }
                    if (targetIndex == beforeActor.Lane) {
                        bonus += beforeActor.GetCachedValue(CardEffect.EffectCache.Focused);
                    }
                }
            } else {
                for (int i = beforeActor.Lane - 1; i <= beforeActor.Lane + 1; ++i) {
                    if (team.lanes.IsValidIdx(i)) {
                        SCreature maybeSelf = team.GetCreatureFromLane(i);
                        if (maybeSelf != null && maybeSelf.Iid == Iid && maybeSelf.Attack > 0) {
                            bonus += maybeSelf.GetCachedValue(CardEffect.EffectCache.Slayer);
                            if (beforeActor.Lane == maybeSelf.Lane) {
                                bonus += maybeSelf.GetCachedValue(CardEffect.EffectCache.Focused); 
                            }
                        }
                    }
                }
            }
        } else {
            ISEntity defender = beforeSGame.GetEntity<SEntity>(action.Target.iid) as ISEntity;
            if (beforeActor.iid == Iid) {
                if (beforeActor.Attack > 0) {
                    if(defender.ActionTargetType == ActionTarget.Type.Creature) {
                        bonus += beforeActor.GetCachedValue(CardEffect.EffectCache.Slayer);
                    }
                    if (action.Target.index == beforeActor.Lane) {
                        bonus += beforeActor.GetCachedValue(CardEffect.EffectCache.Focused);
                    }
                }
            } else if (defender.Iid == Iid) {
                SCreature attacker = beforeSGame.GetEntity<SCreature>(Iid);
                if (XDebug.Verify(attacker != null) && attacker.Attack > 0) {
                    bonus += attacker.GetCachedValue(CardEffect.EffectCache.Slayer); 
                    if (beforeActor.Lane == defender.Lane) {
                        bonus += attacker.GetCachedValue(CardEffect.EffectCache.Focused);
                    }
                }
            }
        }

        // Shows the preview power as both current and maximum.
        PowerText.MaxValue = PowerText.CurrentValue = before.Attack + bonus;
        PowerText.SpecialBuffed = (bonus > 0);
        PowerText.Rebuild();
    }

    public void SetAttackBuff(int value, bool buffed) {
        PowerText.MaxValue = PowerText.CurrentValue = value;
        PowerText.SpecialBuffed = buffed;
        PowerText.Rebuild();
    }
    
    MeshRenderer GetOrCreateCombatPreviewSymbol() {
        if (combatPreviewSymbol == null) {
            var prefab = GameDatabase.Instance.prefabs.CombatPreviewSymbol;
            combatPreviewSymbol = Instantiate(prefab, AnimationRoot.transform, false);
        }
        return combatPreviewSymbol;
    }

    /// <summary>
    /// Takes the creature's render layer, so it follows the AboveOverlay switch. The fade-in lerp
    /// is not used when the preview was hidden in this same frame.
    /// </summary>
    void ShowCombatPreviewSymbol(Material material) {
        GetOrCreateCombatPreviewSymbol();
        combatPreviewSymbol.gameObject.layer = gameObject.layer;
        combatPreviewSymbol.material = material;
        combatPreviewSymbol.transform.localRotation = GetReadingOrientation();
        LerpToggle.TryEnable(combatPreviewSymbol.GetComponent<LerpToggleMesh>(), true, combatPreviewDisableFrame != Time.frameCount);
        combatPreviewSymbol.gameObject.SetActive(true);
    }

    void ShowCombatPreviewText(string text) {
        var prefab = GameDatabase.Instance.prefabs.CombatPreviewText;
        if (combatPreviewText == null) {
            // Created once and reused for later previews.
            combatPreviewText = Instantiate(prefab, AnimationRoot.transform, false);
        }

        combatPreviewText.Text = text;
        combatPreviewText.transform.localRotation = GetReadingOrientation();
        // The measured height sets the upward offset below.
        TypogenicExt.ComputeTypogenicTextHeight(combatPreviewText, out var height);
        // Offset by half of the text height (so that we don't draw the 3d text intersected into the creature model)
        combatPreviewText.transform.localPosition = prefab.transform.position + combatPreviewText.transform.localRotation * new Vector3(0, height / 2, 0);
        combatPreviewText.gameObject.SetActive(true);
        LerpToggle.TryEnable(combatPreviewText.GetComponent<LerpToggleTypogenic>(), true, combatPreviewDisableFrame != Time.frameCount);
    }

    /// <summary>
    /// Restores the real numbers, hides both preview objects, and records the frame so an immediate
    /// re-show skips the lerp.
    /// </summary>
    public void HideCombatPreview() {
        SetupAttackHealthText();
        ComponentUtil.SetActiveIfNotNull(combatPreviewText, false);
        ComponentUtil.SetActiveIfNotNull(combatPreviewSymbol, false);
        combatPreviewDisableFrame = Time.frameCount;
        combatPreviewEnabled = false;
    }

    static void DisableIfNotNull(Component component) {
        if (component != null) {
            component.gameObject.SetActive(false);
        }
    }

    #region Attack/Health Springs

    Transform PowerEmblemTransform {
        get { return PowerText.gameObject.transform; }
    }

    Transform HealthEmblemTransform {
        get { return HealthText.gameObject.transform; }
    }
    
    /// <summary>
    /// Enabling detaches both emblems onto spring anchors. Disabling lets each spring reattach its
    /// emblem once it is at rest.
    /// </summary>
    public void EnableAttackHealthSprings(bool enable) {
        attackHealthSpringsEnabled = enable;
        if (attackHealthSpringsEnabled) {
            initializeSpringAnchor(ref attackSpringAnchor, PowerEmblemTransform, PowerTextAnchor);
            initializeSpringAnchor(ref healthSpringAnchor, HealthEmblemTransform, HealthTextAnchor);
        } else {
            disableSpringAnchor(attackSpringAnchor, onAttackSpringAnchorRest);
            disableSpringAnchor(healthSpringAnchor, onHealthSpringAnchorRest);
        }
    }

    /// <summary>
    /// One component per emblem, reused while it exists. Reuse first removes both pending rest
    /// handlers so an earlier disable cannot reattach the emblem mid-animation. The emblem is then
    /// moved under the shared spring parent.
    /// </summary>
    void initializeSpringAnchor(ref SpringAnchor springAnchor, Transform target, Transform anchor) {
        if (springAnchor == null)
            springAnchor = gameObject.AddComponent<SpringAnchor>();
        else {
            springAnchor.OnAtRest -= onAttackSpringAnchorRest;
            springAnchor.OnAtRest -= onHealthSpringAnchorRest;
        }
        springAnchor.Anchor = anchor;
        springAnchor.Target = target;
        
        springAnchor.SpringConstant = GameDatabase.Instance.uiData.CreatureAttackHealthSpringAnchorSpringConstant;
        springAnchor.Damping = GameDatabase.Instance.uiData.CreatureAttackHealthSpringAnchorDamping;
        springAnchor.MinDistance = GameDatabase.Instance.uiData.CreatureAttackHealthSpringAnchorMinDistance;
        springAnchor.MaxDistance = GameDatabase.Instance.uiData.CreatureAttackHealthSpringAnchorMaxDistance;
        
        target.SetParent(GameController.Instance.CreatureSpringAnchorParent, true);
    }


    /// <summary>
    /// An anchor already at rest reattaches immediately. Otherwise the handler waits for OnAtRest.
    /// </summary>
    void disableSpringAnchor(SpringAnchor springAnchor, System.EventHandler onAtRest) {
        if (springAnchor != null) {
            if (springAnchor.AtRest)
                onAtRest(this, System.EventArgs.Empty);
            else
                springAnchor.OnAtRest += onAtRest;
        }
    }

    /// <summary>
    /// Unsubscribes itself before the anchor is destroyed.
    /// </summary>
    void onAttackSpringAnchorRest(System.Object sender, EventArgs args) {
        if (attackSpringAnchor != null) {
            attackSpringAnchor.OnAtRest -= onAttackSpringAnchorRest;
            onSpringAnchorRest(ref attackSpringAnchor);
        }
    }

    void onHealthSpringAnchorRest(System.Object sender, EventArgs args) {
        if (healthSpringAnchor != null) {
            healthSpringAnchor.OnAtRest -= onHealthSpringAnchorRest;
            onSpringAnchorRest(ref healthSpringAnchor);
        }
    }

    /// <summary>
    /// Reattaches the emblem to its anchor at zero offset and rotation, then destroys the spring
    /// and clears the field, so the next enable creates a fresh one.
    /// </summary>
    void onSpringAnchorRest(ref SpringAnchor springAnchor) {
        springAnchor.Target.SetParent(springAnchor.Anchor, true);
        springAnchor.Target.localPosition = Vector3.zero;
        springAnchor.Target.localRotation = Quaternion.identity;
        safeDestroyComponent(ref springAnchor);
    }

    /// <summary>
    /// Destroys the component and nulls the caller's reference in one step.
    /// </summary>
    void safeDestroyComponent<TMonoBehaviour>(ref TMonoBehaviour monoBehaviour)
                where TMonoBehaviour : MonoBehaviour {
        if(monoBehaviour != null) {
            Destroy(monoBehaviour);
            monoBehaviour = null;
        }
    }
    #endregion
    
    /// <summary>
    /// Checks if we're a defender that can't attack.
    /// </summary>
    public bool DefenderCantAttack {
		get
		{
            // Only a defender with a visible identity can be barred from attacking.
            if (!IsDefender || HasStealthAndIdentityHidden)
                return false;

            var controller = Controller;
	        // Barred when there is no controller, the controller cannot control it, or the
	        // controller lacks the "DefendersCanAttack" tag.
	        return  controller == null || !XDebug.Verify(CanBeControlledBy(Controller)) || !controller.Abilities.HasTag(controller.CardData, "DefendersCanAttack");
		}
	}

    /// <summary> Called by Graphics settings change listener </summary>
    public void ChangedShadowQuality() {
        // Rerunning the indicators reaches EnableShadows, which applies the new quality setting.
        UpdateActionIndicators();
    }
}
}

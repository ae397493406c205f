/*
 * Holds the card's client-side display and state: reveal and stealth masks, attack, health and
 * cost text, type tags, the burn button, and the hand animations for drawing, adjusting and
 * snapping back, plus zoom handling and removal. Reveal changes go through SetReveal to
 * OnRevealChanged, which rebuilds every visibility-dependent part and reports the card to the card
 * tracker. GetCastError and CanBeBurned gate the casting and burning flows. The modifier tooltip
 * code groups living abilities into lines whose text getModStrings builds. Most display updates
 * read the game state from the GameController's SGame and from the card's abilities.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using BrisaTec.Util;
using Caldavo;

namespace BrisaTec.Ccg
{
    using Db = GameDatabase;

    [RequireComponent(typeof(HighlightSelector))]
    public partial class Card :
        BaseCard,
        ISettingsChangeHandler,
        IEventSystemHandler
    {
        public SpriteRenderer manaCostSprite;
        public SpriteRenderer raritySprite;
        public TextMeshPro manaText;
        public SpriteRenderer powerEmblem;
        public SpriteRenderer lifeEmblem;

        public GameObject revealedIcon;

        public TypogenicText powerText;
        public TypogenicText lifeText;

        public SpriteRenderer factionStripe;

        public ButtonSprite burnButton;
        public SpriteRenderer burnRing;

        public GameObject OneStageCastingEffect;

        public MeshRenderer hiddenFace;

        /// <summary>
        /// The hand slot recorded when the card leaves the hand; SnapBackToHand uses it to put the
        /// card back in the same place.
        /// </summary>
        private int restoreCardIdx;

        private Dangly dangly;
        /// <summary>
        /// Backing field for CastingCostClear; Clear resets it without touching the mana text.
        /// </summary>
        private int castingCostClear;

        /// <summary>
        /// Bit masks of the players the card is revealed to, plain and for stealth;
        /// RevealedAndRevealedStealthFlags combines them.
        /// </summary>
        private uint revealed;
        private uint revealedStealth;
        /// <summary>
        /// Kept between SetReveal calls, so a null showIcon keeps the last choice.
        /// </summary>
        private bool showRevealIcon;

        private FxRoot burnThreatenFx;

        private BurnState burnState;

        public const string CastErrorWrongGamePhase = "CastErrorWrongGamePhase";
        public const string CastErrorNotInHand = "CastErrorNotInHand";
        public const string CastErrorOwnerCantPlay = "CastErrorOwnerCantPlay";
        public const string CastErrorAnotherPlayerIsMakingADecision = "AnotherPlayerIsMakingADecision";
        public const string CastErrorNotEnoughMana = "CastErrorNotEnoughMana";
        public const string CastErrorNotEnoughGems = "CastErrorNotEnoughGems";
        public const string CastErrorNotEnoughManaAndGems = "CastErrorNotEnoughManaAndGems";
        public const string CastErrorPendingCast = "CastErrorPendingCast";
        public const string CastErrorNoTargets = "CastErrorNoTargets";
        public const string CastErrorNoOpenLanes = "CastErrorNoOpenLanes";

        private bool isSelectedInHand;
        /// <summary>
        /// Set by updateType when leading tags had to be dropped from the type line; the tooltip
        /// code then shows the full tag line.
        /// </summary>
        private bool overflowTags;
        /// <summary>
        /// The tallest the type text may be, in the units ComputeTypogenicTextSize reports, before
        /// leading tags are dropped.
        /// </summary>
        public const float TypeTextMax = 16f;

        private List<string> DisplayTags;

        /// <summary>
        /// The selection state the current adjust was started with; Adjust compares against it to
        /// choose between the selection timing and curve and the plain timing.
        /// </summary>
        private bool isSelectedDuringAdjust = false;

        /// <summary>
        /// -1 marks values that have not been set yet; Clear resets them to -1.
        /// </summary>
        private int attack = -1;
        private int health = -1;
        private int maxhealth = -1;

        /// <summary>
        /// Modal states that cancel a card drag when they are set while it runs;
        /// OnModalStateChangeDuringDrag checks this list.
        /// </summary>
        private static readonly ModalState[] cancelDragModalStates = new ModalState[]
        {
            ModalState.CardZoom,
            ModalState.CardWheel,
            ModalState.CardWheelModal,
            ModalState.TwoStageCast,
            ModalState.CreatureActionMenu,
            ModalState.CreatureDragging,
            ModalState.GameEnd,
            ModalState.SettingsMenu,
            ModalState.GameDialog,
            ModalState.Gallery,
            ModalState.LostFocus
        };

        public override Vector3 CardSize
        {
            get { return Db.UiData.CardSize; }
        }

        public override float ArtInverseAspectRatio
        {
            get { return Db.UiData.CardArtInverseAspectRatio; }
        }

        /// <summary>
        /// The lane that holds this card's logical container.
        /// </summary>
        public Lane GetLane()
        {
            // LogicalContainer must be set. GetComponentInParent also checks the container's own
            // object before its parents.
            return LogicalContainer.transform.GetComponentInParent<Lane>();
        }

        /// <summary>
        /// OnEndDrag calls this once with the card and then clears it; null means the card snaps
        /// back to the hand.
        /// </summary>
        public Action<Card> DropAction { get; set; }

        /// <summary>
        /// Setting this also writes the number into the mana text, so the label always matches the
        /// stored value; SetupManaCost sets it after clamping the cost at zero.
        /// </summary>
        public int CastingCostClear
        {
            get { return castingCostClear; }
            set
            {
                castingCostClear = value;
                if (manaText != null)
                {
                    manaText.text = value.ToString();
                }
            }
        }

        /// <summary>
        /// True when this card is available to be burned (<see cref="BurnState.Available"/>).
        /// </summary>
        public bool HasBurnGem
            => BurnState == BurnState.Available && IsBurnable;

        public bool IsPawn =>
            CardData != null && CardData.Pawn;

        /// <summary>
        /// A card with the CastingCostNoGems effect cannot be burned even when its data allows
        /// burning.
        /// </summary>
        public bool IsBurnable =>
            CardData != null
            && CardData.IsBurnable
            && !HasEffectFlag(CardEffectFlag.CastingCostNoGems);

        /// <summary>
        /// Pawn cards, and cards that gain the Pawn effect flag, are banished instead of going back
        /// to the library when burned (see burnFinish).
        /// </summary>
        public bool IsEphemeral =>
            IsPawn || HasEffectFlag(CardEffectFlag.Pawn);

        public override bool HasStealthAndIdentityHidden =>
            GetHasStealthAndIdentityHidden(CardData, Abilities, revealedStealth);

        /// <summary>
        /// A card hides its identity only when it has the Stealth flag and the stealth reveal bits
        /// do not include the local player; without Stealth it is never hidden, whatever the bits
        /// say.
        /// </summary>
        public static bool GetHasStealthAndIdentityHidden(CardData carddata, SAbilities abilities, uint revealedStealth)
        {
            if (!abilities.GetEffectFlags(carddata).HasFlags(CardEffectFlag.Stealth))
                return false;
            else
                return !Player.IsRevealedToLocalPlayer(revealedStealth);
        }

        public bool HasBrokenStealth { get; set; }

        /// <summary>
        /// Setting the same value again skips the text refresh.
        /// </summary>
        public int Attack
        {
            get { return attack; }
            set
            {
                if (attack != value)
                {
                    attack = value;
                    updateAttackText();
                }
            }
        }

        public int Health
        {
            get { return health; }
        }

        /// <summary>
        /// Only a real change refreshes the burn button, so Init also calls UpdateBurnButton
        /// directly.
        /// </summary>
        public BurnState BurnState
        {
            get { return burnState; }
            set
            {
                if (burnState != value)
                {
                    burnState = value;
                    UpdateBurnButton();
                }
            }
        }

        public FxRoot DrawBurntFx { get; private set; }

        /// <summary>
        /// Each flag compares the single state field, so at most one of them is true at a time.
        /// </summary>
        public bool Drawing => state == CardState.Drawing;
        public bool IdleInHand => state == CardState.IdleInHand;
        public bool Adjusting => state == CardState.Adjusting;
        public bool SnapToHand => state == CardState.SnapToHand;
        public bool Dragging => state == CardState.Dragging;
        public bool Burning => state == CardState.Burning;
        public bool Casting => state == CardState.Casting;
        public bool PendingCast => state == CardState.PendingCast;
        public bool IdleInGraveyard => state == CardState.IdleInGraveyard;
        public bool IdleInLibrary => state == CardState.IdleInLibrary;
        public bool CardWheel => state == CardState.CardWheel;
        public bool DisplayOnly => state == CardState.DisplayOnly;
        public bool Animating => state == CardState.Animating;

        /// <summary>
        /// Tooltip action counts come from the creature holding this card and are 0 in any other
        /// container.
        /// </summary>
        protected override ushort StandardActions => LogicalContainer is Creature standardCreature ? standardCreature.StandardActionsForTooltip : (ushort)0;
        protected override ushort MoveActions => LogicalContainer is Creature moveCreature ? moveCreature.MoveActionsForTooltip : (ushort)0;

        public bool IsInHand => LogicalContainer is Hand;

        /// <summary>
        /// States in which Adjust may move the card; Adjust returns at once in any other state,
        /// such as dragging, casting or burning.
        /// </summary>
        public bool CanAdjust =>
            state == CardState.DisplayOnly
            || IdleInHand
            || Drawing
            || Unzooming
            || Adjusting
            || SnapToHand;

        /// <summary>
        /// True only while the wheel is open and holds this card.
        /// </summary>
        public bool IsInCardWheel() => SceneSingleton<GameController>.IsInstantiated && SceneSingleton<GameController>.Instance.CardWheel != null
            && SceneSingleton<GameController>.Instance.CardWheel.IsActive && SceneSingleton<GameController>.Instance.CardWheel.IsInCardWheel(this);

        public void OnSettingsChange()
        {
            OnRevealChanged();
        }

        /// <summary>
        /// Every condition must hold: an owner, normal turn actions allowed, the card in hand, the
        /// owner able to burn, a burn gem available, and the tutorial allowing it.
        /// </summary>
        public bool CanBeBurned()
        {
            return Owner != null
                && GameController.CanPerformNormalTurnActions(Owner.Index)
                && IsInHand
                && Owner.CanBurn
                && HasBurnGem
                && TutorialController.CanBurn(this);
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins, so a turn error hides a full-gem
        /// error, which in turn hides an unavailable burn. Returns null when the card can be
        /// burned.
        /// </summary>
        public string GetBurnError()
        {
            if (!GameController.CanPerformNormalTurnActions(Owner.Index))
                return Localization.Get("ErrorBurnTurn");
            // A card that burns for Clear mana passes this check even when the owner cannot add
            // another gem.
            if (!Owner.CanAddManaGem && CardData.burn != ManaType.Clear)
                return Localization.Get("ErrorBurnMax");
            if (!Owner.CanBurn)
                return Localization.Get("ErrorBurnNotAvailable");

            switch (BurnState)
            {
                case BurnState.Available:
                    return null;
                case BurnState.Burned:
                    return Localization.Get("ErrorBurnCardBurned");
                case BurnState.Unburnable:
                    return Localization.Get("ErrorBurnCardUnburnable");
                default:
                    // Reached only for a BurnState value that none of the cases above handle.
                    XDebug.Verify(false, "Unhandled burn state: {0}", BurnState);
                    return null;
            }
        }

        public bool CanBeCast()
        {
            // The tutorial can block a cast that the game rules allow.
            return GetCastError() == null && TutorialController.CanCast(this);
        }

        /// <summary>
        /// Returns null when the card can be cast, otherwise a localization key. The checks go from
        /// general to specific: game and turn, phase rules, zone, cost, pending cast, then legal
        /// targets or lanes for the card type.
        /// </summary>
        public string GetCastError()
        {
            if (!GameController.IsGameValid || !SceneSingleton<GameController>.Instance.HasTurnBegun)
            {
                return CastErrorOwnerCantPlay;
            }

            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            PhaseState phaseState = SceneSingleton<GameController>.Instance.SGame.CurrentPhaseState;
            // A game phase with its own rules decides by itself whether the card may be played;
            // the normal turn check is used only when there is no phase state.
            if (phaseState != null)
            {
                SCard phaseCard = sgame.GetEntity<SCard>(Iid);
                if (phaseCard == null)
                {
                    return CastErrorOwnerCantPlay;
                }

                // A phase state decides alone whether the card may be played; when it allows it,
                // the zone and cost checks below still apply.
                CastError castError = phaseState.CanPlayCard(SceneSingleton<GameController>.Instance.SGame, phaseCard);
                switch (castError)
                {
                    case CastError.None:
                        break;
                    case CastError.InternalError:
                        return "InternalError";
                    case CastError.AnotherPlayerIsMakingADecision:
                        return CastErrorAnotherPlayerIsMakingADecision;
                    case CastError.OwnerCantPlay:
                        return CastErrorOwnerCantPlay;
                    default:
                        XDebug.LogWarning($"Unhandled cast error: {castError}");
                        return "InternalError";
                }
            }
            else
            {
                if (!GameController.CanPerformNormalTurnActions(Owner.Index))
                {
                    return CastErrorOwnerCantPlay;
                }
            }

            if (!IsInHand)
            {
                return CastErrorNotInHand;
            }

            Player.ECanPayCastingCost payCastingCost = Owner.CanPayCastingCostSpecific(this);
            // The pay result is a flag set: NotEnoughMana and NotEnoughGems can both be set, and
            // that combined value has its own message. Any other nonzero value falls back to
            // OwnerCantPlay.
            if (payCastingCost != 0)
            {
                // For example, a card short on both mana and gems gets NotEnoughManaAndGems, not
                // the mana-only message.
                if (payCastingCost == Player.ECanPayCastingCost.NotEnoughMana)
                {
                    return CastErrorNotEnoughMana;
                }

                if (payCastingCost == Player.ECanPayCastingCost.NotEnoughGems)
                {
                    return CastErrorNotEnoughGems;
                }

                if (payCastingCost == (Player.ECanPayCastingCost.NotEnoughMana | Player.ECanPayCastingCost.NotEnoughGems))
                {
                    return CastErrorNotEnoughManaAndGems;
                }

                return CastErrorOwnerCantPlay;
            }

            if (PendingCast)
            {
                return CastErrorPendingCast;
            }

            // Target and lane queries below are evaluated for the acting player, so it is set to
            // the owner first.
            sgame.ActingPlayer = Owner.Index;
            switch (CardData.type)
            {
                case BrisaTec.Ccg.CardType.Spell:
                case BrisaTec.Ccg.CardType.Item:
                {
                    SCard sCard = sgame.GetEntity<SCard>(Iid);
                    if (!CardData.TryGetCastSpellOrItemTrigger(out var outtrigger))
                    {
                        return "InternalError";
                    }

                    // A spell or item with no legal target cannot be cast, even with enough mana.
                    IEnumerable<ISEntity> targets = sgame.GetTargets(sCard, outtrigger);
                    if (targets == null || !targets.Any())
                    {
                        return CastErrorNoTargets;
                    }

                    break;
                }
                case BrisaTec.Ccg.CardType.Creature:
                {
                    SPlayer sPlayer = sgame.GetPlayer(PlayerIdx);
                    STeam sTeam = sPlayer.Team;
                    SCard creatureCard = sgame.GetEntity<SCard>(Iid);
                    // A creature is castable if it can be summoned in at least one lane; if the
                    // verify fails, the result is NoOpenLanes.
                    if (XDebug.Verify(sPlayer != null && sTeam != null && creatureCard != null))
                    {
                        for (int i = 0; i < sTeam.lanes.Count; i++)
                        {
                            if (sPlayer.CanSummonInLane(creatureCard, i))
                            {
                                return null;
                            }
                        }
                    }

                    return CastErrorNoOpenLanes;
                }
                case BrisaTec.Ccg.CardType.LaneEnchantment:
                {
                    SPlayer enchantingPlayer = sgame.GetPlayer(PlayerIdx);
                    STeam enchantingTeam = enchantingPlayer.Team;
                    SCard enchantmentCard = sgame.GetEntity<SCard>(Iid);
                    if (XDebug.Verify(enchantingPlayer != null && enchantingTeam != null && enchantmentCard != null))
                    {
                        for (int j = 0; j < enchantingTeam.lanes.Count; j++)
                        {
                            if (enchantingPlayer.CanEnchantLane(enchantmentCard, j))
                            {
                                return null;
                            }
                        }
                    }

                    return CastErrorNoOpenLanes;
                }
                // Artifacts, brands, player cards and events need no target or lane check here.
                case BrisaTec.Ccg.CardType.Artifact:
                    return null;
                case BrisaTec.Ccg.CardType.Brand:
                case BrisaTec.Ccg.CardType.Player:
                case BrisaTec.Ccg.CardType.Event:
                    return null;
                default:
                    // This key differs from the "InternalError" returned above, so it does not
                    // resolve to the same localized text.
                    return "Internal error";
            }

            return null;
        }

        /// <summary>
        /// A drag can start only from the idle or adjusting hand states, with the owner's UI
        /// enabled and no targeting in progress.
        /// </summary>
        public bool IsDraggable => (IdleInHand || Adjusting) && Owner.IsUiEnabled && !ModalStates.Instance.IsActive(ModalState.Targeting);

        public override void SetState(CardState newState)
        {
            // A state change while the hand still thinks this card is being dragged leaves the
            // hand stuck, so the drag is cancelled before the new state is applied.
            if (Dragging && VisualContainer is Hand asHand && asHand.IsDraggingCard)
            {
                XDebug.LogError("Card.SetState called while Hand.IsDragging. This could be the source of hand lockups. Please inspect call stack.");
                Owner.Hand.CancelDragCard();
            }

            base.SetState(newState);
        }

        /// <summary>
        /// After the base display-only setup, the visibility-dependent visuals are refreshed for
        /// the given entity.
        /// </summary>
        public override void SetDisplayOnly(ISEntity entity = null)
        {
            base.SetDisplayOnly(entity);
            OnRevealChanged(entity);
        }

        public bool IsRevealed(Player player)
        {
            return player != null && IsRevealed(player.Index);
        }

        public bool IsRevealed(int index)
        {
            return SPlayer.IsRevealed(revealed, index);
        }

        public uint RevealedFlags => revealed;
        public uint RevealedStealthFlags => revealedStealth;
        /// <summary>
        /// Bitwise AND: only players set in both the plain reveal mask and the stealth reveal mask
        /// are included.
        /// </summary>
        public uint RevealedAndRevealedStealthFlags => revealed & revealedStealth;

        /// <summary>
        /// Display-only cards always count as visible; other cards need the local player's bit in
        /// the plain reveal mask.
        /// </summary>
        public override bool IsVisible =>
            DisplayOnly
            || Player.IsRevealedToLocalPlayer(revealed);

        /// <summary>
        /// showIcon null keeps the previous icon setting. The icon is shown only when the opposite
        /// player can see the card, and in a live game only on the local player's own cards.
        /// </summary>
        public void SetReveal(uint revealed, uint revealedStealth, bool? showIcon = null, ISEntity entity = null)
        {
            this.revealed = revealed;
            this.revealedStealth = revealedStealth;
            showRevealIcon = showIcon ?? showRevealIcon;
            OnRevealChanged(entity);

            if (revealedIcon != null)
            {
                bool show = false;
                if (SceneSingleton<GameController>.IsInstantiated && Owner != null && showRevealIcon)
                {
                    // For example, in a game that is not live any card shows the icon when the
                    // opposite player can see it, while in a live game only the local player's
                    // cards do.
                    show = (!SceneSingleton<GameController>.Instance.IsLive || Owner == SceneSingleton<GameController>.Instance.LocalPlayer)
                        && IsRevealed(SceneSingleton<GameController>.Instance.GetOppositePlayer(Owner.Index));
                }

                revealedIcon.SetActive(show);
            }
        }

        /// <summary>
        /// Refreshes everything that depends on visibility. It runs after the reveal masks change,
        /// since the stats, rarity, art and tags all read the stealth state.
        /// </summary>
        private void OnRevealChanged(ISEntity entity = null)
        {
            // The hidden face is turned on whenever the local player cannot see the card.
            SetHidden(!IsVisible);

            CardData carddata = CardDataOrStealthCardData;
            bool fullArt = carddata != null && carddata.IsFullArt;

            updateAttackText();
            updateHealthText();
            SetupRarity(carddata);
            SetupManaCost();
            SetupArt(carddata, fullArt, entity);
            RebuildDisplayTags();
            UpdateText(entity);
            UpdateFaceActive();

            SpriteRenderer sr = burnButton != null ? burnButton.SpriteRenderer : null;
            // Burn colors are set again because they depend on the stealth state and the burn
            // state.
            CardUtil.SetupBurnColor(CardData, factionStripe, sr, burnRing, Blank, nameText, manaText,
                IsBurnable, BurnState, fullArt, IsPhantom, HasStealthAndIdentityHidden);

            // Cards with an invalid iid or guid, such as display copies, are not reported to the
            // card tracker.
            if (SceneSingleton<GameController>.IsInstantiated && Iid != IID.Invalid && CardGuid != GUID.Invalid)
            {
                SceneSingleton<GameController>.Instance.CardTracker.TrackCard(
                    Owner.Index,
                    PlayerIdx,
                    Iid,
                    CardGuid,
                    BurnState,
                    CardFlags,
                    RevealedAndRevealedStealthFlags,
                    CardTracker.TrackedZone.NoChange);
            }
        }

        /// <summary>
        /// A missing collection gives a null count, and the comparison with 0 is then false, so the
        /// card counts as not owned.
        /// </summary>
        public override bool IsOwned => GlobalSingleton<ClientController>.Instance.Collection?.GetCardCount(CardGuid) > 0;

        public void Awake()
        {
            awake();
        }

        public void Init(IID iid, int playerIdx)
        {
            Init(iid, null, playerIdx, CardFlags.None, false);
        }

        /// <summary>
        /// Runs the base init, then applies energy, burn state and reveal data before Setup, so the
        /// SetReveal call at the end of Setup sees the values passed here. cardData has to be
        /// non-null, since its energy is read.
        /// </summary>
        public void Init(IID iid, CardData cardData, BurnState burnState, int playerIndex, CardFlags flags,
            uint revealed, uint revealedStealth, bool showRevealIcon, bool addToGame = true)
        {
            Init(iid, cardData, playerIndex, flags, addToGame);
            Energy = cardData.Energy;
            // Assigning BurnState refreshes the button only on a change, so UpdateBurnButton is
            // called again below.
            BurnState = burnState;
            this.revealed = revealed;
            this.revealedStealth = revealedStealth;
            this.showRevealIcon = showRevealIcon;
            UpdateBurnButton();
            Setup(null);
        }

        /// <summary>
        /// Resets the fields this class adds after the base clear. Setting BurnState back to
        /// Available refreshes the burn button when the value changes.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            Energy = 0;
            BurnState = BurnState.Available;
            castingCostClear = 0;
            revealed = 0;
            revealedStealth = 0;
            showRevealIcon = false;
            attack = -1;
            health = -1;
            maxhealth = -1;
            overflowTags = false;
            DisplayTags = null;
            HasBrokenStealth = false;
        }

        /// <summary>
        /// Event and Wild cards use their own prefabs when those prefabs exist; otherwise, and for
        /// every other type, the standard card prefab is used.
        /// </summary>
        public static Card Instantiate(CardData carddata = null)
        {
            Card rendition = GlobalSingleton<Db>.Instance.prefabs.card;
            if (carddata != null 
                && carddata.type == CardType.Event)
            {
                if (XDebug.Verify(GlobalSingleton<Db>.Instance.prefabs.DepletionCard != null))
                {
                    rendition = GlobalSingleton<Db>.Instance.prefabs.DepletionCard;
                }
            }
            if (carddata != null
                && carddata.type == CardType.Wild) {

                if (XDebug.Verify(GlobalSingleton<Db>.Instance.prefabs.CardEx != null))
                {
                    rendition = GlobalSingleton<Db>.Instance.prefabs.CardEx;
                }
            }
            // Returns a new Card cloned from the chosen prefab.
            return UnityEngine.Object.Instantiate(rendition);
        }

        public void OnDestroy()
        {
            // Cleanup is skipped on application quit, when the scene singletons it touches may
            // already be gone.
            if (ClientController.HasApplicationQuit)
            {
                return;
            }

            CardTooltipCollection.Hide(gameObject);
            DestroyPlaceholder();
            stopBurnThreatenFx();
            if (SceneSingleton<GameController>.Instance != null)
            {
                // A card destroyed in the middle of a drag still ends the drag, so the modal state
                // and event subscription are released.
                OnEndDrag();
            }

            onDestroy();
        }

        public void BanishFromGame()
        {
            // Outside an active game the card is left untouched.
            if (!GameController.IsActive) {
                return;
            }

            PlayFxFromPrefab(GlobalSingleton<Db>.Instance.prefabs.CardBanishFxDefault);
            
            // Banishment is reported with the owner in both player slots and with the card
            // revealed to all players.
            GameController.TrackCard(OwnerIndex,
                                     OwnerIndex,
                                     Iid,
                                     CardGuid,
                                     BurnState,
                                     CardFlags,
                                     SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags,
                                     CardTracker.TrackedZone.Banished);

            RemoveFromGame();
        }

        /// <summary>
        /// A card being zoomed is moved into a banish container instead of being destroyed.
        /// Destruction is scheduled only once SetContainerZoomAware(null) returns false.
        /// </summary>
        public void RemoveFromGame()
        {
            if (Iid != IID.Invalid)
            {
                SceneSingleton<GameController>.Instance.PendingDestruction.Add(Iid);
                SceneSingleton<TargetingController>.Instance.CancelCastingArrows(Iid);
            }

            if (SetContainerZoomAware(null))
            {
                SetLogicalContainer(new BanishContainer());
            }
            else
            {
                SelectionController.AllPlayersUnselect(this);
                SetState(CardState.PendingDestruction);
                SceneSingleton<GameController>.Instance.ScheduleForDestruction(gameObject);
            }
        }

        /// <summary>
        /// A zoom-locked card is unzoomed, and the gallery modal cleared, before it is cast or
        /// burned.
        /// </summary>
        public void PrepareToCastOrBurn()
        {
            if (ZoomLocked)
            {
                ModalStates.Instance.Clear(ModalState.Gallery);
                Unzoom();
            }
        }

        /// <summary>
        /// Tags are rebuilt before base.Setup, presumably because base setup builds the type line
        /// from DisplayTags. SetReveal runs last, so visibility-dependent visuals overwrite the
        /// plain setup.
        /// </summary>
        public override void Setup(ISEntity entity = null)
        {
            CardData carddata = CardDataOrStealthCardData;
            if (carddata != null)
            {
                RebuildDisplayTags();
            }

            base.Setup(entity);

            if (carddata != null)
            {
                SetupRarity(carddata);
                SetupAttackDefense(carddata);
                SetupManaCost();
                CardUtil.SetupColoredCostGems(CardData, Abilities, manaCostSprite);
                SpriteRenderer sr = burnButton != null ? burnButton.SpriteRenderer : null;
                bool fullArt = carddata.IsFullArt;
                CardUtil.SetupBurnColor(CardData, factionStripe, sr, burnRing, Blank, nameText, manaText,
                    IsBurnable, BurnState, fullArt, IsPhantom, HasStealthAndIdentityHidden);
                SetupCardback();
            }

            SetReveal(revealed, revealedStealth, showRevealIcon, entity);
        }

        private void SetupCardback()
        {
            // Needs a valid player index and an owner with setup data; otherwise the current card
            // backs stay. The same card back goes on the back mesh and on the hidden face.
            if (PlayerIdx != -1 && Owner != null && Owner.SetupData != null)
            {
                CardUtil.SetupCardback(Owner.SetupData.cardback, backMesh);
                CardUtil.SetupCardback(Owner.SetupData.cardback, hiddenFace);
            }
        }

        private void SetupRarity(CardData carddata)
        {
            if (raritySprite != null)
            {
                
                Sprite sprite;
                if (HasStealthAndIdentityHidden)
                {
                    sprite = Db.UiData.raritySymbolStealth;
                }
                else
                {
                    // Indexes by the rarity enum value, so the rarity symbol table must have an
                    // entry for every rarity.
                    sprite = Db.UiData.raritySymbols[(int)carddata.rarity];
                }

                if (XDebug.Verify(sprite != null))
                {
                    raritySprite.sprite = sprite;
                }
            }
        }

        public override IBuildCardTextData GetBuildCardTextData() => new BuildCardTextDataCard(this);

        /// <summary>
        /// Adds the broken-stealth flag to the base text data so card text can read it.
        /// </summary>
        private class BuildCardTextDataCard : BuildCardTextDataBaseCard
        {
            private readonly Card Card;
            public override bool HasBrokenStealth => Card.HasBrokenStealth;

            public BuildCardTextDataCard(Card card) : base(card)
            {
                Card = card;
            }
        }

        /// <summary>
        /// Finds the smallest number of leading tags to drop so the type line fits in TypeTextMax.
        /// For example, with 4 tags where the full line is too tall but the line from tag 1 fits,
        /// the result is the last three tags followed by "...", and overflowTags is set.
        /// </summary>
        protected override void updateType()
        {
            overflowTags = false;
            if (DisplayTags == null || DisplayTags.Count == 0)
            {
                typeText.Text = "";
            }
            else
            {
                StringBuilder strb = new StringBuilder();
                // For example, with 3 tags where the full line fits, nothing is dropped and
                // overflowTags stays false. If no start fits, the loop ends on the last tag alone
                // with "..." and overflowTags is true.
                for (int skip = 0; skip < DisplayTags.Count; skip++)
                {
                    typeText.Text = generateTypeString(strb, skip);
                    typeText.ComputeTypogenicTextSize(out var _, out var y);
                    if (y <= TypeTextMax)
                    {
                        break;
                    }

                    overflowTags = true;
                }
            }
        }

        /// <summary>
        /// Builds the type line from DisplayTags, starting at <paramref name="skip"/>; a skipped start is marked with "...".
        /// </summary>
        private string generateTypeString(StringBuilder strb, int skip = 0)
        {
            strb.Clear();
            if (DisplayTags != null)
            {
                for (int i = skip; i < DisplayTags.Count; i++)
                {
                    string tagText = Localization.Get(DisplayTags[i]);
                    // Tags with no localized text are skipped, so they add no extra spaces.
                    if (!string.IsNullOrEmpty(tagText))
                    {
                        if (strb.Length > 0)
                        {
                            strb.Append(" ");
                        }

                        strb.Append(tagText);
                    }
                }

                if (skip > 0)
                {
                    strb.Append("...");
                }
            }

            return strb.ToString();
        }

        private const float playCardAudioDistance = 0.5f;
        private const float playCardAudioTimeLimit = 0.5f;
        /// <summary>
        /// Time of the last play-card sound, checked by startGameplayCardToPlayTargetAudioClip.
        /// </summary>
        private float lastPlayCardAudioTime;

        /// <summary>
        /// When tooltips is null this only answers whether any custom tooltip would be made. The
        /// conditions in that branch have to be kept the same as the building branch below.
        /// </summary>
        public override bool HasOrAddCustomTooltips(CardTooltipCollection tooltips)
        {
            CardAbilityData blightModifier = MTSingleton<CardAbilityDatabase>.Instance.BlightModifier;
            if (tooltips == null)
            {
                if (!string.IsNullOrEmpty(OverflowCardText))
                {
                    return true;
                }
                if (overflowTags)
                {
                    return true;
                }

                if (Abilities.HasOverride)
                {
                    foreach (SCardAbility ability in Abilities.GetAbilities(CardData))
                    {
                        if (ability.IsAlive)
                        {
                            // A living blight modifier is enough on its own to give a tooltip.
                            if (ability.Data == blightModifier)
                            {
                                return true;
                            }

                            // The same filter the build branch uses for modifier groups. Suppress
                            // modifiers are left to the suppressed-flag check below.
                            if (ability.CardGuid != GUID.Invalid && ability.IsNonBase && !string.IsNullOrEmpty(ability.Data.ModifierDesc)
                                && Player.IsAbilityRevealedToLocalPlayer(ability) && ability.Data.ModifierDesc != "mod_suppress")
                            {
                                return true;
                            }
                        }
                    }

                    // Repeats the outer check; it is always true here.
                    if (Abilities.HasOverride)
                    {
                        CardEffectFlagSet suppressedFlags = Abilities.GetPreSuppressionEffectFlags(CardData) & Abilities.GetSuppressedFlags();
                        if (suppressedFlags.HasAnyFlags)
                        {
                            return true;
                        }
                    }
                }

                // A defender whose controller has the DefendersCanAttack tag gets a line for the
                // controller's abilities.
                if (HasEffectFlag(CardEffectFlag.Defender))
                {
                    Creature creature = GetCreature();
                    if (creature != null && creature.Controller != null && creature.Controller.Abilities.HasTag(creature.Controller.CardData, "DefendersCanAttack"))
                    {
                        return true;
                    }
                }

                return false;
            }

            // From here tooltips are built, and the method returns true whether or not any line
            // was added.
            if (!string.IsNullOrEmpty(OverflowCardText))
            {
                tooltips.CreateCardTextTooltip(Localization.Get("AdditionalCardText"), OverflowCardText);
            }

            GUID originalCard = GUID.Invalid;
            CardAbilityData transformation = MTSingleton<CardAbilityDatabase>.Instance.TransformationMemento;
            SCardAbility blight = null;
            List<STuple<string, GUID>> modifiers = null;
            SActivationContext activationContext = buildActivationContext();
            if (Abilities.HasOverride)
            {
                // Modifiers are grouped by (combine-with guid or the ability's own guid, source
                // card guid), so stacked copies from one source give a single line with a count.
                Dictionary<STuple<GUID, GUID>, List<SCardAbility>> groups = new Dictionary<STuple<GUID, GUID>, List<SCardAbility>>();
                CardEffectFlagSet preSuppresionEffectFlags = Abilities.GetPreSuppressionEffectFlags(CardData);
                foreach (SCardAbility modifierAbility in Abilities.GetAbilities(CardData))
                {
                    // The first value of a transformation memento evaluates to the guid of the
                    // card before it was transformed. With several mementos, the last one in
                    // ability order wins.
                    if (modifierAbility.Data == transformation && modifierAbility.Values != null && modifierAbility.Values.Length != 0)
                    {
                        originalCard = modifierAbility.Values[0].EvaluateGuid(ref activationContext);
                    }

                    if (modifierAbility.Data == blightModifier)
                    {
                        blight = modifierAbility;
                    }
                    else
                    {
                        if (!modifierAbility.IsAlive || modifierAbility.CardGuid == GUID.Invalid || !modifierAbility.IsNonBase || string.IsNullOrEmpty(modifierAbility.Data.ModifierDesc) || !Player.IsAbilityRevealedToLocalPlayer(modifierAbility))
                        {
                            continue;
                        }

                        if (modifierAbility.Data.ModifierDesc == "mod_suppress")
                        {
                            // A suppression modifier is listed only if it actually removes a flag
                            // the card had before suppression.
                            CardEffectFlagSet cardEffectFlagSet = preSuppresionEffectFlags & modifierAbility.Data.suppressedEffectFlags;
                            if (!cardEffectFlagSet.HasAnyFlags)
                            {
                                continue;
                            }
                        }

                        // For example, two copies of the same buff from one source card share a
                        // key and become a single line with " x2".
                        GUID abilityKey = ((modifierAbility.Data.ModifierCombineWith == GUID.Invalid) ? modifierAbility.Data.guid : modifierAbility.Data.ModifierCombineWith);
                        STuple<GUID, GUID> groupKey = new STuple<GUID, GUID>(abilityKey, modifierAbility.CardGuid);
                        if (!groups.TryGetValue(groupKey, out var groupAbilities))
                        {
                            groupAbilities = new List<SCardAbility>();
                            groups.Add(groupKey, groupAbilities);
                        }

                        groupAbilities.Add(modifierAbility);
                    }
                }

                modifiers = new List<STuple<string, GUID>>();
                foreach (KeyValuePair<STuple<GUID, GUID>, List<SCardAbility>> group in groups)
                {
                    addModifierTooltip(activationContext, tooltips, modifiers, group.Key.Item1, group.Key.Item2, group.Value, preSuppresionEffectFlags);
                }
            }

            if (HasEffectFlag(CardEffectFlag.Defender))
            {
                Creature defender = GetCreature();
                if (defender != null && defender.Controller != null && defender.Controller.Abilities.HasTag(defender.Controller.CardData, "DefendersCanAttack"))
                {
                    Dictionary<STuple<GUID, GUID>, List<SCardAbility>> controllerGroups = new Dictionary<STuple<GUID, GUID>, List<SCardAbility>>();
                    // Creates the modifier list when the override branch above did not.
                    XList.GetAndCreateIfNull(ref modifiers);
                    foreach (SCardAbility controllerAbility in defender.Controller.Abilities.GetAbilities(defender.Controller.CardData))
                    {
                        if (controllerAbility.IsAlive && controllerAbility.IsNonBase && !string.IsNullOrEmpty(controllerAbility.Data.ModifierDesc) && controllerAbility.Data.abilityTags.Contains("DefendersCanAttack"))
                        {
                            GUID controllerKey = ((controllerAbility.Data.ModifierCombineWith == GUID.Invalid) ? controllerAbility.Data.guid : controllerAbility.Data.ModifierCombineWith);
                            STuple<GUID, GUID> controllerGroupKey = new STuple<GUID, GUID>(controllerKey, controllerAbility.CardGuid);
                            if (!controllerGroups.TryGetValue(controllerGroupKey, out var controllerGroupAbilities))
                            {
                                controllerGroupAbilities = new List<SCardAbility>();
                                controllerGroups.Add(controllerGroupKey, controllerGroupAbilities);
                            }

                            controllerGroupAbilities.Add(controllerAbility);
                        }
                    }

                    foreach (KeyValuePair<STuple<GUID, GUID>, List<SCardAbility>> controllerGroup in controllerGroups)
                    {
                        // Controller modifiers pass no pre-suppression flags, so their suppression
                        // parts add nothing.
                        addModifierTooltip(activationContext, tooltips, modifiers, controllerGroup.Key.Item1, controllerGroup.Key.Item2, controllerGroup.Value, CardEffectFlagSet.None);
                    }
                }
            }

            // Blight, the original card and the modifier summary are added after all grouped
            // modifiers, so they appear at the end of the modifier list.
            if (blight != null)
            {
                addBlightTooltip(activationContext, tooltips, modifiers, blight);
            }

            if (originalCard != GUID.Invalid)
            {
                addPretransformCard(tooltips, modifiers, originalCard);
            }

            if (modifiers != null && modifiers.Count > 0)
            {
                tooltips.CreateModifiersTooltip(Localization.Get("CardModifiers"), modifiers);
            }

            // When tags were dropped from the type line, the full line from tag 0 is shown in its
            // own tooltip.
            if (overflowTags)
            {
                StringBuilder strb = new StringBuilder();
                string typeText = generateTypeString(strb, 0);
                if (!string.IsNullOrEmpty(typeText))
                {
                    tooltips.CreateCardTagsTooltip(null, typeText, null);
                }
            }

            return true;
        }

        /// <summary>
        /// Finds the creature object that holds this card through the card's parent entity iid;
        /// returns null when there is no game, no SCard or no parent.
        /// </summary>
        private Creature GetCreature()
        {
            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            if (sgame != null)
            {
                SCard sCard = sgame.GetEntity<SCard>(Iid);
                if (sCard != null && sCard.ParentEntityIid != IID.Invalid)
                {
                    return SceneSingleton<GameController>.Instance.TryGetObject<Creature>(sCard.ParentEntityIid);
                }
            }

            return null;
        }

        private void addPretransformCard(CardTooltipCollection tooltips, List<STuple<string, GUID>> modifiers, GUID guid)
        {
            CardData card = MTSingleton<CardDatabase>.Instance.GetCardData(guid, "");
            if (!XDebug.Verify(card != null))
            {
                return;
            }

            // The card name is wrapped in a color tag using the tooltip blue, then formatted into
            // the original-card line.
            string cardNameText = "<#" + ColorUtility.ToHtmlStringRGBA(CardTooltipModifiers.blue) + ">" + Localization.Get(card.name) + "</color>";
            string modifierText = Localization.GetFormatted("mod_originalcard", cardNameText);
            modifiers.Add(new STuple<string, GUID>(modifierText, guid));
        }

        /// <summary>
        /// Needs at least two effects, attack then health, and at least two values; otherwise no
        /// line is added.
        /// </summary>
        private void addBlightTooltip(SActivationContext context, CardTooltipCollection tooltips, List<STuple<string, GUID>> modifiers, SCardAbility blight)
        {
            if (!XDebug.Verify(blight.Data.effects != null && blight.Data.effects.Length >= 2 && 
                blight.Data.effects[0].effectType == CardEffect.Type.ModifyAttack && blight.Data.effects[1].effectType == CardEffect.Type.ModifyHealth && 
                blight.Values != null && blight.Values.Length >= 2))
            {
                return;
            }

            int attackMod = blight.Values[0].EvaluateInteger(ref context);
            int healthMod = blight.Values[1].EvaluateInteger(ref context);
            // A blight line is shown only when it lowers attack or health. For example, values -1
            // and 0 show "-1/0".
            if (attackMod < 0 || healthMod < 0)
            {
                string modifierText = Localization.GetFormatted("mods_blight", $"{attackMod}/{healthMod}");
                modifiers.Add(new STuple<string, GUID>(modifierText, GUID.Invalid));
            }
        }

        private void addModifierTooltip(SActivationContext context, CardTooltipCollection tooltips, List<STuple<string, GUID>> modifiers, GUID abilityGuid, GUID cardGuid, List<SCardAbility> abilities, CardEffectFlagSet preSuppresionEffectFlags)
        {
            CardData card = MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid, "");
            if (!XDebug.Verify(card != null))
            {
                return;
            }

            if (!XDebug.Verify(abilities != null && abilities.Count > 0))
            {
                return;
            }

            CardAbilityData data = abilities[0].Data;
            if (!XDebug.Verify(data != null && !string.IsNullOrEmpty(data.ModifierDesc)))
            {
                return;
            }

            // A description that has no localization key is only warned about and no line is
            // added.
            if (!Localization.HasKey(data.ModifierDesc))
            {
                XDebug.LogWarning("Unrecognized modifier desc for ability:" + data.name);
                return;
            }

            string arg = "<#" + ColorUtility.ToHtmlStringRGBA(CardTooltipModifiers.blue) + ">" + Localization.Get(card.name) + "</color>";
            string countstr;
            string[] modStrings = getModStrings(context, abilities, getVisibileEffectFlags(tooltips), preSuppresionEffectFlags, out countstr);
            string modifierText = data.ModifierDesc;
            // These three formats have nothing to say without a modifier string, so the modifier
            // is left out rather than shown empty.
            if ((modifierText == "mod" || modifierText == "mod_nocount" || modifierText == "mod_packbuff") && (modStrings == null || string.IsNullOrEmpty(modStrings[0])))
            {
                return;
            }

            // The format gets the colored source name, the four cumulative modifier strings and
            // the count suffix; each format uses the arguments it needs.
            modifierText = Localization.GetFormatted(modifierText, arg, modStrings[0], modStrings[1], modStrings[2], modStrings[3], countstr);
            if (XDebug.Verify(!string.IsNullOrEmpty(modifierText)))
            {
                modifiers.Add(new STuple<string, GUID>(modifierText, cardGuid));
            }
        }

        /// <summary>
        /// The editor sees every effect flag; in game only the visible ones are used.
        /// </summary>
        private CardEffectFlagSet getVisibileEffectFlags(CardTooltipCollection tooltips)
        {
            CardEffectFlagSet result = CardEffectFlagSet.None;
            if (tooltips.IsEditor)
            {
                result = Abilities.GetEffectFlags(CardData);
            }
            else
            {
                result = CardAbilities.VisibleCardEffectFlags(Abilities, CardData);
            }

            return result;
        }

        /// <summary>
        /// Fills up to 4 strings. Each slot holds the previous slot plus one more item, so slot i
        /// lists the first i+1 modifiers. Slots past the last one filled copy the last filled one.
        /// countstr is " xN" when one ability appears N&gt;1 times.
        /// </summary>
        private string[] getModStrings(SActivationContext context, List<SCardAbility> abilities, CardEffectFlagSet visibleEffectFlagSet, CardEffectFlagSet preSuppressionEffectFlags, out string countstr)
        {
            StringBuilder strb = new StringBuilder();
            string[] modstr = new string[4] { "", "", "", "" };
            countstr = "";
            if (abilities == null || abilities.Count == 0)
            {
                return modstr;
            }

            ECache effectCache = computeEffectCacheValues(context, abilities, out var effectFlags, out var suppressedFlags);
            int attackMod = effectCache[0];
            // Health here adds effect cache slots 1 and 2 together.
            int healthMod = effectCache[1] + effectCache[2];
            int curmod = 0;
            if (attackMod != 0 && healthMod != 0)
            {
                // Both changed: attack 1 and health -2 give "+1/-2".
                modstr[curmod] = $"{((attackMod > 0) ? "+" : "")}{attackMod}/{((healthMod > 0) ? "+" : "")}{healthMod}";
                curmod++;
            }
            else if (attackMod != 0)
            {
                // With only attack changed, the health part is shown as a signed zero: attack +2
                // gives "+2/+0", and attack -2 gives "-2/-0".
                modstr[curmod] = $"{((attackMod > 0) ? "+" : "")}{attackMod}/{((attackMod > 0) ? "+" : "-")}0";
                curmod++;
            }
            else if (healthMod != 0)
            {
                modstr[curmod] = $"{((healthMod > 0) ? "+" : "-")}0/{((healthMod > 0) ? "+" : "")}{healthMod}";
                curmod++;
            }

            CardEffectFlagSet actuallySuppressedFlags = preSuppressionEffectFlags & suppressedFlags;
            // Parts are added in this order: stats, flag effects, keywords, cost and damage
            // changes, triggered abilities, then tags. Once all four slots are full, later parts
            // are left out.
            appendFlagMod(strb, modstr, ref curmod, effectFlags, CardEffectFlag.ZeroPower, "modm_zeropower");
            appendFlagMod(strb, modstr, ref curmod, effectFlags, CardEffectFlag.CastingCostNoMana, "modm_nomana");
            appendFlagMod(strb, modstr, ref curmod, effectFlags, CardEffectFlag.CannotAttack, "modm_cantattack");
            appendKeywordMods(strb, modstr, ref curmod, effectFlags, actuallySuppressedFlags, effectCache);
            appendCacheMod(strb, modstr, ref curmod, effectCache, CardEffect.EffectCache.ManaCastingCostClear, "modm_increasedclearcost", "modm_reducedclearcost");
            appendCacheMod(strb, modstr, ref curmod, effectCache, CardEffect.EffectCache.CombatDamageClamp, "modm_damageclamp");
            appendAbilityMods(abilities, strb, modstr, ref curmod);
            appendTagMods(abilities, strb, modstr, ref curmod);
            // Slots past the last filled one repeat it, so a format that uses a later slot still
            // shows the complete list. This starts at 1 so that an empty slot 0 stays empty.
            for (int i = XMath.Max(curmod, 1); i < modstr.Length; i++)
            {
                modstr[i] = modstr[i - 1];
            }

            // Copies are counted per ability guid and the largest count gives the suffix; for
            // example, three copies of one ability and one of another give " x3".
            Dictionary<GUID, int> abilityCounts = new Dictionary<GUID, int>();
            foreach (SCardAbility ability in abilities)
            {
                if (!abilityCounts.TryGetValue(ability.Data.guid, out var count))
                {
                    abilityCounts.Add(ability.Data.guid, 1);
                }
                else
                {
                    abilityCounts[ability.Data.guid] = count + 1;
                }
            }

            int maxCount = 0;
            foreach (int abilityCount in abilityCounts.Values)
            {
                maxCount = XMath.Max(maxCount, abilityCount);
            }

            countstr = ((maxCount > 1) ? $" x{maxCount}" : "");
            return modstr;
        }

        /// <summary>
        /// Returns false only when all slots are full, which stops callers' loops. A key with no
        /// localized text is skipped but still returns true.
        /// </summary>
        private bool appendMod(StringBuilder strb, string[] modstr, ref int curmod, string strkey)
        {
            if (curmod >= modstr.Length)
            {
                return false;
            }

            if (!XDebug.Verify(!string.IsNullOrEmpty(Localization.Get(strkey))))
            {
                return true;
            }

            strb.Clear();
            // Each slot repeats the previous one and adds the new part, so "A" becomes "A, B" in
            // the next slot.
            if (curmod != 0)
            {
                strb.Append(modstr[curmod - 1]);
                strb.Append(", ");
            }

            strb.Append(Localization.Get(strkey));
            modstr[curmod] = strb.ToString();
            curmod++;
            return true;
        }

        private void appendKeywordMods(StringBuilder strb, string[] modstr, ref int curmod, CardEffectFlagSet effectFlags, CardEffectFlagSet actuallySuppressedFlags, ECache effectCache)
        {
            // Arguments carry over between keywords: once a cached value sets them, later keywords
            // matched by flag also get that value.
            object[] keywordArgs = new object[0];
            foreach (CardEffect.KeywordData keyword in CardEffect.KeywordList)
            {
                bool matched = false;
                // Only the first effect of each keyword is read for its flags and cache index.
                CardEffectFlagSet flags = keyword.data.effects[0].Effect.Flags;
                CardEffect.EffectCache cacheIndex = keyword.data.effects[0].Effect.CacheIndex;
                // Matching is tried in order: an effect flag the card has, then a nonzero cached
                // value, then a flag removed by suppression.
                if (flags != CardEffectFlagSet.None && (effectFlags & flags).HasAnyFlags)
                {
                    matched = true;
                }
                else if (cacheIndex != CardEffect.EffectCache.None)
                {
                    int cacheValue = effectCache[(int)cacheIndex];
                    if (cacheValue != 0)
                    {
                        keywordArgs = new object[1] { cacheValue };
                        matched = true;
                    }
                }
                else if ((actuallySuppressedFlags & flags).HasAnyFlags)
                {
                    matched = true;
                }

                if (matched)
                {
                    // A keyword that fails to build is skipped and does not take a slot.
                    try
                    {
                        strb.Clear();
                        if (curmod > 0)
                        {
                            strb.Append(modstr[curmod - 1]);
                            strb.Append(", ");
                        }

                        strb.Append("\\1");
                        CardAbilities.BuildKeyword(strb, keyword, keywordArgs);
                        strb.Append("\\0");
                        modstr[curmod] = strb.ToString();
                        curmod++;
                        if (curmod >= modstr.Length)
                        {
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void appendFlagMod(StringBuilder strb, string[] modstr, ref int curmod, CardEffectFlagSet effectFlags, CardEffectFlag testFlag, string strkey)
        {
            if (effectFlags.HasFlags(testFlag))
            {
                appendMod(strb, modstr, ref curmod, strkey);
            }
        }

        private void appendCacheMod(StringBuilder strb, string[] modstr, ref int curmod, ECache effectCache, CardEffect.EffectCache cacheIndex, string strkey, string strkey_neg = null)
        {
            if (curmod < modstr.Length)
            {
                int cacheValue = effectCache[(int)cacheIndex];
                // Shown only when the value differs from its default. Negative values use the
                // negative key with the absolute value, for example -2 gives "reduced" with 2.
                if (cacheValue != CardEffect.EffectCacheDefaults[(int)cacheIndex])
                {
                    strb.Clear();
                    if (curmod != 0)
                    {
                        strb.Append(modstr[curmod - 1]);
                        strb.Append(", ");
                    }

                    if (strkey_neg != null && cacheValue < 0)
                    {
                        strkey = strkey_neg;
                        cacheValue = -cacheValue;
                    }

                    strb.AppendFormat(Localization.Get(strkey), cacheValue);
                    modstr[curmod] = strb.ToString();
                    curmod++;
                }
            }
        }

        /// <summary>
        /// Each ability adds one part for each of its triggers, in the order breach, demise,
        /// active; the loop stops once a part cannot be added. Parts are not merged, so two breach
        /// abilities add the breach part twice.
        /// </summary>
        private void appendAbilityMods(List<SCardAbility> abilities, StringBuilder strb, string[] modstr, ref int curmod)
        {
            if (curmod >= modstr.Length)
            {
                return;
            }

            foreach (SCardAbility ability in abilities)
            {
                if (ability.Data.triggerFlags.HasAny(Trigger.DealCombatDamageToPlayer) && !appendMod(strb, modstr, ref curmod, "modm_breach"))
                {
                    break;
                }

                if (ability.Data.triggerFlags.HasAny(Trigger.Death) && !appendMod(strb, modstr, ref curmod, "modm_demise"))
                {
                    break;
                }

                if (ability.Data.triggerFlags.HasAny(Trigger.Activate) && !appendMod(strb, modstr, ref curmod, "modm_active"))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Tags from all abilities are merged into a set first, so each tag appears once; the set's
        /// iteration order decides which tags fit in the slots left.
        /// </summary>
        private void appendTagMods(List<SCardAbility> abilities, StringBuilder strb, string[] modstr, ref int curmod)
        {
            if (curmod >= modstr.Length)
            {
                return;
            }

            HashSet<string> hashSet = null;
            foreach (SCardAbility ability in abilities)
            {
                if (ability.Data.abilityTags != null)
                {
                    foreach (string abilityTag in ability.Data.abilityTags)
                    {
                        XHashSet.GetOrCreate(ref hashSet).Add(abilityTag);
                    }
                }
            }

            if (hashSet != null && hashSet.Count > 0)
            {
                foreach (string tag in hashSet)
                {
                    if (!appendMod(strb, modstr, ref curmod, tag))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Abilities whose condition evaluates to 0 are marked as failed and add nothing to the
        /// cache, but their flags are still merged. With no contributions, the shared defaults are
        /// returned.
        /// </summary>
        private ECache computeEffectCacheValues(SActivationContext context, List<SCardAbility> abilities, out CardEffectFlagSet cardEffectFlags, out CardEffectFlagSet suppressedFlags)
        {
            cardEffectFlags = CardEffectFlagSet.None;
            suppressedFlags = CardEffectFlagSet.None;
            int[] array = null;
            if (abilities != null && abilities.Count > 0)
            {
                for (int i = 0; i < abilities.Count; i++)
                {
                    SCardAbility sCardAbility = abilities[i];
                    cardEffectFlags |= sCardAbility.Data.effectFlags;
                    suppressedFlags |= sCardAbility.Data.suppressedEffectFlags;
                    if (sCardAbility.Data.conditionEval == null)
                    {
                        sCardAbility.EffectsCacheAdd(ref context, ref array, true);
                    }
                    else if (sCardAbility.Data.conditionEval.Evaluate(ref context) == 0L)
                    {
                        sCardAbility.setFlag(SCardAbility.Flags.FailedConditionEval);
                    }
                    else
                    {
                        sCardAbility.EffectsCacheAdd(ref context, ref array, true);
                    }
                }
            }

            if (array == null)
            {
                return CardEffect.EffectCacheDefaults;
            }

            return new ECache(array);
        }

        private SActivationContext buildActivationContext()
        {
            // Without a game controller the context gets a null game and a null entity.
            SGame sGame = (SceneSingleton<GameController>.IsInstantiated ? SceneSingleton<GameController>.Instance.SGame : null);
            SCard sCard = ((sGame != null) ? sGame.GetEntity<SCard>(Iid) : null);
            ISEntity currentEntity = sCard;
            if (sGame != null && sCard != null && sCard.ParentEntityIid != IID.Invalid)
            {
                ISEntity entity = sGame.GetEntity(sCard.ParentEntityIid);
                // The parent entity stands in for the card only if it holds this same card, so the
                // modifier values are evaluated against the creature, enchantment or other entity
                // on the board.
                if (entity != null && entity.HasCard && entity.SCard.Iid == Iid)
                {
                    switch (entity.ActionTargetType)
                    {
                        case ActionTarget.Type.Creature:
                        case ActionTarget.Type.LaneEnchantment:
                        case ActionTarget.Type.PlayerModifier:
                        case ActionTarget.Type.Brand:
                        case ActionTarget.Type.Path:
                        case ActionTarget.Type.Power:
                            currentEntity = entity;
                            break;
                    }
                }
            }

            return new SActivationContext(sGame, currentEntity);
        }

        /// <summary>
        /// Creatures show the power and life texts, durability cards show only the power text,
        /// which holds durability, and every other type hides both.
        /// </summary>
        private void SetupAttackDefense(CardData cardData)
        {
            Sprite sprite = null;
            // Types past the end of the emblem table get no power emblem.
            if ((int)cardData.type < Db.UiData.CardEmblems.Length)
            {
                sprite = Db.UiData.CardEmblems[(int)cardData.type];
            }

            if (powerEmblem != null)
            {
                if (sprite != null)
                {
                    powerEmblem.gameObject.SetActive(true);
                    powerEmblem.sprite = sprite;
                }
                else
                {
                    powerEmblem.gameObject.SetActive(false);
                }
            }

            if (cardData.type == BrisaTec.Ccg.CardType.Creature)
            {
                if (lifeEmblem != null)
                {
                    lifeEmblem.SetGameObjectActive(true);
                }

                if (powerText != null)
                {
                    powerText.SetGameObjectActive(true);
                }

                if (lifeText != null)
                {
                    lifeText.SetGameObjectActive(true);
                }

                UpdateAttackDefense();
            }
            else if (cardData.HasDurability)
            {
                if (lifeEmblem != null)
                {
                    lifeEmblem.SetGameObjectActive(false);
                }

                if (powerText != null)
                {
                    powerText.SetGameObjectActive(true);
                }

                if (lifeText != null)
                {
                    lifeText.SetGameObjectActive(false);
                }

                UpdateAttackDefense();
            }
            else
            {
                if (lifeEmblem != null)
                {
                    lifeEmblem.SetGameObjectActive(false);
                }

                if (powerText != null)
                {
                    powerText.SetGameObjectActive(false);
                }

                if (lifeText != null)
                {
                    lifeText.SetGameObjectActive(false);
                }
            }
        }

        /// <summary>
        /// The one-argument form keeps the old maximum, so the text shows current over maximum
        /// until the two match.
        /// </summary>
        public void SetHealth(int curhp)
        {
            health = curhp;
            updateHealthText();
        }

        public void SetHealth(int curhp, int maxhp)
        {
            health = curhp;
            maxhealth = maxhp;
            updateHealthText();
        }

        public void SetDurability(int curdur)
        {
            health = curdur;
            updateDurabilityText();
        }

        public void SetDurability(int curdur, int maxdur)
        {
            health = curdur;
            maxhealth = maxdur;
            updateDurabilityText();
        }

        /// <summary>
        /// Digit tables indexed by digit values 0 to 9, used for the current over maximum display.
        /// </summary>
        private static readonly string[] superScriptDigits = { "⁰", "¹", "²", "³", "⁴", "⁵", "⁶", "⁷", "⁸", "⁹" };
        private static readonly string[] subScriptDigits = { "₀", "₁", "₂", "₃", "₄", "₅", "₆", "₇", "₈", "₉" };

        /// <summary>
        /// Writes value as superscript or subscript digits, with negatives clamped to 0. For example,
        /// 12 becomes "¹²", and 0 and -3 both become "⁰".
        /// </summary>
        private void superOrSubScript(StringBuilder strb, int value, string[] digitTable)
        {
            value = XMath.Max(0, value);
            Stack<int> stack = new Stack<int>();
            // Digits come off lowest first and are pushed on a stack, so popping writes them
            // highest first.
            while (value != 0)
            {
                stack.Push(value % 10);
                value /= 10;
            }

            if (stack.Count == 0)
            {
                stack.Push(0);
            }

            while (stack.Count > 0)
            {
                int digit = stack.Pop();
                if (XDebug.Verify(digit >= 0 && digit < digitTable.Length, "{0}:{1}", digit, digitTable.Length))
                {
                    strb.Append(digitTable[digit]);
                }
            }
        }

        private void updateHealthText()
        {
            if (lifeText != null)
            {
                if (HasStealthAndIdentityHidden)
                {
                    lifeText.Text = '*'.ToString();
                }
                else if (health == maxhealth)
                {
                    // Current value equal to maximum shows a plain number; otherwise it shows
                    // current over maximum, such as "³/₅".
                    lifeText.Text = health.ToString();
                }
                else
                {
                    StringBuilder strb = new StringBuilder();
                    superOrSubScript(strb, health, superScriptDigits);
                    strb.Append('/');
                    superOrSubScript(strb, maxhealth, subScriptDigits);
                    lifeText.Text = strb.ToString();
                }
            }
        }

        private void updateAttackText()
        {
            if (powerText != null && CardData != null)
            {
                // Durability cards show durability in the power text, and this check comes before
                // the stealth check.
                if (CardData.HasDurability)
                {
                    updateDurabilityText();
                }
                else if (HasStealthAndIdentityHidden)
                {
                    powerText.Text = '*'.ToString();
                }
                else
                {
                    powerText.Text = attack.ToString();
                }
            }
        }

        /// <summary>
        /// Durability cards show durability in the power text. The life text is hidden for them in
        /// SetupAttackDefense.
        /// </summary>
        private void updateDurabilityText()
        {
            if (health == maxhealth)
            {
                powerText.Text = health.ToString();
                return;
            }

            StringBuilder strb = new StringBuilder();
            superOrSubScript(strb, health, superScriptDigits);
            strb.Append('/');
            superOrSubScript(strb, maxhealth, subScriptDigits);
            powerText.Text = strb.ToString();
        }

        public void UpdateAttackDefense()
        {
            if (CardData.type == BrisaTec.Ccg.CardType.Creature)
            {
                SCard sCard = (SceneSingleton<GameController>.IsInstantiated ? SceneSingleton<GameController>.Instance.SGame.GetEntity<SCard>(Iid) : null);
                // Display-only overrides are used only while the card is outside play and exists
                // in the game; cards in play use base stats plus cached modifiers.
                bool useAttackOverride = sCard != null && !InPlay && CardData.DisplayOnlyAttackOverrideEval != null;
                bool useHealthOverride = sCard != null && !InPlay && CardData.DisplayOnlyHealthOverrideEval != null;
                SGame sgame = (SceneSingleton<GameController>.IsInstantiated ? SceneSingleton<GameController>.Instance.SGame : null);
                SActivationContext context = new SActivationContext(sgame, sCard);
                // For example, base attack 3 with a cached attack modifier of -1 shows 2.
                int attackValue = (useAttackOverride ? ((int)CardData.DisplayOnlyAttackOverrideEval.Evaluate(ref context)) : (CardData.attack + Abilities.GetCachedValue(CardData, CardEffect.EffectCache.ModifyAttack)));
                Attack = attackValue;
                // Health and durability are clamped at 0. Attack is not clamped.
                int healthValue = XMath.Max(0, useHealthOverride ? ((int)CardData.DisplayOnlyHealthOverrideEval.Evaluate(ref context)) : (CardData.health + Abilities.GetCachedValue(CardData, CardEffect.EffectCache.ModifyHealth)));
                // The same value is passed as current and maximum, so the plain number form is
                // shown.
                SetHealth(healthValue, healthValue);
            }
            else if (CardData.HasDurability)
            {
                SCard durabilityCard = (SceneSingleton<GameController>.IsInstantiated ? SceneSingleton<GameController>.Instance.SGame.GetEntity<SCard>(Iid) : null);
                bool useDurabilityOverride = durabilityCard != null && !InPlay && CardData.DisplayOnlyHealthOverrideEval != null;
                SGame durabilityGame = (SceneSingleton<GameController>.IsInstantiated ? SceneSingleton<GameController>.Instance.SGame : null);
                SActivationContext durabilityContext = new SActivationContext(durabilityGame, durabilityCard);
                int durability = XMath.Max(0, useDurabilityOverride ? ((int)CardData.DisplayOnlyHealthOverrideEval.Evaluate(ref durabilityContext)) : (CardData.health + Abilities.GetCachedValue(CardData, CardEffect.EffectCache.ModifyHealth)));
                SetDurability(durability, durability);
            }
        }

        #region Text Override Setters

        public void SetAttackText(string str)
        {
            if (powerText != null)
            {
                if (str == "*")
                {
                    powerText.Text = '*'.ToString();
                }
                else
                {
                    powerText.Text = str;
                }
            }
        }

        public void SetHealthText(string str)
        {
            if (lifeText != null)
            {
                if (str == "*")
                {
                    lifeText.Text = '*'.ToString();
                }
                else
                {
                    lifeText.Text = str;
                }
            }
        }

        public void SetManaCostText(string str)
        {
            if (manaText != null)
            {
                // A "*" argument is shown as a star character in the mana text; any other string
                // is shown as given.
                if (str == "*")
                {
                    manaText.text = "☆";
                }
                else
                {
                    manaText.text = str;
                }
            }
        }

        #endregion Text Override Setters

        public void SetupManaCost()
        {
            // cachedValue is the abilities' change to the clear cost, and its sign picks the color
            // below.
            int cachedValue = Abilities.GetCachedValue(CardData, CardEffect.EffectCache.ManaCastingCostClear);
            int displayedCost;
            Color color;
            bool noMana = Abilities.GetEffectFlags(CardData).HasFlags(CardEffectFlag.CastingCostNoMana);
            if (Abilities.CostManaRemaining(CardData))
            {
                // Cards that cost all remaining mana show the owner's mana in slot 6, clamped at
                // 0.
                displayedCost = XMath.Max(Owner.Mana[(int)ManaType.Clear], 0);
            }
            else if (noMana)
            {
                // With no mana cost, the displayed 0 is colored as reduced. The negated effective
                // cost makes cachedValue negative whenever the printed cost is above 0.
                cachedValue = -XMath.Max(CardData.ClearCost + cachedValue, 0);
                displayedCost = 0;
            }
            else
            {
                // For example, printed cost 3 with a modifier of -5 shows 0 and uses the reduced
                // color. With the no-mana effect, printed cost 3 and modifier -1 give cachedValue
                // -2, so 0 is shown in the reduced color.
                displayedCost = XMath.Max(CardData.ClearCost + cachedValue, 0);
            }

            if (cachedValue == 0)
            {
                color = Db.UiData.DefaultClearCostColor;
            }
            else if (cachedValue < 0)
            {
                color = Db.UiData.ReducedClearCostColor;
            }
            else
            {
                color = Db.UiData.IncreasedClearCostColor;
            }

            CastingCostClear = displayedCost;
            if (manaText != null)
            {
                // Wild and Event cards hide the mana text.
                manaText.SetGameObjectActive(CardData.type != BrisaTec.Ccg.CardType.Wild && CardData.type != BrisaTec.Ccg.CardType.Event);
                manaText.color = color;
            }
        }

        public void SetBurnButtonInteractable(bool value)
        {
            if (burnButton != null)
            {
                burnButton.Interactable = value;
            }
        }

        /// <summary>
        /// The burn button is usable only while the card is zoomed, can be burned and the owner's
        /// UI is enabled; zooming in and out calls this again.
        /// </summary>
        public void UpdateBurnButton()
        {
            if (burnButton != null)
            {
                burnButton.Interactable = CanBeBurned() && Zoomed && Owner.IsUiEnabled;
            }
        }

        /// <summary>
        /// Adds the effect once for a visible, already burned card that is not a pawn; the
        /// DrawBurntFx check keeps it from being added twice.
        /// </summary>
        public void AddDrawBurntFx()
        {
            if (!IsPawn && IsVisible && BurnState == BurnState.Burned && DrawBurntFx == null && XDebug.Verify(GlobalSingleton<Db>.Instance.prefabs.DrawBurntFx != null))
            {
                DrawBurntFx = PlayFxFromPrefab(GlobalSingleton<Db>.Instance.prefabs.DrawBurntFx, this, (int)CardData.burn);
            }
        }

        public void DestroyDrawBurntFx()
        {
            // goIdleInHand calls this, so a later draw can add the effect again.
            DrawBurntFx = null;
        }

        public void UpdateCastableHighlight()
        {
            if (!GameController.IsActive)
                return;

            // The highlight depends on the hand or card being visible, on interaction being
            // allowed, and on the card passing CanBeCast.
            bool apply = (Owner.Hand.IsVisible() || IsVisible)
                && Owner.Hand.IsInteractionAllowed
                && CanBeCast();
            HighlightSelector.EnableFlags(HighlightStyleFlags.Actionable, apply);
        }

        protected override bool getDesiredFaceActive()
        {
            bool active = base.getDesiredFaceActive();
            if (active)
            {
                switch (state)
                {
                    case CardState.IdleInHand:
                    {
                        bool? handVisible = Owner?.Hand?.IsVisible();
                        // In hand, the face is drawn only if the hand is visible to this viewer or
                        // the card is revealed; a null hand counts as not visible.
                        active = ((handVisible.HasValue && handVisible.GetValueOrDefault()) || IsVisible);
                        break;
                    }
                    case CardState.IdleInLibrary:
                        active = false;
                        break;
                }
            }

            return active;
        }

        /// <summary>
        /// Cancels any path, sets Drawing and turns the face back on; Draw calls this before
        /// starting the draw path.
        /// </summary>
        public void BeginDraw()
        {
            AnimPath.Cancel(gameObject);
            SetCastsShadows(true);
            SetState(CardState.Drawing);
            IsFaceDisabled = false;
            UpdateFaceActive();
        }

        public void Draw(AnimPath.Node node)
        {
            Draw(node.AsEnmerable());
        }

        /// <summary>
        /// The callback runs before the card goes idle. Because of the finish flags,
        /// GoIdleAfterDraw also runs when the path is cancelled, disabled or destroyed.
        /// </summary>
        public void Draw(IEnumerable<AnimPath.Node> nodes, Action callback = null)
        {
            BeginDraw();
            Action onFinish = GoIdleAfterDraw;
            if (callback != null)
            {
                onFinish = delegate
                {
                    callback();
                    GoIdleAfterDraw();
                };
            }
            AnimPath.Animate(gameObject, nodes, onFinish,
                AnimPath.PathFlags.CallFinishOnDestroy
                | AnimPath.PathFlags.CallFinishOnDisable
                | AnimPath.PathFlags.CallFinishOnCancel
                | AnimPath.PathFlags.DestroyOnDisable
                | AnimPath.PathFlags.EaseOut);

            // The card-to-hand sound is started 0.05 before the last node's time.
            float time = nodes.Last().time - 0.05f;
            // nodes must hold at least one node, since the last one's time is read; for example, a
            // last node at 0.6 starts the sound at 0.55.
            GlobalSingleton<AudioData>.Instance.GameplayCardToHand?.Play(transform, -1f, 1f, time);
        }

        public void Adjust(Vector3 dest, Quaternion rot, Vector3 sca, bool instant, bool isSelected)
        {
            if (!CanAdjust)
            {
                return;
            }

            bool selectionChanged = isSelected != isSelectedDuringAdjust;
            // An adjust already running toward this selection state is retargeted in place. A new
            // path is built only when the selection changes, when the move is instant, or when
            // AdjustEnd fails.
            if (!instant && ((Adjusting && !selectionChanged) || SnapToHand) && AnimPath.AdjustEnd(gameObject, dest, rot, sca))
            {
                return;
            }

            // A card already at the target with no adjust running needs no new path.
            if (!Adjusting && dest == transform.position && rot == transform.rotation && sca == transform.localScale)
            {
                return;
            }

            Action endAdjust;
            // The end step follows the state at call time: a draw finishes idle after drawing, a
            // pending cast only tidies up, and anything else goes idle in hand.
            if (Drawing)
            {
                endAdjust = GoIdleAfterDraw;
            }
            else if (PendingCast)
            {
                endAdjust = afterAdjustPendingCast;
            }
            else
            {
                endAdjust = goIdleInHand;
            }

            AnimPath.Cancel(gameObject);
            // Snap-back takes two legs: first to where the card's path, seen from the camera,
            // crosses a plane one card height above the hand slot, then to the slot. Each leg's
            // time is its length divided by SnapToHandSpeed.
            if (SnapToHand)
            {
                Vector3 eulerAngles = rot.eulerAngles;
                // The snap-back drops the target's roll and keeps only pitch and yaw for the edge
                // plane and the first leg.
                Quaternion quaternion = Quaternion.Euler(eulerAngles.x, eulerAngles.y, 0f);
                Vector3 cardUp = quaternion * Vector3.up;
                Vector3 edgePoint = dest + cardUp * Db.UiData.CardSize.y;
                Plane plane = new Plane(cardUp, edgePoint);
                Vector3 toDest = dest - transform.position;
                Ray ray = new Ray(transform.position, toDest);
                // If the path never crosses the edge plane before reaching the slot, the first leg
                // starts from the current position.
                Vector3 crossing = ((plane.Raycast(ray, out var enter) && enter < toDest.magnitude) ? ray.GetPoint(enter) : transform.position);
                Vector3 direction = crossing - Camera.main.transform.position;
                Ray cameraRay = new Ray(Camera.main.transform.position, direction);
                new Plane(quaternion * Vector3.forward, dest).Raycast(cameraRay, out enter);
                Vector3 handPoint = cameraRay.GetPoint(enter);
                float legTime = (handPoint - transform.position).magnitude / Db.UiData.SnapToHandSpeed;
                float returnTime = (dest - handPoint).magnitude / Db.UiData.SnapToHandSpeed;
                // For example, legs of 2 and 1 units at a speed of 4 put the nodes at 0.5 and
                // 0.75.
                float totalTime = legTime + returnTime;
                AnimPath.Node node = new AnimPath.Node(handPoint, quaternion, sca, legTime);
                AnimPath.Node[] nodes = new AnimPath.Node[2] { node, new AnimPath.Node(dest, rot, sca, totalTime) };
                AnimPath.Animate(
                    gameObject,
                    nodes,
                    endAdjust,
                    AnimPath.PathFlags.CallFinishOnDestroy
                    | AnimPath.PathFlags.CallFinishOnDisable
                    | AnimPath.PathFlags.CallFinishOnCancel
                    | AnimPath.PathFlags.CallFinishOnAppend
                    | AnimPath.PathFlags.DisallowAppend
                    | AnimPath.PathFlags.DestroyOnDisable
                    | AnimPath.PathFlags.EaseIn
                    | AnimPath.PathFlags.EaseOut);
                return;
            }

            SetState(CardState.Adjusting);
            isSelectedDuringAdjust = isSelected;
            // An instant move uses time 0, a selection change uses HandSelectionTime, and any
            // other move uses HandAdjustTime.
            float timestamp = (instant ? 0f : (selectionChanged ? Db.UiData.HandSelectionTime : Db.UiData.HandAdjustTime));
            AnimPath.Node adjustNode = new AnimPath.Node(dest, rot, sca, timestamp);
            AnimPath.PathFlags flags = AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | AnimPath.PathFlags.CallFinishOnCancel |
                                       AnimPath.PathFlags.CallFinishOnAppend | AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable | AnimPath.PathFlags.EaseIn | AnimPath.PathFlags.EaseOut;
            if (selectionChanged)
            {
                adjustNode.animationCurve = Db.UiData.HandSelectionAnimationCurve;
                // Selection changes use their own animation curve, so the ease flags are removed
                // to keep them from reshaping it.
                flags &= ~(AnimPath.PathFlags.EaseIn | AnimPath.PathFlags.EaseOut);
            }

            AnimPath.Animate(gameObject, adjustNode.AsEnmerable(), endAdjust, flags);
        }

        private void animatePlayCardBoard(Lane lane, float animateTime, float hover = 0f, Action endFn = null, bool tryAppend = false)
        {
            // Remembers the hand slot so SnapBackToHand can put the card back in the same place.
            if (VisualContainer is Hand)
            {
                restoreCardIdx = Owner.GetVisualIndexInHand(this);
            }

            lane.GetCreaturePosition(out var pos, out var _, out var sca, 1);
            Quaternion rot = Quaternion.LookRotation(lane.transform.forward, lane.transform.up);
            List<AnimPath.Node> list = new List<AnimPath.Node>();
            list.Add(new AnimPath.Node(pos, rot, animateTime, AnimPath.FieldFlags.CubicPos));
            if (hover > 0f)
            {
                list.Add(new AnimPath.Node(pos, rot, sca, animateTime + hover));
            }

            AnimPath.PathFlags flags = AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | AnimPath.PathFlags.CallFinishOnCancel | AnimPath.PathFlags.DestroyOnDisable | AnimPath.PathFlags.EaseInOut;
            if (tryAppend)
            {
                flags |= AnimPath.PathFlags.TryAppend;
            }

            AnimPath.Animate(gameObject, list, endFn, flags);
            startGameplayCardToPlayTargetAudioClip(pos);
        }

        /// <summary>
        /// Makes the target the card's visual container, animates to its slot with an optional
        /// hover node, and reports the card to the tracker as InPlay.
        /// </summary>
        public void AnimatePlayCard(CardTarget cardTarget, float animateTime, float hover = 0f, Action endFn = null, bool tryAppend = false)
        {
            if (VisualContainer is Hand)
            {
                restoreCardIdx = Owner.GetVisualIndexInHand(this);
            }

            SetVisualContainer(cardTarget);
            cardTarget.GetCardPosition(this, out var pos, out var rot, out var sca);
            List<AnimPath.Node> list = new List<AnimPath.Node>();
            list.Add(new AnimPath.Node(pos, rot, sca, animateTime, AnimPath.FieldFlags.CubicPos));
            if (hover > 0f)
            {
                list.Add(new AnimPath.Node(pos, rot, sca, animateTime + hover));
            }

            AnimPath.PathFlags flags = AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | AnimPath.PathFlags.CallFinishOnCancel | AnimPath.PathFlags.DestroyOnDisable | AnimPath.PathFlags.EaseInOut;
            if (tryAppend)
            {
                flags |= AnimPath.PathFlags.TryAppend;
            }

            AnimPath.Animate(gameObject, list, endFn, flags);
            GameController.TrackCard(Owner.Index, PlayerIdx, Iid, CardGuid, BurnState, CardFlags, RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.InPlay);
            startGameplayCardToPlayTargetAudioClip(pos);
        }

        private void startGameplayCardToPlayTargetAudioClip(Vector3 destination)
        {
            float time = Time.time;
            // The play sound is skipped within 0.5 s of the last one or when the target is 0.5
            // units or closer, so chained or very short moves play no extra sound.
            if (!(time - lastPlayCardAudioTime <= 0.5f) && !(Vector3.Distance(destination, transform.position) <= 0.5f))
            {
                lastPlayCardAudioTime = time;
                GlobalSingleton<AudioData>.Instance.GameplayCardToPlayTarget?.Play(transform);
            }
        }

        public void SnapBackToHand()
        {
            // The slot stored before the card left the hand is used when it is put back.
            if (VisualContainer != Owner.Hand)
            {
                SetVisualContainer(Owner.Hand, restoreCardIdx);
            }

            ThreatenBurn(false);
            // goIdleInHand runs before AnimPath.Cancel; Cancel then calls finish callbacks.
            // SnapToHand is set only when the pointer is outside the hand, so Adjust animates the
            // return path.
            goIdleInHand();
            AnimPath.Cancel(gameObject);
            if (!Owner.Hand.IsPointerInside())
            {
                SetState(CardState.SnapToHand);
            }

            SelectionController.AllPlayersUnselect(this);
            UpdateCastableHighlight();
            Owner.Hand.AdjustCardPositions();
            GlobalSingleton<AudioData>.Instance.GameplayCardToHand?.Play(transform);
        }

        public override bool IsSelectable(SelectionController controller)
        {
            // Cards in play, zooming, zoomed or in the card wheel are always selectable; a card
            // snapping back never is.
            if (InPlay || Zooming || Zoomed || CardWheel)
            {
                return true;
            }

            if (SnapToHand)
            {
                return false;
            }

            bool visible = Owner.Hand.IsVisible() || IsRevealed(controller.Player);
            // A card in hand may be selected by its owner, or by anyone if it is visible, and only
            // when no other targeting is in progress (or this card is the one targeting).
            return IsInHand && (controller.Player == Owner | visible) && (Targeting || !SceneSingleton<TargetingController>.Instance.IsTargeting);
        }

        public void GoIdleAfterDraw()
        {
            if (!GameController.IsActive) {
                return;
            }
            goIdleInHand();
            UpdateCastableHighlight();
        }

        /// <summary>
        /// Every idle step is skipped once the game controller is no longer active.
        /// </summary>
        private void goIdleInHand()
        {
            if (!GameController.IsActive) {
                return;
            }
            SetState(CardState.IdleInHand);
            SetCastsShadows(false);
            DestroyPlaceholder();
            DestroyDrawBurntFx();
        }

        public override void GoIdleInPlay()
        {
            if (!GameController.IsActive) {
                return;
            }
            if (VisualContainer is Hand)
            {
                goIdleInHand();
            }
            else
            {
                base.GoIdleInPlay();
            }
        }

        /// <summary>
        /// After going idle, the given creature is selected only if the pointer is over its mesh
        /// collider at this moment.
        /// </summary>
        public void GoIdleInPlay(Creature toSelect = null)
        {
            if (!GameController.IsActive || SelectionController.FrontPlayer == null) {
                return;
            }
            base.GoIdleInPlay();
            if (toSelect != null && FramePointerData.Current.GetMainCameraPhysicsRaycastHit().collider == toSelect.meshCollider)
            {
                SelectionController.FrontPlayer.TrySelect(toSelect);
            }
        }

        private void afterAdjustPendingCast()
        {
            if (!GameController.IsActive) {
                return;
            }
            SetCastsShadows(false);
            DestroyPlaceholder();
        }

        protected override void zoomEnableDetail(bool showTooltips = true)
        {
            base.zoomEnableDetail(showTooltips);
            UpdateBurnButton();
        }

        protected override void zoomDisableDetail()
        {
            base.zoomDisableDetail();
            UpdateBurnButton();
        }

        /// <summary>
        /// Cards held by a creature or lane enchantment also zoom their lane.
        /// </summary>
        protected override void goZoom(bool hintZoom, bool allowTooltips)
        {
            base.goZoom(hintZoom, allowTooltips);
            if (LogicalContainer is Creature || LogicalContainer is LaneEnchantment)
            {
                Lane lane = GetLane();
                if (XDebug.Verify(lane != null))
                {
                    lane.Zoom(this);
                }
            }

            TutorialController.OnZoom(this);
        }

        /// <summary>
        /// Only one card zoom can be open. Hand cards must be idle or unzooming and visible, while
        /// wheel cards qualify whenever no zoom is open.
        /// </summary>
        public override bool CanBeZoomed()
        {
            bool visible = Owner.Hand.IsVisible() || IsVisible;
            if (ModalStates.Instance.IsActive(ModalState.CardZoom))
            {
                return false;
            }

            return ((IdleInHand || Unzooming) && visible) || CardWheel;
        }

        protected override bool handleUnzoomSpecialCases(bool altUnzoom, ref bool hideCardDuringUnzoom)
        {
            // Wheel cards return to their wheel slot and unzoom normally.
            if (IsInCardWheel())
            {
                CardWheel cardWheel = SceneSingleton<GameController>.Instance.CardWheel;
                SetVisualContainer(cardWheel, cardWheel.VisualIndex(this));
                return true;
            }

            // A card with no logical container is removed once it is unzoomed. Returning false
            // stops Unzoom from animating it.
            if (LogicalContainer == null)
            {
                SetVisualContainer(null);
                GameController.ZoomTarget.Unzoom();
                SetActive(false);
                SceneSingleton<GameController>.Instance.PendingDestruction.Add(iid);
                SceneSingleton<GameController>.Instance.ScheduleForDestruction(gameObject);
                return false;
            }

            // Graveyard cards are handed back to the graveyard, and Unzoom does not animate them.
            if (LogicalContainer is Graveyard)
            {
                SetVisualContainer(null);
                GameController.ZoomTarget.Unzoom();
                Owner.AddCardToGraveyard(this, false);
                return false;
            }

            // Hand cards go back to their logical slot and stay shown while they unzoom.
            if (LogicalContainer is Hand)
            {
                SetVisualContainer(LogicalContainer, LogicalContainer.LogicalIndex(this));
                Owner.Hand.UnzoomToHand(this);
                hideCardDuringUnzoom = false;
            }

            return true;
        }

        /// <summary>
        /// Ends the zoom and animates back to the visual container's slot over UnzoomTime, unless a
        /// special case has already moved the card elsewhere.
        /// </summary>
        public override void Unzoom(int layer, bool hideCardDuringUnzoom, Action endFn)
        {
            AnimPath.Cancel(gameObject);
            SetState(CardState.Unzooming);
            GameController.ZoomTarget.OnUnzoom(this);
            zoomDisableDetail();
            SetLayer(layer);
            DestroyPlaceholder();
            if (!handleUnzoomSpecialCases(altUnzoom: false, ref hideCardDuringUnzoom))
            {
                return;
            }

            VisualContainer.GetCardPosition(this, out var pos, out var rot, out var _);
            AnimPath.Animate(
                gameObject,
                pos,
                rot,
                Db.UiData.UnzoomTime,
                endFn,
                AnimPath.PathFlags.CallFinishOnDestroy
                | AnimPath.PathFlags.CallFinishOnDisable
                | AnimPath.PathFlags.CallFinishOnCancel
                | AnimPath.PathFlags.CallFinishOnAppend
                | AnimPath.PathFlags.DisallowAppend
                | AnimPath.PathFlags.DestroyOnDisable
                | AnimPath.PathFlags.EaseIn
                | AnimPath.PathFlags.EaseOut);
            if (hideCardDuringUnzoom)
            {
                XDebug.Verify(gameObject != null);
                ShowCard(0f, lerp: true);
            }

            GameController.ZoomTarget.Unzoom();
            TutorialController.OnUnzoom(this);
        }

        /// <summary>
        /// Returns false when the card has no collider; otherwise it casts a camera ray through the
        /// screen point against that collider only.
        /// </summary>
        public bool ScreenPositionIsInside(Vector3 screenPos)
        {
            if (Collider != null)
            {
                Ray r = Camera.main.ScreenPointToRay(screenPos);
                return Collider.Raycast(r, out var _, float.MaxValue);
            }

            return false;
        }

        private void RebuildDisplayTags()
        {
            SCardAbility[] abilities = Abilities.GetAbilities(CardData);
            DisplayTags = new List<string>();
            if (abilities != null && abilities.Length > 0)
            {
                foreach (SCardAbility ability in abilities)
                {
                    if (ability.IsAlive && ability.Data.abilityTags != null && Player.IsAbilityRevealedToLocalPlayer(ability))
                    {
                        foreach (string tag in ability.Data.abilityTags)
                        {
                            tryAddNonInternalTag(DisplayTags, tag);
                        }
                    }
                }
            }

            string[] array = null;
            if (HasStealthAndIdentityHidden)
            {
                if (XDebug.Verify(MTSingleton<CardDatabase>.Instance.StealthCreatureCardData != null))
                {
                    array = MTSingleton<CardDatabase>.Instance.StealthCreatureCardData.tags;
                }
            }
            else
            {
                array = CardData.tags;
            }

            if (array != null)
            {
                foreach (string tag2 in array)
                {
                    tryAddNonInternalTag(DisplayTags, tag2);
                }
            }

            // Added as: ability tags, then card or stealth tags, with duplicates and internal-tag
            // names removed, before being put in display order.
            WorldDatabase.ReorderDisplayTags(DisplayTags);
        }

        /// <summary>
        /// Tags that parse as an InternalTags name are dropped; others are added once.
        /// </summary>
        private static void tryAddNonInternalTag(List<string> displayTags, string tag)
        {
            if (!EnumUtil.TryParse(tag, out CardEffect.InternalTags _))
            {
                XList.AddIfNotContains(displayTags, tag);
            }
        }

        /// <summary>
        /// Rebuilds the tags, runs the base handling, then refreshes the cost, stats, art and text.
        /// </summary>
        public override void OnAddOrRemoveAbilities(ISEntity entity = null)
        {
            RebuildDisplayTags();
            base.OnAddOrRemoveAbilities(entity);
            RefreshCardText(entity);
        }

        /// <summary>
        /// Art is set up again only when the card data has an art override.
        /// </summary>
        public void RefreshCardText(ISEntity entity = null)
        {
            SetupManaCost();
            CardUtil.SetupColoredCostGems(CardData, Abilities, manaCostSprite);
            UpdateAttackDefense();
            CardData cardDataOrStealthCardData = CardDataOrStealthCardData;
            if (cardDataOrStealthCardData != null)
            {
                if (cardDataOrStealthCardData.artOverride != null)
                {
                    bool fullArt = cardDataOrStealthCardData.IsFullArt;
                    SetupArt(cardDataOrStealthCardData, fullArt, entity);
                }

                UpdateText(entity);
            }
        }

        public float SendToGraveyard()
        {
            if (!XDebug.Verify(gameObject != null))
            {
                return 0f;
            }

            SceneSingleton<TargetingController>.Instance.CancelCastingArrows(Iid);
            Energy = CardData.Energy;
            UpdateText();
            // A zoom-locked card keeps its zoomed position: the move, fade-in and graveyard effect
            // are skipped and only AddCardToGraveyard runs.
            if (!ZoomLocked)
            {
                setPositionToVisualContainer();
                ShowCard(1f, true);
                SetContainerZoomAware(null);
                PlayFxFromPrefab(GlobalSingleton<Db>.Instance.prefabs.CardToGraveyardFxDefault, new FxEntity(Owner.PlayerIdx, Owner.Graveyard.transform), 0);
            }

            // Returns the value from AddCardToGraveyard.
            return Owner.AddCardToGraveyard(this, true);
        }

        /// <summary>
        /// A diagonal of 0 or less, or at or above the maximum, keeps the base offset.
        /// </summary>
        public static float GetSelectionCameraPlaneOffset()
        {
            float offset = Db.UiData.SelectionCameraPlaneOffset;
            float screenDiagonal = ScreenSizeCanvasScaler.ScreenDiagonal;
            // On screens smaller than the maximum diagonal, the offset is scaled between the max
            // value (or the 2v2 value in four-player games) and the base value.
            if (screenDiagonal > 0f && screenDiagonal < Db.UiData.SelectionCameraPlaneDiagonalMax)
            {
                offset = XMath.Scale(
                    (SceneSingleton<GameController>.IsInstantiated && SceneSingleton<GameController>.Instance.IsFourPlayer) ? Db.UiData.SelectionCameraPlaneOffsetMax2V2 : Db.UiData.SelectionCameraPlaneOffsetMax, 
                    offset, 
                    screenDiagonal, 
                    Db.UiData.SelectionCameraPlaneDiagonalMin, 
                    Db.UiData.SelectionCameraPlaneDiagonalMax);
            }

            return offset;
        }

        /// <summary>
        /// Walks the transform and all its children; objects with neither a mesh nor a sprite
        /// renderer are skipped, but their children are still visited.
        /// </summary>
        private static void setSortingLayerRecursively(Transform transform, int sortingLayer, int orderInLayer)
        {
            MeshRenderer meshRenderer = transform.GetComponent<MeshRenderer>();
            if (meshRenderer != null)
            {
                // A RendererSortOrder component, if present, receives the sorting values instead
                // of the mesh renderer.
                RendererSortOrder sortOrder = transform.GetComponent<RendererSortOrder>();
                if (sortOrder != null)
                {
                    sortOrder.SortingLayerID = sortingLayer;
                    sortOrder.orderInLayer = orderInLayer;
                }
                else
                {
                    meshRenderer.sortingLayerID = sortingLayer;
                    meshRenderer.sortingOrder = orderInLayer;
                }
            }
            else
            {
                SpriteRenderer spriteRenderer = transform.GetComponent<SpriteRenderer>();
                if (spriteRenderer != null)
                {
                    spriteRenderer.sortingLayerID = sortingLayer;
                    spriteRenderer.sortingOrder = orderInLayer;
                }
            }

            foreach (Transform child in transform)
            {
                setSortingLayerRecursively(child, sortingLayer, orderInLayer);
            }
        }

        public void SetSortingLayerRecursively(int sortingLayer, int orderInLayer)
        {
            setSortingLayerRecursively(base.transform, sortingLayer, orderInLayer);
        }

        /// <summary>
        /// isHidden keeps the value so UpdateHidden can apply it again.
        /// </summary>
        public void SetHidden(bool value)
        {
            if (!XDebug.Verify(hiddenFace != null))
            {
                return;
            }

            isHidden = value;
            hiddenFace.gameObject.SetActive(value);
        }

        public void UpdateHidden()
        {
            SetHidden(isHidden);
        }
    }
}

/*
 * Holds the game's asset references and tuning values as one scene-wide singleton, filled in
 * through the Unity inspector. The data is grouped into nested serializable classes: per-platform
 * controller art, prefab references and UI timing, colour and layout values. Game data, world data
 * and the list of platform resources sit beside them. After the base singleton Awake succeeds,
 * Awake builds one runtime table that maps a set, rarity and colour to a wild card blank material.
 * The lookup methods then read UIData through the static UiData shortcut, so they only work once
 * the instance exists. The deck limit lookup is the one method with a static fallback for when no
 * instance is present.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using System.IO;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Instance and IsInstantiated come from the GlobalSingleton base and are used by every static
  /// member here. The static shortcuts UiData and Platforms assume Instance is already set.
  /// GetMaxCountInDeckByRarity checks IsInstantiated before touching Instance.
  /// </summary>
  public class GameDatabase : GlobalSingleton<GameDatabase>
  {
    /// <summary>
    /// Shortcut through Instance, so it needs the singleton to exist.
    /// </summary>
    public static List<PlatformResources> Platforms { get { return Instance.platformResources; } }

    /// <summary>
    /// System.Serializable lets Unity show and save this nested class inside the component. The
    /// platformResources list then holds one editable entry per platform.
    /// </summary>
    [Serializable]
    public class PlatformResources
    {
      /// <summary>
      /// Names the platform an entry belongs to. Nothing in this class stops two entries from
      /// naming the same platform. Nothing here picks an entry by platform either.
      /// </summary>
      public RuntimePlatform Platform;

      /// <summary>
      /// These two textures are whole images. The Sprite fields below hold individual pad glyphs.
      /// </summary>
      public Texture2D ControllerMappingImage;
      public Texture2D GamePadIcons;

      /// <summary>
      /// These are one sprite per pad input. An unassigned Unity object field stays null, so any
      /// reader must cope with a missing glyph for a platform.
      /// </summary>
      public Sprite IconDPadUp;
      public Sprite IconDPadDown;
      public Sprite IconDPadLeft;
      public Sprite IconDPadRight;
      public Sprite IconLStick;
      public Sprite IconRStick;
      public Sprite IconButtonX;
      public Sprite IconButtonY;
      public Sprite IconButtonA;
      public Sprite IconButtonB;
      public Sprite IconButtonOptions;
      public Sprite IconButtonL1;
      public Sprite IconButtonL2;
      public Sprite IconButtonR1;
      public Sprite IconButtonR2;
      public Sprite IconButtonL3;
      public Sprite IconButtonR3;
    }

    /// <summary>
    /// Each field is typed by the component that callers need, such as FxRoot or Card, rather than
    /// by GameObject, so Unity only accepts a prefab carrying that component. This class stores the
    /// references but never instantiates any of them.
    /// </summary>
    [Serializable]
    public class Prefabs
    {
      /// <summary>
      /// This array's length is not tied to ManaType here, unlike the per-colour arrays in UIData.
      /// Its size is whatever the inspector holds.
      /// </summary>
      public RectTransform[] CardHistogramColorSegments;
      public GameDialog GameDialog;
      public TextInputDialog TextInputDialog;
      public PerformanceTracker PerformanceTracker;
      public PackOpeningStack PackOpeningStack;
      public CardPack CardPack;
      public DailyMissionsPanel DailyMissionsPanel;
      public DailyMission DailyMission;
      public DailyMissionRerollConfirmation DailyMissionRerollConfirmation;
      public AchievementPanel AchievementPanel;
      public AchievementSlug AchievementSlug;
      public StorePanel StorePanel;
      public StoreTile StoreTile;
      public RewardsController RewardsController;
      public ClientCrashReporter ClientCrashReporter;

      public FxRoot DailyMissionReward;
      public FxRoot AchievementClaimFx;
      public OptionsPanel OptionsPanel;
      public FxRoot PurchasePackFx;
      public RegisterInGamePanel RegisterInGamePanel;
      public ResetPasswordPanel ResetPasswordPanel;
      public LinkRegisterRhinoAccount LinkRegisterRhinoAccount;
      public CancelModalPanel CancelModalPanel;
      public RewardGold RewardGoldFx;
      public RewardEssence RewardEssenceFx;
      public ClosedBetaAccessRequiredPanel ClosedBetaAccessRequiredPanel;
      public DeclineActionPanel DeclineActionPanel;
      public CoinLimitWarning CoinLimitWarning;

      /// <summary>
      /// Header attributes only group fields in the inspector. They have no effect at runtime or on
      /// serialisation.
      /// </summary>
      [Header("Artifact")]
      public FxRoot ArtifactDamageFx;
      public FxRoot ArtifactRepairFx;
      public FxRoot ArtifactDestroyFx;

      [Header("Board")]
      public GameObject laneEnchantment;
      /// <summary>
      /// Fields ending in Default are separate prefab slots from the other effects listed here.
      /// This class does not decide when a default is used.
      /// </summary>
      public FxRoot LaneEnchantmentSummonFxDefault;
      public TargetingArrowBase TargetingArrow;
      public PlayerModifier PlayerModifier;
      public FxRoot ManaUpFx;
      public FxRoot ManaDownFx;

      /// <summary>
      /// Four card prefabs are kept side by side: card, CardEx, PathCard and DepletionCard. The
      /// choice between them is made by callers, not here.
      /// </summary>
      [Header("Card")]
      public Card card;
      public Card CardEx;
      public PathCard PathCard;
      public Card DepletionCard;

      /// <summary>
      /// placeholder and laneEnchantment above are plain GameObject slots. Any component lookup on
      /// them happens in the code that instantiates them.
      /// </summary>
      public GameObject placeholder;
      public Dangly Dangly;
      public Material BurntCardMaterial;
      public FxRoot CardBurnThreaten;
      public FxRoot CardBurnFx;
      public FxRoot CardBurnFxBackPlayer;
      public FxRoot CardBurnFinishFrontPlayer;
      public FxRoot CardBurnFinishBackPlayer;
      public FxRoot DrawBurntFx;
      public FxRoot CardToGraveyardFxDefault;
      public FxRoot CardBanishFxDefault;
      public FxRoot DepletionFx;
      public CardTooltipCollection CardTooltipCollection;
      public TextTooltip TextTooltip;
      public EditorCard EditorCard;
      public EditorCardEx EditorCardEx;
      public EditorPathCard EditorPathCard;
      public EditorPathCardGraphic EditorPathCardGraphic;
      public CardSlug CardSlug;
      public PathCardSlug PathSlug;
      /// <summary>
      /// PathSlug, PathSlugV, PowerSlug and PowerSlugV all share the PathCardSlug type. They differ
      /// only in which prefab is assigned.
      /// </summary>
      public PathCardSlug PathSlugV;
      public PathCardSlug PowerSlug;
      public PathCardSlug PowerSlugV;
      public FxRoot MakeFx;
      public FxRoot UnmakeFx;
      public FxRoot MakeWildFx;
      public FxRoot CardDrawFrontPlayerReveal;
      public FxRoot CardDrawFrontPlayerInitial;
      public FxRoot CardDrawBackPlayerReveal;
      public FxRoot CardDrawBackPlayerHidden;
      public FxRoot CardDrawFromWheel;

      /// <summary>
      /// creature and abilityIcon are untyped GameObject slots. The fields that follow are typed by
      /// their component.
      /// </summary>
      [Header("Creature")]
      public GameObject creature;
      public GameObject abilityIcon;
      public MeshRenderer CombatPreviewSymbol;
      public TypogenicText CombatPreviewText;
      public CreatureActionMenu ActionMenu;
      public ActionMenuTarget ActionMenuTarget;
      public FxRoot CreatureAttackChangeFx;
      public FxRoot CreatureHealthChangeFx;
      public FxRoot CreatureLifeStealFxDefault;
      public FxRoot CreatureBanishFxDefault;
      public FxRoot CreatureDeathFxDefault;
      public FxRoot CreatureMoveLeftFxDefault;
      public FxRoot CreatureMoveRightFxDefault;
      public FxRoot CreatureMoveSwapOverRightFxDefault;
      public FxRoot CreatureMoveSwapOverLeftFxDefault;
      public FxRoot CreatureMoveSwapUnderRightFxDefault;
      public FxRoot CreatureMoveSwapUnderLeftFxDefault;
      public FxRoot CreatureMoveTeleportFxDefault;
      public FxRoot CreatureSummonFxDefault;
      public FxRoot CreatureNormalToDefenderFx;
      public FxRoot CreatureNormalToLurkerFx;
      public FxRoot CreatureDefenderToNormalFx;
      public FxRoot CreatureDefenderToLurkerFx;
      public FxRoot CreatureLurkerToDefenderFx;
      public FxRoot CreatureLurkerToNormalFx;
      public FxRoot CreatureThreatenedByAnother;
      public FxRoot CreatureUnthreatenedByAnother;

      /// <summary>
      /// These are three alternative GameObject prefabs for the agile state. Each must be assigned
      /// separately in the inspector.
      /// </summary>
      public GameObject CreatureAgileDefault;
      public GameObject CreatureAgileLurker;
      public GameObject CreatureAgileDefender;

      public FxRoot BlightFx;
      public FxRoot RegenerateFx;
      public FxRoot WardedFx;
      public FxRoot WardedBlockFx;
      public FxRoot CantHealFx;
      public FxRoot BlastCenterFx;
      public FxRoot BlastProjectileFx;
      public FxRoot ThickSkinnedFx;
      public FxRoot LifeTapFx;
      /// <summary>
      /// ActivatableAbilityGlow is typed as Animator, so the assigned prefab must carry an Animator
      /// component.
      /// </summary>
      public Animator ActivatableAbilityGlow;

      public FxRoot StealthRevealFx;
      public FxRoot CreatureStealthHiddenPersistentFx;
      public FxRoot CreatureStealthOwnerPersistentFx;

      /// <summary>
      /// The crucible prefabs mix typed components with plain GameObject slots for the chest reward
      /// visuals.
      /// </summary>
      [Header("Crucible")]
      public CrucibleNode CrucibleNode;
      public CrucibleNodeConnector CrucibleNodeConnector;
      public CrucibleChest CrucibleChest;
      public CrucibleChestRewardWrapper CrucibleChestRewardWrapper;
      public GameObject CrucibleChestRewardGold;
      public GameObject CrucibleChestRewardCorePackSmall;
      public GameObject CrucibleChestRewardCorePack;
      public CrucibleReward CrucibleRewardGoldPieces;
      public GameObject CrucibleNodeConnectorHead;
    }

    /// <summary>
    /// Field initialisers here only give defaults to a freshly created object. Once Unity has
    /// serialised the component, the saved inspector values win. Editing a default in this file
    /// therefore does not change existing scenes or prefabs.
    /// </summary>
    [Serializable]
    public class UIData
    {
      /// <summary>
      /// An inverse aspect ratio is height divided by width. The default of 1.0 makes artifact art
      /// square.
      /// </summary>
      [Header("Artifact")]
      [Tooltip("Artifact art inverse aspect ratio (height/width)")]
        public float ArtifactArtInverseAspectRatio = 1.0f;
      [Tooltip("How long to animate destroying an artifact (seconds)")]
        public float ArtifactDestroyPeriod = 1.0f;

      /// <summary>
      /// ActionMenuDisabled and the positioning data below have no inspector default. They must be
      /// assigned in the inspector.
      /// </summary>
      [Header("Action Menu")]
      [Tooltip("The material to use for disabled action menu targets")]
      public Material ActionMenuDisabled;
      public float ActionMenuBackPlayerModifier = 0.5f;
        
      /// <summary>
      /// This starts null when the object is created in code, so code that builds UIData by hand
      /// must handle a null array.
      /// </summary>
      public CreatureActionMenuTargetPositioningData[] ActionMenuPositioningData = null;
      /// <summary>
      /// Neither wind-up time has an initialiser, so both are 0 until set in the inspector.
      /// </summary>
      [Tooltip("Time to wind up before activating an ability")]
      public float ArtifactActivateWindUpTime;
      [Tooltip("Time to wind down after activating an ability")]
      public float ArtifactActivateWindDownTime;

      /// <summary>
      /// Each time in this section is in seconds, per its tooltip. With the default of 0.4, a burnt
      /// card reaches the library in under half a second.
      /// </summary>
      [Header("Burn")]
      [Tooltip("Time in seconds to send a card from the burn target to the library")]
        public float BurnToLibraryTime = 0.4f;
      [Tooltip("Burn circle when unburnable")]
      public Sprite BurnCircleUnburnable;
      [Tooltip("Burn circle when burnt")]
      public Sprite BurnCircleBurnt;
      [Tooltip("Sprite for unburnable card stripe")]
      public Sprite CardStripeUnburnable;
      [Tooltip("Rarity symbol for a stealthed unit")]
      public Sprite raritySymbolStealth;
      public Sprite UnburnableCardSymbol;

      /// <summary>
      /// CardSize is width 1, height 1.4 and thickness 0.01 in world units. CardAspectRatio is
      /// width over height, 1/1.4. The fields named InverseAspectRatio are height over width, so
      /// the two kinds of ratio are reciprocals of each other.
      /// </summary>
      [Header("Card")]
      public Vector3 CardSize = new Vector3(1f, 1.4f, 0.01f);
      /// <summary>
      /// Kept consistent with CardSize by hand: 1 / 1.4 gives about 0.714. Changing CardSize does
      /// not update this value.
      /// </summary>
      public float CardAspectRatio = (1f / 1.4f);
      /// <summary>
      /// PathCardSize swaps the card's width and height, giving a landscape card 1.4 wide and 1
      /// high.
      /// </summary>
      public Vector3 PathCardSize = new Vector3(1.4f, 1f, 0.01f);
      /// <summary>
      /// Kept consistent with PathCardSize by hand: 1.4 / 1 gives 1.4.
      /// </summary>
      public float PathCardAspectRatio = (1.4f / 1f);
      /// <summary>
      /// The art material comes in four variants: normal or gray, each opaque or transparent.
      /// Choosing between them happens outside this class.
      /// </summary>
      [Tooltip("The grayscale art material.")]
        public Material ArtMaterialGray;
      [Tooltip("The art material.")]
        public Material ArtMaterial;
      [Tooltip("The grayscale transparent art material.")]
        public Material ArtMaterialGrayTransparent;
      [Tooltip("The transparent art material.")]
        public Material ArtMaterialTransparent;
      /// <summary>
      /// None of the font size and text area fields has a default. All read 0 until the inspector
      /// sets them.
      /// </summary>
      [Tooltip("The default font size for card mechanics.")]
      public float CardFontSize;
      [Tooltip("The minimum font size for card mechanics.")]
      public float CardFontSizeMin;
      [Tooltip("The height of the card text area.")]
      public float CardTextAreaHeight;
      [Tooltip("Default material for card text.")]
      public Material CardTextMaterialDefault;
      [Tooltip("Inverse material for card text.")]
      public Material CardTextMaterialInverse;
      [Tooltip("Card flavor text material.")]
        public Material CardFlavorTextMaterial;
      [Tooltip("The graysacle flavor text material.")]
        public Material CardFlavorTextMaterialGray;
      [Tooltip("The default font size for path card mechanics.")]
      public float PathCardFontSize;
      [Tooltip("The minimum font size for path card mechanics.")]
      public float PathCardFontSizeMin;
      [Tooltip("The height of the path card text area.")]
      public float PathCardTextAreaHeight;
      [Tooltip("Path Card flavor text material.")]
        public Material PathCardFlavorTextMaterial;
      [Tooltip("How long to banish a card.")]
      public float CardBanishTime;
      /// <summary>
      /// On a card 1 unit wide, the default of 0.08 is 8 percent of the width. Three symbols
      /// therefore span 0.16 between the first and last positions.
      /// </summary>
      [Tooltip("Distance between mana symbols at top of card")]
        public float ManaSymbolOffset = 0.08f;
      /// <summary>
      /// A Color32 converts to Color by dividing each channel by 255. The grey 113 becomes about
      /// 0.443. The enabled colour (144, 198, 55) becomes about (0.565, 0.776, 0.216).
      /// </summary>
      [Tooltip("Color of burn panel when disabled")]
        public Color DisabledBurnPanelColor = new Color32(113, 113, 113, 255);
      [Tooltip("Color of burn panel when enabled")]
        public Color EnabledBurnPanelColor = new Color32(144, 198, 55, 255);
      /// <summary>
      /// At 1.199 height per unit of width, full art 1 unit wide is about 1.2 units tall.
      /// </summary>
      [Tooltip("Card full art inverse aspect ratio (height/width)")]
        public float CardFullArtInverseAspectRatio = 1.199f;
      /// <summary>
      /// The per-colour arrays in this section are sized to ManaType.NumTypes and indexed by
      /// ManaType, so their inspector order must follow the enum.
      /// </summary>
      [Tooltip("Colors for burn circle")]
        public Color[] BurnCircleColor = new Color[(int)ManaType.Count];
      /// <summary>
      /// Each per-colour array below is sized from ManaType.Count. A new array therefore grows with
      /// the enum, but arrays already saved keep their stored length.
      /// </summary>
      [Tooltip("Burn circles when burnable")]
        public Sprite[] BurnCircleBurnable = new Sprite[(int)ManaType.Count];
      [Tooltip("Sprites for card stripe")]
        public Sprite[] CardStripes = new Sprite[(int)ManaType.Count];
      [Tooltip("Sprites for burnt card stripe")]
        public Sprite[] CardStripesBurnt = new Sprite[(int)ManaType.Count];
      [Tooltip("Materials for the card blank, in ManaType order")]
        public Material[] CardBlankMaterials = new Material[(int)ManaType.Count];
      [Tooltip("Materials for the core set wild common blanks, in ManaType order")]
        public Material[] WildBlankCoreCommon = new Material[(int)ManaType.Count];
      [Tooltip("Materials for the core set wild uncommon blanks, in ManaType order")]
        public Material[] WildBlankCoreUncommon = new Material[(int)ManaType.Count];
      [Tooltip("Materials for the core set wild rare blanks, in ManaType order")]
        public Material[] WildBlankCoreRare = new Material[(int)ManaType.Count];
      [Tooltip("Materials for the core set wild mythic blanks, in ManaType order")]
        public Material[] WildBlankCoreMythic = new Material[(int)ManaType.Count];
      [Tooltip("Mana symbols")]
        public Sprite[] manaSymbols = new Sprite[(int)ManaType.Count];
      [Tooltip("Burned gems")]
        public Sprite[] burnedGems = new Sprite[(int)ManaType.Count];
      /// <summary>
      /// Rarity arrays use CardRarity.Count and the emblem array uses CardType.NumCardTypes. Each
      /// array must be indexed by its own enum.
      /// </summary>
      [Tooltip("Rarity symbols")]
        public Sprite[] raritySymbols = new Sprite[(int) CardRarity.Count];
      [Tooltip("Card emblems")]
        public Sprite[] CardEmblems = new Sprite[(int) CardType.NumCardTypes];
      /// <summary>
      /// Z offset is applied while dragging, in world units, per the tooltip.
      /// </summary>
      [Tooltip("Z offset when dragging a card")]
        public float DragCardOffset = -0.1f;
      /// <summary>
      /// At 0.7111111 height per unit of width, card art 1 unit wide is about 0.711 high. Path card
      /// art below, at 1.3333334, is about 1.333 high for the same width.
      /// </summary>
      [Tooltip("Card art inverse aspect ratio (height/width)")]
        public float CardArtInverseAspectRatio = 0.7111111f;
      [Tooltip("Path card art inverse aspect ratio (height/width)")]
        public float PathCardArtInverseAspectRatio = 1.3333334f;

      /// <summary>
      /// The drag height speed and the two height values have no tooltip. Their defaults are 25,
      /// 0.35 and 1.
      /// </summary>
      public float CardDragHeightChangeSpeed = 25;
      public float CardDragHeightAboveDragGuide = 0.35f;
      public float CardDragHeightAboveBattleMat = 1;

      /// <summary>
      /// These are the Dangly tuning values. The defaults keep DanglyMinLength (0.33) below
      /// DanglyLength (1) below DanglyMaxLength (2). DanglyGravity is negative, -9.8.
      /// </summary>
      public float DanglyScale = 2f;
      public float DanglyMass = 5f;
      public float DanglyMinLength = 0.33f;
      public float DanglyLength = 1f;
      public float DanglyMaxLength = 2f;
      public float DanglyStiffness = 50f;
      public float DanglyTension = 90f;
      public float DanglyGravity = -9.8f;
      public float DanglyDampening = 1f;
      [Tooltip("Material for cards as they get burned.")]
        public Material[] CardBurnMaterial = new Material[(int)ManaType.Count - 1];
      /// <summary>
      /// The default card name is white. The burnt name is a 0.67 grey with full alpha.
      /// </summary>
      [Tooltip("Tint for card name.")]
        public Color DefaultCardNameColor = Color.white;
      [Tooltip("Tint for burned card name.")]
      public Color BurntCardNameColor = new Color(0.67f, 0.67f, 0.67f, 1f);
      /// <summary>
      /// Clear cost colours default to white for unchanged, cyan for reduced and red for increased.
      /// </summary>
      [Tooltip("Clear cost default color")]
        public Color DefaultClearCostColor = Color.white;
      [Tooltip("Clear cost reduced color")]
        public Color ReducedClearCostColor = Color.cyan;
      [Tooltip("Clear cost increased color")]
        public Color IncreasedClearCostColor = Color.red;

      [Tooltip("Default name color")]
        public Color CardNameColor = Color.white;
      /// <summary>
      /// The phantom colour is orange (1, 0.5, 0). The burnt phantom colour is exactly 0.7 of each
      /// of its channels: (0.7, 0.35, 0).
      /// </summary>
      [Tooltip("Phantom name color")]
        public Color CardNameColorPhantom = new Color(1f, 0.5f, 0f);
      [Tooltip("Phantom name color")]
        public Color CardNameColorPhantomBurnt = new Color(0.7f, 0.35f, 0f);

      /// <summary>
      /// The tooltip spacing and scaling values pair up: 20 and 60 for the normal and full-zoom
      /// spacing, 1.2 for the full-zoom scale, and 0.66 as the lowest scale when not zoomed.
      /// </summary>
      [Tooltip("Delay before showing card tooltips.")]
        public float CardTooltipDelay = 0.3f;
      [Tooltip("The offset of the card and tooltip from the creature.")]
        public Vector3 TooltipOffset = new Vector3(0.25f, 0f, 0f);
      [Tooltip("Offset of tooltip collection from card")]
      public float CardTooltipSpacing = 20;
      [Tooltip("Offset of tooltip collection from card (when zoomed)")]
      public float CardTooltipSpacingFullZoom = 60;
      [Tooltip("Card tooltip collection scaling (when zoomed)")]
      public float CardTooltipScalingFullZoom = 1.2f;
      [Tooltip("Minimum scaling for card tooltips when not zoomed")]
      public float CardTooltipMinScaling = 0.66f;

      /// <summary>
      /// The CardSlug offset and scale have no defaults. They read as zero vectors until the
      /// inspector sets them.
      /// </summary>
      [Header("CardSlug")]
      [Tooltip("The offset from the card slug side to the card as a tooltip.")]
      public Vector3 CardSlugCardTooltipViewportOffset;
      [Tooltip("The scale for the card tooltip.")]
      public Vector3 CardSlugTooltipScale;
      [Tooltip("The material to mask art with a count")]
      public Texture SlugArtMaskNumber;
      [Tooltip("The material to mask art with a count")]
      public Texture SlugArtMaskSingle;
      /// <summary>
      /// Slug art at 0.2667 height per width is about a quarter as tall as it is wide. Path slug
      /// art at 9.75 is 9.75 times as tall as it is wide.
      /// </summary>
      [Tooltip("Card slug art inverse aspect ratio (height/width)")]
        public float SlugArtInverseAspectRatio = 0.2667f;
      [Tooltip("Path slug art inverse aspect ratio (height/width)")]
        public float PathSlugArtInverseAspectRatio = 9.75f;
      [Tooltip("Sprites for rarity bar")]
        public Sprite[] SlugRarityBar = new Sprite[(int)CardRarity.Count];
      [Tooltip("Materials for the card slug background, in ManaType order")]
        public Material[] CardSlugBackgroundMaterials = new Material[(int)ManaType.Count];
      [Tooltip("Default name color")]
        public Color SlugNameColor = Color.white;
      [Tooltip("Phantom name color")]
        public Color SlugNameColorPhantom = new Color(1f, 0.5f, 0f);
      [Tooltip("Default border color")]
        public Color SlugBorderColor = Color.white;
      [Tooltip("Phantom name color")]
        public Color SlugBorderColorPhantom = Color.gray;

      /// <summary>
      /// As Color32 values these are black for default, (0, 184, 0) for above and (200, 0, 0) for
      /// below the max value.
      /// </summary>
      [Header("Creature")]
      [Tooltip("Color of health counter when at default value")]
        public Color HealthTextDefault = new Color32(0, 0, 0, 255);
      [Tooltip("Color of health counter when above max value")]
        public Color HealthTextUp = new Color32(0, 184, 0, 255);
      [Tooltip("Color of health counter when below max value")]
        public Color HealthTextDown = new Color32(200, 0, 0, 255);
      /// <summary>
      /// At 1.4 height per width, token art matches the card's 1 by 1.4 proportions.
      /// </summary>
      [Tooltip("Token art inverse aspect ratio (height/width)")]
        public float TokenArtInverseAspectRatio = 1.4f;
      /// <summary>
      /// Front and 2v2 front start with identical values. The same holds for the back pair. The
      /// power and health emblems sit mirrored at x = -0.4 and +0.4.
      /// </summary>
      [Tooltip("Configuration of Token on Front Side")]
        public Creature.SideConfig FrontSideConfig = new Creature.SideConfig() { ArtPosition = new Vector3(0, 0.035f, 0), PowerEmblemPosition = new Vector3(-0.4f, -0.6f, -0.06f), HealthEmblemPosition = new Vector3(0.4f, -0.6f, -0.06f), AbilityIconOffset = new Vector3(0f, -0.83f, -0.01f) };
      public Creature.SideConfig FrontSideConfig2v2 = new Creature.SideConfig() { ArtPosition = new Vector3(0, 0.035f, 0), PowerEmblemPosition = new Vector3(-0.4f, -0.6f, -0.06f), HealthEmblemPosition = new Vector3(0.4f, -0.6f, -0.06f), AbilityIconOffset = new Vector3(0f, -0.83f, -0.01f) };

      /// <summary>
      /// Compared with the front, the back config moves the art down 0.035 instead of up, pulls the
      /// emblems in to x = ±0.38 and y = -0.57, and sets them at z -0.09 instead of -0.06. The
      /// ability icon offset is the same on both sides.
      /// </summary>
      [Tooltip("Configuration of Token on Back Side")]
        public Creature.SideConfig BackSideConfig = new Creature.SideConfig() { ArtPosition = new Vector3(0, -0.035f, 0), PowerEmblemPosition = new Vector3(-0.38f, -0.57f, -0.09f), HealthEmblemPosition = new Vector3(0.38f, -0.57f, -0.09f), AbilityIconOffset = new Vector3(0f, -0.83f, -0.01f) };
      public Creature.SideConfig BackSideConfig2v2 = new Creature.SideConfig() { ArtPosition = new Vector3(0, -0.035f, 0), PowerEmblemPosition = new Vector3(-0.38f, -0.57f, -0.09f), HealthEmblemPosition = new Vector3(0.38f, -0.57f, -0.09f), AbilityIconOffset = new Vector3(0f, -0.83f, -0.01f) };
      /// <summary>
      /// Most creature timing fields have no initialiser and read 0 until the inspector sets them.
      /// CreatureDeathRemovalDelaySec (1.0) and CreatureSettleAfterMoveSeconds (0.15) are the
      /// exceptions.
      /// </summary>
      [Tooltip("How long to display each ability icon")]
      public float CreatureAbilityIconCycleSec;
      [Tooltip("The fade effect seconds between icons")]
      public float CreatureAbilityIconCycleTransitionSec;
      [Tooltip("How long to delay removing a creature from the board after death.")]
      public float CreatureDeathRemovalDelaySec = 1.0f;
      [Tooltip("How long to animate health modifications")]
      public float CreatureHealthModifySec;
      [Tooltip("How long to animate creatures moving")]
      public float CreatureMoveSeconds;
      [Tooltip("Extra time to block creature move to allow for settle")]
      public float CreatureSettleAfterMoveSeconds = 0.15f;
      /// <summary>
      /// The begin, loop and end clips form a sequence. The two float fields after them set where
      /// the begin blends into the loop and how long the loop blends into the end.
      /// </summary>
      [Tooltip("The animation clip to play when begining to be actionable")]
        public AnimationClip CreatureActionableAnimationBegin;
      [Tooltip("The looping animation clip to play when actionable")]
        public AnimationClip CreatureActionableAnimationLoop;
      [Tooltip("The animation clip to play when a creature loses its action")]
        public AnimationClip CreatureActionableAnimationEnd;
      [Tooltip("How far into the start animation to start blending into the loop")]
        public float CreatureActionableAnimationBeginLoopBlendOffset;
      [Tooltip("How long to blend between the loop and end animations")]
        public float CreatureActionableAnimationLoopEndBlendDuration;
      /// <summary>
      /// The prong clips cover single prongs and the frenzy double prongs. They include the step
      /// from double back to single after a second attack.
      /// </summary>
      [Tooltip("Shows the attack prongs")]
        public AnimationClip CreatureAttackProngBegin;
      [Tooltip("Hides the attack prongs")]
        public AnimationClip CreatureAttackProngEnd;
      [Tooltip("Shows double attack prongs from single attack prongs")]
        public AnimationClip CreatureAttackProngFrenzyBeginFromNormal;
      [Tooltip("Shows double attack prongs")]
        public AnimationClip CreatureAttackProngFrenzyBegin;
      [Tooltip("Hides double attack prongs")]
        public AnimationClip CreatureAttackProngFrenzyEnd;
      [Tooltip("Transitions from double prongs to single prongs")]
        public AnimationClip CreatureAttackProngFrenzySecondAttack;
      [Tooltip("Hides the single frenzy prongs")]
        public AnimationClip CreatureAttackProngFrenzySecondAttackEnd;
      [Tooltip("Starts creature ability targeting")]
        public AnimationClip CreatureAbilityTargetBegin;
      [Tooltip("End creature ability targeting")]
        public AnimationClip CreatureAbilityTargetEnd;
      [Tooltip("creature ability targeting loop")]
        public AnimationClip CreatureAbilityTargetLoop;
      /// <summary>
      /// The four fade times for the ability-target clips have no defaults and start at 0.
      /// </summary>
      public float CreatureAbilityTargetFadeInTime;
      public float CreatureAbilityTargetLoopFadeInTime;
      public float CreatureAbilityTargetLoopFadeOutTime;
      public float CreatureAbilityTargetFadeOutTime;
      /// <summary>
      /// Default, defender and backline each get a mesh, a material and a highlight texture. The
      /// three sets must be assigned together.
      /// </summary>
      [Tooltip("The default creature token mesh")]
      public Mesh CreatureTokenMeshDefault;
      [Tooltip("The defender creature token mesh")]
      public Mesh CreatureTokenMeshDefender;
      [Tooltip("The backline creature token mesh")]
      public Mesh CreatureTokenMeshBackline;
      [Tooltip("The default creature token mesh")]
      public Material CreatureTokenMaterialDefault;
      [Tooltip("The defender creature token mesh")]
      public Material CreatureTokenMaterialDefender;
      [Tooltip("The backline creature token mesh")]
      public Material CreatureTokenMaterialBackline;
      [Tooltip("The default creature token highlight texture")]
      public Texture CreatureTokenHighlightDefault;
      [Tooltip("The defender creature token highlight texture")]
      public Texture CreatureTokenHighlightDefender;
      [Tooltip("The backline creature token highlight texture")]
      public Texture CreatureTokenHighlightBackline;
      /// <summary>
      /// The spring anchor values have no defaults. Both distance limits start at 0 until the
      /// inspector sets them.
      /// </summary>
      [Tooltip("The spring constant for attack health emblems.")]
      public float CreatureAttackHealthSpringAnchorSpringConstant;
      [Tooltip("The spring damping for attack health emblems.")]
      public float CreatureAttackHealthSpringAnchorDamping;
      [Tooltip("The minimum distance for attack health emblems.")]
      public float CreatureAttackHealthSpringAnchorMinDistance;
      [Tooltip("The maximum distance for attack health emblems.")]
      public float CreatureAttackHealthSpringAnchorMaxDistance;
      /// <summary>
      /// The local player has its own travel and pause times toward the display target. The other
      /// player uses the two fields that follow.
      /// </summary>
      [Tooltip("Time to travel to the display target for the local player")]
      public float CreatureSummonLocalToDisplayTargetTime;
      [Tooltip("Time to pause at the display target for the local player")]
      public float CreatureSummonLocalDisplayPauseTime;
      [Tooltip("Time to travel to the display target")]
      public float CreatureSummonToDisplayTargetTime;
      [Tooltip("Time to pause at the display target")]
      public float CreatureSummonDisplayPauseTime;
      [Tooltip("Time travel to the battle mat")]
      public float CreatureSummonToBattleMat;
      [Tooltip("Time before token appears")]
      public float CreatureSummonDelay;
      [Tooltip("Time after summon befor releasing the creature for other animations")]
      public float CreatureSummonRelease;
      [Tooltip("Time to animate energy changes")]
      public float CreatureEnergyAnimationTime;
      /// <summary>
      /// These icons stand for 2, 3 and more standard actions, plus move actions and energy, per
      /// their tooltips.
      /// </summary>
      [Tooltip("The icon for 2 standard actions.")]
      public Sprite CyclingIconStandardAction2;
      [Tooltip("The icon for 3 standard actions.")]
      public Sprite CyclingIconStandardAction3;
      [Tooltip("The icon for many standard actions.")]
      public Sprite CyclingIconStandardActionPlus;
      [Tooltip("The icon for move actions.")]
      public Sprite CyclingIconMoveAction;
      [Tooltip("The icon for energy.")]
      public Sprite CreatureEnergyIcon;

      /// <summary>
      /// Only index 0 is read, by GetSpriteFromItemGuid.
      /// </summary>
      [Tooltip("Sprites for core set wild cards, in rarity order")]
        public Sprite[] PackSprites = new Sprite[1];
      /// <summary>
      /// Indexed by CardRarity in GetWildCardIcon for every set and colour.
      /// </summary>
      [Tooltip("Sprites for core set wild cards, in rarity order")]
        public Sprite[] WildCoreSprites = new Sprite[(int)CardRarity.Count];
      [Tooltip("Time to animate brainwashing")]
        public float CreatureBrainWashingTime;

      /// <summary>
      /// With defaults, a played card takes 0.25 s to reach its target and then lingers 1.0 s. An
      /// artifact lingers 2.0 s.
      /// </summary>
      [Header("Casting")]
      [Tooltip("Animation time from hand to target when playing a card")]
      public float PlayCardAnimateTime = 0.25f;
      [Tooltip("Animation time for card to linger at target when being played")]
      public float ShowPlayedCardTime = 1.0f;
      [Tooltip("Animation time for artifact to linger at target when being played")]
      public float ShowCastArtifactTime = 2.0f;
      /// <summary>
      /// The friendly line defaults to blue and the enemy line to red.
      /// </summary>
      [Tooltip("Color for friendly targeting lines")]
        public Color TargetingLineFriendly = Color.blue;
      [Tooltip("Color for enemy targeting lines")]
        public Color TargetingLineEnemy = Color.red;
      /// <summary>
      /// Both blast effect durations default to 0.5 s.
      /// </summary>
      [Tooltip("Duration of the blast projectile fx")]
      public float BlastProjectileFxTime = 0.5f;
      [Tooltip("Duration of the blast center fx")]
      public float BlastCenterFxTime = 0.5f;

      [Header("Crucible")]
      [Tooltip("How much to offset crucible nodes by")]
      public Vector2 CrucibleNodeOffsetMultiplier;

      /// <summary>
      /// None of the currency icons has a default. PlaceholderCurrencyIcon is a separate slot from
      /// the three named currencies.
      /// </summary>
      [Header("Currencies")]
      public Sprite GoldCurrencyIcon;
      public Sprite MythrilCurrencyIcon;
      public Sprite EssenceCurrencyIcon;
      public Sprite PlaceholderCurrencyIcon;

      /// <summary>
      /// CombatAnimationBase is a single spec. CombatAttackSpecs is a list that starts null when
      /// the object is created in code.
      /// </summary>
      [Header("Combat animation")]
      [Tooltip("The combat animation to use by default")]
        public AttackAnimationSpec CombatAnimationBase;
      public List<AttackAnimationSpec> CombatAttackSpecs;

      /// <summary>
      /// The combat preview symbols are Materials, not Sprites, so they are meant for a renderer.
      /// </summary>
      [Header("Combat preview")]
      [Tooltip("The symbol for previewing death")]
        public Material Death;
      [Tooltip("The symbol for previewing transformation")]
        public Material Transform;
      [Tooltip("The symbol for previewing bounce")]
        public Material CombatPreviewBounce;

      /// <summary>
      /// Defaults to opaque white; (255, 255, 255, 255) as Color32 is 1 on every channel.
      /// </summary>
      [Header("Emotes")]
      [Tooltip("The color to display text emotes")]
      public Color EmoteTextColor = new Color32(255, 255, 255, 255);
      /// <summary>
      /// At 1/18 s per character, a 36-character emote shows for 2 s; EmoteDisplaySecMinimum puts a
      /// floor under very short text.
      /// </summary>
      [Tooltip("How many seconds to display emote text per character")]
      public float EmoteDisplaySecPerCharacter = (1f / 18f);
      /// <summary>
      /// A one-character emote would show for 1/18 s by the per-character rate. This minimum raises
      /// it to 0.5 s.
      /// </summary>
      [Tooltip("The minimum display time for an emote regardless of length.")]
      public float EmoteDisplaySecMinimum = 0.5f;
      [Tooltip("How long to display emotes before fading.")]
      public float EmoteDisplayFadeSec = 0.5f;
      /// <summary>
      /// Unity does not serialise TimeSpan, so this value cannot be edited in the inspector and
      /// stays at 19 seconds unless code changes it.
      /// </summary>
      [Tooltip("How long to wait until displaying the idle emote")]
      public TimeSpan IdleEmoteTimeout = TimeSpan.FromSeconds(19);

      /// <summary>
      /// The blur and darken values default to 0.1 s for the blur, size 2, 0.25 s for the darken,
      /// and alpha levels of 0.4 and 0.8.
      /// </summary>
      [Header("Fullscreen Blur/Darken")]
      public float BlurTime = 0.1f;
      public float BlurSize = 2f;
      public float DarkenTime = 0.25f;
      public float DarkAlphaLvl1 = 0.4f;
      public float DarkAlphaLvl2 = 0.8f;
      [Header("Graveyard")]
      [Tooltip("Time in seconds to animate putting the card into the graveyard.")]
      public float GraveyardAddTimeSec = 0.5f;

      /// <summary>
      /// Alpha 0 makes the default hand background fully transparent.
      /// </summary>
      [Header("Hand")]
      [Tooltip("Background panel color")]
        public Color HandBackgroundColor = new Color32(0, 0, 0, 0);
      /// <summary>
      /// The offset is 3 by default and 2 for small screens, or 2.5 in 2v2. The screen diagonal
      /// thresholds are 4 and 7.
      /// </summary>
      [Tooltip("Selection card offset towards Camera, Default")]
        public float SelectionCameraPlaneOffset = 3f;
      [Tooltip("Selection card offset towards Camera, Small Screen")]
        public float SelectionCameraPlaneOffsetMax = 2f;
      [Tooltip("Selection card offset towards Camera 2v2 adjustment.")] 
        public float SelectionCameraPlaneOffsetMax2V2 = 2.5f;
      [Tooltip("Selection card offset towards Camera, Threshold Diagonal Max")]
        public float SelectionCameraPlaneDiagonalMax = 7f;
      [Tooltip("Selection card offset towards Camera, Threshold Diagonal Min")]
        public float SelectionCameraPlaneDiagonalMin = 4f;
      [Tooltip("Selection card offset from the bottom of the screen")]
        public float SelectionOffsetBottom = 0.5f;
      [Tooltip("Selection card offset in Z for back player")]
        public float SelectionOffsetBackZ = 1f;
      /// <summary>
      /// The draw timings are 0.25 s to the draw target, then a 0.6 s hold. A full front-player
      /// draw takes 0.75 s and a back-player draw takes 0.3 s.
      /// </summary>
      [Tooltip("Time in seconds from library to the 'DrawTarget' when drawing cards")]
        public float DrawZoomStart = 0.25f;
      [Tooltip("Time in seconds to hold the card at the 'DrawTarget' when drawing cards")]
        public float DrawZoomEnd = 0.6f;
      [Tooltip("Time in seconds to draw a card (front player)")]
        public float DrawZoomTime = 0.75f;
      [Tooltip("Time in seconds to draw a card (back player)")]
        public float BackPlayerDrawTime = 0.3f;
      /// <summary>
      /// The initial hand uses 0.35 s between draws, half the usual 0.7 s gap.
      /// </summary>
      [Tooltip("Time in seconds between draws when drawing multiple cards")]
        public float TimeBetweenDraws = 0.7f;
      [Tooltip("Time in seconds between draws in the initial hand draw")]
        public float TimeBetweenDrawsInitial = 0.35f;
      [Tooltip("Time in seconds to draw an initial card (front player)")]
        public float FrontPlayerDrawSpeedInitial = 0.1f;
      /// <summary>
      /// Initial draw cards are spaced 1.1 units apart on x, slightly wider than a card's width of
      /// 1.
      /// </summary>
      [Tooltip("Space between cards that are arrayed during initial draw.")]
        public Vector3 InitialDrawCardSpacing = new Vector3(1.1f, 0, 0);
      [Tooltip("Time in seconds when adjusting cards in hand")]
        public float HandAdjustTime = 0.1f;
      [Tooltip("Time in seconds for cards in hand changing selection state")]
        public float HandSelectionTime = 0.15f;
      [Tooltip("Speed for cards snapping back to hand")]
        public float SnapToHandSpeed = 25f;
      /// <summary>
      /// The offset builds from card to card. With ten cards the last sits 9 × -0.005 = -0.045 in z
      /// from the first.
      /// </summary>
      [Tooltip("Each card in hand is offset in z by this much from the previous card.")]
        public float HandZMagic = -0.005f;
      [Tooltip("Time in seconds between mill draws.")]
        public float TimeBetweenMillsSec = 0.2f;
      [Tooltip("Seconds to fade in tooltips over.")]
        public float HandTooltipFadeInSec = 0.7f;
      /// <summary>
      /// The default slope of 0.667 is about two-thirds.
      /// </summary>
      [Tooltip("Slope before turning into card riffle mode")]
        public float RiffleSlope = 0.667f;
      [Tooltip("Delay before falling out of riffle and resetting the anchor.")]
        public float HandAnchorDelay = 1f;
      [Tooltip("Dont check for selection immediately after burn or activating a creature ability")]
        public float SelectionDelayAfterBurn = 0.5f;
      [Tooltip("Dont unselect a card due to pointer position immediately after selecting it")]
        public float UnselectDelay = 0.25f;
      /// <summary>
      /// The tooltip limits this curve to 0 to 1 on both axes. It has no default curve, so it is
      /// null until assigned.
      /// </summary>
      [Tooltip("Animation curve use when selecting cards in hand (X: 0-1, y: 0-1)")]
        public AnimationCurve HandSelectionAnimationCurve;
      [Tooltip("Time in seconds to bounce a creature from board to hand")]
        public float BoardToHandTime = 0.4f;
      /// <summary>
      /// The riffle zone multiplier and follow weight have no defaults.
      /// </summary>
      [Tooltip("The height of the riffle zone multiplied by drag threshold")]
        public float RiffleZoneHeightMultiplier;
      [Tooltip("How fast the riffle zone follows the pointer.")]
        public float RiffleZoneAdjustWeight;

      [Header("Input - Mouse")]
      [Tooltip("Double click (to zoom) time sensitivity")]
        public float DoubleClickTimeSensitivity = 0.3f;

      [Header("Input - Touch")]
      [Tooltip("How many points before its considered a drag.")]
      public float TouchDragThresholdPoints = 18;
      [Tooltip("Double tap (to zoom) time sensitivity")]
        public float DoubleTapTimeSensitivity = 0.5f;
      [Tooltip("How long to hold down before its considered a long press.")]
        public float LongPressSeconds = 0.75f;

      /// <summary>
      /// The lane enchantment materials, offsets and scales have no defaults. Only the inverse
      /// aspect ratio (1.4) and the fade period (1 s) do.
      /// </summary>
      [Header("Lane Enchantment")]
      [Tooltip("Lane enchantment card art material for front side.")]
        public Material LaneEnchFrontCardArtMaterial;
      [Tooltip("Lane enchantment card art material for back side.")]
        public Material LaneEnchBackCardArtMaterial;
      [Tooltip("The distance from the camera to the card tooltip.")]
      public float LaneEnchCardTooltipDistance;
      [Tooltip("The offset of the card and tooltip from the creature.")]
        public Vector3 LaneEnchTooltipOffset;
      /// <summary>
      /// This bool selects which scale applies: LaneEnchBlendedScale when true,
      /// LaneEnchUnblendedScale when false, per their tooltips.
      /// </summary>
      [Tooltip("true to blend lane enchantments together.")]
      public bool LaneEnchIsBlending;
      [Tooltip("When not blending lane enchantments together, how much should they be scaled.")]
        public Vector3 LaneEnchUnblendedScale;
      [Tooltip("When blending lane enchantments together, how much should they be scaled.")]
        public Vector3 LaneEnchBlendedScale;
        public float LaneEnchBlendedArtInverseAspectRatio;
      [Tooltip("Lane Enchantment art inverse aspect ratio (height/width)")]
        public float LaneEnchArtInverseAspectRatio = 1.4f;
      [Tooltip("Lane Enchantment Fade Period (seconds)")]
        public float LaneEnchFadePeriod = 1f;

      [Header("Library")]
      [Tooltip("Library thickness when at 40 cards")]
        public float LibraryThickness40 = 0.25f;
      /// <summary>
      /// The low and high thresholds both default to 5, so the count shows at 5 or fewer cards and
      /// hides above that.
      /// </summary>
      [Tooltip("Show the library count when the library count is less than or equal to.")]
        public int LibraryWarningThresholdLow = 5;
      [Tooltip("Hide the library count when it is greater than")]
        public int LibraryWarningThresholdHigh = 5;
      /// <summary>
      /// Hover shows the count after 0.2 s and fades it in over 0.1 s. The low-count fade takes
      /// 0.25 s.
      /// </summary>
      [Tooltip("The delay before showing the count when hovering")]
        public float LibraryTextHoverDelay = 0.2f;
      [Tooltip("How fast the count fades in on request")]
        public float LibraryTextFadeRequested = 0.1f;
      [Tooltip("How fast the count fades in when low")]
        public float LibraryTextFadeLow = 0.25f;
      [Tooltip("How long to animate shuffling the library")]
        public float LibraryShuffleAnimLength = 0.25f;
      /// <summary>
      /// A card returning to the library from the wheel or from the board takes 0.4 s by default.
      /// </summary>
      [Tooltip("Time in seconds to send a card from the wheel to the library")]
        public float WheelToLibraryTime = 0.4f;
      [Tooltip("Time in seconds to send a card from the board to the library")]
        public float BoardToLibraryTime = 0.4f;

      [Header("Mana Bar")]
      [Tooltip("Blank gem sprite")]
        public Sprite BlankManaGem;
      /// <summary>
      /// Mana glow defaults to an inverse period of 3.0 and a minimum alpha of 0.33.
      /// </summary>
      [Tooltip("Mana Gem Inverse Glow Period")]
        public float ManaGlowInversePeriod = 3.0f;
      [Tooltip("Mana Gem Glow Min Alpha")]
        public float ManaGlowMinAlpha = 0.33f;
      /// <summary>
      /// One glow colour per mana type, sized from ManaType.Count like the card arrays.
      /// </summary>
      [Tooltip("Mana Gem Glow Colors")]
        public Color32[] ManaGlowColors = new Color32[(int)ManaType.Count];
      /// <summary>
      /// The unspent, temporary and spent gem colours have no defaults. As Color32 they are
      /// all-zero, fully transparent, until set.
      /// </summary>
      [Tooltip("Unspent mana color")]
        public Color32 UnspentManaGemColor;
      [Tooltip("Temp mana color")]
        public Color32 TempManaGemColor;
      [Tooltip("Spent mana color")]
        public Color32 SpentManaGemColor;
      /// <summary>
      /// Holds ManaType values, not indices. Its length matches the number of mana types.
      /// </summary>
      [Tooltip("Display order")]
        public ManaType[] ManaDisplayOrder = new ManaType[(int)ManaType.Count];

      [Header("Player")]
      [Tooltip("Delay between emote and sacrificing life on concede")]
        public float ConcedeHealthDelay = 0.5f;
      [Tooltip("Minimum turn time remaining to show the discard card wheel.")]
        public float MinimumDiscardTime = 1.0f;

      [Header("Portrait")]
      [Tooltip("Portrait name color.")]
      public Color PortraitNameColorDefault = new Color32(255, 238, 64, 255);
      [Tooltip("Portrait name color (qmode).")]
      public Color PortraitNameColorQMode = new Color32(255, 146, 64, 255);
      [Tooltip("Portrait name color (dev).")]
      public Color PortraitNameColorDeveloper = new Color32(174, 180, 195, 255);
      [Tooltip("Portrait floating health text material.")]
      public Material FloatingHealthTextMaterialDefault;
      [Tooltip("Portrait floating health text material when health is going down.")]
      public Material FloatingHealthTextMaterialDown;
      [Tooltip("Portrait floating health text material when health is going up.")]
      public Material FloatingHealthTextMaterialUp;

      [Header("Highlight Colors")]
      [Tooltip("Action available. (hs: green, mtgd: red)")]
        public Color ActionableHighlightColor = new Color32(0, 255, 0, 255);
      [Tooltip("Card about to be burned.")]
        public Color BurningHighlightColor = new Color32(255, 150, 0, 255);
      [Tooltip("Casting or activating an ability. (hs: blue, mtgd: none)")]
        public Color CastingHighlightColor = new Color32(0, 55, 255, 255);
      [Tooltip("Selected highlight stacks on top of other highlights. (hs: white, mtgd: white)")]
        public Color SelectedHighlightColor = new Color32(255, 255, 255, 255);
      [Tooltip("Highlights valid targets in targeting mode. (hs: fiery, mtgd: red)")]
        public Color TargetableHighlightColor = new Color32(255, 0, 0, 255);

      [Header("Targeting Arrow Colors")]
      [Tooltip("Default targeting arrow color.")]
        public Color DefaultTargetingArrowColor = new Color32(255, 90, 0, 255);
      [Tooltip("Summon minion targeting arrow color.")]
        public Color SummonTargetingArrowColor = new Color32(0, 150, 200, 255);
      [Tooltip("Minion standard action targeting arrow color.")]
        public Color StandardActionTargetingArrowColor = new Color32(220, 150, 50, 255);
      [Tooltip("Spell or minion ability targeting arrow color.")]
        public Color SpellAbilityTargetingArrowColor = new Color32(255, 90, 0, 255);

      [Header("Social")]
      [Tooltip("Notification sprites")]
        public Sprite SocialNotifyChallenge;

      [Header("System")]
      [Tooltip("The time to display error messages")]
        public float ErrorMessageTime;
      [Tooltip("The offset of the card corner in world units.")]
        public Vector3 TooltipCardCorner;
      [Tooltip("The offset of the path card corner in world units.")]
        public Vector3 TooltipPathCardCorner;
      [Tooltip("The offset from card to tooltip top nearest corner in viewport units.")]
        public Vector3 TooltipCardOffset;
      [Tooltip("Padding from the edge of the screen for tooltips.")]
        public float TooltipViewportPaddingPoints;
      [Tooltip("The scale of the mini card")]
        public Vector3 TooltipMiniCardScale;
      [Tooltip("Card count phantom in deck pip")]
      public Sprite cardCountPhantomInDeckPip;
      [Tooltip("Gallery zoom animation time.")]
        public float GalleryZoomSec;
      [Tooltip("How thick the border around card art is")]
        public float GalleryBorderPoints;

      [Header("Zoom")]
        [Tooltip("Time in seconds to zoom in on a card")]
        public float ZoomTime = 0.25f;
        [Tooltip("Time in seconds to zoom out from a zoomed in card")]
        public float UnzoomTime = 0.15f;

      [Header("Editor")]
        [Tooltip("Default card size in collection view")]
        public float defaultCollectionCardScaler = 0.27717718f;
        [Tooltip("Default card cell size in collection view")]
        public Vector3 defaultCollectionCellSize = new Vector3(0.3003003f, 0.4204204f, 1f);
        [Tooltip("Zoom speed in seconds (Editor)")]
        public float EditorZoomSpeed = 0.15f;
        [Tooltip("Unzoom speed in seconds (Editor)")]
        public float EditorUnzoomSpeed = 0.1f;
      [Tooltip("Autoscroll acceleration (Deck Editor)")]
        public float DeckEditorAutoscrollAcceleration = 0.5f;
        [Tooltip("Autoscroll max velocity (Deck Editor)")]
        public float DeckEditorAutoscrollMaxVelocity = 0.5f;
      /// <summary>
      /// Each rarity plate and pip array is sized from CardRarity.Count and indexed by rarity.
      /// </summary>
      [Tooltip("Count plates for each rarity")]
        public Sprite[] rarityCountPlates = new Sprite[(int)CardRarity.Count];
      [Tooltip("Count plates for each rarity that are small")]
        public Sprite[] rarityCountPlatesSmall = new Sprite[(int)CardRarity.Count];
      [Tooltip("Count full pips for each rarity")]
        public Sprite[] rarityCountFullPip = new Sprite[(int)CardRarity.Count];
      [Tooltip("Count empty pips for each rarity")]
        public Sprite[] rarityCountEmptyPip = new Sprite[(int)CardRarity.Count];
      [Tooltip("Lock plates for each rarity")]
        public Sprite[] rarityLockPlates = new Sprite[(int)CardRarity.Count];
        public float EditorDanglyScaler = 3f;
      /// <summary>
      /// The artist name is scaled 0.15 in editor scenes and 0.04 in combat.
      /// </summary>
      [Tooltip("Gallery artist name scale when in editor scenes.")]
      public Vector3 GalleryEditorSceneArtistNameScale = new Vector3(0.15f, 0.15f, 1.0f);
      [Tooltip("Gallery artist name scale when in combat scene.")]
      public Vector3 GalleryCombatSceneArtistNameScale = new Vector3(0.04f, 0.04f, 1.0f);

      [Tooltip("Aspect ratio for deck art")]
        public float DeckArtAspectRatio = (1f);
      [Tooltip("Card type icons")]
        public Sprite[] CardTypeIcons = new Sprite[(int)CardType.NumCardTypes];

      [Header("Controls")]
        [Tooltip("Direction pad sensitivity on X")]
        public float DPadSensitivityX = 10.0f;
        [Tooltip("Direction pad sensitivity on Y")]
        public float DPadSensitivityY = 10.0f;
        [Tooltip("Left stick sensitivity on X")]
        public float LeftStickSensitivityX = 8.0f;
        [Tooltip("Left stick sensitivity on Y")]
        public float LeftStickSensitivityY = 8.0f;
        [Tooltip("Left stick deadzone")]
        public float LeftStickDeadZone = 0.25f;
        [Tooltip("Controller L/R trigger sensitivity")]
        public float LRTriggerSensitivity = 0.4f;
        [Tooltip("Deck Editor Left stick Vertical deadzone")]
        public float DeckEditorLeftStickDeadZoneY = 0.75f;
        [Tooltip("Add/Remove Card Anim Popup Z")]
        public float DeckEditorAddRemoveCardPopupZ = -1f;
        [Tooltip("Add/Remove Card Anim Speed Popup")]
        public float DeckEditorAddRemoveCardAnim0 = 0.09f;
        [Tooltip("Add/Remove Card Anim Speed")]
        public float DeckEditorAddRemoveCardAnim1 = 0.3f;
        [Tooltip("Coasting velocity threshold")]
        public float CoastingVelocityThreshold = 5;
        /// <summary>
        /// The tooltip gives the valid range as 0 to 90 degrees. The default is 30.
        /// </summary>
        [Tooltip("The allowed angle of a drag that will be interpreted as a scroll event. This only applies if there is a different interpretation for dragging the other direction, e.g. vertical drag to scroll, horizontal drag to drag a card out of the scroll view. Range (0, 90) in degrees.")]
        public float DragScrollViewAngle = 30;

      [Header("Tooltips")]
      [Tooltip("Delay time in seconds before showing tooltips.")]
      public float TooltipDelay = 0.5f;
      [Tooltip("Delay time in seconds before showing secondary tooltips, e.g. tooltips for card mini-zoom.")]
      public float SecondaryTooltipDelay = .5f;

      [Header("Marquee")]
        public float MarqueeTextAlpha = 0.75f;
        public Color MarqueeBeginTurnColor = Color.white;
        public Color MarqueeHintColor = Color.white;
        public Color MarqueeErrorColor = Color.red;

        /// <summary>
        /// With defaults the screen stays black 0.1 s and then fades in over 0.4 s, so the scene is
        /// fully visible 0.5 s after the fade starts.
        /// </summary>
        [Tooltip("Time to stay on black before fade in to scene")]
        public float SceneFadeInDelay = 0.1f;
        [Tooltip("Fade in to scene time")]
        public float SceneFadeInTime = 0.4f;
        [Tooltip("Fade out scene time")]
        public float SceneFadeOutTime = 1.0f;
        [Tooltip("How long to display each loading tip")]
        public float LoadingTipDisplaySeconds = 10;
        /// <summary>
        /// The highlight colour is (0, 128, 255) and the lowlight colour is (230, 115, 0).
        /// </summary>
        [Tooltip("Color to highlight important value in UI text, e.g. prospective coin rewards with bonus pool.")]
        public Color32 UiCostHighlightColor = new Color32(0, 128, 255, 255);
        [Tooltip("Color to lowlight important value in UI text, e.g. prospective coin rewards without bonus pool.")]
        public Color32 UiCostLowlightColor = new Color32(230, 115, 0, 255);

      [Header("Ranked")]
        [Tooltip("Text color for rank tiers")]
        public Color[] RankTextColor = new Color[5];
    }

    /// <summary>
    /// The prefabs and uiData sections are filled in the inspector. The UiData shortcut and the
    /// lookup methods read uiData without a null check.
    /// </summary>
    public Prefabs prefabs;
      public UIData uiData;

    /// <summary>
    /// Static shortcut through Instance. Code that runs before the singleton exists cannot use it.
    /// </summary>
    public static UIData UiData { get { return Instance.uiData; } }

    /// <summary>
    /// When an instance exists, GetMaxCountInDeckByRarity reads its deck limits from gameData
    /// instead of the static table.
    /// </summary>
    public GameData gameData;
    public WorldData worldData;

    /// <summary>
    /// Platforms returns this same list object, so changes made through the static property change
    /// this instance's list.
    /// </summary>
    public List<PlatformResources> platformResources = new List<PlatformResources>();

    /// <summary>
    /// The key is the set, rarity and colour triple. It is filled only in Awake and read by
    /// GetWildBlankMaterial.
    /// </summary>
    private Dictionary<STuple<CardSet, CardRarity, ManaType>, Material> wildBlanks =
    	new Dictionary<STuple<CardSet, CardRarity, ManaType>, Material>();

    /// <summary>
    /// Initialisation runs only when the base singleton Awake reports success, so the wild blank
    /// table is filled at most once per surviving instance; a duplicate that the base rejects never
    /// touches the dictionary.
    /// </summary>
    public override bool Awake()
    {
      // A false result from the base Awake means initialisation is skipped and false is passed
      // back to the caller.
      if (!base.Awake())
        return false;

      // Must run after base.Awake, because initializeWildBlanks reads the static UiData, which
      // goes through Instance.
      initializeWildBlanks();

      // Reached only after the wild blank table has been filled.
      return true;
    }

    public static void Backup(object database, string filename, uint checksum)
    {
      // no-op
    }

    public void WriteResource()
    {
    }

    /// <summary>
    /// Works both with and without a live instance. At runtime the limit comes from gameData; when
    /// no instance exists it falls back to the static table at the bottom of this class. Either way
    /// the rarity is used directly as an array index, so a rarity beyond the array length throws
    /// IndexOutOfRangeException. With the static table, for example, index 0 gives 4 copies and
    /// index 3 gives 1.
    /// </summary>
    public static uint GetMaxCountInDeckByRarity(CardRarity rarity)
    {
      // When the instance exists, the static table is not read at all, even if its values differ
      // from gameData's.
      if (GameDatabase.IsInstantiated)
        return Instance.gameData.MaxCountInDeckByRarity[(int)rarity];
      else
        return GameDatabase.maxCountInDeckByRarity[(int)rarity]; // editor
    }

    /// <summary>
    /// Only the core set is registered, so GetWildBlankMaterial for any other set always reports a
    /// missing material and returns null. The WildBlankCoreMythic array is stored under
    /// CardRarity.Epic, so lookups must use Epic to reach those materials.
    /// </summary>
    private void initializeWildBlanks()
    {
      // The four calls use distinct rarity keys, so their order does not matter. Full arrays would
      // register four times ManaType.Count materials.
      initializeWildBlanks(CardSet.Core, CardRarity.Common, UiData.WildBlankCoreCommon);
      initializeWildBlanks(CardSet.Core, CardRarity.Uncommon, UiData.WildBlankCoreUncommon);
      initializeWildBlanks(CardSet.Core, CardRarity.Rare, UiData.WildBlankCoreRare);
      initializeWildBlanks(CardSet.Core, CardRarity.Epic, UiData.WildBlankCoreMythic);
    }

    /// <summary>
    /// Registers one material per colour for a single set and rarity; the array index is cast
    /// straight to ManaType, so byColor must be in ManaType order. A null array is reported through
    /// XDebug.Verify and skipped, as is any null slot, so a missing colour shows up later as a
    /// failed lookup rather than here. Dictionary.Add throws on a duplicate key, so calling this
    /// twice for the same set and rarity (for example if Awake ran initialisation again) would fail
    /// on the first colour.
    /// </summary>
    private void initializeWildBlanks(CardSet set, CardRarity rarity, Material[] byColor)
    {
      // XDebug.Verify returns the condition it is given, which is why it can sit directly in the
      // if.
      if (!XDebug.Verify(byColor != null))
        return;

      // The loop follows the array's own length, so the colours registered match the inspector
      // array size, not ManaType.Count.
      for (int c = 0; c < byColor.Length; ++c)
      {
        // A null slot is skipped, so GetWildBlankMaterial later reports that colour as missing.
        if (XDebug.Verify(byColor[c] != null))
          wildBlanks.Add(new STuple<CardSet, CardRarity, ManaType>(set, rarity, (ManaType)c), byColor[c]);
      }
    }

    /// <summary>
    /// Returns null when the set, rarity and colour triple was never registered, after reporting
    /// the failure through XDebug.Verify, so callers must handle a null material. Because only
    /// registered, non-null entries exist, a hit is never null.
    /// </summary>
    public Material GetWildBlankMaterial(CardSet set, CardRarity rarity, ManaType color)
    {
      // On a miss, TryGetValue also sets the out value to null, so the null initialiser matches
      // what a miss returns.
      Material material = null;

      // TryGetValue runs inside the Verify argument, so the lookup itself always happens; only the
      // reporting depends on the result.
      XDebug.Verify(wildBlanks.TryGetValue(new STuple<CardSet, CardRarity, ManaType>(set, rarity, color), out material),
    		string.Format("Missing wild blank material for set={0};  rarity={1};  color={2}", set, rarity, color)
      );

      return material;
    }

    /// <summary>
    /// Every booster item maps to the first pack sprite, and every other item returns null, so
    /// callers need a fallback for non-booster items. PackSprites must have at least one entry, or
    /// indexing 0 throws.
    /// </summary>
    public Sprite GetSpriteFromItemGuid(GUID itemGuid)
    {
      // Only the booster check decides the result. The item GUID is not used to choose among
      // several pack sprites.
      if (Item.IsBooster(itemGuid))
        return UiData.PackSprites[0];

      return null;
    }

    /// <summary>
    /// The set and colour are ignored: the icon depends only on rarity, taken from WildCoreSprites
    /// in rarity order. A null array or an out-of-range rarity is reported through XDebug.Verify
    /// and returns null instead of throwing.
    /// </summary>
    public Sprite GetWildCardIcon(CardSet set, CardRarity rarity, ManaType color = default)
    {
      // The rarity enum value is used directly as the array position. For example, Rare maps to
      // its underlying integer.
      int rarityIndex = (int)rarity;
      // This reads through the static UiData, so it needs the singleton instance to exist.
      var icons = UiData.WildCoreSprites;

      // Both bounds are checked. With a four-entry array, index 2 returns icons[2], while index 5
      // or a negative index fails the check.
      if (XDebug.Verify(icons != null && rarityIndex >= 0 && rarityIndex < icons.Length))
        return icons[rarityIndex];

      // This path is reached after Verify has reported a null array or a rarity outside the array.
      return null;
    }

    // Editor only. Stored here in editor so changing these values doesn't require code changes.
    static uint[] maxCountInDeckByRarity = { 4, 3, 2, 1 };
  }
}

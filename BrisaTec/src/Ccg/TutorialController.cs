/*
 * Runs the scripted and contextual tutorials of a card match. Init builds a list of turn-gated
 * steps for the current story mission or puzzle. Update starts the first step whose condition
 * holds once no modal is open and the turn has begun, and locks end turn as it does. Each step
 * chains through one shared character dialog, hint bubbles, animated helpers and popups, and waits
 * on the player by registering one-shot actions that the static On* callbacks fire from gameplay
 * code. While a tutorial runs, LockoutHelper flags drive the static Can* gates so only the
 * expected action is allowed, and EndCurrentTutorial tears everything down and clears
 * currentTutorial so Update can start the next step.
 */
using BrisaTec.Util;
using Caldavo;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Scene singleton that holds both the scripted per-mission steps and the contextual hints.
    /// Every static entry point reaches it through Instance and first checks that it exists. When
    /// no controller is in the scene, those calls do nothing, return false, or allow every action.
    /// </summary>
    public class TutorialController : SceneSingleton<TutorialController>
    {
        /// <summary>
        /// Card identities that individual steps look for in hand or on the board. When the named
        /// card is absent, a step either falls back to another card of the same type or skips its
        /// lesson, as that step's own checks decide.
        /// </summary>
        public static readonly GUID MinitaurCardGuid = new GUID(71156249580506694ul);
        public static readonly GUID ForlornSpiritCardGuid = new GUID(560685073740385621ul);
        public static readonly GUID MelpomeneMuseCardGuid = new GUID(929189124613062323ul);
        public static readonly GUID StoneMotherCardGuid = new GUID(807180978756029077ul);
        public static readonly GUID ShadowTrapezeCardGuid = new GUID(522268443829171608ul);
        public static readonly GUID GreaseMonkeyCardGuid = new GUID(80210880438279823ul);
        public static readonly GUID ValkyrieToughCardGuid = new GUID(729796096687527279ul);

        public const float HelperCardAlpha = 0.65f;
        /// <summary>
        /// When above zero, each dialog segment also advances by itself after this many seconds, or
        /// after the voice length plus one second if that is longer. At 0, segments move on only by
        /// click or, when clicking is off, after DefaultClickActionDelay.
        /// </summary>
        public float AutoAdvanceTextDelay = 0f;

        /// <summary>
        /// Helper animation timing in seconds: the first animation plays after 1.5 s and then
        /// repeats every 5 s. The burn, attack and cast helpers all use this pair, and the embers
        /// hint in the third Story001 round reuses the first value as its show delay.
        /// </summary>
        public const float HelperAnimationInitialDelay = 1.5f;
        public const float HelperAnimationCycleDelay = 5f;

        /// <summary>
        /// Seconds a dialog swallows clicks before its advance indicator appears. It is also the
        /// fallback advance time for a segment that has neither a click action nor a timer, and the
        /// show delay of several hints.
        /// </summary>
        private const float DefaultClickActionDelay = 2f;

        /// <summary>
        /// Prefabs cloned at run time: the two hint styles (the muted one is chosen by the greyed
        /// flag), the popup, the four helper kinds and the character dialog. Init verifies every
        /// one of them and deactivates the controller if any is unset.
        /// </summary>
        public LerpToggleCanvasGroup TutorialInfoHintMutedPrefab;
        public LerpToggleCanvasGroup TutorialInfoHintPrefab;
        public LerpToggleCanvasGroup TutorialPopupPrefab;
        public TutorialHelperAttack AttackHelperPrefab;
        public TutorialHelperAttackArrows AttackArrowsHelperPrefab;
        public TutorialHelperBurn BurnHelperPrefab;
        public TutorialHelperCastCard CastHelperPrefab;
        public CharacterDialog CharacterDialogPrefab;

        /// <summary>
        /// Parent and coordinate space of every hint bubble and of the popup. getTutorialHintOffset
        /// converts world positions into this rectangle's local space so bubbles can be placed by
        /// anchoredPosition.
        /// </summary>
        public RectTransform TutorialArea;
        /// <summary>
        /// Parent of all helper instances. Start switches on the canvas above it so the helpers
        /// render.
        /// </summary>
        public RectTransform TutorialBurnTarget;

        /// <summary>
        /// Anchors that the single character dialog is reparented between by changeDialogParent.
        /// Steps pick top, center or bottom before showing their text.
        /// </summary>
        public RectTransform TopDialog;
        public RectTransform CenterDialog;
        public RectTransform BottomDialog;

        /// <summary>
        /// Portraits set on the dialog by changeDialogParent. The Story004 and Story010 steps use
        /// the second one, and every other step uses the first.
        /// </summary>
        public Texture2D PercyPortrait;
        public Texture2D IngridPortrait;

        /// <summary>
        /// The one dialog instance, created by Init under TopDialog and reused by every step. Its
        /// Shown flag decides three things: whether text is replaced or shown fresh, whether
        /// EndCurrentTutorial waits for a hide, and whether HandleCardDropError intercepts drops.
        /// </summary>
        private CharacterDialog CurrentDialog;

        /// <summary>
        /// Live helper instances, at most one of each kind. Every Show*Helper destroys the previous
        /// one first, HideHelper only flags a helper hidden, and EndCurrentTutorial destroys all
        /// four.
        /// </summary>
        private TutorialHelperAttack AttackHelper;
        private TutorialHelperAttackArrows AttackArrowsHelper;
        private TutorialHelperBurn BurnHelper;
        private TutorialHelperCastCard CastHelper;

        /// <summary>
        /// Color that ConvertToRichText uses for highlighted runs. It starts as
        /// DefaultTextHighlightColor and can be set per instance.
        /// </summary>
        public Color TextHighlightColor = DefaultTextHighlightColor;

        /// <summary>
        /// Hints owned by the running step; HideAllTutorialHintInfos fades and destroys each one.
        /// Hints made by ShowTutorialHintInfoAutoHide, or taken straight from
        /// createTutorialHintInfo, are never added here and clean themselves up.
        /// </summary>
        private List<LerpToggleCanvasGroup> TutorialInfoHints = new List<LerpToggleCanvasGroup>();

        /// <summary>
        /// Extra distance, in TutorialArea units, between a bubble's edge and the point its arrow
        /// indicates.
        /// </summary>
        private const float TutorialInfoHintArrowOffset = 100;

        /// <summary>
        /// Created on the first ShowTutorialPopup call and kept for reuse. HideTutorialPopup only
        /// fades it out.
        /// </summary>
        private LerpToggleCanvasGroup TutorialPopup;

        /// <summary>
        /// The coroutine playing the current voice sequence, and the handle of the clip it is
        /// playing. stopVoiceSequence stops the coroutine and fades the clip over 0.2 s.
        /// </summary>
        private Coroutine tutorialVoicePlayer;
        private MHandle tutorialVoiceHandle;

        /// <summary>
        /// Action restrictions for the tutorial player, assigned only by Init on a valid live game.
        /// Because the type is a struct, every lock and unlock call goes straight through this
        /// field.
        /// </summary>
        private LockoutHelper Lockouts;

        /// <summary>
        /// State of the numbered wrong-action messages: the resolved key including its prefix, its
        /// format arguments, and the index of the next line TryAdvanceAttemptFailText will show.
        /// </summary>
        private string lockoutAttemptFailTextKey;
        private string[] lockoutAttemptFailTextKeyArgs;
        private int lockoutAttemptFailTextCounter;

        /// <summary>
        /// The pending timer of the helper animation chain. It is started by
        /// startHelperAnimationCycle and stopped by stopHelperAnimationCycle or by a new cycle.
        /// </summary>
        private Coroutine HelperAnimationCycler;

        /// <summary>
        /// One queued tutorial: Update polls canStartAction each frame and runs startAction once,
        /// on the first entry that returns true. Contextual tutorials build one with a null
        /// startAction only to mark a tutorial as running.
        /// </summary>
        private class TutorialInfo
        {
            public Action startAction;
            public Func<bool> canStartAction;
        }

        /// <summary>
        /// Entries waiting to start in this match, in priority order. Update removes an entry when
        /// it starts, and the open-ended Story002 and Story007 steps add themselves back.
        /// </summary>
        private List<TutorialInfo> Tutorials = new List<TutorialInfo>();

        /// <summary>
        /// Voice asset names for each text key, comma-separated and played in order; an empty value
        /// means no voice. Keys carry the prefix of the resolved text, and playVoiceSequence tries
        /// the key plus its segment number first. For example, segment 1 of Tutorial_BurnCard_Intro
        /// finds the Tutorial_BurnCard_Intro1 entry. Text resolved with a survey prefix finds no
        /// entry here and plays silently.
        /// </summary>
        private Dictionary<string, string> tableVoiceLookup = new Dictionary<string, string>()
        {
            { "Tutorial_Hint_Deckout", "Tut_87_Percy_WatchOut" },
            { "Tutorial_Hint_BurnCard", "" },
            { "Tutorial_Hint_ManaCount", "" },
            { "Tutorial_Hint_ManaGems", "" },
            { "Tutorial_Hint_ManaRefresh", "" },
            { "Tutorial_Hint_Lanes", "" },
            { "Tutorial_Hint_EndTurn", "" },
            { "Tutorial_Hint_CreatureSummoningSickness", "" },
            { "Tutorial_Hint_CreatureAttackReady", "" },
            { "Tutorial_Hint_CreatureAttackPlayer", "" },
            { "Tutorial_Hint_EnemyPlayerHealth", "" },
            { "Tutorial_Hint_PlayableCardsInHand", "" },
            { "Tutorial_Hint_AwakenAbility", "" },
            { "Tutorial_Hint_Attacker", "" },
            { "Tutorial_Hint_Blocker", "" },
            { "Tutorial_Hint_IgnitionCreatureHealth", "" },
            { "Tutorial_Hint_CreatureStrength", "" },
            { "Tutorial_Hint_CreatureHealth", "" },
            { "Tutorial_Hint_Move", "" },
            { "Tutorial_Hint_BurntCardDrawn", "" },
            { "Tutorial_Hint_MultiColorGems", "" },
            { "Tutorial_Hint_CardBurnGem", "" },
            { "Tutorial_Hint_CardCost", "" },
            { "Tutorial_Hint_Burn_Embers", "" },

            { "Tutorial_Story001_Intro", "" },
            { "Tutorial_BurnCard_Intro", "" },
            { "Tutorial_BurnCard_Intro1", "Tut_01_Percy_TheFirst,Tut_02_Percy_BurningA,Tut_03_Percy_ManaAnd" },
            { "Tutorial_BurnCard_CardBurned", "Tut_04_Percy_AlrightThat,Tut_05_Percy_NowLets" },
            { "Tutorial_BurnCard_AttemptFail0", "Tut_06_Percy_IDont" },
            { "Tutorial_BurnCard_AttemptFail1", "Tut_07_Percy_TheChloe" },
            { "Tutorial_BurnCard_AttemptFail2", "Tut_08_Percy_ThisText,Tut_09_Percy_TrustMe" },
            { "Tutorial_Summon_Intro", "Tut_10_Percy_StartBy" },
            { "Tutorial_Summon_SummonAttemptFail0", "Tut_11_Percy_IllGet" },
            { "Tutorial_Summon_SummonAttemptFail1", "Tut_12_Percy_HeyNow" },
            { "Tutorial_Summon_SummonAttemptFail2", "Tut_13_Percy_MinitaurFor" },
            { "Tutorial_Summon_Outro", "Tut_14_Percy_MostMinions" },
            { "Tutorial_Summon_Outro1", "Tut_15_Percy_ThatsA" },
            { "Tutorial_TurnTwo_Intro", "Tut_16_Percy_CardsAlways" },
            { "Tutorial_BurnCard2_Intro", "Tut_17_Percy_BurningCards,Tut_18_Percy_IShould" },
            { "Tutorial_BurnCard2_AttemptFail0", "Tut_19_Percy_YouKnow" },
            { "Tutorial_BurnCard2_AttemptFail1", "Tut_20_Percy_HavingOne" },
            { "Tutorial_Summon2_Intro", "Tut_21_Percy_AlrightNow" },
            { "Tutorial_Summon2_Intro1", "Tut_22_Percy_DragThe" },
            { "Tutorial_Summon2_SummonAttemptFail0", "Tut_23_Percy_ThatForlorn" },
            { "Tutorial_Summon2_SummonAttemptFail1", "Tut_24_Percy_YoureBringing" },
            { "Tutorial_Attack_Intro", "Tut_25_Percy_ItLooks" },
            { "Tutorial_Attack_Threaten", "Tut_26_Percy_MinionsThreaten" },
            { "Tutorial_Attack_Attack", "Tut_27_Percy_TellThe" },
            { "Tutorial_Attack_AttemptFail0", "Tut_28_Percy_WhatAre" },
            { "Tutorial_Attack_AttemptFail1", "Tut_29_Percy_DragThat" },
            { "Tutorial_Attack_AttemptFail2", "Tut_30_Percy_YoullBe" },
            { "Tutorial_TurnTwo_Outro", "Tut_31_Percy_NiceA" },
            { "Tutorial_TurnThree_Intro", "Tut_32_Percy_HePlayed,Tut_33_Percy_INeed" },
            { "Tutorial_Cast_Intro", "Tut_34_Percy_ICould" },
            { "Tutorial_Cast_AttemptFail0", "Tut_35_Percy_WereBurnin" },
            { "Tutorial_Cast_AttemptFail1", "Tut_36_Percy_SingsYou" },
            { "Tutorial_Attack2_Intro", "Tut_37_Percy_NothingStands" },
            { "Tutorial_Attack2_Next", "Tut_38_Percy_YesKeep" },
            { "Tutorial_Burn3_Intro", "Tut_39_Percy_OopsI" },
            { "Tutorial_Burn3_Outro", "Tut_40_Percy_FinishOff" },

            { "Tutorial_Story002_Intro", "Tut_41_Percy_UseYour" },
            { "Tutorial_Game2_BurnA", "Tut_42_Percy_JustLike,Tut_43_Percy_CardsI" },
            { "Tutorial_Hint_Game2_BurnA", "Tut_44_Percy_BurnA" },
            { "Tutorial_Game2_Burn_AttemptFail0", "Tut_45_Percy_ReallyBurning" },
            { "Tutorial_Game2_Burn_AttemptFail1", "Tut_46_Percy_TheFail" },
            { "Tutorial_Game2_SummonA", "Tut_47_Percy_ThatStrigoi" },
            { "Tutorial_Game2_SummonB", "Tut_47b_Percy_INeed,Tut_48_Percy_SummonA" },
            { "Tutorial_Game2_Summon_AttemptFail0", "Tut_49_Percy_StepOne" },
            { "Tutorial_Game2_Summon_AttemptFail1", "Tut_50_Percy_MyBoss" },
            { "Tutorial_Game2_Summon_WrongLane", "Tut_51_Percy_UmThe" },
            { "Tutorial_Hint_Game2_AttackBlocked", "Tut_52_Percy_WhenThe" },
            { "Tutorial_Hint_Game2_AttackNotBlocked", "Tut_53_Percy_ThatStrigoi" },
            { "Tutorial_Game2_EndTurnBeforeBurn", "Tut_54_Percy_IMight" },
            { "Tutorial_Game2_EndTurnBeforePlayBlockerMinion", "Tut_55_Percy_MaybeI" },
            { "Tutorial_Game2_EndTurnBeforePlayMinion", "Tut_56_Percy_ImNot" },
            { "Tutorial_Hint_Game2_MultiBlocker", "Tut_57_Percy_WhenA" },
            { "Tutorial_Game2_MultiBlocker", "Tut_58_Percy_MyMinion" },
            { "Tutorial_Game2_EndTurnBeforeAttackMultiBlockers", "Tut_59_Percy_IfYou" },
            { "Tutorial_Game2_Lurker", "Tut_60_Percy_ThatScruffy" },
            { "Tutorial_Hint_Game2_Lurker", "Tut_61_Percy_MinionsMust" },
            { "Tutorial_Game2_Outro", "" },

            { "Tutorial_Game3_Zoom", "Tut_63_Percy_DidYou" },
            { "Tutorial_Hint_Zoom", "" },
            { "Tutorial_Hint_ZoomTouch", "" },
            { "Tutorial_Hint_DemiseAbility", "Tut_64_Percy_DemiseAbilities" },
            { "Tutorial_Game3_Defender", "Tut_65_Percy_ThatStone" },
            { "Tutorial_Hint_Game3_Defender", "Tut_66_Percy_MinionsWith" },
            { "Tutorial_Game3_LaneEnchantment", "Tut_67_Percy_IShould" },
            { "Tutorial_Hint_Game3_LaneEnchantment", "Tut_68_Percy_LaneEnchantments" },
            { "Tutorial_Game3_LaneEnchantmentCast", "Tut_69_Percy_UseThe" },
            { "Tutorial_Game3_LaneEnchantmentCastStoneMother", "Tut_70_Percy_MinionsWith,Tut_71_Percy_YouCan" },
            { "Tutorial_Hint_Game3_LaneEnchantmentCast", "Tut_72_Percy_IfYou" },
            { "Tutorial_Game3_LaneEnchantment_AttemptFail0", "Tut_73_Percy_LaneEnchantments" },
            { "Tutorial_Game3_LaneEnchantment_AttemptFail1", "Tut_74_Percy_IfYou" },

            { "Tutorial_Game4_WoundedMinion", "Tut_75_Ingrid_MyValkyrie" },
            { "Tutorial_Hint_Game4_AbilityMinion", "Tut_76_Ingrid_YouCan" },
            { "Tutorial_Hint_Game4_AbilityCost", "Tut_77_Ingrid_SomeAbilities" },
            { "Tutorial_Hint_Game4_WoundedMinion", "Tut_78_Ingrid_TargetThe" },
            { "Tutorial_Game4_HealedMinion", "Tut_79_Ingrid_NowThat" },

            { "Tutorial_Game7_Intro", "Tut_80_Percy_ThisLittle" },

            { "Tutorial_Story008_Intro", "Tut_81_Percy_PowersAre" },
            { "Tutorial_Power", "Tut_82_Percy_ThatMana" },
            { "Tutorial_Hint_Power", "Tut_88_Percy_PowersCan" },

            { "Tutorial_Story010_Intro", "Tut_83_Ingrid_PathsAre" },
            { "Tutorial_Path", "Tut_84_Ingrid_EveryBattle" },
            { "Tutorial_Hint_Path", "Tut_85_Ingrid_PathsProvide" },
            { "Tutorial_Hint_PathZoom", "Tut_86_Ingrid_YouCan" }
        };

        /// <summary>
        /// Contextual hints stay off while a scripted tutorial runs, while the card wheel is open,
        /// and in puzzle or demo matches.
        /// </summary>
        public static bool AllowHints => 
            !IsTutorialActive() &&
            !(GameController.IsInstantiated && GameController.Instance.CardWheel != null && GameController.Instance.CardWheel.IsActive) &&
            !(GameController.IsInstantiated && (GameController.Instance.MatchType == MatchType.Puzzle || GameController.Instance.MatchType == MatchType.Demo));

        /// <summary>
        /// Creates a hint and adds it to TutorialInfoHints, so HideAllTutorialHintInfos and
        /// EndCurrentTutorial remove it. Callers can also toggle the returned bubble directly, as
        /// the wounded-minion coroutine does.
        /// </summary>
        private LerpToggleCanvasGroup ShowTutorialHintInfo(string text, Vector2 offset, TutorialHintInfoArrow arrowDir, bool greyed = false, float delay = 0f)
        {
            LerpToggleCanvasGroup tip = createTutorialHintInfo(text, offset, arrowDir, greyed, delay);
            TutorialInfoHints.Add(tip);
            return tip;
        }

        /// <summary>
        /// Shows a hint that fades out by itself. For example, delay 0 and hideDelay 6 show it at
        /// once and start fading it at 6 s. The deck-tracker and multicolor-gem hints use this.
        /// </summary>
        private void ShowTutorialHintInfoAutoHide(string text, Vector2 offset, TutorialHintInfoArrow arrowDir, float hideDelay, bool greyed = false, float delay = 0f)
        {
            LerpToggleCanvasGroup infoHint = createTutorialHintInfo(text, offset, arrowDir, greyed, delay);
            // The hide timer is scheduled on the hint itself, so destroying the hint early also
            // cancels it; the hint is not added to TutorialInfoHints and so survives
            // HideAllTutorialHintInfos.
            MonoBehaviourUtil.DoAfterDelay(infoHint, delay + hideDelay, () =>
            {
                // use variable instead of infoHint directly for lambda closure trickery to work right
                LerpToggleCanvasGroup tip = infoHint;
                // The fade's completion callback destroys the bubble, so it disappears only after
                // it has faded out.
                infoHint.SetIsOnWithComplete(false, (s, a) => MonoBehaviourUtil.SafeDestroyGameObject(ref tip));
            });
        }

        /// <summary>
        /// The hint is removed from the list first, so calling this on an untracked hint still
        /// hides and destroys it; List.Remove simply returns false in that case.
        /// </summary>
        private void HideTutorialHintInfo(LerpToggleCanvasGroup infoHint)
        {
            TutorialInfoHints.Remove(infoHint);
            // A hint still hidden (for example waiting on its show delay) is destroyed at once,
            // since a fade-out to off would not complete.
            if (infoHint.IsOn)
            {
                infoHint.SetIsOnWithComplete(false, (s, a) => MonoBehaviourUtil.SafeDestroyGameObject(ref infoHint));
            }
            else
            {
                MonoBehaviourUtil.SafeDestroyGameObject(ref infoHint);
            }
        }

        /// <summary>
        /// Every tracked hint is faded or destroyed, including bubbles still waiting on their show
        /// delay.
        /// </summary>
        private void HideAllTutorialHintInfos()
        {
            // Iterates a copy because HideTutorialHintInfo removes entries from TutorialInfoHints.
            foreach (var tip in new List<LerpToggleCanvasGroup>(TutorialInfoHints))
            {
                HideTutorialHintInfo(tip);
            }
        }

        /// <summary>
        /// Turns a world transform into an anchored position in TutorialArea. The transform is
        /// projected to the screen through the canvas camera, mapped into TutorialArea's local
        /// space, and then shifted by the given offset in the same units.
        /// </summary>
        private Vector2 getTutorialHintOffset(Transform transform, Vector2 offset)
        {
            // If the canvas is missing, cam stays null and WorldToScreenPoint throws; Verify only
            // reports and does not stop execution.
            Camera cam = null;
            var canvas = GetComponentInParent<Canvas>();
            if (XDebug.Verify(canvas != null))
            {
                cam = canvas.worldCamera;
            }

            // The screen projection uses the camera the canvas renders with, so the world point
            // and the UI rectangle line up.
            Vector2 screenPoint = cam.WorldToScreenPoint(transform.position);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(TutorialArea, screenPoint, cam, out var localPoint);
            // The result is in TutorialArea's local space, since hints are instantiated under
            // TutorialArea and positioned by anchoredPosition.
            return localPoint + offset;
        }

        /// <summary>
        /// End-turn hint anchor: 20 units left of and 30 units above the button's projected
        /// position.
        /// </summary>
        private Vector2 getTutorialHintOffset_EndTurnButton()
        {
            return getTutorialHintOffset(TutorialPlayer.endTurnButton.transform, new Vector2(-20, 30));
        }

        /// <summary>
        /// Changes only the depth of an already placed hint and keeps its on-screen position. It is
        /// used for hints shown over a zoomed card.
        /// </summary>
        private void fixupTutorialHintOffsetZ(LerpToggleCanvasGroup hint, Transform transform, float zoffset)
        {
            Camera cam = null;
            var canvas = GetComponentInParent<Canvas>();
            if (XDebug.Verify(canvas != null))
            {
                cam = canvas.worldCamera;
            }

            if (XDebug.Verify(cam != null))
            {
                // Minimize Z distance of the hint with target lane's
                // so that this hint would be drawn on top.
                float zlane = cam.WorldToViewportPoint(transform.position).z;
                // The hint keeps its viewport x,y and is moved to the target's depth plus zoffset;
                // the negative offsets used give a slightly nearer depth so it draws in front.
                float zhint = zlane + zoffset;
                var tip = cam.WorldToViewportPoint(hint.transform.position);
                // Converting back through the viewport keeps x and y fixed on screen while the
                // depth changes.
                hint.transform.position = cam.ViewportToWorldPoint(new Vector3(tip.x, tip.y, zhint));
            }
        }

        /// <summary>
        /// Shows a hint pointing at a lane, adjusted near the board edges, and returns the tracked
        /// hint; muted selects the greyed prefab.
        /// </summary>
        private LerpToggleCanvasGroup ShowTutorialHintInfo_TargetLane(string text, Lane lane, Vector2 offset, TutorialHintInfoArrow arrowDir, bool muted = false)
        {
            // Near either end the hint would run off screen, so the arrow side is swapped and the
            // x offset mirrored once the lane is within two lanes of that end.
            lane.Player.GetLaneIndexes(out int laneA, out int laneB);

            // Alter position depending on end side (to avoid out-of-screen)
            if (arrowDir == TutorialHintInfoArrow.Left)
            {
                const int MinDistFromEnd = 2;
                // With lanes 0..8, a Left hint on lane 7 or 8 (index > 8-2) flips to Right.
                if (lane.Index > (laneB - MinDistFromEnd))
                {
                    offset.x *= -1.0f;
                    arrowDir = TutorialHintInfoArrow.Right;
                }
            }
            else if (arrowDir == TutorialHintInfoArrow.Right)
            {
                const int MinDistFromEnd = 2;
                // Mirror case: with lanes 0..8, a Right hint on lane 0 or 1 (index below 0+2)
                // flips to Left and its x offset is negated, so (-40, 0) becomes (40, 0).
                if (lane.Index < (laneA+MinDistFromEnd))
                {
                    offset.x *= -1.0f;
                    arrowDir = TutorialHintInfoArrow.Left;
                }
            }
            // The lane's own transform is projected, so the hint follows the lane wherever the
            // board is laid out.
            var hintOffset = getTutorialHintOffset(lane.transform, offset);
            return ShowTutorialHintInfo(text, hintOffset, arrowDir, muted, 0f);
        }

        /// <summary>
        /// Prepares this match's tutorials. It verifies the inspector references, creates the
        /// shared dialog and the lockouts, and fills Tutorials from the match type and mission. If
        /// any check fails, the controller deactivates itself, so the static callbacks and gates
        /// ignore it.
        /// </summary>
        public void Init()
        {
            // Lockouts is created only when every prefab and dialog anchor is assigned; the
            // controller disables itself otherwise so no unset reference is used.
            var bValid = GameController.IsGameValid && GameController.Instance.IsLive;
            // Each Verify reports its own missing reference, and the && chain stops at the first
            // failure.
            if (!(XDebug.Verify(CharacterDialogPrefab != null)
                && XDebug.Verify(TutorialInfoHintMutedPrefab != null)
                && XDebug.Verify(TutorialInfoHintPrefab != null)
                && XDebug.Verify(TutorialPopupPrefab != null)
                && XDebug.Verify(AttackHelperPrefab != null)
                && XDebug.Verify(AttackArrowsHelperPrefab != null)
                && XDebug.Verify(BurnHelperPrefab != null)
                && XDebug.Verify(CastHelperPrefab != null)
                && XDebug.Verify(TopDialog != null)
                && XDebug.Verify(CenterDialog != null)
                && XDebug.Verify(BottomDialog != null)))
            {
                bValid = false;
            }

            if (bValid)
            {
                // The lockouts are bound to the front player at this moment and refresh that
                // player's highlights.
                Lockouts = new LockoutHelper(TutorialPlayer);
                // The dialog starts under TopDialog; changeDialogParent moves it later.
                CurrentDialog = Instantiate(CharacterDialogPrefab, TopDialog);

                if (XDebug.Verify(CurrentDialog != null))
                {
                    // The dialog starts hidden; steps show it with ShowCharacterDialog after
                    // moving it to the right anchor.
                    CurrentDialog.gameObject.SetActive(false);

                    // Story missions map to fixed step lists by mission guid. A mission not listed
                    // here adds nothing, so no scripted tutorial ever starts in it.
                    if (GameController.Instance.MatchType == MatchType.Story)
                    {
                        if (GameController.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story001Guid)
                        {
                            // Each Story001 round has one chain. Every entry also requires the
                            // tutorial player's turn, so none starts during the opponent's turn of
                            // the same round.
                            Tutorials.Add(new TutorialInfo { startAction = TutorialStep_TurnOne_A, canStartAction = () => (TutorialPlayer.IsCurrentTurn && TurnCount == 1) });
                            Tutorials.Add(new TutorialInfo { startAction = TutorialStep_TurnTwo_A, canStartAction = () => (TutorialPlayer.IsCurrentTurn && TurnCount == 2) });
                            Tutorials.Add(new TutorialInfo { startAction = TutorialStep_TurnThree_A, canStartAction = () => (TutorialPlayer.IsCurrentTurn && TurnCount == 3) });
                            // These two missions return early while the later ones fall through;
                            // nothing follows the if chain inside this block, so the effect is the
                            // same.
                            return;
                        }
                        else if (GameController.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story002Guid)
                        {
                            // The opponent-turn entries for rounds 2 and 3 sit beside the player's
                            // entries. Each condition also checks whose turn it is, so only one
                            // entry of a round's pair can match at a time. The round-4 entry
                            // matches every later round and re-queues itself from its EndTurn
                            // action.
                            Tutorials.Add(new TutorialInfo { startAction = TutorialGameTwo_TurnOne_A, canStartAction = () => (TutorialPlayer.IsCurrentTurn && TurnCount == 1) });
                            Tutorials.Add(new TutorialInfo { startAction = TutorialGameTwo_OpponentTurnTwo_A, canStartAction = () => (OpponentPlayer.IsCurrentTurn && TurnCount == 2) });
                            Tutorials.Add(new TutorialInfo { startAction = TutorialGameTwo_TurnTwo_A, canStartAction = () => (TutorialPlayer.IsCurrentTurn && TurnCount == 2) });
                            Tutorials.Add(new TutorialInfo { startAction = TutorialGameTwo_OpponentTurnThree_A, canStartAction = () => (OpponentPlayer.IsCurrentTurn && TurnCount == 3) });
                            Tutorials.Add(new TutorialInfo { startAction = TutorialGameTwo_TurnThree_A, canStartAction = () => (TutorialPlayer.IsCurrentTurn && TurnCount == 3) });
                            Tutorials.Add(new TutorialInfo { startAction = TutorialGameTwo_TurnFourOrGreater_A, canStartAction = () => (TutorialPlayer.IsCurrentTurn && TurnCount >= 4) });
                            return;
                        }
                        else if (GameController.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story003Guid)
                        {
                            // Story003 has no round-2 entry; rounds 1, 3 and 4 each teach one
                            // thing.
                            Tutorials.Add(new TutorialInfo { startAction = TutorialGameThree_TurnOne_A, canStartAction = () => (TutorialPlayer.IsCurrentTurn && TurnCount == 1) });
                            Tutorials.Add(new TutorialInfo { startAction = TutorialGameThree_TurnThree_A, canStartAction = () => (TutorialPlayer.IsCurrentTurn && TurnCount == 3) });
                            Tutorials.Add(new TutorialInfo { startAction = TutorialGameThree_TurnFour_A, canStartAction = () => (TutorialPlayer.IsCurrentTurn && TurnCount == 4) });
                        }
                        else if (GameController.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story004Guid)
                        {
                            Tutorials.Add(new TutorialInfo { startAction = TutorialGameFour_TurnOne_A, canStartAction = () => (TutorialPlayer.IsCurrentTurn && TurnCount == 1) });

                        }
                        else if (GameController.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story005Guid)
                        {
                            Tutorials.Add(new TutorialInfo { startAction = TutorialGameFive_TurnThree_A, canStartAction = () => (TutorialPlayer.IsCurrentTurn && TurnCount == 3) });
                        }
                        else if (GameController.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story007Guid)
                        {
                            // The second entry matches any round from 2 on and re-adds itself at
                            // end turn until the gem condition is met.
                            Tutorials.Add(new TutorialInfo { startAction = TutorialGameSeven_TurnOne_A, canStartAction = () => (TutorialPlayer.IsCurrentTurn && TurnCount == 1) });
                            Tutorials.Add(new TutorialInfo { startAction = TutorialGameSeven_TurnTwoOrGreater_A, canStartAction = () => (TutorialPlayer.IsCurrentTurn && TurnCount >= 2) });
                        }
                        else if (GameController.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story008Guid)
                        {
                            Tutorials.Add(new TutorialInfo { startAction = TutorialGameEight_TurnOne_A, canStartAction = () => (TutorialPlayer.IsCurrentTurn && TurnCount == 1) });
                        }
                        else if (GameController.Instance.SGame.GameSetup.MissionGuid == MissionDatabase.Story010Guid)
                        {
                            Tutorials.Add(new TutorialInfo { startAction = TutorialGameTen_TurnOne_A, canStartAction = () => (TutorialPlayer.IsCurrentTurn && TurnCount == 1) });
                        }
                    }
                    else if (GameController.Instance.MatchType == MatchType.Puzzle && GameController.Instance.SGame != null && GameController.Instance.SGame.GameSetup != null && GameController.Instance.SGame.GameSetup.MissionGuid != GUID.Invalid)
                    {
                        // Puzzle guides start on the puzzle's own start turn, compared on the raw
                        // Turn value, not on TurnCount.
                        Tutorials.Add(new TutorialInfo { startAction = PuzzleStartAction, canStartAction = () => (TutorialPlayer.IsCurrentTurn && GameController.Instance.SGame.Turn == ClientController.Instance.PuzzleStartTurn) });
                    }
                }
                else
                {
                    // The dialog could not be created, so the controller switches itself off.
                    gameObject.SetActive(false);
                }
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Tears down the running tutorial and deactivates the object. After that, the On*
        /// callbacks, the Can* gates and the Show* entry points all treat the controller as absent.
        /// </summary>
        private void Stop()
        {
            EndCurrentTutorial();
            gameObject.SetActive(false);
        }

        private void Start()
        {
            // A missing burn target or canvas is only reported; the helpers would then have no
            // enabled canvas to render in.
            if (XDebug.Verify(TutorialBurnTarget != null))
            {
                // The burn target lives in its own canvas, which is switched on here so the
                // helpers parented under it render.
                var targetCanvas = MonoBehaviourUtil.GetComponentInParent<Canvas>(TutorialBurnTarget, false);
                if (XDebug.Verify(targetCanvas != null))
                {
                    // enable the canvas holding the burn target so that it renders
                    MonoBehaviourUtil.SetGameObjectActive(targetCanvas, true);
                }
            }
        }

        // Update is called once per frame
        private void Update()
        {
            // Nothing is polled while a tutorial runs. The next entry can start only after
            // EndCurrentTutorial clears currentTutorial.
            if (!isTutorialActive)
            {
                // This can theoretically begin a tutorial when the game is
                // starting and active, but tutorial sanity checks that it's
                // ok enough that we don't care.
                var isModalStateActive = !ModalStates.IsInstantiated || ModalStates.Instance.IsActive();
                // A tutorial never starts over an open modal or before the turn has begun, so
                // popups and dialogs do not clash with other UI.
                if (!isModalStateActive && GameController.Instance.HasTurnBegun)
                {
                    foreach (var tut in Tutorials)
                    {
                        // Tutorials is checked in insertion order, so when two entries could start
                        // on the same frame the one added first wins.
                        if (tut.canStartAction())
                        {
                            // currentTutorial is set before startAction so isTutorialActive is
                            // true while the step runs and Update cannot start a second tutorial.
                            currentTutorial = tut;

                            // Removing during the foreach is only valid because the loop breaks
                            // straight after; dropping the break would throw on the next MoveNext.
                            Tutorials.Remove(tut);

                            // Queued marquee messages are dropped as a step starts, leaving the
                            // screen to the tutorial.
                            GameController.Instance.marquee.CancelAll();

                            // End turn is locked before the step runs so the player cannot skip a
                            // step; each scripted step unlocks it when pressing end turn becomes
                            // the expected action.
                            Lockouts.LockEndTurn();

                            // The step runs synchronously. If it ends at once, for example because
                            // its card is missing, currentTutorial is cleared before Update
                            // returns, unless the dialog was shown and is still hiding.
                            currentTutorial.startAction();
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turn counts every player's turn, so with two players Turn 0 and 1 are both round 1 and
        /// Turn 2 is round 2 (2/2+1); TurnCount is the round number, not the seat's own turn index.
        /// </summary>
        private int TurnCount => GameController.Instance.SGame.Turn / GameController.Instance.SGame.players.Count + 1;
        /// <summary>
        /// Scripted checks, hints and lockouts all act on the front player, and the back player is
        /// treated as the opponent.
        /// </summary>
        private Player TutorialPlayer => GameController.Instance.FrontPlayer;
        private Player OpponentPlayer => GameController.Instance.BackPlayer;
        /// <summary>
        /// State-side player with the same index, used where lane enchantments are read.
        /// </summary>
        private SPlayer TutorialSPlayer => GameController.Instance.SGame.GetPlayer(TutorialPlayer.Index);

        private bool isTutorialActive => currentTutorial != null;
        /// <summary>
        /// Non-null while any tutorial runs, including the placeholder entries that the contextual
        /// hints set.
        /// </summary>
        private TutorialInfo currentTutorial;

        /// <summary>
        /// Gameplay moments a step can wait on. Each has one static On* callback, except Attack,
        /// which is fired by two overloads.
        /// </summary>
        private enum TutorialEvent
        {
            BurnBegin,
            BurnEnd,
            SummonBegin,
            SummonEnd,
            Attack,
            CastSpell,
            Move,
            Ability,
            Zoom,
            Unzoom,
            EndTurn
        }

        /// <summary>
        /// Only the fields the firing callback knows are filled. SummonBegin and EndTurn leave all
        /// of them empty, Attack carries only the attacking creature, and only CastSpell sets
        /// targets.
        /// </summary>
        private struct TutorialEventParams
        {
            public Player player;
            public Card card;
            public Creature creature;
            public IEnumerable<ISEntity> targets;
        }

        private void TriggerTutorialEvent(TutorialEvent tutorialEvent, TutorialEventParams tutorialEventParams)
        {
            // Each action fires once: it is removed before it runs, so the handler can register a
            // fresh action for the same event without hitting a duplicate key.
            if (EventActions.TryGetValue(tutorialEvent, out var eventAction))
            {
                EventActions.Remove(tutorialEvent);
                    eventAction(tutorialEventParams);
            }
        }

        /// <summary>
        /// At most one pending action per event. EndCurrentTutorial clears the whole table.
        /// </summary>
        private Dictionary<TutorialEvent, Action<TutorialEventParams>> EventActions = new Dictionary<TutorialEvent, Action<TutorialEventParams>>();

        private void setTutorialEventAction(TutorialEvent tutorialEvent, Action<TutorialEventParams> action)
        {
            // Dictionary.Add throws when the event already has an action, so a step must not
            // register the same event twice before it fires or is cleared.
            EventActions.Add(tutorialEvent, action);
        }

        // Begin Event Callbacks

        public static void OnBurnBegin(Player player, Card card)
        {
            // Every callback does nothing unless the controller exists and is enabled, and an
            // event with no pending action is simply dropped.
            if (IsInstantiated && Instance.isActiveAndEnabled)
            {
                Instance.TriggerTutorialEvent(TutorialEvent.BurnBegin, new TutorialEventParams() { player = player, card = card });
            }
        }

        public static void OnBurnEnd(Player player, Card card)
        {
            if (IsInstantiated && Instance.isActiveAndEnabled)
            {
                Instance.TriggerTutorialEvent(TutorialEvent.BurnEnd, new TutorialEventParams() { player = player, card = card });
            }
        }

        /// <summary>
        /// Summon start carries no data, so its handlers receive empty params.
        /// </summary>
        public static void OnSummonBegin()
        {
            if (IsInstantiated && Instance.isActiveAndEnabled)
            {
                Instance.TriggerTutorialEvent(TutorialEvent.SummonBegin, new TutorialEventParams());
            }
        }

        public static void OnSummonEnd(Player player, Creature creature)
        {
            if (IsInstantiated && Instance.isActiveAndEnabled)
            {
                Instance.TriggerTutorialEvent(TutorialEvent.SummonEnd, new TutorialEventParams() { player = player, creature = creature });
            }
        }

        /// <summary>
        /// The defender is not passed on; both overloads give handlers only the attacking creature.
        /// </summary>
        public static void OnAttack(Creature attacker, Creature defender)
        {
            if (IsInstantiated && Instance.isActiveAndEnabled)
            {
                Instance.TriggerTutorialEvent(TutorialEvent.Attack, new TutorialEventParams() { creature = attacker });
            }
        }

        public static void OnAttack(Creature attacker, Player defender)
        {
            if (IsInstantiated && Instance.isActiveAndEnabled)
            {
                Instance.TriggerTutorialEvent(TutorialEvent.Attack, new TutorialEventParams() { creature = attacker });
            }
        }

        /// <summary>
        /// targets may be null. The steps here read only the card from these params.
        /// </summary>
        public static void OnCastSpell(Player player, Card spellCard, IEnumerable<ISEntity> targets = null)
        {
            if (IsInstantiated && Instance.isActiveAndEnabled)
            {
                var castSpellParams = new TutorialEventParams() { player = player, card = spellCard, targets = targets };
                Instance.TriggerTutorialEvent(TutorialEvent.CastSpell, castSpellParams);
            }
        }

        public static void OnMove(Creature creature)
        {
            if (IsInstantiated && Instance.isActiveAndEnabled)
            {
                Instance.TriggerTutorialEvent(TutorialEvent.Move, new TutorialEventParams() { creature = creature });
            }
        }

        public static void OnAbility(Creature creature)
        {
            if (IsInstantiated && Instance.isActiveAndEnabled)
            {
                Instance.TriggerTutorialEvent(TutorialEvent.Ability, new TutorialEventParams() { creature = creature });
            }
        }

        public static void OnZoom(Card card)
        {
            if (IsInstantiated && Instance.isActiveAndEnabled)
            {
                Instance.TriggerTutorialEvent(TutorialEvent.Zoom, new TutorialEventParams() { card = card });
            }
        }

        public static void OnUnzoom(Card card)
        {
            if (IsInstantiated && Instance.isActiveAndEnabled)
            {
                Instance.TriggerTutorialEvent(TutorialEvent.Unzoom, new TutorialEventParams() { card = card });
            }
        }

        public static void OnEndTurn()
        {
            if (IsInstantiated && Instance.isActiveAndEnabled)
            {
                // The reminder applies to one turn only, so it is dropped before the EndTurn
                // action runs; a handler that sets it again keeps it for the next turn.
                Instance.EndTurnReminderAction = null;
                Instance.TriggerTutorialEvent(TutorialEvent.EndTurn, new TutorialEventParams());
            }
        }

        public static void OnEndGame()
        {
            if (IsInstantiated && Instance.isActiveAndEnabled)
            {
                // Game end stops any running step and deactivates the controller for the rest of
                // the match.
                Instance.Stop();
            }
        }

        // End Event Callbacks

        private Card findCanBeCastCard(CardType cardType, GUID cardGuid)
        {
            // A card with the given guid is used only if it can be cast; otherwise it falls back
            // to the best castable card of that type.
            if (cardGuid != GUID.Invalid)
            {
                // A guid match is the first such castable card in hand order, whatever its cost.
                foreach (var card in TutorialPlayer.Hand.Cards)
                {
                    if (card.CardType == cardType && card.CardGuid == cardGuid && card.CanBeCast())
                    {
                        return card;
                    }
                }
            }

            // Example: castable creatures costing 2, 4 and 4, in that hand order, give the first
            // 4-cost card, since only a strictly higher cost replaces the pick.
            Card foundCard = null;
            foreach (var card in TutorialPlayer.Hand.Cards)
            {
                if (card.CardType == cardType && card.CanBeCast())
                {
                    // Without a matching guid, the castable card with the highest clear cost wins;
                    // ties keep the earlier card in hand.
                    if (foundCard == null || foundCard.CastingCostClear < card.CastingCostClear)
                    {
                        foundCard = card;
                    }
                }
            }
            return foundCard;
        }

        /// <summary>
        /// Searches the opposite player's creatures in collection order. With a guid, it returns
        /// the first creature of that card, or null if there is none.
        /// </summary>
        private Creature findTargetCreature(GUID cardGuid)
        {
            foreach (var creature in GameController.Instance.GetOppositePlayer(TutorialPlayer.Index).Creatures)
            {
                // GUID.Invalid matches the first enemy creature in collection order.
                if (cardGuid == GUID.Invalid || creature.CardGuid == cardGuid)
                {
                    return creature;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first tutorial-player creature that can attack, in collection order. It
        /// returns null when none can, and steps use that to skip their attack lessons.
        /// </summary>
        private Creature findAttackCreature()
        {
            foreach (var creature in TutorialPlayer.Creatures)
            {
                if (creature.CanAttack)
                {
                    return creature;
                }
            }
            return null;
        }

        /// <summary>
        /// Chooses the card the tutorial makes the player burn. A guid match wins regardless of its
        /// cost or castability.
        /// </summary>
        private Card findForcedBurnCard(GUID cardGuid)
        {
            if (cardGuid != GUID.Invalid)
            {
                foreach (var card in TutorialPlayer.Hand.Cards)
                {
                    if (card.CardGuid == cardGuid)
                    {
                        return card;
                    }
                }
            }

            // The forced burn card need not be castable: any card in hand qualifies, highest clear
            // cost first; null only for an empty hand.
            Card foundCard = null;
            // Example: cards costing 1, 5 and 3 give the 5-cost card.
            foreach (var card in TutorialPlayer.Hand.Cards)
            {
                if (foundCard == null || foundCard.CastingCostClear < card.CastingCostClear)
                {
                    foundCard = card;
                }
            }

            return foundCard;
        }

        /// <summary>
        /// Picks the empty lane nearest the middle; the player argument is unused and the tutorial
        /// player's lanes are searched.
        /// </summary>
        private Lane findUnoccupiedLane(Player player)
        {
            // i and n receive the first and last lane indexes of the tutorial player.
            TutorialPlayer.GetLaneIndexes(out int i, out int n);
            // middle is half the span, e.g. indexes 0..8 give 4.0; ties keep the first lane seen.
            float middle = (n - i) / 2.0f;
            float deviation = 0;

            Lane result = null;
            foreach (var lane in TutorialPlayer.Lanes)
            {
                // Example with indexes 0..8: lane 4 is occupied and lanes 3 and 5 are empty. Lane
                // 3 is seen first with deviation 1, and lane 5, also at 1, does not replace it.
                float laneDeviation = Mathf.Abs(lane.Index - middle);
                if (lane.CreatureInLane == null)
                {
                    if (result == null || laneDeviation < deviation)
                    {
                        result = lane;
                        deviation = laneDeviation;
                    }
                }
            }

            // Null when every lane holds a creature; the Story001 round-2 summon step then moves
            // on to its attack lesson.
            return result;
        }

        /// <summary>
        /// Public, so other UI can apply the same markup. When no instance exists, the default
        /// color is used.
        /// </summary>
        public static string ConvertToRichText(string text)
        {
            if (IsInstantiated)
            {
                // Localized text marks highlighted runs as \1 ... \0; they become Unity rich-text
                // color tags in the highlight color, e.g. #8888FF for the default.
                return text.Replace("\\1", $"<color=#{UnityEngine.ColorUtility.ToHtmlStringRGB(Instance.TextHighlightColor)}>").Replace("\\0", "</color>");
            }
            else
            {
                return text.Replace("\\1", $"<color=#{UnityEngine.ColorUtility.ToHtmlStringRGB(DefaultTextHighlightColor)}>").Replace("\\0", "</color>");
            }
        }

        /// <summary>
        /// Lookup order: a survey-specific prefix (MG wins over HS when both are set), then
        /// "Tutorial_", then the bare key; prefix reports which one matched.
        /// </summary>
        private bool TryGetTutorialLoc(string keybase, out string text, out string prefix)
        {
            // A little messy, but we check TutorialMG_Key/TutorialHS_Key -> Tutorial_Key -> Key
            prefix = "";

            // Only one survey prefix is ever tried: MG when that flag is set, otherwise HS. A
            // missed MG lookup does not fall through to the HS key.
            if (ClientController.Instance.PlayerData.PlayerSurvey.PlayedMagicTheGathering)
            {
                prefix = "TutorialMG_";
                if (Localization.TryGet(prefix + keybase, out text))
                {
                    text = ConvertToRichText(text);
                    return true;
                }
            }
            else if (ClientController.Instance.PlayerData.PlayerSurvey.PlayedHearthstone)
            {
                prefix = "TutorialHS_";
                if (Localization.TryGet(prefix + keybase, out text))
                {
                    text = ConvertToRichText(text);
                    return true;
                }
            }
            // defaults
            prefix = "Tutorial_";
            // Example: keybase Summon_Intro with only the HS flag set tries
            // TutorialHS_Summon_Intro, then Tutorial_Summon_Intro, then Summon_Intro.
            if (Localization.TryGet(prefix + keybase, out text))
            {
                text = ConvertToRichText(text);
                return true;
            }
            // An empty prefix with a false result means no variant was found, and text holds
            // whatever the failing TryGet left in it.
            prefix = "";
            if (Localization.TryGet(keybase, out text))
            {
                text = ConvertToRichText(text);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Overload for callers that do not need the matched prefix.
        /// </summary>
        bool TryGetTutorialLoc(string keybase, out string text)
        {
            return TryGetTutorialLoc(keybase, out text, out string prefix);
        }

        /// <summary>
        /// The found flag is ignored, and callers format the returned text directly.
        /// </summary>
        private string GetTutorialLoc(string keybase)
        {
            TryGetTutorialLoc(keybase, out string text, out string prefix);
            return text;
        }

        /// <summary>
        /// True while a step has an attempt-fail key set.
        /// </summary>
        private bool HasAttemptFailTextForAction(Card card)
        {
            return !String.IsNullOrEmpty(lockoutAttemptFailTextKey);
        }

        /// <summary>
        /// Lines are read as key+counter (Fail0, Fail1, ...); once a numbered line is missing,
        /// nothing more is shown and the last line stays on screen.
        /// </summary>
        private bool TryAdvanceAttemptFailText()
        {
            // The stored key already carries its prefix, so Localization is queried directly. For
            // example, the key Tutorial_Summon_SummonAttemptFail with counter 1 reads
            // Tutorial_Summon_SummonAttemptFail1.
            if (!String.IsNullOrEmpty(lockoutAttemptFailTextKey) && Localization.TryGet(lockoutAttemptFailTextKey + lockoutAttemptFailTextCounter, out string text) && !String.IsNullOrEmpty(text))
            {
                // Steps that set arguments, such as card and target names, have them formatted
                // into every fail line.
                if (lockoutAttemptFailTextKeyArgs != null)
                {
                    text = ConvertToRichText(string.Format(text, lockoutAttemptFailTextKeyArgs));
                }
                else
                {
                    text = ConvertToRichText(text);
                }

                stopVoiceSequence();
                // The voice table is looked up with the same prefixed key plus counter, so each
                // fail line can have its own voice. For example, counter 2 of
                // Tutorial_BurnCard_AttemptFail finds the Tutorial_BurnCard_AttemptFail2 entry.
                playVoiceSequence(lockoutAttemptFailTextKey, lockoutAttemptFailTextCounter);

                CurrentDialog.ChangeText(text);
                ++lockoutAttemptFailTextCounter;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Steps call this as soon as the expected action begins, so later drop errors no longer
        /// show these lines. It also resets the counter for the next key.
        /// </summary>
        private void ClearAttemptFailTextKey()
        {
            lockoutAttemptFailTextKey = null;
            lockoutAttemptFailTextKeyArgs = null;
            lockoutAttemptFailTextCounter = 0;
        }

        /// <summary>
        /// Records the fail key only when its first line resolves. Otherwise any previous key is
        /// cleared, so lines from an earlier step cannot show.
        /// </summary>
        private void SetAttemptFailTextKey(string errorTextKey, string[] args)
        {
            //sets the textkey like this "textKeyAttemptFail0" "textKeyAttemptFail1" "textKeyAttemptFail2", counter starts at 0
            if (TryGetTutorialLoc(errorTextKey + "0", out string text, out string prefix))
            {
                // The stored key carries the prefix that resolved Fail0, so later lines come from
                // the same prefix set (MG, HS, default or none).
                lockoutAttemptFailTextKey = prefix + errorTextKey;
                lockoutAttemptFailTextKeyArgs = args;
                lockoutAttemptFailTextCounter = 0;
            }
            else
            {
                ClearAttemptFailTextKey();
            }
        }

        /// <summary>
        /// textCounter 0 falls back to the unnumbered key, so single-line dialogs still work;
        /// Localization.Get there counts as found even if the key is absent.
        /// </summary>
        private bool getAutoAdvanceText(string textKey, int textCounter, out string text)
        {
            // Used to support previous behavior of not supporting multiple text lines.
            bool found = Localization.TryGet(textKey + textCounter, out text);
            // Example: a table that holds X but neither X0 nor X1 shows X as segment 0. Segment 1
            // then misses, and the dialog completes.
            if (!found && textCounter == 0)
            {
                text = Localization.Get(textKey);
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Starts voice for one text segment and returns its length.
        /// </summary>
        private float playVoiceSequence(string textKey, int textCounter)
        {
            // Voice is looked up first per segment (key+counter), then for the whole key, so a key
            // without numbered voice entries replays its voice on every segment.
            if (!tableVoiceLookup.TryGetValue(textKey+textCounter, out string assetBundleList))
            {
                // Example: segment 0 of Tutorial_Summon_Outro has no Tutorial_Summon_Outro0 entry,
                // so the clip listed under the bare key is used.
                tableVoiceLookup.TryGetValue(textKey, out assetBundleList);
            }

            float length = 0;
            if (!String.IsNullOrEmpty(assetBundleList))
            {
                // Entries are comma-separated bundle names played back to back; names that fail to
                // load are skipped and add nothing to the returned length.
                var assetBundleFiles = assetBundleList.Split(',');
                // Only clips that load are queued, so a partly missing list still plays the rest
                // in order.
                var assetBundleFilesToPlay = new List<MPlayable>();
                foreach (string assetBundleFile in assetBundleFiles)
                {
                    MPlayable foundPlayable = AssetBundleLoader.Instance.Load<MPlayable>(assetBundleFile);
                    if (foundPlayable != null)
                    {
                        assetBundleFilesToPlay.Add(foundPlayable);
                        length += foundPlayable.Length;
                    }
                }
                // Only one voice coroutine runs at a time; starting a new sequence replaces the
                // one in tutorialVoicePlayer.
                MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref tutorialVoicePlayer, playVoiceSequence(assetBundleFilesToPlay.ToArray()));
            }
            // Length is the summed clip seconds, e.g. clips of 3.2 s and 2.1 s give 5.3; 0 when
            // there is no voice, which callers read as "don't wait for voice".
            return length;
        }

        private IEnumerator playVoiceSequence(MPlayable[] voicePlayables)
        {
            // Music is capped to 20% while voice plays, then raised linearly back to full over 0.5
            // s; at 0.25 s in the cap is Lerp(0.2,1,0.5) = 0.6.
            AudioData.Instance.MusicController.MusicVolumeCap = 0.2f;
            var delayYield = new WaitForSeconds(0.1f);

            foreach (var playable in voicePlayables)
            {
                // Clips play one after another as 2D sounds. The next clip starts only once the
                // current handle stops playing, which is polled every 0.1 s.
                tutorialVoiceHandle = playable.Play2D();

                // Wait until playing ends
                while (tutorialVoiceHandle.IsPlaying())
                {
                    yield return delayYield;
                }
            }

            // After the last clip, the music cap rises from 0.2 to 1.0 over half a second.
            float startTime = Time.time;
            float endTime = startTime + 0.5f;
            while (endTime > Time.time)
            {
                float t = (Time.time - startTime) / (endTime - startTime);
                AudioData.Instance.MusicController.MusicVolumeCap = XMath.Lerp(0.2f, 1.0f, t);
                yield return null;
            }
            AudioData.Instance.MusicController.MusicVolumeCap = 1.0f;
        }

        private void stopVoiceSequence()
        {
            // Stopping mid-sequence skips the fade-out, so the cap is reset here and the music
            // volume is reapplied from settings.
            AudioData.Instance.MusicController.MusicVolumeCap = 1.0f;
            AudioData.Instance.MusicController.MusicVolume = SettingsController.Instance.GetVolume(SettingsController.EAudio.Music, true);
            MonoBehaviourUtil.SafeStopCoroutine(this, ref tutorialVoicePlayer);
            if (tutorialVoiceHandle != null)
            {
                // The playing clip fades out over 0.2 s instead of cutting off.
                tutorialVoiceHandle.Stop(0.2f);
                tutorialVoiceHandle = null;
            }
        }

        /// <summary>
        /// Shows one segment of a numbered dialog and arranges the move to the next. The timer or
        /// the click calls this method again with textCounter + 1. Once a segment is missing, the
        /// click action is cleared and onComplete runs. The dialog is not hidden at that point;
        /// steps hide it themselves or leave it shown.
        /// </summary>
        private void onAutoAdvanceText(
              string textKey
            , string[] args
            , bool clickToAdvance
            , bool clickToComplete
            , Action onComplete
            , int textCounter)
        {
            // Any pending auto-advance from the previous segment is cancelled so that clicking
            // ahead does not also fire a timed advance later.
            MonoBehaviourUtil.SafeStopCoroutine(this, ref autoAdvanceTextCoroutine);

            if (getAutoAdvanceText(textKey, textCounter, out string text))
            {
                // The same args are formatted into every segment. Null args become an empty array,
                // so text without placeholders still formats.
                text = ConvertToRichText(string.Format(text, args ?? new string[0]));
                // The first segment opens the dialog, and later segments replace its text in
                // place.
                if (CurrentDialog.Shown)
                {
                    CurrentDialog.ChangeText(text);
                }
                else
                {
                    CurrentDialog.Show(text);
                }

                // voice lines are looked up per text key and text segment
                stopVoiceSequence();
                float assetBundleLength = playVoiceSequence(textKey, textCounter);

                if (this.AutoAdvanceTextDelay > 0)
                {
                    // if playing voice, first wait for voice to finish
                    float nextDelay = Mathf.Max(this.AutoAdvanceTextDelay, (assetBundleLength > 0) ? (assetBundleLength + 1f) : 0);
                    // Example: AutoAdvanceTextDelay 3 with a 5.3 s voice gives Max(3, 6.3) = 6.3
                    // s. With no voice, the wait is 3 s.
                    autoAdvanceTextCoroutine = MonoBehaviourUtil.DoAfterDelay(this, nextDelay, () =>
                    {
                        // auto-advance was supplied, advance
                        onAutoAdvanceText(textKey, args, clickToAdvance, clickToComplete, onComplete, textCounter + 1);
                    });
                }

                // when another segment of text follows, clickToAdvance decides whether clicking advances it;
                // on the last segment, clickToComplete decides whether clicking completes the dialog
                if (getAutoAdvanceText(textKey, textCounter + 1, out _) ? clickToAdvance : clickToComplete)
                {
                    // A click and the timer may both be armed. Whichever fires first re-enters
                    // this method, which stops the pending timer and replaces the click action, so
                    // only one advance happens. Clicks start to count only after the default 2 s
                    // delay of SetDialogClickAction.
                    SetDialogClickAction(() =>
                    {
                        // click to advance was supplied, advance
                        onAutoAdvanceText(textKey, args, clickToAdvance, clickToComplete, onComplete, textCounter+1);
                    });
                }
                else
                {
                    // Clearing the click action also clears the Tutorial modal while this segment
                    // waits for its timer.
                    SetDialogClickAction(null);
                    // Without click and without auto-advance the dialog would never move on, so it
                    // falls back to DefaultClickActionDelay.
                    if (autoAdvanceTextCoroutine is null)
                    {
                        // no auto-advance and no click action, advance after the default delay
                        autoAdvanceTextCoroutine = MonoBehaviourUtil.DoAfterDelay(this, DefaultClickActionDelay, () =>
                        {
                            onAutoAdvanceText(textKey, args, clickToAdvance, clickToComplete, onComplete, textCounter+1);
                        });
                    }
                    // else no click action available, rely on auto-advance to continue
                }
            }
            else
            {
                // There is no further segment, so the click action and the Tutorial modal are
                // released before completion.
                SetDialogClickAction(null);

                // Completion waits for end of frame so onComplete may start a new dialog or change
                // modal state without clashing with the click handling that led here.
                MonoBehaviourUtil.DoAtEndOfFrame(this, () =>
                {
                    onComplete?.Invoke();
                });
            }
        }

        /// <summary>
        /// Starts a dialog at segment 0. clickToAdvance governs clicks between segments,
        /// clickToComplete governs the last segment, and onComplete runs once the text runs out.
        /// The text is resolved with the same prefix rules as other tutorial text, and that prefix
        /// also selects the voice entries.
        /// </summary>
        private void ShowCharacterDialog(string textKey, string[] args, bool clickToAdvance, bool clickToComplete, Action onComplete)
        {
            // Only prefix is used from this lookup; a key found with neither the bare form nor the
            // "0" suffix yields an empty prefix and the key is used as is.
            if (!TryGetTutorialLoc(textKey, out string text, out string prefix))
            {
                // old style key + default prefix, first text number, also supporting the old behavior of no number
                TryGetTutorialLoc(textKey+"0", out text, out prefix);
            }
            // new style key + prefix, first text number
            onAutoAdvanceText(prefix + textKey, args, clickToAdvance, clickToComplete, onComplete, 0);
        }

        /// <summary>
        /// Stops the voice and hides the dialog. The dialog click action is left as it is.
        /// </summary>
        private void HideCharacterDialog()
        {
            stopVoiceSequence();
            CurrentDialog.Hide(false);
        }

        /// <summary>
        /// Shows the popup with the given text and darkens the screen through the TutorialDarken
        /// modal. Its button runs onClick, which in every shown step hides the popup, either
        /// directly or through EndCurrentTutorial.
        /// </summary>
        private void ShowTutorialPopup(string text, UnityEngine.Events.UnityAction onClick)
        {
            if (TutorialPopup == null)
            {
                TutorialPopup = Instantiate(TutorialPopupPrefab, TutorialArea);
                TutorialPopup.gameObject.SetActive(true);
                // SnapTo(0) starts the popup invisible, so setting IsOn fades it in.
                TutorialPopup.SnapTo(0);
            }

            var label = TutorialPopup.GetComponentInChildren<Text>();
            if (XDebug.Verify(label != null))
            {
                label.text = text;
            }

            // The button is given this call's onClick, so the reused popup runs the action of the
            // step that showed it last.
            ProxyButton.VerifySetButtonClickHandler(TutorialPopup.GetComponentInChildren<ProxyButton>(), onClick);
            TutorialPopup.IsOn = true;

            ModalStates.Instance.Set(ModalState.TutorialDarken);
        }

        /// <summary>
        /// Does nothing before the popup has been created. Otherwise it fades the popup out and
        /// lifts the darkening.
        /// </summary>
        private void HideTutorialPopup()
        {
            if (TutorialPopup != null)
            {
                TutorialPopup.IsOn = false;
                ModalStates.Instance.Clear(ModalState.TutorialDarken);
            }
        }

        /// <summary>
        /// Lets a click anywhere advance the tutorial. clickAction is handed to the Tutorial modal,
        /// and the modal becomes clearable by click after delay seconds. Passing null clears the
        /// modal instead.
        /// </summary>
        private void SetFullscreenClickToAdvance(Action clickAction, float delay = 2f, bool consumesClicks = false)
        {
            // delay is for showing hints, to ensure that the user doesn't click through and miss our hint messages.
            // colliders of tutorial things like our main dialog and fullscreen button are unreliable and interfered by game objects such as card, tokens, bubbles
            MonoBehaviourUtil.SafeStopCoroutine(this, ref delayedFullscreenClickAction);

            if (clickAction != null)
            {
                // Only one tutorial modal may be set at once; a second full-screen request while
                // one is active ends the whole tutorial instead.
                if (XDebug.Verify(!ModalStates.Instance.IsActive(ModalState.Tutorial)))
                {
                    ModalStates.Instance.Set(ModalState.Tutorial, null, clickAction);
                    ModalStates.Instance.SetConsumesClicks(ModalState.Tutorial, consumesClicks);
                }
                else
                {
                    EndCurrentTutorial();
                }

                // Example: with the default 2 s delay, a click in the first 2 s does nothing, even
                // though the modal is already set.
                if (delay > 0)
                {
                    // The modal is in place at once but can only be cleared by a click after the
                    // delay, so a quick click cannot skip the hints just shown.
                    delayedFullscreenClickAction = MonoBehaviourUtil.DoAfterDelay(this, delay, () =>
                    {
                        ModalStates.Instance.EnableClickToClear(ModalState.Tutorial);
                    });
                }
                else
                {
                    ModalStates.Instance.EnableClickToClear(ModalState.Tutorial);
                }
            }
            else
            {
                ModalStates.Instance.Clear(ModalState.Tutorial);
            }
        }

        private Coroutine delayedFullscreenClickAction;
        /// <summary>
        /// Set by the Story002 player-turn steps and queried through ShowEndTurnReminder. It
        /// returns true when it has shown a reminder.
        /// </summary>
        private Func<bool> EndTurnReminderAction = null;

        /// <summary>
        /// Builds, places and fades in a hint bubble without registering it anywhere. The caller
        /// decides who tracks and destroys it.
        /// </summary>
        private LerpToggleCanvasGroup createTutorialHintInfo(string text, Vector2 offset, TutorialHintInfoArrow arrowDir, bool greyed, float delay)
        {
            var infoHint = Instantiate(greyed ? TutorialInfoHintMutedPrefab : TutorialInfoHintPrefab, TutorialArea);
            infoHint.gameObject.SetActive(true);
            // SnapTo(0) starts the bubble fully hidden, so setting IsOn fades it in.
            infoHint.SnapTo(0);

            var label = infoHint.GetComponentInChildren<Text>();
            if (XDebug.Verify(label != null))
            {
                label.text = text;
            }

            var rectTransform = infoHint.GetComponent<RectTransform>();
            // Layout is rebuilt first so rect.size reflects the new text before it is used for the
            // arrow offset.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);

            // The prefab must have a "Layout" child with all four arrow children, or Find returns
            // null and SetActive throws.
            var layout = infoHint.transform.Find("Layout");
            var arrowUp = layout.Find("ArrowUp");
            var arrowDown = layout.Find("ArrowDown");
            var arrowLeft = layout.Find("ArrowLeft");
            var arrowRight = layout.Find("ArrowRight");

            arrowUp.gameObject.SetActive(arrowDir == TutorialHintInfoArrow.Up);
            arrowDown.gameObject.SetActive(arrowDir == TutorialHintInfoArrow.Down);
            arrowLeft.gameObject.SetActive(arrowDir == TutorialHintInfoArrow.Left);
            arrowRight.gameObject.SetActive(arrowDir == TutorialHintInfoArrow.Right);

            Vector2 dirOffset = Vector2.zero;
            // Example: a Left arrow on a bubble 300 units wide moves it right by 150 + 100 = 250,
            // which puts the tip of the left arrow on the target.
            switch (arrowDir)
            {
                case TutorialHintInfoArrow.Up: dirOffset.y -= (rectTransform.rect.size.y / 2.0f + TutorialInfoHintArrowOffset); break;
                case TutorialHintInfoArrow.Down: dirOffset.y += (rectTransform.rect.size.y / 2.0f + TutorialInfoHintArrowOffset); break;
                case TutorialHintInfoArrow.Left: dirOffset.x += (rectTransform.rect.size.x / 2.0f + TutorialInfoHintArrowOffset); break;
                case TutorialHintInfoArrow.Right: dirOffset.x -= (rectTransform.rect.size.x / 2.0f + TutorialInfoHintArrowOffset); break;
            }

            // The arrow tip, not the bubble centre, lands on offset: the bubble is moved half its
            // size plus 100 units away from the arrow side; Up moves it down by h/2+100.
            rectTransform.anchoredPosition += offset + dirOffset;

            // A delayed fade-in runs on the hint itself, so destroying the hint first cancels it.
            if (delay == 0)
            {
                infoHint.IsOn = true;
            }
            else
            {
                MonoBehaviourUtil.DoAfterDelay(infoHint, delay, () =>
                {
                    infoHint.IsOn = true;
                });
            }

            return infoHint;
        }

        /// <summary>
        /// Returns true only when a reminder is shown: an unused burn first, then a missing summon,
        /// then an attacker that could hit two or more enemy lanes.
        /// </summary>
        private bool TutorialGameTwo_EndTurnReminder()
        {
            SPlayer sPlayer = GameController.Instance.SGame.GetPlayer(TutorialPlayer.Index);

            // The checks run in priority order, and at most one reminder is shown.
            if (sPlayer.IsBurnActionAvailable)
            {
                // The dialog moves to the top anchor for the burn and summon reminders, and to the
                // bottom anchor for the attack reminder.
                changeDialogParent(
                    PercyPortrait
                    , TopDialog
                    , () =>
                    {
                        TutorialGameTwo_EndTurnReminder_Burn();
                    }
                    );
                return true;
            }
            else if (sPlayer.CreaturesCreatedThisTurnCount == 0 && findCanBeCastCard(CardType.Creature, GUID.Invalid) != null)
            {
                changeDialogParent(
                    PercyPortrait
                    , TopDialog
                    , () =>
                    {
                        TutorialGameTwo_EndTurnReminder_Summon();
                    }
                    );
                return true;
            }
            else
            {
                var creature = findAttackCreature();
                if (creature != null)
                {
                    var attackedLane = new List<Lane>();
                    // Collects one lane per enemy creature this attacker can reach. Two or more
                    // lanes means it could be blocked by several creatures.
                    foreach (Creature attackTarget in OpponentPlayer.Creatures)
                    {
                        if (creature.CanAttackLane(attackTarget.lane))
                        {
                            attackedLane.Add(attackTarget.lane);
                        }
                    }

                    if (attackedLane.Count >= 2)
                    {
                        changeDialogParent(
                            PercyPortrait
                            , BottomDialog
                            , () =>
                            {
                                TutorialGameTwo_EndTurnReminder_Attack(creature);
                            }
                            );
                        return true;
                    }
                }
            }
            return false;
        }

        private void TutorialGameTwo_EndTurnReminder_Burn()
        {
            ShowCharacterDialog("Game2_EndTurnBeforeBurn", null, true, true,
                () =>
                {
                    HideCharacterDialog();
                });
        }

        private void TutorialGameTwo_EndTurnReminder_Summon()
        {
            // Only the first enemy creature is checked. When it can reach the player through its
            // lane, the reminder names it as something to block; otherwise a plain summon reminder
            // is shown.
            Creature targetCreature = OpponentPlayer.Creatures.FirstOrDefault();
            if (targetCreature != null && targetCreature.CanAttackPlayerThroughLane(TutorialPlayer.Index, targetCreature.Lane))
            {
                string targetName = Localization.Get(targetCreature.Name);
                ShowCharacterDialog("Game2_EndTurnBeforePlayBlockerMinion", new string[] { targetName }, true, true,
                    () =>
                    {
                        HideCharacterDialog();
                    });
            }
            else
            {
                ShowCharacterDialog("Game2_EndTurnBeforePlayMinion", null, true, true,
                    () =>
                    {
                        HideCharacterDialog();
                    });
            }
        }

        private void TutorialGameTwo_EndTurnReminder_Attack(Creature creature)
        {
            var name = Localization.Get(creature.Name);
            ShowCharacterDialog("Game2_EndTurnBeforeAttackMultiBlockers", new string[] { name }, true, true,
                () =>
                {
                    HideCharacterDialog();
                });
        }

        // For stuff such as Wounded Minion highlighting.
        private static IEnumerator updateWoundedTooltipHelper(
              LerpToggleCanvasGroup woundedTooltip
            , Creature abilityCreature
            , LerpToggleCanvasGroup abilityTooltip
            , LerpToggleCanvasGroup abilityCostTooltip
        )
        {
            var delayYield = new WaitForSeconds(0.2f);
            // Polls every 0.2 s for the rest of the player's turn; while the ability creature is
            // targeting, the wounded hint shows, otherwise the ability hints show, and a drag
            // hides all three.
            while (GameController.IsGameValid && GameController.Instance.FrontPlayer != null && GameController.Instance.FrontPlayer.IsCurrentTurn) 
            {
                woundedTooltip.IsOn = !abilityCreature.Dragging && abilityCreature.Targeting;
                abilityTooltip.IsOn = !abilityCreature.Dragging && !abilityCreature.Targeting;
                abilityCostTooltip.IsOn = !abilityCreature.Dragging && !abilityCreature.Targeting;
                yield return delayYield;
            }

            // When the turn ends, all three hints are switched off. They stay in
            // TutorialInfoHints, so a later HideAllTutorialHintInfos still destroys them.
            woundedTooltip.IsOn = false;
            abilityTooltip.IsOn = false;
            abilityCostTooltip.IsOn = false;
        }

        /// <summary>
        /// Flags every helper hidden without destroying any of them.
        /// </summary>
        private void HideAllHelpers()
        {
            HideHelper(BurnHelper);
            HideHelper(AttackHelper);
            HideHelper(AttackArrowsHelper);
            HideHelper(CastHelper);
        }

        /// <summary>
        /// Null-safe. It sets HideTutorial and leaves the helper alive, so EndCurrentTutorial still
        /// destroys it later.
        /// </summary>
        private void HideHelper(TutorialHelperBase helper)
        {
            if (helper != null)
            {
                helper.HideTutorial = true;
            }
        }

        /// <summary>
        /// Resets everything a step may have set: voice, dialog, lockouts, timers, click handlers,
        /// pending events, helper animation, hints, popup and helpers. Steps call it as their last
        /// action, and Stop and the contextual hints use it as well.
        /// </summary>
        private void EndCurrentTutorial()
        {
            stopVoiceSequence();

            if (CurrentDialog.Shown)
            {
                CurrentDialog.Hide(false, () =>
                {
                    Lockouts.UnlockAll();
                    Lockouts.UnlockEndTurn();

                    // With a shown dialog, the tutorial only counts as over once the hide
                    // finishes, so Update cannot start the next tutorial while the dialog is still
                    // closing.
                    currentTutorial = null;
                });
            }
            else
            {
                Lockouts.UnlockAll();
                Lockouts.UnlockEndTurn();

                currentTutorial = null;
            }

            // Timers and click handlers are cleared at once, even while the dialog is still
            // hiding, so no further segment can start.
            MonoBehaviourUtil.SafeStopCoroutine(this, ref autoAdvanceTextCoroutine);
            SetDialogClickAction(null);
            SetFullscreenClickToAdvance(null);

            // Pending event actions from the finished step are dropped so a later burn, summon or
            // end turn cannot resume a tutorial that has ended.
            EventActions.Clear();
            stopHelperAnimationCycle();

            HideAllTutorialHintInfos();
            HideTutorialPopup();

            // Helpers are destroyed, not just hidden, so the next step starts with none.
            MonoBehaviourUtil.SafeDestroyGameObject(ref BurnHelper);
            MonoBehaviourUtil.SafeDestroyGameObject(ref AttackHelper);
            MonoBehaviourUtil.SafeDestroyGameObject(ref AttackArrowsHelper);
            MonoBehaviourUtil.SafeDestroyGameObject(ref CastHelper);
        }

        /// <summary>
        /// LockoutHelper is a struct held in a field and only ever mutated through that field;
        /// copying it into a local and calling a Lock or Unlock method would change the copy and
        /// leave the live lockouts untouched.
        /// </summary>
        private struct LockoutHelper
        {
            /// <summary>
            /// Restriction state read by the static Can* gates. The setters are private, so only
            /// the methods below change it.
            /// </summary>
            public GUID lockoutRestrictedCard { get; private set; }
            public IID lockoutRestrictedTarget { get; private set; }
            public BitSet64 lockoutRestrictedLanes { get; private set; }
            public bool lockoutBurn { get; private set; }
            public bool lockoutCast { get; private set; }
            public bool lockoutCreatureAttack { get; private set; }
            public bool lockoutCreatureMove { get; private set; }
            public bool lockoutCreatureCanActivateAbilities { get; private set; }
            public bool lockoutEndTurn { get; private set; }
            /// <summary>
            /// While set during a tutorial, CanThinkAI returns false.
            /// </summary>
            public bool lockoutAI { get; private set; }

            /// <summary>
            /// Captured at Init, so the highlights refreshed by onUpdate always belong to the front
            /// player of that moment.
            /// </summary>
            Player TutorialPlayer;

            /// <summary>
            /// Starts with nothing locked. No highlight refresh runs here.
            /// </summary>
            public LockoutHelper(Player tutorialPlayer)
            {
                TutorialPlayer = tutorialPlayer;
                lockoutBurn = false;
                lockoutCast = false;
                lockoutCreatureAttack = false;
                lockoutCreatureMove = false;
                lockoutCreatureCanActivateAbilities = false;
                // GUID.Invalid here means no single card is singled out; the Can* checks treat
                // Invalid as "any card".
                lockoutRestrictedCard = GUID.Invalid;
                lockoutRestrictedTarget = IID.Invalid;
                // All bits set means every lane is allowed; CanTarget tests membership, so an
                // empty set would block every lane-bearing target.
                lockoutRestrictedLanes = BitSet64.All;
                lockoutEndTurn = false;
                lockoutAI = false;
            }

            /// <summary>
            /// Allows only burning, either of cardGuid or of any card when it is GUID.Invalid.
            /// Casting, attacks, moves and abilities are blocked, and the end-turn and AI flags
            /// keep their values.
            /// </summary>
            public void ForceBurn(GUID cardGuid)
            {
                lockoutBurn = false;
                lockoutCast = true;
                lockoutCreatureAttack = true;
                lockoutCreatureMove = true;
                lockoutCreatureCanActivateAbilities = true;
                lockoutRestrictedCard = cardGuid;
                lockoutRestrictedTarget = IID.Invalid;
                lockoutRestrictedLanes = BitSet64.All;
            
                onUpdate();
            }

            /// <summary>
            /// Allows attacks by any creature and blocks burning, casting, moves and abilities.
            /// </summary>
            public void ForceAttack()
            {
                lockoutBurn = true;
                lockoutCast = true;
                lockoutCreatureAttack = false;
                lockoutCreatureMove = true;
                lockoutCreatureCanActivateAbilities = true;
                lockoutRestrictedCard = GUID.Invalid;
                lockoutRestrictedTarget = IID.Invalid;
                lockoutRestrictedLanes = BitSet64.All;
            
                onUpdate();
            }

            /// <summary>
            /// Allows only casting cardGuid, while restrictedTarget and restrictedLanes narrow what
            /// CanTarget accepts. For example, the spell step passes its target creature's Iid with
            /// all lanes set, so only that creature can be targeted.
            /// </summary>
            public void ForceCast(GUID cardGuid, IID restrictedTarget, BitSet64 restrictedLanes)
            {
                lockoutBurn = true;
                lockoutCast = false;
                lockoutCreatureAttack = true;
                lockoutCreatureMove = true;
                lockoutCreatureCanActivateAbilities = true;
                lockoutRestrictedCard = cardGuid;
                lockoutRestrictedTarget = restrictedTarget;
                lockoutRestrictedLanes = restrictedLanes;
            
                onUpdate();
            }

            /// <summary>
            /// Allows ability activation only and blocks burning, casting, attacks and moves.
            /// </summary>
            public void ForceAbility()
            {
                lockoutBurn = true;
                lockoutCast = true;
                lockoutCreatureAttack = true;
                lockoutCreatureMove = true;
                lockoutCreatureCanActivateAbilities = false;
                lockoutRestrictedCard = GUID.Invalid;
                lockoutRestrictedTarget = IID.Invalid;
                lockoutRestrictedLanes = BitSet64.All;
            
                onUpdate();
            }

            /// <summary>
            /// End turn has its own flag, which LockAll and UnlockAll leave alone. Update sets it
            /// as each scripted step starts.
            /// </summary>
            public void LockEndTurn()
            {
                lockoutEndTurn = true;
            }

            public void UnlockEndTurn()
            {
                lockoutEndTurn = false;
            }

            /// <summary>
            /// Used by the Story002 opponent-turn steps to hold the opponent for a few seconds
            /// while a hint is read.
            /// </summary>
            public void LockAI()
            {
                lockoutAI = true;
            }

            public void UnlockAI()
            {
                lockoutAI = false;
            }

            /// <summary>
            /// Blocks every card and creature action and clears all restrictions. The end-turn and
            /// AI flags stay as they are.
            /// </summary>
            public void LockAll()
            {
                lockoutBurn = true;
                lockoutCast = true;
                lockoutCreatureAttack = true;
                lockoutCreatureMove = true;
                lockoutCreatureCanActivateAbilities = true;
                lockoutRestrictedCard = GUID.Invalid;
                lockoutRestrictedTarget = IID.Invalid;
                lockoutRestrictedLanes = BitSet64.All;
                onUpdate();
            }

            /// <summary>
            /// Lifts every card and creature lock. EndCurrentTutorial pairs it with UnlockEndTurn.
            /// </summary>
            public void UnlockAll()
            {
                lockoutBurn = false;
                lockoutCast = false;
                lockoutCreatureAttack = false;
                lockoutCreatureMove = false;
                lockoutCreatureCanActivateAbilities = false;
                lockoutRestrictedCard = GUID.Invalid;
                lockoutRestrictedTarget = IID.Invalid;
                lockoutRestrictedLanes = BitSet64.All;
                onUpdate();
            }

            /// <summary>
            /// Lockout flags are read by highlight and indicator code, so every change that alters
            /// what may be played refreshes them at once; the end turn and AI toggles skip this.
            /// </summary>
            private void onUpdate()
            {
                TutorialPlayer.Hand.UpdateCastableHighlights();
                TutorialPlayer.UpdateCreatureActionIndicators();
            }
        }

        /// <summary>
        /// All of these gates only bite while a scripted tutorial runs; outside one, every action
        /// is allowed.
        /// </summary>
        public static bool CanMove(Creature creature)
        {
            // Example: after ForceCast on card G, moves are refused for every creature, even one
            // of card G, because lockoutCreatureMove is set.
            return !AllowLockouts() ||
                (
                    (!Instance.Lockouts.lockoutCreatureMove) &&
                    (Instance.Lockouts.lockoutRestrictedCard == GUID.Invalid || Instance.Lockouts.lockoutRestrictedCard == creature.CardGuid)
                );
        }

        public static bool CanAttack(Creature creature)
        {
            // Example: after ForceAttack the restricted card is Invalid, so any creature passes as
            // long as attacks are unlocked.
            return !AllowLockouts() ||
                (
                    (!Instance.Lockouts.lockoutCreatureAttack) &&
                    (Instance.Lockouts.lockoutRestrictedCard == GUID.Invalid || Instance.Lockouts.lockoutRestrictedCard == creature.CardGuid)
                );
        }

        /// <summary>
        /// Abilities ignore the restricted card, so ForceAbility allows any creature's ability to
        /// be activated.
        /// </summary>
        public static bool CanActivateAbilities(Creature creature)
        {
            return !AllowLockouts() ||
                (
                    (!Instance.Lockouts.lockoutCreatureCanActivateAbilities)
                );
        }

        public static bool CanBurn(Card card)
        {
            // Example: ForceBurn(G) clears lockoutBurn and restricts the card to G. Burning G
            // passes, and burning any other card fails.
            return !AllowLockouts() ||
                (
                    (!Instance.Lockouts.lockoutBurn) &&
                    (Instance.Lockouts.lockoutRestrictedCard == GUID.Invalid || Instance.Lockouts.lockoutRestrictedCard == card.CardGuid)
                );
        }

        public static bool CanCast(Card card)
        {
            // Example: after ForceBurn, casting fails for every card because lockoutCast is set.
            return !AllowLockouts() ||
                (
                    (!Instance.Lockouts.lockoutCast) &&
                    (Instance.Lockouts.lockoutRestrictedCard == GUID.Invalid || Instance.Lockouts.lockoutRestrictedCard == card.CardGuid)
                );
        }

        /// <summary>
        /// A null target passes the lane check but fails once a specific target is required, since
        /// a null entity cannot match the restricted Iid.
        /// </summary>
        public static bool CanTarget(IEntity target)
        {
            // Example: with a restricted target Iid and all lanes set, only that entity passes.
            // With an Invalid target and all lanes set, every target passes.
            return !AllowLockouts() || (
                (Instance.Lockouts.lockoutRestrictedTarget == IID.Invalid || (target != null && Instance.Lockouts.lockoutRestrictedTarget == target.Iid))
                &&
                (target == null || Instance.Lockouts.lockoutRestrictedLanes.IsSet(target.Lane))
            );
        }

        public static bool CanEndTurn()
        {
            // Returns false while a step keeps end turn locked. Update locks it as every scripted
            // step starts.
            return !AllowLockouts() ||
                (
                    (!Instance.Lockouts.lockoutEndTurn)
                );
        }

        /// <summary>
        /// Returns false only while a tutorial runs with the AI flag set.
        /// </summary>
        public static bool CanThinkAI()
        {
            return !AllowLockouts() ||
                (
                    (!Instance.Lockouts.lockoutAI)
                );
        }

        /// <summary>
        /// Returns true when the drop was handled here, sending the card back to hand and showing
        /// the next attempt-fail line instead of the normal reject message.
        /// </summary>
        public static bool HandleCardDropError(Card card)
        {
            // Intercepts drops only while a tutorial runs with its dialog shown. With no fail key
            // set, or past the last line, the dialog text stays as it is, but the card still snaps
            // back and the drop counts as handled.
            if (IsInstantiated && Instance.isTutorialActive && Instance.CurrentDialog.Shown)
            {
                //prefer to show attempt fail text over card hit reject message
                Instance.TryAdvanceAttemptFailText();

                card.SnapBackToHand();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Lockouts apply only while a tutorial is active, including the contextual placeholders.
        /// </summary>
        private static bool AllowLockouts()
        {
            return IsTutorialActive();
        }

        /// <summary>
        /// Tests activeInHierarchy, while the On* callbacks test isActiveAndEnabled.
        /// </summary>
        public static bool IsActive()
        {
            return IsInstantiated && Instance.gameObject.activeInHierarchy;
        }

        public static bool IsTutorialActive()
        {
            return IsActive() && Instance.isTutorialActive;
        }

        /// <summary>
        /// The reminder action runs inside this check, so a true result means a reminder is already
        /// on screen. The &amp;&amp; chain stops before it would call a null action.
        /// </summary>
        public static bool ShowEndTurnReminder()
        {
            return IsInstantiated
                && Instance.TutorialPlayer.IsCurrentTurn
                && Instance.gameObject.activeInHierarchy
                && Instance.EndTurnReminderAction != null
                && Instance.EndTurnReminderAction();
        }

        /// <summary>
        /// Static and writable. Each instance copies it into TextHighlightColor when created, and
        /// ConvertToRichText uses it when no instance exists.
        /// </summary>
        public static Color DefaultTextHighlightColor = new Color(136.0f / 255.0f, 136.0f / 255.0f, 255.0f / 255.0f);

        /// <summary>
        /// Pending timed advance of the current dialog segment. It is stopped at the start of every
        /// segment and by EndCurrentTutorial.
        /// </summary>
        private Coroutine autoAdvanceTextCoroutine;
        /// <summary>
        /// Timer that arms the dialog click action once its delay has passed. Every call of
        /// SetDialogClickAction stops it first.
        /// </summary>
        private Coroutine delayedDialogClickAction;

        /// <summary>
        /// Routes clicks on the Tutorial modal to clickAction. With the default 2 s delay, clicks
        /// are swallowed until the advance indicator appears; with delay 0 the action works at
        /// once. A null action clears the modal and hides the indicator.
        /// </summary>
        public void SetDialogClickAction(Action clickAction, float delay = DefaultClickActionDelay)
        {
            MonoBehaviourUtil.SafeStopCoroutine(this, ref delayedDialogClickAction);
            if (clickAction != null)
            {
                // Set only if not already active, so the click action replaces the previous one
                // without stacking modal states.
                if (!ModalStates.Instance.IsActive(ModalState.Tutorial))
                {
                    ModalStates.Instance.Set(ModalState.Tutorial);
                }
                if (delay > 0)
                {
                    CurrentDialog.HideAdvanceIndicator();
                    // During the delay clicks are swallowed (the action returns true) but do
                    // nothing, so the dialog cannot be clicked past before the indicator appears.
                    ModalStates.Instance.SetClickAction(ModalState.Tutorial, () => { return true; });

                    delayedDialogClickAction = MonoBehaviourUtil.DoAfterDelay(this, delay, () =>
                    {
                        CurrentDialog.ShowAdvanceIndicator();
                        // Each click returns true, which marks it as handled by the tutorial.
                        ModalStates.Instance.SetClickAction(ModalState.Tutorial, () =>
                        {
                            clickAction();
                            return true;
                        });
                    });
                }
                else
                {
                    CurrentDialog.ShowAdvanceIndicator();
                    ModalStates.Instance.SetClickAction(ModalState.Tutorial, () =>
                    {
                        clickAction();
                        return true;
                    });
                }
            }
            else
            {
                // A null action clears the tutorial modal entirely, which also removes any
                // full-screen click-to-advance set on it.
                ModalStates.Instance.Clear(ModalState.Tutorial);
                CurrentDialog.HideAdvanceIndicator();
            }
        }

        /// <summary>
        /// Example with the values the Show*Helper methods pass: the first animation plays at 1.5
        /// s, then at 6.5 s, 11.5 s and every 5 s after that.
        /// </summary>
        private void startHelperAnimationCycle(TutorialHelper helper, float initialDelay, float cycleDelay = 0)
        {
            MonoBehaviourUtil.SafeStopCoroutine(this, ref HelperAnimationCycler);

            if (XDebug.Verify(helper != null))
            {
                helper.ResetAnimationTrigger();
                // The first animation plays after initialDelay and then every cycleDelay; a
                // cycleDelay of 0 plays it once.
                HelperAnimationCycler = MonoBehaviourUtil.DoAfterDelay(this, initialDelay, () =>
                {
                    helper.TriggerAnimation();
                    if (cycleDelay > 0)
                    {
                        resetHelperAnimationCycle(helper, cycleDelay);
                    }
                });
            }
        }

        /// <summary>
        /// Schedules the next animation after cycleDelay, and each animation schedules the one
        /// after it.
        /// </summary>
        private void resetHelperAnimationCycle(TutorialHelper helper, float cycleDelay)
        {
            MonoBehaviourUtil.SafeStopCoroutine(this, ref HelperAnimationCycler);

            if (XDebug.Verify(helper != null))
            {
                // Each cycle schedules the next and stores it in HelperAnimationCycler, so a
                // single stop cancels the whole chain.
                HelperAnimationCycler = MonoBehaviourUtil.DoAfterDelay(this, cycleDelay, () =>
                {
                    helper.TriggerAnimation();
                    resetHelperAnimationCycle(helper, cycleDelay);
                });
            }
        }

        private void stopHelperAnimationCycle()
        {
            //stops the animation from being reset
            MonoBehaviourUtil.SafeStopCoroutine(this, ref HelperAnimationCycler);
        }

        /// <summary>
        /// Replaces any burn helper with a new one under TutorialBurnTarget for the given card's
        /// data and starts its repeating animation.
        /// </summary>
        private void ShowBurnHelper(CardData cardData)
        {
            MonoBehaviourUtil.SafeDestroyGameObject(ref BurnHelper);
            BurnHelper = Instantiate(BurnHelperPrefab, TutorialBurnTarget);
            if (XDebug.Verify(BurnHelper != null))
            {
                BurnHelper.Init(TutorialPlayer, cardData);
                startHelperAnimationCycle(BurnHelper, HelperAnimationInitialDelay, HelperAnimationCycleDelay);
            }
        }

        /// <summary>
        /// Same pattern for the attack helper, aimed at targetLaneIndex.
        /// </summary>
        private void ShowAttackHelper(Creature creature, int targetLaneIndex)
        {
            MonoBehaviourUtil.SafeDestroyGameObject(ref AttackHelper);
            AttackHelper = Instantiate(AttackHelperPrefab, TutorialBurnTarget);
            if (XDebug.Verify(AttackHelper != null))
            {
                AttackHelper.Init(TutorialPlayer, creature, targetLaneIndex);
                startHelperAnimationCycle(AttackHelper, HelperAnimationInitialDelay, HelperAnimationCycleDelay);
            }
        }

        /// <summary>
        /// Example with lanes 0..8: target 4 adds lanes 3, 5 and 4, in that order, and target 0
        /// adds lanes 1 and 0.
        /// </summary>
        private void ShowTridentAttackArrowsHelper(Creature creature, int targetLaneIndex)
        {
            Player opponentPlayer = GameController.Instance.GetOppositePlayer(creature.PlayerIdx);
            opponentPlayer.GetLaneIndexes(out int minLaneIndex, out int maxLaneIndex);
            var targetLanes = new List<Lane>();

            // Builds up to three arrows for the lanes left, right and same as the target; at an
            // end lane only two are added.
            if (targetLaneIndex > minLaneIndex)
            {
                targetLanes.Add(opponentPlayer.GetLaneByIndex(targetLaneIndex - 1));
            }
            if (targetLaneIndex < maxLaneIndex)
            {
                targetLanes.Add(opponentPlayer.GetLaneByIndex(targetLaneIndex + 1));
            }
            if (targetLaneIndex >= minLaneIndex && targetLaneIndex <= maxLaneIndex)
            {
                targetLanes.Add(opponentPlayer.GetLaneByIndex(targetLaneIndex));
            }

            ShowAttackArrowsHelper(creature, targetLanes.Select((lane) => new TutorialHelperAttackArrows.TargetDesc(lane)).ToArray());
        }

        /// <summary>
        /// Single-arrow form. It shows nothing when targetLaneIndex lies outside the opponent's
        /// lane range.
        /// </summary>
        private void ShowAttackArrowsHelper(Creature creature, int targetLaneIndex)
        {
            Player opponentPlayer = GameController.Instance.GetOppositePlayer(creature.PlayerIdx);
            opponentPlayer.GetLaneIndexes(out int minLaneIndex, out int maxLaneIndex);

            if (targetLaneIndex >= minLaneIndex && targetLaneIndex <= maxLaneIndex)
            {
                var targetLanes = new TutorialHelperAttackArrows.TargetDesc[] {
                    new TutorialHelperAttackArrows.TargetDesc(opponentPlayer.GetLaneByIndex(targetLaneIndex))
                };

                ShowAttackArrowsHelper(creature, targetLanes);
            }
        }

        /// <summary>
        /// Unlike the other helpers, the arrows helper gets no animation cycle.
        /// </summary>
        private void ShowAttackArrowsHelper(Creature creature, params TutorialHelperAttackArrows.TargetDesc[] arrows)
        {
            MonoBehaviourUtil.SafeDestroyGameObject(ref AttackArrowsHelper);
            AttackArrowsHelper = Instantiate(AttackArrowsHelperPrefab, TutorialBurnTarget);
            if (XDebug.Verify(AttackArrowsHelper != null))
            {
                AttackArrowsHelper.Init(TutorialPlayer, creature, arrows);
            }
        }

        /// <summary>
        /// Cast helper for the given card and lane, following the same replace-and-animate pattern.
        /// </summary>
        private void ShowCastHelper(CardData cardData, Lane targetLane)
        {
            MonoBehaviourUtil.SafeDestroyGameObject(ref CastHelper);
            CastHelper = Instantiate(CastHelperPrefab, TutorialBurnTarget);
            if (XDebug.Verify(CastHelper != null))
            {
                CastHelper.Init(TutorialPlayer, cardData, targetLane);
                startHelperAnimationCycle(CastHelper, HelperAnimationInitialDelay, HelperAnimationCycleDelay);
            }
        }

        private void changeDialogParent(Texture2D portrait, Transform newParent, Action onComplete)
        {
            // Reparenting or changing portrait happens only after the shown dialog has closed, so
            // the move is never visible; onComplete runs at once when nothing changes.
            if (CurrentDialog.transform.parent != newParent || CurrentDialog.portrait != portrait)
            {
                if (CurrentDialog.Shown)
                {
                    stopVoiceSequence();
                    CurrentDialog.Hide(false, () =>
                    {
                        // The whole texture, from (0,0) to (1,1), is used as the portrait.
                        CurrentDialog.SetPortrait(portrait, new Rect(Vector2.zero, Vector2.one));
                        CurrentDialog.transform.SetParent(newParent, false);

                        onComplete?.Invoke();
                    });
                }
                else
                {
                    CurrentDialog.SetPortrait(portrait, new Rect(Vector2.zero, Vector2.one));
                    CurrentDialog.transform.SetParent(newParent, false);

                    onComplete?.Invoke();
                }
            }
            else
            {
                onComplete?.Invoke();
            }
        }

        /// <summary>
        /// Story001 round 1: an intro popup, then the burn, summon and end-turn lessons, each
        /// started from the previous one's completion or event.
        /// </summary>
        private void TutorialStep_TurnOne_A()
        {
            ShowTutorialPopup(GetTutorialLoc("Story001_Intro"), () =>
            {
                HideTutorialPopup();
                changeDialogParent(PercyPortrait, TopDialog, TutorialStep_TurnOne_Burn_A);
            });
        }

        private void TutorialStep_TurnOne_Burn_A()
        {
            // The lockouts are lifted for the check because lockouts may feed into CanBurn; they
            // are locked again before the dialog.
            Lockouts.UnlockAll();

            if (TutorialPlayer.CanBurn)
            {
                Lockouts.LockAll();

                // GUID.Invalid picks the highest-cost card in hand, so a burn is always offered
                // while the hand is not empty.
                Card burnCard = findForcedBurnCard(GUID.Invalid);
                if (XDebug.Verify(burnCard != null))
                {
                    var burnName = Localization.Get(burnCard.Name);
                    // clickToComplete is false, so the last segment moves on by timer rather than
                    // by click. The dialog stays shown, which keeps HandleCardDropError routing
                    // wrong drops to the fail lines.
                    ShowCharacterDialog("BurnCard_Intro", new string[] { burnName }, true, false, () => TutorialStep_TurnOne_Burn_B(burnCard));
                }
                else
                {
                    EndCurrentTutorial();
                }
            }
            else
            {
                TutorialStep_TurnOne_Summon_A();
            }
        }

        private void TutorialStep_TurnOne_Burn_B(Card burnCard)
        {
            var burnName = Localization.Get(burnCard.Name);
            // The fail lines get the burn card's name as their argument.
            SetAttemptFailTextKey("BurnCard_AttemptFail", new string[] { burnName });

            {
                string fmt = GetTutorialLoc("Hint_BurnCard");
                string text = string.Format(fmt, burnName);
                // Placed relative to TutorialArea's own position rather than to a game object, and
                // shown after the default click delay.
                ShowTutorialHintInfo(text, getTutorialHintOffset(TutorialArea.transform, new Vector2(-400, -80)), TutorialHintInfoArrow.None, false, DefaultClickActionDelay);
            }

            Lockouts.ForceBurn(burnCard.CardGuid);
            ShowBurnHelper(burnCard.CardData);

            // Both the start and the end of the burn are handled, because each registered action
            // fires only once.
            setTutorialEventAction(TutorialEvent.BurnBegin, TutorialStep_TurnOne_OnBurn);
            setTutorialEventAction(TutorialEvent.BurnEnd, TutorialStep_TurnOne_OnBurnEnd);
        }

        private void TutorialStep_TurnOne_OnBurn(TutorialEventParams tutorialEventParams)
        {
            HideHelper(BurnHelper);
            ClearAttemptFailTextKey();

            HideAllTutorialHintInfos();

            // Once the burn starts, the mana count and the gem bar are pointed out.
            ShowTutorialHintInfo(GetTutorialLoc("Hint_ManaCount"), getTutorialHintOffset(TutorialPlayer.ManaBar.ManaBubble.transform, new Vector2(0, 20)), TutorialHintInfoArrow.Down);
            ShowTutorialHintInfo(GetTutorialLoc("Hint_ManaGems"), getTutorialHintOffset(TutorialPlayer.ManaBar.transform, new Vector2(-180, 0)), TutorialHintInfoArrow.Left);
        }

        private void TutorialStep_TurnOne_OnBurnEnd(TutorialEventParams tutorialEventParams)
        {
            ShowCharacterDialog("BurnCard_CardBurned", null, true, true, TutorialStep_TurnOne_Summon_A);
        }

        private void TutorialStep_TurnOne_Summon_A()
        {
            // Everything is locked while the dialog moves, and Summon_Ab lifts the locks only to
            // check what can be cast.
            Lockouts.LockAll();

            changeDialogParent(PercyPortrait, TopDialog, TutorialStep_TurnOne_Summon_Ab);
        }

        private void TutorialStep_TurnOne_Summon_Ab()
        {
            HideAllTutorialHintInfos();

            Lockouts.UnlockAll();

            // The highest-cost castable creature; with none, the turn ends without a summon.
            Card creatureCard = findCanBeCastCard(CardType.Creature, GUID.Invalid);
            if (creatureCard != null)
            {
                Lockouts.LockAll();

                var creatureName = Localization.Get(creatureCard.Name);
                ShowCharacterDialog("Summon_Intro", new string[] { creatureName }, true, false, () => TutorialStep_TurnOne_Summon_B(creatureCard));
            }
            else
            {
                TutorialStep_TurnOne_End();
            }
        }

        private void TutorialStep_TurnOne_Summon_B(Card creatureCard)
        {
            // Any lane is accepted, even though the hint and the helper point at lane 4.
            Lockouts.ForceCast(creatureCard.CardGuid, IID.Invalid, BitSet64.All);

            // Lane 4 is used as a fixed lane for the lane hint and cast helper.
            ShowTutorialHintInfo(GetTutorialLoc("Hint_Lanes"), getTutorialHintOffset(TutorialPlayer.GetLaneByIndex(4).transform, new Vector2(0, -40)), TutorialHintInfoArrow.Up);

            if (XDebug.Verify(creatureCard != null && creatureCard.CanBeCast()))
            {
                var creatureName = Localization.Get(creatureCard.Name);
                SetAttemptFailTextKey("Summon_SummonAttemptFail", new string[] { creatureName });

                // Summon start and end are both awaited; the end handler receives the new
                // creature.
                setTutorialEventAction(TutorialEvent.SummonBegin, (TutorialEventParams args) => TutorialStep_TurnOne_OnSummonBegin());
                setTutorialEventAction(TutorialEvent.SummonEnd, (TutorialEventParams args) => TutorialStep_TurnOne_OnSummonEnd(args.creature));
                ShowCastHelper(creatureCard.CardData, TutorialPlayer.Team.GetLaneByIndex(4));
            }
            else
            {
                EndCurrentTutorial();
            }
        }

        /// <summary>
        /// As the summon starts, everything is locked again, and the helper and the fail lines go
        /// away.
        /// </summary>
        private void TutorialStep_TurnOne_OnSummonBegin()
        {
            HideAllTutorialHintInfos();
            Lockouts.LockAll();
            HideHelper(CastHelper);
            ClearAttemptFailTextKey();
        }

        private void TutorialStep_TurnOne_OnSummonEnd(Creature creature)
        {
            HideAllTutorialHintInfos();
            // The hint sits to the left of the new creature's lane with a Right arrow.
            // ShowTutorialHintInfo_TargetLane flips it near the low-index end.
            ShowTutorialHintInfo_TargetLane(GetTutorialLoc("Hint_CreatureSummoningSickness"), creature.lane, new Vector2(-40, 0), TutorialHintInfoArrow.Right);

            ShowCharacterDialog("Summon_Outro", null, true, false, TutorialStep_TurnOne_PressEnd);
        }

        private void TutorialStep_TurnOne_PressEnd()
        {
            HideAllTutorialHintInfos();

            ShowTutorialHintInfo(GetTutorialLoc("Hint_EndTurn"), getTutorialHintOffset_EndTurnButton(), TutorialHintInfoArrow.Right, false, DefaultClickActionDelay);

            // End turn is unlocked only now; Update locked it when the step began.
            Lockouts.UnlockEndTurn();

            setTutorialEventAction(TutorialEvent.EndTurn, (TutorialEventParams args) => TutorialStep_TurnOne_End());
        }

        private void TutorialStep_TurnOne_End()
        {
            EndCurrentTutorial();
        }

        /// <summary>
        /// Story001 round 2: mana refresh, a second burn, a summon into the most central free lane,
        /// then the first attack.
        /// </summary>
        private void TutorialStep_TurnTwo_A()
        {
            Lockouts.LockAll();

            changeDialogParent(PercyPortrait, TopDialog, TutorialStep_TurnTwo_Ab);
        }

        private void TutorialStep_TurnTwo_Ab()
        {
            Lockouts.UnlockAll();

            if (TutorialPlayer.CanBurn)
            {
                Lockouts.LockAll();

                ShowTutorialHintInfo(GetTutorialLoc("Hint_ManaRefresh"), getTutorialHintOffset(TutorialPlayer.ManaBar.transform, new Vector2(-180, 0)), TutorialHintInfoArrow.Left);

                ShowCharacterDialog("TurnTwo_Intro", null, true, true, TutorialStep_TurnTwo_Burn_A);
            }
            else
            {
                TutorialStep_TurnTwo_Burn_A();
            }
        }

        private void TutorialStep_TurnTwo_Burn_A()
        {
            Lockouts.LockAll();
            HideAllTutorialHintInfos();

            changeDialogParent(PercyPortrait, TopDialog, TutorialStep_TurnTwo_Burn_Ab);
        }

        private void TutorialStep_TurnTwo_Burn_Ab()
        {
            Lockouts.UnlockAll();

            if (TutorialPlayer.CanBurn)
            {
                Lockouts.LockAll();
                // Prefers the named card, and otherwise takes the highest-cost card in hand.
                Card burnCard = findForcedBurnCard(ForlornSpiritCardGuid);
                // findForcedBurnCard returns null only for an empty hand, and burnCard is not
                // checked before use.
                var burnName = Localization.Get(burnCard.Name);
                ShowCharacterDialog("BurnCard2_Intro", new string[] { burnName }, true, false, () => TutorialStep_TurnTwo_Burn_B(burnCard));
            }
            else
            {
                TutorialStep_TurnTwo_Summon_A();
            }
        }

        private void TutorialStep_TurnTwo_Burn_B(Card burnCard)
        {
            Lockouts.ForceBurn(burnCard.CardGuid);
            // IsInHand is checked because the card was chosen before the dialog ran.
            if (TutorialPlayer.CanBurn && XDebug.Verify(burnCard.IsInHand))
            {
                var burnName = Localization.Get(burnCard.Name);
                SetAttemptFailTextKey("BurnCard2_AttemptFail", new string[] { burnName });

                string fmt = GetTutorialLoc("Hint_BurnCard");
                ShowTutorialHintInfo(string.Format(fmt, burnName), getTutorialHintOffset(TutorialArea.transform, new Vector2(-400, -80)), TutorialHintInfoArrow.None);

                ShowBurnHelper(burnCard.CardData);

                setTutorialEventAction(TutorialEvent.BurnBegin, TutorialStep_TurnTwo_Burn_OnBurn);
                setTutorialEventAction(TutorialEvent.BurnEnd, TutorialStep_TurnTwo_Burn_OnBurnEnd);
            }
            else
            {
                EndCurrentTutorial();
            }
        }

        private void TutorialStep_TurnTwo_Burn_OnBurn(TutorialEventParams tutorialEventParams)
        {
            HideHelper(BurnHelper);
            ClearAttemptFailTextKey();
            HideAllTutorialHintInfos();
        }

        private void TutorialStep_TurnTwo_Burn_OnBurnEnd(TutorialEventParams tutorialEventParams)
        {
            TutorialStep_TurnTwo_Summon_A();
        }

        private void TutorialStep_TurnTwo_Summon_A()
        {
            Lockouts.LockAll();

            changeDialogParent(PercyPortrait, TopDialog, TutorialStep_TurnTwo_Summon_Ab);
        }

        private void TutorialStep_TurnTwo_Summon_Ab()
        {
            Lockouts.UnlockAll();

            Card creatureCard = findCanBeCastCard(CardType.Creature, GUID.Invalid);
            // The lane is chosen before the dialog and checked again once it ends.
            Lane selectedLane = findUnoccupiedLane(TutorialPlayer);

            if (creatureCard != null && selectedLane != null)
            {
                Lockouts.LockAll();

                var creatureName = Localization.Get(creatureCard.Name);
                ShowCharacterDialog("Summon2_Intro", new string[] { creatureName }, true, false, () => TutorialStep_TurnTwo_Summon_B(creatureCard, selectedLane));
            }
            else
            {
                TutorialStep_TurnTwo_Attack_A();
            }
        }

        private void TutorialStep_TurnTwo_Summon_B(Card creatureCard, Lane selectedLane)
        {
            Lockouts.ForceCast(creatureCard.CardGuid, IID.Invalid, BitSet64.All);

            ShowTutorialHintInfo(GetTutorialLoc("Hint_PlayableCardsInHand"), getTutorialHintOffset(TutorialArea.transform, new Vector2(-400, -80)), TutorialHintInfoArrow.None);

            // The lane chosen before the dialog must still be empty.
            if (XDebug.Verify(creatureCard.CanBeCast() && selectedLane.CreatureInLane == null))
            {
                var creatureName = Localization.Get(creatureCard.Name);
                SetAttemptFailTextKey("Summon2_SummonAttemptFail", new string[] { creatureName });

                setTutorialEventAction(TutorialEvent.SummonBegin, (TutorialEventParams args) => TutorialStep_TurnTwo_Summon_OnSummonBegin());
                setTutorialEventAction(TutorialEvent.SummonEnd, (TutorialEventParams args) => TutorialStep_TurnTwo_Summon_OnSummonEnd(args.creature));
                ShowCastHelper(creatureCard.CardData, selectedLane);
            }
            else
            {
                EndCurrentTutorial();
            }
        }

        private void TutorialStep_TurnTwo_Summon_OnSummonBegin()
        {
            HideAllTutorialHintInfos();
            Lockouts.LockAll();
            HideHelper(CastHelper);
            ClearAttemptFailTextKey();
        }

        private void TutorialStep_TurnTwo_Summon_OnSummonEnd(Creature creature)
        {
            Lockouts.LockAll();

            HideAllTutorialHintInfos();
            // Fixed position in TutorialArea space, not projected from a game object.
            ShowTutorialHintInfo(GetTutorialLoc("Hint_AwakenAbility"), new Vector2(-280, -120), TutorialHintInfoArrow.Right);
            
            // Any zoomed card is unzoomed first so the new creature can be zoomed to show its
            // awaken ability.
            if (SelectionController.FrontPlayer != null && SelectionController.FrontPlayer.CanBeUnzoomed())
            {
                SelectionController.FrontPlayer.Unzoom();
            }
            // Zooming the new creature shows its card next to the awaken-ability hint.
            creature.Zoom(true, false);
            HideCharacterDialog();

            // consumesClicks keeps the advancing click from reaching the board underneath.
            SetFullscreenClickToAdvance(TutorialStep_TurnTwo_Attack_A, consumesClicks: true);
        }

        private void TutorialStep_TurnTwo_Attack_A()
        {
            if (SelectionController.FrontPlayer != null && SelectionController.FrontPlayer.CanBeUnzoomed())
            {
                SelectionController.FrontPlayer.Unzoom();
            }

            Lockouts.LockAll();

            // The attack lesson uses the bottom anchor.
            changeDialogParent(PercyPortrait, BottomDialog, TutorialStep_TurnTwo_Attack_B);
        }

        private void TutorialStep_TurnTwo_Attack_B()
        {
            HideAllTutorialHintInfos();
            Lockouts.UnlockAll();

            Creature creature = findAttackCreature();
            if (creature != null)
            {
                Lockouts.LockAll();

                ShowTutorialHintInfo_TargetLane(GetTutorialLoc("Hint_CreatureAttackReady"), creature.lane, new Vector2(40, 0), TutorialHintInfoArrow.Left);

                var creatureName = Localization.Get(creature.Name);
                ShowCharacterDialog("Attack_Intro", new string[] { creatureName }, true, true, () => TutorialStep_TurnTwo_Attack_C(creature));
            }
            else
            {
                TutorialStep_TurnTwo_End();
            }
        }

        private void TutorialStep_TurnTwo_Attack_C(Creature creature)
        {
            HideAllTutorialHintInfos();

            // threaten before an attack
            var creatureName = Localization.Get(creature.Name);
            ShowCharacterDialog("Attack_Threaten", new string[] { creatureName }, true, true, () => TutorialStep_TurnTwo_Attack_D(creature));
            // The arrows show the lanes this creature threatens while the threaten dialog runs,
            // and Attack_D hides them.
            ShowTridentAttackArrowsHelper(creature, creature.Lane);
        }

        private void TutorialStep_TurnTwo_Attack_D(Creature creature)
        {
            HideAllTutorialHintInfos();
            HideHelper(AttackArrowsHelper);

            Lockouts.ForceAttack();
            if (XDebug.Verify(creature != null && creature.CanAttack))
            {
                ShowTutorialHintInfo_TargetLane(GetTutorialLoc("Hint_CreatureAttackPlayer"), creature.lane, new Vector2(-40, 40), TutorialHintInfoArrow.Right);
                var creatureName = Localization.Get(creature.Name);
                // There is no onComplete: the text runs out and stays shown while the step waits
                // for the Attack event.
                ShowCharacterDialog("Attack_Attack", new string[] { creatureName }, true, false, null);
                var attemptFailText = Localization.Get(creature.Name);
                SetAttemptFailTextKey("Attack_AttemptFail", new string[] { attemptFailText });

                setTutorialEventAction(TutorialEvent.Attack, (TutorialEventParams args) => TutorialStep_TurnTwo_Attack_OnAttack());
                ShowAttackHelper(creature, creature.Lane);
            }
            else
            {
                EndCurrentTutorial();
            }
        }

        private void TutorialStep_TurnTwo_Attack_OnAttack()
        {
            Lockouts.LockAll();
            HideHelper(AttackHelper);
            ClearAttemptFailTextKey();

            HideAllTutorialHintInfos();
            ShowTutorialHintInfo(GetTutorialLoc("Hint_EnemyPlayerHealth"), getTutorialHintOffset(TutorialPlayer.Opposite.Portrait.Health.transform, new Vector2(110, -20)), TutorialHintInfoArrow.Right, false, DefaultClickActionDelay);

            // The outro has no onComplete, and the step now waits for EndTurn.
            ShowCharacterDialog("TurnTwo_Outro", null, true, false, null);

            // The end-turn hint waits two extra seconds because the outro dialog auto-advances
            // rather than waiting for a click.
            ShowTutorialHintInfo(GetTutorialLoc("Hint_EndTurn"), getTutorialHintOffset_EndTurnButton(), TutorialHintInfoArrow.Right, false, DefaultClickActionDelay+2); // extra delay since auto advance
            Lockouts.UnlockEndTurn();

            setTutorialEventAction(TutorialEvent.EndTurn, (TutorialEventParams args) => TutorialStep_TurnTwo_End());
        }

        private void TutorialStep_TurnTwo_End()
        {
            EndCurrentTutorial();
        }

        /// <summary>
        /// Story001 round 3: a blocker intro, a spell on an enemy creature, up to two attacks, and
        /// a final burn.
        /// </summary>
        private void TutorialStep_TurnThree_A()
        {
            Lockouts.LockAll();

            changeDialogParent(PercyPortrait, BottomDialog, TutorialStep_TurnThree_Ab);
        }

        private void TutorialStep_TurnThree_Ab()
        {
            Lockouts.LockAll();

            // The first enemy creature is treated as the blocker.
            Creature blocker = findTargetCreature(GUID.Invalid);
            if (blocker != null)
            {
                // The player creature facing the blocker is taken from the same lane index; with
                // no creature there the tutorial ends.
                Creature attackerLane = TutorialPlayer.Team.Lanes.GetCreature(blocker.lane.Index);
                if (XDebug.Verify(attackerLane != null))
                {
                    ShowTutorialHintInfo_TargetLane(GetTutorialLoc("Hint_Attacker"), attackerLane.lane, new Vector2(-20, 40), TutorialHintInfoArrow.Right);
                    ShowTutorialHintInfo_TargetLane(GetTutorialLoc("Hint_Blocker"), blocker.lane, new Vector2(0, 40), TutorialHintInfoArrow.Down);
                    // Arrows from the player's creature show which lanes it could attack past the
                    // blocker.
                    ShowTridentAttackArrowsHelper(attackerLane, attackerLane.Lane);

                    ShowCharacterDialog("TurnThree_Intro", new string[] { Localization.Get(blocker.Name) }, true, true, () => TutorialStep_TurnThree_IntroEnd() );
                }
                else
                {
                    EndCurrentTutorial();
                }
            }
            else
            {
                TutorialStep_TurnThree_Cast_A();
            }
        }

        private void TutorialStep_TurnThree_IntroEnd()
        {
            HideAllTutorialHintInfos();
            HideHelper(AttackArrowsHelper);

            TutorialStep_TurnThree_Cast_A();
        }

        private void TutorialStep_TurnThree_Cast_A()
        {
            // The spell lesson uses the center anchor.
            changeDialogParent(PercyPortrait, CenterDialog, TutorialStep_TurnThree_Cast_Ab);
        }

        private void TutorialStep_TurnThree_Cast_Ab()
        {
            Lockouts.UnlockAll();

            Card spellCard = findCanBeCastCard(CardType.Spell, GUID.Invalid);
            Creature targetCreature = findTargetCreature(GUID.Invalid);

            if (spellCard != null && targetCreature != null)
            {
                Lockouts.LockAll();

                ShowCharacterDialog("Cast_Intro", new string[] { Localization.Get(spellCard.Name), Localization.Get(targetCreature.Name) }, true, false, () => TutorialStep_TurnThree_Cast_B(spellCard, targetCreature));
            }
            else
            {
                TutorialStep_TurnThree_Attack_A();
            }
        }
        
        private void TutorialStep_TurnThree_Cast_B(Card spellCard, Creature targetCreature)
        {
            // The lockouts are lifted before the castability check, as in the other steps.
            Lockouts.UnlockAll();
            if (XDebug.Verify(spellCard.CanBeCast() && targetCreature != null))
            {
                // Only this spell may be cast, and only at the chosen creature.
                Lockouts.ForceCast(spellCard.CardGuid, targetCreature.Iid, BitSet64.All);

                var cardName = Localization.Get(spellCard.Name);
                var targetName = Localization.Get(targetCreature.Name);
                string template = GetTutorialLoc("Hint_IgnitionCreatureHealth");
                string text = string.Format(template, cardName, targetName);
                ShowTutorialHintInfo(text, getTutorialHintOffset(targetCreature.transform, new Vector2(20, 20)), TutorialHintInfoArrow.Left);

                string[] textArgs = new string[] { Localization.Get(spellCard.Name), Localization.Get(targetCreature.Name) };
                SetAttemptFailTextKey("Cast_AttemptFail", textArgs);

                setTutorialEventAction(TutorialEvent.CastSpell, (TutorialEventParams args) => TutorialStep_TurnThree_Cast_OnCast(textArgs));
                ShowCastHelper(spellCard.CardData, targetCreature.lane);
            }
            else
            {
                TutorialStep_TurnThree_Attack_A();
            }
        }
        
        private void TutorialStep_TurnThree_Cast_OnCast(string[] textArgs)
        {
            Lockouts.LockAll();
            HideHelper(CastHelper);
            ClearAttemptFailTextKey();

            HideAllTutorialHintInfos();

            TutorialStep_TurnThree_Attack_A();
        }

        private void TutorialStep_TurnThree_Attack_A()
        {
            changeDialogParent(PercyPortrait, BottomDialog, TutorialStep_TurnThree_Attack_Ab);
        }

        private void TutorialStep_TurnThree_Attack_Ab()
        {
            Lockouts.UnlockAll();

            // Two attack stages: Attack_Ab waits for a first attack, and Attack_B waits for a
            // second one when another creature can still attack. Then the burn lesson follows.
            if (findAttackCreature() != null)
            {
                Lockouts.ForceAttack();
            
                ShowCharacterDialog("Attack2_Intro", null, true, false, null);
                setTutorialEventAction(TutorialEvent.Attack, (TutorialEventParams args) => TutorialStep_TurnThree_Attack_B());
            }
            else
            {
                TutorialStep_TurnThree_Burn_A();
            }
        }

        private void TutorialStep_TurnThree_Attack_B()
        {
            Lockouts.UnlockAll();

            if (findAttackCreature() != null)
            {
                Lockouts.ForceAttack();

                ShowCharacterDialog("Attack2_Next", null, true, false, null);
                setTutorialEventAction(TutorialEvent.Attack, (TutorialEventParams args) => TutorialStep_TurnThree_Burn_A());
            }
            else
            {
                TutorialStep_TurnThree_Burn_A();
            }
        }

        private void TutorialStep_TurnThree_Burn_A()
        {
            Lockouts.LockAll();

            changeDialogParent(PercyPortrait, TopDialog, TutorialStep_TurnThree_Burn_Ab);
        }

        private void TutorialStep_TurnThree_Burn_Ab()
        {
            Lockouts.UnlockAll();

            if (TutorialPlayer.CanBurn)
            {
                // GUID.Invalid lets any card be burned.
                Lockouts.ForceBurn(GUID.Invalid);

                ShowCharacterDialog("Burn3_Intro", null, true, false, null);
                // If no Burn3_AttemptFail0 line resolves, the fail key is cleared.
                SetAttemptFailTextKey("Burn3_AttemptFail", null);
                ShowTutorialHintInfo(GetTutorialLoc("Hint_Burn_Embers"), getTutorialHintOffset(TutorialPlayer.ManaBar.ManaBubble.transform, new Vector2(20, 20)), TutorialHintInfoArrow.Left, false, HelperAnimationInitialDelay);

                setTutorialEventAction(TutorialEvent.BurnBegin, (TutorialEventParams args) => TutorialStep_TurnThree_Burn_OnBurn());
                setTutorialEventAction(TutorialEvent.BurnEnd, (TutorialEventParams args) => TutorialStep_TurnThree_Burn_OnBurnEnd());
            }
            else
            {
                TutorialStep_TurnThree_End();
            }
        }

        private void TutorialStep_TurnThree_Burn_OnBurn()
        {
            HideAllTutorialHintInfos();
            ClearAttemptFailTextKey();
        }

        private void TutorialStep_TurnThree_Burn_OnBurnEnd()
        {
            ShowCharacterDialog("Burn3_Outro", null, true, true, TutorialStep_TurnThree_End);
        }

        private void TutorialStep_TurnThree_End()
        {
            EndCurrentTutorial();
        }

        /// <summary>
        /// Story002 round 1: an intro popup, a free burn, then summoning a named creature opposite
        /// an enemy.
        /// </summary>
        private void TutorialGameTwo_TurnOne_A()
        {
            Lockouts.LockAll();
            
            ShowTutorialPopup(GetTutorialLoc("Story002_Intro"), () =>
            {
                HideTutorialPopup();
                TutorialGameTwo_TurnOne_Burn_A();
            });
        }

        private void TutorialGameTwo_TurnOne_Burn_A()
        {
            Lockouts.LockAll();
            HideAllTutorialHintInfos();

            changeDialogParent(PercyPortrait, CenterDialog, TutorialGameTwo_TurnOne_Burn_Ab);
        }

        private void TutorialGameTwo_TurnOne_Burn_Ab()
        {
            Lockouts.UnlockAll();

            if (TutorialPlayer.CanBurn)
            {
                ShowCharacterDialog("Game2_BurnA", null, true, false, TutorialGameTwo_TurnOne_Burn_Ac);
            }
            else
            {
                TutorialGameTwo_TurnOne_Summon_A();
            }
        }

        private void TutorialGameTwo_TurnOne_Burn_Ac()
        {
            {
                string fmt = GetTutorialLoc("Hint_Game2_BurnA");
                string text = string.Format(fmt);
                ShowTutorialHintInfo(text, getTutorialHintOffset(TutorialArea.transform, new Vector2(-400, -120)), TutorialHintInfoArrow.None, false, 0f);
            }

            // Any card may be burned here; only casting and creature actions are blocked.
            Lockouts.ForceBurn(GUID.Invalid);
            setTutorialEventAction(TutorialEvent.BurnBegin, (TutorialEventParams args) => TutorialGameTwo_TurnOne_Burn_OnBurn());
            setTutorialEventAction(TutorialEvent.BurnEnd, (TutorialEventParams args) => TutorialGameTwo_TurnOne_Burn_OnBurnEnd());
            SetAttemptFailTextKey("Game2_Burn_AttemptFail", null);
        }

        private void TutorialGameTwo_TurnOne_Burn_OnBurn()
        {
            ClearAttemptFailTextKey();
            HideAllTutorialHintInfos();
        }

        private void TutorialGameTwo_TurnOne_Burn_OnBurnEnd()
        {
            TutorialGameTwo_TurnOne_Summon_A();
        }

        private void TutorialGameTwo_TurnOne_Summon_A()
        {
            Lockouts.LockAll();

            changeDialogParent(PercyPortrait, CenterDialog, TutorialGameTwo_TurnOne_Summon_Ab);
        }

        private void TutorialGameTwo_TurnOne_Summon_Ab()
        {
            Lockouts.UnlockAll();

            // Prefers the named creature card, and otherwise takes the highest-cost castable
            // creature.
            Card creatureCard = findCanBeCastCard(CardType.Creature, MinitaurCardGuid);
            Creature targetCreature = findTargetCreature(GUID.Invalid);

            if (creatureCard != null && targetCreature != null)
            {
                Lockouts.LockAll();

                string cardName = Localization.Get(creatureCard.Name);
                string targetName = Localization.Get(targetCreature.Name);

                // The tutorial lane with the same index as the enemy's lane, so the summon faces
                // it.
                var forcedLane = TutorialPlayer.Team.GetLaneByIndex(targetCreature.Lane);
                // After this dialog, the dialog moves to the top anchor before the next one.
                ShowCharacterDialog("Game2_SummonA", new string[] { cardName, targetName }, true, true,
                    () => changeDialogParent(PercyPortrait, TopDialog,
                        () => TutorialGameTwo_TurnOne_Summon_B(creatureCard, targetCreature, forcedLane)
                    )
                );
            }
            else
            {
                TutorialGameTwo_TurnOne_End();
            }
        }

        private void TutorialGameTwo_TurnOne_Summon_B(Card creatureCard, Creature targetCreature, Lane forcedLane)
        {
            string cardName = Localization.Get(creatureCard.Name);
            string targetName = Localization.Get(targetCreature.Name);

            ShowCharacterDialog("Game2_SummonB", new string[] { cardName, targetName }, true, false, () => TutorialGameTwo_TurnOne_Summon_C(creatureCard, targetCreature, forcedLane));
            SetAttemptFailTextKey("Game2_Summon_AttemptFail", new string[] { cardName, targetName });
        }

        private void TutorialGameTwo_TurnOne_Summon_C(Card creatureCard, Creature targetCreature, Lane forcedLane)
        {
            // Casting is restricted to this card, but any lane is accepted; the summon's lane is
            // judged afterwards.
            Lockouts.ForceCast(creatureCard.CardGuid, IID.Invalid, BitSet64.All);

            if (XDebug.Verify(creatureCard.CanBeCast() && forcedLane.CreatureInLane == null))
            {
                setTutorialEventAction(TutorialEvent.SummonBegin, (TutorialEventParams args) => TutorialGameTwo_TurnOne_Summon_OnSummonBegin());
                setTutorialEventAction(TutorialEvent.SummonEnd, (TutorialEventParams args) => TutorialGameTwo_TurnOne_Summon_OnSummonEnd(args.creature));
                // The arrows are drawn from the enemy creature and show which lanes it threatens.
                ShowTridentAttackArrowsHelper(targetCreature, targetCreature.Lane);
                ShowCastHelper(creatureCard.CardData, forcedLane);
            }
            else
            {
                EndCurrentTutorial();
            }
        }

        private void TutorialGameTwo_TurnOne_Summon_OnSummonBegin()
        {
            Lockouts.LockAll();
            HideAllTutorialHintInfos();
            HideHelper(CastHelper);
            HideHelper(AttackArrowsHelper);
            ClearAttemptFailTextKey();
        }

        private void TutorialGameTwo_TurnOne_Summon_OnSummonEnd(Creature creature)
        {
            var sGame = GameController.Instance.SGame;
            // State-side creature, used for the lane threat check.
            var sCreature = sGame.GetEntity<SCreature>(creature.Iid);

            Creature firstEnemyCreature = OpponentPlayer.Creatures.FirstOrDefault();
            if (firstEnemyCreature != null)
            {
                var threaten = sCreature.ThreatensLane(sGame, firstEnemyCreature.TeamIndex, firstEnemyCreature.Lane);
                // A summon that at least flanks the first enemy creature counts as correct;
                // anything weaker gets the wrong-lane line first.
                if (threaten >= ThreatenResult.CanAttack)
                {
                    TutorialGameTwo_TurnOne_PreEnd(creature);
                }
                else
                {
                    string cardName = Localization.Get(creature.Name);
                    string targetName = Localization.Get(firstEnemyCreature.Name);
                    ShowCharacterDialog("Game2_Summon_WrongLane", new string[] { cardName, targetName }, true, true,
                        () => TutorialGameTwo_TurnOne_PreEnd(creature)
                    );
                }
            }
            else
            {
                TutorialGameTwo_TurnOne_PreEnd(creature);
            }
        }

        private void TutorialGameTwo_TurnOne_PreEnd(Creature creature)
        {
            HideCharacterDialog();

            // Example with lanes 0..8: a creature in lane 0, 1, 7 or 8 hands the stat hints to the
            // first enemy creature.
            Creature hintCreature = creature;
            TutorialPlayer.GetLaneIndexes(out int minIndex, out int maxIndex);
            // Creatures within one lane of either end would push the stat hints off screen, so the
            // first enemy creature is used instead when one exists.
            if (hintCreature.Lane <= minIndex+1 || hintCreature.Lane >= maxIndex-1)
            {
                if (OpponentPlayer.Creatures.Count() > 0)
                {
                    hintCreature = OpponentPlayer.Creatures.FirstOrDefault();
                }
            }
            
            ShowTutorialHintInfo(GetTutorialLoc("Hint_CreatureStrength"), getTutorialHintOffset(hintCreature.PowerTextAnchor.transform, new Vector2(0, -20)), TutorialHintInfoArrow.Right);
            ShowTutorialHintInfo(GetTutorialLoc("Hint_CreatureHealth"), getTutorialHintOffset(hintCreature.HealthTextAnchor.transform, new Vector2(0, -20)), TutorialHintInfoArrow.Left);

            // The end-turn hint appears after 4 s.
            ShowTutorialHintInfo(GetTutorialLoc("Hint_EndTurn"), getTutorialHintOffset_EndTurnButton(), TutorialHintInfoArrow.Right, false, DefaultClickActionDelay+2);
            setTutorialEventAction(TutorialEvent.EndTurn, (TutorialEventParams args) => TutorialGameTwo_TurnOne_End());
            Lockouts.UnlockEndTurn();
        }

        private void TutorialGameTwo_TurnOne_End()
        {
            EndCurrentTutorial();
        }

        /// <summary>
        /// Runs during the opponent's round-2 turn, and its EndTurn action ends this tutorial.
        /// </summary>
        private void TutorialGameTwo_OpponentTurnTwo_A()
        {
            setTutorialEventAction(TutorialEvent.EndTurn, (TutorialEventParams args) => TutorialGameTwo_OpponentTurnTwo_OnEndTurn());

            // The first enemy creature that can attack.
            Creature attackCreature = null;
            foreach (var creature in OpponentPlayer.Creatures)
            {
                if (creature.CanAttack)
                {
                    attackCreature = creature;
                    break;
                }
            }

            if (attackCreature != null)
            {
                // The AI is held for 6 s so the player can read the attack hint; hints stay up
                // until 10 s. These timers are not cancelled if the tutorial ends earlier.
                Lockouts.LockAI();

                var attackCreatureName = Localization.Get(attackCreature.Name);
                // The hint text depends on whether that attack can reach the player through its
                // lane.
                if (attackCreature.CanAttackPlayerThroughLane(TutorialPlayer.Index, attackCreature.Lane))
                {
                    ShowTutorialHintInfo_TargetLane(string.Format(GetTutorialLoc("Hint_Game2_AttackNotBlocked"), attackCreatureName), attackCreature.lane, Vector2.zero, TutorialHintInfoArrow.Right);
                }
                else
                {
                    ShowTutorialHintInfo_TargetLane(string.Format(GetTutorialLoc("Hint_Game2_AttackBlocked"), attackCreatureName), attackCreature.lane, Vector2.zero, TutorialHintInfoArrow.Right);
                }

                MonoBehaviourUtil.DoAfterDelay(this, 6, TutorialGameTwo_OpponentTurnTwo_Resume);
                MonoBehaviourUtil.DoAfterDelay(this, 10, TutorialGameTwo_OpponentTurnTwo_HideHints);
            }
            else
            {
                EndCurrentTutorial();
            }
        }

        private void TutorialGameTwo_OpponentTurnTwo_Resume()
        {
            Lockouts.UnlockAI();
        }

        private void TutorialGameTwo_OpponentTurnTwo_HideHints()
        {
            HideAllTutorialHintInfos();
        }
        
        private void TutorialGameTwo_OpponentTurnTwo_OnEndTurn()
        {
            EndCurrentTutorial();
        }

        /// <summary>
        /// Each of the two Game 2 lessons is shown at most once per match.
        /// </summary>
        private bool GameTwoMultiblockerShown = false;
        /// <summary>
        /// Finds the first tutorial creature able to attack two or more enemy lanes and queues the
        /// multiblocker lesson for it. It returns true once the lesson is queued.
        /// </summary>
        private bool TutorialGameTwo_TryMultiblocker()
        {
            if (GameTwoMultiblockerShown)
            {
                return false;
            }

            foreach (var creature in TutorialPlayer.Creatures)
            {
                var blockers = new List<Lane>();
                foreach (Creature enemyCreature in OpponentPlayer.Creatures)
                {
                    if (creature.CanAttackLane(enemyCreature.lane))
                    {
                        blockers.Add(enemyCreature.lane);
                    }
                }

                if (blockers.Count >= 2)
                {
                    changeDialogParent(PercyPortrait, BottomDialog, () => TutorialGameTwo_DoMultiblocker(creature, blockers));
                    // Marked shown when chosen, not when the dialog appears, so a second call in
                    // the same frame cannot queue it twice.
                    GameTwoMultiblockerShown = true;
                    return true;
                }
            }

            return false;
        }

        private void TutorialGameTwo_DoMultiblocker(Creature creature, List<Lane> blockers)
        {
            var creatureName = Localization.Get(creature.Name);
            ShowTutorialHintInfo_TargetLane(string.Format(GetTutorialLoc("Hint_Game2_MultiBlocker"), creatureName), creature.lane, Vector2.zero, TutorialHintInfoArrow.Right);
            ShowAttackArrowsHelper(creature, blockers.Select((blocker) => new TutorialHelperAttackArrows.TargetDesc(blocker)).ToArray());
            ShowCharacterDialog("Game2_MultiBlocker", new string[] { creatureName }, true, true, () => TutorialGameTwo_MultiblockerEnd());
        }

        /// <summary>
        /// Chains into the lurker lesson when it applies and keeps the dialog open; otherwise it
        /// hides the dialog.
        /// </summary>
        private void TutorialGameTwo_MultiblockerEnd()
        {
            HideHelper(AttackArrowsHelper);
            HideAllTutorialHintInfos();

            if (!TutorialGameTwo_TryLurker())
            {
                HideCharacterDialog();
            }
        }

        private bool GameTwoLurkerShown = false;
        /// <summary>
        /// Uses only the first tutorial creature. It queues the lurker lesson when any enemy lane
        /// that creature faces is lurking, and returns true once queued.
        /// </summary>
        private bool TutorialGameTwo_TryLurker()
        {
            if (GameTwoLurkerShown)
            {
                return false;
            }

            Creature playerCreature = TutorialPlayer.Creatures.FirstOrDefault();
            if (playerCreature != null)
            {
                var sGame = GameController.Instance.SGame;
                var sCreature = sGame.GetEntity<SCreature>(playerCreature.Iid);

                Creature lurkerCreature = null;
                var arrows = new List<TutorialHelperAttackArrows.TargetDesc>();

                foreach (Creature attackTarget in OpponentPlayer.Creatures)
                {
                    // The threat is judged on the state side, per enemy lane, from the player
                    // creature's point of view.
                    var threaten = sCreature.ThreatensLane(sGame, attackTarget.lane.TeamIndex, attackTarget.Lane);
                    // Only the first lurking enemy is named, but every lurking lane gets a red
                    // arrow and every flanked or better lane a standard arrow.
                    if (threaten == ThreatenResult.Lurking)
                    {
                        if (lurkerCreature == null)
                        {
                            lurkerCreature = attackTarget;
                        }
                        arrows.Add(new TutorialHelperAttackArrows.TargetDesc(attackTarget.lane, Color.red));
                    }
                    else if (threaten >= ThreatenResult.CanAttack)
                    {
                        arrows.Add(new TutorialHelperAttackArrows.TargetDesc(attackTarget.lane, GameDatabase.Instance.uiData.StandardActionTargetingArrowColor));
                    }
                }

                if (lurkerCreature != null)
                {
                    changeDialogParent(PercyPortrait, BottomDialog, () => TutorialGameTwo_DoLurker(playerCreature, lurkerCreature, arrows));
                    GameTwoLurkerShown = true;
                    return true;
                }
            }
            return false;
        }

        private void TutorialGameTwo_DoLurker(Creature creature, Creature lurker, List<TutorialHelperAttackArrows.TargetDesc> arrows)
        {
            var creatureName = Localization.Get(creature.Name);
            var lurkerName = Localization.Get(lurker.Name);

            ShowCharacterDialog("Game2_Lurker", new string[] { creatureName, lurkerName }, true, true, TutorialGameTwo_LurkerEnd);

            ShowTutorialHintInfo_TargetLane(string.Format(GetTutorialLoc("Hint_Game2_Lurker"), creatureName, lurkerName), lurker.lane, Vector2.zero, TutorialHintInfoArrow.Right);
            ShowAttackArrowsHelper(creature, arrows.ToArray());
        }

        private void TutorialGameTwo_LurkerEnd()
        {
            HideCharacterDialog();
            HideHelper(AttackArrowsHelper);
            HideAllTutorialHintInfos();
        }

        /// <summary>
        /// The round-2 player turn is free play: the reminder is armed, end turn is unlocked at
        /// once, and the multiblocker lesson may appear. EndTurn ends the tutorial.
        /// </summary>
        private void TutorialGameTwo_TurnTwo_A()
        {
            EndTurnReminderAction = TutorialGameTwo_EndTurnReminder;

            setTutorialEventAction(TutorialEvent.EndTurn, (TutorialEventParams args) => EndCurrentTutorial());
            Lockouts.UnlockEndTurn();

            TutorialGameTwo_TryMultiblocker();
        }

        /// <summary>
        /// Opponent's round-3 turn: the first enemy move is highlighted, and end turn ends the
        /// tutorial.
        /// </summary>
        private void TutorialGameTwo_OpponentTurnThree_A()
        {
            setTutorialEventAction(TutorialEvent.Move, (TutorialEventParams args) => TutorialGameTwo_OpponentTurnThree_OnMove(args.creature));
            setTutorialEventAction(TutorialEvent.EndTurn, (TutorialEventParams args) => TutorialGameTwo_OpponentTurnThree_OnEndTurn());
        }

        private void TutorialGameTwo_OpponentTurnThree_OnMove(Creature creature)
        {
            // The AI is paused for 6 s while the move hint shows, and the hint stays up until 10
            // s.
            Lockouts.LockAI();
            ShowTutorialHintInfo_TargetLane(GetTutorialLoc("Hint_Game2_Move"), creature.lane, Vector2.zero, TutorialHintInfoArrow.Right);
            MonoBehaviourUtil.DoAfterDelay(this, 6, TutorialGameTwo_OpponentTurnThree_Resume);
            MonoBehaviourUtil.DoAfterDelay(this, 10, TutorialGameTwo_OpponentTurnThree_HideHints);
        }

        private void TutorialGameTwo_OpponentTurnThree_Resume()
        {
            Lockouts.UnlockAI();
        }

        private void TutorialGameTwo_OpponentTurnThree_HideHints()
        {
            HideAllTutorialHintInfos();
        }

        private void TutorialGameTwo_OpponentTurnThree_OnEndTurn()
        {
            EndCurrentTutorial();
        }

        /// <summary>
        /// Like round 2, except the lurker lesson is tried when the multiblocker lesson does not
        /// apply.
        /// </summary>
        private void TutorialGameTwo_TurnThree_A()
        {
            EndTurnReminderAction = TutorialGameTwo_EndTurnReminder;

            setTutorialEventAction(TutorialEvent.EndTurn, (TutorialEventParams args) => EndCurrentTutorial());
            Lockouts.UnlockEndTurn();

            if (!TutorialGameTwo_TryMultiblocker())
            {
                TutorialGameTwo_TryLurker();
            }
        }

        private void TutorialGameTwo_TurnFourOrGreater_A()
        {
            // Each summon checks again, since a new creature can create either situation.
            setTutorialEventAction(TutorialEvent.SummonEnd, (TutorialEventParams args) => 
            {
                if (!TutorialGameTwo_TryMultiblocker())
                {
                    TutorialGameTwo_TryLurker();
                }
            });
            setTutorialEventAction(TutorialEvent.EndTurn, (TutorialEventParams args) => 
            {
                EndCurrentTutorial();

                // The turn-four step re-queues itself until both lessons have been shown.
                if (!GameTwoMultiblockerShown || !GameTwoLurkerShown)
                {
                    Tutorials.Add(new TutorialInfo { startAction = TutorialGameTwo_TurnFourOrGreater_A, canStartAction = () => (TutorialPlayer.IsCurrentTurn && TurnCount >= 4) });
                }
            });
            Lockouts.UnlockEndTurn();

            if (!TutorialGameTwo_TryMultiblocker())
            {
                TutorialGameTwo_TryLurker();
            }
        }

        /// <summary>
        /// Story003 round 1: the player is asked to zoom a named card, and any zoom ends the step.
        /// </summary>
        private void TutorialGameThree_TurnOne_A()
        {
            Lockouts.LockAll();

            changeDialogParent(PercyPortrait, TopDialog, TutorialGameThree_TurnOne_Ab);
        }

        private void TutorialGameThree_TurnOne_Ab()
        {
            Lockouts.LockAll();
            // The zoom action is registered before the card check. If the card is missing, the
            // step ends at once and the action is cleared.
            setTutorialEventAction(TutorialEvent.Zoom, (TutorialEventParams args) => TutorialGameThree_TurnOne_OnZoom(args.card));

            Card martyrCard = TutorialPlayer.Hand.FirstOrDefault((card) => card.CardGuid == MelpomeneMuseCardGuid);
            if (martyrCard != null)
            {
                var cardName = Localization.Get(martyrCard.Name);
                ShowCharacterDialog("Game3_Zoom", new string[] { cardName }, true, false, null);
                // Mouse and touch devices get different zoom instructions.
                string hintKey = Input.mousePresent ? "Hint_Zoom" : "Hint_ZoomTouch";
                ShowTutorialHintInfo(string.Format(GetTutorialLoc(hintKey), cardName), getTutorialHintOffset(TutorialArea.transform, new Vector2(-460, -80)), TutorialHintInfoArrow.None);
            }
            else
            {
                TutorialGameThree_TurnOne_End();
            }
        }

        private void TutorialGameThree_TurnOne_OnZoom(Card card)
        {
            HideAllTutorialHintInfos();
            TutorialGameThree_TurnOne_End();
        }

        private void TutorialGameThree_TurnOne_End()
        {
            EndCurrentTutorial();
        }

        private void TutorialGameThree_TurnThree_A()
        {
            Lockouts.LockAll();

            changeDialogParent(PercyPortrait, BottomDialog, TutorialGameThree_TurnThree_Ab);
        }

        private void TutorialGameThree_TurnThree_Ab()
        {
            Creature defender = OpponentPlayer.Creatures.FirstOrDefault((creature) => creature.CardGuid == StoneMotherCardGuid);
            if (defender != null)
            {
                var name = Localization.Get(defender.Name);
                ShowTutorialHintInfo_TargetLane(string.Format(GetTutorialLoc("Hint_Game3_Defender"), name), defender.lane, Vector2.zero, TutorialHintInfoArrow.Right);
                ShowCharacterDialog("Game3_Defender", new string[] { name }, true, true, TutorialGameThree_TurnThree_End);
            }
            else
            {
                TutorialGameThree_TurnThree_End();
            }
        }

        private void TutorialGameThree_TurnThree_End()
        {
            EndCurrentTutorial();
        }

        private void TutorialGameThree_TurnFour_A()
        {
            Lockouts.LockAll();
            changeDialogParent(PercyPortrait, TopDialog, TutorialGameThree_TurnFour_Ab);
        }

        private void TutorialGameThree_TurnFour_Ab()
        {
            Lockouts.UnlockAll();

            // Prefers the named lane enchantment, and otherwise takes the highest-cost castable
            // one.
            Card castCard = findCanBeCastCard(CardType.LaneEnchantment, ShadowTrapezeCardGuid);
            if (castCard != null)
            {
                Lockouts.LockAll();

                var name = Localization.Get(castCard.Name);
                ShowTutorialHintInfo(string.Format(GetTutorialLoc("Hint_Game3_LaneEnchantment")), getTutorialHintOffset(TutorialArea.transform, new Vector2(-400, -80)), TutorialHintInfoArrow.None);

                ShowCharacterDialog("Game3_LaneEnchantment", new string[] { name }, true, false, () => TutorialGameThree_TurnFour_B(castCard ));

                SetAttemptFailTextKey("Game3_LaneEnchantment_AttemptFail", new string[] { name });
            }
            else
            {
                TutorialGameThree_TurnFour_End();
            }
        }

        private void TutorialGameThree_TurnFour_B(Card castCard)
        {
            // The named enemy's lane index guides the helper.
            Creature targetCreature = findTargetCreature(StoneMotherCardGuid);
            // Falls back to lane 4 when that enemy is not on the board.
            int laneIndex = targetCreature != null ? targetCreature.Lane : 4;

            ShowCastHelper(castCard.CardData, TutorialPlayer.Team.GetLaneByIndex(laneIndex));

            Lockouts.ForceCast(castCard.CardGuid, IID.Invalid, BitSet64.All);
            // args.card is the spell actually cast, and the handler checks it.
            setTutorialEventAction(TutorialEvent.CastSpell, (TutorialEventParams args) => TutorialGameThree_TurnFour_OnCast(args.card) );
        }

        private void TutorialGameThree_TurnFour_OnCast(Card castCard)
        {
            ClearAttemptFailTextKey();

            if (XDebug.Verify(castCard.CardGuid == ShadowTrapezeCardGuid))
            {
                HideHelper(CastHelper);
                HideAllTutorialHintInfos();

                Lane targetLane = null;
                // The first tutorial lane holding an enchantment is taken as where the cast
                // landed.
                for (int i = 0; i < TutorialSPlayer.Lanes.Count; ++i)
                {
                    if (TutorialSPlayer.Lanes.GetEnchantment(i) != null)
                    {
                        targetLane = TutorialPlayer.GetLaneByIndex(i);
                        break;
                    }
                }

                if (XDebug.Verify(targetLane != null))
                {
                    var name = Localization.Get(castCard.Name);
                    ShowTutorialHintInfo_TargetLane(string.Format(GetTutorialLoc("Hint_Game3_LaneEnchantmentCast"), name), targetLane, Vector2.zero, TutorialHintInfoArrow.Up);
                }

                // The follow-up line depends on whether the named enemy is still on the board.
                if (findTargetCreature(StoneMotherCardGuid) != null)
                {
                    ShowCharacterDialog("Game3_LaneEnchantmentCastStoneMother", null, true, true, () => TutorialGameThree_TurnFour_End() );
                }
                else
                {
                    ShowCharacterDialog("Game3_LaneEnchantmentCast", null, true, true, () => TutorialGameThree_TurnFour_End() );
                }
            }
            else
            {
                EndCurrentTutorial();
            }
        }

        private void TutorialGameThree_TurnFour_End()
        {
            EndCurrentTutorial();
        }

        /// <summary>
        /// Story004 round 1: an ability creature heals a wounded ally that faces an enemy.
        /// </summary>
        private void TutorialGameFour_TurnOne_A()
        {
            Lockouts.LockAll();

            changeDialogParent(IngridPortrait, TopDialog, TutorialGameFour_TurnOne_Ab);
        }
        
        private void TutorialGameFour_TurnOne_Ab()
        {
            Lockouts.UnlockAll();

            Creature abilityCreature = TutorialPlayer.Creatures.FirstOrDefault((creature) => creature.CardGuid == GreaseMonkeyCardGuid);
            Creature woundedCreature = TutorialPlayer.Creatures.FirstOrDefault((creature) => creature.CardGuid == ValkyrieToughCardGuid);
            // The enemy must share the wounded creature's lane index.
            Creature enemyCreature = woundedCreature != null ? OpponentPlayer.Creatures.FirstOrDefault((creature) => creature.Lane == woundedCreature.Lane) : null;

            if (abilityCreature != null && woundedCreature != null && enemyCreature != null && abilityCreature.CanActivateAnyAbilities(true, true))
            {
                Lockouts.LockAll();

                var abilityCreatureName = Localization.Get(abilityCreature.Name);
                var woundedCreatureName = Localization.Get(woundedCreature.Name);
                var enemyCreatureName = Localization.Get(enemyCreature.Name);

                ShowCharacterDialog("Game4_WoundedMinion", new string[] { abilityCreatureName, woundedCreatureName, enemyCreatureName }, true, true, () => TutorialGameFour_TurnOne_B(abilityCreature, woundedCreature, enemyCreature));
            }
            else
            {
                TutorialGameFour_TurnOne_End();
            }
        }
        
        private void TutorialGameFour_TurnOne_B(Creature abilityCreature, Creature woundedCreature, Creature enemyCreature)
        {
            HideCharacterDialog();

            var abilityTooltip = ShowTutorialHintInfo_TargetLane(GetTutorialLoc("Hint_Game4_AbilityMinion"), abilityCreature.lane, Vector2.zero, TutorialHintInfoArrow.Left);
            var abilityCostTooltip = ShowTutorialHintInfo_TargetLane(GetTutorialLoc("Hint_Game4_AbilityCost"), abilityCreature.lane, new Vector2(0, 50), TutorialHintInfoArrow.Down);
            var woundedTooltip = ShowTutorialHintInfo_TargetLane(GetTutorialLoc("Hint_Game4_WoundedMinion"), woundedCreature.lane, Vector2.zero, TutorialHintInfoArrow.Left);
            // The coroutine keeps the three hints in step with the ability creature's targeting
            // state.
            var tooltipCoroutine = StartCoroutine(updateWoundedTooltipHelper(woundedTooltip, abilityCreature, abilityTooltip, abilityCostTooltip));

            Lockouts.ForceAbility();
            // The coroutine handle is captured so the handler can stop the tooltip updates.
            setTutorialEventAction(TutorialEvent.Ability, (TutorialEventParams args) => TutorialGameFour_TurnOne_OnAbility(args.creature, abilityCreature, woundedCreature, enemyCreature, tooltipCoroutine) );
        }

        private void TutorialGameFour_TurnOne_OnAbility(Creature argCreature, Creature abilityCreature, Creature woundedCreature, Creature enemyCreature, Coroutine tooltipCoroutine)
        {
            MonoBehaviourUtil.SafeStopCoroutine(this, ref tooltipCoroutine);
            HideAllTutorialHintInfos();

            // Only an ability from the expected creature continues the lesson.
            if (XDebug.Verify(argCreature.Iid == abilityCreature.Iid))
            {
                var abilityCreatureName = Localization.Get(abilityCreature.Name);
                var woundedCreatureName = Localization.Get(woundedCreature.Name);
                var enemyCreatureName = Localization.Get(enemyCreature.Name);

                ShowCharacterDialog("Game4_HealedMinion", new string[] { abilityCreatureName, woundedCreatureName, enemyCreatureName }, true, true, () => TutorialGameFour_TurnOne_End());
            }
            else
            {
                EndCurrentTutorial();
            }
        }
        
        private void TutorialGameFour_TurnOne_End()
        {
            EndCurrentTutorial();
        }

        /// <summary>
        /// Story005 round 3: if the last card in hand has no burn gem, a hint points at it. The
        /// tutorial ends straight away, and the hint lives on by itself.
        /// </summary>
        private void TutorialGameFive_TurnThree_A()
        {
            var card = TutorialPlayer.Hand.LastOrDefault();
            if (card != null && !card.HasBurnGem)
            {
                // The target falls back from the burn button to the burn ring, and then to the
                // card itself.
                var target = (card.burnButton != null) ? card.burnButton.transform : (card.burnRing != null) ? card.burnRing.transform : card.transform;
                var infoHint = createTutorialHintInfo(GetTutorialLoc("Hint_BurntCardDrawn"), getTutorialHintOffset(target, new Vector2(0, 0)), TutorialHintInfoArrow.Down, false, 0);
                // The hint is moved off the tutorial area, so it outlives EndCurrentTutorial
                // below; its helper coroutine, run on the hint itself, destroys it.
                infoHint.gameObject.transform.SetParent(GameController.Instance.LoadInPanelParent);

                infoHint.StartCoroutine(ShowBurntCardDrawnHintHelper(infoHint, card));
            }
            EndCurrentTutorial();
        }

        private static IEnumerator ShowBurntCardDrawnHintHelper(LerpToggleCanvasGroup infoHint, Card card)
        {
            var delayYield = new WaitForSeconds(0.1f);
            // The hint stays while it is the player's turn and the card is still undragged and
            // last in hand.
            while (GameController.IsGameValid && GameController.Instance.FrontPlayer != null && GameController.Instance.FrontPlayer.IsCurrentTurn && card.IsInHand && !card.Dragging && GameController.Instance.FrontPlayer.Hand.LastOrDefault() == card)
            {
                yield return delayYield;
            }
            MonoBehaviourUtil.SafeDestroyGameObject(ref infoHint);
        }

        /// <summary>
        /// Story007 round 1: a dialog when a burn is possible, which ends the tutorial when it
        /// finishes.
        /// </summary>
        private void TutorialGameSeven_TurnOne_A()
        {
            if (TutorialPlayer.CanBurn)
            {
                Lockouts.LockAll();

                ShowCharacterDialog("Game7_Intro", null, true, true, EndCurrentTutorial);
            }
            else
            {
                EndCurrentTutorial();
            }
        }

        /// <summary>
        /// Example: gems in one non-Clear color, with or without Clear gems, give a count of 1 and
        /// false; gems in two non-Clear colors give 2 and true.
        /// </summary>
        private bool getPlayerHasMultiColorGems(Player player)
        {
            int multiColorGemsCount = 0;
            // Black gems are not counted; more than one other color with gems counts as
            // multicolor.
            for (int i = 0; i < (int)ManaType.Count; ++i)
            {
                if (i != (int)ManaType.Clear && player.ManaGems[i] > 0)
                {
                    ++multiColorGemsCount;
                }
            }
            return multiColorGemsCount > 1;
        }

        private void TutorialGameSeven_TurnTwoOrGreater_A()
        {
            if (!getPlayerHasMultiColorGems(TutorialPlayer))
            {
                if (TutorialPlayer.CanBurn)
                {
                    // BurnEnd is armed only when a burn is possible, so the check runs after a
                    // burn that may add a color.
                    setTutorialEventAction(TutorialEvent.BurnEnd, (TutorialEventParams args) => TutorialGameSeven_CheckBurnColor());
                }
                setTutorialEventAction(TutorialEvent.EndTurn, (TutorialEventParams args) =>
                {
                    EndCurrentTutorial();

                    if (!getPlayerHasMultiColorGems(TutorialPlayer))
                    {
                        // Re-queued each turn until the player holds two non-black colors.
                        Tutorials.Add(new TutorialInfo { startAction = TutorialGameSeven_TurnTwoOrGreater_A, canStartAction = () => (TutorialPlayer.IsCurrentTurn && TurnCount >= 2) });
                    }
                });
                Lockouts.UnlockEndTurn();
            }
            else
            {
                EndCurrentTutorial();
            }
        }

        private void TutorialGameSeven_CheckBurnColor()
        {
            if (getPlayerHasMultiColorGems(TutorialPlayer))
            {
                ShowTutorialHintInfoAutoHide(GetTutorialLoc("Hint_MultiColorGems"), getTutorialHintOffset(TutorialPlayer.ManaBar.transform, new Vector2(0, 40)), TutorialHintInfoArrow.Down, 6);
            }
        }

        /// <summary>
        /// Story008 round 1: a popup whose button ends the tutorial.
        /// </summary>
        private void TutorialGameEight_TurnOne_A()
        {
            if (TutorialPlayer.CanBurn)
            {
                Lockouts.LockAll();

                ShowTutorialPopup(GetTutorialLoc("Story008_Intro"), () =>
                {
                    EndCurrentTutorial();
                });
            }
            else
            {
                EndCurrentTutorial();
            }
        }

        /// <summary>
        /// Story010 round 1: a popup, then a dialog and two path hints, advanced by clicking the
        /// dialog.
        /// </summary>
        private void TutorialGameTen_TurnOne_A()
        {
            if (TutorialPlayer.CanBurn)
            {
                Lockouts.LockAll();

                ShowTutorialPopup(GetTutorialLoc("Story010_Intro"), () =>
                {
                    HideTutorialPopup();
                    TutorialGameTen_TurnOne_B();
                });
            }
            else
            {
                EndCurrentTutorial();
            }
        }

        private void TutorialGameTen_TurnOne_B()
        {
            changeDialogParent(IngridPortrait, BottomDialog, () =>
            {
                ShowCharacterDialog("Path", null, true, true, TutorialGameTen_TurnOne_C);
            });
        }

        private void TutorialGameTen_TurnOne_C()
        {
            ShowTutorialHintInfo(GetTutorialLoc("Hint_Path"), getTutorialHintOffset(TutorialPlayer.Path.transform, new Vector2(120, 60)), TutorialHintInfoArrow.Left);
            // From here on, the dialog's own click action steps through the path hints rather than
            // through text segments.
            SetDialogClickAction(TutorialGameTen_TurnOne_D);
        }

        private void TutorialGameTen_TurnOne_D()
        {
            HideAllTutorialHintInfos();
            ShowTutorialHintInfo(GetTutorialLoc("Hint_PathZoom"), getTutorialHintOffset(TutorialPlayer.Path.transform, new Vector2(120, 60)), TutorialHintInfoArrow.Left);
            SetDialogClickAction(EndCurrentTutorial);
        }

        /// <summary>
        /// Puzzle guide: the dialog moves to the top anchor, and then the puzzle's guide text is
        /// shown.
        /// </summary>
        private void PuzzleStartAction()
        {
            Lockouts.LockAll();

            changeDialogParent(PercyPortrait, TopDialog, puzzleDialog );
        }

        /// <summary>
        /// Each Verify guards one precondition, and any failure just ends the tutorial.
        /// </summary>
        private void puzzleDialog()
        {
            if (!XDebug.Verify(SceneSingleton<GameController>.IsInstantiated && SceneSingleton<GameController>.Instance.SGame != null))
            {
                EndCurrentTutorial();
                return;
            }

            var gameSetup = SceneSingleton<GameController>.Instance.SGame.GameSetup;
            if (!XDebug.Verify(gameSetup != null && gameSetup.MissionGuid != GUID.Invalid))
            {
                EndCurrentTutorial();
                return;
            }

            var puzzleData = WorldDatabase.GetPuzzleData(gameSetup.MissionGuid);
            if (!XDebug.Verify(puzzleData != null && !String.IsNullOrEmpty(puzzleData.guide) && Localization.HasKey(puzzleData.guide)))
            {
                EndCurrentTutorial();
                return;
            }

            // Both player names feed the guide text's format slots, so the guide is skipped unless
            // two named players exist.
            if (!XDebug.Verify(gameSetup.players != null && gameSetup.players.Count >=2 && gameSetup.players[0] != null && gameSetup.players[1] != null))
            {
                EndCurrentTutorial();
                return;
            }

            var name0 = gameSetup.players[0].name;
            var name1 = gameSetup.players[1].name;
            if (!XDebug.Verify(!String.IsNullOrEmpty(name0) && !String.IsNullOrEmpty(name1)))
            {
                EndCurrentTutorial();
                return;
            }

            // The names of both seats fill the guide's placeholders. clickToAdvance is false, so
            // middle segments advance on the timer or the default delay, while the last segment
            // waits for a click before it ends the tutorial.
            ShowCharacterDialog(puzzleData.guide, new string[] { name0, name1 }, false, true, EndCurrentTutorial);
        }

        /// <summary>
        /// Contextual entry point. It starts only when no tutorial runs and it is the tutorial
        /// player's turn, marks a tutorial as running with a placeholder, and returns true when it
        /// took over.
        /// </summary>
        public static bool ShowTutorialPowerReady()
        {
            // Unlike the demise, deckout and deck-tracker entries, this one does not consult
            // AllowHints, and it is the only one limited to story matches.
            if (IsActive() && !IsTutorialActive() &&
                Instance.TutorialPlayer.IsCurrentTurn &&
                GameController.IsGameValid &&
                GameController.Instance.MatchType == MatchType.Story)
            {
                // A placeholder entry marks a tutorial as active so lockouts and Update treat this
                // contextual hint like a scripted one until EndCurrentTutorial clears it.
                Instance.currentTutorial = new TutorialInfo
                {
                    startAction = null,
                    canStartAction = () => true
                };
                // The previous teardown left the card, creature and end-turn lockouts off, so the
                // placeholder restricts nothing by itself.
                Instance.Tutorial_Contextual_PowerReady();
                return true;
            }
            return false;
        }

        void Tutorial_Contextual_PowerReady()
        {
            // The hint and dialog show only when a power exists and can be activated now.
            if (XDebug.Verify(TutorialPlayer.Power != null && TutorialPlayer.Power.CanActivate))
            {
                ShowTutorialHintInfo(GetTutorialLoc("Hint_Power"), getTutorialHintOffset(TutorialPlayer.Power.transform, new Vector2(0, 0)), TutorialHintInfoArrow.Down);
                changeDialogParent(PercyPortrait, TopDialog, () =>
                {
                    ShowCharacterDialog("Power", null, true, true, EndCurrentTutorial);
                });
            }
            else
            {
                EndCurrentTutorial();
            }
        }

        /// <summary>
        /// Like the power entry, this skips AllowHints; it also requires the card to be zoomable.
        /// </summary>
        public static bool ShowTutorialCastingCost(Card card)
        {
            if (IsActive() && !IsTutorialActive() &&
                Instance.TutorialPlayer.IsCurrentTurn && card.CanBeZoomed())
            {
                Instance.currentTutorial = new TutorialInfo
                {
                    startAction = null,
                    canStartAction = () => true
                };
                Instance.Tutorial_Contextual_CastingCost(card);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The events are registered before the zoom is requested, so a Zoom event raised by the
        /// zoom is caught.
        /// </summary>
        void Tutorial_Contextual_CastingCost(Card card)
        {
            setTutorialEventAction(TutorialEvent.Zoom, (TutorialEventParams args) => Tutorial_Contextual_CastingCost_B(args.card));
            setTutorialEventAction(TutorialEvent.Unzoom, (TutorialEventParams args) => EndCurrentTutorial());
            card.Zoom(true, false);
            SetFullscreenClickToAdvance(EndCurrentTutorial);
        }

        void Tutorial_Contextual_CastingCost_B(Card card)
        {
            var burnTooltipTarget = (card.burnButton != null) ? card.burnButton.transform : (card.burnRing != null) ? card.burnRing.transform : card.transform;
            var manaTooltipTarget = (card.manaCostSprite != null) ? card.manaCostSprite.transform : card.transform;
            var burnTooltip = ShowTutorialHintInfo(GetTutorialLoc("Hint_CardBurnGem"), getTutorialHintOffset(burnTooltipTarget, new Vector2(20, 0)), TutorialHintInfoArrow.Left);
            var manaTooltip = ShowTutorialHintInfo(GetTutorialLoc("Hint_CardCost"), getTutorialHintOffset(manaTooltipTarget, new Vector2(40, 0)), TutorialHintInfoArrow.Left);

            // Both hints are pulled to their target's depth minus 0.01 so they draw over the
            // zoomed card.
            fixupTutorialHintOffsetZ(burnTooltip, burnTooltipTarget, -0.01f);
            fixupTutorialHintOffsetZ(manaTooltip, manaTooltipTarget, -0.01f);
        }

        public static bool ShowTutorialDemise(Creature creature)
        {
            if (IsActive() && !IsTutorialActive() && AllowHints &&
                Instance.TutorialPlayer.IsCurrentTurn && creature.CanBeZoomed())
            {
                Instance.currentTutorial = new TutorialInfo
                {
                    startAction = null,
                    canStartAction = () => true
                };
                Instance.Tutorial_Contextual_Demise(creature);
                return true;
            }
            return false;
        }

        void Tutorial_Contextual_Demise(Creature creature)
        {
            setTutorialEventAction(TutorialEvent.Zoom, (TutorialEventParams args) => Tutorial_Contextual_Demise_B(args.card));
            setTutorialEventAction(TutorialEvent.Unzoom, (TutorialEventParams args) => EndCurrentTutorial());
            creature.Zoom(true, false);
            SetFullscreenClickToAdvance(EndCurrentTutorial);
        }

        void Tutorial_Contextual_Demise_B(Card card)
        {
            // The explanation is read straight from Localization, bypassing the tutorial prefix
            // lookup, and placed at a fixed position.
            ShowTutorialHintInfo(ConvertToRichText(Localization.TryGet("DemiseExplain")), new Vector2(-260, -120), TutorialHintInfoArrow.Right);
        }

        public static bool ShowTutorialDeckout()
        {
            if (IsActive() && !IsTutorialActive() && AllowHints &&
                Instance.TutorialPlayer.IsCurrentTurn)
            {
                Instance.currentTutorial = new TutorialInfo
                {
                    startAction = null,
                    canStartAction = () => true
                };
                Instance.Tutorial_Contextual_Deckout();
                return true;
            }
            return false;
        }

        void Tutorial_Contextual_Deckout()
        {
            // The deck text also comes straight from Localization, and the hint points at the
            // tutorial player's library.
            ShowTutorialHintInfo(ConvertToRichText(Localization.TryGet("Deck")), getTutorialHintOffset(TutorialPlayer.Library.transform, Vector2.zero), TutorialHintInfoArrow.Left);
            changeDialogParent(PercyPortrait, TopDialog, () =>
            {
                ShowCharacterDialog("Hint_Deckout", null, true, true, EndCurrentTutorial);
            });

        }

        /// <summary>
        /// Requires a card tracker in the game, in addition to the usual contextual checks.
        /// </summary>
        public static bool ShowTutorialDeckTracker()
        {
            if (IsActive() && !IsTutorialActive() && AllowHints &&
                Instance.TutorialPlayer.IsCurrentTurn &&
                GameController.Instance.CardTracker != null)
            {
                Instance.currentTutorial = new TutorialInfo
                {
                    startAction = null,
                    canStartAction = () => true
                };
                Instance.Tutorial_Contextual_DeckTracker();
                return true;
            }
            return false;
        }

        void Tutorial_Contextual_DeckTracker()
        {
            if (XDebug.Verify(GameController.Instance.CardTracker.SideButton != null))
            {
                ShowTutorialHintInfoAutoHide(ConvertToRichText(GetTutorialLoc("Hint_DeckTracker")), getTutorialHintOffset(GameController.Instance.CardTracker.SideButton.transform, new Vector2(-20, -40)), TutorialHintInfoArrow.Right, 6.0f);
                // Ends one second after the 6 s auto-hide; the hint is not in TutorialInfoHints
                // and hides itself.
                MonoBehaviourUtil.DoAfterDelay(this, 7, EndCurrentTutorial);
            }
        }
    }
}

/*
 * Drives in-game hints. Game events such as summons, attacks, burns, zooms, power ready and failed
 * drops, together with a per-frame Update, decide when a hint is due. Shown hints are recorded
 * through ClientController's hint store, and marquee messages go through the Marquee given to
 * Init, with tickets kept per hint so that a message can be cancelled later. lastHintTime
 * throttles Update, so timed hints wait until the marquee is empty and a gap has passed. The class
 * also loads one hint control prefab at a time under LoadInParent and offers checks of what the
 * in-view player can do.
 */
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
public class Hints : MonoBehaviour
{
    public Transform LoadInParent;
    public ZoomHint ZoomHintPrefab;
    public BattleHint BattleHintPrefab;
    
    /// <summary>
    /// Null whenever ClientController does not exist, and the members below check for that null
    /// before using the store.
    /// </summary>
    private SHints hints {
        get
        {
            if (!ClientController.IsInstantiated)
                return null;
            return ClientController.Instance.SHints;
        }
    }

    public bool IsSet(Hint hint)
    {
        // With no store every hint counts as already set, so AddIfNotSet and the IsSet guards add
        // nothing.
        return hints == null || hints.Get(hint) > 0;
    }

    public int Get(Hint hint)
    {
        // Returning int.MaxValue with no store makes count limits, such as the casting-cost check
        // below 3, fail.
        return hints != null ? hints.Get(hint) : int.MaxValue;
    }

    public void Clear(Hint hint)
    {
        if (hints == null)
            return;
        hints.Clear(hint);
    }

    public bool Enabled {
        get
        {
            // Hints run only during live play and need the global switch, the local switch and a
            // store, while the setter changes only the local switch.
            if (!GameRecorder.IsLive) return false;
            return Globals.Hints && hintsEnabled && hints != null;
        }
        set { hintsEnabled = value; }
    }

    public void Init(Marquee marquee)
    {
        XDebug.Verify(hints != null, default(ParamGuard));
        this.marquee = marquee;
        this.marqueeTickets.Clear();
        if (!XDebug.Verify(marquee != null, default(ParamGuard)))
            return;
        // hintsEnabled is copied from ClientController only when a marquee was given.
        this.hintsEnabled = ClientController.Instance.IsHintsEnabled;
    }

    public void Clear()
    {
        // Goes through the scene GameController's Hints component rather than this instance to
        // find the loaded zoom hint.
        var zoomHint = SceneSingleton<GameController>.Instance.Hints.GetHintControl<ZoomHint>();
        if (zoomHint != null)
        {
            zoomHint.Clear();
        }
    }

    public void Add(Hint hint)
    {
        // Needs both Enabled and a scene GameController, and the actual recording is done by
        // ClientController.SetHint.
        if (!this.Enabled || !SceneSingleton<GameController>.IsInstantiated)
            return;
        ClientController.Instance.SetHint(hint);
    }

    public void AddIfNotSet(Hint hint)
    {
        if (this.IsSet(hint))
            return;
        this.Add(hint);
    }
    
    public bool ZoomHintAvailable(BaseCard card)
    {
        if (!XDebug.Verify(card != null, default(ParamGuard)))
            return false;
        return ZoomHint.HasZoomHint(card);
    }

    public T GetHintControl<T>() where T : MonoBehaviour
    {
        // We don't need Verify statements here. The nulls will be handled by Unity.
        if (loadIn == null)
            return default(T);

        return loadIn.GetComponent<T>();
    }

    private T loadHintControl<T>(T prefab) where T : MonoBehaviour
    {
        if (!XDebug.Verify(prefab != null && LoadInParent != null, default(ParamGuard)))
            return default(T);
        // If there's already a T active, use it.
        T hintControl = GetHintControl<T>();
        // Only one control is loaded at a time, so an existing T on loadIn is reused; otherwise
        // the other control is destroyed and a new T is instantiated. Example: with a BattleHint
        // loaded, LoadZoomHint destroys it and creates a ZoomHint.
        if (hintControl != null)
            return hintControl;
        if (loadIn != null)
        {
            Destroy(loadIn);
            loadIn = null;
        }

        hintControl = Instantiate(prefab, LoadInParent);
        if (!XDebug.Verify(hintControl != null, default(ParamGuard)))
            return default(T);
        hintControl.transform.localPosition = Vector3.zero;
        loadIn = hintControl.gameObject;
        return hintControl;
    }

    public ZoomHint LoadZoomHint()
    {
        return loadHintControl(ZoomHintPrefab);
    }

    public BattleHint LoadBattleHint()
    {
        return loadHintControl(BattleHintPrefab);
    }

    public void OnZoom()
    {
        ZoomHint zoomHint = GetHintControl<ZoomHint>();
        if (!XDebug.Verify(zoomHint != null, default(ParamGuard)))
            return;
        zoomHint.OnZoom();
    }

    public void Update()
    {
        // Timed hints are only for the front player, and only while that player is the one in
        // view.
        if (!this.Enabled || !SceneSingleton<GameController>.IsInstantiated)
            return;
        if (SceneSingleton<GameController>.Instance.CurrentInViewPlayer == null || SceneSingleton<GameController>.Instance.CurrentInViewPlayer.Index != SceneSingleton<GameController>.Instance.FrontPlayerIdx)
            return;
        Player currentInViewPlayer = SceneSingleton<GameController>.Instance.CurrentInViewPlayer;
        // An active Burn marquee is withdrawn as soon as the player can no longer burn, which also
        // shows the follow-up burn hint.
        if (this.getMarqueeTicket(Hint.Burn) != 0 && !currentInViewPlayer.CanBurn)
        {
            this.cancelBurnHint();
        }
        else
        {
            if (!GameController.CanPerformNormalTurnActions(SceneSingleton<GameController>.Instance.FrontPlayerIdx) || ModalStates.Instance.IsActive() || !TutorialController.AllowHints)
                return;
            // While any marquee entry is showing, lastHintTime keeps moving forward, so the
            // hintInterval gap starts only once the marquee is empty; if it empties at t=40, the
            // deck hints can fire from t=45.
            if (this.marquee.Count > 0)
            {
                this.lastHintTime = Time.time;
            }
            else
            {
                if (Time.time - this.lastHintTime < hintInterval)
                    return;
                // Deckout fires when the library size is at or below the UI low-warning threshold,
                // and each of these hints is added only if it is not set and TutorialController
                // allows it.
                if (!this.IsSet(Hint.Deckout) && currentInViewPlayer.Library.Count <= GameDatabase.Instance.uiData.LibraryWarningThresholdLow && TutorialController.ShowTutorialDeckout())
                    this.Add(Hint.Deckout);
                if (!this.IsSet(Hint.DeckTracker) && GameController.IsGameValid && SceneSingleton<GameController>.Instance.IsMultiPlayer && TutorialController.ShowTutorialDeckTracker())
                    this.Add(Hint.DeckTracker);
            }
        }
    }

    public void OnZoomed()
    {
        // Only a Zoom marquee that is still tracked is cancelled.
        if (!this.Enabled || this.getMarqueeTicket(Hint.Zoom) == 0)
            return;
        this.cancelHint(Hint.Zoom);
    }

    public void OnBurned()
    {
        // Burning on the front player's own turn withdraws the Burn marquee and shows the next
        // burn hint.
        if (!this.Enabled || this.getMarqueeTicket(Hint.Burn) == 0 || !SceneSingleton<GameController>.IsInstantiated || !SceneSingleton<GameController>.Instance.IsPlayersTurn(SceneSingleton<GameController>.Instance.FrontPlayerIdx))
            return;
        this.cancelBurnHint();
    }

    public static void OnPowerReady()
    {
        // Static so that it can be called without a Hints reference, finding the instance through
        // the scene GameController instead.
        if (!GameController.IsGameValid || SceneSingleton<GameController>.Instance.Hints == null || !SceneSingleton<GameController>.Instance.Hints.Enabled)
            return;
        Hints hints = SceneSingleton<GameController>.Instance.Hints;
        if (hints.IsSet(Hint.Power) || !TutorialController.ShowTutorialPowerReady())
            return;
        hints.Add(Hint.Power);
    }
    
    public bool HandleOnDropError(Card card)
    {
        if (GameController.CanPerformNormalTurnActions(card.Owner.Index) && card.IsInHand)
        {
            var result = card.Owner.CanPayCastingCostSpecific(card);
            // Returns true only when the cost result is not CanCast, its NotEnoughMana |
            // NotEnoughGems bits, masked, do not equal CanCast, and the casting-cost hint was
            // actually shown.
            if (result != Player.ECanPayCastingCost.CanCast && ((result & (Player.ECanPayCastingCost.NotEnoughMana | Player.ECanPayCastingCost.NotEnoughGems)) != Player.ECanPayCastingCost.CanCast) && this.OnInsuffientMana(card))
                return true;
        }
        return false;
    }

    public bool OnInsuffientMana(Card card)
    {
        if (!this.Enabled || !GameController.IsGameValid)
            return false;
        // The casting-cost hint keeps repeating while its count is below 3, and with no store Get
        // is int.MaxValue, so it never shows.
        if (this.Get(Hint.CastingCost) < 3 && TutorialController.ShowTutorialCastingCost(card))
        {
            this.Add(Hint.CastingCost);
            return true;
        }
        return false;
    }

    public void OnTurnEnded()
    {
        this.lastHintTime = Time.time;
    }

    public void OnSummon(Player player, Creature creature)
    {
        if (!this.Enabled || !SceneSingleton<GameController>.IsInstantiated)
            return;
        // A summon first ends any pending PlayMinion marquee.
        this.cancelHint(Hint.PlayMinion);
        // At most one hint per summon, in priority order: Demise, then a battle hint (the empty
        // branch just ends the chain when BattleHint.Show returns true), then haste, Defender, and
        // last the plain summon hint, which is only for the front player.
        if (!this.IsSet(Hint.Demise) && Hints.HasAbilityTooltip(creature, MTSingleton<CardAbilityDatabase>.Instance.Demise) && TutorialController.ShowTutorialDemise(creature))
            this.Add(Hint.Demise);
        else if (BattleHint.Show(creature))
        {
        }
        else
        {
            bool isPlayerInView = player.Index == SceneSingleton<GameController>.Instance.FrontPlayerIdx;
            if (creature.HasVisibleEffectFlag(CardEffectFlag.Haste) && !this.IsSet(Hint.SummonHaste))
                this.displayHint(Hint.SummonHaste, "HintSummonRush", true, 2f);
            else if (creature.IsDefender && !this.IsSet(Hint.SummonDefender))
                this.displayHint(Hint.SummonDefender, "HintSummonDefender", true, 2f);
            else if (isPlayerInView && !this.IsSet(Hint.Summon))
                this.displayHint(Hint.Summon, "HintSummonNoRush", true, 2f);
        }
    }

    public void OnEnchant(Player player, LaneEnchantment enchantment)
    {
        if (!this.Enabled || !SceneSingleton<GameController>.IsInstantiated)
            return;
        this.AddIfNotSet(Hint.Enchant);
    }

    public void OnAttack(Creature attacker, Creature defender)
    {
        if (!this.Enabled || !SceneSingleton<GameController>.IsInstantiated)
            return;
        // Only attacks by the front player's creatures clear the can-attack hint, while the battle
        // hint is requested for any attacker.
        if (attacker.Controller.Index == SceneSingleton<GameController>.Instance.FrontPlayerIdx)
            this.cancelHint(Hint.CanAttackMinion);
        BattleHint.Show(Hint.Combat);
    }

    public void OnAttack(Creature attacker, Player defender)
    {
        if (!this.Enabled || !SceneSingleton<GameController>.IsInstantiated)
            return;
        if (attacker.Controller.Index == SceneSingleton<GameController>.Instance.FrontPlayerIdx)
            this.cancelHint(Hint.CanAttackPlayer);
        BattleHint.Show(Hint.PlayerLife);
    }

    public static bool HasAbilityTooltip(Creature creature, CardAbilityData ability)
    {
        if (!XDebug.Verify(ability != null && ability.guid != GUID.Invalid, default(ParamGuard)))
            return false;
        SCardAbility[] abilities = creature.Abilities.GetAbilities(creature.card.CardData);
        if (!XDebug.Verify(abilities != null, default(ParamGuard)))
            return false;
        // Only living abilities count, and a match is either an awaken ability when Awaken is
        // asked for or a tooltipAdditionGuids entry equal to the ability's guid.
        foreach (SCardAbility sabilityData in abilities)
        {
            if (sabilityData.IsAlive)
            {
                if (sabilityData.Data.IsAwaken && ability == MTSingleton<CardAbilityDatabase>.Instance.Awaken)
                    return true;
                if (sabilityData.Data.tooltipAdditionGuids != null)
                {
                    foreach (CardAbilityData.TooltipAdditionGuid tooltipAdditionGuid in sabilityData.Data.tooltipAdditionGuids)
                    {
                        if (tooltipAdditionGuid.Guid == ability.guid)
                            return true;
                    }
                }
            } 
        }
        return false;
    }

    private int getMarqueeTicket(Hint hint)
    {
        int ticket;
        // 0 stands for no tracked ticket, which OnZoomed, OnBurned and Update test for.
        if (!this.marqueeTickets.TryGetValue(hint, out ticket))
            return 0;
        return ticket;
    }

    private void deleteMarqueeTicket(Hint hint)
    {
        this.marqueeTickets.Remove(hint);
    }

    private int displayHint(Hint hint, string message, bool mark = true, float duration = 2f)
    {
        if (!XDebug.Verify(this.marquee != null, default(ParamGuard)))
            return 0;
        if (!this.Enabled)
            return 0;
        if (!TutorialController.AllowHints)
            return 0;
        // Example: a 2 s hint at t=20 sets lastHintTime to 22. A duration of 100 or more sets it
        // to infinity, so Update's timed hints wait until something resets it, such as
        // OnTurnEnded, cancelHint or a frame with marquee entries.
        this.lastHintTime = (duration >= 100f ? float.PositiveInfinity : Time.time + duration);
        if (mark)
            this.Add(hint);
        return this.marquee.Display(Localization.Get(message), TextAnchor.MiddleCenter, GameDatabase.Instance.uiData.MarqueeHintColor, duration, false, 0.5f, Marquee.EntryBehavior.FadeIn, Marquee.ExitBehavior.FadeOut);
    }

    private void cancelHint(Hint hint)
    {
        int ticket = this.getMarqueeTicket(hint);
        // Nothing happens unless the marquee accepts the stored ticket; on success the ticket is
        // dropped and the throttle restarts from now.
        if (!this.marquee.IsIdValid(ticket))
            return;
        this.deleteMarqueeTicket(hint);
        this.lastHintTime = Time.time;
        this.marquee.Cancel(ref ticket);
    }

    private void cancelBurnHint()
    {
        if (!this.Enabled)
            return;
        this.cancelHint(Hint.Burn);
        // BurnOnce is shown first, and BurnShuffle only once BurnOnce is set.
        if (!this.IsSet(Hint.BurnOnce))
            this.displayHint(Hint.BurnOnce, "HintBurnOnce", true, 2f);
        else if (!this.IsSet(Hint.BurnShuffle))
            this.displayHint(Hint.BurnShuffle, "HintBurnShuffle", true, 2f);
    }

    /// <summary>
    /// True if the player may take normal turn actions and can burn with cards in hand, cast any
    /// card in hand, or has a creature that can attack, move or activate an ability.
    /// </summary>
    public bool canPlay(Player player)
    {
        if (!GameController.CanPerformNormalTurnActions(player.Index))
            return false;
        SPlayer sPlayer = SceneSingleton<GameController>.Instance.SGame.GetPlayer(player.Index);
        if (player.CanBurn && sPlayer.HandCount > 0)
            return true;
        foreach (Card card in player.Hand)
        {
            if (card.CanBeCast())
                return true;
        }
        foreach (Creature creature in player.Creatures)
        {
            if ((creature.CanAttack || creature.CanMove || creature.CanActivateAnyAbilities(true, true)))
                return true;
        }
        return false;
    }

    public bool canPlayMinion(Player player)
    {
        if (!GameController.CanPerformNormalTurnActions(player.Index))
            return false;
        foreach (Card card in player.Hand)
        {
            if (card.CanBeCast() && card.CardType == CardType.Creature)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the first creature of the in-view player that can attack, or null.
    /// </summary>
    private Creature findClearAttacker()
    {
        if (!XDebug.Verify(SceneSingleton<GameController>.IsInstantiated, default(ParamGuard)))
            return null;
        Player entity = SceneSingleton<GameController>.Instance.CurrentInViewPlayer;
        if (!XDebug.Verify(entity != null, default(ParamGuard)))
            return null;
        foreach (Creature creature in entity.Creatures)
        {
            if (creature.CanAttack)
                return creature;
        }
        return null;
    }

    private bool canAttackPlayer()
    {
        Player currentInViewPlayer = SceneSingleton<GameController>.Instance.CurrentInViewPlayer;
        // True as soon as one attack-capable creature can hit the enemy player through any enemy
        // lane.
        foreach (Creature creature in currentInViewPlayer.Creatures)
        {
            if (creature.CanAttack)
            {
                foreach(var lane in currentInViewPlayer.EnemyTeam.Lanes.LaneList)
                {
                    if(creature.CanAttackPlayerThroughLane(lane.PlayerIdx, lane.Index))
                        return true;
                }
            }
        }
        return false;
    }

    private bool canAttackMinion()
    {
        SGame sGame = SceneSingleton<GameController>.Instance.SGame;
        Player currentInViewPlayer = SceneSingleton<GameController>.Instance.CurrentInViewPlayer;
        foreach (Creature creature in currentInViewPlayer.Creatures)
        {
            if (creature.CanAttack)
            {
                Team enemyTeam = currentInViewPlayer.EnemyTeam;
                SCreature screature = sGame.GetEntity<SCreature>(creature.Iid);
                if (screature != null)
                {
                    foreach (var lane in enemyTeam.Lanes.LaneList)
                    {
                        var threatenResult = screature.ThreatensLane(sGame, lane.TeamIndex, lane.Index);
                        // Relies on the order of ThreatenResult: only values from CanAttack up to,
                        // but not including, CanAttackPlayer count here.
                        if(threatenResult >= ThreatenResult.CanAttack && threatenResult < ThreatenResult.CanAttackPlayer)
                            return true;
                    }
                }
            }
        }
        return false;
    }
    
    /// <summary>
    /// Marquee ticket per hint, used to cancel that hint's message later.
    /// </summary>
    private Dictionary<Hint, int> marqueeTickets = new Dictionary<Hint, int>();
    private Marquee marquee;
    private bool hintsEnabled;
    /// <summary>
    /// Reference time for Update's hintInterval throttle, which displayHint can set in the future
    /// or to infinity.
    /// </summary>
    private float lastHintTime;
    /// <summary>
    /// The single hint control currently loaded under LoadInParent, or null.
    /// </summary>
    private GameObject loadIn;
    private const float hintInterval = 5f;
}
}

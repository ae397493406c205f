/*
 * Shows a horizontally scrolling strip of tiles, one per game action, with hover and click
 * tooltips that picture the cards involved before and after the action. Tiles come from AddTile or
 * AddCustomTile, or from Populate, which replays a saved history from the initial setup and checks
 * checksums at each step. Pointer events set mouseOverTile and start a delayed coroutine. That
 * coroutine builds a tooltip panel from cards, arrows and portraits. Each card is set up in a
 * cloned game and captured into a texture one frame later, and result badges come from comparing
 * each entity before and after the action. Update tracks screen resizes to refit the strip's width
 * and deactivates tiles scrolled out of view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using Rect = UnityEngine.Rect;

namespace BrisaTec.Ccg
{

public class VisualHistory : SceneSingleton<VisualHistory>
{
    /// <summary>
    /// Set in Start from a SafeAreaFitter in the parents, or null if there is none; while null,
    /// scaleToFit never scales and recalculateDimensions fails.
    /// </summary>
    public RectTransform SafeArea { get; set; }

    public Canvas Canvas;
    public VisualHistoryTile TilePrefab;
    public XScrollRect ScrollRect;

    /// <summary>
    /// Bar background for each tile, picked by the relation between player 0 and the acting player.
    /// </summary>
    public Sprite AllyBar;
    public Sprite EnemyBar;

    /// <summary>
    /// Icons shown on the tiles in the strip; the later icon sprites are used only inside tooltips.
    /// </summary>
    public Sprite IconBurn;
    public Sprite IconPlay;
    public Sprite IconAttack;
    public Sprite IconActivate;
    public Sprite IconMove;
    public Sprite IconOther;

    public Text Label;
    public LerpToggleBase LerpText;
    public Transform TooltipContainer;
    public LerpToggleBase TooltipPanelLerpPrefab;
    public VisualHistoryCard CardPrefab;
    public VisualHistoryCard PathCardPrefab;
    public VisualHistoryArrow ArrowPrefab;
    public VisualHistoryPortrait PortraitPrefab;

    /// <summary>
    /// Arrow2 styles the arrow between swapped cards; Arrow1 styles the arrow for spells, attacks
    /// and abilities. The icon sprites below label arrows or mark result badges such as death,
    /// bounce or transform.
    /// </summary>
    public Sprite Arrow1;
    public Sprite Arrow2;
    public Sprite BurnIcon;
    public Sprite AttackIcon;
    public Sprite MoveIcon;
    public Sprite ActivateIcon;
    public Sprite EnergyActivateIcon;
    public Sprite CastIcon;
    public Sprite DeathIcon;
    public Sprite BounceIcon;
    public Sprite TransformIcon;

    /// <summary>
    /// Tile index i is centred at TileMargin + (i + 0.5) * TileGridWidth, and the content is 2 *
    /// TileMargin + count * TileGridWidth wide. With the defaults, the third tile (i = 2) sits at 8
    /// + 2.5 * 41 = 110.5, and three tiles make the content 16 + 123 = 139 wide.
    /// </summary>
    public float TileMargin = 8;
    public float TileWidth = 40;
    public float TileGridWidth = 41;
    /// <summary>
    /// Screen offset used in recalculateDimensions, scaled by Screen.width / 1600 before it is
    /// applied.
    /// </summary>
    public float SpacingLeft = 120;
    /// <summary>
    /// Seconds to wait after the hover ends before auto-scrolling, and the base speed used for that
    /// scroll.
    /// </summary>
    public float ScrollToEndDelay = 1.0f;
    public float AutoScrollVelocity = 300;
    /// <summary>
    /// TooltipMargin is the fraction of the safe-area width a tooltip may fill before scaleToFit
    /// shrinks it; TooltipDelay is the seconds of hover before a tooltip is built.
    /// </summary>
    public float TooltipMargin = 0.9f;
    public float TooltipDelay = 0.3f;

    /// <summary>
    /// Kept in insertion order; a tile's index in this list fixes its x position.
    /// </summary>
    List<VisualHistoryTile> tiles = new List<VisualHistoryTile>();

    /// <summary>
    /// Screen size at the last successful recalculateDimensions; zero forces a recalculation. The
    /// counter makes Update wait one extra frame after a size change is first seen.
    /// </summary>
    Vector2 oldScreen = Vector2.zero;
    int rectTransformDimensionsChanged;

    /// <summary>
    /// Tile currently hovered or clicked; while it is set, new tiles don't snap the strip to the
    /// end and scrollToEnd does nothing.
    /// </summary>
    VisualHistoryTile mouseOverTile;
    Coroutine scrollToEndCoroutine;
    Coroutine showTooltipCoroutine;
    /// <summary>
    /// Panel now shown or being shown; renderCard compares against it to drop renders for panels
    /// that were replaced meanwhile.
    /// </summary>
    LerpToggleBase currentTooltipPanel;
    bool refreshRequired;
    /// <summary>
    /// True only while hideOthers runs, so a HideTooltip call arriving during HideAll leaves this
    /// strip's hover state alone.
    /// </summary>
    bool recursionGuard;
    /// <summary>
    /// zoomLocked is set by a click and makes OnPointerExit ignored; dragging blocks new tooltips
    /// while the strip is dragged.
    /// </summary>
    bool zoomLocked;
    bool dragging;

    /// <summary>
    /// Hooks scroll and drag events; if the tile prefab or scroll rect is missing, it returns
    /// before any hookup and SafeArea stays unset.
    /// </summary>
    void Start()
    {
        if (!XDebug.Verify(TilePrefab != null, ParamGuard.WarnAssert)) return;

        if (!XDebug.Verify(ScrollRect != null && ScrollRect.content != null, ParamGuard.WarnAssert)) return;
        ScrollRect.onValueChanged.AddListener(onScroll);
        ScrollRect.OnBeginDragHandler = onBeginDrag;
        ScrollRect.OnEndDragHandler = onEndDrag;
        InputNormalizer.Normalize(ScrollRect, 1);

        var safeArea = GetComponentInParent<SafeAreaFitter>();
        SafeArea = safeArea != null ? safeArea.SafeRect : null;
    }

    /// <summary>
    /// Resets to an empty strip, as Populate does on any failed step. StopAllCoroutines also ends
    /// pending tooltip, render and scroll coroutines, and scrollToEndCoroutine is nulled so
    /// hideCardTooltip can start a new one.
    /// </summary>
    void Clear()
    {
        foreach (var tile in tiles)
            if (tile != null)
                Destroy(tile.gameObject);
        tiles.Clear();
        if (ScrollRect != null && ScrollRect.content != null)
            ScrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, TileMargin * 2);
        // A zero size makes the next Update see a change and refit the strip's width.
        oldScreen = Vector2.zero;
        mouseOverTile = null;
        StopAllCoroutines();
        scrollToEndCoroutine = null;
        zoomLocked = false;
    }

    /// <summary>
    /// Hides any card tooltip tied to this object before the singleton is torn down.
    /// </summary>
    public override void OnDestroy()
    {
        CardTooltipController.Hide(this, true);
        base.OnDestroy();
    }

    //--------------------------------------------------------------------------
    public void AddTile(SGame sgame, DBID accountId, GameAction action)
    {
        // Without the prefab or scroll content, no tile can be built, so the action is dropped.
        if (!XDebug.Verify(TilePrefab != null && ScrollRect != null && ScrollRect.content != null, ParamGuard.WarnAssert)) return;

        var playerIdx = sgame.GetPlayer(accountId);

        Sprite icon = null;
        ISEntity entity = null;
        // Only burn, play, attack, ability and move actions make a tile. Invalid, pillage, choice,
        // discard, turn and other bookkeeping types, plus any unlisted type, return without one. A
        // missing icon sprite still gives a tile, only with a null icon.
        switch (action.type)
        {
            case GameAction.Type.Invalid:
                return;

            case GameAction.Type.Pillage:
                return;

            case GameAction.Type.Burn:
                if (XDebug.Verify(IconBurn != null, ParamGuard.WarnAssert))
                    icon = IconBurn;
                break;

            case GameAction.Type.CastSpell:
            case GameAction.Type.CastArtifact:
            case GameAction.Type.Summon:
            case GameAction.Type.EnchantLane:
            case GameAction.Type.CastSpellOutOfTurn:
            case GameAction.Type.CastArtifactOutOfTurn:
            case GameAction.Type.SummonOutOfTurn:
            case GameAction.Type.EnchantLaneOutOfTurn:
                if (XDebug.Verify(IconPlay != null, ParamGuard.WarnAssert))
                    icon = IconPlay;
                break;

            case GameAction.Type.Attack:
                if (XDebug.Verify(IconAttack != null, ParamGuard.WarnAssert))
                    icon = IconAttack;
                break;

            case GameAction.Type.ActivateAbility:
            case GameAction.Type.ActivateTriggeredAbility:
                if (XDebug.Verify(IconActivate != null, ParamGuard.WarnAssert))
                {
                    icon = IconActivate;
                    // For an ability, the acting entity is taken from the current phase state when
                    // that is a targeted activation; otherwise it stays null and is passed on as
                    // such.
                    var targeted = sgame.CurrentPhaseState as ActivateTargetedAbilityPhaseState;
                    if (targeted != null)
                    {
                        // If the actor no longer exists in the game, the phase state builds a
                        // stand-alone source for it.
                        entity = sgame.GetEntity(targeted.actorIID);
                        if (entity == null)
                            entity = targeted.BuildUntypedSource();
                    }
                }
                break;

            case GameAction.Type.Move:
                if (XDebug.Verify(IconMove != null, ParamGuard.WarnAssert))
                    icon = IconMove;
                break;

            case GameAction.Type.SwapMove:
                if (XDebug.Verify(IconMove != null, ParamGuard.WarnAssert))
                    icon = IconMove;
                break;

            case GameAction.Type.DivinationChoice:
            case GameAction.Type.ShuffleHandCardsIntoLibrary:
            case GameAction.Type.Discard:
            case GameAction.Type.DiscardEffect:
            case GameAction.Type.EndTurn:
            case GameAction.Type.Concede:
            case GameAction.Type.Retry:
            case GameAction.Type.ForceDecision:
            case GameAction.Type.NoActionOutOfTurn:
                return;

            default:
                return;
        }
        // simulateAction true makes setCard apply this action to a cloned game when the tooltip is
        // drawn.
        addTileInternal(sgame, entity, playerIdx, icon, action, true);
    }

    /// <summary>
    /// Caller picks actor, player and icon directly; simulateAction false means tooltips show cards
    /// as they are in sgame, with no action applied.
    /// </summary>
    public void AddCustomTile(SGame sgame, ISEntity sactor, int playerIdx, Sprite icon, GameAction action)
    {
        addTileInternal(sgame, sactor, playerIdx, icon, action, false);
    }

    void addTileInternal(SGame sgame, ISEntity sactor, int playerIdx, Sprite icon, GameAction action, bool simulateAction)
    {
        // The tile is parented to the scroll content so it moves with scrolling.
        var tile = Instantiate(TilePrefab, ScrollRect.content);

        // The relation is taken from player 0's point of view toward the action's actor.
        var player = GameController.Instance.GetRelation(0, action.actor.PlayerIdx);
        var sprite = GlobalExt.IsRelationFriendly(player) ? AllyBar : EnemyBar;
        XDebug.Verify(sprite != null, ParamGuard.WarnAssert);

        // If the tile rejects its data, it is destroyed before it is positioned or counted, so the
        // layout is unchanged.
        if (!tile.Init(this, sgame, sactor, playerIdx, sprite, icon, action, simulateAction))
        {
            Destroy(tile.gameObject);
            return;
        }

        // The position is computed before the Add, so tiles.Count is the new tile's index.
        tile.SetPosition(TileMargin + (tiles.Count + 0.5f) * TileGridWidth);
        tiles.Add(tile);
        // The content grows by one grid width per tile, keeping TileMargin on both ends.
        ScrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, (TileMargin * 2) + (tiles.Count * TileGridWidth));

        // Jumps to the newest tile unless the user is hovering one, so the view doesn't move under
        // the pointer.
        if (mouseOverTile == null)
            ScrollRect.horizontalNormalizedPosition = 1;

        // Visibility culling waits for the next Update, once layout has the new size.
        refreshRequired = true;
    }

    void setPortrait(VisualHistoryPortrait vportrait, SPlayer splayer)
    {
        // All of these are needed to load the portrait; if any is missing, the portrait image is
        // left as the prefab had it.
        if (!XDebug.Verify(vportrait != null && vportrait.Portrait != null && splayer != null && splayer.SetupData != null, ParamGuard.WarnAssert))
            return;

        var texture = CardUtil.LoadTexture(splayer.SetupData.portrait);
        if (XDebug.Verify(texture != null, ParamGuard.WarnAssert))
        {
            vportrait.Portrait.texture = texture;
        }
    }

    /// <summary>
    /// Cards flagged UsePathCard use the path card type; all others build from their card data.
    /// </summary>
    BaseCard instantiateCard(CardData cardData)
    {
        if (cardData.UsePathCard)
            return PathCard.Instantiate();
        else
            return Card.Instantiate(cardData);
    }

    /// <summary>
    /// Builds a display-only card for source and renders it into vcard's image on a later frame.
    /// With usePost, the card shown is the one from after the action, taken from a clone where the
    /// tile's action is applied when SimulateAction is set; otherwise it is the pre-action card.
    /// </summary>
    void setCard(Transform panel, VisualHistoryCard vcard, VisualHistoryTile tile, ISEntity source, bool usePost)
    {
        if (!XDebug.Verify(vcard != null && vcard.Image != null, ParamGuard.WarnAssert)) return;

        SCard scard = source.SCard;
        if (!XDebug.Verify(source != null, ParamGuard.WarnAssert)) return;

        // HACK - SCard can be null for some invalid card uses, such as burning a card in your own hand that came from the commons
        if (scard == null)
        {
            if (!XDebug.Verify(source.CardData != null, ParamGuard.WarnAssert)) return;
            scard = new SCard(tile.SGame, IID.Invalid, source.CardData.guid, source.GetPlayerIdx(tile.SGame), CardFlags.None, false, false);
        }

        // The image stays hidden until renderCard supplies a fresh texture, so no old texture
        // shows meanwhile.
        vcard.Image.enabled = false;
        // The clone absorbs the simulated action, so tile.SGame keeps its pre-action state for
        // later tooltips.
        var cgame = tile.SGame.Clone(true, false, -1, true);
        if (tile.SimulateAction)
            GameSimulator.ApplyAction(cgame, tile.PlayerIdx, tile.Action);
        var postEntity = cgame.GetEntity(source.Iid);
        // Reveal flags come from the pre-action game; stealth flags fall back to them unless a
        // post-action card exists.
        var revealedFlags = tile.SGame.AllPlayersRevealedFlags;
        var stealthFlags = revealedFlags;
        if (postEntity != null && postEntity.HasCard && postEntity.SCard != null)
        {
            stealthFlags = postEntity.SCard.revealedStealth;
            if (usePost)
                scard = postEntity.SCard;
        }

        var cardData = scard.CardData;
        var card = instantiateCard(cardData);
        if (!XDebug.Verify(card != null, ParamGuard.WarnAssert)) return;
        card.transform.SetParent(vcard.transform);
        // Initialized with an invalid IID, so this card has no live game identity and serves only
        // as a picture.
        card.Init(IID.Invalid, cardData, scard.GetPlayerIdx(scard.SGame), CardFlags.None, false);
        card.SetDisplayOnly(scard);
        CardTooltip.PositionCardForRender(card);
        var cardface = card as Card;
        if (cardface != null)
        {
            cardface.SetReveal(revealedFlags, stealthFlags, false, source);
            cardface.BurnState = scard.BurnState;
        }

        card.CardFlags = scard.Flags;
        card.OverwriteAbilities(scard);
        card.Setup(scard);
        // The face stays disabled until renderCard turns it on to capture the imposter.
        card.IsFaceDisabled = true;
        card.UpdateFaceActive();

        if (cardface != null)
        {
            // Attack, health and durability come from source, the pre-action entity, even when
            // usePost chose the post-action card.
            switch (source.ActionTargetType)
            {
                case ActionTarget.Type.Creature:
                    var screature = source as SCreature;
                    if (!XDebug.Verify(screature != null, ParamGuard.WarnAssert)) break;
                    cardface.Attack = screature.Attack;
                    cardface.SetHealth(screature.CurHealth, screature.MaxHealth);
                    break;

                case ActionTarget.Type.PlayerModifier:
                    var spm = source as SPlayerModifier;
                    if (XDebug.Verify(spm != null, ParamGuard.WarnAssert))
                        cardface.SetDurability(spm.Durability);
                    break;
            }
        }

        StartCoroutine(renderCard(panel, vcard, card));
    }


    /// <summary>
    /// Waits for end of frame so the card is set up, then gives up if the tooltip panel changed or
    /// the card is gone. Otherwise it captures a screen-space imposter, swaps that texture into the
    /// image (destroying the previous one) and deactivates the card object.
    /// </summary>
    IEnumerator renderCard(Transform panel, VisualHistoryCard vcard, BaseCard card)
    {
        if (!XDebug.Verify(vcard != null && vcard.Image != null && card != null && card.FaceImposter != null, ParamGuard.WarnAssert))
            yield break;

        yield return new WaitForEndOfFrame();

        if (currentTooltipPanel == null || currentTooltipPanel.transform != panel || card == null || card.gameObject == null)
            yield break;

        card.IsFaceDisabled = false;
        card.EnableFaceImposter(true, BaseCard.ImposterRenderMode.ScreenSpace);

        if (XDebug.Verify(card.FaceImposter != null && card.FaceImposter.material != null && card.FaceImposter.material.mainTexture != null, ParamGuard.WarnAssert))
        {
            if (vcard.Image.texture != null)
                Destroy(vcard.Image.texture);

            vcard.Image.enabled = true;
            vcard.Image.texture = card.FaceImposter.material.mainTexture;
            card.gameObject.SetActive(false);
        }
    }

    void hideOthers()
    {
        // Prevents re-entry if hiding other tooltips leads back here.
        if (recursionGuard) return;
        try
        {
            recursionGuard = true;
            CardTooltipController.HideAll();
        }
        finally
        {
            recursionGuard = false;
        }
    }

    /// <summary>
    /// With show and a tile, it hides other tooltips and the current panel, then starts a single
    /// build coroutine, replacing any pending one. Without show, it cancels a pending build and
    /// hides the panel. show true with a null tile does nothing.
    /// </summary>
    void ShowCardTooltip(VisualHistoryTile tile, bool show, bool delay = true, bool lerp = true)
    {
        if (show && tile != null)
        {
            hideOthers();
            hideCurrentTooltipPanel(delay);
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref showTooltipCoroutine, showCardTooltip(tile, delay ? TooltipDelay : 0, lerp));
        }
        else if (!show)
        {
            MonoBehaviourUtil.SafeStopCoroutine(this, ref showTooltipCoroutine);
            hideCurrentTooltipPanel(delay);
        }
    }

    /// <summary>
    /// Waits the hover delay, if any, then builds and opens the panel; lerp false snaps it open at
    /// once.
    /// </summary>
    IEnumerator showCardTooltip(VisualHistoryTile tile, float delay, bool lerp)
    {
        if (delay > 0)
            yield return new WaitForSeconds(delay);

        currentTooltipPanel = buildTooltip(tile);
        if (XDebug.Verify(currentTooltipPanel != null, ParamGuard.WarnAssert))
        {
            currentTooltipPanel.IsOn = true;
            if (!lerp)
                currentTooltipPanel.Snap();
        }
    }

    void hideCurrentTooltipPanel(bool delay)
    {
        // Nothing to hide; zoomLocked is left as it is.
        if (currentTooltipPanel == null) return;

        // The field is cleared before fading, so renderCard and later calls treat this panel as no
        // longer current.
        zoomLocked = false;
        var panel = currentTooltipPanel;
        currentTooltipPanel = null;

        // Old completion handlers are dropped so only the destroy-on-fade-out runs when the lerp
        // ends.
        panel.ClearOnLerpComplete();
        panel.SetIsOnWithComplete(false, (s, a) => onFadeOut(panel.gameObject));

        // Snap skips the fade when no delay is wanted.
        if (!delay)
            panel.Snap();
    }

    /// <summary>
    /// Fills a new panel left to right for the tile's action type. An attack on two defenders gives
    /// the attacker card, an arrow, then both defender cards, each with its result badge. It
    /// returns null if nothing could be added.
    /// </summary>
    LerpToggleBase buildTooltip(VisualHistoryTile tile)
    {
        if (!XDebug.Verify(TooltipContainer != null && TooltipPanelLerpPrefab != null && CardPrefab != null && tile != null && tile.Actor != null, ParamGuard.WarnAssert))
            return null;

        var panel = Instantiate(TooltipPanelLerpPrefab, TooltipContainer);
        if (!XDebug.Verify(panel != null, ParamGuard.WarnAssert))
            return null;

        // Action types with no case add nothing, so their panel is destroyed below.
        switch (tile.Action.type)
        {
            case GameAction.Type.Burn:
                XDebug.Verify(BurnIcon != null, ParamGuard.WarnAssert);
                createTooltipCard(panel.transform, tile, tile.Actor, false, BurnIcon);
                break;

            case GameAction.Type.CastArtifact:
            case GameAction.Type.Summon:
            case GameAction.Type.EnchantLane:
            case GameAction.Type.CastArtifactOutOfTurn:
            case GameAction.Type.SummonOutOfTurn:
            case GameAction.Type.EnchantLaneOutOfTurn:
                // Played cards show their post-action state, so the tooltip shows the card as it
                // landed.
                createTooltipCard(panel.transform, tile, tile.Actor, true);
                break;

            case GameAction.Type.Move:
                createTooltipCard(panel.transform, tile, tile.Actor, false, MoveIcon);
                break;

            case GameAction.Type.SwapMove:
                createTooltipCard(panel.transform, tile, tile.Actor, false);
                createArrowIcon(panel.transform, Arrow2, MoveIcon);
                createTooltipCard(panel.transform, tile, tile.Target, false);
                break;

            case GameAction.Type.CastSpell:
            case GameAction.Type.Pillage:
            case GameAction.Type.CastSpellOutOfTurn:
                // A spell shows its caster alone unless the tile finds a target, which then gets
                // an arrow and a result badge.
                createTooltipCard(panel.transform, tile, tile.Actor, false);

                var spellTarget = tile.GetSpellTarget();
                if (spellTarget != null)
                {
                    createArrowIcon(panel.transform, Arrow1, CastIcon);
                    Sprite postIcon; string postText;
                    getActionResults(tile, spellTarget, out postIcon, out postText);
                    createTooltipCard(panel.transform, tile, spellTarget, false, postIcon, postText);
                }
                break;

            case GameAction.Type.Attack:
                // With no defenders, only the attacker is shown, marked with the attack icon
                // instead of a result.
                var attackDefenders = tile.GetAttackDefenders();
                Sprite attackerIcon; string attackerText;
                getActionResults(tile, tile.Actor, out attackerIcon, out attackerText);
                if (attackDefenders != null && attackDefenders.Count > 0)
                {
                    createTooltipCard(panel.transform, tile, tile.Actor, false, attackerIcon, attackerText);
                    createArrowIcon(panel.transform, Arrow1, AttackIcon);
                    foreach (var defender in attackDefenders)
                    {
                        Sprite icon; string text;
                        getActionResults(tile, defender, out icon, out text);
                        createTooltipCard(panel.transform, tile, defender, false, icon, text);
                    }
                }
                else
                {
                    createTooltipCard(panel.transform, tile, tile.Actor, false, AttackIcon);
                }
                break;

            case GameAction.Type.ActivateAbility:
            case GameAction.Type.ActivateTriggeredAbility:
                bool isEnergyActivate;
                // The out flag picks the energy icon instead of the plain activate icon.
                var abilityTarget = tile.GetActivateAbilityTarget(out isEnergyActivate);
                Sprite activateIcon = isEnergyActivate ? EnergyActivateIcon : ActivateIcon;
                if (abilityTarget != null)
                {
                    Sprite actorIcon; string actorText;
                    getActionResults(tile, tile.Actor, out actorIcon, out actorText);
                    createTooltipCard(panel.transform, tile, tile.Actor, false, actorIcon, actorText);
                    createArrowIcon(panel.transform, Arrow1, activateIcon);
                    Sprite postIcon; string postText;
                    getActionResults(tile, abilityTarget, out postIcon, out postText);
                    createTooltipCard(panel.transform, tile, abilityTarget, false, postIcon, postText);
                }
                else
                {
                    createTooltipCard(panel.transform, tile, tile.Actor, false, activateIcon);
                }
                break;

            case GameAction.Type.Event:
                createTooltipCard(panel.transform, tile, tile.Actor, false);
                break;
        }

        // Erase panel if no children (CardPrefab doesn't exist)
        if (panel.transform.childCount == 0)
        {
            Destroy(panel.gameObject);
            return null;
        }

        // scale the whole thing to fit container width
        StartCoroutine(scaleToFit(panel.GetComponent<RectTransform>()));

        return panel;
    }

    /// <summary>
    /// If the safe area is 1000 wide and TooltipMargin is 0.9, the limit is 900, and a 1200-wide
    /// panel gets scale 0.75. Limits of 100 or less are ignored, and inactive or destroyed panels
    /// are skipped.
    /// </summary>
    IEnumerator scaleToFit(RectTransform rect)
    {
        // wait for the layout to complete before attempting to measure it
        yield return new WaitForEndOfFrame();

        if (rect == null || rect.gameObject == null || !rect.gameObject.activeSelf || SafeArea == null)
            yield break;

        var width = rect.rect.width;
        var maxWidth = SafeArea.rect.width * TooltipMargin;

        if (maxWidth > 100 && width > maxWidth)
        {
            var scale = maxWidth / width;
            rect.transform.localScale = new Vector3(scale, scale, scale);
        }
    }

    /// <summary>
    /// Compares entity in the tile's game with the entity of the same Iid in the resulting game. A
    /// bounce wins first; otherwise it gives a death or transform icon, or a signed change as text.
    /// Creature health 5 to 2 gives "-3", 2 to 5 gives "+3", and no change gives neither icon nor
    /// text. Types without a case get nothing.
    /// </summary>
    void getActionResults(VisualHistoryTile tile, ISEntity entity, out Sprite icon, out string text)
    {
        icon = null;
        text = null;
        if (!XDebug.Verify(tile != null && entity != null, ParamGuard.WarnAssert))
            return;
        var prevGame = tile.SGame;
        // cloned is the pre-action entity itself.
        var cloned = entity;
        var postGame = tile.GetResultingGame();
        if (prevGame != null && postGame != null)
        {
            var post = postGame.GetEntity(entity.Iid);
            if (hasBeenBounced(prevGame, postGame, cloned, post))
                icon = BounceIcon;
            else
            {
                switch (entity.ActionTargetType)
                {
                    case ActionTarget.Type.Creature:
                        var preCreature = cloned as SCreature;
                        var postCreature = post as SCreature;
                        // A missing, dead or cardless creature afterward counts as a death.
                        if (preCreature != null && postCreature != null &&
                            postCreature.IsAlive && postCreature.HasCard)
                        {
                            // A different card guid on the same Iid means the creature became
                            // another card.
                            if (postCreature.CardGuid != preCreature.CardGuid)
                                icon = TransformIcon;
                            else
                            {
                                int diffHp = postCreature.CurHealth - preCreature.CurHealth;
                                if (diffHp != 0)
                                    text = (diffHp > 0 ? "+" : "") + diffHp;
                            }
                        }
                        else
                            icon = DeathIcon;
                        break;

                    case ActionTarget.Type.Player:
                        var prePlayer = cloned as SPlayer;
                        var postPlayer = post as SPlayer;
                        if (prePlayer != null && postPlayer != null)
                        {
                            // A player counts as dead if not alive or at zero health or less;
                            // otherwise only a health change is shown.
                            if (postPlayer.IsAlive && postPlayer.CurHealth > 0)
                            {
                                int playerDiffHp = postPlayer.CurHealth - prePlayer.CurHealth;
                                if (playerDiffHp != 0)
                                    text = (playerDiffHp > 0 ? "+" : "") + playerDiffHp;
                            }
                            else
                                icon = DeathIcon;
                        }
                        break;

                    case ActionTarget.Type.LaneEnchantment:
                        // Any result other than a lane enchantment with this Iid, including none,
                        // counts as removed.
                        if (!(post is SLaneEnchantment))
                            icon = DeathIcon;
                        break;

                    case ActionTarget.Type.PlayerModifier:
                        var prepm = cloned as SPlayerModifier;
                        var postpm = post as SPlayerModifier;
                        if (prepm != null && postpm != null &&
                            postpm.IsAlive && postpm.HasCard)
                        {
                            if (postpm.CardGuid != prepm.CardGuid)
                                icon = TransformIcon;
                            else
                            {
                                int diffDurability = postpm.Durability - prepm.Durability;
                                if (diffDurability != 0)
                                    text = (diffDurability > 0 ? "+" : "") + diffDurability;
                            }
                        }
                        else
                            icon = DeathIcon;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Counts as a bounce only when the entity is gone afterward, had a card, and that card's iid
    /// is in its owner's hand or library in the post game.
    /// </summary>
    bool hasBeenBounced(SGame prevGame, SGame postGame, ISEntity prevEntity, ISEntity postEntity)
    {
        if (postEntity == null && prevEntity.HasCard)
        {
            // could also look in opponent's hand since it could have been Divined by cast
            var player = postGame.GetPlayer(prevEntity.SCard.owner);
            if (player != null)
            {
                var cardiid = prevEntity.SCard.iid;
                var found = player.hand.FindIndex(ii => ii.iid == cardiid);
                if (found >= 0) return true;

                found = player.library.FindIndex(ii => ii.iid == cardiid);
                if (found >= 0) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Picks the widget by target type: a portrait for players, the path card prefab for brands,
    /// powers and paths, and the normal card prefab for the rest. The icon or text is the badge
    /// drawn on it.
    /// </summary>
    bool createTooltipCard(Transform panel, VisualHistoryTile tile, ISEntity entity, bool usePost, Sprite icon = null, string text = null)
    {
        if (!XDebug.Verify(panel != null && entity != null, ParamGuard.WarnAssert))
            return false;

        if (entity.ActionTargetType == ActionTarget.Type.Player)
        {
            if (XDebug.Verify(PortraitPrefab != null, ParamGuard.WarnAssert))
            {
                var splayer = entity as SPlayer;
                if (XDebug.Verify(splayer != null, ParamGuard.WarnAssert))
                {
                    var portrait = Instantiate(PortraitPrefab, panel.transform);
                    if (!XDebug.Verify(portrait != null, ParamGuard.WarnAssert))
                        return false;
                    setPortrait(portrait, splayer);
                    portrait.SetIconOrText(icon, text);
                }
                // Player entries report false even when a portrait was added.
                return false;
            }
        }
        if (entity.ActionTargetType == ActionTarget.Type.Brand)
        {
            if (XDebug.Verify(PathCardPrefab != null, ParamGuard.WarnAssert))
            {
                var pathCard = Instantiate(PathCardPrefab, panel.transform);
                if (!XDebug.Verify(pathCard != null, ParamGuard.WarnAssert))
                    return false;
                setCard(panel, pathCard, tile, entity, usePost);

                // Make sure the raycast is on and not the rect pivot
                pathCard.Image.raycastTarget = true;
                pathCard.SetIconOrText(icon, text);
                return true;
            }
        }
        if (entity.ActionTargetType == ActionTarget.Type.Power || entity.ActionTargetType == ActionTarget.Type.Path)
        {
            if (XDebug.Verify(PathCardPrefab != null, ParamGuard.WarnAssert))
            {
                var pathCard = Instantiate(PathCardPrefab, panel.transform);
                if (!XDebug.Verify(pathCard != null, ParamGuard.WarnAssert))
                    return false;
                setCard(panel, pathCard, tile, entity, usePost);

                // Make sure the raycast is on and not the rect pivot
                pathCard.Image.raycastTarget = true;
                pathCard.SetIconOrText(icon, text);
                return true;
            }
        }
        if (XDebug.Verify(CardPrefab != null, ParamGuard.WarnAssert))
        {
            var card = Instantiate(CardPrefab, panel.transform);
            if (!XDebug.Verify(card != null, ParamGuard.WarnAssert))
                return false;
            setCard(panel, card, tile, entity, usePost);

            // Make sure the raycast is on and not the rect pivot
            card.Image.raycastTarget = true;
            card.SetIconOrText(icon, text);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Adds an arrow between cards; style sets the arrow sprite and icon the symbol on it. If any
    /// input is missing, nothing is added.
    /// </summary>
    public bool createArrowIcon(Transform panel, Sprite style, Sprite icon)
    {
        if (!XDebug.Verify(panel != null && ArrowPrefab != null && style != null && icon != null, ParamGuard.WarnAssert))
            return false;

        var arrow = Instantiate(ArrowPrefab, panel.transform);
        if (!XDebug.Verify(arrow != null, ParamGuard.WarnAssert))
            return false;

        if (XDebug.Verify(arrow.Image != null, ParamGuard.WarnAssert))
            arrow.Image.sprite = style;

        if (XDebug.Verify(arrow.Icon != null, ParamGuard.WarnAssert))
            arrow.Icon.sprite = icon;

        return true;
    }

    /// <summary>
    /// Called when a hidden panel finishes fading out, which destroys it.
    /// </summary>
    void onFadeOut(GameObject go)
    {
        if (XDebug.Verify(go != null, ParamGuard.WarnAssert))
            Destroy(go);
    }

    /// <summary>
    /// Hovering the same tile again does nothing. Otherwise it records the tile, shows its text in
    /// the label, stops any pending auto-scroll and requests the tooltip.
    /// </summary>
    void showCardTooltip(VisualHistoryTile tile, bool delay)
    {
        if (mouseOverTile == tile) return;

        if (XDebug.Verify(tile != null, ParamGuard.WarnAssert))
        {
            mouseOverTile = tile;

            if (XDebug.Verify(Label != null, ParamGuard.WarnAssert))
                Label.text = tile.Text;

            if (XDebug.Verify(LerpText != null, ParamGuard.WarnAssert))
                LerpText.IsOn = true;
        }

        MonoBehaviourUtil.SafeStopCoroutine(this, ref scrollToEndCoroutine);
        ShowCardTooltip(tile, true, delay);
    }

    /// <summary>
    /// Tiles passed under the pointer while dragging don't open tooltips.
    /// </summary>
    public void OnPointerEnter(VisualHistoryTile tile)
    {
        if (dragging)
            return;
        showCardTooltip(tile, true);
    }

    public void HideTooltip()
    {
        // Skipped while hideOthers runs, so this strip's own hide isn't triggered from there.
        if (!recursionGuard)
            hideCardTooltip(mouseOverTile);
    }

    /// <summary>
    /// Hover state is cleared and auto-scroll started only if tile is the one recorded, but the
    /// tooltip panel is hidden in every case.
    /// </summary>
    void hideCardTooltip(VisualHistoryTile tile)
    {
        if (mouseOverTile == tile)
        {
            mouseOverTile = null;

            if (XDebug.Verify(LerpText != null, ParamGuard.WarnAssert))
                LerpText.IsOn = false;

            if (scrollToEndCoroutine == null)
                scrollToEndCoroutine = StartCoroutine(scrollToEnd());
        }
        ShowCardTooltip(null, false);
    }

    /// <summary>
    /// A clicked tile stays open on exit; its modal state's callback hides it.
    /// </summary>
    public void OnPointerExit(VisualHistoryTile tile)
    {
        if (!zoomLocked)
            hideCardTooltip(tile);
    }

    /// <summary>
    /// Opens the tooltip without delay and locks it; leaving the VisualHistoryZoom modal state
    /// calls hideCardTooltip for this tile.
    /// </summary>
    public void OnPointerClick(VisualHistoryTile tile)
    {
        zoomLocked = true;
        showCardTooltip(tile, false);
        ModalStates.Instance.Set(ModalState.VisualHistoryZoom, this, () => hideCardTooltip(tile));
    }

    protected void onBeginDrag(PointerEventData eventData)
    {
        // Hides any open tooltip as dragging begins.
        dragging = true;
        HideTooltip();
    }
    
    protected void onEndDrag(PointerEventData eventData)
    {
        dragging = false;
    }

    /// <returns>if successful</returns>
    bool recalculateDimensions()
    {
        // Sets this strip's width so its far end reaches the top centre of the screen in
        // four-player games, or the left edge of the back player's mana bar area otherwise. It
        // returns false while the game, canvas, safe area or camera aren't ready, and Update then
        // retries.
        if (!GameController.IsInstantiated || Canvas == null)
            return false;
        if (GameController.Instance.SGame == null)
            return false;

        var canvasRect = Canvas.GetComponent<RectTransform>();
        if (!XDebug.Verify(canvasRect != null, ParamGuard.WarnAssert) || canvasRect.rect.width <= 0 || Canvas.scaleFactor <= 0)
            return false;

        if (!XDebug.Verify(SafeArea != null, ParamGuard.WarnAssert) || SafeArea.rect.width <= 0)
            return false;

        var xform = GetComponent<RectTransform>();
        if (!XDebug.Verify(xform != null, ParamGuard.WarnAssert))
            return false;

        var cam = Camera.main;
        if (cam == null)
            return false;

        var right = xform.TransformPoint(new Vector3(xform.rect.xMin, 0, 0));
        var rightWorld = RectTransformUtility.WorldToScreenPoint(cam, right);

        float width = 0;
        if (GameController.Instance.IsFourPlayer)
        {
            // position over back alliance stats
            var backCenter = new Vector2(Screen.width / 2, Screen.height);
            Vector2 backCenterLocal;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(xform, backCenter, cam, out backCenterLocal);
            // The width is the local distance from the strip's left edge to the target point.
            width = backCenterLocal.x - xform.rect.xMin;
        }
        else
        {
            var backPlayer = GameController.Instance.BackPlayer;
            if (backPlayer == null)
                return false;

            var backAlliance = backPlayer.manaBarZone != null ? backPlayer.manaBarZone.GetComponent<RectTransform>() : null;
            if (!XDebug.Verify(backAlliance != null, ParamGuard.WarnAssert) || backAlliance.GetComponentInParent<Canvas>() == null)
                return false;

            var left = backAlliance.TransformPoint(new Vector3(backAlliance.rect.xMin, 0, 0));
            var leftWorld = RectTransformUtility.WorldToScreenPoint(cam, left);

            // shifted right to allow easy mouseover of OpponentStatsContainer
            leftWorld.x -= SpacingLeft * Screen.width / 1600;
            // With SpacingLeft 120 and Screen.width 3200, the target point moves 240 screen pixels
            // left.
            Vector2 leftLocal;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(xform, leftWorld, cam, out leftLocal);
            width = leftLocal.x - xform.rect.xMin;
        }

        // The strip is never narrower than 120 units.
        width = XMath.Max(width, 120);
        xform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        return true;
    }

    /// <summary>
    /// After the delay, if nothing is hovered, it sets a velocity toward the right end that scales
    /// with the distance left. Content 410 wide at position 0.5 gives 205, and the x velocity is
    /// -300 * 205 / 41 = -1500.
    /// </summary>
    IEnumerator scrollToEnd()
    {
        yield return new WaitForSeconds(ScrollToEndDelay);
        if (mouseOverTile == null)
        {
            // scroll towards right - note the slower the velocity it takes the right edge longer to get there!
            ScrollRect.horizontalNormalizedPosition = XMath.Clamp(ScrollRect.horizontalNormalizedPosition, 0.001f, 0.999f);
            var width = ScrollRect.content.rect.width;
            var distFromRight = (1 - ScrollRect.horizontalNormalizedPosition) * width;
            ScrollRect.velocity = Vector2.right * -AutoScrollVelocity * distFromRight / TileGridWidth;
        }
    }

    void Update()
    {
        // The first frame with a new size only bumps the counter; the refit runs from the next
        // frame, and oldScreen is saved only on success, so failures retry every frame.
        if (Screen.width != oldScreen.x || Screen.height != oldScreen.y)
        {
            if (rectTransformDimensionsChanged == 0)
                ++rectTransformDimensionsChanged;
            else if (recalculateDimensions())
            {
                oldScreen = new Vector2(Screen.width, Screen.height);
                rectTransformDimensionsChanged = 0;
            }
        }

        // Runs culling once per frame after tiles were added.
        if (refreshRequired)
            refreshTiles();
    }

    /// <summary>
    /// Any scroll change refreshes which tiles are active.
    /// </summary>
    void onScroll(Vector2 scrollDelta)
    {
        refreshTiles();
    }

    /// <summary>
    /// Activates only tiles overlapping the visible range, so off-screen tiles cost nothing to
    /// draw.
    /// </summary>
    void refreshTiles()
    {
        refreshRequired = false;
        foreach (var tile in tiles)
        {
            if (isInView(tile))
                tile.gameObject.SetActive(true);
            else
                tile.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Returns the visible range in content coordinates. Content 410 wide, viewport 200 and
    /// position 0.5 give x = 105, so the view spans 105 to 305.
    /// </summary>
    Rect getCurrentView()
    {
        var content = ScrollRect.content.GetComponent<RectTransform>().rect;
        var viewport = ScrollRect.viewport.GetComponent<RectTransform>().rect;
        var x = (content.width - viewport.width) * ScrollRect.horizontalNormalizedPosition;
        var y = (content.height - viewport.height) * ScrollRect.verticalNormalizedPosition;
        return new Rect(x, y, viewport.width, viewport.height);
    }

    bool isInView(VisualHistoryTile tile)
    {
        // A tile covers half a grid width on each side of its centre; the one at 110.5 spans 90 to
        // 131 and counts as in view for 105 to 305.
        var left = tile.GetComponent<RectTransform>().anchoredPosition.x - (TileGridWidth * 0.5f);
        var right = tile.GetComponent<RectTransform>().anchoredPosition.x + (TileGridWidth * 0.5f);
        var view = getCurrentView();
        return right >= view.xMin && left <= view.xMax;
    }

    /// <summary>
    /// Rebuilds the strip by replaying history from a fresh game built from setup. Each step must
    /// match the stored pre-checksum, name a known player, validate, apply and match the stored
    /// post-checksum. Any failure logs a warning and clears all tiles, leaving an empty strip.
    /// </summary>
    public void Populate(GameSetup gameSetup, GameHistory history)
    {
        if (gameSetup != null && history != null)
        {
            var sgame = new SGame(gameSetup, true);
            sgame.IsPopulateOnReload = true;
            GameSimulator.SetupGame(sgame, GameController.Instance.GetLocalController(gameSetup));
            GameSimulator.BeginGame(sgame);

            // The running checksum carries over from one step to the next as the expected
            // pre-checksum.
            var checksum = sgame.Checksum();
            for (int ii = 0; ii < history.GameActionCount; ++ii)
            {
                var prechecksum = checksum;
                var node = history.GameAction(ii);
                if (!XDebug.Verify(prechecksum == node.PreChecksum, ParamGuard.WarnAssert))
                {
                    XDebug.LogWarning(String.Format("Visual history populate failed at node: {0}", ii));
                    Clear();
                    return;
                }

                SGame cgame;
                int playerIdx = sgame.GetPlayer(node.AccountId);
                if (!XDebug.Verify(playerIdx >= 0, ParamGuard.WarnAssert))
                {
                    var message = String.Format("VisualHistory.Populate index:{0}  action:{1}  invalid player:{2}",
                        ii, node.Action, node.AccountId);
                    XDebug.LogWarning(message);
                    Clear();
                    return;
                }

                uint dummyChecksum;
                // A non-null error string means the action was rejected in this state.
                var error = GameSimulator.ValidateAction(sgame, playerIdx, node.Action, out cgame, out dummyChecksum);
                if (!XDebug.Verify(error == null, ParamGuard.WarnAssert))
                {
                    error = String.Format("VisualHistory.Populate action {0} validate failed: {1}", node.Action, error);
                    XDebug.LogWarning(error);
                    Clear();
                    return;
                }

                // NOTE: cannot use ApplyValidatedAction techinique here since actions are dummied!
                // There are some actions that use the CustomLocalAction, such as a legion pay action.
                // It is possible to circumvent this by regenerating all the actions from the file, but the user 
                // might have a locally defined custom action that no longer resides.
                // Future work would allow the serialized nodes to specify if it is a CustomLocalAction and what
                // the pay action is for.

                var cpost = sgame.CloneForValidation();
                // Applied to a copy so sgame stays the pre-action state that AddTile needs below.
                error = GameSimulator.ApplyAction(cpost, playerIdx, node.Action);
                if (!XDebug.Verify(error == null, ParamGuard.WarnAssert))
                {
                    error = String.Format("VisualHistory.Populate action {0} apply failed: {1}", node.Action, error);
                    XDebug.LogWarning(error);
                    Clear();
                    return;
                }
                checksum = cpost.Checksum();
                if (!XDebug.Verify(checksum == node.PostChecksum, ParamGuard.WarnAssert))
                {
                    error = String.Format("VisualHistory.Populate postchecksum failed for action:{0}  index:{1}.",
                        node.Action, ii);
                    XDebug.LogWarning(error);
                    // Dumps both states so the diverging step can be compared in the log.
                    sgame.DebugLog(String.Format("Client game state for index {0}", ii - 1));
                    cpost.DebugLog(String.Format("Client game state for index {0}", ii));
                    Clear();
                    return;
                }

                // The tile gets the game as it was before the action; sgame then advances to the
                // post-action state.
                AddTile(sgame, node.AccountId, node.Action);
                sgame = cpost;
            }
        }
    }

}

}

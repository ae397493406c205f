/*
 * A Unity UI tile that stands for one past game action in a history strip. Init stores a clone of
 * the game state it is given, the acting player's index, the actor and the action. It then picks
 * the actor's art, using the generic stealth creature art when the actor stays hidden from the
 * local player. Pointer events go to the owning VisualHistory. The query methods and the caption
 * look up entities in the stored clone, and some of them re-apply the action to a further clone to
 * see its result. Init must succeed first; until then the stored game is null and most queries
 * return null or an empty caption.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class VisualHistoryTile : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        /// <summary>
        /// Each of these four inspector references is checked with XDebug.Verify in Init. Only a
        /// missing Art makes Init fail; a missing Bar, Icon or Lerp is logged and skipped.
        /// </summary>
        public Image Bar;
        public Image Icon;
        public RawImage Art;
        public LerpToggleBase Lerp;
        
        /// <summary>
        /// Unity does not serialize this field. It is set only through the SGame setter in Init, so
        /// it stays null on a tile that has not been initialized.
        /// </summary>
        [NonSerialized]
        private SGame sgame;

        /// <summary>
        /// Owning history view that receives this tile's pointer events. It is null until Init
        /// runs, and the pointer handlers verify it before forwarding.
        /// </summary>
        private VisualHistory visualHistory;
        public GameAction Action { get; set; }

        /// <summary>
        /// Built anew on every read through GenerateCaption. When SimulateAction is set, each read
        /// clones the game and applies the action again, so callers should not read this in a tight
        /// loop.
        /// </summary>
        public string Text
        {
            get
            {
                return this.generateCaption();
            }
        }
        
        public SGame SGame
        {
            get
            {
                return this.sgame;
            }
            private set
            {
                this.sgame = value;
            }
        }

        /// <summary>
        /// Entity handed to Init. Actor returns it in preference to looking the actor up in the
        /// stored game.
        /// </summary>
        public ISEntity SActor { get; private set; }

        /// <summary>
        /// Index of the player who took the action. The simulations apply the action as this
        /// player, and the opposing team or player is found relative to it.
        /// </summary>
        public int PlayerIdx { get; private set; }

        public bool HasTarget
        {
            get
            {
                return this.Action.TargetCount > 0;
            }
        }

        /// <summary>
        /// When true, stealth reveal and display names are judged on the game after the action is
        /// applied. When false, the stealth check treats the actor as revealed, and names are
        /// checked against an unmodified clone.
        /// </summary>
        public bool SimulateAction { get; private set; }

        /// <summary>
        /// Order of lookup: SActor first, then the entity with the action's actor iid in the stored
        /// game. Null comes back when there is no stored game or the iid is IID.Invalid. A failed
        /// lookup is logged through Verify and still returns null.
        /// </summary>
        public ISEntity Actor
        {
            get
            {
                if (this.SActor != null)
                {
                    return this.SActor;
                }

                if (sgame == null || Action.actor.iid == IID.Invalid)
                {
                    return null;
                }

                ISEntity entity = sgame.GetEntity(Action.actor.iid);

                XDebug.Verify(entity != null);

                return entity;
            }
        }

        /// <summary>
        /// Resolves only the first entry of the action's targets. Calling it with no stored game or
        /// no targets logs a Verify failure and returns null.
        /// </summary>
        public ISEntity Target
        {
            get
            {
                if (!XDebug.Verify((sgame != null) && (this.Action.TargetCount > 0)))
                {
                    return null;
                }

                ISEntity entity = sgame.GetEntity(Action.targets[0].iid);
                XDebug.Verify(entity != null);
                return entity;
            }
        }

        private bool isSActorPostRevealedStealthToLocalPlayer
        {
            get { return getIsSActorPostRevealedStealthToLocalPlayer(this.SimulateAction, SGame, this.PlayerIdx, this.Action, this.Actor); }
        }

        /// <summary>
        /// Static so that GenerateCaption can use it without a tile. Without simulation it reports
        /// revealed, which shows the real card. With simulation it clones the given game, so the
        /// caller's game is not changed. It finds the actor there before applying the action and
        /// then reads that entity's reveal state. It reports revealed when the clone has no such
        /// entity or the entity has no card. The actor must be non-null on this path, because its
        /// Iid is read.
        /// </summary>
        private static bool getIsSActorPostRevealedStealthToLocalPlayer(bool simulateAction, SGame sgame, int playerIdx, GameAction action, ISEntity actor)
        {
            if (!simulateAction)
            {
                return true;
            }

            SGame pgame = sgame.Clone();
            var pactor = pgame.GetEntity(actor.Iid);
            GameSimulator.ApplyAction(pgame, playerIdx, action, false);
            return pactor == null || pactor.SCard == null || Player.IsRevealedToLocalPlayer(pactor.SCard.revealedStealth);
        }

        /// <summary>
        /// Returns false and leaves the tile partly set when a step fails. The fields must be
        /// assigned before Actor and the stealth check are read, because both of them use SGame,
        /// SActor, Action and SimulateAction.
        /// </summary>
        public bool Init(VisualHistory visualHistory, SGame sgame, ISEntity sactor, int playerIdx, Sprite bar, Sprite icon, GameAction action, bool simulateAction)
        {
            if (!XDebug.Verify(sgame != null))
            {
                return false;
            }

            this.visualHistory = visualHistory;
            PlayerIdx = playerIdx;
            // The tile keeps its own clone, and every later query reads that clone rather than the
            // caller's game.
            SGame = sgame.Clone();
            SGame.IsPopulateOnReload = false;

            SActor = sactor;
            Action = action;
            
            SimulateAction = simulateAction;

            // If neither SActor nor a lookup by the action's actor iid gives an entity, the tile
            // has nothing to show and Init fails.
            ISEntity entity = this.Actor ?? sactor;
            if (entity == null)
            {
                return false;
            }
            
            if (!XDebug.Verify(Art != null))
            {
                return false;
            }

            // A hidden actor gets the shared stealth creature card data instead of its own card.
            // This keeps the art from showing which card was played.
            CardData cardData = this.isSActorPostRevealedStealthToLocalPlayer ? CardDatabase.Instance.GetCardData(entity.CardGuid) : CardDatabase.Instance.StealthCreatureCardData;
            if (!XDebug.Verify(cardData != null))
            {
                return false;
            }
            
            // Prefers the mini framing and falls back to the square framing when mini is
            // GUID.Invalid. If neither one is valid, Init logs the card data and fails.
            GUID art = cardData.mini != GUID.Invalid ? cardData.mini : cardData.square;
            if (!XDebug.Verify(art.IsValid))
            {
                XDebug.LogWarning("Failed to find mini or square framing for {0}", cardData);
                return false;
            }
            
            Texture2D artTexture = CardUtil.LoadTexture(art);
            Art.texture = artTexture;
            // The UV rect from ArtDatabase selects the region of the loaded texture that belongs
            // to this framing.
            Art.uvRect = ArtDatabase.Instance.GetUVRect(art, artTexture);

            if (XDebug.Verify(Icon != null))
            {
                // The icon's GameObject is turned off when no sprite is passed, so no empty image
                // is left visible.
                if (icon != null)
                {
                    Icon.SetGameObjectActive(true);
                    Icon.sprite = icon;
                }
                else
                {
                    Icon.SetGameObjectActive(false);
                }
            }
            
            if (XDebug.Verify(Bar != null))
            {
                Bar.sprite = bar;
            }
            
            if (XDebug.Verify(Lerp != null))
            {
                Lerp.IsOn = true;
            }

            return true;
        }
        
        /// <summary>
        /// x is an anchored position in the parent's space, and y is always reset to 0. A caller
        /// lines tiles up along one row by calling this with each tile's offset.
        /// </summary>
        public void SetPosition(float x)
        {
            var rectTransform = GetComponent<RectTransform>();
            if (!XDebug.Verify(rectTransform != null))
            {
                return;
            }

            rectTransform.anchoredPosition = new Vector3(x, 0.0f);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!XDebug.Verify(visualHistory != null))
            {
                return;
            }

            visualHistory.OnPointerEnter(this);
        }

        /// <summary>
        /// When GameController reports the game as invalid, the exit is dropped before
        /// visualHistory is checked. That case logs nothing and notifies no one.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            if (!GameController.IsGameValid)
            {
                return;
            }

            if (!XDebug.Verify(visualHistory != null))
            {
                return;
            }

            visualHistory.OnPointerExit(this);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (!XDebug.Verify(visualHistory != null))
            {
                return;
            }

            visualHistory.OnPointerClick(this);
        }

        /// <summary>
        /// Only valid for CastSpell, CastSpellOutOfTurn and Pillage actions. Any other type logs a
        /// Verify failure and returns null. It finds the spell's cast or item trigger and the first
        /// ability with that trigger. Only a cast_avo ability with at least one target yields an
        /// entity. That entity is looked up in the stored pre-action game.
        /// </summary>
        public ISEntity GetSpellTarget()
        {
            bool isSpellAction = this.sgame != null && (this.Action.type == GameAction.Type.CastSpell || this.Action.type == GameAction.Type.CastSpellOutOfTurn || this.Action.type == GameAction.Type.Pillage);
            if (!XDebug.Verify(isSpellAction))
            {
                return null;
            }

            SCard sactorCard = this.sgame.GetEntity<SCard>(this.Action.actor.iid);
            if (!XDebug.Verify(sactorCard != null && sactorCard.HasCard))
            {
                return null;
            }

            Trigger trigger;
            // A card with no cast or item trigger gives null silently, without a Verify log.
            if (!sactorCard.CardData.TryGetCastSpellOrItemTrigger(out trigger))
            {
                return null;
            }

            CardAbilityData data = SAbilities.GetFirstAbilityWithTrigger(sactorCard, trigger);
            if (!XDebug.Verify(data != null))
            {
                return null;
            }

            if (data.HistoryFormat != HistoryFormat.cast_avo || this.Action.TargetCount <= 0)
            {
                return null;
            }

            return this.sgame.GetEntity(this.Action.Target.iid);
        }
        
        /// <summary>
        /// Only valid for ActivateAbility and ActivateTriggeredAbility. The actor lookup falls back
        /// to SActor when the stored game no longer holds the actor. Action.value0 is the index of
        /// the activated ability. For example, value0 2 passes with three abilities and fails with
        /// two. isEnergyAction is set before the format and target checks, so it is meaningful even
        /// when null is returned after that point. It stays false when an earlier check fails.
        /// </summary>
        public ISEntity GetActivateAbilityTarget(out bool isEnergyAction)
        {
            isEnergyAction = false;
            bool isActivateAction = this.sgame != null && (this.Action.type == GameAction.Type.ActivateAbility || this.Action.type == GameAction.Type.ActivateTriggeredAbility);
            if (!XDebug.Verify(isActivateAction))
            {
                return null;
            }

            ISEntity sactor = this.sgame.GetEntity(this.Action.actor.iid) ?? SActor;
            if (!XDebug.Verify(sactor != null))
            {
                return null;
            }
            
            SCardAbility[] abilities = sactor.Abilities.GetAbilities(sactor.CardData);
            if (!XDebug.Verify(abilities != null && this.Action.value0 < (ulong)abilities.Length))
            {
                return null;
            }
            
            SCardAbility sability = abilities[this.Action.value0];
            if (!XDebug.Verify(sability != null))
            {
                return null;
            }

            var cardAbilityData = abilities[this.Action.value0].Data;
            if (!XDebug.Verify(cardAbilityData != null))
            {
                return null;
            }

            SCardAbilityCost scost = sability.Cost;
            if (sability.Cost != null)
            {
                // The ability counts as an energy action when its cost uses the energy action or a
                // non-zero energy amount.
                if (scost.costEnergyAction || scost.costEnergy != 0)
                {
                    isEnergyAction = true;
                }
            }

            // Only the act_avo and act_ao formats name a target here. Other formats, including the
            // local_* variants, return null.
            if (cardAbilityData.HistoryFormat != HistoryFormat.act_avo && cardAbilityData.HistoryFormat != HistoryFormat.act_ao)
            {
                return null;
            }

            if (this.Action.TargetCount <= 0)
            {
                return null;
            }

            var actionTargetTypeEntity = this.sgame.GetEntity(this.Action.Target.iid);
            if (actionTargetTypeEntity == null)
            {
                return null;
            }

            // Only entities that the target types listed below report are returned. Lanes,
            // modifier slots, library cards, Path and Power give null.
            switch (actionTargetTypeEntity.ActionTargetType)
            {
                case ActionTarget.Type.Card:
                case ActionTarget.Type.Creature:
                case ActionTarget.Type.LaneEnchantment:
                case ActionTarget.Type.Player:
                case ActionTarget.Type.PlayerModifier:
                case ActionTarget.Type.Brand:
                    return actionTargetTypeEntity;
                default:
                    return null;
            }
        }
        
        /// <summary>
        /// Returns null, never an empty list, when there are no defenders or a check fails. The
        /// list is created lazily by XList.GetAndCreateIfNull on the first add. Creatures come
        /// first, and then the defending player if the attack changed that player's health.
        /// </summary>
        public List<ISEntity> GetAttackDefenders()
        {
            if (!XDebug.Verify(this.sgame != null && this.Action.type == GameAction.Type.Attack))
            {
                return null;
            }

            SCreature sactorCreature = this.sgame.GetEntity<SCreature>(this.Action.actor.iid);
            if (!XDebug.Verify(sactorCreature != null && sactorCreature.HasCard))
            {
                return null;
            }
            
            List<ISEntity> defenders = null;
            if (sactorCreature.HasEffectFlag(CardEffectFlag.TridentAttack))
            {
                STeam team = this.sgame.GetOpposingTeamFromPlayerIndex(this.PlayerIdx);
                if (!XDebug.Verify(team != null))
                {
                    return null;
                }
                
                // A trident attack covers the attacker's lane and the two beside it on the
                // opposing team. For example, lane 0 tries -1, which IsValidIdx skips, and then
                // lanes 0 and 1. Empty lanes add nothing.
                for (int lane = sactorCreature.Lane - 1; lane < (sactorCreature.Lane + 2); ++lane)
                {
                    if (!team.lanes.IsValidIdx(lane))
                    {
                        continue;
                    }

                    SCreature defender = team.GetCreatureFromLane(lane);
                    if (defender == null)
                    {
                        continue;
                    }

                    XList.GetAndCreateIfNull(ref defenders).Add(defender);
                }

                this.addDefendingPlayer(sactorCreature, ref defenders);
            }
            else
            {
                // A normal attack uses its single stated target. When that target is a creature
                // rather than the player, the opposing player is added only if the attack also
                // changed that player's health.
                var defender = this.sgame.GetEntity(this.Action.Target.iid);
                if (defender != null)
                {
                    XList.GetAndCreateIfNull(ref defenders).Add(defender);
                    
                    if (defender.ActionTargetType != ActionTarget.Type.Player)
                    {
                        this.addDefendingPlayer(sactorCreature, ref defenders);
                    }
                }
            }
            
            return defenders == null || defenders.Count <= 0 ? null : defenders;
        }

        /// <summary>
        /// Compares the opposing player's CurHealth in the stored game with the result of
        /// GetResultingGame. For example, 20 before and 17 after adds the player, taken from the
        /// pre-action game. Equal health, or a simulation that fails and gives a null game, adds
        /// nothing; the failure is logged through Verify.
        /// </summary>
        private void addDefendingPlayer(SCreature attacker, ref List<ISEntity> defenders)
        {
            SGame sgameBefore = this.SGame;
            SGame sgameAfter = GetResultingGame();
            if (!XDebug.Verify(sgameBefore != null && sgameAfter != null))
            {
                return;
            }

            SPlayer playerBefore = sgameBefore.GetOppositePlayer(this.PlayerIdx);
            SPlayer playerAfter = sgameAfter.GetOppositePlayer(this.PlayerIdx);
            if (!XDebug.Verify(playerBefore != null && playerAfter != null))
            {
                return;
            }

            if (playerBefore.CurHealth != playerAfter.CurHealth)
            {
                XList.GetAndCreateIfNull(ref defenders).Add(playerBefore);
            }
        }

        /// <summary>
        /// Each call clones the stored game and applies the action again, so callers get an
        /// independent game and the stored snapshot never advances. A non-null status from
        /// ApplyAction is treated as failure and gives null.
        /// </summary>
        public SGame GetResultingGame()
        {
            if (this.sgame == null)
            {
                return null;
            }

            var sgameAfter = this.sgame.Clone();
            var replayStatus = GameSimulator.ApplyAction(sgameAfter, this.PlayerIdx, this.Action);
            if (replayStatus != null)
            {
                return null;
            }

            return sgameAfter;
        }

        private string generateCaption()
        {
            return GenerateCaption(this.SimulateAction, this.sgame, this.PlayerIdx, this.Action, this.Actor);
        }

        /// <summary>
        /// Static so that it can caption an action from any game, not only a tile's. Any failed
        /// check returns the empty string. Action types without a case here, such as Pillage, also
        /// give an empty caption.
        /// </summary>
        public static string GenerateCaption(bool simulateAction, SGame sgame, int playerIdx, GameAction action, ISEntity actor)
        {
            string text = "";
            
            if (!XDebug.Verify(sgame != null))
            {
                return text;
            }
            
            SPlayer player = sgame.GetPlayer(playerIdx);
            if (!XDebug.Verify(player != null))
            {
                return text;
            }

            switch (action.type)
            {
                case GameAction.Type.Burn:
                {
                    // Burn shows the acting player's name and the localized name of the burned
                    // card.
                    SCard sourceCard = player.GetCardFromIid(sgame, action.actor.iid);
                    if (!XDebug.Verify(sourceCard != null && sourceCard.HasCard))
                    {
                        return text;
                    }

                    text = Localization.GetFormatted("Burn_AV", new object[]
                    {
                        player.Name, Localization.Get(sourceCard.Name)
                    });
                    break;
                }
                case GameAction.Type.CastSpell:
                case GameAction.Type.CastSpellOutOfTurn:
                {
                    SCard sourceCard = player.GetCardFromIid(sgame, action.actor.iid);
                    if (!XDebug.Verify(sourceCard != null && sourceCard.HasCard))
                    {
                        return text;
                    }

                    Trigger trigger;
                    if (!sourceCard.CardData.TryGetCastSpellOrItemTrigger(out trigger))
                    {
                        return text;
                    }
                    
                    CardAbilityData cardAbilityData = SAbilities.GetFirstAbilityWithTrigger(sourceCard, trigger);
                    if (!XDebug.Verify(cardAbilityData != null))
                    {
                        return text;
                    }

                    string name = Localization.Get(sourceCard.Name);
                    // Only a cast_avo spell with at least one target takes this branch; others
                    // use the untargeted caption.
                    if (cardAbilityData.HistoryFormat == HistoryFormat.cast_avo && action.TargetCount > 0)
                    {
                        // getDisplayNames is given a single target here, so the result has one
                        // entry. That name is replaced with the stealth placeholder when the
                        // target stays hidden after the action.
                        var targetName = getDisplayNames(simulateAction, sgame, playerIdx, action, action.Target)[0];

                        text = Localization.GetFormatted("Cast_AVO", new object[]
                        {
                            player.Name, name, targetName
                        });
                    }
                    else
                    {
                        text = Localization.GetFormatted("Cast_AV", new object[]
                        {
                            player.Name, name
                        });
                    }
                    break;
                }
                case GameAction.Type.CastArtifact:
                case GameAction.Type.Summon:
                case GameAction.Type.EnchantLane:
                case GameAction.Type.CastArtifactOutOfTurn:
                case GameAction.Type.SummonOutOfTurn:
                case GameAction.Type.EnchantLaneOutOfTurn:
                {
                    // Placement actions show the placed card. Its name is swapped for the stealth
                    // placeholder's name before localization, so the placeholder is localized the
                    // same way. The actor parameter is read when simulating, so it must be set.
                    SCard sourceCard = player.GetCardFromIid(sgame, action.actor.iid);
                    if (!XDebug.Verify(sourceCard != null))
                    {
                        return text;
                    }

                    string name = sourceCard.Name;
                    if (!getIsSActorPostRevealedStealthToLocalPlayer(simulateAction, sgame, playerIdx, action, actor))
                    {
                        name = CardDatabase.Instance.StealthCreatureCardData.name;
                    }
                    
                    text = Localization.GetFormatted("Play_AV", new object[]
                    {
                        player.Name, Localization.Get(name)
                    });
                    break;
                }
                case GameAction.Type.Attack:
                {
                    // names[0] is the attacker and names[1] is the stated target. A null attacker
                    // name, which getDisplayName gives for a creature with no card, returns an
                    // empty caption without a Verify log.
                    List<string> names = getDisplayNames(simulateAction, sgame, playerIdx, action, action.actor, action.Target);
                    SCreature sourceCreature = sgame.GetEntity<SCreature>(action.actor.iid);
                    if (names[0] == null)
                    {
                        return text;
                    }

                    if (!XDebug.Verify(sourceCreature != null && sourceCreature.HasCard))
                    {
                        return text;
                    }

                    // A trident attack hits up to three lanes, so its caption names only the
                    // attacker and not the single stated target.
                    if (sourceCreature.HasEffectFlag(CardEffectFlag.TridentAttack))
                    {
                        text = Localization.GetFormatted("Attack_AV", new object[]
                        {
                            names[0]
                        });
                    }
                    else
                    {
                        text = Localization.GetFormatted("Attack_AVO", new object[]
                        {
                            names[0], names[1]
                        });
                    }
                    break;
                }
                case GameAction.Type.ActivateAbility:
                case GameAction.Type.ActivateTriggeredAbility:
                {
                    ISEntity sourceEntity = sgame.GetEntity(action.actor.iid);
                    if (sourceEntity == null)
                    {
                        return text;
                    }

                    if (!XDebug.Verify(sourceEntity.HasCard))
                    {
                        return text;
                    }

                    // action.value0 picks the activated ability. An index past the end leaves
                    // history as none, which logs a warning in the default branch and still builds
                    // an Activate_AV caption.
                    SCardAbility[] abilities = sourceEntity.Abilities.GetAbilities(sourceEntity.CardData);
                    HistoryFormat history = HistoryFormat.none;
                    if (action.value0 < (ulong)abilities.Length)
                    {
                        CardAbilityData cardAbilityData = abilities[action.value0].Data;
                        if (XDebug.Verify(cardAbilityData != null))
                        {
                            history = cardAbilityData.HistoryFormat;
                        }
                    }

                    switch (history)
                    {
                        case HistoryFormat.local_act_avo:
                        case HistoryFormat.local_act_av:
                        case HistoryFormat.local_act_ao:
                        case HistoryFormat.local_act_ult:
                        {
                            // Local activations are hidden from spectators and, outside replays, from hostile players.
                            int curPlayerIndex = SceneSingleton<GameController>.Instance.LocalPlayer.Index;
                            Relation relation = SceneSingleton<GameController>.Instance.GetRelation(curPlayerIndex, playerIdx);
                            // Breaking out of the switch goes on to build the caption, while
                            // returning here leaves it empty.
                            if (!SceneSingleton<GameController>.Instance.IsSpectator && (SceneSingleton<GameController>.Instance.IsReplay || !relation.IsRelationHostile()))
                            {
                                break;
                            }
                            return text;
                        }
                        case HistoryFormat.act_avo:
                        case HistoryFormat.act_av:
                        case HistoryFormat.act_ao:
                        case HistoryFormat.act_ult:
                        case HistoryFormat.discard_voa:
                            break;
                        default:
                        {
                            XDebug.LogWarning("Invalid format type: {0}. Expected act_av, act_avo, act_ult, act_ao or local_* variants", history);
                            break;
                        }
                    }

                    // getDisplayName returns "" when a target resolves to no entity, and null only
                    // for entities it cannot name. So the null checks below catch only that second
                    // case.
                    List<string> names = getDisplayNames(simulateAction, sgame, playerIdx, action, action.actor, action.Target);

                    // Activate_AV is the fallback. The AVO, AO and discard keys need a second
                    // name, while ULT is chosen whatever the target is. The same three arguments
                    // are always passed, and each format uses only the ones it needs.
                    string locKey = "Activate_AV";
                    if ((history == HistoryFormat.act_avo || history == HistoryFormat.local_act_avo) && names[1] != null)
                    {
                        locKey = "Activate_AVO";
                    }
                    else if ((history == HistoryFormat.act_ao || history == HistoryFormat.local_act_ao) && names[1] != null)
                    {
                        locKey = "Activate_AO";
                    }
                    else if (history == HistoryFormat.act_ult || history == HistoryFormat.local_act_ult)
                    {
                        locKey = "Activate_ULT";
                    }
                    else if (history == HistoryFormat.discard_voa && names[1] != null)
                    {
                        locKey = "Discard_VOA";
                    }

                    text = Localization.GetFormatted(locKey, new object[]
                    {
                        player.Name, names[0], names[1]
                    });
                    break;
                }
                // A move names only the moving creature, after any stealth masking.
                case GameAction.Type.Move:
                {
                    SCreature sourceCreature = sgame.GetEntity<SCreature>(action.actor.iid);
                    List<string> names = getDisplayNames(simulateAction, sgame, playerIdx, action, action.actor);
                    if (!XDebug.Verify(sourceCreature != null && sourceCreature.HasCard && names[0] != null))
                    {
                        return text;
                    }

                    text = Localization.GetFormatted("Move_AV", new object[]
                    {
                        names[0]
                    });
                    break;
                }
                case GameAction.Type.SwapMove:
                {
                    SCreature sourceCreature = sgame.GetEntity<SCreature>(action.actor.iid);
                    List<string> names = getDisplayNames(simulateAction, sgame, playerIdx, action, action.actor, action.Target);
                    // A swap must have exactly one target, the creature being swapped with, and
                    // both names must resolve.
                    if (!XDebug.Verify((sourceCreature != null) && sourceCreature.HasCard && (action.TargetCount == 1) && names[0] != null && names[1] != null))
                    {
                        return text;
                    }

                    text = Localization.GetFormatted("Swap_AVO", new object[]
                    {
                        names[0], names[1]
                    });
                    break;
                }
                // Only the depletion event is captioned. The actor must be an SCard whose card
                // data is the database's depletion card; any other event returns an empty caption
                // through a Verify failure.
                case GameAction.Type.Event:
                {
                    SCard sentityCard = actor as SCard;
                    if (!XDebug.Verify(sentityCard != null))
                    {
                        return text;
                    }
                    if (!XDebug.Verify(sentityCard.HasCard && sentityCard.CardData == CardDatabase.Instance.DepletionCardData))
                    {
                        return text;
                    }
                    
                    SPlayer depletedPlayer = sgame.GetPlayer(playerIdx);
                    if (!XDebug.Verify(depletedPlayer != null))
                    {
                        return text;
                    }

                    string name = depletedPlayer.Name;

                    // Finds where the depletion ability sits on this card so that its first value
                    // can be read.
                    int index = sentityCard.abilities.GetFirstAbilityWithGuid(sentityCard.CardData, CardAbilityDatabase.Instance.Depletion.guid);
                    if (!XDebug.Verify(index >= 0))
                    {
                        return text;
                    }

                    SCardAbility[] abilities = sentityCard.GetAbilities();
                    if (!XDebug.Verify(abilities != null && index < abilities.Length))
                    {
                        return text;
                    }

                    SCardAbility sability = abilities[index];
                    if (!XDebug.Verify(sability != null && sability.Values != null))
                    {
                        return text;
                    }

                    // The reduction is evaluated against the GameController's current game, not
                    // against the sgame passed to this method.
                    var context = new SActivationContext(SceneSingleton<GameController>.Instance.SGame, null);
                    int reduction = sability.Values[0].EvaluateInteger(ref context);

                    text = Localization.GetFormatted("Depletion_AD", new object[]
                    {
                        name, reduction.ToString()
                    });
                    break;
                }
            }

            return text;
        }

        /// <summary>
        /// Maps an action target to the entity it names in the given game. Lane and
        /// PlayerModifierSlot targets build a new wrapper object on each call instead of fetching a
        /// stored entity. None, UntypedSource and unlisted types give null.
        /// </summary>
        private static ISEntity getEntityFromActionTarget(SGame sgame, ActionTarget actionTarget)
        {
            switch (actionTarget.type)
            {
                case ActionTarget.Type.None:
                    return null;
                case ActionTarget.Type.Card:
                    return sgame.GetPlayer(actionTarget.PlayerIdx).GetCardFromIid(sgame, actionTarget.iid);
                case ActionTarget.Type.LibraryCard:
                {
                    SPlayer player = sgame.GetPlayer(actionTarget.PlayerIdx);
                    IID cardiid = actionTarget.iid;
                    // A library card counts only if its iid is still in the player's library. It
                    // is then fetched by the target's stored index, not by the position the search
                    // found.
                    if (player.library.FindIndex(ii => ii.iid == cardiid) < 0)
                    {
                        return null;
                    }

                    return player.library.GetLibCardEntity(actionTarget.index);
                }
                case ActionTarget.Type.Creature:
                    return sgame.GetPlayer(actionTarget.PlayerIdx).Team.GetCreatureFromLane(actionTarget.index);
                case ActionTarget.Type.LaneEnchantment:
                    return sgame.GetPlayer(actionTarget.PlayerIdx).Team.GetEnchantmentFromLane(actionTarget.index);
                case ActionTarget.Type.Lane:
                    return new SLaneEntity(sgame, actionTarget.TeamIdx, actionTarget.index);
                case ActionTarget.Type.Player:
                    return sgame.GetPlayer(actionTarget.PlayerIdx);
                case ActionTarget.Type.PlayerModifier:
                case ActionTarget.Type.Brand:
                    return sgame.GetPlayer(actionTarget.PlayerIdx).GetPlayerModifier(actionTarget.index);
                case ActionTarget.Type.PlayerModifierSlot:
                    return new SPlayerModifierSlot(sgame, actionTarget.PlayerIdx, actionTarget.index);
                case ActionTarget.Type.Path:
                    return sgame.GetPlayer(actionTarget.PlayerIdx)?.Path;
                case ActionTarget.Type.Power:
                    return sgame.GetPlayer(actionTarget.PlayerIdx)?.Power;
                case ActionTarget.Type.UntypedSource:
                {
                    return null;
                }
                default:
                    return null;
            }
        }
        
        /// <summary>
        /// Returns one name per target, in the order given, which lets callers pass the actor and
        /// the target and read names[0] and names[1]. Each target is resolved in both the original
        /// game and a clone before the action is applied to the clone. Resolving first ties each
        /// name to the entity the action named. Resolving by lane or index afterwards could find
        /// whatever occupies that slot once the action has run.
        /// </summary>
        private static List<string> getDisplayNames(bool simulateAction, SGame sgame, int playerIdx, GameAction action, params ActionTarget[] actionTargets)
        {
            List<string> names = new List<string>();
            var pairs = new List<STuple<ISEntity, ISEntity>>();
            
            SGame sgamePost = sgame.Clone();
            
            foreach (ActionTarget actionTarget in actionTargets)
            {
                pairs.Add(STuple.Create(
                    getEntityFromActionTarget(sgame, actionTarget), 
                    getEntityFromActionTarget(sgamePost, actionTarget)));
            }

            if (simulateAction)
            {
                // A failed simulation is only logged. Names are still produced, and the
                // post-action entities then reflect whatever state the clone was left in.
                string applyError = GameSimulator.ApplyAction(sgamePost, playerIdx, action);
                XDebug.Verify(applyError == null, "Failed to apply game action: " + applyError);
            }

            foreach (var pair in pairs)
            {
                names.Add(getDisplayName(pair.Item1, pair.Item2));
            }

            return names;
        }
        
        /// <summary>
        /// The post-action entity decides only whether a card or creature is masked with the
        /// stealth placeholder. If it is null, the real name is shown. Returns "" for a missing
        /// entity, "unknown" when the entity's class does not match its reported target type, and
        /// null for None, unhandled types or a creature with no card.
        /// </summary>
        private static string getDisplayName(ISEntity sentity, ISEntity sentityPost)
        {
            if (sentity == null)
            {
                return "";
            }

            switch (sentity.ActionTargetType)
            {
                case ActionTarget.Type.None:
                    return null;
                case ActionTarget.Type.Card:
                    SCard card = sentity as SCard;
                    SCard cardPost = sentityPost as SCard;
                    if (card == null)
                    {
                        return "unknown";
                    }
                    string cardName = card.Name;
                    if(cardPost != null && !Player.IsRevealedToLocalPlayer(cardPost.revealedStealth))
                    {
                        cardName = CardDatabase.Instance.StealthCreatureCardData.name;
                    }

                    return Localization.Get(cardName);
                // Library cards are named from their card data and are never masked as stealthed.
                case ActionTarget.Type.LibraryCard:
                    SLibCardEntity libCard = sentity as SLibCardEntity;
                    if (libCard == null)
                    {
                        return "unknown";
                    }
                    return Localization.Get(libCard.CardData.name);
                case ActionTarget.Type.Creature:
                    var creature = sentity as SCreature;
                    SCreature creaturePost = sentityPost as SCreature;
                    if (creature == null)
                    {
                        return "unknown";
                    }
                    if (!creature.HasCard)
                    {
                        return null;
                    }
                    string name = creature.Name;
                    if (creaturePost != null && !Player.IsRevealedToLocalPlayer(creaturePost.RevealedStealth))
                    {
                        name = CardDatabase.Instance.StealthCreatureCardData.name;
                    }

                    return Localization.Get(name);
                case ActionTarget.Type.LaneEnchantment:
                    var enchantment = sentity as SLaneEnchantment;
                    if (enchantment == null)
                    {
                        return "unknown";
                    }
                    return Localization.Get(enchantment.Name);
                case ActionTarget.Type.Lane:
                    SLaneEntity lane = sentity as SLaneEntity;
                    if (lane == null)
                    {
                        return "unknown";
                    }
                    // Lanes are named through the LaneNumber format with the lane index, and
                    // modifier slots through SlotNumber with the slot's Lane value.
                    return Localization.GetFormatted("LaneNumber", new object[]
                    {
                        lane.Lane
                    });
                case ActionTarget.Type.Player:
                    SPlayer player = sentity as SPlayer;
                    if (player == null)
                    {
                        return "unknown";
                    }
                    return player.Name;
                case ActionTarget.Type.PlayerModifier:
                case ActionTarget.Type.Brand:
                {
                    SPlayerModifier sModifier = sentity as SPlayerModifier;
                    if (sModifier == null)
                    {
                        return "unknown";
                    }
                    return Localization.Get(sModifier.CardData.name);
                }
                case ActionTarget.Type.PlayerModifierSlot:
                    SPlayerModifierSlot sModifierSlot = sentity as SPlayerModifierSlot;
                    if (sModifierSlot == null)
                    {
                        return "unknown";
                    }
                    return Localization.GetFormatted("SlotNumber", new object[]
                    {
                        sModifierSlot.Lane
                    });
                case ActionTarget.Type.Path:
                case ActionTarget.Type.Power:
                {
                    SRelic sRelic = sentity as SRelic;
                    if (sRelic == null)
                    {
                        return "unknown";
                    }
                        
                    return sRelic.LocalizedName;
                }
                case ActionTarget.Type.UntypedSource:
                {
                    // This literal is returned as is, without localization.
                    return "untyped source";
                }
                default:
                    return null;
            }
        }
    }
}

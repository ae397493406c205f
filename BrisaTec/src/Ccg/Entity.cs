using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Scene-side component for a game entity; targeting checks run against the simulation entity
    /// with the same Iid.
    /// </summary>
    public abstract class Entity : MonoBehaviour
    {
        //
        // vars

        public abstract IEntity IEntity { get; }

        //
        // functions

        public void Init()
        {
            TargetableObject targetableObject = gameObject.GetComponent<TargetableObject>();
            if (targetableObject != null)
                targetableObject.Init(this);
        }

        public FxRoot PlayFxFromPrefab(FxRoot fxPrefab, Entity target = null, int intensity = 0)
        {
            return FxRoot.PlayFromPrefab(fxPrefab, new FxParams(this, target, intensity), null);
        }

        public void PlayFxFromPrefab(string fxName, Entity target = null, int intensity = 0)
        {
            FxRoot.PlayFromResource(fxName, new FxParams(this, target, intensity));
        }

        public void PlayFxFromPrefab(FxRoot fxPrefab, FxEntity target, int intensity = 0)
        {
            FxRoot.PlayFromPrefab(fxPrefab, new FxParams(this, target, intensity), null);
        }

        public bool AbilityCanTargetEntity(Player actingPlayer, int abilityIndex, IEntity target)
        {
            // validate args
            if (XDebug.Verify(actingPlayer != null) == false)
                return false;

            // get the acting player and the acting entity (me)
            var sgame = GameController.Instance.SGame;
            var sentity = sgame.GetEntity(IEntity.Iid);
            if (sentity == null)
                return false;

            int playerIdx = actingPlayer.Index;
            // Sets the acting player on the shared simulation game as a side effect; later checks
            // there see this player.
            sgame.ActingPlayer = playerIdx;

            // get target
            var sTarget = sgame.GetEntity(target.Iid);
            // A target unknown to the simulation becomes NullSEntity, so abilities with no target
            // can still be tested.
            if (sTarget == null)
            {
                // special consideration:
                //   null target should be treated as NullSEntity so we can
                //   determine if an ability can be activated without a target
                //   (e.g. the ability doesn't apply the given TargetFlags)
                sTarget = NullSEntity.Instance;
            }

            // get the ability
            var abilities = sentity.Abilities.GetAbilities(sentity.CardData);
            // Verify fails, and the method returns false, when the index is outside the ability
            // list.
            if (XDebug.Verify(abilities != null) == false ||
                XDebug.Verify(abilities.IsValidIdx(abilityIndex)) == false)
            {
                return false;
            }

            // check for library targeting
            if (AbilityCanTargetCardInTargetLibrary(sgame, playerIdx, abilities, abilityIndex, sTarget))
                return true;

            // check for graveyard targeting
            if (AbilityCanTargetCardInTargetGraveyard(sgame, playerIdx, sentity, abilities, abilityIndex, sTarget))
                return true;

            // check basic targeting
            return abilities[abilityIndex].IsTriggeredOnTarget(new SActivationContext(sgame, sentity, Trigger.Activate, sTarget, new ACTargets(sTarget), sentity.Lane, sTarget.Lane, null));
        }

        // determine if ability can target cards in the target library
        protected bool AbilityCanTargetCardInTargetLibrary(SGame sgame, int player, SCardAbility[] abilities, int abilityIndex, ISEntity istarget)
        {
            // determine if target is in library AND can target library
            var targetflags = abilities[abilityIndex].Data.targetFlags;
            // Only a library target whose owner's relation to the acting player is allowed can
            // pass; it passes when any card type inside matches.
            if (targetflags.HasAnyFlags(TargetFlagPreset.CardsInLibrary | TargetFlag.InLibrary))
            {
                var ct = istarget as SLibrary;
                if (ct != null && targetflags.CanTargetRelation(sgame.GetRelation(player, ct.GetPlayerIdx(sgame))))
                {
                    // determine if ability can target any card in the target library
                    foreach (var c in ct)
                    {
                        // determine if ability can target this library card
                        if (c.iid != IID.Invalid)   // skip null cards
                            if (targetflags.CanTargetType(c.Data.ActionTargetType))
                                return true;
                    }
                }
            }
            return false;
        }

        // determine if ability can target cards in the target graveyard
        protected bool AbilityCanTargetCardInTargetGraveyard(SGame sgame, int player, ISEntity sentity, SCardAbility[] abilities, int abilityIndex, ISEntity istarget)
        {
            // determine if target is in graveyard AND can target graveyard
            var targetflags = abilities[abilityIndex].Data.targetFlags;
            // Unlike the library check, each graveyard card is tested with the ability's full
            // trigger rule, not just its type.
            if (targetflags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard | TargetFlag.InGraveyard))
            {
                var ct = istarget as SGraveyard;
                if (ct != null && targetflags.CanTargetRelation(sgame.GetRelation(player, ct.GetPlayerIdx(sgame))))
                {
                    // determine if ability can target any card in the target
                    foreach (var c in ct.Cards)
                    {
                        if (abilities[abilityIndex].IsTriggeredOnTarget(new SActivationContext(sgame, sentity, Trigger.Activate, c, null)))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same pattern for a player's hand; not called from AbilityCanTargetEntity.
        /// </summary>
        protected bool AbilityCanTargetCardInTargetHand(SGame sgame, int player, ISEntity sentity, SCardAbility[] abilities, int abilityIndex, ISEntity istarget)
        {
            // determine if target is in hand AND can target hand
            var targetflags = abilities[abilityIndex].Data.targetFlags;
            if (targetflags.HasAnyFlags(TargetFlagPreset.CardsInHand))
            {
                var ct = istarget as SPlayer;
                if (ct != null && targetflags.CanTargetRelation(sgame.GetRelation(player, ct.GetPlayerIdx(sgame))))
                {
                    // determine if ability can target any card in the target hand
                    foreach (var c in ct.hand)
                    {
                        // determine if ability can target this card
                        if (abilities[abilityIndex].IsTriggeredOnTarget(new SActivationContext(sgame, sentity, Trigger.Activate, c, null)))
                            return true;
                    }
                }
            }
            return false;
        }

        // validate targeting of a specified set of entities for this source entity and show lines to those entities for which targeting is valid
        public void ShowTargetingLines(Player caster, IEnumerable<ISEntity> targets)
        {
            // nop if no targets
            if (targets == null)
                return;

            // use targeting ui in this scene
            Color color = GameController.Instance.GetRelation(GameController.Instance.FrontPlayerIdx, caster.PlayerIdx).IsRelationFriendly() ? GameDatabase.UiData.TargetingLineFriendly : GameDatabase.UiData.TargetingLineEnemy;
            // Line color depends on whether the caster is friendly to the front player, not on
            // each target.
            foreach (var target in targets)
            {
                // Only these target types have a scene object to draw a line to; others are
                // skipped.
                switch (target.ActionTargetType)
                {
                    case ActionTarget.Type.Creature:
                    case ActionTarget.Type.Player:
                    case ActionTarget.Type.Brand:
                    case ActionTarget.Type.LaneEnchantment:
                    case ActionTarget.Type.PlayerModifier:
                        {
                            // find game object with GUID and create line to/from it
                            Entity entity = GameController.Instance.TryGetObject<Entity>(target.Iid);
                            if (entity != null)
                                TargetingController.Instance.CreateCastingArrow(color, this.IEntity, entity.IEntity);
                        }
                        break;
                }
            }
        }
    }
}

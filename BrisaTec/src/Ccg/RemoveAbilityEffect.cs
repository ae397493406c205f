/*
 * Removes an ability from a targeted creature, player or lane enchantment. The ability is the
 * effect's secondary ability, or the database's AttackHealthModifier when there is none. The
 * constructor flag decides whether removal is limited to the source's IID.
 * GameSimulator.RemoveAbility does the removal, and any error string it returns becomes an Error
 * result.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  //----------------------------------------------------------------------------
  public class RemoveAbilityEffect : CardEffect
  {
    /// <summary>
    /// Set once in the constructor; when true and an actor exists, removal is limited to that
    /// actor's IID.
    /// </summary>
    private readonly bool useSourceIid;

    public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyRelation | new TargetFlagSet(TargetFlag.Creature, TargetFlag.Player, TargetFlag.LaneEnchantment); } }

    //--------------------------------------------------------------------------
    public override string ToString()
    {
      return "RemoveAbilityEffect";
    }

    //--------------------------------------------------------------------------
    public RemoveAbilityEffect(bool useSourceIid)
    {
      this.useSourceIid = useSourceIid;
    }

    //--------------------------------------------------------------------------
    public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
    {
      var secondaryAbility = this.GetSecondaryAbility(ability.Data, effectIndex);
      if (secondaryAbility == null)
      {
        return new ActivationResult(ActivationResultType.Error, "simulate RemoveAbilityEffect: invalid ability");
      }

      // Example: with useSourceIid true and an actor present, the actor's IID is passed; with a
      // null actor, or with the flag false, IID.Invalid is passed.
      var scopeIid = context.sactor != null && this.useSourceIid ? context.sactor.Iid : IID.Invalid;

      var target = context.STarget;
      if (!XDebug.Verify(target != null))
      {
        return new ActivationResult(ActivationResultType.Error, "simulate RemoveAbilityEffect: null target");
      }

      // RemoveAbility receives a new context built around the target, carrying no value store from
      // the caller.
      var removeContext = new SActivationContext(context.sgame, target, null);
      var err = GameSimulator.RemoveAbility(ref removeContext, secondaryAbility, scopeIid);
      if (err != null)
      {
        return new ActivationResult(ActivationResultType.Error, err);
      }

      return new ActivationResult(ActivationResultType.Success);
    }

    //--------------------------------------------------------------------------
    private CardAbilityData GetSecondaryAbility(CardAbilityData abilityData, int effectIndex)
    {
      // When the indexed effect has no SecondaryAbility, the AttackHealthModifier ability is
      // removed instead.
      return abilityData.effects[effectIndex].SecondaryAbility ?? MTSingleton<CardAbilityDatabase>.Instance.AttackHealthModifier;
    }

  }
}

/*
 * ActivateAbilityEffect runs a nested ability that is stored as the secondary ability of one of a
 * card ability's effects. CanTarget and Activate both go through InternalActivate, which checks
 * the effect data, picks the values and optionally freezes them, then builds the nested ability.
 * CanTarget stops before running it, so targeting succeeds whenever those checks pass. Activate
 * runs the nested ability and reports success when it returns null.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class ActivateAbilityEffect : CardEffect
    {
        /// <summary>
        /// When true, value expressions are evaluated once against the outer context, so the nested
        /// ability sees fixed results.
        /// </summary>
        private bool freezeValues;
        public ActivateAbilityEffect(bool freezeValues = true) {
            this.freezeValues = freezeValues;
        }

		public override TargetFlagSet ValidTargetFlags
		{
			get { return TargetFlagPreset.AnyRelation; }
		}

        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            return InternalActivate(ref context, ability, effectIndex, false).Error == null;
        }
		
		public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			return InternalActivate(ref context, ability, effectIndex, true);
		}

        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
		{
			// pull out needed data
			if(!XDebug.Verify(ability != null)) { return new ActivationResult(ActivationResultType.Error, "null ability"); }
			{
				if(!XDebug.Verify((ability.Data.effects != null) && (ability.Data.effects.Length > effectIndex))) { return new ActivationResult(ActivationResultType.Error, "invalid effect index"); }
				CardAbilityData.EffectData effectData = ability.Data.effects[effectIndex];
				if(!XDebug.Verify(effectData != null && effectData.secondaryEffectType == Type.ActivateAbility)) { return new ActivationResult(ActivationResultType.Error, "invalid effect"); }
				CardAbilityData nestedAbilityData = effectData.SecondaryAbility;
				if(!XDebug.Verify((nestedAbilityData != null))) { return new ActivationResult(ActivationResultType.Error, "missing secondary ability"); }

				SCardAbility.Flags extraFlags = effectData.secondaryAbilityFlags;
				// The effect's own Values override the parent ability's values; the parent's are
				// used only when the effect has none.
				AbilityValue[] values = effectData.Values != null ? effectData.Values : ability.Values;
				if(this.freezeValues) {
					bool allValuesAreConstant = true;
					AbilityValue[] constantValues = new AbilityValue[values.Length];
					// A value with neither evaluator keeps a default entry in the frozen copy.
					for(int i=0; i<values.Length; ++i) {
						allValuesAreConstant &= values[i].IsConstant;
						if(values[i].EvalLong != null) {
							var result = values[i].EvaluateLong(ref context);
							constantValues[i].EvalLong = new EvalConstant<long>(result);
							// String mirrors the evaluated number so displayed text matches the
							// frozen value.
							constantValues[i].String = result.ToString();
						} else if(values[i].EvalString != null) {
							var result = values[i].EvaluateString(ref context);
							constantValues[i].EvalString = new EvalConstant<string>(result);
							constantValues[i].String = result;
						}
					}
					// The frozen copy replaces the values only if at least one value is
					// non-constant; otherwise the original array is kept.
					if(!allValuesAreConstant) {
						values = constantValues;
					}
				}
				
				var nestedAbility = new SCardAbility(nestedAbilityData, ability.CardGuid, null, extraFlags, values, ability.Source, IID.Invalid, context.sgame.AllPlayersRevealedFlags);
				var innerContext = new SActivationContext(context);
				innerContext.Ability = nestedAbility;
				// The CanTarget path ends here; value evaluation and construction still ran, but
				// the nested ability is not activated.
				if(!perform) {
					return new ActivationResult(ActivationResultType.Success, null);
				}
				bool noPresentationRequired;
				// A null return from Activate counts as success; any other return becomes an error
				// result.
				if (nestedAbility.Activate(innerContext, out noPresentationRequired) == null) {
					return new ActivationResult(ActivationResultType.Success, null);
				}
				return new ActivationResult(ActivationResultType.Error, "missing secondary ability");
			}
		}
	}
}

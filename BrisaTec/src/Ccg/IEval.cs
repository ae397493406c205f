/*
 * Untyped and typed evaluation over an SActivationContext passed by ref; TResult is covariant.
 */
namespace BrisaTec.Ccg {
	public interface IEval {
		TriggerSet TriggerFlags { get; }
		TargetFlagSet TargetFlags { get; }

		object EvaluateUntyped(ref SActivationContext context);
	}

	public interface IEval<out TResult> : IEval {
		TResult Evaluate(ref SActivationContext context);
	}
}

namespace BrisaTec.Ccg {
	/// <summary>
	/// Defines a game scripting condition that may be evaluated for truth. The boolean result of the evaluation should
	/// be false if the condition is not met or true if is met.
	/// </summary>
	public interface IGameScriptCondition {
		/// <summary>
		/// Associates the condition with a particular GameScriptTrigger and performs any additional 
		/// setup that might be necessary for Evaluate to perform correctly.
		/// </summary>
		void Initialize(GameScriptTrigger trigger);

		/// <summary>
		/// Returns whether or not the condition has been met given the provided GameScriptContext.
		/// </summary>
		bool Evaluate(ref GameScriptContext context);
	}
}

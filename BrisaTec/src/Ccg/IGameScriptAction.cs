namespace BrisaTec.Ccg {
	/// <summary>
	/// Defines a game scripting event that may be attached to a game scripting trigger.
	/// </summary>
	public interface IGameScriptAction {
		/// <summary>
		/// Associates the action with a particular GameScriptTrigger and performs any additional 
		/// setup that might be necessary for Execute to perform correctly.
		/// </summary>
		void Initialize(GameScriptTrigger trigger, bool isSessionTrigger);

		/// <summary>
		/// Performs the action assuming the provided GameScriptContext is valid.
		/// </summary>
		void Execute(ref GameScriptContext context);
	}
}

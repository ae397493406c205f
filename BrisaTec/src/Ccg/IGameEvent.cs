using BrisaTec;

namespace BrisaTec.Ccg {
	/// <summary>
	/// GameEvents are equivalent to HistoryActions in that:
	/// 1. They are the knowledge that GameEngineContext shares with the view(s) about the consequence of activations.
	/// 2. They are the messages that client and server want to send. They are used in custom scripts and animations.
	/// 
	/// They are different from HistoryActions in that:
	/// 1. They have descs.
	/// 2. They have dedicated message types with lower bandwidth usage and defined semantics.
	/// 3. They are small serializable classes instead of enum constants with separate dictionaries.
	/// 4. They are strongly typed.
	/// 5. They each have a distinct class and Game.Playback implementation. This distinctiveness should facilitate
	///    the ability to recompute the impact that logical actions have on views to deal with language shifts.
	/// </summary>
	public interface IGameEvent {
		
		/// <summary>
		/// Enacts the event on the sim causing any additional Fx to be initiated on the Playback.
		/// NOTE: the name must be distinct from all game events. as this call is implicitly performed
		/// on the complete-data Playback by the server.
		/// The implicit cast uses the name Impl which can cause problems with implicit member function name
		/// matching.
		/// </summary>
		void Perform();

		/// <summary>
		/// Decides whether the event is sent over the reliable or the unreliable path.
		/// </summary>
		bool IsNetReliable();

		/// <summary>
		/// Checks the event against the game and the account that sent it.
		/// </summary>
		bool Validate (SGame sgame, DBID accountId);

		/// <summary>
		/// When false, the event is not performed while a replay plays.
		/// </summary>
		bool CanPerformDuringReplay { get; }

		/// <summary>
		/// Tells whether the event is sent to other viewers of the game.
		/// </summary>
		bool Broadcast { get; }

		/// <summary>
		/// How much of a client side effect does this game event have?
		/// Some game events, such as hand manipulations have no cost.
		/// Others, such as effect triggered animations have very high costs.
		/// </summary>
		int ThrottleCost { get; }
	}
}

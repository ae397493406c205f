using UnityEngine.EventSystems;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Unity event handler with a parameterless end-of-play-phase callback.
	/// </summary>
	public interface IEndPlayPhaseHandler : IEventSystemHandler {
		void OnEndPlayPhase();
	}
}

/*
 * Unity event handler with one callback taking a resume flag.
 */
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg {
	public interface IBeginPlayPhaseHandler : IEventSystemHandler {
		void OnBeginPlayPhase(bool resume);
	}
}

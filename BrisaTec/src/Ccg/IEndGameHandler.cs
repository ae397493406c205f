using UnityEngine.EventSystems;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Unity event handler receiving a winner index at game end.
	/// </summary>
	public interface IEndGameHandler : IEventSystemHandler {
		void OnEndGame(int winnerIndex);
	}
}

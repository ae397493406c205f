/*
 * Counts, adds and removes cards by GUID; removal defaults to one card.
 */
namespace BrisaTec.Ccg {
	public interface ICardCollection {
		uint Count { get; }
		uint UniqueCount { get; }

		uint GetCardCount(GUID cardguid);

		bool AddCard(GUID cardguid, uint num, long time = 0);

		bool RemoveCard(GUID cardguid, uint cardCount = 1);
	}
}

/*
 * Deck contract counting cards by GUID; AddCard defaults limitByRarity to true.
 */
using BrisaTec.Util;
namespace BrisaTec.Ccg {
	public interface IDeck {
		uint Count { get; }

		uint GetCardCount(GUID cardguid);
		bool SetCardMax(ILog log, GUID cardguid, uint num);
		uint AddCard(GUID cardguid, uint num, bool limitByRarity = true);
	}
}

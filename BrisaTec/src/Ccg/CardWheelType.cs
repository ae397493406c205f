/*
 * Wheel kinds numbered from 0, with Unknown fixed at -1.
 */
namespace BrisaTec.Ccg {
	public enum CardWheelType {
		GraveyardZoom,
		LibraryZoom,
		HandTargeting,
		GraveyardTargeting,
		LibraryTargeting,
		Divination,
		DrawCardAndShuffle,
		EndOfTurnDiscard,
		Unknown = -1,
	}
}

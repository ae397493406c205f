/*
 * Three fulfillment steps, numbered 0 to 2 in declared order.
 */
namespace BrisaTec.Ccg {
	public enum ExternalTxnFulfillStep {
		PersistenceRecordUnfulfilled,
		FrontEndFulfill,
		PersistenceRecordFulfilled,
	}
}

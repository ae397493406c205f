/*
 * Outcomes of an Xsolla purchase: cancelled, still in progress, failed or succeeded.
 */
namespace BrisaTec.Ccg {
	internal enum XsollaPurchaseResultT {
		Cancelled,
		InProgress,
		Failed,
		Succeeded,
	}
}

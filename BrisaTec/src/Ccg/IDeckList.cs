/*
 * Exposes the equipped deck's DBID, readable and writable.
 */
namespace BrisaTec.Ccg {
	public interface IDeckList {
		DBID Equipped { get; set; }
	}
}

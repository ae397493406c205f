using BrisaTec;

namespace BrisaTec {
	/// <summary>
	/// The presence of this interface signals to persistence code such as SPersistence that the
	/// object is indexed and the change history should be kept in a PersistenceChange journal
	/// for replay. The last sequence number applied to the object is stored.
	/// An implementation of this interface is both the current change in the PersistenceChange 
	/// chain and the rule for applying the changes between sequence numbers.
	/// </summary>
	public interface ISequencedPersistenceData : IPersistenceData {
		/// <summary>
		/// The last sequence number applied to this object; changes at or below it are already
		/// reflected.
		/// </summary>
		long PersistenceSequenceNumber { get; set; }
	}
}

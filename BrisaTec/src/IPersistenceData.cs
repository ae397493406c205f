namespace BrisaTec {
	/// <summary>Marks an object that persistence code stores (see ISequencedPersistenceData for the journaled kind).</summary>
	public interface IPersistenceData {
	}
}

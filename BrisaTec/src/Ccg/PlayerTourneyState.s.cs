using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    // maintains an object in the record keeper which signifies tournys that the player 
    // is in, has owned or can join. 
    [Serializable]
    public class PlayerTourneyState 
    {   
        public const int MAX_OWNED = 1; // have 1 owned at a time, lazy way to limit spam.
        public const int MAX_ENTERED = 10;

        /// <summary>
        /// The MAX_OWNED and MAX_ENTERED limits apply to these two lists.
        /// </summary>
        public List<DBID> Owned;
        public List<DBID> Entered;

        [DoNotPersist] // hydrate from digests elsewhere.
        public Dictionary<DBID, TournamentDigest> Tourneys;

        /// <summary>
        /// Owned, Entered and Tourneys stay null here; create them before use.
        /// </summary>
        public PlayerTourneyState()
        {
        }
    }

    // Serves as data up front to keep from reading huge objects.
    [Serializable]
    public class PlayerTourneyHistory : ISequencedPersistenceData
    {
        /// <summary>
        /// Holds only the sequence number, exposed to persistence through the explicit property.
        /// </summary>
        public long PersistenceSequenceNumber;
        long ISequencedPersistenceData.PersistenceSequenceNumber { get { return PersistenceSequenceNumber; } set { PersistenceSequenceNumber = value; } }
    }
}

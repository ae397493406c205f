using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Tournament record stored in the "Tournaments" table. The persistence sequence number is a
    /// public field, and the persistence layer reaches it through the explicit
    /// ISequencedPersistenceData property below.
    /// </summary>
    [Serializable]
    public class Tournament : ISequencedPersistenceData 
    {
        public static string PersistenceTable { get { return "Tournaments"; }}
        public class Participant
        {
            public PlayerDigest digest;

            public IID frontEnd;        // Frontend the player is currently connected to
            public long login;          // time when player connected to front end
            public long logout;         // time when player disconnected from front end
            public Deck deck;           // the deck the player has defined for this tournament
            
            public Participant(PlayerDigest digest)
            {
                this.digest = digest;
            }
        }

        public class Match
        {
            public DBID dbid;                   // the id of the match
            public List<DBID> players;          // the tournament participant dbids for this match
        }

        public long PersistenceSequenceNumber;
        long ISequencedPersistenceData.PersistenceSequenceNumber { get { return PersistenceSequenceNumber; } set { PersistenceSequenceNumber = value; } }

        public DBID Dbid;                           // the dbid of the tournament
        /// <summary>
        /// Start, Index, InviteOnly and Digest all read Setup, so Setup must be set before any of
        /// them is used. Index is recomputed from Setup.start on every read.
        /// </summary>
        public DateTime Start { get { return Setup.start; }} // get the start time of the tournament
                                                    // the index of the tournament on the master schedule, see TournamentSchedule
        public int Index { get { return TournamentSchedule.GetIndex(Setup.start); }}
        public long InstanceSequenceNumber { get; set; }
        public bool InviteOnly { get { return Setup.InviteOnly; } }
        public int Track;       // which event track this tournament is using.
        public PlayerDigest Owner;                      // the originator of this tournament
        public TournamentSetup Setup;                   // the constraints on this tournament
                                                        // the players participating in this tournament
        public Dictionary<DBID, Participant> Participants;
                                                        // the players invited to this tournament
        public Dictionary<DBID, PlayerDigest> Invites;
        // observers for ladder
        public Dictionary<IID, HashSet<DBID>> Observers { get; set; }

        public TournamentDigest Digest {
            get {
                // Built fresh on each read, so it always carries the current sequence numbers and
                // Setup.
                return new TournamentDigest(PersistenceSequenceNumber, InstanceSequenceNumber, Dbid, Setup);
            }
        }

        /// <summary>
        /// Starts at sequence 0 with no participants. Invites and Observers are left null and must
        /// be created before use.
        /// </summary>
        public Tournament(DBID dbid, PlayerDigest owner, int track, TournamentSetup setup)
        {
            PersistenceSequenceNumber = 0;
            Dbid = dbid;
            Owner = owner;
            Track = track;
            Setup = setup;
            Participants = new Dictionary<DBID, Participant>();
        }
    }

}

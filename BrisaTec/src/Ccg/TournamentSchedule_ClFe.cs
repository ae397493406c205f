namespace BrisaTec.Ccg
{
    public class TournamentSchedule_ClFe : NetMessage
    {
        public int Index;           // the desired index in the schedule

        /// <summary>
        /// Sent back in TournamentSchedule_FeCl.Seq.
        /// </summary>
        public long Seq;                    // the sequence number of the last query processed by the client.
        public int TrackA;
        public int TrackB;

        public TournamentFilter Filter;

        /// <summary>
        /// The private constructor sets the message type without a token.
        /// </summary>
        TournamentSchedule_ClFe() : base( EMessage.TourneySchedule ) {}

        // request the schedule for tournaments not yet updated
        public TournamentSchedule_ClFe(ulong token, int index, long seq, TournamentFilter filter, int trackA = 0, int trackB = 0) : base( EMessage.TourneySchedule, token )
        {
            Index = index;
            Seq = seq;
            Filter = filter;
            // trackA and trackB default to 0 when the caller omits them.
            TrackA = trackA;
            TrackB = trackB;
        }

    }

    /// <summary>
    /// Which tournaments a schedule request asks for; no filter is defined yet.
    /// </summary>
    public enum TournamentFilter
    {
    }
}

/*
 * Carries the schedule response back under the same message type and token as the request, echoing
 * the requested index and a sequence number alongside the schedule.
 */
namespace BrisaTec.Ccg
{
    public class TournamentSchedule_FeCl : NetMessage
    {
        public int Index;
        public TournamentSchedule Schedule;
        public long Seq;

        TournamentSchedule_FeCl() : base( EMessage.TourneySchedule ) {}

        // response to the schedule
        public TournamentSchedule_FeCl(ulong token, int index, TournamentSchedule schedule, long seq) : base( EMessage.TourneySchedule, token ) {
            Index = index;
            Schedule = schedule;
            Seq = seq;
        }
    }
}

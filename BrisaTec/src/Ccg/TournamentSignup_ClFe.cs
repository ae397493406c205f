/*
 * Sends a TourneySignup message that names the tournament by id, along with a GUID value named
 * Pic.
 */
namespace BrisaTec.Ccg
{
    public class TournamentSignup_ClFe : NetMessage
    {
        public DBID TourneyId;
        public GUID Pic;

        TournamentSignup_ClFe() : base( EMessage.TourneySignup ) {}

        public TournamentSignup_ClFe(ulong token, DBID tourneyid, GUID pic) : base( EMessage.TourneySignup, token ) {
            TourneyId = tourneyid;
            Pic = pic;
        }
    }
}

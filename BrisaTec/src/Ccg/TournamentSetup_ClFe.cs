/*
 * Sends a tournament id and its setup constraints as a TourneySetup message, tagged with the
 * caller's token.
 */
namespace BrisaTec.Ccg
{
    public class TournamentSetup_ClFe : NetMessage
    {
        public DBID Dbid;
        public TournamentSetup Setup;

        TournamentSetup_ClFe() : base( EMessage.TourneySetup ) {}

        public TournamentSetup_ClFe(ulong token, DBID dbid, TournamentSetup setup) : base( EMessage.TourneySetup, token ) {
            Dbid = dbid;
            Setup = setup;
        }
    }
}

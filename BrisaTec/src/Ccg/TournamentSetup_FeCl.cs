/*
 * Answers a TourneySetup message under the same token, carrying only an error string as payload.
 */
namespace BrisaTec.Ccg
{
    public class TournamentSetup_FeCl : NetMessage
    {
        public string Error;

        TournamentSetup_FeCl() : base( EMessage.TourneySetup )
        {
        }

        public TournamentSetup_FeCl(ulong token, string error) : base( EMessage.TourneySetup, token )
        {
            Error = error;
        }

    }
}

/*
 * Replies to a TourneySignup message under the caller's token, carrying only an error string.
 */
namespace BrisaTec.Ccg
{
    public class TournamentSignup_FeCl : NetMessage
    {
        public string Error;

        TournamentSignup_FeCl() : base( EMessage.TourneySignup )
        {
        }

        public TournamentSignup_FeCl(ulong token, string error) : base( EMessage.TourneySignup, token )
        {
            Error = error;
        }

    }
}

/*
 * Plain field holder for an account's email, name, id, portrait and token.
 */
namespace BrisaTec.Ccg
{
    public class PersistedLoginInfo
    {
        public string Email;
        public string PlayerName;
        public DBID AccountId;
        public GUID Portrait;
        public string Token;
    }
}

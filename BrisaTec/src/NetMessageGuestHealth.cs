/*
 * Ping request and reply share the Ping kind: the client message carries one time value, and the
 * reply carries a time, a receive value, and the players and games counts.
 */
using BrisaTec;


namespace BrisaTec
{
    [Readable(MaxLen = 80)]
    public class PingMessage_ClFe : NetMessage
    {
        public long Time;

        PingMessage_ClFe() : base(EMessage.Ping) { }

        public PingMessage_ClFe(long time) : this()
        {
            Time = time;
        }
    }

    public class PingMessage_FeCl : NetMessage
    {
        public long Time;
        public long Recv;
        public long Pl;
        public long Ga;

        PingMessage_FeCl() : base(EMessage.Ping) { }

        /// <summary>
        /// Pl and Ga take the players and games arguments.
        /// </summary>
        public PingMessage_FeCl(long time, long recv, long players, long games) : this()
        {
            Time = time;
            Recv = recv;
            Pl = players;
            Ga = games;
        }
    }
}

// Stand-in for the game's server: starts it on 127.0.0.1 (port from the first argument, 0 picks one)
// and serves until the input closes.
using System;

namespace GameServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var server = new StandInGameServer(args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                Console.WriteLine(server.Address);
                Console.In.ReadToEnd();
            }
        }
    }
}

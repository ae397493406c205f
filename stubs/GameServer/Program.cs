// Stand-in for the game's server: starts it on 127.0.0.1 (port from the first argument, 0 picks one)
// and serves until the input closes.
using System;

namespace GameServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Alone, the server makes what the shared rules read from the client's first scenes: the game database with its
            // data, and a bare ClientController with no link, whose server time (read by the loot tables) is the clock's.
            BrisaTec.Ccg.GameDatabase.GetOrCreateInstance().gameData = BrisaTec.Util.Json.FromJsonResouceFile<BrisaTec.Ccg.GameData>("GameData");
            new UnityEngine.GameObject("ClientController").AddComponent<BrisaTec.Ccg.ClientController>();
            using (var server = new StandInGameServer(args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                Console.WriteLine(server.Address);
                Console.In.ReadToEnd();
            }
        }
    }
}

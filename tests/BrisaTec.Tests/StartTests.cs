using System.Threading;
using BrisaTec.Ccg;
using BrisaTec.Util;
using GameServer;
using UnityEngine;
using Xunit;

namespace BrisaTec.Tests
{
    // The program's start (examples/BrisaTecStart): the client's boot shares one process-wide ClientController, so
    // the start and the client's tests run in one collection on one fixture (which boots as InitialLoadController does).
    [CollectionDefinition("Client")]
    public class ClientCollection : ICollectionFixture<ClientFixture> { }

    [Collection("Client")]
    public class StartTests
    {
        readonly StandInGameServer server;
        public StartTests(ClientFixture fixture) { server = fixture.Server; }

        [Fact]
        public void Start_BootsFromGameData_NewGuestReceivesPlayerData()
        {
            var cc = ClientController.Instance;
            Assert.True(GlobalSingleton<AudioData>.IsInstantiated);
            Assert.NotEmpty(MTSingleton<CardDatabase>.Instance.byguid);
            Assert.Equal(server.Address, cc.ServerAddress);
            bool ok = false; string error = null;
            if (cc.IsConnected) cc.Disconnect();
            cc.ConnectAndLogin(ClientController.LoginParameters.CreateGuestAccount(null, () => ok = true, (p, e) => error = e ?? "failed"));
            Assert.True(Until(() => ok || error != null) && error == null, error);
            Assert.Equal(cc.AccountId.ToString(), PlayerPrefs.GetString("GuestAccountId"));
            cc.RetrievePlayerData(true);
            cc.GetInventory(false);
            Assert.True(Until(() => cc.HasPlayerData && cc.HasInventory));
            Assert.True(cc.PlayerLevel >= 1 && cc.PlayerName.Length > 0);
        }

        static bool Until(System.Func<bool> done)
        {
            for (int i = 0; i < 1500 && !done(); i++) { EngineLoop.Step(0.02f); Thread.Sleep(2); }
            return done();
        }
    }
}

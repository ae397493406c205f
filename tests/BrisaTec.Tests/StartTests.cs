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
            LoginGuest();
            Assert.Equal(cc.AccountId.ToString(), PlayerPrefs.GetString("GuestAccountId"));
            cc.RetrievePlayerData(true);
            cc.GetInventory(false);
            Assert.True(Until(() => cc.HasPlayerData && cc.HasInventory));
            Assert.True(cc.PlayerLevel >= 1 && cc.PlayerName.Length > 0);
        }
    }
}

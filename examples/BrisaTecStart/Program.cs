// The program's start: does the engine's part for the game. There is no scene, so it makes what the first
// scene's InitialLoadController makes and calls once its art is shown (the audio, ApplicationInitialize), then
// logs in as a new guest, as the main menu's first screen offers, against the stand-in game server started here
// on 127.0.0.1 (the "ServerAddress" setting and the client settings' SiteConfigUrl point at it), steps frames
// until the player data and the inventory have arrived, and prints them.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BrisaTec.Ccg;
using BrisaTec.Util;
using Caldavo;
using GameServer;
using UnityEngine;

namespace BrisaTecStart;

public static class Program
{
    public static int Main()
    {
        // A new user: the stand-in server keeps accounts in memory only, so each run gets its own data folder.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("UNITY_STANDIN_DATA")))
            Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", Directory.CreateTempSubdirectory("BrisaTecStart").FullName);
        using var server = new StandInGameServer();
        File.WriteAllText(Path.Combine(Application.dataPath, "ClientSettings.txt"), Json.Write(new ClientSettings { SiteConfigUrl = server.SiteConfigUrl }));
        PlayerPrefs.SetString("ServerAddress", server.Address);

        MakeFirstScenesContent();
        GlobalSingleton<AudioData>.GetOrCreateInstance();
        ClientController.ApplicationInitialize();
        var cc = ClientController.Instance;

        string error = null;
        bool loggedIn = false;
        cc.ConnectAndLogin(ClientController.LoginParameters.CreateGuestAccount(null, () => loggedIn = true, (p, e) => error = e ?? "failed"));
        if (!Until(() => loggedIn || error != null) || error != null)
            return Fail("login: " + (error ?? "timed out"));
        cc.ClearLocalPlayerSave();   // what the main menu's onLogin then asks for
        cc.RetrievePlayerData(true);
        cc.GetInventory(false);
        if (!Until(() => cc.HasPlayerData && cc.HasInventory))
            return Fail("player data / inventory did not arrive");

        var inv = cc.Inventory;
        Console.WriteLine($"Logged in as guest {cc.PlayerName} ({cc.AccountId}) on {cc.ServerAddress}");
        Console.WriteLine($"Level {cc.PlayerLevel}, experience {cc.Experience}; gold {cc.Gold}, mythril {cc.Mythril}, essence {cc.Essence}");
        Console.WriteLine($"Inventory: {inv.Count} items, {inv.CountOfTypeGuid(Item.CoreBoosterPack)} booster packs; cards in collection {cc.CardsInCollection}");
        var decks = cc.DeckList?.Decks ?? new System.Collections.Generic.List<Deck>();
        Console.WriteLine($"Decks: {decks.Count}" + string.Concat(decks.Select(d => $"\n  {d.Name} ({d.Count} cards)")));
        return 0;
    }

    /// <summary>
    /// The first scenes' content: camera, asset loader, game database with its data, crash reporter, the
    /// ClientController prefab (its PaymentHandler child, with the Steam handler it makes once the server sends
    /// the payment config), and the AudioData prefab (its MusicController with the library's mixer groups, its
    /// audio configuration). A bare AudioData that code made before (with no MusicController) is replaced.
    /// </summary>
    public static void MakeFirstScenesContent()
    {
        if (Camera.main == null) new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        GlobalSingleton<AssetBundleLoader>.GetOrCreateInstance();
        GameDatabase.GetOrCreateInstance().gameData = Json.FromJsonResouceFile<GameData>("GameData");
        GlobalSingleton<ClientCrashReporter>.GetOrCreateInstance();
        if (!ClientController.IsInstantiated)
        {
            var controller = new GameObject("ClientController");
            controller.SetActive(false);
            var payment = new GameObject("PaymentHandler");
            payment.transform.SetParent(controller.transform, false);
            var steam = new GameObject("SteamPaymentHandler");   // the prefab it instantiates: kept inactive
            steam.SetActive(false);
            steam.transform.SetParent(payment.transform, false);
            payment.AddComponent<PaymentHandler>().SteamPaymentHandlerPrefab = steam.AddComponent<SteamPaymentHandler>();
            controller.AddComponent<ClientController>();
            controller.SetActive(true);
        }
        if (GlobalSingleton<AudioData>.IsInstantiated && GlobalSingleton<AudioData>.Instance.MusicController == null)
            UnityEngine.Object.DestroyImmediate(GlobalSingleton<AudioData>.Instance.gameObject);
        if (GlobalSingleton<AudioData>.IsInstantiated) return;
        var audio = new GameObject("AudioData");
        audio.SetActive(false);
        var music = audio.AddComponent<MusicController>();
        foreach (var f in typeof(MusicController).GetFields().Where(f => f.FieldType == typeof(MMixerGroup)))
            f.SetValue(music, ScriptableObject.CreateInstance<MMixerGroup>());
        audio.AddComponent<AudioData>().CaldavoAudioConfiguration = ScriptableObject.CreateInstance<MConfig>();
        audio.SetActive(true);
    }

    // Steps frames (20 ms each) until done, giving up after 30 s.
    static bool Until(Func<bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < end) { EngineLoop.Step(0.02f); Thread.Sleep(5); }
        return done();
    }

    static int Fail(string what)
    {
        Console.Error.WriteLine("Start failed: " + what);
        return 1;
    }
}

// Stands in for Steamworks: no Steam client runs here, so nothing is initialized, nobody is logged on and no purchase is ever authorised.
public static class SteamManager
{
    public static uint SteamAppId;
    public static bool Initialized => false;
}

namespace Steamworks
{
    public struct CSteamID { public ulong m_SteamID; public CSteamID(ulong id) { m_SteamID = id; } }
    public struct MicroTxnAuthorizationResponse_t { public ulong m_ulOrderID; public byte m_bAuthorized; }
    public struct GameOverlayActivated_t { }

    public static class SteamUser
    {
        public static bool BLoggedOn() => false;
        public static CSteamID GetSteamID() => new CSteamID(0);
    }

    public static class SteamUtils { public static bool IsOverlayEnabled() => false; }

    public static class SteamApps { public static string GetCurrentGameLanguage() => string.Empty; }

    /// <summary>Holds a handler for a Steam callback; with no Steam client, none is ever dispatched.</summary>
    public sealed class Callback<T> where T : struct
    {
        public delegate void DispatchDelegate(T param);
        private readonly DispatchDelegate handler;
        private Callback(DispatchDelegate handler) { this.handler = handler; }
        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);
    }
}

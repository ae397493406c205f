
namespace BrisaTec.Ccg
{
    /// <summary>
    /// Context required by SCrucible map for centralized authoritative access to player data by crucible services.
    /// </summary>
    public interface ISCrucibleContext
    {
        /// <summary>
        /// Gold is settable here so crucible services change the balance through this one context.
        /// </summary>
        int Gold { get; set; }
        int Level { get; }
        Inventory Inventory { get; }
        void SendMessage(NetMessage message);
        IServerSettings IServerSettings { get; }
        IPlayerData IPlayerData { get; }
    }
}

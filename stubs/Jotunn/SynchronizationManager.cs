// Stand-in for the Jotunn library: SynchronizationManager, which keeps admin-only settings in step between server and
// clients. The stand-in world is single-player and its own server, so there is nobody to send settings to.
namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        private static SynchronizationManager s_instance;
        public static SynchronizationManager Instance => s_instance ??= new SynchronizationManager();

        /// <summary>Whether the local player is an admin: the host (and single player) always is.</summary>
        public bool PlayerIsAdmin => ZNet.instance == null || ZNet.instance.IsServer();

        /// <summary>Sends the changed settings to the peers: the local world has no other peer.</summary>
        private void SynchronizeChangedConfig()
        {
            Logger.LogDebug("No peers to synchronize configuration with");
        }
    }
}

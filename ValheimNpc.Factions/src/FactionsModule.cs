/*
 * Registers a BepInEx plugin that hard-depends on Jotunn and requires every client to run it at a
 * matching minor version, which is read from ModuleVersion.Value. On load it only logs a line.
 */
using BepInEx;
using Jotunn.Utils;

namespace ValheimNpc.Modules
{
    /// <summary>
    /// Vikings for Hire: чужие поселения и фракции — хутора бондов,
    /// стоянки изгоев и разбойники.
    /// </summary>
    [BepInPlugin(Guid, Name, ModuleVersion.Value)]
    [BepInDependency(global::Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class FactionsModule : BaseUnityPlugin
    {
        /// <summary>
        /// Passed to BepInPlugin as the plugin identifier, which must stay unique among loaded
        /// plugins.
        /// </summary>
        public const string Guid = "com.valheimnpc.vikings.factions";
        public const string Name = "Vikings for Hire - Factions";
        private const string What = "чужие поселения и фракции: хутора бондов, стоянки изгоев, разбойники";
        /// <summary>
        /// Unity calls this once when the plugin loads, and it does no setup beyond logging.
        /// </summary>
        private void Awake()
        {
            Logger.LogInfo("Модуль включён — " + What);
        }
    }
}

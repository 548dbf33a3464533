// Stand-in for the BepInEx loader: a plug-in's settings file, <Paths.ConfigPath>/<guid>.cfg.
namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            SaveOnConfigSet = saveOnInit;
        }
    }
}

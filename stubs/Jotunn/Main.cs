// Stand-in for the Jotunn library: Jotunn is itself a BepInEx plug-in, which the mod's plug-ins depend on by GUID.
// Its Awake hooks the game (see GameHooks), so that the managers do their work when the game starts.
using BepInEx;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";

        private void Awake()
        {
            GameHooks.Apply();
        }
    }
}

// Stand-in for the Jotunn library: Jotunn's Harmony patches on the game, by which the managers learn that the game's
// prefabs are in memory (the main menu, FejdStartup.Awake), that a world has started (ObjectDB.Awake) and that the game
// loaded a language (Localization.SetupLanguage).
using System;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    internal static class GameHooks
    {
        private static bool s_applied;

        internal static void Apply()
        {
            if (s_applied) return;
            s_applied = true;
            var harmony = new Harmony(Main.ModGuid);
            Postfix(harmony, typeof(FejdStartup), "Awake", nameof(MainMenuAwake));
            Postfix(harmony, typeof(ObjectDB), "Awake", nameof(ObjectDBAwake));
            Postfix(harmony, typeof(Localization), "SetupLanguage", nameof(LanguageLoaded));
        }

        private static void Postfix(Harmony harmony, Type type, string method, string postfix)
        {
            MethodInfo original = AccessTools.Method(type, method);
            if (original == null) { Logger.LogWarning($"{type.Name}.{method} not found, not hooked"); return; }
            harmony.Patch(original, postfix: new HarmonyMethod(typeof(GameHooks), postfix));
        }

        /// <summary>The main menu is up: the vanilla prefabs exist, and the mods make theirs.</summary>
        private static void MainMenuAwake()
        {
            PrefabManager.RaiseVanillaPrefabsAvailable();
        }

        /// <summary>A world started: the mods' prefabs and items are registered in its ZNetScene and ObjectDB.</summary>
        private static void ObjectDBAwake(ObjectDB __instance)
        {
            if (ZNetScene.instance != null) PrefabManager.Instance.RegisterAll(ZNetScene.instance);
            ItemManager.Instance.RegisterAll(__instance);
        }

        private static void LanguageLoaded()
        {
            LocalizationManager.Instance.Apply();
        }
    }
}

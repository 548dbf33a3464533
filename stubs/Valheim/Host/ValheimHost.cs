// Stand-in for the game itself: the game's own start-up, which the example and the tests call in place of the game's
// executable — it shows the main menu (where the game's prefabs load), then brings up the network root, the registries,
// the world, the HUD and the local player, and runs frames.
using System;
using UnityEngine;

public static class ValheimHost
{
    public const long LocalPlayerID = 1L;
    public const string LocalPlayerName = "Ragnar";

    /// <summary>Brings the world up with a local player standing at the origin.</summary>
    public static void StartWorld()
    {
        Localization.instance.SetupLanguage("English");

        GameObject menu = new GameObject("_Menu");
        menu.AddComponent<FejdStartup>(); // the game's prefabs in memory: Jotunn's OnVanillaPrefabsAvailable
        UnityEngine.Object.DestroyImmediate(menu); // the menu's scene goes when the world's loads

        GameObject net = new GameObject("_NetScene");
        net.AddComponent<ZNet>();        // with ZDOMan and ZRoutedRpc
        net.AddComponent<ZNetScene>();
        new WorldGenerator(new World());

        GameObject main = new GameObject("_GameMain");
        main.AddComponent<ObjectDB>();   // takes in the vanilla prefabs, then Awake's patches run
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>();
        main.AddComponent<RandEventSystem>();
        main.AddComponent<Game>();

        GameObject gui = new GameObject("_GUI", typeof(RectTransform));
        gui.AddComponent<Console>();
        gui.AddComponent<Chat>();
        gui.AddComponent<MessageHud>();
        gui.AddComponent<Hud>();
        gui.AddComponent<Minimap>();
        gui.AddComponent<EnemyHud>();
        gui.AddComponent<TextInput>();
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<Tutorial>();

        GameObject camera = new GameObject("_GameCamera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();

        FrameLoop.Step(); // Start of everything above (Game.Start)

        GameObject prefab = ZNetScene.instance.GetPrefab("Player");
        if (prefab == null)
            throw new InvalidOperationException("No \"Player\" prefab among the vanilla prefabs");
        GameObject player = UnityEngine.Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
        Player local = player.GetComponent<Player>();
        local.SetPlayerID(LocalPlayerID, LocalPlayerName); // the character profile's id and name
        local.OnSpawned(true);
        FrameLoop.Step(10);
    }

    /// <summary>Runs one line on the game's console, then a few frames.</summary>
    public static void RunConsole(string line)
    {
        System.Console.WriteLine("> " + line);
        Console.instance.TryRunCommand(line);
        FrameLoop.Step(10);
    }
}

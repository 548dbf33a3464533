// Stand-in for the game itself: the HUD pieces — MessageHud (messages printed to standard output), Hud (the radial
// menu), Minimap (pins kept in a list), EnemyHud (the name plates), TextInput, Tutorial and the always-closed menus.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Valheim.UI;
using System.Runtime.CompilerServices;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }

    public RadialBase m_radialMenu;
    public IRadialConfig m_config = new OpenRadialConfig();

    private void Awake()
    {
        instance = this;
        GameObject radial = new GameObject("RadialMenu", typeof(RectTransform));
        radial.transform.SetParent(transform, false);
        m_radialMenu = radial.AddComponent<RadialBase>();
        RadialData.Init(RadialDataSO.CreateDefault());
    }

    /// <summary>
    /// An empty body, so nothing on the HUD refreshes each frame here. The game's Hud updates its
    /// elements in Update.
    /// </summary>
    private void Update()
    {
    }

    public static bool IsUserHidden() => false;
    public static bool InRadial() => instance != null && instance.m_radialMenu != null && instance.m_radialMenu.IsActive;
    public static bool IsPieceSelectionVisible() => false;
}

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea,
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public Sprite m_icon;

        public UnityEngine.UI.Image m_iconElement;
    }

    public static Minimap instance { get; private set; }

    private List<PinData> m_pins = new List<PinData>();

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Both are fixed at false, so the map never opens and takes no typed pin names. In the game's
    /// Minimap, IsOpen is true while the large map is shown.
    /// </summary>
    public static bool IsOpen() => false;
    public static bool InTextInput() => false;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    /// <summary>Opens the map at a point (the map stays closed here).</summary>
    public void ShowPointOnMap(Vector3 point)
    {
    }
}

public class EnemyHud : MonoBehaviour
{
    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TextMeshProUGUI m_name;
    }

    public static EnemyHud instance { get; private set; }

    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake()
    {
        instance = this;
    }

    private void LateUpdate()
    {
        UpdateHuds(Player.m_localPlayer, Time.deltaTime);
    }

    /// <summary>Keeps a name plate for every live character near the player, as the game does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    private void UpdateHuds(Player player, float dt)
    {
        var gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> pair in m_huds)
            if (pair.Key == null)
                gone.Add(pair.Key);
        foreach (Character c in gone)
        {
            if (m_huds[c].m_gui != null) Object.Destroy(m_huds[c].m_gui);
            m_huds.Remove(c);
        }
        if (player == null) return;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character == player || m_huds.ContainsKey(character)) continue;
            if (Vector3.Distance(character.transform.position, player.transform.position) > 30f) continue;
            GameObject gui = new GameObject("EnemyHud", typeof(RectTransform));
            gui.transform.SetParent(transform, false);
            GameObject nameGo = new GameObject("Name", typeof(RectTransform));
            nameGo.transform.SetParent(gui.transform, false);
            TextMeshProUGUI name = nameGo.AddComponent<TextMeshProUGUI>();
            name.text = character.GetHoverName();
            m_huds[character] = new HudData { m_character = character, m_gui = gui, m_name = name };
        }
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => false;

    private TextReceiver m_queued;

    /// <summary>Asks the player for a text; here the request is printed and the receiver keeps its text until the host
    /// types one (Submit).</summary>
    public void RequestText(TextReceiver sender, string topic, int charLimit)
    {
        m_queued = sender;
        System.Console.WriteLine("[TextInput] " + Localization.instance.Localize(topic) + ": " + sender.GetText());
    }

    /// <summary>For the host: the player types a text into the open request and presses Enter.</summary>
    public void Submit(string text)
    {
        TextReceiver receiver = m_queued;
        m_queued = null;
        receiver?.SetText(text);
    }
}

public class Tutorial : MonoBehaviour
{
    public class TutorialText
    {
        public string m_name = "";
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
    }

    public static Tutorial instance { get; private set; }

    public List<TutorialText> m_texts = new List<TutorialText>();

    private void Awake()
    {
        instance = this;
    }
}

public static class Menu
{
    /// <summary>
    /// Always false, so code that waits on the game's pause menu never sees it open.
    /// </summary>
    public static bool IsVisible() => false;
}

public static class StoreGui
{
    /// <summary>
    /// Always false, whereas the game reports true while the trader's store window is open.
    /// </summary>
    public static bool IsVisible() => false;
}

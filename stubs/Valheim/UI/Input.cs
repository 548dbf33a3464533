// Stand-in for the game itself: the game's input layer (ZInput over Unity's Input: a named button follows the key the
// game binds it to by default, so the host holds "Jump" with Input.Press(KeyCode.Space); gamepad buttons are never
// held here), the game camera, and the interfaces that objects offer the player.
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;

public static class ZInput
{
    // The game's default keys of the named buttons that the project reads.
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Jump", KeyCode.Space },
        { "Use", KeyCode.E },
    };

    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static float GetMouseScrollWheel() => 0f;
    public static bool IsGamepadActive() => false;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Follows the local player from behind and above.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        transform.position = player.transform.position + new Vector3(0f, 3f, -4f);
        transform.rotation = Quaternion.LookRotation(player.transform.position + Vector3.up * 1.5f - transform.position);
    }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

namespace Splatform
{
    /// <summary>A user's id on a platform (Steam, Xbox...).</summary>
    public struct PlatformUserID
    {
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        public override string ToString() => m_platform + "_" + m_userID;
    }
}

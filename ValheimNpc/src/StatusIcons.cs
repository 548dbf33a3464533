/*
 * Draws rows of small world-space icons above vikings. A Harmony postfix on GameCamera.LateUpdate
 * drives StatusIcons and the other overlay updates it lists. StatusIcons keeps one marker object
 * per viking under a shared root object. Icon content is collected from each viking and laid out
 * only every 0.5 s or when a marker is new, while visibility, position and facing are updated on
 * every call. Sprites for item and piece prefabs are looked up by key and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc;

[HarmonyPatch(typeof(GameCamera), "LateUpdate")]
internal static class StatusIconsCameraPatch
{
    /// <summary>
    /// Runs after the camera's own LateUpdate, so the overlays use this frame's camera position and
    /// rotation.
    /// </summary>
    private static void Postfix()
    {
        StatusIcons.Update();
        TargetMarkers.Update();
        VikingPathOverlay.Update();
        MemoryMapOverlay.Update();
    }
}

/// <summary>
/// Значки состояния над викингами вблизи камеры.
/// </summary>
internal static class StatusIcons
{
    private const float Range = 30f;
    private const float IconSize = .35f;
    private const float Gap = .06f;
    /// <summary>
    /// Seconds between content rebuilds for all markers.
    /// </summary>
    private const float StateSeconds = .5f;

    private static GameObject s_root;
    private static readonly Dictionary<VikingNpc, Marker> s_markers = new();
    private static readonly Dictionary<string, Sprite> s_sprites = new();
    private static float s_stateTimer;

    /// <summary>
    /// Item icons are cached under "item:" plus the prefab name, and piece icons under "piece:".
    /// </summary>
    public static StatusIcon Item(string prefab, Color color) => new()
    { Sprite = Sprite("item:" + prefab), Color = color };

    public static StatusIcon Piece(string prefab, Color color) => new()
    { Sprite = Sprite("piece:" + prefab), Color = color };

    public static StatusIcon Glyph(string text, Color color) => new() { Text = text, Color = color };

    /// <summary>
    /// A cached null, meaning the prefab or its icon was not found, is looked up again on the next
    /// call instead of being returned. The name is the text after the first colon, so "item:X"
    /// gives "X".
    /// </summary>
    private static Sprite Sprite(string key)
    {
        if (s_sprites.TryGetValue(key, out Sprite cached) && cached != null) return cached;
        string name = key[(key.IndexOf(':') + 1)..];
        Sprite icon = key.StartsWith("item:")
            ? ObjectDB.instance?.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon()
            : ZNetScene.instance?.GetPrefab(name)?.GetComponent<Piece>()?.m_icon;
        s_sprites[key] = icon;
        return icon;
    }

    /// <summary>
    /// The whole root is hidden while icons are switched off, there is no player or camera, the HUD
    /// is hidden, or the map is open.
    /// </summary>
    public static void Update()
    {
        Player player = Player.m_localPlayer;
        Camera cam = Utils.GetMainCamera();
        if (!Plugin.ShowStatusIcons.Value || player == null || cam == null || Hud.instance == null ||
            Hud.IsUserHidden() || Minimap.IsOpen())
        {
            if (s_root != null) s_root.SetActive(false);
            return;
        }

        if (s_root == null)
        {
            s_root = new GameObject("VNPC_StatusIcons");
            s_markers.Clear();  // корень пересоздан — значки старых маркеров погибли вместе с ним
        }
        s_root.SetActive(true);

        // The timer counts down by frame time; when it reaches zero, every marker is refreshed on
        // this call and the timer restarts at 0.5 s.
        bool rebuild = (s_stateTimer -= Time.deltaTime) <= 0f;
        if (rebuild) s_stateTimer = StateSeconds;

        // Markers of destroyed or invalid vikings are destroyed only on rebuild calls.
        if (rebuild)
            foreach (VikingNpc gone in s_markers.Keys.Where(npc => npc == null || !npc.NetView.IsValid()).ToList())
            {
                if (s_markers[gone].Root != null) UnityEngine.Object.Destroy(s_markers[gone].Root);
                s_markers.Remove(gone);
            }

        foreach (VikingNpc npc in VikingNpc.All)
        {
            if (npc == null || !npc.NetView.IsValid()) continue;
            if (!s_markers.TryGetValue(npc, out Marker marker))
            {
                marker = new Marker { Root = new GameObject("VNPC_Status") };
                marker.Root.transform.SetParent(s_root.transform, false);
                s_markers[npc] = marker;
                // A new marker forces a rebuild, so its icons appear at once.
                rebuild = true;
            }
            if (rebuild)
            {
                npc.CollectStatusIcons(marker.Icons, player);
                Rebuild(marker);
            }
            // Shown only when it has icons and the viking is within 30 m of the camera.
            bool show = marker.Icons.Count > 0 && Vector3.Distance(npc.transform.position, cam.transform.position) < Range;
            marker.Root.SetActive(show);
            if (show)
            {
                marker.Root.transform.position = npc.transform.position + Vector3.up * 2.15f;
                // Copying the camera rotation makes the row face the viewer.
                marker.Root.transform.rotation = cam.transform.rotation;
            }
        }
    }

    /// <summary>
    /// Lays the icons out in a horizontal row centred on the marker, with a pitch of 0.41 m.
    /// Example: three icons give start -0.41 and sit at -0.41, 0 and +0.41. Image and text slots
    /// are added as needed and never removed; slots beyond the current count are hidden. An icon
    /// with a sprite shows its image, and one without shows its text, if any.
    /// </summary>
    private static void Rebuild(Marker marker)
    {
        int count = marker.Icons.Count;
        float start = -(count - 1) * (IconSize + Gap) / 2f;

        // Значки выставляем заново, лишние (раньше было больше) прячем
        for (int i = 0; i < Mathf.Max(count, marker.Images.Count); i++)
        {
            if (i >= marker.Images.Count)
            {
                GameObject go = new("Icon");
                go.transform.SetParent(marker.Root.transform, false);
                SpriteRenderer image = go.AddComponent<SpriteRenderer>();
                image.sortingOrder = 100;
                marker.Images.Add(image);
                TextMesh text = WorldText.Create(marker.Root.transform, .04f);
                text.anchor = TextAnchor.MiddleCenter;
                marker.Texts.Add(text);
            }
            SpriteRenderer img = marker.Images[i];
            TextMesh txt = marker.Texts[i];
            StatusIcon icon = i < count ? marker.Icons[i] : new StatusIcon();

            bool hasImage = i < count && icon.Sprite != null;
            bool hasText = i < count && !hasImage && !string.IsNullOrEmpty(icon.Text);
            img.gameObject.SetActive(hasImage);
            txt.gameObject.SetActive(hasText);
            Vector3 offset = new(start + i * (IconSize + Gap), 0, 0);
            if (hasImage)
            {
                img.sprite = icon.Sprite;
                img.color = icon.Color;
                float width = Mathf.Max(.01f, icon.Sprite.bounds.size.x);
                // Scales the sprite so its width equals IconSize whatever its native size; very
                // small widths are clamped to 0.01.
                img.transform.localScale = Vector3.one * (IconSize / width);
                img.transform.localPosition = offset;
            }
            else if (hasText)
            {
                txt.text = icon.Text;
                txt.color = icon.Color;
                txt.transform.localPosition = offset;
            }
        }
    }

    /// <summary>
    /// Images and Texts are parallel lists, so index i in each belongs to slot i.
    /// </summary>
    private sealed class Marker
    {
        public GameObject Root;
        public readonly List<SpriteRenderer> Images = new();
        public readonly List<TextMesh> Texts = new();
        public readonly List<StatusIcon> Icons = new();
    }
}

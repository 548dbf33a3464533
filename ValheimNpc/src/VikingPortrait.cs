/*
 * Renders a viking's face and returns it as a readable 256-square image. Each call builds a
 * temporary camera with a point light and renders it once by hand. The finally block then destroys
 * the camera and restores the previously active render texture. Both textures are shared, so each
 * call overwrites the image returned by the previous one. Failures are logged and return null.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc;

// Портрет викинга: камера стоит перед его лицом и смотрит на голову, ближний свет
// освещает лицо.
internal static class VikingPortrait
{
    private const int Size = 256;
    private static RenderTexture? s_texture;
    private static Texture2D? s_image;
    private static bool s_logged;

    internal static Texture? Capture(VikingNpc npc)
    {
        if (npc == null || npc.Character == null) return null;

        GameObject? go = null;
        var previous = RenderTexture.active;
        try
        {
            if (s_texture == null)
                s_texture = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32) { name = "vnpc_portrait" };
            if (s_image == null)
                s_image = new Texture2D(Size, Size, TextureFormat.RGB24, false) { name = "vnpc_portrait_image" };

            // Только слои, на которых стоят меши самого викинга; частицы не в счёт.
            int mask = 0;
            // The culling mask collects the layers of the viking's enabled, non-particle
            // renderers; for example, renderers on layers 9 and 12 give mask 0x1200.
            var renderers = npc.GetComponentsInChildren<Renderer>();
            foreach (var r in renderers)
                if (r.enabled && r is not ParticleSystemRenderer) mask |= 1 << r.gameObject.layer;
            // Слой «item»: оружие, щит, предмет в руке — под портретом ничто не пропадает,
            // с любого снаряжения.
            if (mask == 0)
                mask = LayerMask.GetMask("character", "character_net", "character_noenv",
                    "character_ghost", "Default", "item");
            Vector3 head = npc.Character.GetHeadPoint();
            var forward = npc.transform.forward;

            go = new GameObject("vnpc_portrait_camera");
            // The camera sits 1.1 m in front of the head along the viking's facing, slightly
            // raised, and looks slightly down. With a 26° view and a 4 m far plane, it frames the
            // head area.
            go.transform.position = head + forward * 1.1f + Vector3.up * 0.05f;
            go.transform.LookAt(head + Vector3.down * 0.05f);
            var cam = go.AddComponent<Camera>();
            cam.enabled = false;            // рендерим вручную, без вывода на экран
            cam.targetTexture = s_texture;
            cam.renderingPath = RenderingPath.Forward;
            cam.allowHDR = false;
            cam.allowMSAA = false;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.12f, 0.1f, 0.08f, 1f);
            cam.fieldOfView = 26f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 4f;
            cam.cullingMask = mask;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point; // ближний точечный: лицо освещено, фон уходит в сумрак
            light.range = 4f;
            light.intensity = 1.1f;
            light.color = new Color(1f, 0.92f, 0.8f);
            cam.Render();
            light.enabled = false;      // до очистки: Destroy отложен до конца кадра
            // ReadPixels copies from the active render texture, so the target is made active here
            // and the earlier one is put back in finally.
            RenderTexture.active = s_texture;
            s_image.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            s_image.Apply(false);
            // The diagnostic line is written only once, on the first capture that gets this far.
            if (!s_logged)
            {
                s_logged = true;
                var center = s_image.GetPixel(Size / 2, Size / 2);
                Plugin.Log.LogInfo($"Портрет: мешей {renderers.Length}, маска слоёв {mask:X}, цвет в центре {center}");
            }
            return s_image;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Портрет викинга не получился: {e.Message}");
            return null;
        }
        finally
        {
            RenderTexture.active = previous;
            if (go != null) Object.Destroy(go);
        }
    }
}

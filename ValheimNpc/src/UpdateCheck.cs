/*
 * Once per session, and only if enabled, a background thread posts a GraphQL query to the mod site
 * and keeps the first "version" string in the reply. Update on the main thread waits twelve
 * seconds after it first sees both a result and a local player. It then compares that result once
 * with the built-in version string, and if the result is newer it writes a log line and shows a
 * centred message.
 */
namespace ValheimNpc;

using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

// Тихая проверка обновлений при входе в мир: одна строка в лог и одно сообщение игроку.
// Ничего не скачиваем и не ставим.
internal static class UpdateCheck
{
    /// <summary>
    /// Exchange returns the previous value, so only the first caller sees 0 and starts the thread.
    /// </summary>
    private static int s_started; // Interlocked: проверка запускается один раз
    /// <summary>
    /// The worker thread writes this and the main thread reads it, so volatile makes the write
    /// visible to the main thread.
    /// </summary>
    private static volatile string s_latest;
    private static bool s_announced;
    private static float s_announceAt;

    // Запрос версии мода на Nexus через GraphQL, без ключа, в фоновом потоке.
    internal static void Start()
    {
        if (!Plugin.CheckUpdates.Value || Interlocked.Exchange(ref s_started, 1) == 1) return;
        new Thread(() =>
        {
            try
            {
                // The OR adds TLS 1.2 to the enabled protocols and removes none.
                System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var http = new WebClient())
                {
                    http.Headers[HttpRequestHeader.ContentType] = "application/json";
                    string body = http.UploadString("https://api.nexusmods.com/v2/graphql",
                        "{\"query\":\"{ legacyMods(ids: [{gameId: 3667, modId: 4057}]) { nodes { version } } }\"}");
                    // Only the first match is used, so if several nodes come back, the first
                    // version wins.
                    var m = Regex.Match(body, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                    if (m.Success) s_latest = m.Groups[1].Value;
                }
            }
            catch (Exception e)
            {
                // On failure s_latest stays null, so Update never announces anything.
                Plugin.Log.LogInfo("Проверка обновлений не удалась (не страшно): " + e.Message);
            }
        }) { IsBackground = true, Name = "vnpc_update_check" }.Start();
    }

    internal static void Update()
    {
        if (s_announced || s_latest == null || Player.m_localPlayer == null) return;
        // сообщение ждёт, пока не обживётся HUD
        if (s_announceAt == 0f) { s_announceAt = Time.time + 12f; return; }
        if (Time.time < s_announceAt) return;
        s_announced = true;
        if (IsNewer(s_latest, "1.6.6"))
        {
            Plugin.Log.LogInfo("На Nexus вышла версия " + s_latest + " (у тебя 1.6.6)");
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                "Vikings for Hire: $vnpc_msg_update " + s_latest
                + " ($vnpc_msg_update_yours 1.6.6)");
        }
    }

    /// <summary>
    /// Both strings must parse as System.Version. "1.7.0" against "1.6.6" gives true, while
    /// "1.7.0-beta" fails to parse and gives false.
    /// </summary>
    private static bool IsNewer(string latest, string current) =>
        Version.TryParse(latest, out Version a) && Version.TryParse(current, out Version b) && a > b;
}

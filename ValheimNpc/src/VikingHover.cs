/*
 * Adds two pieces of HUD text for vikings. Bed hover text gains the name stored on the bed's ZDO
 * when a viking has claimed it. The enemy HUD pass runs at most every 0.3 s and does three things
 * for each viking's name label: it recolours the label, applies the job tag, and adds or hides a
 * child text with health numbers. The HUD's private fields are reached by reflection.
 */
using HarmonyLib;
using System.Collections;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace ValheimNpc;

// Кровать, занятая викингом, показывает в подсказке, чья она.
[HarmonyPatch(typeof(Bed), "GetHoverText")]
internal static class BedHoverPatch
{
    private static void Postfix(Bed __instance, ref string __result)
    {
        var zn = __instance.GetComponent<ZNetView>();
        // Only beds with a valid network view and a claimant get the extra line. The name comes
        // from the same ZDO and is empty if none was stored.
        if (zn == null || !zn.IsValid() || VikingNpc.GetBedClaimant(zn.GetZDO()) == null) return;
        string who = zn.GetZDO().GetString(VikingNpc.BedClaimNameKey, "");
        __result += Localization.instance.Localize($"\n<color=#ffd070>$vnpc_bed_of {who}</color>");
    }
}

// Имя викинга над полоской здоровья: свой цвет, метка занятия и, по настройке,
// цифры здоровья.
[HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
internal static class VikingNameColorPatch
{
    private static readonly FieldInfo s_huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
    private static System.Reflection.FieldInfo? s_nameField;
    private static System.Reflection.FieldInfo? s_characterField;
    private static float s_nextAt;

    private const string HpName = "vnpc_hp_numbers";

    // Цифры здоровья под именем, когда они включены в настройках.
    private static void HealthNumbers(TMP_Text name, VikingNpc npc)
    {
        // The numbers live in a child named HpName under the name label, so later passes find and
        // reuse it instead of creating another.
        var field = name.transform.Find(HpName);
        if (!Plugin.ShowVikingHealthNumbers.Value || npc.Character == null)
        {
            if (field != null) field.gameObject.SetActive(false);
            return;
        }
        TMP_Text? text = field != null ? field.GetComponent<TMP_Text>() : null;
        if (text == null)
        {
            var go = new GameObject(HpName, typeof(RectTransform));
            go.transform.SetParent(name.transform, false);
            text = go.AddComponent<TextMeshProUGUI>();
            text.font = name.font;
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            text.raycastTarget = false;
            var rt = (RectTransform)go.transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // Width is fixed at 160 while height follows the name font; for example, font size 20
            // gives a box 24 high.
            rt.sizeDelta = new Vector2(160f, name.fontSize * 1.2f);
        }
        text.gameObject.SetActive(true);
        text.fontSize = name.fontSize * 0.8f;
        text.transform.localPosition = new Vector3(
            name.rectTransform.rect.center.x,
            name.rectTransform.rect.yMin - name.fontSize * 1.4f, 0f);
        float hp = npc.Character.GetHealth(), max = npc.Character.GetMaxHealth();
        text.text = $"{Mathf.CeilToInt(hp)}/{Mathf.CeilToInt(max)}";
        // Colour follows the health fraction: under 0.3 red, under 0.7 yellow, otherwise green.
        // For example, 45/100 gives 0.45, which is yellow. A zero maximum counts as full health.
        float frac = max > 0f ? hp / max : 1f;
        text.color = frac < 0.3f ? new Color(1f, 0.45f, 0.4f)
            : frac < 0.7f ? new Color(1f, 0.82f, 0.4f) : new Color(0.75f, 1f, 0.7f);
    }

    private static void Postfix(EnemyHud __instance)
    {
        // s_nextAt is shared by every call, so label updates happen at most once per 0.3 s, not
        // every frame.
        if (Time.time < s_nextAt) return;
        s_nextAt = Time.time + 0.3f; // не каждый кадр
        if (s_huds?.GetValue(__instance) is not IDictionary huds) return;
        foreach (DictionaryEntry entry in huds)
        {
            if (entry.Key is not Character character || !VikingNpc.TryGet(character, out VikingNpc npc)
                || entry.Value == null) continue;
            // These field infos are looked up from the runtime type of the first viking entry
            // found, then reused for every later entry.
            s_nameField ??= AccessTools.Field(entry.Value.GetType(), "m_name");
            s_characterField ??= AccessTools.Field(entry.Value.GetType(), "m_character");
            if (s_nameField?.GetValue(entry.Value) is TMP_Text text)
            {
                text.color = npc.NameColor();
                JobTag.Apply(text, npc);
                HealthNumbers(text, npc);
            }
        }
    }
}

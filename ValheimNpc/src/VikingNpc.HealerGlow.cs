/*
 * Hovers a coloured glow above hired, non-hostile healers on clients, and separately can add or
 * remove the Demister status effect. UpdateHealerGlow rechecks every half second whether the glow
 * is wanted. It creates the glow lazily with CreateGlow and retints it only when the configured
 * colour changes. On each call it damps the glow toward a wobbling point above the head, and it
 * calls DestroyGlow once the glow is no longer wanted.
 */
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc
    {
        /// <summary>
        /// Reads the status effect that the Demister item applies when equipped; the
        /// null-conditional chain yields null if ObjectDB, the prefab or its ItemDrop is missing.
        /// </summary>
        private static StatusEffect DemisterEffect()
            => ObjectDB.instance?.GetItemPrefab("Demister")?.GetComponent<ItemDrop>()
                ?.m_itemData.m_shared.m_equipStatusEffect;

        private void EnsureDemister(bool on)
        {
            StatusEffect demister = DemisterEffect();
            if (demister == null) return;
            SEMan se = m_character.GetSEMan();
            // Checking by name hash means the effect is added or removed only when its state must
            // change, not on every call.
            bool have = se.HaveStatusEffect(demister.NameHash());
            if (on && !have) se.AddStatusEffect(demister, true);
            else if (!on && have) se.RemoveStatusEffect(demister.NameHash(), true);
        }

        private void UpdateHealerGlow()
        {
            // Dedicated servers draw nothing, so they never build a glow.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            if (Time.time >= m_glowCheckAt)
            {
                m_glowCheckAt = Time.time + 0.5f;
                m_glowWanted = IsHired() && !IsHostile() && GetCombatRole() == CombatRole.Healer;
            }
            if (!m_glowWanted)
            {
                DestroyGlow();
                return;
            }
            if (m_glow == null)
            {
                m_glow = CreateGlow();
                m_glowVelocity = Vector3.zero;
                // Starting at Color.clear makes the colour check below tint a newly created glow
                // right away.
                m_glowColor = Color.clear;
            }
            Color wanted = Plugin.HealerGlowColor.Value;
            if (wanted != m_glowColor)
            {
                m_glowColor = wanted;
                Tint(m_glow.gameObject, wanted);
            }
            // The instance ID adds an offset of 0–63 s, so glows on different NPCs wobble out of
            // step.
            float t = Time.time + (GetInstanceID() & 63);
            // The target sits 2 units above the NPC, scaled by its height. It is offset by sine
            // and cosine terms up to 0.6 sideways and 0.3 up or down.
            Vector3 target = transform.position + Vector3.up * 2f * transform.lossyScale.y +
                new Vector3(Mathf.Sin(t * 1.1f), Mathf.Sin(t * 0.7f) * 0.5f, Mathf.Cos(t * 1.7f)) * 0.6f;
            // After a jump of more than 20 m, such as a teleport, the glow snaps to the target
            // instead of gliding across the gap.
            if (Vector3.Distance(m_glow.position, target) > 20f) m_glow.position = target;
            // m_glowVelocity carries SmoothDamp state between calls, and it is reset to zero
            // whenever a new glow is created.
            m_glow.position = Vector3.SmoothDamp(m_glow.position, target, ref m_glowVelocity, 0.4f);
            m_glow.rotation *= Quaternion.Euler(60f * Time.deltaTime, 25f * Time.deltaTime, 0f);
        }

        private void DestroyGlow()
        {
            if (m_glow != null)
            {
                UnityEngine.Object.Destroy(m_glow.gameObject);
                m_glow = null;
            }
        }

        private static void Tint(GameObject glow, Color color)
        {
            // Lights take the full colour. Particle start colours and material colour properties
            // keep their own alpha.
            foreach (Light light in glow.GetComponentsInChildren<Light>(true)) light.color = color;
            foreach (ParticleSystem ps in glow.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = WithAlpha(color, main.startColor.color.a);
            }
            foreach (Renderer renderer in glow.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.materials)
                {
                    foreach (string property in new[] { "_Color", "_TintColor" })
                    {
                        if (material.HasProperty(property))
                            material.SetColor(property, WithAlpha(color, material.GetColor(property).a));
                    }
                    if (material.HasProperty("_EmissionColor"))
                    {
                        Color old = material.GetColor("_EmissionColor");
                        // Emission keeps its old brightness, with a floor of 1; for example, an
                        // old emission of (3, 1, 0) gives power 3, so the new emission is three
                        // times the colour.
                        float power = Mathf.Max(old.r, old.g, old.b, 1f);
                        material.SetColor("_EmissionColor", color * power);
                    }
                }
            }
        }
    }
}

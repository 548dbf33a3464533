/*
 * When the object's Destructible is destroyed, removes the faction-owned building pieces around
 * it, within a radius based on the module's registered half-size.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimNpc
{
    internal sealed class NpcModule : MonoBehaviour
    {
        public bool m_breakable; // default false

        private void Awake()
        {
            Destructible d = GetComponent<Destructible>();
            // Without a Destructible no handler is attached, so nothing is cleared.
            if (d != null) d.m_onDestroyed += OnDestroyed;
        }

        private void OnDestroyed()
        {
            NpcModules.Module m = NpcModules.Get(Utils.GetPrefabName(gameObject));
            // Larger half-extent plus 1.5, e.g. half-size (3, 2) gives 4.5; unregistered prefabs
            // use 4.
            float radius = m != null ? Mathf.Max(m.HalfSize.x, m.HalfSize.y) + 1.5f : 4f;

            HashSet<WearNTear> done = new HashSet<WearNTear>();
            foreach (Collider hit in Physics.OverlapSphere(transform.position + Vector3.up, radius,
                         LayerMask.GetMask("piece", "piece_nonsolid")))
            {
                WearNTear wnt = hit.GetComponentInParent<WearNTear>();
                // One piece can own several colliders; the set makes each piece handled once.
                if (wnt == null || !done.Add(wnt)) continue;
                // Постройки игроков, печи и верстаки не трогаем.
                if (NpcSettlements.PieceFaction(wnt) == VikingFaction.None) continue;
                if (wnt.GetComponent<Fireplace>() != null || wnt.GetComponent<CraftingStation>() != null) continue;
                wnt.Remove(false);
            }
        }
    }
}

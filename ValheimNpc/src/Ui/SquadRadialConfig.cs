/*
 * Builds a squad order wheel on top of the game's stock radial menu. Toggle records the squad
 * size, aim point, attack target and aimed object from raycasts, then opens the stock menu with
 * its default config while a pending flag is set. The Harmony prefix on
 * OpenRadialConfig.InitRadialConfig sees that flag and reopens the menu with this singleton
 * instead. The menu then calls InitRadialConfig, which builds the elements from the state Toggle
 * recorded. Picking an element calls Issue, which sends the order to nearby companions that are
 * not downed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Extensions;

namespace ValheimNpc
{
    /// <summary>
    /// The squad order wheel: a radial config whose elements issue the orders directly.
    /// </summary>
    internal sealed class SquadRadialConfig : IRadialConfig
    {
        /// <summary>
        /// The single instance shared by every open. IsOpen compares the menu's config to it by
        /// reference, and its fields keep whatever the last Toggle recorded.
        /// </summary>
        public static readonly SquadRadialConfig Instance = new SquadRadialConfig();
        /// <summary>
        /// Distance in world units from the player; companions farther than this are not part of
        /// the squad.
        /// </summary>
        private const float SquadRadius = 50f;

        // Reflection delegates for the element's protected API.
        private static readonly Action<RadialMenuElement, string> s_setName =
            AccessTools.MethodDelegate<Action<RadialMenuElement, string>>(AccessTools.PropertySetter(typeof(RadialMenuElement), "Name"));

        /// <summary>
        /// Both setters are bound once into delegates, so building an element does not go through a
        /// reflection invoke each time.
        /// </summary>
        private static readonly Action<RadialMenuElement, string> s_setSubTitle =
            AccessTools.MethodDelegate<Action<RadialMenuElement, string>>(AccessTools.PropertySetter(typeof(RadialMenuElement), "SubTitle"));

        /// <summary>
        /// Read by EnsureRadialData to take the data asset from the game's own initializer.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_initializerData = AccessTools.Field(typeof(RadialDataInitializer), "_dataObject");

        // True while we are re-opening the stock menu with our config.
        private static bool s_openPending;

        /// <summary>
        /// These five fields are set by Toggle before the menu opens. They are read by
        /// InitRadialConfig and by the element closures when an order is picked.
        /// </summary>
        private Vector3 m_aimPoint;
        private Character m_attackTarget;
        private MonoBehaviour m_aimObject;
        /// <summary>
        /// The first hit point of the aim ray, or a point 5 units in front of the player when
        /// nothing was hit.
        /// </summary>
        private Vector3 m_aimObjectPoint;
        private int m_squadCount;

        /// <summary>
        /// With three companions the text passed to Localize is "$vnpc_squad (3)".
        /// </summary>
        public string LocalizedName => Localization.instance.Localize("$vnpc_squad (" + m_squadCount + ")");
        public Sprite Sprite => null;

        // We are open only when the stock radial menu has our config loaded.
        public static bool IsOpen => Hud.InRadial() && Hud.instance.m_radialMenu.CurrentConfig == Instance;

        /// <summary>
        /// Hotkey path: opens the stock radial menu with our config, or closes it if ours is open.
        /// </summary>
        public static void Toggle()
        {
            RadialBase menu = Hud.instance != null ? Hud.instance.m_radialMenu : null;
            var player = Player.m_localPlayer;

            // Short-circuit order means EnsureRadialData runs only when both the menu and the
            // player exist.
            if (menu == null || player == null || !EnsureRadialData())
            {
                Plugin.Log.LogWarning($"Меню отряда: нет меню игры ({menu != null}), игрока ({player != null}) или данных ({RadialData.SO != null})");
                return;
            }

            // Close via the stock path.
            if (Hud.InRadial())
            {
                // When some other radial menu is open, the hotkey leaves it alone and does
                // nothing.
                if (IsOpen) menu.QueuedClose();
                return;
            }

            var squad = Squad(player);
            if (squad.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "$vnpc_msg_no_squad");
                return;
            }

            // Recorded before opening because the menu calls InitRadialConfig from inside Open.
            Instance.m_squadCount = squad.Count;
            Instance.m_aimPoint = AimPoint(player);
            Instance.m_attackTarget = FindAttackTarget(player);
            // The out argument writes the hit point straight into the instance field.
            Instance.m_aimObject = FindAimObject(player, out Instance.m_aimObjectPoint);

            // Try to open at most twice until our config is in.
            for (int i = 0; i < 2 && !IsOpen; i++)
            {
                // The flag is set only around Open so that the patched InitRadialConfig redirects
                // just this open. It is cleared afterwards in case the prefix never ran.
                s_openPending = true;
                menu.CanOpen = true;
                menu.Open(Hud.instance.m_config);
                s_openPending = false;
            }

            // The null-conditional operator leaves the config name empty when the menu has no
            // config.
            Plugin.Log.LogInfo($"Меню отряда: спутников {squad.Count}, открыто {IsOpen}, конфиг {menu.CurrentConfig?.GetType().Name}");
        }

        /// <summary>
        /// Returns true once RadialData.SO is set. It tries the game initializer's field first,
        /// then any loaded RadialDataSO asset.
        /// </summary>
        private static bool EnsureRadialData()
        {
            if (RadialData.SO != null) return true;

            // The game's own initializer holds the SO in _dataObject.
            foreach (var initializer in Resources.FindObjectsOfTypeAll<RadialDataInitializer>())
            {
                var data = s_initializerData.GetValue(initializer) as RadialDataSO;
                // The cast compares the plain reference, and the second test uses Unity's
                // equality, which also treats a destroyed object as null.
                if ((object)data != null && data != null)
                {
                    RadialData.Init(data);
                    return true;
                }
            }

            var found = Resources.FindObjectsOfTypeAll<RadialDataSO>();
            // The first asset found is used when several exist.
            if (found.Length > 0) RadialData.Init(found[0]);
            return RadialData.SO != null;
        }

        /// <summary>
        /// Prefix of OpenRadialConfig.InitRadialConfig: when WE asked the menu to open it,
        /// open it ourselves and skip the original.
        /// </summary>
        public static bool TryOpenInstead(RadialBase radial)
        {
            // Returning false lets the prefix run the original method for opens this class did not
            // request.
            if (!s_openPending) return false;

            // Cleared before opening, so one request redirects exactly one open.
            s_openPending = false;
            radial.OnInteractionDelay = delay => PlayerController.SetTakeInputDelay(delay);
            radial.ShouldAnimateIn = true;
            radial.Open(Instance);
            // True makes the prefix return false, which skips the original method.
            return true;
        }

        /// <summary>
        /// Builds the wheel in a fixed order. With no local player it constructs an empty wheel.
        /// </summary>
        public void InitRadialConfig(RadialBase radial)
        {
            Player player = Player.m_localPlayer;
            var elements = new List<RadialMenuElement>();

            if (player != null)
            {
                // The squad is recounted here. A flag is true if any one member has that state, so
                // one passive member is enough to offer Aggressive instead of Passive.
                bool passive = false, looting = false, mimicking = false;
                foreach (var npc in Squad(player))
                {
                    passive |= npc.IsPassive();
                    looting |= npc.IsLooting();
                    mimicking |= npc.IsMimicking();
                }

                elements.Add(Order("$vnpc_order_follow", Emote(Emotes.ComeHere), VikingOrder.Follow));
                elements.Add(Order("$vnpc_order_formation", ItemIcon("ShieldBanded"), VikingOrder.Formation));
                elements.Add(Order("$vnpc_order_wedge", ItemIcon("SpearBronze"), VikingOrder.FormationWedge));
                elements.Add(Order("$vnpc_order_ring", ItemIcon("ShieldWoodTower"), VikingOrder.FormationRing));
                elements.Add(Command("$vnpc_order_summon", Emote(Emotes.Wave), delegate { SquadSummon.Summon(player); },
                    "$vnpc_order_summon_hint"));

                // The label shows the action the toggle will take, so it is the opposite of the
                // current water rescue state.
                bool rescue = VikingNpc.WaterRescueEnabled(player);
                elements.Add(Command(
                    rescue ? "$vnpc_order_water_rescue_off" : "$vnpc_order_water_rescue_on",
                    ItemIcon("FishingRod"),
                    delegate { VikingNpc.ToggleWaterRescue(player); },
                    rescue ? "$vnpc_order_water_rescue_off_hint" : "$vnpc_order_water_rescue_on_hint"));

                elements.Add(Order("$vnpc_order_stay", Emote(Emotes.Sit), VikingOrder.Stay));
                elements.Add(Order("$vnpc_order_relax", Emote(Emotes.Sit), VikingOrder.Relax, subTitle: "$vnpc_order_relax_hint"));
                // Guard and Attack use the aim point recorded when the wheel was toggled, not
                // where the player looks when picking.
                elements.Add(Order("$vnpc_order_guard", Emote(Emotes.Point), VikingOrder.Guard, point: m_aimPoint));
                elements.Add(Order("$vnpc_order_patrol", ItemIcon("Torch"), VikingOrder.Patrol));
                // The attack target is not passed here; Issue falls back to m_attackTarget because
                // the target argument stays null.
                elements.Add(Order("$vnpc_order_attack", Emote(Emotes.Challenge), VikingOrder.Attack, point: m_aimPoint,
                    subTitle: m_attackTarget != null ? m_attackTarget.GetHoverName() : "$vnpc_attack_there"));
                elements.Add(passive
                    ? Order("$vnpc_order_aggressive", Emote(Emotes.Roar), VikingOrder.Aggressive)
                    : Order("$vnpc_order_passive", Emote(Emotes.NoNoNo), VikingOrder.Passive));
                elements.Add(Order("$vnpc_order_retreat", Emote(Emotes.Cower), VikingOrder.Retreat));
                elements.Add(looting
                    ? Order("$vnpc_order_loot_off", ItemIcon("Coins"), VikingOrder.LootOff)
                    : Order("$vnpc_order_loot_on", ItemIcon("Coins"), VikingOrder.LootOn));

                // Gives ZDOID.None when nothing is aimed or the object has no valid network view.
                var aimed = AimObjectId();

                bool chopping = m_aimObject is TreeBase || m_aimObject is TreeLog;
                // Chop uses the object's hit point when an object is aimed, and otherwise the
                // general aim point.
                Vector3 chopPoint = m_aimObject != null ? m_aimObjectPoint : m_aimPoint;
                elements.Add(Order("$vnpc_order_chop", ItemIcon("AxeBronze"), VikingOrder.Chop, chopPoint,
                    subTitle: chopping ? AimName() : "$vnpc_chop_there",
                    target: aimed));

                // Pieces the player owns get their own label, and the Break entry is disabled for
                // them.
                bool yourWork = m_aimObject != null && VikingNpc.IsPieceOf(m_aimObject, player.GetPlayerID());
                string breakName = m_aimObject == null ? "$vnpc_break_aim" : (yourWork ? "$vnpc_break_yours" : AimName());
                // With no aimed object the point is the fallback 5 units ahead, but the entry is
                // disabled in that case.
                elements.Add(Order("$vnpc_order_break", ItemIcon("PickaxeAntler"), VikingOrder.Break,
                    point: m_aimObjectPoint,
                    subTitle: breakName,
                    enabled: m_aimObject != null && !yourWork,
                    target: aimed));

                elements.Add(mimicking
                    ? Order("$vnpc_order_mimic_off", ItemIcon("Hammer"), VikingOrder.MimicOff)
                    : Order("$vnpc_order_mimic_on", ItemIcon("Hammer"), VikingOrder.MimicOn, subTitle: "$vnpc_mimic_hint"));
            }

            radial.ConstructRadial(elements);
        }

        /// <summary>
        /// Stock wheel element that issues a squad order when picked; a disabled element is
        /// dimmed and neither closes the wheel nor issues anything.
        /// </summary>
        private RadialMenuElement Order(string name, Sprite icon, VikingOrder order,
            Vector3 point = default, string subTitle = null, bool enabled = true, ZDOID? target = null)
        {
            // Both element builders clone the stock emote element. They rely on RadialData.SO,
            // which Toggle ensures is set before opening.
            var element = UnityEngine.Object.Instantiate(RadialData.SO.EmoteElement);
            s_setName(element, Localization.instance.Localize(name));
            s_setSubTitle(element, subTitle != null ? Localization.instance.Localize(subTitle) : "");
            element.Icon.sprite = icon;
            element.Icon.gameObject.SetActive(icon != null);
            // A disabled entry keeps its icon at 35% opacity.
            element.Icon.color = enabled ? Color.white : new Color(1f, 1f, 1f, 0.35f);
            // The lambdas capture enabled, order, point and target as they are when the element is
            // built.
            element.CloseOnInteract = () => enabled;
            element.Interact = () =>
            {
                if (!enabled) return false;
                Issue(order, point, target);
                return true;
            };
            return element;
        }

        /// <summary>Immediate wheel entry: icon, close, run the action.</summary>
        private static RadialMenuElement Command(string name, Sprite icon, Action action, string subTitle = null)
        {
            // Unlike Order, this always closes the wheel and runs the action without filtering the
            // squad.
            var element = UnityEngine.Object.Instantiate(RadialData.SO.EmoteElement);
            s_setName(element, Localization.instance.Localize(name));
            s_setSubTitle(element, subTitle != null ? Localization.instance.Localize(subTitle) : "");
            element.Icon.sprite = icon;
            element.Icon.gameObject.SetActive(icon != null);
            element.CloseOnInteract = () => true;
            element.Interact = () => { action(); return true; };
            return element;
        }

        /// <summary>Sends the order to every squad member who is not downed.</summary>
        private void Issue(VikingOrder order, Vector3 point, ZDOID? aimed = null)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // A non-null aimed id wins even when it is ZDOID.None, so Chop and Break never fall
            // back to the attack target. Orders that pass no id use the attack target's id, or
            // None when there is no attack target.
            var target = aimed ?? (m_attackTarget != null ? m_attackTarget.GetZDOID() : ZDOID.None);
            // The squad is rebuilt when the entry is picked, so companions that left the radius
            // after the wheel opened are not included.
            var squad = Squad(player).Where(npc => !npc.IsDowned()).ToList();
            for (int i = 0; i < squad.Count; i++)
                squad[i].IssueOrder(player, order, point, target, i > 0);
        }

        // ===== Target picking =====

        /// <summary>Companions of this player within the squad radius.</summary>
        public static List<VikingNpc> Squad(Player player)
        {
            // Keeps companions owned by this player at 50 units or less. A companion at 50.0 is
            // included and one at 50.1 is not.
            var result = new List<VikingNpc>();
            foreach (var npc in VikingNpc.All)
            {
                if (!npc.IsOwnedBy(player) || !npc.IsCompanion()) continue;
                if (Vector3.Distance(npc.transform.position, player.transform.position) <= SquadRadius)
                    result.Add(npc);
            }
            return result;
        }

        private static Sprite Emote(Emotes emote)
        {
            // Gives null when the data asset has no emote mappings, and Order then hides the icon.
            return RadialData.SO.EmoteMappings != null ? RadialData.SO.EmoteMappings.GetMapping(emote).Sprite : null;
        }

        /// <summary>Inventory icon of a prefab — for entries that are not animations.</summary>
        private static Sprite ItemIcon(string prefab)
        {
            // Gives null when the prefab is missing, has no ItemDrop, or has no icons.
            var item = PrefabManager.Cache.GetPrefab<GameObject>(prefab)?.GetComponent<ItemDrop>();
            return item != null && item.m_itemData.m_shared.m_icons.Length > 0 ? item.m_itemData.m_shared.m_icons[0] : null;
        }

        /// <summary>Where the player is looking, for positional and area orders.</summary>
        private static Vector3 AimPoint(Player player)
        {
            // Uses the camera if there is one, otherwise the player's own transform.
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : player.transform;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 60f, mask))
                return hit.point;

            // When nothing is hit within 60 units, the point is 10 units ahead of the player.
            return player.transform.position + player.transform.forward * 10f;
        }

        /// <summary>
        /// What the player is looking AT for the work orders: the first hit, if it is a tree,
        /// rock or anything destructible, with its exact point.
        /// </summary>
        private static MonoBehaviour FindAimObject(Player player, out Vector3 point)
        {
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : player.transform;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
            // The range is 30 units and trigger colliders are ignored. This mask also includes
            // piece_nonsolid, which AimPoint's mask leaves out.
            var hits = Physics.RaycastAll(cam.position, cam.forward, 30f, mask, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so they are sorted nearest first.
            Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));

            foreach (var hit in hits)
            {
                // Skip the player's own body.
                if (hit.collider.GetComponentInParent<Player>() == player) continue;

                // Only the nearest hit other than the player counts. Its point is kept even when
                // the object is not one of the listed kinds and null is returned.
                point = hit.point;
                var obj = hit.collider.GetComponentInParent<IDestructible>() as MonoBehaviour;
                if (obj is TreeBase || obj is TreeLog || obj is MineRock || obj is MineRock5 || obj is Destructible || obj is WearNTear)
                    return obj;

                return null;
            }

            // Reached only when every hit belonged to the player or nothing was hit.
            point = player.transform.position + player.transform.forward * 5f;
            return null;
        }

        /// <summary>The aimed object's ZDO id.</summary>
        private ZDOID AimObjectId()
        {
            var nview = m_aimObject != null ? m_aimObject.GetComponent<ZNetView>() : null;
            return nview != null && nview.IsValid() ? nview.GetZDO().m_uid : ZDOID.None;
        }

        /// <summary>Player-facing name of the object the wheel's break/chop order targets.</summary>
        private string AimName()
        {
            // Checks the piece name first, then the hover name, then the prefab name. Order
            // localizes the subtitle afterwards.
            if (m_aimObject == null) return "";

            var piece = m_aimObject.GetComponent<Piece>();
            if (piece != null) return piece.m_name;

            var hoverable = m_aimObject.GetComponent<Hoverable>();
            string name = hoverable?.GetHoverName();
            if (!string.IsNullOrEmpty(name)) return name;

            return Utils.GetPrefabName(m_aimObject.gameObject);
        }

        private static Character FindAttackTarget(Player player)
        {
            // First tries the aim ray. The nearest hit other than the player decides: a live
            // character that is not a player or viking is returned, and anything else ends the ray
            // search.
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : player.transform;
            int mask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv", "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            var hits = Physics.RaycastAll(cam.position, cam.forward, 60f, mask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));

            foreach (var hit in hits)
            {
                var character = hit.collider.GetComponentInParent<Character>();
                if (character == player) continue;
                if (character == null || character.IsDead() || character.IsPlayer() || VikingNpc.IsViking(character)) break;
                return character;
            }

            // Falls back to the enemy within 40 units closest to the view direction, inside a 12
            // degree cone. For enemies at 5° and 9° the 5° one wins, and one at 13° is never
            // chosen.
            Character best = null;
            float bestAngle = 12f;
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character == player || character.IsDead()) continue;
                if (Vector3.Distance(character.transform.position, player.transform.position) > 40f) continue;
                if (!BaseAI.IsEnemy(player, character) || VikingNpc.IsViking(character)) continue;

                float angle = Vector3.Angle(cam.forward, character.GetCenterPoint() - cam.position);
                if (angle < bestAngle)
                {
                    best = character;
                    bestAngle = angle;
                }
            }
            return best;
        }
    }

    /// <summary>Every config except ours falls back to the vanilla menu.</summary>
    [HarmonyPatch(typeof(OpenRadialConfig), nameof(OpenRadialConfig.InitRadialConfig))]
    internal static class SquadRadialOpenPatch
    {
        /// <summary>
        /// When this returns false, Harmony does not apply the patch.
        /// </summary>
        private static bool Prepare() => VikingModules.Companions;

        private static bool Prefix(RadialBase radial)
        {
            // Returns false to skip the original method when this class reopened the menu with its
            // own config.
            return !SquadRadialConfig.TryOpenInstead(radial);
        }
    }
}

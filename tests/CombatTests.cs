/*
 * Exercises companion combat in the shared game world. Each fact moves the local player to its own
 * spot, gets vikings from the console command and monsters from prefabs, then advances frames with
 * FrameLoop and checks health, ZDO keys, map pins and console output. Companion and Worker build
 * on Wanderer and SpawnVikings, and LeaveAlone, ChooseRole and Bleed act through the dialog or
 * through damage. Spawn and SpawnVikings record every body in m_spawned so that Dispose can remove
 * it. Tests that change a Plugin setting or the player's health put it back in finally, because
 * the world is shared by the whole collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.UI;
using Xunit;

namespace ValheimNpc.Tests
{
    /// <summary>Бой спутника, боевые роли, ранение вместо смерти и подъём — у x=600; каждый тест в своём месте (70 м друг от друга).</summary>
    [Collection("game")]
    public class CombatTests : IDisposable
    {
        private readonly GameFixture m_game;
        // Всё, что тест создал: убираем после него, чтобы спутники не шли за игроком в чужие тесты и не занимали места найма.
        private readonly List<Character> m_spawned = new List<Character>();
        /// <summary>
        /// xUnit passes in the single GameFixture of the "game" collection, so every test here
        /// shares one started world and one output buffer.
        /// </summary>
        public CombatTests(GameFixture game) { m_game = game; }

        /// <summary>
        /// xUnit calls this after every test. It destroys what the test recorded, then steps two
        /// frames so the removals have run before the next test places its own vikings.
        /// </summary>
        public void Dispose()
        {
            // Unity's overloaded == makes already destroyed bodies, such as killed foes, compare
            // equal to null, so they are skipped instead of being destroyed twice.
            foreach (Character character in m_spawned)
                if (character != null) ZNetScene.instance.Destroy(character.gameObject);
            FrameLoop.Step(2);
        }

        [Fact]
        public void CompanionFightsAndKillsAGreydwarf()
        {
            VikingNpc npc = Companion(new Vector3(600f, 0f, 0f));
            ChooseRole(npc, "Melee");
            LeaveAlone(npc);
            // Output only grows, so later checks search Substring(from) and ignore messages
            // printed by earlier tests.
            int from = m_game.Output.Length;
            Character foe = Spawn("Greydwarf", npc.transform.position + new Vector3(8f, 0f, 8f));
            Character killer = null;
            // The attacker of the last hit is captured at the moment of death, before the dead
            // greydwarf is removed and its hit data can no longer be read.
            foe.m_onDeath += () => killer = foe.GetLastHit()?.GetAttacker();

            // This waits at most 60 × 50 = 3000 frames. The loop ends early once Unity reports the
            // destroyed greydwarf as null.
            for (int i = 0; i < 60 && foe != null; i++)
                FrameLoop.Step(50);

            Assert.True(foe == null, "грейдварф жив: " + (foe != null ? foe.GetHealth() : 0f));
            Assert.Equal(npc.GetComponent<Character>(), killer);
            Assert.Contains("Greydwarf died", m_game.Output.Substring(from));
            Assert.Equal(1, npc.NetView.GetZDO().GetInt(VikingNpc.KillsKey)); // убийство засчитано и дало опыт
            Assert.True(npc.NetView.GetZDO().GetInt(VikingNpc.XpKey) > 0);
            Assert.False(npc.IsDowned());
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void AVikingsBlowsFollowTheBalanceAndHisRoleTakesTheBlowsHeGets()
        {
            VikingNpc npc = Companion(new Vector3(600f, 0f, -70f));
            ChooseRole(npc, "Tank");
            LeaveAlone(npc);
            // The troll spawns 40 m off, and both hits below are applied directly instead of
            // coming from an actual fight.
            Character foe = Spawn("Troll", npc.transform.position + new Vector3(40f, 0f, 0f));

            float foeBefore = foe.GetHealth();
            Hit(foe, npc.Character, 10f);
            // The expected drop is 10 × the global DamageMultiplier × the viking's own multiplier.
            // For example, a setting of 1.5 and an own multiplier of 1.2 take 18 from the troll.
            // The last argument compares to 3 decimal places.
            Assert.Equal(foeBefore - 10f * Plugin.DamageMultiplier.Value * npc.GetDamageMultiplier(), foe.GetHealth(), 3);

            float before = npc.Character.GetHealth();
            Hit(npc.Character, foe, 10f);
            // The Tank role must reduce incoming damage. With a factor of 0.7, the 10-point hit
            // below costs only 7 health.
            Assert.True(npc.RoleDamageTakenFactor() < 1f);
            Assert.Equal(before - 10f * npc.RoleDamageTakenFactor(), npc.Character.GetHealth(), 3);
        }

        [Fact]
        public void CompanionTakesUpTheTargetThePlayerHitsFarAway()
        {
            // LeaveAlone is not called, so the companion stays with the player.
            VikingNpc npc = Companion(new Vector3(740f, 0f, 0f));
            Character foe = Spawn("Greydwarf", npc.transform.position + new Vector3(70f, 0f, 0f));
            FrameLoop.Step(5);
            // At 70 m the companion has not yet picked the greydwarf by itself.
            Assert.Null(npc.GetComponent<MonsterAI>().GetTargetCreature());

            // A 1-point hit from the player is enough. Within two frames the companion must adopt
            // the target the player struck.
            Hit(foe, Player.m_localPlayer, 1f);
            FrameLoop.Step(2);
            Assert.Equal(foe, npc.GetComponent<MonsterAI>().GetTargetCreature());
        }

        [Fact]
        public void CombatRoleChosenInTheDialogArmsTheCompanion()
        {
            VikingNpc npc = Companion(new Vector3(600f, 0f, 70f));
            Humanoid body = npc.GetComponent<Humanoid>();

            ChooseRole(npc, "Archer");
            Assert.Equal(CombatRole.Archer, npc.GetCombatRole());
            Assert.Equal(Skills.SkillType.Bows, body.GetCurrentWeapon().m_shared.m_skillType);
            Assert.Equal(30f, body.GetCurrentWeapon().m_shared.m_aiAttackRange); // TuneAiAttack: лук бьёт издалека
            // The Archer role also puts ammunition into the inventory, not just a bow in hand.
            Assert.Contains(body.GetInventory().GetAllItems(), item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo);

            ChooseRole(npc, "Melee");
            Assert.Equal(CombatRole.Melee, npc.GetCombatRole());
            Assert.Equal(ItemDrop.ItemData.ItemType.OneHandedWeapon, body.GetCurrentWeapon().m_shared.m_itemType);
            // Switching back to Melee must take the bows out of the inventory, not only out of the
            // hand.
            Assert.DoesNotContain(body.GetInventory().GetAllItems(), item => item.m_shared.m_skillType == Skills.SkillType.Bows);
        }

        [Fact]
        public void CompanionBeatenToZeroIsDownedNotDeadAndThePlayerRevivesHim()
        {
            Player player = Player.m_localPlayer;
            VikingNpc npc = Companion(new Vector3(600f, 0f, -70f));
            Character body = npc.GetComponent<Character>();
            // The role is set by the RPC directly, with the player's ID as sender and the enum as
            // an int, instead of through the dialog buttons.
            npc.NetView.InvokeRPC("VNPC_SetCombatRole", player.GetPlayerID(), (int)CombatRole.Berserker); // берсерк не отступает раненым
            // The returned spot is where the viking waits, and the player comes back there later
            // to revive him.
            Vector3 back = LeaveAlone(npc);
            Character troll = Spawn("Troll", npc.transform.position + new Vector3(3f, 0f, 0f));

            // This waits up to 90 × 50 frames for the troll to bring the viking down.
            for (int i = 0; i < 90 && !npc.IsDowned(); i++)
                FrameLoop.Step(50);

            Assert.True(npc.IsDowned(), "не ранен, здоровье " + body.GetHealth());
            // Being downed must leave the body alive with positive health, and the flag must be
            // stored in the ZDO.
            Assert.False(body.IsDead());
            Assert.True(body.GetHealth() > 0f);
            Assert.True(npc.NetView.GetZDO().GetBool(VikingNpc.DownedKey, false));
            FrameLoop.Step(30);
            Assert.True(DownedPin(npc), "нет метки раненого на карте");

            // The troll is removed and the player is put back beside the viking, so the revive
            // below happens next to him.
            ZNetScene.instance.Destroy(troll.gameObject);
            player.transform.position = back;
            FrameLoop.Step(10);
            int from = m_game.Output.Length;
            Assert.True(npc.Interact(player, false, false));
            FrameLoop.Step(10);

            Assert.False(npc.IsDowned());
            // Revived health is max health × ReviveHealthPercent. For example, 0.3 of 150 gives
            // 45.
            Assert.Equal(body.GetMaxHealth() * Plugin.ReviveHealthPercent.Value, body.GetHealth(), 3);
            FrameLoop.Step(30);
            Assert.False(DownedPin(npc), "метка раненого осталась");
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void PlayerKnockedDownIsNotKilledAndHisCompanionGetsHimUp()
        {
            Player player = Player.m_localPlayer;
            VikingNpc npc = Companion(new Vector3(670f, 0f, 0f));
            try
            {
                // At 2 health, the troll's first hit takes the player to zero.
                player.SetHealth(2f);
                Character troll = Spawn("Troll", player.transform.position + new Vector3(-1.5f, 0f, 0f));
                for (int i = 0; i < 40 && !PlayerDowned.LocalDowned; i++)
                    FrameLoop.Step(10);
                Assert.True(PlayerDowned.LocalDowned, "игрок не ранен, здоровье " + player.GetHealth());
                Assert.False(player.IsDead());
                ZNetScene.instance.Destroy(troll.gameObject);

                // The companion is still near the player, so it is expected to revive him within
                // 20 × 25 frames.
                for (int i = 0; i < 20 && PlayerDowned.LocalDowned; i++)
                    FrameLoop.Step(25);
                Assert.False(PlayerDowned.LocalDowned, "спутник не поднял игрока");
                // The player comes back at a fixed 25% of max health, not at the
                // ReviveHealthPercent setting that the viking revive uses.
                Assert.Equal(player.GetMaxHealth() * 0.25f, player.GetHealth(), 3);
            }
            finally
            {
                // This cleanup always leaves the shared player standing and at full health, even
                // if an assert above failed.
                if (PlayerDowned.LocalDowned) PlayerDowned.Revive(player);
                player.SetHealth(player.GetMaxHealth());
            }
        }

        [Fact]
        public void KnockedDownPlayerHoldingJumpGivesUpAndDies()
        {
            Player player = Player.m_localPlayer;
            player.transform.position = new Vector3(740f, 0f, 70f);
            HitData hit = new HitData();
            // Blunt damage of twice max health guarantees one hit reaches zero. The player must be
            // downed instead of dead.
            hit.m_damage.m_blunt = player.GetMaxHealth() * 2f;
            player.Damage(hit);
            FrameLoop.Step(2);
            Assert.True(PlayerDowned.LocalDowned, "игрок не ранен");
            try
            {
                Input.Press(KeyCode.Space); // держать «Прыжок» — сдаться
                // Space stays held across 2.5 s of advanced time, which is long enough to give up.
                FrameLoop.Advance(2.5f);
                Assert.True(player.IsDead(), "не сдался");
                Assert.False(PlayerDowned.LocalDowned);
            }
            finally
            {
                // Releasing the key in finally keeps Space from staying pressed into later tests.
                Input.Release(KeyCode.Space);
                // игра после смерти даёт игроку новое тело там же
                Player body = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), player.transform.position, Quaternion.identity).GetComponent<Player>();
                body.SetPlayerID(ValheimHost.LocalPlayerID, ValheimHost.LocalPlayerName);
                body.OnSpawned(true);
                ZNetScene.instance.Destroy(player.gameObject);
                FrameLoop.Step(2);
            }
        }

        // ---------- правила ----------

        [Fact]
        public void OnlyAHiredVikingIsKnockedOutAWandererDies()
        {
            Player player = Player.m_localPlayer;
            VikingNpc hired = Companion(new Vector3(530f, 0f, 0f));
            // The wanderer comes straight from SpawnVikings without hiring, so it stays unhired.
            Character wanderer = SpawnVikings(1).Single();
            // The greydwarf serves only as the named attacker of the direct hits below.
            Character greydwarf = Spawn("Greydwarf", player.transform.position + new Vector3(30f, 0f, 0f));

            Hit(hired.GetComponent<Character>(), greydwarf, 1000f);
            Hit(wanderer, greydwarf, 1000f);
            FrameLoop.Step(10);

            Assert.True(hired.IsDowned());
            Assert.False(hired.GetComponent<Character>().IsDead());
            // A dead wanderer may already have been destroyed, and Unity then reports it as null.
            Assert.True(wanderer == null || wanderer.IsDead(), "ненанятый жив — а должен умереть");
        }

        [Fact]
        public void ReviveIsRefusedWhileThePlayerIsInCombat()
        {
            Player player = Player.m_localPlayer;
            VikingNpc npc = Companion(new Vector3(530f, 0f, 70f));
            // A troll 10 m from the player is expected to put the player in combat, which the
            // refusal depends on.
            Character troll = Spawn("Troll", player.transform.position + new Vector3(10f, 0f, 0f));
            Hit(npc.GetComponent<Character>(), troll, 1000f);
            FrameLoop.Step(50);
            Assert.True(npc.IsDowned());
            Assert.True(CombatState.LocalInCombat);

            int from = m_game.Output.Length;
            npc.Interact(player, false, false);
            FrameLoop.Step(10);

            Assert.True(npc.IsDowned());
            // The check looks for the localized refusal text in the new output.
            Assert.Contains(Localization.instance.Localize("$vnpc_revive_in_combat"), m_game.Output.Substring(from));
        }

        [Fact]
        public void DownedVikingGetsUpByHimselfAfterAutoReviveSeconds()
        {
            VikingNpc npc = Companion(new Vector3(530f, 0f, -70f));
            // LeaveAlone moves the player 200 m away, so nobody from the squad can revive the
            // viking early.
            LeaveAlone(npc);
            Character body = npc.GetComponent<Character>();
            Character greydwarf = Spawn("Greydwarf", npc.transform.position + new Vector3(40f, 0f, 0f));
            // The setting is saved here and restored in finally, so later tests keep the
            // configured delay.
            float saved = Plugin.AutoReviveSeconds.Value;
            try
            {
                Plugin.AutoReviveSeconds.Value = 4f;
                Hit(body, greydwarf, 1000f);
                ZNetScene.instance.Destroy(greydwarf.gameObject);
                // At 0.02 s per frame, 150 frames are 3 s, which is still inside the 4 s delay.
                FrameLoop.Step(150); // 3 с
                Assert.True(npc.IsDowned(), "поднялся раньше срока");

                FrameLoop.Step(200); // ещё 4 с: вдали от игрока викинг думает раз в 2 с
                // 3 s + 4 s = 7 s in total. That covers the 4 s delay plus the 2 s interval
                // between the viking's decisions.
                Assert.False(npc.IsDowned(), "не поднялся по сроку");
                Assert.Equal(body.GetMaxHealth() * Plugin.ReviveHealthPercent.Value, body.GetHealth(), 3);
            }
            finally
            {
                Plugin.AutoReviveSeconds.Value = saved;
            }
        }

        [Fact]
        public void MonstersLeaveADownedVikingAlone()
        {
            VikingNpc npc = Companion(new Vector3(670f, 0f, 70f));
            Character body = npc.GetComponent<Character>();
            LeaveAlone(npc); // враги видят только викинга
            Character troll = Spawn("Troll", npc.transform.position + new Vector3(10f, 0f, 0f));
            MonsterAI trollAi = (MonsterAI)troll.GetBaseAI();
            FrameLoop.Step(5);
            // With the player 200 m off, the viking is the troll's only target.
            Assert.Equal(body, trollAi.GetTargetCreature());
            Hit(body, troll, 1000f);
            Assert.True(npc.IsDowned());
            FrameLoop.Step(5);
            Assert.Null(trollAi.GetTargetCreature()); // свалил его — и отвернулся

            // A greydwarf 3 m away gets 250 frames, about 5 s, and must neither target the downed
            // viking nor finish him.
            Character greydwarf = Spawn("Greydwarf", npc.transform.position + new Vector3(3f, 0f, 0f));
            FrameLoop.Step(250);
            MonsterAI ai = (MonsterAI)greydwarf.GetBaseAI();
            Assert.NotEqual(body, ai.GetTargetCreature());
            Assert.True(npc.IsDowned());
            Assert.False(body.IsDead());

            // While downed, the viking does not count as an enemy for monsters. After the revive
            // RPC he counts as one again.
            Assert.False(BaseAI.IsEnemy(greydwarf, body));
            npc.NetView.InvokeRPC("VNPC_Revive", 0L, false); // поднят — снова враг
            FrameLoop.Step(5);
            Assert.True(BaseAI.IsEnemy(greydwarf, body));
        }

        [Fact]
        public void WoundedWorkerBleedsAndThePlayerStopsTheBleeding()
        {
            VikingNpc npc = Worker(new Vector3(670f, 0f, -70f));
            Bleed(npc);
            int from = m_game.Output.Length;

            // Interacting with a bleeding worker must stop the bleeding and leave him in a
            // recovering state.
            Assert.True(npc.Interact(Player.m_localPlayer, false, false));
            FrameLoop.Step(5);

            Assert.False(npc.IsBleeding());
            Assert.True(npc.IsRecovering());
            Assert.Contains(Localization.instance.Localize("$vnpc_msg_bleeding_stopped"), m_game.Output.Substring(from));
        }

        [Fact]
        public void UntreatedBleedingKillsTheWorkerInsteadOfKnockingHimOutAndHisBagGoesToHisGrave()
        {
            VikingNpc npc = Worker(new Vector3(740f, 0f, -70f));
            Character body = npc.GetComponent<Character>();
            // The bag gets 5 wood, so the grave can later be recognised by its content.
            npc.BagInventory.AddItem("Wood", 5, 1, 0, 0L, "", false, false);
            Bleed(npc);
            // The death deadline is stored in the ZDO as DateTime ticks. Subtracting the network
            // time gives the seconds left.
            double left = (new DateTime(npc.NetView.GetZDO().GetLong(VikingNpc.BleedingDeathKey)) - ZNet.instance.GetTime()).TotalSeconds;

            // This steps to about 5 s before the deadline at 0.02 s per frame. For example, 65 s
            // left gives (65 − 5) / 0.02 = 3000 frames.
            FrameLoop.Step((int)((left - 5) / 0.02));
            Assert.True(npc.IsBleeding() && !body.IsDead(), "умер раньше срока");
            // The position is saved now because the body may be destroyed once he dies.
            Vector3 at = body.transform.position;
            // 400 frames are 8 s, which passes the deadline by about 3 s.
            FrameLoop.Step(400);

            Assert.True(body == null || body.IsDead(), "жив после срока кровотечения");
            // A tombstone within 10 m of the body must hold exactly the 5 wood from his bag.
            Assert.Contains(Object.FindObjectsOfType<TombStone>(), tomb => Vector3.Distance(tomb.transform.position, at) < 10f
                && tomb.GetComponent<Container>().GetInventory().CountItems("$item_wood", -1) == 5);
        }

        // ---------- помощники ----------

        private Character[] SpawnVikings(int count)
        {
            // A snapshot taken before the command lets Except pick out only the newly spawned
            // vikings, which are then recorded for Dispose.
            Character[] before = VikingsApi.GetVikings().ToArray();
            m_game.Run("vnpc_spawn " + count);
            Character[] spawned = VikingsApi.GetVikings().Except(before).ToArray();
            m_spawned.AddRange(spawned);
            return spawned;
        }

        /// <summary>Простой бродяга перед игроком: иногда приходит торговец, отшельник или изгой — такого пропускаем.</summary>
        private VikingNpc Wanderer()
        {
            VikingNpc npc = null;
            // This rerolls up to 10 spawns until the viking is not a trader, hermit, outlaw or
            // hostile. Rejected vikings stay in m_spawned and are removed in Dispose.
            for (int i = 0; i < 10 && (npc == null || npc.IsTrader() || npc.IsHermit() || npc.IsOutlaw() || npc.IsHostile()); i++)
                npc = SpawnVikings(1).Single().GetComponent<VikingNpc>();
            return npc;
        }

        /// <summary>Игрок в месте теста, перед ним нанятый спутник (как пункт «Нанять», когда в отряде есть место: RPC VNPC_Hire).</summary>
        private VikingNpc Companion(Vector3 area)
        {
            Player player = Player.m_localPlayer;
            player.transform.position = area;
            VikingNpc npc = Wanderer();
            // The RPC call is the same one the dialog's hire item makes. The ten frames after it
            // let the hire take effect before IsCompanion is checked.
            npc.NetView.InvokeRPC("VNPC_Hire", player.GetPlayerID(), player.GetPlayerName(), 0, 0L);
            FrameLoop.Step(10);
            Assert.True(npc.IsCompanion(), "не спутник");
            return npc;
        }

        /// <summary>Работник: нанят пунктом «Нанять» диалога за монеты, когда места в отряде нет (тогда викинг идёт в работники).</summary>
        private VikingNpc Worker(Vector3 area)
        {
            Player player = Player.m_localPlayer;
            player.transform.position = area;
            VikingNpc npc = Wanderer();
            // 999 coins cover the hire price.
            player.GetInventory().AddItem("Coins", 999, 1, 0, 0L, "", false, false);
            int limit = Plugin.MaxHiredPerPlayer.Value; // наёмники других тестов не должны занимать место
            // The hire limit is set to the current hired count + 1 only for the dialog click, and
            // finally restores it even if Click throws.
            Plugin.MaxHiredPerPlayer.Value = VikingNpc.CountHired(player) + 1;
            try
            {
                npc.Interact(player, false, false);
                Click("Hire permanently");
            }
            finally { Plugin.MaxHiredPerPlayer.Value = limit; }
            FrameLoop.Step(10);
            Assert.True(npc.IsWorker(), "не работник");
            return npc;
        }

        /// <summary>Режущие удары грейдварфа, пока не откроется кровотечение (шанс от доли урона); между ударами здоровье полное.</summary>
        private void Bleed(VikingNpc npc)
        {
            Character body = npc.GetComponent<Character>();
            Character greydwarf = Spawn("Greydwarf", npc.transform.position + new Vector3(30f, 0f, 0f));
            for (int i = 0; i < 40 && !npc.IsBleeding(); i++)
            {
                // Health is reset before every hit. A slash of 45% of max health then leaves 55%,
                // so the worker is never downed while the loop waits for bleeding, for up to 40
                // hits.
                body.SetHealth(body.GetMaxHealth());
                HitData hit = new HitData();
                hit.m_damage.m_slash = body.GetMaxHealth() * 0.45f;
                hit.SetAttacker(greydwarf);
                body.Damage(hit);
            }
            // The attacker is removed and health refilled, so the only remaining threat is the
            // bleeding itself.
            ZNetScene.instance.Destroy(greydwarf.gameObject);
            body.SetHealth(body.GetMaxHealth());
            Assert.True(npc.IsBleeding(), "нет кровотечения");
        }

        /// <summary>Викинг ждёт тут («Ждать здесь» в диалоге), игрок с остальным отрядом (и его лекарями) уходит на 200 м; возвращает, откуда ушёл.</summary>
        private static Vector3 LeaveAlone(VikingNpc npc)
        {
            Player player = Player.m_localPlayer;
            npc.Interact(player, false, false);
            Click("Wait here");
            Vector3 back = player.transform.position;
            // The player moves 200 m along x, and 50 frames let the squad follow him while this
            // viking stays.
            player.transform.position = back + new Vector3(200f, 0f, 0f);
            FrameLoop.Step(50);
            return back;
        }

        private Character Spawn(string prefab, Vector3 at)
        {
            // Prefabs are instantiated directly instead of through the console, and each body is
            // recorded so Dispose can remove it.
            Character character = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();
            m_spawned.Add(character);
            return character;
        }

        /// <summary>Метка «Ранен: имя» на карте (DownedMarkers).</summary>
        private static bool DownedPin(VikingNpc npc)
        {
            // The pin list is private, so reflection reads Minimap's m_pins.
            var pins = (List<Minimap.PinData>)typeof(Minimap).GetField("m_pins", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Minimap.instance);
            string name = Localization.instance.Localize("$vnpc_downed_pin " + npc.GetNameToken());
            // A match needs a Death-type pin whose name equals the localized label built from this
            // viking's name token.
            return pins.Any(pin => pin.m_type == Minimap.PinType.Death && pin.m_name == name);
        }

        private static void Hit(Character target, Character attacker, float damage)
        {
            HitData hit = new HitData();
            // Pure blunt damage with a named attacker makes the attacker's role and multipliers
            // apply to the hit.
            hit.m_damage.m_blunt = damage;
            hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        /// <summary>Диалог спутника → «Боевая роль» → роль, кнопками окна.</summary>
        private static void ChooseRole(VikingNpc npc, string role)
        {
            npc.Interact(Player.m_localPlayer, false, false);
            Click("Combat role");
            Click(role);
            // The 100 frames let the weapon swap for the new role finish before the test looks at
            // the hand.
            FrameLoop.Step(100);
        }

        private static void Click(string text) => GameSteps.Click(text);
    }
}

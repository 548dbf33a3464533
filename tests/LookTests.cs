/*
 * Checks the viking look window and traits. The height arrow in the look window must change the
 * stored height, the model's scale and the percentage shown. Look requests from a non-owner must
 * be ignored, while an owner's request is clamped. The hover text must name a trait in English,
 * and repeated trait rolls must produce every added trait but never an opposing pair. The private
 * English table, the Opposites field and the RollTraits method are all reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimNpc.Tests
{
    [Collection("game")]
    public class LookTests
    {
        private static readonly Vector3 Area = new Vector3(40f, 0f, -300f);
        /// <summary>
        /// Each trait listed here must have a name key and a description key, and must turn up at
        /// least once across the rolls in the last test.
        /// </summary>
        private static readonly VikingTrait[] AddedTraits =
        {
            VikingTrait.Grumpy, VikingTrait.Veteran, VikingTrait.Cheerful, VikingTrait.AnimalLover, VikingTrait.Superstitious, VikingTrait.Loner,
            VikingTrait.Chatterbox, VikingTrait.Native, VikingTrait.Loyal, VikingTrait.JackOfAllTrades, VikingTrait.Dreamer, VikingTrait.Curious,
        };
        private readonly GameFixture m_game;
        public LookTests(GameFixture game) { m_game = game; }

        [Fact]
        public void TheLookOptionOpensTheLookWindowAndItsHeightArrowResizesTheViking()
        {
            Player player = Player.m_localPlayer;
            player.transform.position = Area;
            VikingNpc viking = GameSteps.HiredViking(m_game, player, Area + new Vector3(3f, 0f, 0f));
            ZDO zdo = viking.NetView.GetZDO();
            // An unset height reads as 1.
            float height = zdo.GetFloat(VikingNpc.HeightKey, 1f);
            int from = m_game.Output.Length;

            GameSteps.Talk(player, viking);
            GameSteps.Click("$vnpc_opt_look");
            // Choosing the look option closes the dialog.
            Assert.False(VikingDialog.IsOpen);
            // The arrow is chosen to move height back toward 1: ‹ when above 1, › otherwise. The
            // check on now < height confirms the direction.
            RowButton("$vnpc_look_height", height > 1f ? "‹" : "›").onClick.Invoke();
            FrameLoop.Step(2);

            float now = zdo.GetFloat(VikingNpc.HeightKey, 1f);
            // One click changes height by between 0.01 and 0.03.
            Assert.InRange(Mathf.Abs(now - height), 0.01f, 0.03f);
            Assert.Equal(height > 1f, now < height);
            // The stored height is applied as the y scale of the "Visual" child.
            Assert.Equal(now, viking.transform.Find("Visual").localScale.y);
            // The window shows height as a rounded percentage, for example 1.05 as "105%".
            Assert.Contains(Mathf.RoundToInt(now * 100f) + "%", Texts());
            LookWindow.Close();
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void ALookFromSomeoneWhoIsNotTheOwnerIsIgnoredAndTheOwnersIsKeptInBounds()
        {
            Player player = Player.m_localPlayer;
            player.transform.position = Area + new Vector3(0f, 0f, 10f);
            VikingNpc wanderer = GameSteps.Wanderer(m_game);
            ZDO zdo = wanderer.NetView.GetZDO();
            float height = zdo.GetFloat(VikingNpc.HeightKey, 1f);

            // The wanderer has no owner here, so this request should leave the stored height
            // untouched.
            LookState look = wanderer.ReadLook();
            look.Height = 5f;
            look.LookAs[1] = "HelmetLeather";   // шлем в слоте груди
            wanderer.RequestSetLook(look);
            FrameLoop.Step(2);
            Assert.Equal(height, zdo.GetFloat(VikingNpc.HeightKey, 1f));

            VikingNpc hired = GameSteps.HiredViking(m_game, player, player.transform.position + new Vector3(3f, 0f, 0f));
            hired.RequestSetLook(look);
            FrameLoop.Step(2);
            // For the owner, height 5 is clamped to 1.1 and the helmet put in the chest slot is
            // cleared to an empty string.
            Assert.Equal(1.1f, hired.NetView.GetZDO().GetFloat(VikingNpc.HeightKey, 1f));
            Assert.Equal("", hired.ReadLook().LookAs[1]);
        }

        [Fact]
        public void AVikingsTraitLineShowsAnAddedTraitByItsEnglishName()
        {
            Player player = Player.m_localPlayer;
            player.transform.position = Area + new Vector3(0f, 0f, 20f);
            VikingNpc viking = GameSteps.Wanderer(m_game);
            // Черты хранятся в ZDO числами через запятую, как их пишет бросок черт.
            viking.NetView.GetZDO().Set(VikingNpc.TraitsKey, ((int)VikingTrait.Grumpy).ToString());

            string hover = Localization.instance.Localize(viking.GetHoverText());

            Assert.Contains(English()["vnpc_trait_grumpy"], hover);
        }

        [Fact]
        public void EveryAddedTraitHasANameAndADescriptionIsRolledAndNeverWithItsOpposite()
        {
            Dictionary<string, string> english = English();
            foreach (VikingTrait trait in AddedTraits)
            {
                // Key names are the enum name in lower case, for example vnpc_trait_grumpy.
                string name = trait.ToString().ToLowerInvariant();
                Assert.True(english.ContainsKey("vnpc_trait_" + name), "нет имени " + name);
                Assert.True(english.ContainsKey("vnpc_traitdesc_" + name), "нет описания " + name);
            }

            Player.m_localPlayer.transform.position = Area + new Vector3(0f, 0f, 30f);
            VikingNpc viking = GameSteps.Wanderer(m_game);
            var opposites = (ValueTuple<VikingTrait, VikingTrait>[])typeof(VikingNpc)
                .GetField("Opposites", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            MethodInfo roll = typeof(VikingNpc).GetMethod("RollTraits", BindingFlags.NonPublic | BindingFlags.Instance);
            var rolled = new HashSet<VikingTrait>();
            // 2000 rolls make it very likely that every trait appears, and every roll is checked
            // against each opposite pair.
            for (int i = 0; i < 2000; i++)
            {
                roll.Invoke(viking, null);
                rolled.UnionWith(viking.Traits);
                foreach ((VikingTrait a, VikingTrait b) in opposites)
                    Assert.False(viking.HasTrait(a) && viking.HasTrait(b), $"{a} и {b} вместе");
            }
            // An empty difference means each added trait was rolled at least once.
            Assert.Empty(AddedTraits.Except(rolled));
        }

        /// <summary>
        /// Passing true to Type.GetType makes a missing type throw instead of returning null.
        /// </summary>
        private static Dictionary<string, string> English() =>
            (Dictionary<string, string>)Type.GetType("ValheimNpc.Translations, ValheimNpc", true)
                .GetMethod("English", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        private static List<string> Texts() => GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().Select(text => text.text).ToList();

        // Кнопка-стрелка в строке окна облика с подписью caption.
        private static Button RowButton(string caption, string arrow)
        {
            string text = Localization.instance.Localize(caption);
            // Finds the caption's row by its y position, then the button on that same y whose
            // label is the arrow. Exact float equality relies on row elements sharing one anchored
            // y.
            float y = GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().First(t => t.text == text).rectTransform.anchoredPosition.y;
            return GUIManager.CustomGUIFront.GetComponentsInChildren<Button>()
                .First(b => ((RectTransform)b.transform).anchoredPosition.y == y && b.GetComponentInChildren<Text>().text == arrow);
        }
    }
}

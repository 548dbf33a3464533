/*
 * Reads the English and Russian token tables from the plugin assembly by reflection and checks
 * that every English key has a non-blank Russian value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace ValheimNpc.Tests
{
    public class TranslationTests
    {
        private static Dictionary<string, string> Table(string name)
        {
            // throwOnError is true, so a renamed type fails here with an exception rather than
            // returning null.
            Type translations = Type.GetType("ValheimNpc.Translations, ValheimNpc", true);
            MethodInfo method = translations.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
            Assert.NotNull(method);
            return (Dictionary<string, string>)method.Invoke(null, null);
        }

        [Fact]
        public void RussianTableHasEveryEnglishToken()
        {
            Dictionary<string, string> english = Table("English");
            Dictionary<string, string> russian = Table("Russian");

            // A non-empty English table stops the loop from passing with nothing to check. Extra
            // Russian keys are allowed.
            Assert.NotEmpty(english);
            foreach (string key in english.Keys)
            {
                Assert.True(russian.TryGetValue(key, out string value), "нет ключа " + key);
                Assert.False(string.IsNullOrWhiteSpace(value), "пустое значение " + key);
            }
        }
    }
}

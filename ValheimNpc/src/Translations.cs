/*
 * Registers translation tables for five languages, each extended with numbered male and female
 * name entries. Register builds each language's dictionary, passes it through WithNames, and adds
 * it under its language key. Russian uses its own name lists, and the other four reuse the English
 * ones.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace ValheimNpc
{
    internal static partial class Translations
    {
        public static void Register()
        {
            CustomLocalization l = LocalizationManager.Instance.GetLocalization();
            // AddTranslation takes the language by ref, so one variable is reassigned before each
            // call.
            string lang = "English";
            l.AddTranslation(ref lang, WithNames(English(), Names.MaleEn, Names.FemaleEn));
            lang = "Spanish";
            l.AddTranslation(ref lang, WithNames(Spanish(), Names.MaleEn, Names.FemaleEn));
            lang = "Russian";
            l.AddTranslation(ref lang, WithNames(Russian(), Names.MaleRu, Names.FemaleRu));
            lang = "Chinese";
            l.AddTranslation(ref lang, WithNames(ChineseSimplified(), Names.MaleEn, Names.FemaleEn));
            lang = "Chinese_Trad";
            l.AddTranslation(ref lang, WithNames(ChineseTraditional(), Names.MaleEn, Names.FemaleEn));
        }

        private static Dictionary<string, string> WithNames(Dictionary<string, string> tokens,
            string[] male, string[] female)
        {
            // Leading '$' is trimmed so keys match the stored token form. Name entries overwrite
            // any same-named key, and the passed dictionary itself is changed and returned.
            for (int i = 0; i < male.Length; i++) tokens[Names.MaleToken(i).TrimStart('$')] = male[i];
            for (int i = 0; i < female.Length; i++) tokens[Names.FemaleToken(i).TrimStart('$')] = female[i];
            return tokens;
        }
    }
}

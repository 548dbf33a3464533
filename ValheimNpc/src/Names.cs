/*
 * Builds random NPC names as localization tokens made of a gender prefix plus an index into the
 * name tables. The English table's length bounds each draw, and the Russian tables hold the same
 * names in the same order.
 */
using UnityEngine;

namespace ValheimNpc
{
    internal static class Names
    {
        public static string MaleToken(int index) => "$vnpc_n_m" + index;   // index 0..MaleEn.Length-1
        public static string FemaleToken(int index) => "$vnpc_n_f" + index; // index 0..FemaleEn.Length-1

        // Returns a localization token (e.g. "$vnpc_n_m3"), which Valheim resolves per the player's language.
        public static string Random(bool female) => female
            ? FemaleToken(UnityEngine.Random.Range(0, FemaleEn.Length))
            : MaleToken(UnityEngine.Random.Range(0, MaleEn.Length));

        /// <summary>
        /// The 30 entries bound male draws, because Unity's integer Random.Range excludes its
        /// maximum, so male tokens run from $vnpc_n_m0 to $vnpc_n_m29.
        /// </summary>
        public static readonly string[] MaleEn = {
            "Bjorn","Ragnar","Leif","Sigurd","Ivar","Harald","Gunnar","Ulf","Torstein","Eirik",
            "Halvard","Knut","Olaf","Sven","Arne","Einar","Haakon","Rolf","Asger","Vidar",
            "Orm","Toke","Grim","Ketil","Njal","Hrafn","Floki","Ubbe","Egil","Thorvald" };
        /// <summary>
        /// Position i holds the same name as MaleEn[i]; for example, Bjorn and Бьёрн are both at
        /// index 0.
        /// </summary>
        public static readonly string[] MaleRu = {
            "Бьёрн","Рагнар","Лейф","Сигурд","Ивар","Харальд","Гуннар","Ульф","Торстейн","Эйрик",
            "Хальвард","Кнут","Олаф","Свен","Арне","Эйнар","Хакон","Рольф","Асгер","Видар",
            "Орм","Токе","Грим","Кетиль","Ньяль","Храфн","Флоки","Убба","Эгиль","Торвальд" };
        /// <summary>
        /// The 20 entries bound female draws, so female tokens run from $vnpc_n_f0 to $vnpc_n_f19.
        /// </summary>
        public static readonly string[] FemaleEn = {
            "Astrid","Freydis","Ingrid","Sigrid","Helga","Gudrun","Ragnhild","Thyra","Solveig","Ylva",
            "Runa","Hilde","Gunhild","Estrid","Tove","Liv","Siv","Aslaug","Brynja","Eir" };
        /// <summary>
        /// Position i holds the same name as FemaleEn[i].
        /// </summary>
        public static readonly string[] FemaleRu = {
            "Астрид","Фрейдис","Ингрид","Сигрид","Хельга","Гудрун","Рагнхильд","Тира","Сольвейг","Ильва",
            "Руна","Хильда","Гуннхильд","Эстрид","Тове","Лив","Сив","Аслауг","Бринья","Эйр" };
    }
}

namespace ValheimNpc
{
    /// <summary>
    /// Выключатель умной навигации: память пройденных мест (NavMemory), выученные лестницы, обход по чутью
    /// и их оверлеи. Настройки для него нет — включена всегда; все проверки сходятся сюда, чтобы её можно
    /// было выключить в одном месте.
    /// </summary>
    internal static class SmartNavigation
    {
        /// <summary>
        /// Always true. Every smart-navigation check reads this one switch.
        /// </summary>
        internal static bool Enabled => true;
    }
}

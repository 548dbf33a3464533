using System;
using BepInEx.Configuration;

namespace ValheimNpc
{
    /// <summary>
    /// Подсказки для менеджера настроек BepInEx (ConfigurationManager): кладутся в теги ConfigDescription,
    /// менеджер читает поля по имени. Пустое поле — поведение менеджера по умолчанию.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>Своя отрисовка настройки вместо стандартной.</summary>
        public Action<ConfigEntryBase> CustomDrawer;

        /// <summary>Спрятать кнопку «по умолчанию».</summary>
        public bool? HideDefaultButton;

        /// <summary>Порядок в разделе: больше — выше.</summary>
        public int? Order;
    }
}

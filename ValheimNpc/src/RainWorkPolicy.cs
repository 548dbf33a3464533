namespace ValheimNpc
{
    /// <summary>Работа в дождь для поселения, хранится в ZDO знамени (RainPolicyKey, по умолчанию 1), перебирается по кругу.</summary>
    public enum RainWorkPolicy
    {
        /// <summary>
        /// The stored value 1 is Normal, the default, so reordering changes saved settlements.
        /// </summary>
        Careful,
        Normal,
        AnyWeather
    }
}

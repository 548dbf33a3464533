namespace ValheimNpc;

/// <summary>Что открывает товары торговца по уровням: ничего не закрыто, убитые боссы, созданные вещи
/// или любое из двух.</summary>
public enum TraderGateMode
{
    Off,
    /// <summary>
    /// A tier opens once either a killed boss or a crafted item qualifies.
    /// </summary>
    BossesOrCrafted,
    Bosses,
    Crafted
}

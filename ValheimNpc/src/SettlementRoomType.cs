namespace ValheimNpc;

/// <summary>Назначение комнаты, хранится в ZDO метки комнаты (TypeKey); 0 — не назначена.</summary>
public enum SettlementRoomType
{
    /// <summary>
    /// Stored as an int with 0 meaning unassigned, so keep None first and never reorder.
    /// </summary>
    None,
    Infirmary,
    Kitchen,
    Barracks,
    Residence,
    Shop
}

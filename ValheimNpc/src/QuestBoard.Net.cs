using UnityEngine;

namespace ValheimNpc;

// Сетевой вид доски заданий: подсказки (ValheimNpc.cs) проверяют по нему, чья это доска.
public sealed partial class QuestBoard
{
    /// <summary>
    /// Looked up on every access, not cached.
    /// </summary>
    internal ZNetView m_nview => GetComponent<ZNetView>();
}

namespace ValheimNpcUtility
{
    // Пространство имён, которое подключает mods/ValheimNpc/VikingNpc.cs (using ValheimNpcUtility).
    // Из него там ничего не берётся, но пустое пространство имён в C# не существует — держит его этот класс.
    internal static class UtilityNamespace
    {
    }
}

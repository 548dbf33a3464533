// Stand-in for the Jotunn library: the namespace of Jotunn's extension methods, which the mod's files import.
namespace Jotunn.Extensions
{
    /// <summary>
    /// Empty in this stub; Jotunn's class holds extension methods.
    /// </summary>
    public static class ObjectExtension
    {
    }
}

// Part of the Unity engine stand-in: the frame loop that the host drives in place of the engine's player loop.
namespace UnityEngine
{
    public static class FrameLoop
    {
        /// <summary>Runs <paramref name="frames"/> frames.</summary>
        public static void Step(int frames = 1)
        {
        }
    }
}

// Part of the Unity engine stand-in: Animator, ParticleSystem, Cloth, audio, QualitySettings, Resources, GUILayout and
// Event. They hold what is set on them; nothing animates, plays, sounds or draws.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public struct AnimatorStateInfo
    {
        public int shortNameHash => 0;

        public int tagHash => 0;

        public bool IsName(string name) => false;
    }

    /// <summary>Keeps its parameters (bools, floats, ints, triggers); there are no states, so the current state is empty.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> m_params = new Dictionary<int, object>();

        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }

        /// <summary>A stable hash of the name (the same name always gives the same int).</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name ?? "") h = (h ^ c) * 16777619;
                return h;
            }
        }

        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_params.TryGetValue(id, out object v) && v is bool b && b;

        public void ResetTrigger(int id) => m_params[id] = false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;

        public void Rebind() => m_params.Clear();
    }

    public sealed class Cloth : Component
    {
        public bool enabled { get; set; } = true;
    }

    public struct ParticleSystemMinMaxGradient
    {
        public ParticleSystemMinMaxGradient(Color color) { this.color = color; colorMin = color; colorMax = color; }
        public Color color { get; set; }
        public Color colorMin { get; set; }
        public Color colorMax { get; set; }
        public static implicit operator ParticleSystemMinMaxGradient(Color color) => new ParticleSystemMinMaxGradient(color);
    }

    /// <summary>Holds its settings in modules (struct views onto the particle system, as in Unity); emits nothing.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal ParticleSystemMinMaxGradient m_startColor = new ParticleSystemMinMaxGradient(Color.white);

        public struct MainModule
        {
            private readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }
            public ParticleSystemMinMaxGradient startColor { get => m_ps.m_startColor; set => m_ps.m_startColor = value; }
        }

        public MainModule main => new MainModule(this);
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class AudioClip : Object
    {
        private float[] m_data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * Math.Max(1, channels)] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, m_data, offsetSamples, Math.Min(data.Length, m_data.Length - offsetSamples));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool isPlaying { get; private set; }

        /// <summary>Nothing sounds; the clip's name goes to standard output so a run shows it.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
            => Console.Out.WriteLine("[Sound] " + (clip != null ? clip.name : "null") + " at " + position);
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and those outside GameObjects included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveObjects(typeof(T), true).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.LiveObjects(type, true).ToArray();

        /// <summary>A built-in resource by name: a font for ".ttf" names, otherwise a plain instance of the type.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            Object o = typeof(T) == typeof(Font) ? new Font(path) : (Object)Activator.CreateInstance(typeof(T), true);
            o.name = path;
            return (T)o;
        }
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    /// <summary>Immediate-mode GUI: nothing is drawn; a button is clicked only by the host (Click), and fields
    /// return the value they were given.</summary>
    public static class GUILayout
    {
        private static readonly List<string> s_clicks = new List<string>();

        /// <summary>Host side: clicks the button with this label the next time it is drawn.</summary>
        public static void Click(string label) => s_clicks.Add(label);

        public static void BeginHorizontal(params GUILayoutOption[] options) { }

        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }

        public static void EndVertical() { }
        public static void Label(string text, params GUILayoutOption[] options) { }

        /// <summary>True once for each click the host made on a button with this label.</summary>
        public static bool Button(string text, params GUILayoutOption[] options) => s_clicks.Remove(text);

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }

    /// <summary>The GUI event being handled; there is no GUI pass, so Event.current is null.</summary>
    public sealed class Event
    {
    }
}

// Part of the Unity engine stand-in: Animator, ParticleSystem, Cloth, audio, QualitySettings, Resources, GUILayout, GUI,
// Event. They hold what is set on them; nothing animates, plays, sounds or draws.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }

    public struct AnimatorStateInfo
    {
        // No state machine runs, so every state is the empty one (hashes 0).
        public int fullPathHash => 0;
        public int shortNameHash => 0;
        public int nameHash => 0;
        public int tagHash => 0;
        public float normalizedTime => 0f;
        public float length => 1f;
        public float speed => 1f;
        public bool loop => true;
        public bool IsName(string name) => false;
        public bool IsTag(string tag) => false;
    }

    /// <summary>Keeps its parameters (bools, floats, ints, triggers); there are no states, so the current state is empty.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> m_params = new Dictionary<int, object>();

        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool applyRootMotion { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public int layerCount => 1;
        public bool isInitialized => true;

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
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => m_params[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_params.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => m_params[id] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, value);
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_params.TryGetValue(id, out object v) && v is int i ? i : 0;
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => m_params[id] = value;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => m_params[id] = true;
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => m_params[id] = false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) { }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) { }
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) { }
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) { }
        public void Rebind() => m_params.Clear();
        public void Update(float deltaTime) { }
        public float GetLayerWeight(int layerIndex) => 1f;
        public void SetLayerWeight(int layerIndex, float weight) { }
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
    }

    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand }

    public class RuntimeAnimatorController : Object { }
    public class Avatar : Object { }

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

    public struct ParticleSystemMinMaxCurve
    {
        public ParticleSystemMinMaxCurve(float constant) { this.constant = constant; }
        public float constant { get; set; }
        public static implicit operator ParticleSystemMinMaxCurve(float constant) => new ParticleSystemMinMaxCurve(constant);
    }

    /// <summary>Holds its settings in modules (struct views onto the particle system, as in Unity); emits nothing.</summary>
    public sealed class ParticleSystem : Component
    {
        internal ParticleSystemMinMaxGradient m_startColor = new ParticleSystemMinMaxGradient(Color.white);
        internal ParticleSystemMinMaxCurve m_startSize = 1f, m_startLifetime = 5f, m_startSpeed = 5f;
        internal float m_duration = 5f;
        internal bool m_loop = true, m_playOnAwake = true, m_emission = true;
        internal ParticleSystemMinMaxCurve m_rate = 10f;
        private bool m_playing;

        public struct MainModule
        {
            private readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }
            public ParticleSystemMinMaxGradient startColor { get => m_ps.m_startColor; set => m_ps.m_startColor = value; }
            public ParticleSystemMinMaxCurve startSize { get => m_ps.m_startSize; set => m_ps.m_startSize = value; }
            public ParticleSystemMinMaxCurve startLifetime { get => m_ps.m_startLifetime; set => m_ps.m_startLifetime = value; }
            public ParticleSystemMinMaxCurve startSpeed { get => m_ps.m_startSpeed; set => m_ps.m_startSpeed = value; }
            public float duration { get => m_ps.m_duration; set => m_ps.m_duration = value; }
            public bool loop { get => m_ps.m_loop; set => m_ps.m_loop = value; }
            public bool playOnAwake { get => m_ps.m_playOnAwake; set => m_ps.m_playOnAwake = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_ps;
            internal EmissionModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_emission; set => m_ps.m_emission = value; }
            public ParticleSystemMinMaxCurve rateOverTime { get => m_ps.m_rate; set => m_ps.m_rate = value; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public bool isPlaying => m_playing;
        public bool isStopped => !m_playing;
        public bool isEmitting => m_playing && m_emission;
        public int particleCount => 0;
        public void Play() => m_playing = true;
        public void Play(bool withChildren) => m_playing = true;
        public void Stop() => m_playing = false;
        public void Stop(bool withChildren) => m_playing = false;
        public void Pause() => m_playing = false;
        public void Clear() { }
        public void Clear(bool withChildren) { }
        public void Emit(int count) { }
        public void Simulate(float t) { }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class AudioClip : Object
    {
        private float[] m_data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * Math.Max(1, channels)] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, m_data, offsetSamples, Math.Min(data.Length, m_data.Length - offsetSamples));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(m_data, offsetSamples, data, 0, Math.Min(data.Length, m_data.Length - offsetSamples));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool mute { get; set; }
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }

        /// <summary>Nothing sounds; the clip's name goes to standard output so a run shows it.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
            => Console.Out.WriteLine("[Sound] " + (clip != null ? clip.name : "null") + " at " + position);
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static int vSyncCount { get; set; }
        public static int antiAliasing { get; set; }
        public static int pixelLightCount { get; set; } = 4;
        public static int GetQualityLevel() => 0;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) { }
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

        /// <summary>There are no resource folders: null.</summary>
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public static GUIStyle none => new GUIStyle();
    }

    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public string text { get; set; } = "";
        public string tooltip { get; set; } = "";
        public Texture image { get; set; }
        public static GUIContent none => new GUIContent();
    }

    /// <summary>Immediate-mode GUI: nothing is drawn and nothing is ever clicked (Button returns false); fields
    /// return the value they were given.</summary>
    public static class GUILayout
    {
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options) => false;
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => false;
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => value;
        public static string TextField(string text, params GUILayoutOption[] options) => text;
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption();
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption();
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static bool Button(Rect position, string text) => false;
        public static void Box(Rect position, string text) { }
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }

    /// <summary>The GUI event being handled; there is no GUI pass, so Event.current is null.</summary>
    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;
        public void Use() => type = EventType.Used;
    }
}

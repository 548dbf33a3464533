// Part of the Unity engine stand-in: calling Unity's messages (Awake, Start, Update, OnDestroy...) by name, private
// ones too, found by reflection on the component's type hierarchy and cached per type and name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string, int), MethodInfo> s_cache = new Dictionary<(Type, string, int), MethodInfo>();

        /// <summary>The method <paramref name="name"/> on the type or a base (stand-in base classes excluded), taking no
        /// argument, or one argument when <paramref name="arg"/> is given and fits.</summary>
        internal static MethodInfo Find(Type type, string name, object arg)
        {
            int argc = arg == null ? 0 : 1;
            if (s_cache.TryGetValue((type, name, argc), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 0 && (found == null || argc == 0)) found = m;
                    else if (ps.Length == 1 && argc == 1 && ps[0].ParameterType.IsInstanceOfType(arg)) found = m;
                    if (found != null && found.GetParameters().Length == argc) break;
                }
                if (found != null) break;
            }
            s_cache[(type, name, argc)] = found;
            return found;
        }

        /// <summary>Calls a message if the object has it; a Start or other message that returns IEnumerator runs as a coroutine.
        /// An exception is logged (as Unity does) and does not stop the frame.</summary>
        internal static void Send(object target, string name)
        {
            object r = Invoke(target, name, null, false);
            if (r is IEnumerator e && target is MonoBehaviour mb && mb) mb.StartCoroutine(e);
        }

        internal static object Invoke(object target, string name, object arg, bool rethrow)
        {
            MethodInfo m = Find(target.GetType(), name, arg);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e) when (e.InnerException != null && !rethrow)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        internal static bool Has(Type type, string name) => Find(type, name, null) != null;
    }
}

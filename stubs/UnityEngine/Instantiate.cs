// Part of the Unity engine stand-in: what Object.Instantiate does. It copies a GameObject (or a component's GameObject)
// with its children and components the way Unity's serializer would: public fields and [SerializeField] fields that
// are not [NonSerialized], readonly or static. Values of plain types are copied; arrays and List<T>s and [Serializable]
// classes are copied deep; references to Unity objects inside the copied hierarchy point to their copies, others stay.
// Other fields keep what the component's constructor gave them (an object of a class that is not marked [Serializable]
// is shared with the original, as the simplest fallback). Then Awake and OnEnable run on the copies if they are active.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

#pragma warning disable SYSLIB0050 // Unity's rule reads [NonSerialized] and [Serializable], which .NET marks obsolete

namespace UnityEngine
{
    internal static class Instantiator
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return CloneHierarchy(go, parent, worldSpace, position, rotation);
                case Component c:
                {
                    GameObject copy = CloneHierarchy(c.gameObject, parent, worldSpace, position, rotation, out Dictionary<object, object> map);
                    return (Object)map[c];
                }
                default:
                {
                    Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                    CopyFields(original, copy, new Dictionary<object, object> { [original] = copy });
                    copy.name = original.name + "(Clone)";
                    if (copy is ScriptableObject) { Messages.Send(copy, "Awake"); Messages.Send(copy, "OnEnable"); }
                    return copy;
                }
            }
        }

        private static GameObject CloneHierarchy(GameObject go, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
            => CloneHierarchy(go, parent, worldSpace, position, rotation, out _);

        private static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            List<(Component from, Component to)> pairs = new List<(Component, Component)>();
            GameObject copy = CopyObjects(original, map, pairs);
            copy.name = original.name + "(Clone)";
            foreach ((Component from, Component to) in pairs)
                if (!(from is Transform)) CopyFields(from, to, map);

            Transform src = original.transform, dst = copy.transform;
            if (position.HasValue)
            {
                dst.SetParentInternal(parent);
                dst.position = position.Value;
                dst.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent != null && worldSpace)
            {
                dst.SetParentInternal(null);
                dst.localPosition = src.position;
                dst.localRotation = src.rotation;
                dst.localScale = src.lossyScale;
                dst.SetParent(parent, true);
            }
            else
            {
                dst.SetParentInternal(parent);
            }

            if (copy.activeInHierarchy) copy.PropagateActivation(true);
            return copy;
        }

        private static GameObject CopyObjects(GameObject original, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            Transform srcT = original.transform;
            Type[] rect = srcT is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes;
            GameObject copy = new GameObject(original.name, rect);
            copy.SetActiveSilently(original.activeSelf);
            copy.layer = original.layer;
            copy.tag = original.tag;
            copy.isStatic = original.isStatic;
            map[original] = copy;
            Transform dstT = copy.transform;
            dstT.localPosition = srcT.localPosition;
            dstT.localRotation = srcT.localRotation;
            dstT.localScale = srcT.localScale;
            if (srcT is RectTransform sr && dstT is RectTransform dr) dr.CopyFrom(sr);
            map[srcT] = dstT;
            foreach (Component c in original.m_components)
            {
                if (c.m_destroyed || c is Transform) continue;
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)cc).EnabledField = b.EnabledField;
                copy.Attach(cc);
                map[c] = cc;
                pairs.Add((c, cc));
            }
            foreach (Transform child in srcT.m_children)
            {
                if (child.m_destroyed) continue;
                GameObject childCopy = CopyObjects(child.gameObject, map, pairs);
                childCopy.transform.SetParentInternal(dstT);
            }
            return copy;
        }

        private static FieldInfo[] SerializedFields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
            List<FieldInfo> list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral || (f.Attributes & FieldAttributes.NotSerialized) != 0) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && f.GetCustomAttribute<SerializeReference>() == null) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    list.Add(f);
                }
            }
            return s_fields[type] = list.ToArray();
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in SerializedFields(from.GetType()))
            {
                object v = f.GetValue(from);
                if (TryCopyValue(v, f.FieldType, map, out object copied)) f.SetValue(to, copied);
            }
        }

        /// <summary>The copy of one serialized value; false when the field keeps its constructor value.</summary>
        private static bool TryCopyValue(object v, Type declared, Dictionary<object, object> map, out object copied)
        {
            copied = v;
            // A null value stays null on the copy. Unity's serializer instead gives a null field
            // of a [Serializable] class without [SerializeReference] a new default instance.
            if (v == null) return true;
            Type t = v.GetType();
            if (v is Object uo)
            {
                copied = map.TryGetValue(uo, out object c) ? c : uo;
                return true;
            }
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return true;
            if (t.IsValueType)
            {
                // Structs: copied by value; their serialized fields that reference objects get remapped.
                object boxed = v;
                foreach (FieldInfo f in SerializedFields(t))
                {
                    object fv = f.GetValue(boxed);
                    if (fv is Object || (fv != null && !fv.GetType().IsValueType && !(fv is string)))
                        if (TryCopyValue(fv, f.FieldType, map, out object fc)) f.SetValue(boxed, fc);
                }
                copied = boxed;
                return true;
            }
            if (v is Array arr)
            {
                Array a = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++)
                    if (TryCopyValue(arr.GetValue(i), t.GetElementType(), map, out object e)) a.SetValue(e, i);
                copied = a;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)v)
                    list.Add(TryCopyValue(item, t.GetGenericArguments()[0], map, out object e) ? e : null);
                copied = list;
                return true;
            }
            if (v is IEnumerable || typeof(Delegate).IsAssignableFrom(t)) return false;
            if ((t.Attributes & TypeAttributes.Serializable) != 0 && !t.IsAbstract)
            {
                // The map is shared by every component of one copied hierarchy, so one
                // [Serializable] object that several fields refer to is copied once and the copies
                // share it. Unity keeps such sharing only for [SerializeReference] fields and
                // otherwise gives each field its own copy.
                if (map.TryGetValue(v, out object done)) { copied = done; return true; }
                object o;
                try { o = Activator.CreateInstance(t, true); }
                catch (MissingMethodException) { o = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
                map[v] = o;
                CopyFields(v, o, map);
                copied = o;
                return true;
            }
            return true;
        }
    }
}

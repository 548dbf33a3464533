// Part of the Unity engine stand-in: Transform, the parent/child hierarchy with local and world position, rotation and scale.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition = Vector3.zero;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        public bool hasChanged { get; set; }

        public Vector3 localPosition { get => m_localPosition; set { m_localPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => m_localRotation; set { m_localRotation = Quaternion.Normalize(value); hasChanged = true; } }
        public Vector3 localScale { get => m_localScale; set { m_localScale = value; hasChanged = true; } }

        public Vector3 position
        {
            get => m_parent != null ? m_parent.TransformPoint(m_localPosition) : m_localPosition;
            set => localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation;
            set => localRotation = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value;
        }

        /// <summary>World scale, ignoring the skew that rotated parents would add.</summary>
        public Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, m_localScale) : m_localScale;

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public Matrix4x4 localToWorldMatrix => m_parent != null ? m_parent.localToWorldMatrix * Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale) : Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = m_localRotation * Vector3.Scale(m_localScale, p) + m_localPosition;
            return m_parent != null ? m_parent.TransformPoint(v) : v;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = m_parent != null ? m_parent.InverseTransformPoint(p) : p;
            v = Quaternion.Inverse(m_localRotation) * (v - m_localPosition);
            return DivideScale(v, m_localScale);
        }

        private static Vector3 DivideScale(Vector3 v, Vector3 s) => new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1E-10f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // ---- Hierarchy ----

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent != null) t = t.m_parent;
                return t;
            }
        }

        public int childCount => m_children.Count;

        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException in this stub, while
        /// Unity throws a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            bool before = m_gameObject != null && m_gameObject.activeInHierarchy;
            SetParentInternal(p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = m_parent != null ? m_parent.lossyScale : Vector3.one;
                localScale = new Vector3(ps.x != 0f ? scale.x / ps.x : scale.x, ps.y != 0f ? scale.y / ps.y : scale.y, ps.z != 0f ? scale.z / ps.z : scale.z);
            }
            bool after = m_gameObject != null && m_gameObject.activeInHierarchy;
            if (before != after) m_gameObject.PropagateActivation(after);
        }

        internal void SetParentInternal(Transform p)
        {
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = p;
            if (p != null) p.m_children.Add(this);
            hasChanged = true;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (t == p) return true;
            return false;
        }

        /// <summary>Finds a child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.m_children)
                    if (!c.m_destroyed && c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        /// <summary>
        /// A root transform gives 0 in this stub, while Unity gives its place among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => m_parent != null ? m_parent.m_children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            // In this stub a root transform is left where it is, while Unity reorders it among the
            // scene's root objects.
            if (m_parent == null) return;
            List<Transform> list = m_parent.m_children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        /// <summary>Enumerates the children (over a copy, so children may be destroyed or moved while looping).</summary>
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        /// <summary>Puts <paramref name="replacement"/> in this transform's place (AddComponent&lt;RectTransform&gt;).</summary>
        internal void ReplaceWith(Transform replacement)
        {
            GameObject go = m_gameObject;
            replacement.m_localPosition = m_localPosition;
            replacement.m_localRotation = m_localRotation;
            replacement.m_localScale = m_localScale;
            int index = GetSiblingIndex();
            Transform p = m_parent;
            SetParentInternal(null);
            foreach (Transform c in m_children.ToArray()) c.SetParentInternal(replacement);
            replacement.m_gameObject = go;
            go.m_components[go.m_components.IndexOf(this)] = replacement;
            go.m_transform = replacement;
            if (p != null) { replacement.SetParentInternal(p); replacement.SetSiblingIndex(index); }
            m_destroyed = true;
        }
    }
}

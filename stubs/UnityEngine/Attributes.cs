// Part of the Unity engine stand-in: SerializeField and SerializeReference, the markers that (with .NET's NonSerialized)
// steer which private fields Object.Instantiate copies; RequireComponent, the components that AddComponent adds first
// (a TextMesh brings its MeshRenderer, a UI graphic its RectTransform and CanvasRenderer, as in Unity).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }
}

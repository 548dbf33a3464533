// Part of the Unity engine stand-in: SerializeField and SerializeReference, the markers that (with .NET's NonSerialized)
// steer which private fields Object.Instantiate copies.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
}

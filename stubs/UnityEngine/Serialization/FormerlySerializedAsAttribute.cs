// Stand-in for the Unity engine (not the real engine): the attribute that keeps a field's earlier
// serialized name. Resources.Load reads a value stored under the old name into the field.
using System;

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) => this.oldName = oldName;

        public string oldName { get; }
    }
}

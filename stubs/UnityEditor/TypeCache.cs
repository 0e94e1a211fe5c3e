// Stand-in for the Unity editor (not the real editor): the editor's cache of the loaded types, present only
// in the Editor build.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

namespace UnityEditor
{
    public static class TypeCache
    {
        public sealed class TypeCollection : ReadOnlyCollection<Type>
        {
            internal TypeCollection(IList<Type> types) : base(types)
            {
            }
        }

        /// <summary>The classes and interfaces of the loaded assemblies that derive from T or implement it.</summary>
        public static TypeCollection GetTypesDerivedFrom<T>() => GetTypesDerivedFrom(typeof(T));

        public static TypeCollection GetTypesDerivedFrom(Type parentType) =>
            new TypeCollection(AppDomain.CurrentDomain.GetAssemblies().SelectMany(UnityPlayer.TypesOf)
                .Where(type => type != parentType && parentType.IsAssignableFrom(type)).ToList());
    }
}

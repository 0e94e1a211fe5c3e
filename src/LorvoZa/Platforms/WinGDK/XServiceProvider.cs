using System;
using System.Collections.Generic;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Registry of service types: each base type maps to the implementation registered for it.
    /// </summary>
    public static class XServiceProvider
    {
        private static readonly Dictionary<Type, Type> _types = new Dictionary<Type, Type>();
        private static readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        /// <summary>
        /// Maps TBase to TImpl; a later registration replaces the earlier one.
        /// </summary>
        public static void Register<TBase, TImpl>() where TImpl : TBase
        {
            _types[typeof(TBase)] = typeof(TImpl);
            _instances.Remove(typeof(TBase));
        }

        /// <summary>
        /// The type registered for TBase, or null when none is.
        /// </summary>
        public static Type GetType<TBase>()
        {
            return _types.TryGetValue(typeof(TBase), out var type) ? type : null;
        }

        /// <summary>
        /// One instance of the type registered for T, created on first use; default when none is registered.
        /// </summary>
        public static T Get<T>()
        {
            if (!_instances.TryGetValue(typeof(T), out var instance))
            {
                var type = GetType<T>();
                if (type is null) return default;
                _instances[typeof(T)] = instance = Activator.CreateInstance(type);
            }

            return (T)instance;
        }
    }
}

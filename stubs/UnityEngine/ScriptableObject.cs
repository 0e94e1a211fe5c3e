// Stand-in for the Unity engine (not the real engine): data assets. Creating one calls its Awake
// and OnEnable, destroying it OnDisable and OnDestroy (found by name, public or not).
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = CreateWithoutMessages(type);
            instance?.Enable();
            return instance;
        }

        /// <summary>Creates the instance (its constructor runs) but sends no message yet.</summary>
        internal static ScriptableObject CreateWithoutMessages(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError($"An instance of '{type}' can't be created: it is not a concrete ScriptableObject type.");
                return null;
            }

            return (ScriptableObject)Activator.CreateInstance(type, true);
        }

        internal void Enable()
        {
            UnityPlayer.Send(this, "Awake");
            UnityPlayer.Send(this, "OnEnable");
        }

        internal override void OnDestroying()
        {
            UnityPlayer.Send(this, "OnDisable");
            UnityPlayer.Send(this, "OnDestroy");
        }
    }
}

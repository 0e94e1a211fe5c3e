/*
 * Gives each MonoBehaviour subclass one static instance per TSingleton type, created either at the
 * Unity callback named by its LoadLifecycleAttribute or on demand. Awake, OnEnable and Start each
 * call StartLifecycle, which proceeds only when the callback matches the configured lifecycle. It
 * then keeps the first instance, destroys the GameObjects of later duplicates, marks the survivor
 * DontDestroyOnLoad and runs Initialize. With the Manual lifecycle, the subclass calls
 * StartLifecycleManually, which creates the GameObject itself. OnDestroy clears the static
 * reference only when the destroyed object is the current instance.
 */
using System;
using System.Linq;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Define a singleton that can be used in the entire project. This should be used for all singletons that are needed.
    /// </summary>
    public abstract class XSingleton<TSingleton> : MonoBehaviour where TSingleton : XSingleton<TSingleton>
    {
        /// <summary>
        /// This field is static in a generic class, so each closed TSingleton type has its own
        /// slot.
        /// </summary>
        static TSingleton _instance;

        /// <summary>
        /// Cached lifecycle, filled lazily by the Lifecycle getter once an instance exists.
        /// </summary>
        LoadLifecycleEnum? _lifecycle;

        protected virtual string GameObjectName => typeof(TSingleton).Name + " (Generated)";

        /// <summary>
        /// Singleton's Instance. :: Ensures the instance is not null.
        /// </summary>
        /// <exception cref="NullReferenceException"></exception>
        public static TSingleton Get()
        {
            if (_instance is null) throw new NullReferenceException($"The singleton {typeof(TSingleton)} is not initialized.");
            return _instance;
        }

        /// <summary>
        /// Singleton's Instance.
        /// </summary>
        /// <returns>Will return null if the singleton is not initialized.</returns>
        public static TSingleton GetNullable()
        {
            return _instance;
        }

        /// <summary>
        /// Try to get the singleton instance.
        /// </summary>
        public static bool TryGet(out TSingleton reference)
        {
            reference = _instance;
            return !(_instance is null);
        }

        protected static LoadLifecycleEnum Lifecycle
        {
            get
            {
                // Before any instance exists, the attribute is read on every access; afterwards it
                // is read once and cached on the instance.
                if (_instance is null) return GetLifecycle();
                var instance = _instance;
                var lifecycleValue = instance._lifecycle ?? default;
                if (instance._lifecycle is null)
                {
                    lifecycleValue = GetLifecycle();
                    instance._lifecycle = lifecycleValue;
                    return lifecycleValue;
                }
                return lifecycleValue;
            }
        }

        protected virtual void OnEnable()
        {
            StartLifecycle(LoadLifecycleEnum.OnEnable);
        }

        protected virtual void Awake()
        {
            StartLifecycle(LoadLifecycleEnum.OnAwake);
        }

        protected virtual void Start()
        {
            StartLifecycle(LoadLifecycleEnum.Start);
        }

        protected virtual void OnDestroy()
        {
            XConsole.Log<XSingleton<TSingleton>>($"End Lifecycle :: Destroy :: {gameObject}");
            if (ReferenceEquals(_instance, this)) _instance = null;
        }

        protected static void StartLifecycleManually()
        {
            // Only types whose attribute says Manual are created here; when the OnlyWhenGDKActive
            // flag is set, creation also waits for WinGDK to be active. For these types, the
            // Awake, OnEnable and Start calls all return early.
            if (Lifecycle != LoadLifecycleEnum.Manual) return;
            if (GetOnlyWhenGDKActiveFlag() && !XPlatform.IsWinGDKActive) return;
            if (!(_instance is null)) return;
            // AddComponent runs Awake and OnEnable before this assignment, and both return early
            // because the lifecycle is Manual. For that reason _instance is set here rather than
            // in StartLifecycle.
            _instance = new GameObject().AddComponent<TSingleton>();
            _instance.gameObject.name = _instance.GameObjectName;
            _instance.StartLifecycle(LoadLifecycleEnum.Manual);
        }

        void StartLifecycle(LoadLifecycleEnum lifecycle)
        {
            if (Lifecycle != lifecycle) return;
            XConsole.Log<XSingleton<TSingleton>>($"Start Lifecycle :: {lifecycle} :: {gameObject.name}");

            // On the non-manual path, the first object to reach its configured callback wins. For
            // example, with OnAwake, a second copy loaded with a scene finds _instance already set
            // in its Awake and destroys its own GameObject.
            if (Lifecycle != LoadLifecycleEnum.Manual)
            {
                if (!(_instance is null))
                {
                    XConsole.Log<XSingleton<TSingleton>>($"Another instance of {typeof(TSingleton).Name} is already initialized. Destroying {gameObject.name}");
                    Destroy(gameObject);
                    return;
                }

                _instance = (TSingleton)this;
            }

            XConsole.Log<XSingleton<TSingleton>>($"Marking {_instance.gameObject} ({_instance.gameObject.GetInstanceID()}) and {_instance.name} ({_instance.GetInstanceID()}) as DontDestroyOnLoad.");
            DontDestroyOnLoad(_instance.gameObject);
            XConsole.Log<XSingleton<TSingleton>>($"Initializing {_instance.GetType().Name}...");
            Initialize();
        }


        protected virtual void Initialize() { }


        static bool GetOnlyWhenGDKActiveFlag()
        {
            return GetLifecycleAttribute()?.OnlyWhenGDKActive ?? default;
        }

        static LoadLifecycleEnum GetLifecycle()
        {
            // Without the attribute, the lifecycle is OnAwake.
            return GetLifecycleAttribute()?.LoadLifecycle ?? LoadLifecycleEnum.OnAwake;
        }

        static LoadLifecycleAttribute GetLifecycleAttribute()
        {
            return typeof(TSingleton).GetCustomAttributes(typeof(LoadLifecycleAttribute), false).Cast<LoadLifecycleAttribute>().FirstOrDefault();
        }
    }
}

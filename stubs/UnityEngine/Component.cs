// Stand-in for the Unity engine (not the real engine): components. A MonoBehaviour's messages
// (Awake, OnEnable, Start, Update, ...) are found by name, public or not, and called by the
// player (see UnityPlayer); its coroutines run in the player loop.
using System;
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject GameObjectValue;

        /// <summary>Set once Awake has run (when the object was first active).</summary>
        internal bool Awoken { get; private set; }

        public GameObject gameObject => GameObjectValue;

        public Transform transform => GameObjectValue.transform;

        internal override string Name
        {
            get => GameObjectValue.name;
            set => GameObjectValue.name = value;
        }

        public T GetComponent<T>() => GameObjectValue.GetComponent<T>();

        public T[] GetComponents<T>() => GameObjectValue.GetComponents<T>();

        public T GetComponentInChildren<T>() => GameObjectValue.GetComponentInChildren<T>();

        /// <summary>Only scripts receive messages; engine components have none.</summary>
        internal virtual void Message(string method)
        {
        }

        /// <summary>The object became active: Awake the first time.</summary>
        internal virtual void Activate()
        {
            if (Awoken) return;
            Awoken = true;
            Message("Awake");
        }

        /// <summary>The object became inactive or the component is being destroyed.</summary>
        internal virtual void Deactivate()
        {
        }

        internal override void OnDestroying()
        {
            Deactivate();
            if (Awoken) Message("OnDestroy");
            GameObjectValue.RemoveComponent(this);
        }
    }

    /// <summary>A component that can be enabled and disabled.</summary>
    public class Behaviour : Component
    {
        private bool _enabled = true;
        private bool _enableSent;

        /// <summary>Setting it on an awake, active component calls OnEnable or OnDisable.</summary>
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!Awoken || !gameObject.activeInHierarchy) return;
                if (value) SendEnable();
                else SendDisable();
            }
        }

        /// <summary>Enabled, awake, alive and on an active object: the player loop calls it.</summary>
        internal bool IsRunning => _enabled && Awoken && !IsDestroyed && gameObject.activeInHierarchy;

        internal override void Activate()
        {
            base.Activate();
            if (_enabled && !IsDestroyed && gameObject.activeInHierarchy) SendEnable();
        }

        internal override void Deactivate() => SendDisable();

        private void SendEnable()
        {
            if (_enableSent) return;
            _enableSent = true;
            Message("OnEnable");
        }

        private void SendDisable()
        {
            if (!_enableSent) return;
            _enableSent = false;
            Message("OnDisable");
        }
    }

    /// <summary>The base of scripts.</summary>
    public class MonoBehaviour : Behaviour
    {
        /// <summary>Set once Start has run.</summary>
        internal bool Started;

        internal override void Message(string method) => UnityPlayer.Send(this, method);

        /// <summary>Deactivating or destroying the object stops its coroutines.</summary>
        internal override void Deactivate()
        {
            base.Deactivate();
            Coroutine.StopAll(this);
        }

        /// <summary>Runs the routine up to its first yield now, then on in the player loop.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (IsDestroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive or destroyed.");
                return null;
            }

            return Coroutine.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine) => routine?.Stop(this);

        public void StopAllCoroutines() => Coroutine.StopAll(this);
    }
}

// Stand-in for the Unity engine (not the real engine): a GameObject holds a Transform and its
// components, belongs to a scene and is active or not. Activating it wakes its components (Awake,
// then OnEnable); deactivating it disables them (OnDisable) and stops their coroutines.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        /// <summary>Every live GameObject, in creation order; the player loop walks this list.</summary>
        internal static readonly List<GameObject> All = new List<GameObject>();

        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        /// <summary>The scene of a root object; a child belongs to its root's scene.</summary>
        internal Scene SceneValue;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            SceneValue = SceneManager.CreationScene;
            _components.Add(new Transform { GameObjectValue = this });
            All.Add(this);
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => (Transform)_components[0];

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy =>
            _activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public Scene scene => transform.parent is null ? SceneValue : transform.parent.gameObject.scene;

        internal IReadOnlyList<Component> Components => _components;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var wasActive = activeInHierarchy;
            _activeSelf = value;
            if (wasActive != activeInHierarchy) OnHierarchyActiveChanged(!wasActive);
        }

        /// <summary>Wakes or disables this object's components, then those of its active children.</summary>
        internal void OnHierarchyActiveChanged(bool active)
        {
            foreach (var component in _components.ToArray())
            {
                if (IsDestroyed || activeInHierarchy != active) return;
                if (component.IsDestroyed) continue;
                if (active) component.Activate();
                else component.Deactivate();
            }

            foreach (var child in transform.Children.ToArray())
            {
                if (child.gameObject._activeSelf) child.gameObject.OnHierarchyActiveChanged(active);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// On an active object the new component's Awake and OnEnable run at once; on an inactive
        /// one they wait until the object becomes active.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException($"{componentType} is not a component type that can be added.");

            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                // An object has one transform; asking for a RectTransform turns it into one.
                if (componentType == typeof(RectTransform) && !(transform is RectTransform))
                {
                    var rect = new RectTransform();
                    transform.MoveTo(rect);
                    _components[0] = rect;
                }

                return componentType.IsInstanceOfType(transform) ? transform : null;
            }

            var component = (Component)Activator.CreateInstance(componentType, true);
            component.GameObjectValue = this;
            _components.Add(component);
            if (activeInHierarchy) component.Activate();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in _components)
            {
                if (component is T match) return match;
            }

            return default;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (var component in _components)
            {
                if (component is T match) found.Add(match);
            }

            return found.ToArray();
        }

        /// <summary>Looks at this object, then depth first at its active children.</summary>
        public T GetComponentInChildren<T>()
        {
            if (!activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.Children)
            {
                var found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }

            return default;
        }

        internal void RemoveComponent(Component component) => _components.Remove(component);

        /// <summary>Destroys the children, then each component, then unhooks the object.</summary>
        internal override void OnDestroying()
        {
            foreach (var child in transform.Children.ToArray()) DestroyImmediate(child.gameObject);
            for (var i = _components.Count - 1; i > 0; i--) DestroyImmediate(_components[i]);
            DestroyImmediate(transform);
            All.Remove(this);
        }
    }
}

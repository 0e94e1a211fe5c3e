// Stand-in for the Unity engine (not the real engine): the transform hierarchy (parent and
// children). Positions are not kept; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform _parent;

        internal Transform()
        {
        }

        internal List<Transform> Children { get; private set; } = new List<Transform>();

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        /// <summary>Moving an object under an inactive parent deactivates it, and the reverse.</summary>
        public void SetParent(Transform parent)
        {
            if (ReferenceEquals(parent, _parent)) return;
            for (var ancestor = parent; !(ancestor is null); ancestor = ancestor._parent)
            {
                if (ReferenceEquals(ancestor, this))
                {
                    Debug.LogError("A transform can't become a child of itself or of its own children.");
                    return;
                }
            }

            var wasActive = gameObject.activeInHierarchy;
            if (!(_parent is null)) gameObject.SceneValue = gameObject.scene;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            if (wasActive != gameObject.activeInHierarchy) gameObject.OnHierarchyActiveChanged(!wasActive);
        }

        /// <summary>Hands the hierarchy over to the transform that replaces this one.</summary>
        internal void MoveTo(Transform next)
        {
            next.GameObjectValue = GameObjectValue;
            next._parent = _parent;
            next.Children = Children;
            if (!(_parent is null)) _parent.Children[_parent.Children.IndexOf(this)] = next;
            foreach (var child in Children) child._parent = next;
            _parent = null;
            Children = new List<Transform>();
        }

        internal override void OnDestroying()
        {
            _parent?.Children.Remove(this);
            _parent = null;
        }
    }

    /// <summary>The transform of a UI object.</summary>
    public sealed class RectTransform : Transform
    {
        internal RectTransform()
        {
        }
    }
}

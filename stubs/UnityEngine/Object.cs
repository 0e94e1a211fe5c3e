// Stand-in for the Unity engine (not the real engine): the base of every engine object. A destroyed
// object compares equal to null (==, != and the bool conversion), as in the engine.
namespace UnityEngine
{
    public class Object
    {
        private static int _lastInstanceId;

        private readonly int _instanceId = System.Threading.Interlocked.Increment(ref _lastInstanceId);
        private string _name = "";

        /// <summary>True while the destroy messages run (the object is still alive then).</summary>
        internal bool IsDestroying { get; private set; }

        /// <summary>True once the object has been destroyed; it then compares equal to null.</summary>
        internal bool IsDestroyed { get; private set; }

        public string name
        {
            get => Name;
            set => Name = value;
        }

        /// <summary>A component's name is its GameObject's name.</summary>
        internal virtual string Name
        {
            get => _name;
            set => _name = value;
        }

        public int GetInstanceID() => _instanceId;

        /// <summary>Destroys the object at the end of the frame, or <paramref name="t"/> seconds later.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!(obj is null)) UnityPlayer.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.IsDestroying) return;
            if (obj is Transform transform && !transform.gameObject.IsDestroying)
            {
                Debug.LogError("A Transform can't be destroyed on its own; destroy its GameObject.");
                return;
            }

            obj.IsDestroying = true;
            obj.OnDestroying();
            obj.IsDestroyed = true;
        }

        /// <summary>Keeps a root GameObject (or the one a component is on) across scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var gameObject = target as GameObject ?? (target as Component)?.gameObject;
            if (gameObject == null) return;
            if (!(gameObject.transform.parent is null))
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on them.");
                return;
            }

            gameObject.SceneValue = SceneManagement.SceneManager.DontDestroyOnLoadScene;
        }

        /// <summary>Sends the destroy messages and unhooks the object; runs once.</summary>
        internal virtual void OnDestroying()
        {
        }

        public static bool operator ==(Object a, Object b)
        {
            var aAlive = !(a is null) && !a.IsDestroyed;
            var bAlive = !(b is null) && !b.IsDestroyed;
            if (!aAlive || !bAlive) return aAlive == bAlive;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object exists) => !(exists is null) && !exists.IsDestroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsDestroyed;

        public override int GetHashCode() => _instanceId;

        public override string ToString() => $"{name} ({GetType().FullName})";
    }
}

using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace LorvoZa.Platforms.WinGDK.Public
{
    /// <summary>
    /// The XPlatformBehaviour class provides functionality to enable or disable
    /// behaviors of a specified Unity component or game object based on the current platform.
    /// This class is useful when implementing platform-specific behaviors in your Unity projects,
    /// such as ensuring that certain features or responses are enabled or disabled depending
    /// on whether the application is running on Xbox, other platforms (e.g., editor or standalone).
    /// </summary>
    public class XPlatformBehaviour : MonoBehaviour
    {
        #region Public Members

#region Basic Settings

        /// <summary>
        /// Flags compared against the running platform; a match occurs when any chosen flag is set
        /// in the current platform value.
        /// </summary>
        [Header("Basic Settings")]
        public XPlatforms m_Platforms = XPlatforms.Unknown;
        /// <summary>
        /// Picks which of Awake, OnEnable or Start runs Check automatically; the other two do
        /// nothing.
        /// </summary>
        public LoadLifecycleEnum m_Lifecycle = LoadLifecycleEnum.OnAwake;

#endregion

#region Target

        [Header("Target")]
        [FormerlySerializedAs("m_Component")] public MonoBehaviour m_TargetComponent = default;
        public GameObject m_TargetGameObject = default;

#endregion

#region Component Behaviour

        /// <summary>
        /// None leaves the target untouched, which makes it the usual choice for one of the OnMatch
        /// or OnNoMatch settings.
        /// </summary>
        public enum XPlatformBehaviours
        {
            None,
            Disable,
            Enable,
            Destroy
        }

        [Header("Component Behaviour")]
        public XPlatformBehaviours m_ComponentBehaviourOnMatch;
        public XPlatformBehaviours m_ComponentBehaviourOnNoMatch;
        /// <summary>
        /// FormerlySerializedAs keeps values saved under the old field names so that existing
        /// scenes and prefabs still load them after the rename.
        /// </summary>
        [FormerlySerializedAs("m_OthersComponentBehavioursOnMatch")] public XPlatformBehaviours m_OthersComponentsBehavioursOnMatch = XPlatformBehaviours.None;
        [FormerlySerializedAs("m_OthersComponentBehavioursOnNoMatch")] public XPlatformBehaviours m_OthersComponentsBehavioursOnNoMatch = XPlatformBehaviours.None;
        public MonoBehaviour[] m_OtherComponents = default;

#endregion

#region GameObject Behaviour

        [Header("GameObject Behaviour")]
        public XPlatformBehaviours m_GameObjectBehaviourOnMatch;
        public XPlatformBehaviours m_GameObjectBehaviourOnNoMatch;
        [FormerlySerializedAs("m_OthersGameObjectBehavioursOnMatch")] public XPlatformBehaviours m_OthersGameObjectsBehavioursOnMatch = XPlatformBehaviours.None;
        [FormerlySerializedAs("m_OthersGameObjectBehavioursOnNoMatch")] public XPlatformBehaviours m_OthersGameObjectsBehavioursOnNoMatch = XPlatformBehaviours.None;
        public GameObject[] m_OtherGameObjects = default;

#endregion

        #endregion

        #region Protected Members

        /// <summary>
        /// This method is called when the script instance is being loaded.
        /// In this case, it runs the Check() method only if Awake is configured to be the current Load Lifecycle
        /// </summary>
        public void Awake()
        {
            if (m_Lifecycle is LoadLifecycleEnum.OnAwake)
            {
                Check();
            }
        }

        /// <summary>
        /// This method is called when the script instance is being enabled.
        /// In this case, it runs the Check() method only if OnEnable is configured to be the current Load Lifecycle
        /// </summary>
        public void OnEnable()
        {
            // With OnEnable selected, Check runs again each time this component is re-enabled, not
            // just once.
            if (m_Lifecycle is LoadLifecycleEnum.OnEnable)
            {
                Check();
            }
        }

        /// <summary>
        /// Start is called just before the first frame update, after Awake.
        /// In this case, it runs the Check() method only if Start is configured to be the current Load Lifecycle
        /// </summary>
        public void Start()
        {
            if (m_Lifecycle is LoadLifecycleEnum.Start)
            {
                Check();
            }
        }

        /// <summary>
        /// Check() can also be called manually by the Developer, it will do the platform check and
        /// toggle on or off the component within the same game object and another component from a different game
        /// object if the XPlatformBehaviour script is on the same game object of the specified target component
        /// </summary>
        public void Check()
        {
            // The match test lives in XPlatform.IsActive, so a platform set of None is decided
            // there; the matching branch applies the OnMatch settings and the other branch the
            // OnNoMatch settings, never both in one call.
            if (XPlatform.IsActive(m_Platforms))
            {
                // The target component is handled before the target object, so destroying or
                // deactivating the object still leaves its component in the state set just before.
                HandleComponentBehaviour(m_TargetComponent, m_ComponentBehaviourOnMatch);
                HandleGameObjectBehaviour(m_TargetGameObject, m_GameObjectBehaviourOnMatch);

                // The arrays may be unassigned, in which case only the single targets are handled;
                // null entries inside them are skipped by the handlers.
                if (m_OtherComponents != null)
                {
                    foreach (var component in m_OtherComponents)
                    {
                        HandleComponentBehaviour(component, m_OthersComponentsBehavioursOnMatch);
                    }
                }

                if (m_OtherGameObjects != null)
                {
                    foreach (var go in m_OtherGameObjects)
                    {
                        HandleGameObjectBehaviour(go, m_OthersGameObjectsBehavioursOnMatch);
                    }
                }
            }
            else
            {
                HandleComponentBehaviour(m_TargetComponent, m_ComponentBehaviourOnNoMatch);
                HandleGameObjectBehaviour(m_TargetGameObject, m_GameObjectBehaviourOnNoMatch);

                if (m_OtherComponents != null)
                {
                    foreach (var component in m_OtherComponents)
                    {
                        HandleComponentBehaviour(component, m_OthersComponentsBehavioursOnNoMatch);
                    }
                }

                if (m_OtherGameObjects != null)
                {
                    foreach (var go in m_OtherGameObjects)
                    {
                        HandleGameObjectBehaviour(go, m_OthersGameObjectsBehavioursOnNoMatch);
                    }
                }
            }
        }

        /// <summary>
        /// Manages the behavior of a given Unity component based on the specified behavior type.
        /// Should the target is marked to be destroyed it needs to be instantiated otherwise Unity will display
        /// a warning message in the Log, so it is better not to try to destroy self.
        /// </summary>
        /// <param name="component">The MonoBehaviour component to be controlled.</param>
        /// <param name="behaviour">The behavior to apply to the specified component,
        /// which can be Disable, Enable, or Destroy.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown when an unsupported XPlatformBehaviour value is specified.
        /// </exception>
        private static void HandleComponentBehaviour(MonoBehaviour component, XPlatformBehaviours behaviour)
        {
            // Unity's overloaded equality also treats destroyed components as null, so an entry
            // destroyed by an earlier Check is skipped.
            if (component == null)
            {
                return;
            }

            switch (behaviour)
            {
                case XPlatformBehaviours.Disable:
                    // Disabling a component stops its Update calls, but its GameObject remains
                    // active.
                    component.enabled = false;
                    break;
                case XPlatformBehaviours.Enable:
                    component.enabled = true;
                    break;
                case XPlatformBehaviours.Destroy:
                    // Destroy is deferred until the end of the frame, so the component still
                    // exists for the rest of this Check.
                    Destroy(component);
                    break;
                case XPlatformBehaviours.None:
                    break;
                default:
                    // Reached only by a value cast outside the enum, for example from edited
                    // serialized data.
                    throw new ArgumentOutOfRangeException(nameof(behaviour), behaviour, null);
            }
        }

        /// <summary>
        /// Handles the specified behavior to apply on the given GameObject instance.
        /// Should the target is marked to be destroyed it needs to be instantiated otherwise Unity will display
        /// a warning message in the Log, so it is better not to try to destroy self.
        /// </summary>
        /// <param name="go">The GameObject instance on which the behavior will be applied.</param>
        /// <param name="behaviour">The behavior to apply, which can be Disable, Enable, or Destroy.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown when an unsupported XPlatformBehaviour value is specified.
        /// </exception>
        private static void HandleGameObjectBehaviour(GameObject go, XPlatformBehaviours behaviour)
        {
            if (go == null)
            {
                return;
            }

            switch (behaviour)
            {
                case XPlatformBehaviours.Disable:
                    // SetActive(false) also deactivates all of the object's children.
                    go.SetActive(false);
                    break;
                case XPlatformBehaviours.Enable:
                    go.SetActive(true);
                    break;
                case XPlatformBehaviours.Destroy:
                    // Destroying an object also destroys its children; if this is the object
                    // holding this script, the later steps of Check still run in the same frame.
                    Destroy(go);
                    break;
                case XPlatformBehaviours.None:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(behaviour), behaviour, null);
            }
        }

        #endregion
    }
}

/*
 * Holds the WinGDK runtime options as an editor-made asset: startup behaviour, scene loading, and
 * the logging setup, including AES encryption of the log file. OnValidate checks the encryption
 * key and initialization vector in the editor. It only logs warnings, so invalid values are still
 * saved. GetData copies every setting into a plain XRuntimeSettings object.
 */
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK.Public
{
    [CreateAssetMenu(fileName = "XRuntimeSettings", menuName = "GDK/XRuntimeSettings")]
    public class XRuntimeSettingsSO : ScriptableObject, IRuntimeSettings, IAsset
    {
        /// <summary>
        /// [field:] targets the compiler-generated backing fields, and those carry SerializeField,
        /// so Unity stores and shows these auto-properties like ordinary fields.
        /// </summary>
        [field: Header("Behaviour")]
        
        [field: Tooltip("Whether the Xbox subsystem should initialize the Store Context during startup. ")]
        [field: SerializeField]
        public bool CreateStoreContext { get; set; }
        
        [field: Tooltip("Whether the Xbox activation event should be registered to the Xbox subsystem. ")]
        [field: SerializeField]
        public bool HandleTitleActivation { get; set; }

        [field: Tooltip("Whether the localization service should try to fetch the Windows system language and query the according WinGDK locale for it.")]
        [field: SerializeField]
        public bool LanguageMapping { get; set; }

        [field: Tooltip("Whether the Debug Overlay is allowed to be shown or not.")]
        [field: SerializeField]
        public bool AllowOverlay { get; set; }

        [field: Tooltip("Whether the xbox file system feature 'sync on demand' should be turned on or not.")]
        [field: SerializeField]
        public bool SyncOnDemand { get; set; }

        [field: Tooltip("You can configure how the scene transitioning should be executed. Read more in the XSceneLoadingStrategy.cs enum inside the core.")]
        [field: SerializeField]
        public XSceneLoadingStrategy SceneLoadingStrategy { get; set; }

        /// <summary>
        /// The initializers below only give the defaults a new asset starts with: file and Unity
        /// logging on, Warning as the capture level, and encryption on. Saved values replace them
        /// on load.
        /// </summary>
        [field: Header("Logging")]
        
        [field: Tooltip("If logging to a file should be allowed.")]
        [field: SerializeField]
        public bool LoggingToFile { get; set; } = true;
        
        [field: Tooltip("If logging to Unity's Debug class should be allowed.")]
        [field: SerializeField]
        public bool LoggingToUnity { get; set; } = true;
        
        [field: Tooltip("If logging to the Unity log file should be allowed in non-WinGDK platforms.")]
        [field: SerializeField]
        public bool LoggingInOtherPlatforms { get; set; } = true;
        
        [field: Tooltip("The minimum log level at which the XLog should capture the Unity logs.")]
        [field: SerializeField]
        public LogType MinimumLogLevelForUnityLogs { get; set; } = LogType.Warning;
        
        [field: Tooltip("If the XLog's should be kept for more than 2 play sessions. (XLog.latest.log, XLog.previous.log)")]
        [field: SerializeField]
        public bool KeepPreviousLogs { get; set; }
        
        [field: Tooltip("If the XLog should be encrypted or not.")]
        [field: SerializeField] 
        public bool EncryptContent { get; set; } = true;
        
        /// <summary>
        /// Lengths of 16, 24 and 32 characters match the AES-128, AES-192 and AES-256 key sizes
        /// when each character becomes one byte.
        /// </summary>
        [field: Tooltip("The encryption key for the AES to encrypt the log file contents. It needs to be either 16, 24 or 32 characters long.")]
        [field: SerializeField] 
        public string EncryptionKey { get; set; }
        
        [field: Tooltip("The IV vector for the AES to encrypt the log file contents. It needs to be an exactly 16 characters long number.")]
        [field: SerializeField]
        public string InitializationVector { get; set; }

        /// <summary>
        /// Unity calls OnValidate in the editor when the asset loads or a value changes in the
        /// Inspector. This one only warns and changes no setting.
        /// </summary>
        public void OnValidate()
        {
            // With encryption off the key and vector are not used, so no checks run.
            if (!EncryptContent)
                return;

            // A failed key check does not return, so the vector checks still run and one edit can
            // report a problem with both.
            if (string.IsNullOrEmpty(EncryptionKey))
            {
                XConsole.LogWarning<XRuntimeSettingsSO>(
                    "Validation Failure :: Encryption Key is empty, but encryption is enabled.");
            }
            else if (EncryptionKey.Length != 16 && EncryptionKey.Length != 24 && EncryptionKey.Length != 32)
            {
                XConsole.LogWarning<XRuntimeSettingsSO>(
                    "Validation Failure :: Encryption Key length is invalid. Must be exactly 16, 24 or 32 characters long for the AES.");
            }

            // Each vector check returns on failure, so at most one vector warning appears. The
            // number check runs only once the length is exactly 16.
            if (string.IsNullOrEmpty(InitializationVector))
            {
                XConsole.LogWarning<XRuntimeSettingsSO>(
                    "Validation Failure :: Initialization Vector is empty, but encryption is enabled.");
                return;
            }
            
            if (InitializationVector.Length != 16)
            {
                XConsole.LogWarning<XRuntimeSettingsSO>(
                    "Validation Failure :: Initialization Vector length is invalid. Must be exactly 16 characters long for the AES.");
                return;
            }

            // A 16-character string of digits always fits in a long, which holds up to 19 digits.
            // This check therefore fails only on characters long.TryParse rejects, such as
            // letters.
            if (!long.TryParse(InitializationVector, out var _))
            {
                XConsole.LogWarning<XRuntimeSettingsSO>(
                    "Validation Failure :: Initialization Vector is not a valid number.");
            }
        }

        /// <summary>
        /// Copies values field by field and hands over the key and vector strings as they are, even
        /// after OnValidate warned about them.
        /// </summary>
        public XRuntimeSettings GetData() => new XRuntimeSettings
        {
            CreateStoreContext = CreateStoreContext,
            HandleTitleActivation = HandleTitleActivation,
            LanguageMapping = LanguageMapping,
            AllowOverlay = AllowOverlay,
            SyncOnDemand = SyncOnDemand,
            SceneLoadingStrategy = SceneLoadingStrategy,
            LoggingToFile = LoggingToFile,
            LoggingToUnity = LoggingToUnity,
            LoggingInOtherPlatforms = LoggingInOtherPlatforms,
            MinimumLogLevelForUnityLogs = MinimumLogLevelForUnityLogs,
            KeepPreviousLogs = KeepPreviousLogs,
            EncryptContent = EncryptContent,
            EncryptionKey = EncryptionKey,
            InitializationVector = InitializationVector
        };
    }
}

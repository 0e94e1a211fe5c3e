/*
 * Plain data implementation of the runtime settings, with each value held in an auto-property and
 * no validation.
 */
namespace LorvoZa.Platforms.WinGDK.Public
{
    /// <summary>
    /// Base data class for win gdk runtime settings.
    /// </summary>
    public class XRuntimeSettings : IRuntimeSettings
    {
        public bool CreateStoreContext { get; set; }
        public bool HandleTitleActivation { get; set; }
        public bool LanguageMapping { get; set; }
        public XSceneLoadingStrategy SceneLoadingStrategy { get; set; }
        /// <summary>
        /// A new instance starts with file and Unity logging on, content encryption on and the
        /// Unity log threshold at Warning. Every other flag is false, and the key and vector are
        /// null.
        /// </summary>
        public bool LoggingToFile { get; set; } = true;
        public bool LoggingToUnity { get; set; } = true;
        public bool LoggingInOtherPlatforms { get; set; }
        public bool SyncOnDemand { get; set; }
        public bool KeepPreviousLogs { get; set; }
        public bool EncryptContent { get; set; } = true;
        public string EncryptionKey { get; set; }
        public string InitializationVector { get; set; }
        public bool AllowOverlay { get; set; }
        public UnityEngine.LogType MinimumLogLevelForUnityLogs { get; set; } = UnityEngine.LogType.Warning;
    }
}

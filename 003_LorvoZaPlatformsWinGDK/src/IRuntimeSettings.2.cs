using static LorvoZa.Platforms.WinGDK.XConstants;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Interface for settings implementation.
    /// </summary>
    public interface IRuntimeSettings : IAsset
    {
        /// <summary>
        /// Log switches are independent, so file and Unity logging can both be on.
        /// </summary>
        bool LoggingToFile { get; set; }
        bool LoggingToUnity { get; set; }
        bool LoggingInOtherPlatforms { get; set; }
        bool SyncOnDemand { get; set; }

        /// <summary>
        /// Unity log messages below this level are dropped.
        /// </summary>
        UnityEngine.LogType MinimumLogLevelForUnityLogs { get; set; }

        XSceneLoadingStrategy SceneLoadingStrategy { get; set; }

        /// <summary>
        /// Key and vector are used only when EncryptContent is true; keep them out of shared
        /// builds.
        /// </summary>
        bool EncryptContent { get; set; }
        string EncryptionKey { get; set; }
        string InitializationVector { get; set; }

        bool KeepPreviousLogs { get; set; }
        bool CreateStoreContext { get; set; }
        bool HandleTitleActivation { get; set; }

        /// <summary>
        /// Turns on mapping between system locales and the game's languages.
        /// </summary>
        bool LanguageMapping { get; set; }
        bool AllowOverlay { get; set; }
    }
}

using UnityEngine;
using static LorvoZa.Platforms.WinGDK.XConstants;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Define the basic settings most platforms need to work with.
    /// Interface for settings implementation.
    /// </summary>
    public interface IRuntimeSettings : IAsset
    {
        /// <summary>
        /// Creates the store context for the application.
        /// </summary>
        bool CreateStoreContext { get; set; }

        /// <summary>
        /// Handle title activation, this is used to handle cases when the user clicks on:
        /// - The "Play" button on the start menu
        /// - The game's tile on Home screen
        /// - The game's invitation to play inside Party app
        /// </summary>
        bool HandleTitleActivation { get; set; }

        /// <summary>
        /// Handle Language Mapping :: IETF Culture Mapping :: Based on Windows Language settings.
        /// Turns on mapping between system locales and the game's languages.
        /// </summary>
        bool LanguageMapping { get; set; }

        /// <summary>
        /// The way in which to load and unload scenes throughout runtime.
        /// Such as how does the legacy/older ScenesManager functionally providing platform compatibility decide which scenes to preload, free, or else.
        /// </summary>
        XSceneLoadingStrategy SceneLoadingStrategy { get; set; }

        /// <summary>
        /// Allow logging :: Logs to a file within the extracted folder.
        /// Normally: C:\Xbox\${EXE_NAME}\logs\GDKLogs_${YEAR}-${MONTH}-${DAY}.log
        /// </summary>
        bool LoggingToFile { get; set; }

        /// <summary>
        /// Allow logging to the unity console.
        /// Log switches are independent, so file and Unity logging can both be on.
        /// </summary>
        bool LoggingToUnity { get; set; }

        /// <summary>
        /// Allow logging inside the editor when using other platform definitions.
        /// </summary>
        bool LoggingInOtherPlatforms { get; set; }

        /// <summary>
        /// Due to MembershipRevis bug, we need to sync on demand when requested.
        /// </summary>
        bool SyncOnDemand { get; set; }

        /// <summary>
        /// We will use a single file for all logs. :: We will clear it after each run.
        /// </summary>
        bool KeepPreviousLogs { get; set; }

        /// <summary>
        /// Allows the encryption of console logs :: Utilizes AES-256 encryption.
        /// Key and vector are used only when EncryptContent is true; keep them out of shared
        /// builds.
        /// </summary>
        bool EncryptContent { get; set; }
        /// <summary>
        /// AES-256 encryption key :: Must be 32 characters long.
        /// </summary>
        string EncryptionKey { get; set; }
        /// <summary>
        /// AES-256 encryption IV :: Must be 16 characters long.
        /// </summary>
        string InitializationVector { get; set; }

        /// <summary>
        /// Determines whether overlays are allowed in the console build :: Xbox button history.
        /// </summary>
        bool AllowOverlay { get; set; }
        /// <summary>
        /// Unity log messages below this level are not forwarded.
        /// Unity log messages below this level are dropped.
        /// </summary>
        LogType MinimumLogLevelForUnityLogs { get; set; }
    }
}

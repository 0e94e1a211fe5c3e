/*
 * Holds the build automation's settings as a Unity asset made from the GDK/XBuildSettings menu:
 * game names, release versioning, per-environment build switches, archiving and build information.
 * Each serialized m_ field has a matching IBuildSettings property that reads and writes it
 * directly, so a change through either path lands in the same stored value. GetData copies every
 * property into a new XBuildSettings, giving callers a snapshot whose int, bool and enum values
 * are not changed by later edits to the asset. Most switches are XBuildEnvironment values rather
 * than bools, so one field can turn a feature on for Development, Production or both, combined
 * with |.
 */
using System.Linq;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK.Public
{
    /// <summary>
    /// A scriptable object that contains the application settings.
    /// </summary>
    [CreateAssetMenu(fileName = "XBuildSettings", menuName = "GDK/XBuildSettings")]
    public class XBuildSettingsSO : ScriptableObject, IBuildSettings, IAsset
    {
        /// <summary>
        /// Defaults to both environments by combining the two flags with |; it is exposed through
        /// the Environments property rather than a property of its own name.
        /// </summary>
        [Header("Build Environment")]
        [Tooltip("Specifies which environments should be built (Development, Production, or both).")]
        public XBuildEnvironment m_Build = XBuildEnvironment.Development | XBuildEnvironment.Production;

        /// <summary>
        /// These three names start as placeholder values for a new asset and are stored as given;
        /// the executable name keeps its .exe extension inside the string, and nothing here checks
        /// the kebab-case form of the build name.
        /// </summary>
        [Header("Game Settings")]
        [Tooltip("The name of the game, as it appears in the Partner Center, the store and the final application name.")]
        public string m_GameDisplayName = "My Unity Project";
        [Tooltip("The name of the game, for filenames and the build folder. Usually in kebab case. (e.g. my-game-name)")]
        public string m_GameBuildName = "my-unity-project";
        [Tooltip("The name of the game's executable.")]
        public string m_GameExecutableName = "MyUnityProject.exe";

        /// <summary>
        /// The four counters nest: Release counts releases, Submission counts resubmissions within
        /// one release, QARound counts QA passes within one submission and BuildNumber counts
        /// builds within one QA round. They are plain public ints, so nothing in this class
        /// enforces the resets the tooltips describe or keeps the values positive.
        /// </summary>
        [Header("Release Versioning")]
        [Tooltip("The number of the release. i.e. The very first release to the platform is 1. Creating a first patch for a release is 2, and so on. - The number is incremented every time a new *release* is created.")]
        public int m_Release = 1;
        [Tooltip("The number of the submission. i.e. You want to release the game for the first time (release #1), but the Certification team found an issue and you have to re-submit. (increment submission #1 to #2) Release 1, but Submission number 2.")]
        public int m_Submission = 1;
        [Tooltip("The number of the QA iterations on this specific release. i.e. For our first release and second submission (release 1, submission 2) we are starting the 3rd QA iteration on it. (2 bounce backs in QA) That's QA round #3. This number resets every submission.")]
        public int m_QARound = 1;
        /// <summary>
        /// Has no initializer, so a new asset starts at 0, while the other three counters start at
        /// 1.
        /// </summary>
        [Tooltip("The build number. Every time you create a build the automation script is automatically incrementing it. So for a QA iteration, there are 2 builds and they are distinct able. i.e. r0.1.2.1_dev and r0.1.2.2_prod")]
        public int m_BuildNumber;
        /// <summary>
        /// Has no initializer, so a new asset starts without a value; GetData passes it through
        /// unchanged, and this class itself does not build a version string from the date or build
        /// number.
        /// </summary>
        [Tooltip("The version for the MSIXVC package. It is recommended to not fill out this field. If not provided, the build automation will create a incremental sequence from the current date and build number. (i.e. 2026.4.105.0 where 105 is the 1st of April and 05 as the QA round number.)")]
        public string m_PackageVersion;

        /// <summary>
        /// Stored as plain text with no check, so both a relative and an absolute path are kept
        /// exactly as entered.
        /// </summary>
        [Header("Build Settings")]
        [Tooltip("The folder where the build will be placed, relative to the project folder (e.g. build/windows-x64) or an absolute path.")]
        public string m_BuildFolder = "Builds";
        /// <summary>
        /// Both bools have no initializer, so a new asset starts with each one off.
        /// </summary>
        [Tooltip("Whether the build should open the editor log before building. It will help seeing what the build automation is printing, because the console resets while building.")]
        public bool m_OpenEditorLogOnBuild;
        [Tooltip("Whether the build automation should skip changing the version number in the MicrosoftGame.mgc asset or not.")]
        public bool m_SkipMGCVersionUpdate;
        /// <summary>
        /// From here to m_ValidateBuild each switch is an XBuildEnvironment. The initializers set
        /// the defaults a new asset starts with: Production for auto-run, showing the built player,
        /// cleaning the cache and validation; Development for the profiler, host connection,
        /// debugging, Mono backend, forced assertions and test assemblies; both for the detailed
        /// build report.
        /// </summary>
        [Tooltip("Automatically runs the player after the build completes. Enabled for Production builds only.")]
        public XBuildEnvironment m_AutoRunPlayer = XBuildEnvironment.Production;
        [Tooltip("Shows the built player folder after the build completes. Enabled for all environments.")]
        public XBuildEnvironment m_ShowBuiltPlayer = XBuildEnvironment.Production;
        [Tooltip("Cleans the build cache before building. Enabled for Production builds only.")]
        public XBuildEnvironment m_CleanBuildCache = XBuildEnvironment.Production;
        [Tooltip("Connects the built player with the profiler. Enabled for Development builds only.")]
        public XBuildEnvironment m_ConnectWithProfiler = XBuildEnvironment.Development;
        [Tooltip("Connects the built player to the specified host. Enabled for Development builds only.")]
        public XBuildEnvironment m_ConnectToHost = XBuildEnvironment.Development;
        [Tooltip("Allows debugging in the built player. Enabled for Development builds only.")]
        public XBuildEnvironment m_AllowDebugging = XBuildEnvironment.Development;
        [Tooltip("Uses the Mono scripting backend instead of IL2CPP. Disabled for all environments by default.")]
        public XBuildEnvironment m_UseMonoBackend = XBuildEnvironment.Development;
        /// <summary>
        /// StrictMode, both compression switches, deep profiling support and waiting for the
        /// managed debugger have no initializer, so each starts at the enum's default zero value.
        /// </summary>
        [Tooltip("Enables strict mode for the build, which treats warnings as errors.")]
        public XBuildEnvironment m_StrictMode;
        [Tooltip("Compresses the build data using LZ4 compression. Disabled for all environments by default.")]
        public XBuildEnvironment m_CompressWithLz4;
        /// <summary>
        /// LZ4 and LZ4HC are separate fields, so an asset can set the same environment in both;
        /// nothing in this class resolves such an overlap.
        /// </summary>
        [Tooltip("Compresses the build data using LZ4HC (high compression) compression. Disabled for all environments by default.")]
        public XBuildEnvironment m_CompressWithLz4HC;
        [Tooltip("Forces enable assertions in the built player. Disabled for all environments by default.")]
        public XBuildEnvironment m_ForceEnableAssertions = XBuildEnvironment.Development;
        [Tooltip("Includes test assemblies in the built player. Disabled for all environments by default.")]
        public XBuildEnvironment m_IncludeTestAssemblies = XBuildEnvironment.Development;
        [Tooltip("Enables deep profiling support in the built player.")]
        public XBuildEnvironment m_EnableDeepProfilingSupport;
        [Tooltip("Generates a detailed build report. Disabled for all environments by default.")]
        public XBuildEnvironment m_DetailedBuildReport = XBuildEnvironment.Development | XBuildEnvironment.Production;
        [Tooltip("Whether the game should wait for the player to connect before starting.")]
        public XBuildEnvironment m_WaitForManagedDebugger;
        [Tooltip("Whether the build automation should check the Submission Validator file for warnings/errors after the build was created.")]
        public XBuildEnvironment m_ValidateBuild = XBuildEnvironment.Production;


        /// <summary>
        /// Defaults to both environments, while the operation and destination below are single
        /// values that apply to whichever environments have archiving enabled.
        /// </summary>
        [Header("Archiving")]
        [Tooltip("Whether the build automation should .zip the contents of the build on completion or not.")]
        public XBuildEnvironment m_CreateBuildArchives = XBuildEnvironment.Development | XBuildEnvironment.Production;
        /// <summary>
        /// Has no initializer, so it starts at the enum's default zero value.
        /// </summary>
        [Tooltip("What should happen after the archive is created (None, Copy, Move). Only applies if CreateBuildArchives is enabled for the target environment.")]
        public XArchiveOperation m_PostArchiveOperation;
        /// <summary>
        /// Starts as an empty string, whereas m_PackageVersion and the Build Information strings
        /// have no initializer at all.
        /// </summary>
        [Tooltip("The destination path for the archive operation. If PostArchiveOperation is None, the archive remains in the build folder.")]
        public string m_ArchiveDestinationPath = "";


        /// <summary>
        /// These four strings are public and settable, so code running during a build can fill them
        /// in; GetData copies whatever they hold at the moment of the call, so a snapshot taken
        /// before they are written carries the older values.
        /// </summary>
        [Header("Build Information")]
        [Tooltip("The GDK version used for the build. This value is generated during the build process and does not need to be adjusted manually.")]
        public string m_GdkVersion;
        [Tooltip("The unity version used for the build. This value is generated during the build process and does not need to be adjusted manually.")]
        public string m_UnityVersion;
        [Tooltip("The source control revision at the time of the build. This value is generated during the build process and does not need to be adjusted manually.")]
        public string m_SourceControlRevision;
        [Tooltip("The package Git commit hash at the time of the build. This value is generated during the build process and does not need to be adjusted manually.")]
        public string m_PackageGitCommit;

        /// <summary>
        /// Each property below only forwards to its m_ field with no checks or side effects, so
        /// setting a property and editing the field in the Inspector change the same value.
        /// </summary>
        public XBuildEnvironment Environments { get => m_Build; set => m_Build = value; }
        public string GameDisplayName { get => m_GameDisplayName; set => m_GameDisplayName = value; }
        public string GameBuildName { get => m_GameBuildName; set => m_GameBuildName = value; }
        public string GameExecutableName { get => m_GameExecutableName; set => m_GameExecutableName = value; }
        public int Release { get => m_Release; set => m_Release = value; }
        public int Submission { get => m_Submission; set => m_Submission = value; }
        public int QARound { get => m_QARound; set => m_QARound = value; }
        public int BuildNumber { get => m_BuildNumber; set => m_BuildNumber = value; }
        public string PackageVersion { get => m_PackageVersion; set => m_PackageVersion = value; }
        public string BuildFolder { get => m_BuildFolder; set => m_BuildFolder = value; }
        public bool OpenEditorLogOnBuild { get => m_OpenEditorLogOnBuild; set => m_OpenEditorLogOnBuild = value; }
        public bool SkipMGCVersionUpdate { get => m_SkipMGCVersionUpdate; set => m_SkipMGCVersionUpdate = value; }
        public XBuildEnvironment AutoRunPlayer { get => m_AutoRunPlayer; set => m_AutoRunPlayer = value; }
        public XBuildEnvironment ShowBuiltPlayer { get => m_ShowBuiltPlayer; set => m_ShowBuiltPlayer = value; }
        public XBuildEnvironment CleanBuildCache { get => m_CleanBuildCache; set => m_CleanBuildCache = value; }
        public XBuildEnvironment ConnectWithProfiler { get => m_ConnectWithProfiler; set => m_ConnectWithProfiler = value; }
        public XBuildEnvironment ConnectToHost { get => m_ConnectToHost; set => m_ConnectToHost = value; }
        public XBuildEnvironment AllowDebugging { get => m_AllowDebugging; set => m_AllowDebugging = value; }
        public XBuildEnvironment UseMonoBackend { get => m_UseMonoBackend; set => m_UseMonoBackend = value; }
        public XBuildEnvironment StrictMode { get => m_StrictMode; set => m_StrictMode = value; }
        public XBuildEnvironment CompressWithLz4 { get => m_CompressWithLz4; set => m_CompressWithLz4 = value; }
        public XBuildEnvironment CompressWithLz4HC { get => m_CompressWithLz4HC; set => m_CompressWithLz4HC = value; }
        public XBuildEnvironment ForceEnableAssertions { get => m_ForceEnableAssertions; set => m_ForceEnableAssertions = value; }
        public XBuildEnvironment IncludeTestAssemblies { get => m_IncludeTestAssemblies; set => m_IncludeTestAssemblies = value; }
        public XBuildEnvironment EnableDeepProfilingSupport { get => m_EnableDeepProfilingSupport; set => m_EnableDeepProfilingSupport = value; }
        public XBuildEnvironment DetailedBuildReport { get => m_DetailedBuildReport; set => m_DetailedBuildReport = value; }
        public XBuildEnvironment WaitForManagedDebugger { get => m_WaitForManagedDebugger; set => m_WaitForManagedDebugger = value; }
        public XBuildEnvironment ValidateBuild { get => m_ValidateBuild; set => m_ValidateBuild = value; }
        public XBuildEnvironment CreateBuildArchives { get => m_CreateBuildArchives; set => m_CreateBuildArchives = value; }
        public XArchiveOperation PostArchiveOperation { get => m_PostArchiveOperation; set => m_PostArchiveOperation = value; }
        public string ArchiveDestinationPath { get => m_ArchiveDestinationPath; set => m_ArchiveDestinationPath = value; }
        public string GdkVersion { get => m_GdkVersion; set => m_GdkVersion = value; }
        public string UnityVersion { get => m_UnityVersion; set => m_UnityVersion = value; }
        public string SourceControlRevision { get => m_SourceControlRevision; set => m_SourceControlRevision = value; }
        public string PackageGitCommit { get => m_PackageGitCommit; set => m_PackageGitCommit = value; }

        /// <summary>
        /// Reads through the properties, which simply forward to the fields, so the result matches
        /// the serialized values at the moment of the call. All 35 properties are assigned, though
        /// not in declaration order, so a new setting needs both a property and a matching
        /// assignment here or the snapshot will silently leave it at its default.
        /// </summary>
        public XBuildSettings GetData()
        {
            return new XBuildSettings
            {
                BuildNumber = BuildNumber,
                QARound = QARound,
                Submission = Submission,
                Release = Release,
                GameDisplayName = GameDisplayName,
                GameBuildName = GameBuildName,
                BuildFolder = BuildFolder,
                Environments = Environments,
                AutoRunPlayer = AutoRunPlayer,
                ShowBuiltPlayer = ShowBuiltPlayer,
                CleanBuildCache = CleanBuildCache,
                ConnectWithProfiler = ConnectWithProfiler,
                ConnectToHost = ConnectToHost,
                AllowDebugging = AllowDebugging,
                UseMonoBackend = UseMonoBackend,
                StrictMode = StrictMode,
                CompressWithLz4 = CompressWithLz4,
                CompressWithLz4HC = CompressWithLz4HC,
                ForceEnableAssertions = ForceEnableAssertions,
                IncludeTestAssemblies = IncludeTestAssemblies,
                EnableDeepProfilingSupport = EnableDeepProfilingSupport,
                DetailedBuildReport = DetailedBuildReport,
                GameExecutableName = GameExecutableName,
                GdkVersion = GdkVersion,
                PackageGitCommit = PackageGitCommit,
                SourceControlRevision = SourceControlRevision,
                UnityVersion = UnityVersion,
                WaitForManagedDebugger = WaitForManagedDebugger,
                CreateBuildArchives = CreateBuildArchives,
                PostArchiveOperation = PostArchiveOperation,
                ArchiveDestinationPath = ArchiveDestinationPath,
                OpenEditorLogOnBuild = OpenEditorLogOnBuild,
                ValidateBuild = ValidateBuild,
                SkipMGCVersionUpdate = SkipMGCVersionUpdate,
                PackageVersion = PackageVersion,
            };
        }
    }
}

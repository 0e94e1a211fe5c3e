/*
 * Declares the user-editable build settings as an asset: display, build and executable names, four
 * integer version counters, version strings, the output folder and archive options. Most switches
 * are typed XBuildEnvironment, the same type as Environments, instead of bool.
 */
namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Define all build settings that the user can change.
    /// We split the ScriptableObject as it is really large. :: Making it harder for users to navigate.
    /// </summary>
    public interface IBuildSettings : IAsset
    {
        XBuildEnvironment Environments { get; set; }
        string GameDisplayName { get; set; }
        string GameBuildName { get; set; }
        string GameExecutableName { get; set; }
        /// <summary>
        /// Release, Submission, QARound and BuildNumber are plain ints, and this interface enforces
        /// no range on them.
        /// </summary>
        int Release { get; set; }
        int Submission { get; set; }
        int QARound { get; set; }
        int BuildNumber { get; set; }
        string GdkVersion { get; set; }
        string BuildFolder { get; set; }
        string SourceControlRevision { get; set; }
        string PackageGitCommit { get; set; }
        string UnityVersion { get; set; }
        string PackageVersion { get; set; }
        bool OpenEditorLogOnBuild { get; set; }
        /// <summary>
        /// Every switch from here to CreateBuildArchives shares the XBuildEnvironment type, so each
        /// value is chosen from that type's members rather than set to true or false.
        /// </summary>
        XBuildEnvironment AutoRunPlayer { get; set; }
        XBuildEnvironment ShowBuiltPlayer { get; set; }
        XBuildEnvironment CleanBuildCache { get; set; }
        XBuildEnvironment ConnectWithProfiler { get; set; }
        XBuildEnvironment ConnectToHost { get; set; }
        XBuildEnvironment AllowDebugging { get; set; }
        XBuildEnvironment UseMonoBackend { get; set; }
        XBuildEnvironment StrictMode { get; set; }
        XBuildEnvironment CompressWithLz4 { get; set; }
        XBuildEnvironment CompressWithLz4HC { get; set; }
        XBuildEnvironment ForceEnableAssertions { get; set; }
        XBuildEnvironment IncludeTestAssemblies { get; set; }
        XBuildEnvironment EnableDeepProfilingSupport { get; set; }
        XBuildEnvironment DetailedBuildReport { get; set; }
        XBuildEnvironment WaitForManagedDebugger { get; set; }
        XBuildEnvironment ValidateBuild { get; set; }
        XBuildEnvironment CreateBuildArchives { get; set; }
        /// <summary>
        /// PostArchiveOperation and ArchiveDestinationPath sit beside CreateBuildArchives, but this
        /// interface does not link them.
        /// </summary>
        XArchiveOperation PostArchiveOperation { get; set; }
        string ArchiveDestinationPath { get; set; }
    }
}

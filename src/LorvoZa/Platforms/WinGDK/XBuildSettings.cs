/*
 * Plain settable asset implementing IBuildSettings. It holds naming strings, four integer
 * counters, version and revision strings, many XBuildEnvironment options, and an archive operation
 * with its destination. It has no logic and sets no defaults, so strings start null, ints zero,
 * bools false and the enum-typed members at their default value.
 */
namespace LorvoZa.Platforms.WinGDK
{
    public class XBuildSettings : IBuildSettings, IAsset
    {
        public string GameDisplayName { get; set; }
        public string GameBuildName { get; set; }
        public string GameExecutableName { get; set; }
        /// <summary>
        /// Release, Submission, QARound and BuildNumber are plain ints with no range checks.
        /// </summary>
        public int Release { get; set; }
        public int Submission { get; set; }
        public int QARound { get; set; }
        public int BuildNumber { get; set; }
        public string BuildFolder { get; set; }
        public string SourceControlRevision { get; set; }
        public string PackageGitCommit { get; set; }
        public string GdkVersion { get; set; }
        public string UnityVersion { get; set; }
        public string StoreVersionOverride { get; set; }

        public bool OpenEditorLogOnBuild { get; set; }
        /// <summary>
        /// Each option from here on is an XBuildEnvironment value rather than a bool, and the class
        /// stores it without interpreting it.
        /// </summary>
        public XBuildEnvironment Environments { get; set; }
        public XBuildEnvironment AutoRunPlayer { get; set; }
        public XBuildEnvironment ShowBuiltPlayer { get; set; }
        public XBuildEnvironment CleanBuildCache { get; set; }
        public XBuildEnvironment ConnectWithProfiler { get; set; }
        public XBuildEnvironment ConnectToHost { get; set; }
        public XBuildEnvironment AllowDebugging { get; set; }
        public XBuildEnvironment UseMonoBackend { get; set; }
        public XBuildEnvironment StrictMode { get; set; }
        public XBuildEnvironment CompressWithLz4 { get; set; }
        public XBuildEnvironment CompressWithLz4HC { get; set; }
        public XBuildEnvironment ForceEnableAssertions { get; set; }
        public XBuildEnvironment IncludeTestAssemblies { get; set; }
        public XBuildEnvironment EnableDeepProfilingSupport { get; set; }
        public XBuildEnvironment DetailedBuildReport { get; set; }
        public XBuildEnvironment WaitForManagedDebugger { get; set; }
        public XBuildEnvironment CreateBuildArchives { get; set; }
        public XBuildEnvironment ValidateBuild { get; set; }
        /// <summary>
        /// PostArchiveOperation and ArchiveDestinationPath are stored unchecked, and nothing here
        /// links them to CreateBuildArchives.
        /// </summary>
        public XArchiveOperation PostArchiveOperation { get; set; }
        public string ArchiveDestinationPath { get; set; }

        public bool SkipMGCVersionUpdate { get; set; }
        public string PackageVersion { get; set; }
    }
}

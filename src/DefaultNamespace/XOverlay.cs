/*
 * Drives a debug overlay singleton that exists only when the runtime settings allow it; otherwise
 * it unhooks the console listener and destroys itself. Every frame it adds the unscaled frame time
 * to a rolling window of up to 1,800 samples with a running sum, and every half second it writes
 * current and average frame time and rate plus memory figures into any assigned labels. F11 shows
 * the canvas, turns the Unity profiler on and opens a fresh XProfiler.Latest.log after moving the
 * old one to XProfiler.Previous.log. While open, one log line is written per second and F7 to F10
 * run file-system import, export, purge and console clear; Hide turns the profiler off and closes
 * the log.
 */
using LorvoZa.Platforms.WinGDK;
using static LorvoZa.Platforms.WinGDK.XInterop;
using static LorvoZa.Platforms.WinGDK.XInterop.Kernel32;
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UI;
using Debug = LorvoZa.Platforms.WinGDK.XConsole;

namespace DefaultNamespace
{
    public class XOverlay : XSingleton<XOverlay>
    {
        [Header("Basic Functionality")]
        public Canvas m_Canvas;

        public Button m_CloseButton;
        public XConsoleOutput m_ConsoleOutput;
        private RectTransform m_CanvasRect;

        [Header("Performance Output")]
        public TMP_Text m_FrameDeltaLabel;

        public TMP_Text m_FrameRateLabel;
        public TMP_Text m_FrameAverageLabel;
        public TMP_Text m_MemoryUsageLabel;
        public TMP_Text m_GpuMemoryLabel;
        public TMP_Text m_ReservedMemoryLabel;
        public TMP_Text m_TotalReservedMemoryLabel;

        [Header("Versions")]
        public TMP_Text m_UnityVersionLabel;

        public TMP_Text m_GameVersionLabel;
        public TMP_Text m_StoreVersionLabel;
        public TMP_Text m_ReleaseVersionLabel;
        public TMP_Text m_GdkVersionLabel;
        public TMP_Text m_GameCommitLabel;
        public TMP_Text m_GdkPackageCommitLabel;

        /// <summary>
        /// Queue and running sum stay in step, so the average needs no loop: each sample is added
        /// to both, and the oldest is subtracted from the sum when the queue passes 1,800.
        /// </summary>
        private readonly Queue<float> _frameTimeQueue = new();
        private float _frameTimeSum;
        public bool Allowed { get; private set; }
        public bool Opened => m_Canvas.enabled;

        /// <summary>
        /// Equals 1024 × 1024; dividing the profiler's byte counts by it gives whole megabytes,
        /// with the fraction dropped.
        /// </summary>
        private const uint ONE_MEGABYTE = 1048576u;
        /// <summary>
        /// At 60 frames per second, 1,800 samples cover the last 30 seconds.
        /// </summary>
        private const uint MAX_FRAME_SAMPLES = 1800u;
        
        private string _profilerLogPathLatest;
        private string _profilerLogPathPrevious;
        private StreamWriter _profilerLogWriter;
        private float _profilerLogTimer;
        private const float PROFILER_LOG_INTERVAL = 1f;

        private float _fpsUpdateTimer;
        /// <summary>
        /// Reused for every query: created once in Initialize, then filled by reference on each
        /// call.
        /// </summary>
        private MEMORYSTATUSEX _kernel32MemoryStatus;
        /// <summary>
        /// Latched after the first failed interop call so memory is not queried again.
        /// </summary>
        private bool _kernel32MemoryInteropThrewException;
        private const float FPS_UPDATE_INTERVAL = 0.5f;

        protected override void Initialize()
        {
            Allowed = XPlatformService.Resources.RuntimeSettings.AllowOverlay;

            // Unregistering stops the static console list from growing when there is no overlay to
            // show it.
            if(!Allowed)
            {
                XConsoleOutput.Unregister();
                Destroy(gameObject);
                Destroy(this);
                return;
            }

            m_CloseButton.onClick.AddListener(Hide);

            m_ConsoleOutput.Initialize();

            // Starts hidden; Opened reads this flag, so performance is sampled but the profiler
            // log and hotkeys stay off until F11.
            m_Canvas.enabled = false;
            m_CanvasRect = m_Canvas.GetComponent<RectTransform>();

            DontDestroyOnLoad(gameObject);

            // Each version label falls back to Unknown when the build settings or the value itself
            // is missing or blank.
            m_ReleaseVersionLabel.text = XPlatformService.Resources.BuildSettings == null ? "Unknown" : XUtils.GetReleaseVersion(XPlatformService.Resources.BuildSettings);
            m_StoreVersionLabel.text = XPlatformService.Resources.BuildSettings == null ? "Unknown" : XUtils.GetStoreVersion(XPlatformService.Resources.BuildSettings);
            m_GameVersionLabel.text = string.IsNullOrWhiteSpace(Application.version) ? "Unknown" : Application.version;
            m_GdkVersionLabel.text = string.IsNullOrWhiteSpace(XPlatformService.Resources.BuildSettings?.GdkVersion) ? "Unknown" : XPlatformService.Resources.BuildSettings.GdkVersion;
            m_UnityVersionLabel.text = string.IsNullOrWhiteSpace(XPlatformService.Resources.BuildSettings?.UnityVersion) ? "Unknown" : XPlatformService.Resources.BuildSettings.UnityVersion;
            m_GameCommitLabel.text = string.IsNullOrWhiteSpace(XPlatformService.Resources.BuildSettings?.SourceControlRevision) ? "Unknown" : XPlatformService.Resources.BuildSettings.SourceControlRevision;
            m_GdkPackageCommitLabel.text = string.IsNullOrWhiteSpace(XPlatformService.Resources.BuildSettings?.PackageGitCommit) ? "Unknown" : XPlatformService.Resources.BuildSettings.PackageGitCommit;
            _kernel32MemoryStatus = MEMORYSTATUSEX.Create();
        }

        public void Update()
        {
            if (!Allowed) 
                return;

            // Sampling runs while hidden too, so the averages are already filled when the overlay
            // opens.
            CalculatePerformance();
            HandleVisibilityState();
            if (!Opened) return;
            HandleOverlayHotkeys();
        }

        private void HandleOverlayHotkeys()
        {
            if (Input.GetKeyDown(KeyCode.F10))
                Button_ClearConsoleOutput();
            if (Input.GetKeyDown(KeyCode.F9))
                Button_PurgeFileSystem();
            if (Input.GetKeyDown(KeyCode.F8))
                Button_ExportFileSystem();
            if (Input.GetKeyDown(KeyCode.F7))
                Button_ImportFileSystem();
        }

        private void HandleVisibilityState()
        {
            // F11 shows a closed overlay; otherwise F11 or Escape calls Hide, while Backspace does
            // so only when open, because && binds tighter than ||.
            if (Input.GetKeyDown(KeyCode.F11) && !Opened)
                Show();
            else if (Input.GetKeyDown(KeyCode.F11) || Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace) && Opened)
                Hide();
        }

        private void CalculatePerformance()
        {
            var deltaTime = Time.unscaledDeltaTime;
            var deltaMs = deltaTime * 1000f;
            // Example: 0.016 s gives 16.00 ms and 62.5 fps; a zero delta reports 0 instead of
            // dividing by zero.
            var currentFps = deltaTime > 0 ? 1f / deltaTime : 0f;

            _frameTimeQueue.Enqueue(deltaTime);
            _frameTimeSum += deltaTime;

            if (_frameTimeQueue.Count > MAX_FRAME_SAMPLES)
            {
                _frameTimeSum -= _frameTimeQueue.Dequeue();
            }

            if (Opened && _profilerLogWriter != null)
            {
                _profilerLogTimer += deltaTime;
                if (_profilerLogTimer >= PROFILER_LOG_INTERVAL)
                {
                    // Resetting to zero instead of subtracting the interval drops the overshoot,
                    // so entries land one second or slightly more apart.
                    _profilerLogTimer = 0f;
                    WriteProfilerLog(deltaMs, currentFps);
                }
            }

            _fpsUpdateTimer += deltaTime;
            if (_fpsUpdateTimer >= FPS_UPDATE_INTERVAL)
            {
                _fpsUpdateTimer = 0f;

                // The count is at least one here, since a sample was enqueued earlier in this
                // call.
                var avgDeltaTime = _frameTimeSum / _frameTimeQueue.Count;
                var avgDeltaMs = avgDeltaTime * 1000f;
                var avgFps = avgDeltaTime > 0 ? 1f / avgDeltaTime : 0f;

                var totalMemoryMb = Profiler.GetTotalAllocatedMemoryLong() / ONE_MEGABYTE;
                var totalReservedMb = Profiler.GetTotalReservedMemoryLong() / ONE_MEGABYTE;
                var graphicsMemoryMb = Profiler.GetAllocatedMemoryForGraphicsDriver() / ONE_MEGABYTE;
                // Zero when the interop call failed or has been switched off.
                var availablePhysicalMb = GetAvailablePhysicalMemoryBytes() / ONE_MEGABYTE;

                if (m_FrameDeltaLabel)
                    m_FrameDeltaLabel.text = $"{deltaMs:F2}";
                if (m_FrameRateLabel)
                    m_FrameRateLabel.text = $"{currentFps:F1}";
                if (m_FrameAverageLabel)
                    m_FrameAverageLabel.text = $"{avgDeltaMs:F2} / {avgFps:F1}";
                if (m_MemoryUsageLabel)
                    m_MemoryUsageLabel.text = totalMemoryMb > 0 ? $"{totalMemoryMb:F2} MB" : "Unknown";
                if (m_GpuMemoryLabel)
                    m_GpuMemoryLabel.text = graphicsMemoryMb > 0 ? $"{graphicsMemoryMb:F2} MB" : "Unknown";
                if (m_ReservedMemoryLabel)
                    m_ReservedMemoryLabel.text = totalReservedMb > 0 ? $"{totalReservedMb:F2} MB" : "Unknown";
                // This label receives available physical memory from the OS; any zero figure,
                // including one under a megabyte, shows Unknown.
                if (m_TotalReservedMemoryLabel)
                    m_TotalReservedMemoryLabel.text = availablePhysicalMb > 0 ? $"{availablePhysicalMb:F2} MB" : "Unknown";
            }
        }

        private void WriteProfilerLog(float deltaMs, float currentFps)
        {
            if (_profilerLogWriter == null)
                return;

            var totalMemoryMb = Profiler.GetTotalAllocatedMemoryLong() / ONE_MEGABYTE;
            var totalReservedMb = Profiler.GetTotalReservedMemoryLong() / ONE_MEGABYTE;
            var graphicsMemoryMb = Profiler.GetAllocatedMemoryForGraphicsDriver() / ONE_MEGABYTE;
            var availablePhysicalMb = GetAvailablePhysicalMemoryBytes() / ONE_MEGABYTE;

            var logEntry = $"[{DateTime.Now:HH:mm:ss}] FPS: {currentFps:F1} | Frame: {deltaMs:F2}ms | Memory: {totalMemoryMb:F2}MB | Reserved: {totalReservedMb:F2}MB | GPU: {graphicsMemoryMb:F2}MB | Total Available: {availablePhysicalMb:F2}MB";
            
            _profilerLogWriter.WriteLine(logEntry);
            // Flushing each entry puts it in the file without waiting for Hide to close the
            // writer.
            _profilerLogWriter.Flush();
        }

        public void Button_ExportFileSystem()
        {
            Debug.Log<XOverlay>("Exporting the xbox live file system to native windows-style files.");
            XFileSystem.Export();
        }

        public ulong GetAvailablePhysicalMemoryBytes()
        {
            // After one failed call this always reports zero without trying again.
            if (_kernel32MemoryInteropThrewException) return 0;

            var success = false;
            
            // TryRun returning false is treated as the call having thrown; the local function sets
            // success through the captured variable and fills the struct by reference.
            if (XInterop.TryRun(Call_ComputeMemoryStats, "GlobalMemoryStatusEx"))
            {
                // A call that completed but returned false also yields zero, without latching the
                // flag.
                if (!success) return 0;
                return _kernel32MemoryStatus.ullAvailPhys;
            }

            _kernel32MemoryInteropThrewException = true;
            
            Debug.LogError("The interop call for the collection of the total ram threw an exception. Stopping to call that method.");
            return 0;

            void Call_ComputeMemoryStats()
            {
                success = Kernel32.GlobalMemoryStatusEx(ref _kernel32MemoryStatus);
            }
        }

        public void Button_ImportFileSystem()
        {
            Debug.Log<XOverlay>("Importing windows-style save-system into the xbox live blob storage.");
            XFileSystem.Import();
        }

        public void Button_PurgeFileSystem()
        {
            Debug.Log<XOverlay>("Purging xbox live blob storage...");
            XFileSystem.Purge(true);
        }

        public void Button_ClearConsoleOutput()
        {
            XConsoleOutput.Clear();
            Debug.Log<XOverlay>("Cleared the console output.");
        }
        
        private void Show()
        {
            m_Canvas.enabled = true;
            // Rebuilds layout and canvases at once so the newly enabled canvas is laid out before
            // it is drawn.
            LayoutRebuilder.MarkLayoutForRebuild(m_CanvasRect);
            LayoutRebuilder.ForceRebuildLayoutImmediate(m_CanvasRect);
            Canvas.ForceUpdateCanvases();
            
            Profiler.enabled = true;
            
            var logDirectory = Path.Combine(Application.persistentDataPath, "WinGDK", "Logs");
            if (!Directory.Exists(logDirectory))
                Directory.CreateDirectory(logDirectory);
            
            _profilerLogPathLatest = Path.Combine(logDirectory, "XProfiler.Latest.log");
            _profilerLogPathPrevious = Path.Combine(logDirectory, "XProfiler.Previous.log");
            
            // File.Move fails when the destination exists, so the previous log is deleted first,
            // keeping exactly one older session.
            if (File.Exists(_profilerLogPathLatest))
            {
                if (File.Exists(_profilerLogPathPrevious))
                    File.Delete(_profilerLogPathPrevious);
                File.Move(_profilerLogPathLatest, _profilerLogPathPrevious);
            }
            
            // A writer that fails to open stays null, which CalculatePerformance and
            // WriteProfilerLog check, so the overlay still runs without a log.
            try
            {
                _profilerLogWriter = new StreamWriter(_profilerLogPathLatest, append: false);
                _profilerLogWriter.WriteLine($"XProfiler Log Started: {DateTime.Now}");
                _profilerLogWriter.WriteLine("=================================================");
                // Restarting the timer places the first entry one interval after opening.
                _profilerLogTimer = 0f;
            }
            catch (Exception ex)
            {
                Debug.Log<XOverlay>("Failed to create profiler log: " + ex.Message);
            }
        }

        private void Hide()
        {
            m_Canvas.enabled = false;
            Profiler.enabled = false;
            
            if (_profilerLogWriter != null)
            {
                _profilerLogWriter.WriteLine("=================================================");
                _profilerLogWriter.WriteLine($"XProfiler Log Ended: {DateTime.Now}");
                _profilerLogWriter.Close();
                _profilerLogWriter.Dispose();
                // Clearing the field stops per-second logging and lets the next Show open a new
                // file.
                _profilerLogWriter = null;
            }
        }
    }
}

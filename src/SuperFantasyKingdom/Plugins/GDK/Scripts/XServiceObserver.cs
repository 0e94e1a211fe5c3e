/*
 * Watches a named Windows service by running sc.exe query and reading its text output: RUNNING
 * maps to true, STOPPED to false, and anything else, a name containing a quote, a failed launch or
 * an exception, to null. Update polls at most once per interval, stores the result in
 * LastPollResult, and logs and raises ServiceStatusChanged only when it differs from the previous
 * result. Awake runs one poll straight away and, when the auto-disable option is set, disables the
 * component so Update stops polling after that.
 */
using System;
using System.Diagnostics;
using LorvoZa.Platforms.WinGDK;
using UnityEngine;
using Debug = LorvoZa.Platforms.WinGDK.XConsole;

namespace SuperFantasyKingdom.Plugins.GDK.Scripts
{
    public class XServiceObserver : MonoBehaviour
    {
        [Tooltip("The name of the service to query.")]
        public string m_TargetServiceName = "DiagTrack";
        [Tooltip("Polling interval in milliseconds when the service is enabled.")]
        public int m_PollingInterval = 1000;
        [Tooltip("Automatically disables the service when the game starts, but queries once on awake.")]
        public bool m_AutoDisableOnStart = true;
        /// <summary>
        /// Caches the interval as milliseconds paired with their TimeSpan, rebuilt whenever the
        /// inspector value changes.
        /// </summary>
        private (int, TimeSpan) _pollingInterval;
        public delegate void ServiceResultChangedHandler(bool? result);
        public event ServiceResultChangedHandler ServiceStatusChanged;

        public bool? LastPollResult { get; private set; }
        public DateTime? LastPollTime { get; private set; }
        private TimeSpan PollingInterval
        {
            get
            {
                var (intervalMs, timeSpan) = _pollingInterval;
                if (intervalMs == m_PollingInterval)
                    return timeSpan;
                // Example: after the value changes from 1000 to 250, the first read stores (250,
                // 0.25 s) and later reads return it without rebuilding.
                return (_pollingInterval = (m_PollingInterval, TimeSpan.FromMilliseconds(m_PollingInterval))).Item2;
            }
        }

        public void Awake()
        {
            // LastPollTime is still unset, so Update queries at once and records and reports the answer.
            Update();
            if (m_AutoDisableOnStart)
                enabled = false;
        }
        public void Update()
        {
            if (ShouldPoll())
            {
                bool? lastPollResult = LastPollResult;
                bool? result;
                LastPollResult = result = Poll(m_TargetServiceName);

                // Equal results, including null followed by null, end here silently, so a failing
                // first poll raises nothing, while null to true or true to false logs and fires
                // the event.
                if (lastPollResult == result)
                    return;
                
                Debug.Log<XServiceObserver>($"The {m_TargetServiceName} service status has changed. :: Previous: {lastPollResult} :: New: {result}");
                ServiceStatusChanged?.Invoke(result);
            }
        }

        private bool ShouldPoll()
        {
            if (LastPollTime is not {} lastPollTime)
                return true;

            var now = DateTime.Now;
            var diff = now - lastPollTime;
            var interval = PollingInterval;

            // Strictly greater: with 1000 ms, a poll made at time 0 allows the next only once more
            // than one second has passed.
            return diff > interval;
        }

        public bool? Poll(string serviceName)
        {
            try
            {
                // Stamped before any check, so failed polls still wait a full interval before the
                // next try.
                LastPollTime = DateTime.Now;

                // A double quote would end the quoted argument early, so such names are refused.
                if (serviceName != null && serviceName.IndexOf('"') >= 0)
                {
                    Debug.LogWarning<XServiceObserver>("Unable to query service status. Invalid service name.");
                    return null;
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = $"query \"{serviceName}\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = Process.Start(startInfo);
                if (process == null)
                {
                    Debug.LogWarning<XServiceObserver>("Unable to query service status. Process Creation Error.");
                    return null;
                }

                using var output = process.StandardOutput;
                // ReadToEnd returns once sc.exe closes its output, so the calling frame waits for
                // the query to finish.
                var text = output.ReadToEnd();
             
                // RUNNING is checked first, so output containing both words counts as running.
                if (text.Contains("RUNNING"))
                    return true;
                
                if (text.Contains("STOPPED"))
                    return false;
                
                // Output containing 1060 gets its own warning; the result is null either way.
                if (text.Contains("1060"))
                {
                    Debug.LogWarning<XServiceObserver>("Unable to query service status. Error 1060.");
                    return null;
                }
                
                Debug.LogWarning<XServiceObserver>("Unable to query service status. Unknown Error.");
                return null;
            }
            catch (Exception e)
            {
                Debug.LogWarning<XServiceObserver>($"Unable to query service status. An error occurred. :: {e.GetType().Name}: {e.Message}");
                return null;
            }
        }
    }
}

/*
 * Gathers log text published through XLog.Log into a static, lock-guarded list of lines and shows
 * it in a TextMeshPro label. OnLog colours level tags, splits the text into lines and drops the
 * oldest lines once their total passes 30,000 characters. Update copies the list under the same
 * lock and renders it inside a monospace tag. The subscription is made before the first scene
 * loads, so lines collect before any instance exists, and drawing waits until Awake has set the
 * instance and Initialize has run.
 */
using System;
using System.Collections.Generic;
using LorvoZa.Platforms.WinGDK;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Debug = UnityEngine.Debug;

namespace DefaultNamespace
{
    public class XConsoleOutput : MonoBehaviour
    {
        /// <summary>
        /// Budget in characters, where each line counts its length plus one for the newline that
        /// joins it to the next.
        /// </summary>
        private const int MaxCharacterLimit = 30_000;
        private static XConsoleOutput _instance;
        /// <summary>
        /// Static so it fills before any instance exists; it is also the lock object for every read
        /// and write.
        /// </summary>
        private static readonly List<string> _lines = new List<string>();
        private bool _initialized;
        public TMP_Text m_ConsoleOutput;
        public Button m_ClearButton;
     
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void RegisterEarly()
        {
            XLog.Log += OnLog;
            Clear();
        }

        public void Initialize()
        {
            if (m_ClearButton != null)
                m_ClearButton.onClick.AddListener(Clear);
            _initialized = true;
        }

        public static void Unregister()
        {
            XLog.Log -= OnLog;
            Clear();
        }

        public void Awake() => _instance = this;

        public static void Clear()
        {
            lock (_lines) _lines.Clear();
        }

        /// <summary>
        /// Runs on the log's thread; the list is changed under the lock that Update copies it under.
        /// </summary>
        private static void OnLog(object sender, string text)
        {
            ColorizeLogMessage(ref text);
            lock (_lines)
            {
                ProcessLogLines(text);
                TruncateLinesToLimit();
            }
        }

        public void Update()
        {
            if (_instance == null) return;
            if (!_initialized) return;

            string[] lines;
            lock (_lines) lines = _lines.ToArray();

            _instance.m_ConsoleOutput.text = $"<MSPACE=9>{string.Join("\n", lines)}</MSPACE>";
        }

        private static void ProcessLogLines(string text)
        {
            text = text.Replace("\r\n", "\n");
            // Trimming trailing newlines keeps a message that ends in one from adding an empty
            // line; an empty message still adds one empty line, since splitting an empty string
            // yields one element.
            text = text.TrimEnd('\n');
            _lines.AddRange(text.Split('\n'));
        }

        private static void ColorizeLogMessage(ref string text)
        {
            text = text.Replace("[WRN]", $"<COLOR=#d9bb26>[WRN]</COLOR>");
            text = text.Replace("[ERR]", $"<COLOR=#d92626>[ERR]</COLOR>");
            text = text.Replace("[UNK]", $"<COLOR=#d92626>[UNK]</COLOR>");
            text = text.Replace("[LOG]", $"<COLOR=#cccccc>[LOG]</COLOR>");
            // The dot stops at newlines, so on each line the greedy first group takes everything
            // before the last bracketed word token and wraps it in blue; lines without such a
            // token pass through unchanged.
            text = System.Text.RegularExpressions.Regex.Replace(text, @"(.*)(\[\w+\].*)", "<COLOR=#26a0d9>$1</COLOR>$2");
        }

        private static void TruncateLinesToLimit()
        {
            var total = 0;

            foreach (var line in _lines)
                total += line.Length + 1;

            // Example: lines totalling 30,050 counted characters lose a first line of 99
            // characters (100 counted), leaving 29,950, and the loop stops there.
            while (total > MaxCharacterLimit && _lines.Count > 0)
            {
                total -= _lines[0].Length + 1;
                _lines.RemoveAt(0);
            }
        }
    }
}

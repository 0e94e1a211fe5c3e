/*
 * Writes log lines to a file under Application.persistentDataPath/WinGDK/Logs from one background
 * thread, and can AES-encrypt each entry. Initialize reads the settings, rotates any previous file
 * through PrepareLogFile, opens an append stream and starts the worker. AppendLog splits text into
 * lines and queues them. ProcessLogQueue drains that queue, writes and flushes each entry, then
 * raises the Log event. AppendLogImmediate skips the queue and writes a timestamped critical line
 * straight to the stream. Shutdown completes the queue, waits briefly for the worker, then closes
 * the stream and the Aes instance.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK
{
    public static class XLog
    {
        /// <summary>
        /// Guards the shared Aes instance between EncryptText, which runs on the worker and on
        /// immediate writers, and its disposal in Shutdown.
        /// </summary>
        private static readonly object _encryptionLock = new object();
        /// <summary>
        /// Unbounded queue between AppendLog and the single consumer ProcessLogQueue;
        /// CompleteAdding in Shutdown ends the consumer's loop once the queue is drained.
        /// </summary>
        private static readonly BlockingCollection<string> _logQueue = new BlockingCollection<string>();
        /// <summary>
        /// Set only when file logging fully started, so it stays false after a failed Initialize or
        /// when file logging is disabled outside the Editor, and Shutdown then returns early.
        /// </summary>
        private static bool _initialized;
        private static FileStream _stream;
        private static Aes _aesInstance;
        /// <summary>
        /// UTF-8 bytes of the configured key string; Aes accepts only 16, 24 or 32 bytes, so the
        /// string's UTF-8 length must be one of these.
        /// </summary>
        private static byte[] _encryptionKey;
        private static byte[] _initVector;
        private static Thread _workerThread;
        private static string _logFilePath;
        private static bool _loggingToFile;
        private static bool _disposed;
        private static bool _keepPreviousFiles;
        private static bool _encryptionEnabled;

        /// <summary>
        /// True only when both key and IV strings were non-blank and EncryptContent was set outside
        /// the Editor.
        /// </summary>
        private static bool IsEncryptionEnabled => _encryptionKey != null && _initVector != null && _encryptionEnabled;

        public static event EventHandler<string> Log;

        public static void Initialize(IRuntimeSettings settings)
        {
            try
            {
                if (Application.isEditor && _initialized)
                {
                    // If the application is an Editor version, the application might ask for multiple
                    // initialization because of how unity react to Domain Reload or other Configuration Editor Settings
                    // when starting a new game session, playback etc.
                    XConsole.Log(typeof(XLog), "New unity cycle started.");
                    return;
                }

                // Outside the Editor a second call throws, but the catch below reports it through
                // Debug.LogError instead of propagating it.
                if (_initialized)
                {
                    throw new InvalidOperationException("The XLog service is already initialized.");
                }


                // A blank or whitespace string leaves the key or IV null, which turns encryption
                // off through IsEncryptionEnabled even when EncryptContent is set.
                _encryptionKey = string.IsNullOrWhiteSpace(settings.EncryptionKey) ? null : Encoding.UTF8.GetBytes(settings.EncryptionKey);
                _initVector = string.IsNullOrWhiteSpace(settings.InitializationVector) ? null : Encoding.UTF8.GetBytes(settings.InitializationVector);

                // In the Editor, file logging is forced on while keeping old files and encryption
                // are forced off, so Editor logs stay plain text in one Latest/Previous pair.
                _loggingToFile = settings.LoggingToFile || Application.isEditor;
                _keepPreviousFiles = settings.KeepPreviousLogs && !Application.isEditor;
                _encryptionEnabled = settings.EncryptContent && !Application.isEditor;

                if (!Application.isEditor)
                {
                    // Shutdown sets _disposed on its first run, so the quitting, process-exit and
                    // unhandled-exception hooks can all call it and only the first call does any
                    // work.
                    Application.quitting += Shutdown;
                }

                AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown();
                AppDomain.CurrentDomain.UnhandledException += (_, _) => Shutdown();

                // Returns before a stream is opened or the worker started, so nothing is written
                // to disk.
                if (!Application.isEditor && !_loggingToFile)
                {
                    XConsole.Log(typeof(XLog), "Logging to file is disabled.");
                    return;
                }

                string logStorageDir = Path.Combine(Application.persistentDataPath, "WinGDK", "Logs");

                if (!Directory.Exists(logStorageDir))
                {
                    Directory.CreateDirectory(logStorageDir);
                }

                // The Editor and the player use separate file names, so an Editor session never
                // rotates the player's log.
                _logFilePath = Path.Combine(logStorageDir, Application.isEditor ? "XEditorLog.Latest.log" : "XLog.Latest.log");
                // Must run before the FileStream opens: it moves the existing Latest file aside
                // and leaves an empty one in its place.
                PrepareLogFile(_logFilePath, logStorageDir);

                XConsole.Log(typeof(XLog), "Start logging to '{0}' :: Encryption {1}", _logFilePath, IsEncryptionEnabled ? "enabled" : "disabled");
                // FileShare.Read lets other processes read the log while it is being written.
                _stream = new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);

                if (IsEncryptionEnabled)
                {
                    _aesInstance = Aes.Create();
                    _aesInstance.Key = _encryptionKey;
                    _aesInstance.IV = _initVector;
                }

                // A background thread does not keep the process alive; Shutdown joins it so
                // remaining entries can drain.
                _workerThread = new Thread(ProcessLogQueue) { IsBackground = true, Name = "XLogging_Worker" };
                _workerThread.Start();
                _initialized = true;
            }
            catch (Exception ex)
            {
                // A key or IV of the wrong length throws after the file is opened; close it again.
                _stream?.Dispose();
                UnityEngine.Debug.LogError($"Failed to initialize XLog: {ex}");
            }
        }

        private static void ProcessLogQueue()
        {
            // Blocks while the queue is empty and ends only after CompleteAdding, once every
            // queued entry has been taken.
            foreach (string entry in _logQueue.GetConsumingEnumerable())
            {
                try
                {
                    // Despite its name, this holds plain UTF-8 bytes when encryption is off.
                    byte[] encryptedData = EncryptText(entry + Environment.NewLine);
                    string eventData;

                    if (IsEncryptionEnabled)
                    {
                        // Encode to Base64 and use a unique delimiter
                        string encryptedBase64 = Convert.ToBase64String(encryptedData) + ".";
                        byte[] encryptedEntryBytes = Encoding.UTF8.GetBytes(encryptedBase64);
                        // Each entry is its own ciphertext, so the file becomes a run of Base64
                        // blocks, each ending in '.', which DecryptFile splits on; '.' never
                        // appears in Base64 output.
                        _stream.Write(encryptedEntryBytes, 0, encryptedEntryBytes.Length);
                        eventData = encryptedBase64;
                    }
                    else
                    {
                        _stream.Write(encryptedData, 0, encryptedData.Length);
                        eventData = Encoding.UTF8.GetString(encryptedData);
                    }

                    // Flushing after every entry keeps the file current if the process ends
                    // abruptly.
                    _stream.Flush();
                    // Subscribers get the Base64 text when encrypted, otherwise the line including
                    // its newline.
                    InvokeLogEvent(eventData);
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogError($"Failed to write log entry: {ex}");
                }
            }
        }

        private static void InvokeLogEvent(string eventData)
        {
            try
            {
                // Runs on the worker thread with a null sender; an exception from a subscriber is
                // logged and does not stop the worker loop.
                Log?.Invoke(null, eventData);
            }
            catch (Exception ex)
            {
                XConsole.LogException(ex);
            }
        }

        public static void Shutdown()
        {
            if (!_initialized) return;
            if (_disposed) return;

            _disposed = true;
            // The consumer still drains entries already queued; AppendLog sees IsCompleted and
            // drops any later text.
            _logQueue.CompleteAdding();

            // Waits at most two seconds; entries still queued after that may not reach the file
            // before the stream is closed below.
            if (_workerThread?.Join(TimeSpan.FromSeconds(2)) == false)
            {
                UnityEngine.Debug.LogWarning("XLog worker thread did not finish within timeout");
            }

            try
            {
                _stream?.Flush();
                _stream?.Dispose();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"Error during final flush: {ex}");
            }

            // Taking the lock keeps the Aes instance from being disposed while EncryptText is
            // encrypting.
            lock (_encryptionLock)
            {
                _aesInstance?.Dispose();
            }
        }

        private static byte[] EncryptText(string text)
        {
            if (!IsEncryptionEnabled)
            {
                return Encoding.UTF8.GetBytes(text);
            }

            lock (_encryptionLock)
            {
                // A new encryptor is made for each entry from the same key and IV, so every entry
                // is a complete ciphertext that can be decrypted on its own.
                var encryptor = _aesInstance.CreateEncryptor();

                using (MemoryStream ms = new MemoryStream())
                {
                    // Disposing the writer and CryptoStream flushes the final padded block into
                    // ms; ToArray is read only after that, or the last block would be missing.
                    using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    using (StreamWriter sw = new StreamWriter(cs))
                    {
                        sw.Write(text);
                    }

                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Decrypts a file written with encryption: each "."-delimited Base64 entry is its own
        /// ciphertext, and the decrypted entries are joined in order.
        /// </summary>
        public static string DecryptFile(string filePath, byte[] key, byte[] iv)
        {
            // RemoveEmptyEntries drops the empty piece after the final entry's trailing '.'.
            var encryptedData = File.ReadAllText(filePath).Split('.', StringSplitOptions.RemoveEmptyEntries);
            // Text such as block1.block2. gives two Base64 strings, each decrypted with the same
            // key and IV and joined in order; a piece that is not valid Base64 throws
            // FormatException.
            return string.Concat(Array.ConvertAll(encryptedData, entry => DecryptBytes(Convert.FromBase64String(entry), key, iv)));
        }

        private static string DecryptBytes(byte[] encryptedData, byte[] key, byte[] iv)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;

                var decryptor = aes.CreateDecryptor();

                using (MemoryStream ms = new MemoryStream(encryptedData))
                using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (StreamReader reader = new StreamReader(cs))
                {
                    // StreamReader's default UTF-8 decoding matches the StreamWriter used by
                    // EncryptText.
                    return reader.ReadToEnd();
                }
            }
        }

        public static void AppendLog(string text)
        {
            // In the Editor, text sent before Initialize or after Shutdown is dropped; in a player
            // it is still queued until the queue is completed.
            if (Application.isEditor && !_initialized) return;

            if (Application.isEditor && _disposed)
            {
                return;
            }

            if (_logQueue.IsCompleted)
            {
                return;
            }

            // Splits on both CRLF and bare LF so each queued entry is one line; with
            // StringSplitOptions.None, "a\n\nb" gives three entries, one of them empty.
            string[] lines = text.Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.None);

            foreach (var line in lines)
            {
                _logQueue.Add(line);
            }
        }

        public static void AppendLogImmediate(string text)
        {
            if (Application.isEditor && !_initialized) return;

            if (Application.isEditor && (_disposed || !_loggingToFile))
            {
                return;
            }

            try
            {
                // Only this path adds a timestamp and the [CRITICAL] tag; queued entries are
                // written exactly as given.
                string logLine = $"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff} - [CRITICAL] {text}{Environment.NewLine}";
                // Writes on the calling thread, so this line can reach the file ahead of entries
                // still waiting in the queue.
                var encryptedData = EncryptText(logLine);

                if (IsEncryptionEnabled)
                {
                    // Uses the same '.'-terminated Base64 framing as the worker, so DecryptFile
                    // reads both kinds of entry.
                    string encryptedBase64 = Convert.ToBase64String(encryptedData) + ".";
                    byte[] entryBytes = Encoding.UTF8.GetBytes(encryptedBase64);
                    _stream.Write(entryBytes, 0, entryBytes.Length);
                }
                else
                {
                    _stream.Write(encryptedData, 0, encryptedData.Length);
                }

                _stream.Flush();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"Critical log write failed: {ex}");
            }
        }

        public static bool OpenLogFile(string filename)
        {
            // Looks for the name in the same Logs folder that Initialize writes to; GetFullPath
            // normalises the path before the existence check.
            string filepath = Path.Combine(Application.persistentDataPath, "WinGDK", "Logs", filename);
            var file = new FileInfo(Path.GetFullPath(filepath));

            if (!file.Exists)
            {
                XConsole.LogError("Unable to find the logfile at {0}.", filepath);
                return false;
            }

            Process.Start(file.FullName);
            return true;
        }

        private static void PrepareLogFile(string logFile, string logDir)
        {
            // There is nothing to rotate when no Latest file exists yet.
            if (!File.Exists(logFile)) return;

            string previousLogfile = Path.Combine(logDir, Application.isEditor ? "XEditorLog.Previous.log" : "XLog.Previous.log");

            // With KeepPreviousLogs the old file is renamed after its creation time in
            // yyyy-MM-dd_HH-mm-ss form; otherwise it replaces the single Previous file.
            previousLogfile = _keepPreviousFiles
                ? Path.Combine(logDir, $"{File.GetCreationTime(logFile):yyyy-MM-dd_HH-mm-ss}.log")
                : previousLogfile;

            if (!_keepPreviousFiles && File.Exists(previousLogfile))
            {
                File.Delete(previousLogfile);
            }

            // The move runs only when the target name is free; in single-Previous mode the delete
            // above makes sure of that.
            if (!File.Exists(previousLogfile))
            {
                File.Move(logFile, previousLogfile);
            }

            // Creates or empties the Latest file, which the append stream then opens.
            File.WriteAllText(logFile, string.Empty);
        }
    }
}

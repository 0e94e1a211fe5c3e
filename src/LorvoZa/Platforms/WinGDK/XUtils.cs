using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Static helpers for text casing, JSON output, store version strings and registry reads;
    /// regexes are built lazily on first use.
    /// </summary>
    public static class XUtils
    {
        /// <summary>
        /// The regex caches are not locked, so two threads can each build one and the later
        /// assignment wins, which is harmless.
        /// </summary>
        private static Regex _alphanumericRegex;
        public const string REGEX_ALPHANUMERIC = "^[a-zA-Z0-9]+$";

        private static Regex _sessionNameRegex;
        public const string REGEX_SESSION_NAME = "^[a-zA-Z0-9\\-_]{0,100}$";

        private static Regex _inviteUriRegex;
        public const string REGEX_INVITE_URI = "handle=([\\w-]+)&?";

        /// <summary>
        /// Each of the first three parts accepts 0 to 65535 with no leading zeros, and the fourth
        /// part must be exactly 0.
        /// </summary>
        private static Regex _mgcVersionRegex;
        /*
        XSTS Title Submission Requirements: Version – Version the app must be greater than previous approved versions in the
        Microsoft Store. To automate this we recommend using the 2019.1.1606.0 format, where the first
        4 numbers are only permitted to be 0-65535 each. The last number must end in .0 and the first
        3 may be any number and are recommended to map to an internal versioning scheme.
        */
        public const string REGEX_MGC_VERSION = "^(0|[1-9][0-9]{0,3}|[1-5][0-9]{4}|6[0-4][0-9]{3}|65[0-4][0-9]{2}|655[0-2][0-9]|6553[0-5])(\\.(0|[1-9][0-9]{0,3}|[1-5][0-9]{4}|6[0-4][0-9]{3}|65[0-4][0-9]{2}|655[0-2][0-9]|6553[0-5])){2}\\.0$";

        #region Extensions
        /// <summary>
        /// A null value stays null; maxLength must not be negative when the string is longer, or
        /// Substring throws.
        /// </summary>
        public static string Truncate(this string value, int maxLength) {
            if (value == null) { return null; }
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        /// <summary>
        /// Inserts a space before each digit run and each word start, so "MyHTTPServer2" becomes
        /// "My HTTP Server 2".
        /// </summary>
        public static string SanitizePascalCaseToNormalText(in string original) {
            if (string.IsNullOrEmpty(original)) {
                return original;
            }

            var sanitized = string.Empty;

            for (int i = 0; i < original.Length; i++) {
                // Check for numbers (000 vs. 0, where number follows a non-number)
                // Check for capital letters (AAA, SAMO) - where character is upper and preceding is not upper, or preceding is upper and next is lower
                if (i > 0 && ((char.IsDigit(original[i]) && !char.IsDigit(original[i-1])) || (char.IsUpper(original[i]) && (!char.IsUpper(original[i - 1]) || (i + 1 < original.Length && char.IsUpper(original[i - 1]) && (char.IsLower(original[i + 1]))))))) {
                    sanitized += " ";
                }
                sanitized += original[i].ToString();
            }

            return sanitized;
        }

        /// <summary>
        /// Separators are dropped and the letter after each one is upper-cased, so "hello
        /// big-world" becomes "HelloBigWorld"; the other letters keep their case.
        /// </summary>
        public static string SanitizeNormalToPascalCase(in string original) {
            if (string.IsNullOrEmpty(original)) {
                return original;
            }

            var sanitized = string.Empty;
            var isFirstLetter = true;
            foreach (var c in original) {
                if (char.IsWhiteSpace(c) || c == '_' || c == '-') {
                    isFirstLetter = true;
                } else if (isFirstLetter) {
                    sanitized += char.ToUpper(c).ToString();
                    isFirstLetter = false;
                } else {
                    sanitized += c.ToString();
                }
            }
            return sanitized;
        }

        /// <summary>
        /// Example: "my HTTP server" becomes "MyHTTPServer" and then "myHTTPServer".
        /// </summary>
        public static string SanitizeNormalToCamelCase(in string original) {
            if (string.IsNullOrEmpty(original)) {
                return original;
            }
            var sanitized = SanitizeNormalToPascalCase(original);
            return SanitizePascalToCamelCase(in sanitized);
        }

        public static string SanitizeCamelToPascalCase(in string original) {
            if (string.IsNullOrEmpty(original)) {
                return original;
            }

            if (char.IsUpper(original[0])) {
                return original;
            }

            return char.ToUpper(original[0]) + original.Substring(1);
        }

        /// <summary>
        /// Lowers the leading run of capitals but leaves the last one when it starts a word, so
        /// "HTTPServer" becomes "httpServer" and "ABC" becomes "abc".
        /// </summary>
        public static string SanitizePascalToCamelCase(in string original) {
            if (string.IsNullOrEmpty(original)) {
                return original;
            }
            if (!char.IsUpper(original[0])) { return original; }

            var sanitized = original.ToCharArray();

            for(int i = 0; i < sanitized.Length; i++) {
                if (i > 0 && (!char.IsUpper(sanitized[i]) || i + 1 < sanitized.Length && char.IsLower(sanitized[i + 1]))) {
                    break;
                }
                sanitized[i] = char.ToLower(sanitized[i]);
            }
            return new string(sanitized);
        }

        /// <summary>
        /// Never throws; on failure it logs and returns a placeholder text, so the result must not
        /// be parsed as JSON.
        /// </summary>
        public static string TryJsonSerialize([CanBeNull] this object obj, Formatting formatting = Formatting.None) {
            try {
                return JsonConvert.SerializeObject(obj, formatting);
            } catch (Exception ex) {
                XConsole.LogWarning(typeof(XUtils), "Unable to serialize the object to JSON. :: {0}", ex);
                return "< Error: Unable to serialize to JSON. Check logs. >";
            }
        }

        /// <summary>
        /// An explicit PackageVersion wins and is validated; otherwise a date-based version is
        /// built from the current local date.
        /// </summary>
        public static string GetStoreVersion(this IBuildSettings settings) {
            if(!string.IsNullOrWhiteSpace(settings.PackageVersion)) {
                // Ensure msixvc packageversion ends with .0
                if (!settings.PackageVersion.Trim().EndsWith(".0")) {
                    throw new InvalidDataException("The desired msixvc package version must end with .0, because the Microsoft Store reserves the last digit for the final package version.");
                }

                // check the packageversion is in the correct format
                if (!Regex_MgcVersion.IsMatch(settings.PackageVersion)) {
                    throw new InvalidDataException($"The desired msixvc package version is not in the correct format. :: {REGEX_MGC_VERSION}");
                }

                return settings.PackageVersion;
            }

            // Error out if the Build Number exceeds our char length...
            // The build number is 2 chars (99), so if a millisecond level system for build is in place, it will exceed 99 too quickly for a day. 
			// This is ok, as QARounds endure for weeks, even months.
			// The intention is to handle builds within a day of one another, in which even back to back, quick builds, we should not exceed the second index by the end of that day.
            if(settings.BuildNumber.ToString().Length > 2) {
                throw new InvalidDataException("Building index cannot be greater than 99. The GDK version is automatically generated based on the Building Index. i.e. YYYY.M.DDBB.0, where BB is the build index.");
            } else {
                string year = DateTime.Now.Year.ToString("0000");
                // The two-digit slot is filled from BuildNumber; for 2024-03-07 and BuildNumber 5
                // the result is "2024.3.705.0".
                string buildNumber = settings.BuildNumber.ToString("00");
                int day = DateTime.Now.Day;
                int month = DateTime.Now.Month;

                return $"{year}.{month}.{day}{buildNumber}.0";
            }
        }

        public static string GetReleaseVersion(this IBuildSettings settings) {
            return $"{settings.Release}.{settings.Submission}.{settings.QARound}.{settings.BuildNumber}";
        }

        #region Regex
        public static Regex Regex_Alphanumeric => _alphanumericRegex ?? (_alphanumericRegex = new Regex(REGEX_ALPHANUMERIC));

        public static Regex Regex_SessionName => _sessionNameRegex ?? (_sessionNameRegex = new Regex(REGEX_SESSION_NAME));

        public static Regex Regex_InviteUri => _inviteUriRegex ?? (_inviteUriRegex = new Regex(REGEX_INVITE_URI));

        public static Regex Regex_MgcVersion => _mgcVersionRegex ?? (_mgcVersionRegex = new Regex(REGEX_MGC_VERSION));
        #endregion
        #endregion

        #region Registry
        /// <summary>
        /// Returns the value's text, or an empty string when the key or value is missing or any
        /// step fails.
        /// </summary>
        public static string GetRegKey(uint inHive, string inKeyName, string inPropertyName) {
            IntPtr hkey = IntPtr.Zero;
            uint status = 0;
            try {

                // The key handle is opened here and is always closed in the finally block below,
                // so every path must exit through that block.
                status = XInterop.Advapi32.RegOpenKeyEx(new IntPtr(unchecked((int) inHive)), inKeyName, 0, (uint) XInterop.Advapi32.RegSAM.QUERY64, out hkey);
                switch (status) {
                    case XInterop.ERROR_FILE_NOT_FOUND:
                        break;
                    case XInterop.ERROR_SUCCESS:
                        uint dataType = 0;
                        // The buffer holds 1024 characters; dataLen is passed to RegQueryValueEx
                        // as the buffer size, and a longer value gives a non-success status.
                        uint dataLen = 1024u;
                        StringBuilder outBuffer = new StringBuilder(1024);

                        status = XInterop.Advapi32.RegQueryValueEx(hkey, inPropertyName, 0, ref dataType, outBuffer, ref dataLen);
                        switch (status) {
                            case XInterop.ERROR_FILE_NOT_FOUND:
                                break;
                            case XInterop.ERROR_SUCCESS:
                                return outBuffer.ToString();
                            default:
                                XConsole.LogWarning(typeof(XUtils), "QueryKey failed " + status + ": " + FormatMessage(status));
                                break;
                        }
                        break;
                    default:
                        // Status 3 is skipped along with file-not-found, so a missing path is also
                        // not logged.
                        if (status != XInterop.ERROR_PATH_NOT_FOUND) {
                            XConsole.LogWarning(typeof(XUtils), $"OpenKey (Query) failed {status}: {FormatMessage(status)}");
                        }
                        break;
                }
                return string.Empty;

            }catch (Exception e) {
                XConsole.LogWarning(typeof(XUtils), $"Failed to get key: {e.Message}");
            } finally {
                if (hkey != IntPtr.Zero) {
                    status = XInterop.Advapi32.RegCloseKey(hkey);
                    if (status != XInterop.ERROR_SUCCESS) {
                        XConsole.LogWarning(typeof(XUtils), "CloseKey (Query) failed " + status + ": " + FormatMessage(status));
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Turns a Win32 error code into the system message text; returns an empty string when the
        /// lookup fails.
        /// </summary>
        private static string FormatMessage(uint dwMessageId) {
            StringBuilder errorBuffer = new StringBuilder(1024);
            XInterop.TryRun(() => XInterop.Kernel32.FormatMessage(XInterop.Kernel32.FORMAT_MESSAGE_FROM_SYSTEM, 0, dwMessageId, 0, errorBuffer, 1024u, 0), "FormatMessage");

            return errorBuffer.ToString();
        }
        #endregion
    }
}

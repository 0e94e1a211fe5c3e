/*
 * Declares Win32 P/Invoke entry points from kernel32 and advapi32 for system error text, memory
 * status and registry key access, along with the flag and error constants they use. TryRun wraps
 * any call so that an exception is logged under the given method name and turned into a false
 * result instead of propagating.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using JetBrains.Annotations;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    ///     A utility class used for facilitating interactions with unmanaged Windows API types when interacting with
    ///     UWP/GDK.
    /// </summary>
    public static class XInterop
    {
        /// <summary>
        /// Win32 status codes; the registry functions below return these as unsigned values, and
        /// ERROR_SUCCESS means the call worked.
        /// </summary>
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_FILE_NOT_FOUND = 0x2;
        public const int ERROR_PATH_NOT_FOUND = 0x3;

        /// <summary>
        /// Returns true only when method completes without throwing; any exception is logged with
        /// methodName and swallowed, so callers must check the result.
        /// </summary>
        public static bool TryRun(Action method, string methodName)
        {
            try
            {
                method();
                return true;
            }
            catch (Exception e)
            {
                XConsole.LogException(typeof(XInterop), $"Unable to run the method {methodName}.", e);
                return false;
            }
        }

        public static class Kernel32
        {
            /// <summary>
            /// Tells FormatMessage to look dwMessageId up in the system message table, in which
            /// case lpSource is not read.
            /// </summary>
            public const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

            [DllImport("Kernel32.dll", EntryPoint = "FormatMessage")]
            public static extern uint FormatMessage(
                uint dwFlags,
                uint lpSource,
                uint dwMessageId,
                uint dwLanguageId,
                StringBuilder lpBuffer,
                uint nSize,
                uint arguments);

            [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            public struct MEMORYSTATUSEX
            {
                public uint dwLength;
                public uint dwMemoryLoad;

                public ulong ullTotalPhys;
                public ulong ullAvailPhys;
                public ulong ullTotalPageFile;
                public ulong ullAvailPageFile;
                public ulong ullTotalVirtual;
                public ulong ullAvailVirtual;
                public ulong ullAvailExtendedVirtual;

                /// <summary>
                /// GlobalMemoryStatusEx requires dwLength to hold the struct's marshalled size
                /// before the call, so instances should be built through Create rather than default
                /// construction; the call fills in every other field.
                /// </summary>
                public static MEMORYSTATUSEX Create()
                {
                    return new MEMORYSTATUSEX
                    {
                        dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX))
                    };
                }
            }
        }

        public static class Advapi32
        {
            /// <summary>
            /// QUERY64 combines read access to values with the flag that selects the 64-bit
            /// registry view, so a 32-bit process reads the same keys a 64-bit one would.
            /// </summary>
            [Flags]
            public enum RegSAM : uint
            {
                QUERY_VALUE = 0x0001,
                WOW64_64KEY = 0x0100,
                QUERY64 = QUERY_VALUE | WOW64_64KEY
            }

            /// <summary>
            /// The key's 32-bit value; as a handle it is sign-extended to the width of a pointer.
            /// </summary>
            public const UInt32 HKEY_LOCAL_MACHINE = 0x80000002;

            [DllImport("Advapi32.dll", EntryPoint = "RegCloseKey")]
            public static extern UInt32 RegCloseKey(IntPtr hKey);

            [DllImport("Advapi32.dll", EntryPoint = "RegCreateKeyEx")]
            public static extern UInt32 RegCreateKeyEx(
                IntPtr hKey,
                String lpSubKey,
                UInt32 reserved,
                String lpClass,
                UInt32 dwOptions,
                UInt32 samDesired,
                UInt32 lpSecurityAttributes,
                out IntPtr phkResult,
                out UInt32 lpdwDisposition);

            /// <summary>
            /// On success phkResult holds an open key that must be released with RegCloseKey; the
            /// return value is compared against ERROR_SUCCESS.
            /// </summary>
            [DllImport("Advapi32.dll", EntryPoint = "RegOpenKeyEx")]
            public static extern UInt32 RegOpenKeyEx(
                IntPtr hKey,
                String lpSubKey,
                UInt32 ulOptions,
                UInt32 samDesired,
                out IntPtr phkResult);

            /// <summary>
            /// lpcbData is both input and output: it carries the buffer size in bytes on entry and
            /// the number of bytes written on return, while lpType receives the stored value's
            /// type.
            /// </summary>
            [DllImport("Advapi32.dll", EntryPoint = "RegQueryValueEx")]
            public static extern uint RegQueryValueEx(
                IntPtr hKey,
                String lpValueName,
                UInt32 lpReserved,
                ref UInt32 lpType,
                StringBuilder lpData,
                ref UInt32 lpcbData);
        }
    }
}

// Stand-in for the parts of the Epic Online Services C# SDK that the package's Epic.OnlineServices files use
// and do not hold: Result (AndroidBindings.EOS_Initialize's return), ProductUserId and Utf8String (fields of
// the achievement option structs), Achievements.UnlockedAchievementInternal (read by UnlockedAchievement.Set)
// and Platform.AndroidInitializeOptionsInternal (passed by ref to EOS_Initialize).
// Written from those uses only. No native SDK is behind it: EOS_Initialize is declared but never called.

using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices
{
    /// <summary>Result code of an SDK call.</summary>
    public enum Result
    {
        Success = 0,
    }

    /// <summary>Handle of a product user.</summary>
    public sealed class ProductUserId
    {
        public ProductUserId(IntPtr innerHandle) { InnerHandle = innerHandle; }

        public IntPtr InnerHandle { get; }
    }

    /// <summary>A string as the SDK passes it (UTF-8 on the native side).</summary>
    public sealed class Utf8String
    {
        private readonly string _value;

        public Utf8String(string value) { _value = value; }

        public override string ToString() => _value;

        public static implicit operator Utf8String(string value) => value == null ? null : new Utf8String(value);

        public static implicit operator string(Utf8String value) => value?._value;
    }
}

namespace Epic.OnlineServices.Achievements
{
    /// <summary>The SDK-side form of an unlocked achievement, copied by UnlockedAchievement.Set.</summary>
    public struct UnlockedAchievementInternal
    {
        public Utf8String AchievementId { get; set; }

        public DateTimeOffset? UnlockTime { get; set; }
    }
}

namespace Epic.OnlineServices.Platform
{
    /// <summary>The native options block passed to EOS_Initialize; no member is read by the package.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AndroidInitializeOptionsInternal
    {
    }
}

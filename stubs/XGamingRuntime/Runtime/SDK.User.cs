// Stand-in for the Xbox PC runtime (GDK): not the real runtime. Users: sign-in, identity, gamertags,
// age group, privileges and the gamer picture, answered from the users in the stand-in's settings file.
namespace Unity.XGamingRuntime
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading;

    public enum XUserAddOptions : uint
    {
        None = 0,
        AddDefaultUserSilently = 1,
        AllowGuests = 2,
        AddDefaultUserAllowingUI = 4,
    }

    public enum XUserAgeGroup : uint
    {
        Unknown = 0,
        Child = 1,
        Teen = 2,
        Adult = 3,
    }

    public enum XUserGamertagComponent : uint
    {
        Classic = 0,
        Modern = 1,
        ModernSuffix = 2,
        UniqueModern = 3,
    }

    public enum XUserGamerPictureSize : uint
    {
        Small = 0,      // 64 x 64
        Medium = 1,     // 208 x 208
        Large = 2,      // 424 x 424
        ExtraLarge = 3, // 1080 x 1080
    }

    [Flags]
    public enum XUserPrivilegeOptions : uint
    {
        None = 0,
        AllUsers = 1,
    }

    public enum XUserPrivilegeDenyReason : uint
    {
        None = 0,
        PurchaseRequired = 1,
        Restricted = 2,
        Banned = 3,
        Unknown = 0xFFFFFFFF,
    }

    public enum XUserPrivilege : uint
    {
        CrossPlay = 185,
        Clubs = 188,
        Sessions = 189,
        Broadcast = 190,
        ManageProfilePrivacy = 196,
        GameDvr = 198,
        MultiplayerParties = 203,
        CloudManageSession = 207,
        CloudJoinSession = 208,
        CloudSavedGames = 209,
        SocialNetworkSharing = 220,
        UserGeneratedContent = 247,
        Communications = 252,
        Multiplayer = 254,
        AddFriends = 255,
    }

    /// <summary>The device-local id of a signed-in user.</summary>
    public sealed class XUserLocalId
    {
        public ulong Value;

        public override string ToString() => Value.ToString();
    }

    public delegate void XUserAddCompleted(int hresult, XUserHandle userHandle);

    public delegate void XUserResolveIssueWithUiCompleted(int hresult);

    public delegate void XUserResolvePrivilegeWithUiCompleted(int hresult);

    public delegate void XUserGetGamerPictureCompleted(int hresult, byte[] buffer);

    public sealed partial class XUserHandle
    {
        private static long _nextHandle;
        private IntPtr _handle;

        /// <summary>The handle's value, distinct for each handle the stand-in gives out.</summary>
        public IntPtr Handle
        {
            get
            {
                if (_handle == IntPtr.Zero) _handle = new IntPtr(0x1000 + Interlocked.Increment(ref _nextHandle));
                return _handle;
            }
        }

        public bool IsInvalid => User == null;

        /// <summary>Nothing closes a user handle in the stand-in; kept for the callers that check it.</summary>
        public bool IsClosed { get; internal set; }

        public override string ToString() => $"0x{Handle.ToInt64():x}";
    }

    public static partial class SDK
    {
        /// <summary>
        /// Signs in the settings' signed-in user: silently with AddDefaultUserSilently, else as if the player picked
        /// that account on the sign-in screen. With no signed-in user the silent add fails with
        /// E_GAMEUSER_NO_DEFAULT_USER and the screen is closed without a pick (E_ABORT).
        /// </summary>
        public static int XUserAddAsync(XUserAddOptions options, XUserAddCompleted completionRoutine)
        {
            if (completionRoutine == null) return HR.E_INVALIDARG;
            if (!RuntimeInitialized) return HR.E_GAMERUNTIME_NOT_INITIALIZED;

            var user = XboxHost.SignedInUser;
            // The options matter only when the settings have no signed-in user; the real runtime
            // shows its account picker for AddDefaultUserAllowingUI, while this stub never shows
            // any screen and never adds a second or guest account.
            var hr = user != null ? HR.S_OK
                : (options & XUserAddOptions.AddDefaultUserSilently) != 0 ? HR.E_GAMEUSER_NO_DEFAULT_USER
                : HR.E_ABORT;

            var handle = hr == HR.S_OK ? new XUserHandle(user) : null;
            XboxHost.Complete(() => completionRoutine(hr, handle));
            return HR.S_OK;
        }

        public static int XUserGetId(XUserHandle user, out ulong userId)
        {
            userId = 0;
            if (!IsValid(user)) return HR.E_INVALIDARG;
            userId = user.User.Xuid;
            return HR.S_OK;
        }

        public static int XUserGetLocalId(XUserHandle user, out XUserLocalId userLocalId)
        {
            userLocalId = null;
            if (!IsValid(user)) return HR.E_INVALIDARG;
            userLocalId = new XUserLocalId { Value = user.User.LocalId };
            return HR.S_OK;
        }

        public static int XUserGetIsGuest(XUserHandle user, out bool isGuest)
        {
            isGuest = false;
            if (!IsValid(user)) return HR.E_INVALIDARG;
            isGuest = user.User.IsGuest;
            return HR.S_OK;
        }

        public static int XUserGetGamertag(XUserHandle user, XUserGamertagComponent gamertagComponent, out string gamertag)
        {
            gamertag = null;
            if (!IsValid(user)) return HR.E_INVALIDARG;
            var u = user.User;
            switch (gamertagComponent)
            {
                case XUserGamertagComponent.Classic: gamertag = u.Gamertag ?? ""; break;
                case XUserGamertagComponent.Modern: gamertag = u.ModernGamertag ?? u.Gamertag ?? ""; break;
                case XUserGamertagComponent.ModernSuffix: gamertag = u.ModernGamertagSuffix ?? ""; break;
                case XUserGamertagComponent.UniqueModern:
                    gamertag = u.UniqueModernGamertag ??
                               (string.IsNullOrEmpty(u.ModernGamertagSuffix)
                                   ? u.ModernGamertag ?? u.Gamertag ?? ""
                                   : (u.ModernGamertag ?? u.Gamertag) + "#" + u.ModernGamertagSuffix);
                    break;
                default: return HR.E_INVALIDARG;
            }

            return HR.S_OK;
        }

        public static int XUserGetAgeGroup(XUserHandle user, out XUserAgeGroup ageGroup)
        {
            ageGroup = XUserAgeGroup.Unknown;
            if (!IsValid(user)) return HR.E_INVALIDARG;
            if (!Enum.TryParse(user.User.AgeGroup, true, out ageGroup)) ageGroup = XUserAgeGroup.Unknown;
            return HR.S_OK;
        }

        /// <summary>A privilege is granted unless the settings list it as denied to the user.</summary>
        public static int XUserCheckPrivilege(XUserHandle user, XUserPrivilegeOptions options, XUserPrivilege privilege,
            out bool hasPrivilege, out XUserPrivilegeDenyReason reason)
        {
            hasPrivilege = false;
            reason = XUserPrivilegeDenyReason.None;
            if (!IsValid(user)) return HR.E_INVALIDARG;
            if (!Enum.IsDefined(typeof(XUserPrivilege), privilege)) return HR.E_INVALIDARG;

            // The options argument is ignored, so AllUsers still checks only this user; the answer
            // comes from the user's DeniedPrivileges in the settings, not from the account's real
            // standing, and the deny reason is chosen only by IsGuest (guest gives
            // PurchaseRequired, else Restricted).
            hasPrivilege = !(user.User.DeniedPrivileges ?? new uint[0]).Contains((uint)privilege);
            if (!hasPrivilege)
                reason = user.User.IsGuest ? XUserPrivilegeDenyReason.PurchaseRequired : XUserPrivilegeDenyReason.Restricted;
            return HR.S_OK;
        }

        /// <summary>
        /// The screen that explains a denied privilege. The player closes it; the stand-in's privileges stay as the
        /// settings give them.
        /// </summary>
        public static int XUserResolvePrivilegeWithUiAsync(XUserHandle user, XUserPrivilegeOptions options,
            XUserPrivilege privilege, XUserResolvePrivilegeWithUiCompleted completionRoutine)
        {
            if (!IsValid(user) || completionRoutine == null) return HR.E_INVALIDARG;
            if (!Enum.IsDefined(typeof(XUserPrivilege), privilege)) return HR.E_INVALIDARG;
            XboxHost.Complete(() => completionRoutine(HR.S_OK));
            return HR.S_OK;
        }

        /// <summary>The screen that resolves a sign-in issue of the user; the player goes through it.</summary>
        public static int XUserResolveIssueWithUiUtf16Async(XUserHandle user, string url,
            XUserResolveIssueWithUiCompleted completionRoutine)
        {
            if (completionRoutine == null) return HR.E_INVALIDARG;
            var hr = user == null || IsValid(user) ? HR.S_OK : HR.E_INVALIDARG;
            XboxHost.Complete(() => completionRoutine(hr));
            return HR.S_OK;
        }

        /// <summary>The user's gamer picture: a PNG of the asked size, one colour taken from the XUID.</summary>
        public static int XUserGetGamerPictureAsync(XUserHandle user, XUserGamerPictureSize pictureSize,
            XUserGetGamerPictureCompleted completionRoutine)
        {
            if (!IsValid(user) || completionRoutine == null) return HR.E_INVALIDARG;
            int side;
            switch (pictureSize)
            {
                case XUserGamerPictureSize.Small: side = 64; break;
                case XUserGamerPictureSize.Medium: side = 208; break;
                case XUserGamerPictureSize.Large: side = 424; break;
                case XUserGamerPictureSize.ExtraLarge: side = 1080; break;
                default: return HR.E_INVALIDARG;
            }

            var xuid = user.User.Xuid;
            // The real runtime returns the account's profile picture; this stub paints one colour
            // from the XUID's low three bytes, bits 16–23 as red, 8–15 as green and 0–7 as blue,
            // so XUID 0x123456 gives the colour (0x12, 0x34, 0x56) at every size.
            var picture = SolidPng(side, (byte)(xuid >> 16), (byte)(xuid >> 8), (byte)xuid);
            XboxHost.Complete(() => completionRoutine(HR.S_OK, picture));
            return HR.S_OK;
        }

        private static bool IsValid(XUserHandle user) => user != null && !user.IsInvalid && !user.IsClosed;

        /// <summary>Writes a square RGB PNG of one colour.</summary>
        private static byte[] SolidPng(int side, byte r, byte g, byte b)
        {
            var raw = new byte[side * (1 + 3 * side)];
            for (var y = 0; y < side; y++)
            {
                var row = y * (1 + 3 * side); // filter byte 0, then the pixels
                for (var x = 0; x < side; x++)
                {
                    raw[row + 1 + 3 * x] = r;
                    raw[row + 2 + 3 * x] = g;
                    raw[row + 3 + 3 * x] = b;
                }
            }

            byte[] idat;
            using (var packed = new MemoryStream())
            {
                using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
                idat = packed.ToArray();
            }

            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)side);
            WriteBigEndian(header, 4, (uint)side);
            header[8] = 8; // bit depth
            header[9] = 2; // truecolour

            using var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", idat);
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteChunk(Stream png, string type, byte[] data)
        {
            var buffer = new byte[12 + data.Length];
            WriteBigEndian(buffer, 0, (uint)data.Length);
            for (var i = 0; i < 4; i++) buffer[4 + i] = (byte)type[i];
            Buffer.BlockCopy(data, 0, buffer, 8, data.Length);
            WriteBigEndian(buffer, 8 + data.Length, Crc32(buffer, 4, 4 + data.Length));
            png.Write(buffer, 0, buffer.Length);
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static uint Crc32(byte[] data, int offset, int count)
        {
            var crc = 0xFFFFFFFFu;
            for (var i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }

            return ~crc;
        }
    }
}

/*
 * Static facade over one protected Instance that a subclass must assign. Each public static
 * property forwards to its abstract Internal counterpart, and Current and IsActive do the same.
 * When no instance is set, every accessor logs a warning through XConsole and returns false, or
 * XPlatforms.Unknown for Current, instead of throwing. HasInstance lets callers check first and
 * avoid the warning.
 */
#nullable enable
namespace LorvoZa.Platforms.WinGDK
{
    public abstract class XPlatform
    {
        /// <summary>
        /// Shared by all subclasses and null until a subclass assigns it; only subclasses can set
        /// it, and each assignment replaces the previous one.
        /// </summary>
        protected static XPlatform? Instance { get; set; }
        public static bool HasInstance => XPlatform.Instance != null;
        /// <summary>
        /// Each abstract member is read only through the public static member of the same name
        /// without the Internal suffix.
        /// </summary>
        protected abstract bool IsStandaloneActiveInternal { get; }
        protected abstract bool IsEditorActiveInternal { get; }
        protected abstract bool IsWinGDKActiveInternal { get; }
        protected abstract bool IsSwitchActiveInternal { get; }
        protected abstract bool IsPS4ActiveInternal { get; }
        protected abstract bool IsPS5ActiveInternal { get; }
        protected abstract bool IsXboxOneActiveInternal { get; }
        protected abstract bool IsXSXActiveInternal { get; }
        protected abstract bool IsSteamActiveInternal { get; }
        protected abstract bool IsWin64ActiveInternal { get; }

        protected abstract XPlatforms CurrentInternal { get; }

        public static bool IsStandaloneActive
        {
            get
            {
                // The null-conditional turns a missing instance into a null bool?, which is how
                // the getter tells "no instance" apart from a real false. Every accessor below
                // repeats this pattern.
                bool? flag = XPlatform.Instance?.IsStandaloneActiveInternal;
                if (flag.HasValue)
                    return flag.GetValueOrDefault();
                // Without an instance, the reported false cannot be told apart from a real false
                // except by checking HasInstance.
                XConsole.LogWarning<XPlatform>("Invalid access to platform property 'IsStandaloneActive'. Instance is not existing. Returning default value.");
                return false;
            }
        }

        public static bool IsEditorActive
        {
            get
            {
                bool? flag = XPlatform.Instance?.IsEditorActiveInternal;
                if (flag.HasValue)
                    return flag.GetValueOrDefault();
                XConsole.LogWarning<XPlatform>("Invalid access to platform property 'IsEditorActive'. Instance is not existing. Returning default value.");
                return false;
            }
        }

        public static bool IsWinGDKActive
        {
            get
            {
                bool? flag = XPlatform.Instance?.IsWinGDKActiveInternal;
                if (flag.HasValue)
                    return flag.GetValueOrDefault();
                XConsole.LogWarning<XPlatform>("Invalid access to platform property 'IsWinGDKActive'. Instance is not existing. Returning default value.");
                return false;
            }
        }

        public static bool IsSwitchActive
        {
            get
            {
                bool? flag = XPlatform.Instance?.IsSwitchActiveInternal;
                if (flag.HasValue)
                    return flag.GetValueOrDefault();
                XConsole.LogWarning<XPlatform>("Invalid access to platform property 'IsSwitchActive'. Instance is not existing. Returning default value.");
                return false;
            }
        }

        public static bool IsPS4Active
        {
            get
            {
                bool? flag = XPlatform.Instance?.IsPS4ActiveInternal;
                if (flag.HasValue)
                    return flag.GetValueOrDefault();
                XConsole.LogWarning<XPlatform>("Invalid access to platform property 'IsPS4Active'. Instance is not existing. Returning default value.");
                return false;
            }
        }

        public static bool IsPS5Active
        {
            get
            {
                bool? flag = XPlatform.Instance?.IsPS5ActiveInternal;
                if (flag.HasValue)
                    return flag.GetValueOrDefault();
                XConsole.LogWarning<XPlatform>("Invalid access to platform property 'IsPS5Active'. Instance is not existing. Returning default value.");
                return false;
            }
        }

        public static bool IsXboxOneActive
        {
            get
            {
                bool? flag = XPlatform.Instance?.IsXboxOneActiveInternal;
                if (flag.HasValue)
                    return flag.GetValueOrDefault();
                XConsole.LogWarning<XPlatform>("Invalid access to platform property 'IsXboxOneActive'. Instance is not existing. Returning default value.");
                return false;
            }
        }

        public static bool IsXSXActive
        {
            get
            {
                bool? flag = XPlatform.Instance?.IsXSXActiveInternal;
                if (flag.HasValue)
                    return flag.GetValueOrDefault();
                XConsole.LogWarning<XPlatform>("Invalid access to platform property 'IsXSXActive'. Instance is not existing. Returning default value.");
                return false;
            }
        }

        public static bool IsSteamActive
        {
            get
            {
                bool? flag = XPlatform.Instance?.IsSteamActiveInternal;
                if (flag.HasValue)
                    return flag.GetValueOrDefault();
                XConsole.LogWarning<XPlatform>("Invalid access to platform property 'IsSteamActive'. Instance is not existing. Returning default value.");
                return false;
            }
        }

        public static bool IsWin64Active
        {
            get
            {
                bool? flag = XPlatform.Instance?.IsWin64ActiveInternal;
                if (flag.HasValue)
                    return flag.GetValueOrDefault();
                XConsole.LogWarning<XPlatform>("Invalid access to platform property 'IsWin64Active'. Instance is not existing. Returning default value.");
                return false;
            }
        }

        public static XPlatforms Current
        {
            get
            {
                // Same pattern with XPlatforms?; the fallback is XPlatforms.Unknown.
                XPlatforms? current = XPlatform.Instance?.CurrentInternal;
                if (current.HasValue)
                    return current.GetValueOrDefault();
                XConsole.LogWarning<XPlatform>("Invalid access to platform property 'Current'. Instance is not existing. Returning default value.");
                return XPlatforms.Unknown;
            }
        }

        /// <summary>
        /// Passes the argument unchanged to IsActiveInternal, so how the XPlatforms value is
        /// matched is up to the subclass.
        /// </summary>
        public static bool IsActive(XPlatforms platforms)
        {
            bool? flag = XPlatform.Instance?.IsActiveInternal(platforms);
            if (flag.HasValue)
                return flag.GetValueOrDefault();
            XConsole.LogWarning<XPlatform>("Invalid access to platform method 'IsActive'. Instance is not existing. Returning default value.");
            return false;
        }

        /// <summary>
        /// Reached only through IsActive, and only when an instance exists.
        /// </summary>
        protected abstract bool IsActiveInternal(XPlatforms platforms);
    }
}

using UnityEngine;

namespace LorvoZa.Platforms.WinGDK.Public
{
    public class XPlatformInfo : XPlatform
    {
        private XPlatformInfo()
        {
            Instance = this;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void CheckEnvironment()
        {
            XPlatformInfo platformInfo = new XPlatformInfo();

            XConsole.Log<XPlatformInfo>("Platform {0} :: Editor {1} :: GDK {2}", platformInfo.CurrentInternal.ToString(),
                platformInfo.IsEditorActiveInternal, platformInfo.IsWinGDKActiveInternal);
        }

        protected override bool IsStandaloneActiveInternal => true;
#if UNITY_EDITOR
        protected override bool IsEditorActiveInternal => true;
#else
        protected override bool IsEditorActiveInternal => false;
#endif
#if UNITY_GAMECORE
        protected override bool IsWinGDKActiveInternal => true;
#else
        protected override bool IsWinGDKActiveInternal => false;
#endif
        protected override bool IsSwitchActiveInternal => false;
        protected override bool IsPS4ActiveInternal => false;
        protected override bool IsPS5ActiveInternal => false;
        protected override bool IsXboxOneActiveInternal => false;
        protected override bool IsXSXActiveInternal => false;
        protected override bool IsSteamActiveInternal => true;
        protected override bool IsWin64ActiveInternal => true;

        protected override XPlatforms CurrentInternal
        {
            get
            {
                XPlatforms platforms = XPlatforms.Unknown;

                if (IsStandaloneActive)
                {
                    platforms |= XPlatforms.Standalone;
                }

                if (IsEditorActive)
                {
                    platforms |= XPlatforms.Editor;
                }

                if (IsWinGDKActive)
                {
                    platforms |= XPlatforms.WinGDK;
                }

                if (IsSwitchActive)
                {
                    platforms |= XPlatforms.Switch;
                }

                if (IsPS4Active)
                {
                    platforms |= XPlatforms.PS4;
                }

                if (IsPS5Active)
                {
                    platforms |= XPlatforms.PS5;
                }

                if (IsXboxOneActive)
                {
                    platforms |= XPlatforms.XboxOne;
                }

                if (IsXSXActive)
                {
                    platforms |= XPlatforms.XSX;
                }

                if (IsWin64Active)
                {
                    platforms |= XPlatforms.Win64;
                }

                if (IsSteamActive)
                {
                    platforms |= XPlatforms.Steam;
                }

                return platforms;
            }
        }

        protected override bool IsActiveInternal(XPlatforms platforms)
        {
            return (Current & platforms) != 0;
        }
    }
}

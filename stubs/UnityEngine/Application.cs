// Stand-in for the Unity engine (not the real engine): the application's settings, which come from
// the host (UnityPlayer), its log event and its quit.
using System;

namespace UnityEngine
{
    public enum SystemLanguage
    {
        Afrikaans = 0,
        Arabic = 1,
        Basque = 2,
        Belarusian = 3,
        Bulgarian = 4,
        Catalan = 5,
        Chinese = 6,
        Czech = 7,
        Danish = 8,
        Dutch = 9,
        English = 10,
        Estonian = 11,
        Faroese = 12,
        Finnish = 13,
        French = 14,
        German = 15,
        Greek = 16,
        Hebrew = 17,
        Hungarian = 18,
        Icelandic = 19,
        Indonesian = 20,
        Italian = 21,
        Japanese = 22,
        Korean = 23,
        Latvian = 24,
        Lithuanian = 25,
        Norwegian = 26,
        Polish = 27,
        Portuguese = 28,
        Romanian = 29,
        Russian = 30,
        SerboCroatian = 31,
        Slovak = 32,
        Slovenian = 33,
        Spanish = 34,
        Swedish = 35,
        Thai = 36,
        Turkish = 37,
        Ukrainian = 38,
        Vietnamese = 39,
        ChineseSimplified = 40,
        ChineseTraditional = 41,
        Unknown = 42,
        Hindi = 43,
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Raised for every Debug message, on the thread that logged it.</summary>
        public static event LogCallback logMessageReceived;

        /// <summary>Raised at the end of the frame in which Quit was called.</summary>
        public static event Action quitting;

        public static string persistentDataPath => UnityPlayer.PersistentDataPath;

        public static string dataPath => UnityPlayer.DataPath;

        public static string version => UnityPlayer.Version;

        public static SystemLanguage systemLanguage => UnityPlayer.SystemLanguage;

#if UNITY_EDITOR
        public static bool isEditor => true;
#else
        public static bool isEditor => false;
#endif

        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        /// <summary>Quits at the end of the frame: quitting, then OnApplicationQuit (see UnityPlayer).</summary>
        public static void Quit() => UnityPlayer.RequestQuit();

        internal static void RaiseLogMessage(string condition, string stackTrace, LogType type) =>
            logMessageReceived?.Invoke(condition, stackTrace, type);

        internal static void RaiseQuitting() => quitting?.Invoke();
    }
}

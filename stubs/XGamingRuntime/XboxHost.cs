// Stand-in for the Xbox PC runtime (GDK) and Xbox Live: not the real runtime. This file holds the
// stand-in's shared state (its task queue, its users and title data) and its host side: the public
// calls through which a test or the example plays another player or the system.
namespace Unity.XGamingRuntime
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Newtonsoft.Json;

    /// <summary>A user known to the stand-in, as its settings file describes it.</summary>
    public sealed class XboxUser
    {
        public ulong Xuid;
        public ulong LocalId;
        public string Gamertag;
        public string ModernGamertag;
        public string ModernGamertagSuffix;
        public string UniqueModernGamertag;
        public bool IsGuest;
        public string AgeGroup = "Adult";
        public uint[] DeniedPrivileges = new uint[0];
        public ulong[] MutedXuids = new ulong[0];
        public ulong[] AvoidedXuids = new ulong[0];
    }

    /// <summary>An achievement of the title, as the stand-in's settings file lists it.</summary>
    public sealed class XboxTitleAchievement
    {
        public string Id;
        public string Name;
    }

    /// <summary>The stand-in's settings file: its users, the signed-in one, and the title's achievements.</summary>
    public sealed class XboxHostSettings
    {
        public List<XboxUser> Users = new List<XboxUser>();
        public ulong SignedInXuid;
        public List<XboxTitleAchievement> Achievements = new List<XboxTitleAchievement>();
        /// <summary>The title's id and name, as Xbox Live reports them in presence records.</summary>
        public uint TitleId;
        public string TitleName;
    }

    /// <summary>The host side of the stand-in, one process wide.</summary>
    public static partial class XboxHost
    {
        /// <summary>Names the settings file; else "XboxHost.json" beside this assembly is read.</summary>
        public const string SETTINGS_VARIABLE = "XBOX_HOST_SETTINGS";

        private static XboxHostSettings _settings;
        private static readonly Queue<Action> _completions = new Queue<Action>();

        public static XboxHostSettings Settings => _settings ??= LoadSettings();

        public static XboxUser SignedInUser => FindUser(Settings.SignedInXuid);

        public static XboxUser FindUser(ulong xuid) => Settings.Users.FirstOrDefault(u => u.Xuid == xuid);

        private static XboxHostSettings LoadSettings()
        {
            var path = Environment.GetEnvironmentVariable(SETTINGS_VARIABLE);
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Path.GetDirectoryName(typeof(XboxHost).Assembly.Location) ?? ".", "XboxHost.json");
            return JsonConvert.DeserializeObject<XboxHostSettings>(File.ReadAllText(path));
        }

        /// <summary>Queues the completion of an async call; SDK.XTaskQueueDispatch runs it.</summary>
        internal static void Complete(Action completion)
        {
            lock (_completions) _completions.Enqueue(completion);
        }

        /// <summary>Runs the queued completions on the calling thread, including those they queue.</summary>
        internal static void DispatchCompletions()
        {
            while (true)
            {
                Action next;
                lock (_completions)
                {
                    if (_completions.Count == 0) return;
                    next = _completions.Dequeue();
                }
                next();
            }
        }
    }

    /// <summary>The runtime's handle of a signed-in user.</summary>
    public sealed partial class XUserHandle
    {
        internal XUserHandle(XboxUser user) { User = user; }
        internal XboxUser User { get; }
    }

    /// <summary>The runtime's flat API; its parts are written in several files.</summary>
    public static partial class SDK
    {
        /// <summary>Xbox Live's flat API.</summary>
        public static partial class XBL
        {
        }
    }
}

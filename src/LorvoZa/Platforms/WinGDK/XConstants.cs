/*
 * Groups the string identifiers for leaderboards, statistics, kingdoms, rich presence states and
 * characters into nested classes of constants. Because they are const, their values are copied
 * into any code that uses them, so changing one means rebuilding those callers.
 */
namespace LorvoZa.Platforms.WinGDK
{
    public static class XConstants
    {
        public class XLeaderboardIds
        {
            /// <summary>
            /// The two leaderboard names differ only by their kingdom prefix.
            /// </summary>
            public const string LEADERBOARD_HUMAN_GLORY = "HumanGloryHighscores";
            public const string LEADERBOARD_UNDEAD_GLORY = "UndeadGloryHighscores";
        }

        public class XStatisticIds
        {
            public const string STAT_NAME_CURSE = "Curse";
            public const string STAT_NAME_KINGDOM = "Kingdom";
            public const string STAT_NAME_DAYS = "Days";
            public const string STAT_NAME_CHARACTER = "Character";
        }

        public class XStatisticsKingdomIds
        {
            /// <summary>
            /// These values are all lowercase, unlike the capitalized statistic names and character
            /// names.
            /// </summary>
            public const string HUMAN = "human";
            public const string UNDEAD = "undead";
        }

        public class XRichPresenceIds
        {
            /// <summary>
            /// Constant names do not always match their values; MENUS maps to "main_menu".
            /// </summary>
            public const string MENUS = "main_menu";
            public const string GAMEPLAY_NORMAL = "gameplay";
            public const string GAMEPLAY_CURSES = "gameplay_curse";
        }

        public class XStatisticsCharacterIds
        {
            public const string ALARIC = "Alaric";
            public const string CADUS = "Cadus";
            public const string COLE = "Cole";
            public const string GIDEON = "Gideon";
            public const string GRUMDIL = "Grumdil";
            public const string MORT = "Mort";
            public const string QHELA = "Qhela";
            public const string RICKARD = "Rickard";
            public const string SELENE = "Selene";
            public const string SHEVA = "Sheva";
            public const string THEA = "Thea";
        }
    }
}

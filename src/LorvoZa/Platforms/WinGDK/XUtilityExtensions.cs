/*
 * Xbox Live helpers: a one-line dump of a multiplayer session query's fields for logging, and a
 * mapping from the project's leaderboard sort order to the Xbox Live sort order.
 */
namespace LorvoZa.Platforms.WinGDK
{
    using System;
    using System.Text;

    using Unity.XGamingRuntime;

    public static class XUtilityExtensions
    {
        /// <summary>
        /// Because object.ToString is an instance method, query.ToString() resolves to it, so this
        /// version runs only when called as XUtilityExtensions.ToString(query). Each field is
        /// written as its name followed by its value, joined by " :: ", and the XUID filters are
        /// joined with commas.
        /// </summary>
        public static string ToString(this XblMultiplayerSessionQuery query)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("{0} {1}", nameof(query.ContractVersionFilter), query.ContractVersionFilter);
            sb.AppendFormat(" :: {0} {1}", nameof(query.IncludeInactiveSessions), query.IncludeInactiveSessions);
            sb.AppendFormat(" :: {0} {1}", nameof(query.IncludePrivateSessions), query.IncludePrivateSessions);
            sb.AppendFormat(" :: {0} {1}", nameof(query.IncludeReservations), query.IncludeReservations);
            sb.AppendFormat(" :: {0} {1}", nameof(query.KeywordFilter), query.KeywordFilter);
            sb.AppendFormat(" :: {0} {1}", nameof(query.MaxItems), query.MaxItems);
            sb.AppendFormat(" :: {0} {1}", nameof(query.Scid), query.Scid);
            sb.AppendFormat(" :: {0} {1}", nameof(query.SessionTemplateNameFilter), query.SessionTemplateNameFilter);
            sb.AppendFormat(" :: {0} {1}", nameof(query.VisibilityFilter), query.VisibilityFilter);
            sb.AppendFormat(" :: {0} {1}", nameof(query.XuidFilters), String.Join(", ", query.XuidFilters));
            return sb.ToString();
        }

        public static XblLeaderboardSortOrder ToXblLeaderboardSortOrder(this XLeaderboardSortOrder sortOrder)
        {
            switch (sortOrder)
            {
                case XLeaderboardSortOrder.Ascending:
                    return XblLeaderboardSortOrder.Ascending;
                case XLeaderboardSortOrder.Descending:
                    return XblLeaderboardSortOrder.Descending;
                // Any value other than the two named ones maps to Ascending.
                default:
                    return XblLeaderboardSortOrder.Ascending;
            }
        }
    }
}

/*
 * Holds settings for a session search, sorting by createdTime ascending unless changed, with
 * MaxEntries zero until set.
 */
namespace LorvoZa.Platforms.WinGDK {
    public class XSessionQuery {

        public string Template { get; set; }

        public string SearchTerm { get; set; }

        public string SocialGroup { get; set; }

        public string OrderByAttribute { get; set; } = "createdTime";

        public bool OrderAscending { get; set; } = true;

        public uint MaxEntries { get; set; }

    }
}

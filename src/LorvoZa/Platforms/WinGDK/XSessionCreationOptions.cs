/*
 * Holds the settings used to create a multiplayer session. Joinability and Readability start as
 * Followed, and the current user is host by default. The Tags and Keywords setters validate their
 * input against XUtils patterns. Rejected entries are dropped with a warning, so the getters
 * return only accepted entries. Assigning null clears either list.
 */
using System.Collections.Generic;
using Unity.XGamingRuntime;

namespace LorvoZa.Platforms.WinGDK
{
    public class XSessionCreationOptions
    {
        /// -------------------------------------------------------------------
        /// Backing field.

        private string[]                        _tags;
        private string[]                        _keywords;

        /// -------------------------------------------------------------------
        /// Properties.

        public string                           SessionTemplate { get; set; }
        /// <summary>
        /// Default restriction for who may join when the caller sets nothing.
        /// </summary>
        public XblMultiplayerSessionRestriction Joinability { get; set; } = XblMultiplayerSessionRestriction.Followed;
        public XblMultiplayerSessionRestriction Readability { get; set; } = XblMultiplayerSessionRestriction.Followed;
        public bool                             SetCurrentUserAsHost { get; set; } = true;
        public bool                             Searchable { get; set; }
        /// <summary>
        /// Stays 0 unless set.
        /// </summary>
        public uint                             MaxUsers { get; set; }

        public string[]                         Tags
        {
            get => _tags;
            // The setter never stores the caller's array. The filter builds a new array, so later
            // edits to the passed array have no effect here.
            set => FilterAlphanumericTags(value);
        }

        public string[]                         Keywords
        {
            get => _keywords;
            // Same copy-and-filter behaviour as Tags, but using the session name pattern.
            set => FilterKeywords(value);
        }

        /// -------------------------------------------------------------------
        /// Ctor.

        public XSessionCreationOptions() { }
        /// <summary>
        /// Sets only the template; every other property keeps its default.
        /// </summary>
        public XSessionCreationOptions(string template) => SessionTemplate = template;

        /// -------------------------------------------------------------------
        /// Filtering.

        private void FilterAlphanumericTags(string[] value)
        {
            // Null clears the tags entirely rather than storing an empty array.
            if (value is null)
            {
                _tags = null;
                return;
            }

            List<string>                        tags = new List<string>();

            // Accepted tags keep their input order. Each rejected tag logs its own warning.
            foreach (string tag in value)
                if (XUtils.Regex_Alphanumeric.IsMatch(tag)) tags.Add(tag);
                else XConsole.LogWarning<XSessionCreationOptions>($"Unable to set the tag '{tag}', because it is not alphanumeric.");

            // If every entry is rejected, the result is an empty array, not null.
            _tags = tags.ToArray();
        }

        private void FilterKeywords(string[] value)
        {
            if (value is null)
            {
                // Null clears the keywords rather than storing an empty array.
                _keywords = null;
                return;
            }

            List<string>                        keywords = new List<string>();

            foreach (string keyword in value)
                if (XUtils.Regex_SessionName.IsMatch(keyword)) keywords.Add(keyword);
                else XConsole.LogWarning<XSessionCreationOptions>($"Unable to set the keyword '{keyword}', because it is not adhering to the session name pattern. :: ^[a-zA-Z0-9\\-_]{{0,100}}$");

            // If every keyword is rejected, the result is an empty array, not null.
            _keywords = keywords.ToArray();
        }
    }
}

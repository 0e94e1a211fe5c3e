namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Xbox gamertag formatting options.
    /// </summary>
    public enum XGamertagStyle
    {
        /// <summary>
        /// A modern gamertag. This setting will return the default Xbox Modern Gamertag for the Xbox user.
        /// </summary>
        Modern,

        /// <summary>
        /// A modern gamertag suffix. This setting will return a Gamertag Suffix which principally serves as a
        /// discriminator in instances where the Modern Gamertag may be identical between two or more users.
        /// </summary>
        ModernSuffix,

        /// <summary>
        /// A unique modern gamertag.This setting will return a non-profane unique gamertag without spaces
        /// composed of the Gamertag Suffix and Modern Gamertag.
        /// </summary>
        UniqueModern,

        /// <summary>
        /// A classic gamertag. This setting will return a Classic Gamertag for the Xbox user.
        /// </summary>
        Classic
    }
}

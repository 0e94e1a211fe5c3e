namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Provides access to all titles in the framework.
    /// </summary>
    public interface IGameTitles : IAsset
    {
        /// <summary>
        /// Expected to name one of the entries in Data.
        /// </summary>
        string DefaultTitle { get; set; }
        XGameTitle[] Data { get; set; }
    }
}

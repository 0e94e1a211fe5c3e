namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Interface for short descriptions implementation.
    /// </summary>
    public interface IShortDescriptions : IAsset
    {
        /// <summary>
        /// Per-language short store descriptions.
        /// </summary>
        XShortDescription[] Data { get; set; }
    }
}

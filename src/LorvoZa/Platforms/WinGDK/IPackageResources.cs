namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Interface for package resources implementation.
    /// </summary>
    public interface IPackageResources : IAsset
    {
        /// <summary>
        /// Per-language package title and description, one entry per language.
        /// </summary>
        XPackageResource[] Data { get; set; }
    }
}

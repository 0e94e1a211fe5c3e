namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Marks a settings asset or the data copied from one.
    /// </summary>
    public interface IAsset
    {
    }
}

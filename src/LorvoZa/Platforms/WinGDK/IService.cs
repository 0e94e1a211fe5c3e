namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Marks a service that XServiceProvider can register and hand out.
    /// </summary>
    public interface IService
    {
    }
}

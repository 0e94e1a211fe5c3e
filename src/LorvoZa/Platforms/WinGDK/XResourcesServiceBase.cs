/*
 * Abstract service whose Load returns IPlatformResources directly, rather than raising an event.
 */
namespace LorvoZa.Platforms.WinGDK
{
    public abstract class XResourcesServiceBase : IService
    {
        public abstract IPlatformResources Load();
    }
}

/*
 * Abstract service exposing platform resources as a property and a Load event carrying
 * IPlatformResources.
 */
using JetBrains.Annotations;
using System;

namespace LorvoZa.Platforms.WinGDK
{
    public abstract class ResourcesServiceBase : IService
    {
        public abstract IPlatformResources Resources { get; }

        public abstract event EventHandler<IPlatformResources> Load;
    }
}

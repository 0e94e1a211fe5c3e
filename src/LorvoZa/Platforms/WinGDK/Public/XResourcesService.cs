/*
 * Registers this service with XServiceProvider at subsystem registration; each Load call then
 * returns the platform resources asset, loading it from Resources on first use and reusing the
 * cached reference afterwards.
 */
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK.Public
{
    /// <summary>
    /// The WinGDK project resource service.
    /// </summary>
    public class XResourcesService : XResourcesServiceBase
    {
        #region Private Members

        /// <summary>
        /// Cached asset, null until a load succeeds.
        /// </summary>
        private XPlatformResourcesSO _resourcesSo;

        #endregion

        #region Public Members

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void Register()
        {
            XServiceProvider.Register<XResourcesServiceBase, XResourcesService>();
        }

        public override IPlatformResources Load()
        {
            if (_resourcesSo is null)
            {
                _resourcesSo = Resources.Load<XPlatformResourcesSO>("Platform Resources (WinGDK)");
            }

            // Resources.Load returns null when no asset with this name and type exists, so a
            // missing asset throws instead of being returned.
            if (_resourcesSo is null)
            {
                throw new System.InvalidOperationException( "The platform resources could not be loaded. " +
                                                            "This is a critical error!!");
            }

            return _resourcesSo;
        }

        #endregion
    }
}

using Unity.XGamingRuntime;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Pairs the HRESULT of a save provider call with the handle it returned.
    /// </summary>
    public class XSaveProviderResult
    {

        public XSaveProviderResult(int hResult, XGameSaveProviderHandle handle)
        {
            HResult = hResult;
            Handle = handle;
        }

        public int HResult { get; }
        public XGameSaveProviderHandle Handle { get; }
    }
}
